/*
 * Builds the three kinds of property update, always returning them as the base type so they can
 * share one list.
 */
using System.Collections.Generic;

namespace LormeNix.Common.DataContracts
{
    public static class PropertyUpdateInfoFactory
    {
        public static PropertyUpdateInfo CreateBooleanAttributeUpdate(string targetPropertyName, string attribute, bool value)
        {
            return new BooleanAttributePropertyUpdateInfo(targetPropertyName, attribute, value);
        }

        public static PropertyUpdateInfo CreateStringAttributeUpdate(string targetPropertyName, string attribute, string value)
        {
            return new StringAttributePropertyUpdateInfo(targetPropertyName, attribute, value);
        }

        public static PropertyUpdateInfo CreateValueUpdate(string targetPropertyName, string value)
        {
            // A value update is a string-attribute update with the attribute fixed to "value"; for
            // example, CreateValueUpdate("port", "8080") sets attribute "value" of property "port"
            // to "8080".
            return new StringAttributePropertyUpdateInfo(targetPropertyName, "value", value);
        }

        public static PropertyUpdateInfo CreateSelectListUpdate(string targetPropertyName, List<NameValuePair> items)
        {
            // The attribute name is fixed to "items", and the item list is stored as passed.
            return new SelectListPropertyUpdateInfo(targetPropertyName, "items", items);
        }
    }
}
