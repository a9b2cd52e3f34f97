/*
 * Carries a replacement list of name/value items for one property attribute. The factory always
 * uses the attribute name "items", and the list is stored as passed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class SelectListPropertyUpdateInfo : PropertyUpdateInfo
    {
        public SelectListPropertyUpdateInfo(string name, string attribute, List<NameValuePair> items) : base(name, attribute)
        {
            Items = items;
        }

        [DataMember(Name = "items")]
        public IList<NameValuePair> Items { get; set; }
    }
}
