/*
 * Base of the update records that name a target property and one of its attributes. The KnownType
 * list lets the serializer handle the string, boolean and select-list subclasses through this base
 * type.
 */
using System;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(StringAttributePropertyUpdateInfo))]
    [KnownType(typeof(BooleanAttributePropertyUpdateInfo))]
    [KnownType(typeof(SelectListPropertyUpdateInfo))]
    public class PropertyUpdateInfo
    {
        /// <summary>
        /// Internal, so outside this assembly updates are built through the public subclass
        /// constructors or the factory.
        /// </summary>
        internal PropertyUpdateInfo(string name, string attribute)
        {
            Name = name;
            Attribute = attribute;
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "attribute")]
        public string Attribute { get; private set; }
    }
}
