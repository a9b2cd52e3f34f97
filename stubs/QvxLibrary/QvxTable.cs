// Stand-in for the host SDK: tables and fields that a connection describes to the host.
using System.Collections.Generic;

namespace GarvovexView.Qvx.QvxLibrary
{
    public delegate IEnumerable<QvxDataRow> GetRowsHandler();

    /// <summary>
    /// A row of a table. The connector writes its rows to the data pipe itself, so no member of a
    /// row is read here.
    /// </summary>
    public class QvxDataRow
    {
    }

    public class QvxTable
    {
        public string TableName { get; set; }

        public QvxField[] Fields { get; set; }

        public GetRowsHandler GetRows { get; set; }
    }

    /// <summary>
    /// A table chosen for one execute, with the fields it has at that time.
    /// </summary>
    public class QvxDataTable
    {
        public QvxDataTable(QvxTable table)
        {
            QvxTable = table;
            Fields = table.Fields;
        }

        public QvxTable QvxTable { get; private set; }

        public string TableName
        {
            get { return QvxTable.TableName; }
        }

        public QvxField[] Fields { get; private set; }
    }

    public class QvxField
    {
        public QvxField(string fieldName, QvxFieldType type, QvxNullRepresentation nullRepresentation, FieldAttrType attrType)
        {
            FieldName = fieldName;
            Type = type;
            NullRepresentation = nullRepresentation;
            FieldFormat = new QvxFieldFormat { Type = attrType };
        }

        public string FieldName { get; private set; }

        public QvxFieldType Type { get; private set; }

        public QvxNullRepresentation NullRepresentation { get; private set; }

        public QvxFieldFormat FieldFormat { get; private set; }

        /// <summary>
        /// Sets the display format, e.g. "YYYY-MM-DD"; null leaves none.
        /// </summary>
        public void SetFormat(string format)
        {
            FieldFormat.Format = format;
        }
    }

    public class QvxFieldFormat
    {
        public FieldAttrType Type { get; set; }

        public string Format { get; set; }
    }
}
