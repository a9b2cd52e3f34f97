using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    /// <summary>
    /// A property whose value is a list of name/value pairs (input type "keyvaluepairs").
    /// </summary>
    [DataContract]
    public class NameValuePairCollectionProperty : Property
    {
        public NameValuePairCollectionProperty(string name, string displayName) : base(name, displayName)
        {
            NameValuePairs = new List<NameValuePair>();
        }

        [DataMember(Name = "nameValuePairs")]
        public IList<NameValuePair> NameValuePairs { get; private set; }

        /// <summary>
        /// The pairs are copied, so clearing or filling the clone's pairs leaves the original as
        /// it was.
        /// </summary>
        internal override Property Clone()
        {
            var clonedProperty = new NameValuePairCollectionProperty(Name, DisplayName);
            base.SetFields(clonedProperty);
            clonedProperty.NameValuePairs = NameValuePairs.Select(p => new NameValuePair(p.Name, p.Value)).ToList();
            return clonedProperty;
        }
    }
}
