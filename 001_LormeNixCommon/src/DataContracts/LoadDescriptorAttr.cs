/*
 * Holds a load description (prefix, from clause, table name and field names), with each field name
 * wrapped as a FieldNameAttr for serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class LoadDescriptorAttr
    {
        public LoadDescriptorAttr(string prefix, string fromClause, string table, IList<string> fields)
        {
            this.Prefix = prefix;
            this.FromClause = fromClause;
            this.TableName = table;
            
            // A null fields list leaves Fields null rather than empty, so readers must check for
            // null. An empty input gives an empty Fields list.
            if (fields != null)
            {
                this.Fields = new List<FieldNameAttr>();
                foreach (String field in fields)
                {
                    this.Fields.Add(new FieldNameAttr(field));
                }
            }
        }

        [DataMember(Name = "fieldLoads")]
        public  IList<FieldNameAttr> Fields { get; set; }

        [DataMember(Name = "tableName")]
        public string TableName { get; set; }

        [DataMember(Name = "fromClause")]
        public string FromClause { get; set; }
        
        [DataMember(Name = "prefix")]
        public string Prefix { get; set; }
    }
}
