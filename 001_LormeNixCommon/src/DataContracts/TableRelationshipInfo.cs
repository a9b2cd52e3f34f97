/*
 * Links a foreign key in one table to the key it refers to in another. Both ends are
 * TableKeyReference, so either end can be a single or a compound key.
 */
using System;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class TableRelationshipInfo
    {
        public TableRelationshipInfo(TableKeyReference foreignKeyReference, TableKeyReference targetTableKeyReference)
        {
            ForeignKeyReference = foreignKeyReference;
            TargetTableKeyReference = targetTableKeyReference;
        }

        [DataMember(Name = "foreignKeyReference")]
        public TableKeyReference ForeignKeyReference { get; set; }

        [DataMember(Name = "targetTableKeyReference")]
        public TableKeyReference TargetTableKeyReference { get; set; }
    }
}
