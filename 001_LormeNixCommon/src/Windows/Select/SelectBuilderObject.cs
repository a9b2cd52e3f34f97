/*
 * Describes one selectable table for building a select query: its names, its field list and its
 * table metadata. Only ObjectDescription raises a change notification, so bindings refresh after
 * construction only for that value.
 */
using LormeNix.Common.DataContracts;
using LormeNix.Common.Windows.Models;
using System.Collections.Generic;

namespace LormeNix.Common.Windows.Select
{
    /// <summary>
    /// Holds info about objects required to construct the Select query.
    /// </summary>
    public class SelectBuilderObject : ViewModelBase
    {
        private string objectDescription;
        public string ObjectName { get; set; }
        public string ObjectDisplayName { get; set; }
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public string ObjectDescription {
            get
            {
                return objectDescription;
            }
            set
            {
                objectDescription = value;
                OnPropertyChanged("ObjectDescription");
            }
        }
        public IList<SelectBuilderField> Fields { get; set; }
        public TableInfo TableMetadata { get; set; }
    }
}
