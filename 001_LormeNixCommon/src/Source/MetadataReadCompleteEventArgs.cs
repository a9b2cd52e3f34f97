/*
 * Event arguments that carry one TableInfo, set at construction and replaceable later through its
 * public setter.
 */
using System;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Source
{
    public class MetadataReadCompleteEventArgs : EventArgs
    {
        #region Constructors

        public MetadataReadCompleteEventArgs(TableInfo tableInfo)
        {
            TableInfo = tableInfo;
        }

        #endregion

        #region Properties

        public TableInfo TableInfo { get; set; }

        #endregion
    }
}
