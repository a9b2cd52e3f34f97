/*
 * Reads typed values from XML nodes. Each public helper delegates to GetValue with a parse
 * function and a flag that chooses between a child element and an attribute. A null node, a
 * missing child or a missing attribute returns the supplied default. A present value goes to the
 * parser, and parse errors propagate to the caller.
 */
using System;
using System.Xml;

namespace LormeNix.Common.Utilities
{
    internal class XmlReaderUtils
    {
        public static string GetString(XmlNode xmlNode, string name, string defaultValue = null)
        {
            return GetValue(xmlNode, name, defaultValue, text => text);
        }

        /// <summary>
        /// Unlike the other helpers, this reads the given node's own text rather than a child or an
        /// attribute.
        /// </summary>
        public static string GetStringValue(XmlNode xmlNode, string defaultValue = null)
        {
            if (xmlNode == null)
            {
                return defaultValue;
            }

            return xmlNode.InnerText;
        }
        
        public static string GetAttributeString(XmlNode xmlNode, string name, string defaultValue = null)
        {
            return GetValue(xmlNode, name, defaultValue, text => text, true);
        }
        
        /// <summary>
        /// A present but empty element makes int.Parse throw instead of returning defaultValue.
        /// </summary>
        public static int GetInteger(XmlNode xmlNode, string name, int defaultValue = 0)
        {
            return GetValue(xmlNode, name, defaultValue, int.Parse);
        }
        
        public static int GetAttributeInteger(XmlNode xmlNode, string name, int defaultValue = 0)
        {
            return GetValue(xmlNode, name, defaultValue, int.Parse, true);
        }
        
        public static bool GetAttributeBool(XmlNode xmlNode, string name, bool defaultValue = false)
        {
            return GetValue(xmlNode, name, defaultValue, bool.Parse, true);
        }

        public static T GetEnumValue<T>(XmlNode xmlNode, string name, T defaultValue, bool isAttribute = false)
        {
            var stringValue = isAttribute
                ? GetAttributeString(xmlNode, name)
                : GetString(xmlNode, name, string.Empty);
                
            // Enum.Parse is case-sensitive here and also accepts numeric text, so "1" maps to the
            // member with value 1; an unknown name throws.
            if (string.IsNullOrEmpty(stringValue))
            {
                return defaultValue;
            }

            return (T)Enum.Parse(typeof (T), stringValue);
        }

        private static T GetValue<T>(XmlNode xmlNode, string name, T defaultValue,  Func<string, T> parseFunction, bool isAttribute = false)
        {
            var value = defaultValue;

            if (xmlNode != null)
            {
                // The child lookup uses SelectSingleNode, so name is an XPath expression evaluated
                // relative to xmlNode.
                var valueNode = isAttribute
                                    ? (xmlNode.Attributes != null ? xmlNode.Attributes.GetNamedItem(name) : null)
                                    : xmlNode.SelectSingleNode(name);

                if (valueNode != null)
                {
                    value = parseFunction(valueNode.InnerText);
                }
            }

            return value;
        }
    }
}
