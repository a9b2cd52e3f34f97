/*
 * Names a raw table and, optionally, its data fields, each wrapped as a FieldNameAttr for
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class RawTableAttr
    {
        /// <summary>
        /// This constructor leaves Fields null.
        /// </summary>
        public RawTableAttr(string table)
        {
            Table = table;
        }

        public RawTableAttr(string table, IList<string> fields)
        {
            Table = table;

            // A null fields list also leaves Fields null. SelectDescriptorAttr's two-argument
            // constructor differs: it always creates its list.
            if (fields != null)
            {
                this.Fields = new List<FieldNameAttr>();
                foreach (String field in fields)
                {
                    this.Fields.Add(new FieldNameAttr(field));
                }
            }
        }

        [DataMember(Name = "dataFields")]
        public IList<FieldNameAttr> Fields { get; set; }

        [DataMember(Name = "name")]
        public string Table { get; set; }
    }
}
