using System;

namespace LormeNix.Rest.Query
{
    static class ScriptSupport
    {
        public const string XmlAttrPrefix = "attr:";

        public const string XmlContentFieldAlias = "ContentFieldAlias";
        public const string XmlContentFieldName = "ContentFieldName";

        public const string JsonArrayValueFieldAlias = "ArrayValueFieldAlias";
        public const string JsonArrayValueFieldName = "ArrayValueFieldName";

        /// <summary>
        /// Escaping strings in SELECT statements according to qvx rules.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string Encode(string input)
        {
            return input.Replace("\"", "\"\"");
        }
    }
}
