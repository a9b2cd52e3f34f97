/*
 * Reflection and string helpers for generated code: one collects the serialized member names of a
 * model type, the other capitalises the first letter of a name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace LormeNix.Common.Utilities
{
    public class CodeGenerationUtils
    {
        /// <summary>
        /// Get Data member names in from connectors model type
        /// </summary>
        public static IList<string> GetDataMemberNames(Type modelType)
        {
            var dataMemberNames = new List<string>();

            var properties = modelType.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var p in properties)
            {
                // Inherited attributes are ignored because inherit is false; properties without
                // DataMember are skipped.
                var customAttributes = p.GetCustomAttributes(typeof(DataMemberAttribute), false);
                if (customAttributes.Length <= 0)
                {
                    continue;
                }
                var attribute = (DataMemberAttribute)customAttributes.First();
                // Uses the attribute's Name when it is set, otherwise the property's own name.
                dataMemberNames.Add(attribute.Name ?? p.Name);
            }
            return dataMemberNames;
        }

        public static string ToProperCaseName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
            // Only the first character changes, so "orderId" becomes "OrderId"; null or blank
            // input is returned unchanged.
            return name[0].ToString().ToUpper() + name.Substring(1);
        }
    }
}
