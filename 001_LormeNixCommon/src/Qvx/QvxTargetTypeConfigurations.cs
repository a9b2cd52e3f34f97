/*
 * Provides one shared QVX target type description for each supported source kind and resolves
 * those descriptions by name. The static constructor fills every property once, before any of them
 * is first read, and the private setters keep them from being replaced afterwards. Most kinds have
 * a native variant and a FromText variant. The FromText variant keeps the same attribute type and
 * format but declares the field as QVX_TEXT. ContainsConfiguration and GetConfiguration find a
 * description by reflecting over this class's public properties, so a configuration name is
 * exactly a property name here.
 */
using LormeNix.Common.Metadata;
using GarvovexView.Qvx.QvxLibrary;
using System.Linq;

namespace LormeNix.Common.Qvx
{
    public class QvxTargetTypeConfigurations
    {
        /// <summary>
        /// These display masks are attached through FieldFormat. Date, DateTime, Time and Interval
        /// share them with their FromText twins, and Int64 and Int64FromText share the digit mask.
        /// </summary>
        private const string DateFormat = "YYYY-MM-DD";
        private const string TimeFormat = @"hh:mm:ss.ffffff";
        private const string DateTimeFormat = @"YYYY-MM-DD hh:mm:ss.ffffff";
        private const string IntervalFormat = @"d hh:mm:ss.ffffff";
        private const string Int64Format = @"######################";
        
        static QvxTargetTypeConfigurations()
        {
            // Every entry uses QVX_EMPTY_STRING for nulls, so changing the null representation
            // means editing each line here.
            String =  new QvxTargetTypeMetadata(QvxFieldType.QVX_TEXT, FieldAttrType.ASCII, QvxNullRepresentation.QVX_EMPTY_STRING);
            Int64 =  new QvxTargetTypeMetadata(QvxFieldType.QVX_INTEGER, FieldAttrType.INTEGER, QvxNullRepresentation.QVX_EMPTY_STRING) { FieldFormat = Int64Format };
            // The integer FromText entries pass a fourth argument of 8, 4, 2 and 1 for Int64,
            // Int32, Int16 and Byte, which matches those types' sizes in bytes. BitFromText also
            // uses 1.
            Int64FromText =  new QvxTargetTypeMetadata(QvxFieldType.QVX_TEXT, FieldAttrType.INTEGER, QvxNullRepresentation.QVX_EMPTY_STRING, 8) { FieldFormat = Int64Format };

            Int32 =  new QvxTargetTypeMetadata(QvxFieldType.QVX_SIGNED_INTEGER, FieldAttrType.INTEGER, QvxNullRepresentation.QVX_EMPTY_STRING);
            Int32FromText =  new QvxTargetTypeMetadata(QvxFieldType.QVX_TEXT, FieldAttrType.INTEGER, QvxNullRepresentation.QVX_EMPTY_STRING, 4);
            
            Int16 =  new QvxTargetTypeMetadata(QvxFieldType.QVX_SIGNED_SHORT, FieldAttrType.INTEGER, QvxNullRepresentation.QVX_EMPTY_STRING);
            Int16FromText =  new QvxTargetTypeMetadata(QvxFieldType.QVX_TEXT, FieldAttrType.INTEGER, QvxNullRepresentation.QVX_EMPTY_STRING, 2);
            
            Byte =  new QvxTargetTypeMetadata(QvxFieldType.QVX_UNSIGNED_BYTE, FieldAttrType.INTEGER, QvxNullRepresentation.QVX_EMPTY_STRING);
            ByteFromText =  new QvxTargetTypeMetadata(QvxFieldType.QVX_TEXT, FieldAttrType.INTEGER, QvxNullRepresentation.QVX_EMPTY_STRING, 1);
            
            // Real has no FromText twin and Money exists only as text, so looking up RealFromText
            // or MoneyFromText returns null.
            Real =  new QvxTargetTypeMetadata(QvxFieldType.QVX_IEEE_REAL, FieldAttrType.REAL, QvxNullRepresentation.QVX_EMPTY_STRING);
            
            Money =  new QvxTargetTypeMetadata(QvxFieldType.QVX_TEXT, FieldAttrType.MONEY, QvxNullRepresentation.QVX_EMPTY_STRING);
            
            // Bit is built with the same field type and attribute type as Byte, so a bit column is
            // declared as an unsigned byte integer.
            Bit =  new QvxTargetTypeMetadata(QvxFieldType.QVX_UNSIGNED_BYTE, FieldAttrType.INTEGER, QvxNullRepresentation.QVX_EMPTY_STRING);
            BitFromText =  new QvxTargetTypeMetadata(QvxFieldType.QVX_TEXT, FieldAttrType.INTEGER, QvxNullRepresentation.QVX_EMPTY_STRING, 1);

            // Date and time kinds are declared as IEEE reals in their native form; only their
            // FromText variants declare them as text.
            DateTime =  new QvxTargetTypeMetadata(QvxFieldType.QVX_IEEE_REAL, FieldAttrType.TIMESTAMP, QvxNullRepresentation.QVX_EMPTY_STRING) { FieldFormat = DateTimeFormat };
            DateTimeFromText =  new QvxTargetTypeMetadata(QvxFieldType.QVX_TEXT, FieldAttrType.TIMESTAMP, QvxNullRepresentation.QVX_EMPTY_STRING) { FieldFormat = DateTimeFormat };

            Date =  new QvxTargetTypeMetadata(QvxFieldType.QVX_IEEE_REAL, FieldAttrType.DATE, QvxNullRepresentation.QVX_EMPTY_STRING) { FieldFormat = DateFormat };
            DateFromText =  new QvxTargetTypeMetadata(QvxFieldType.QVX_TEXT, FieldAttrType.DATE, QvxNullRepresentation.QVX_EMPTY_STRING) { FieldFormat = DateFormat };

            Time =  new QvxTargetTypeMetadata(QvxFieldType.QVX_IEEE_REAL, FieldAttrType.TIME, QvxNullRepresentation.QVX_EMPTY_STRING) { FieldFormat = TimeFormat };
            TimeFromText =  new QvxTargetTypeMetadata(QvxFieldType.QVX_TEXT, FieldAttrType.TIME, QvxNullRepresentation.QVX_EMPTY_STRING) { FieldFormat = TimeFormat };

            Interval =  new QvxTargetTypeMetadata(QvxFieldType.QVX_IEEE_REAL, FieldAttrType.INTERVAL, QvxNullRepresentation.QVX_EMPTY_STRING) { FieldFormat = IntervalFormat };
            IntervalFromText =  new QvxTargetTypeMetadata(QvxFieldType.QVX_TEXT, FieldAttrType.INTERVAL, QvxNullRepresentation.QVX_EMPTY_STRING) { FieldFormat = IntervalFormat };
        }

