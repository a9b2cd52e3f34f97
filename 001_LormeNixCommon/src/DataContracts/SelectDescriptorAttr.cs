/*
 * Holds the text of a select statement and, optionally, the names of fields to drop, each wrapped
 * as a FieldNameAttr.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class SelectDescriptorAttr
    {
        /// <summary>
        /// This constructor leaves DroppedFields null.
        /// </summary>
        public SelectDescriptorAttr(string selectStatement)
        {
            this.SelectContent = selectStatement;
        }

        public SelectDescriptorAttr(string statement, IList<string> droppedFields)
        {
            this.SelectContent = statement;
            // The list is created before the null check, so a null droppedFields gives an empty
            // list, not null.
            this.DroppedFields = new List<FieldNameAttr>();
            if (droppedFields != null)
            {
                foreach (String field in droppedFields)
                {
                    this.DroppedFields.Add(new FieldNameAttr(field));
                }
            }
        }

        [DataMember(Name = "content")]
        public string SelectContent { get; set; }

        [DataMember(Name = "fieldDrops")]
        public  IList<FieldNameAttr> DroppedFields { get; set; }
    }
}
