/*
 * Builds a LOAD script statement that lists the selected field names with optional aliases, and
 * wraps a name in brackets when it is not a plain identifier.
 */
using System.Collections.Generic;
using System.Text;
using LormeNix.Common.DataContracts;
using GarvovexView.Qvx.QvxLibrary;

namespace LormeNix.Common.Services
{
    public class LoadStatementBuilderService
    {
        /// <summary>
        /// Aliases are matched by position; a null list, a shorter list or a blank entry leaves
        /// that field without an alias. For example, fields A and Order Date with aliases null and
        /// OD give LOAD A, then a line break and a tab, then [Order Date] as OD;.
        /// </summary>
        public string Build(IEnumerable<FieldInfo> selectedFields, IList<string> aliasNames, bool formatWithOneFieldPerLine = true)
        {
            string sql = string.Empty;
            var sb = new StringBuilder();
            var fieldIndex = 0;
            sb.Append("LOAD ");
            bool firstValue = true;
            foreach (var selectedField in selectedFields)
            {
                if (firstValue)
                {
                    firstValue = false;
                }
                else
                {
                    sb.Append(", ");
                    if (formatWithOneFieldPerLine)
                    {
                        sb.AppendLine();
                        sb.Append("\t");
                    }
                }
                sb.Append(GetScriptFieldName(selectedField.Name));

                //add the alias if there is one
                var aliasName = aliasNames?.Count > fieldIndex ? aliasNames[fieldIndex] : null;
                if (!string.IsNullOrWhiteSpace(aliasName))
                {
                    sb.Append($" as {GetScriptFieldName(aliasName)}");
                }
                fieldIndex++;
            }
            sb.Append(";");
            sql = sb.ToString();

            return sql;

        }

        public static string GetScriptFieldName(string fieldName)
        {
            if (BracketsRequired(fieldName))
            {
                // Closing brackets are doubled before the name is wrapped, so a]b becomes [a]]b].
                fieldName = fieldName.Replace("]", "]]");
                return $"[{fieldName}]";
            }

            return fieldName;
        }
        public static bool BracketsRequired(string fieldName)
        {
            // A plain name starts with a letter, an underscore or a percent sign and continues
            // with those characters or digits. Anything else, such as 1st or a name containing a
            // space, needs brackets.
            const string UnbracketedFieldNamePattern = @"^[a-zA-Z_%][a-zA-Z_0-9%]*$";
            var unbracketedFieldNameRegex = new System.Text.RegularExpressions.Regex(UnbracketedFieldNamePattern);
            return !unbracketedFieldNameRegex.IsMatch(fieldName);
        }
    }
}