        public static QvxTargetTypeMetadata String { get; private set;}
        public static QvxTargetTypeMetadata Int64 { get; private set;}
        public static QvxTargetTypeMetadata Int64FromText { get; private set;}
        public static QvxTargetTypeMetadata Int32 { get; private set;}
        public static QvxTargetTypeMetadata Int32FromText { get; private set;}
        public static QvxTargetTypeMetadata Int16 { get; private set;}
        public static QvxTargetTypeMetadata Int16FromText { get; private set;}
        public static QvxTargetTypeMetadata Byte { get; private set;}
        public static QvxTargetTypeMetadata ByteFromText { get; private set;}
        public static QvxTargetTypeMetadata Real { get; private set;}
        public static QvxTargetTypeMetadata Money { get; private set;}
        public static QvxTargetTypeMetadata Bit { get; private set;}
        public static QvxTargetTypeMetadata BitFromText { get; private set;}
        public static QvxTargetTypeMetadata DateTime { get; private set;}
        public static QvxTargetTypeMetadata DateTimeFromText { get; private set;}
        public static QvxTargetTypeMetadata Date { get; private set;}
        public static QvxTargetTypeMetadata DateFromText { get; private set;}
        public static QvxTargetTypeMetadata Time { get; private set;}
        public static QvxTargetTypeMetadata TimeFromText { get; private set;}
        public static QvxTargetTypeMetadata Interval { get; private set;}
        public static QvxTargetTypeMetadata IntervalFromText { get; private set; }

        /// <summary>
        /// Names are compared ordinally and case-sensitively against property names. For example,
        /// "Int32FromText" is found but "int32fromtext" is not.
        /// </summary>
        internal static bool ContainsConfiguration(string name)
        {
            var typeMetadata = typeof(QvxTargetTypeConfigurations);

            // GetProperties returns both public instance and public static properties. This class
            // declares only static ones, so every match is one of the entries above.
            var typeMetadataPropertyInfos = typeMetadata.GetProperties();
            return typeMetadataPropertyInfos.Any(fi => fi.Name == name);
        }

        /// <summary>
        /// Returns the shared instance itself, so setting FieldFormat on the result changes it for
        /// every later lookup as well.
        /// </summary>
        internal static QvxTargetTypeMetadata GetConfiguration(string name)
        {
            var typeMetadata = typeof(QvxTargetTypeConfigurations);

            var typeMetadataPropertyInfos = typeMetadata.GetProperties();
            var propertyInfo = typeMetadataPropertyInfos.FirstOrDefault(fi => fi.Name == name);

            // An unknown name yields null rather than an exception, so callers must test the
            // result or check ContainsConfiguration first.
            if (propertyInfo == null)
                return null;

            // A null target works here because every property is static.
            return (QvxTargetTypeMetadata)propertyInfo.GetValue(null);
        }
    }
}
