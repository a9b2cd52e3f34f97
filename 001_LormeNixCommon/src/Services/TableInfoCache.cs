/*
 * Holds table metadata entries in memory and looks them up by their Key. The Serializable
 * attribute lets TableInfoCacheService write the cache to disk through BinaryFormatter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Properties;
using LormeNix.Common.Utilities;
using TableInfo = LormeNix.Common.DataContracts.TableInfo;

namespace LormeNix.Common.Services
{
    [Serializable]
    public class TableInfoCache
    {
        #region Constructors

        [InjectionConstructor]
        public TableInfoCache()
        { }

        #endregion

        #region Properties

        public IList<TableInfo> TableInfoList { get; private set; }

        public bool IsInitialized => TableInfoList != null;

        #endregion

        #region Methods

        /// <summary>
        /// Appends entries without removing duplicates, so lookups return the first entry added for
        /// a key. The list is created here on first use, which is what IsInitialized reports.
        /// </summary>
        public void UpdateCache(IEnumerable<TableInfo> tableInfos)
        {
            if (TableInfoList == null)
                TableInfoList = new List<TableInfo>();

            ((List<TableInfo>) TableInfoList).AddRange(tableInfos);
        }

        public TableInfo GetTableInfo(string containerName, string ownerName, string tableName)
        {
            if (TableInfoList == null)
                return null;

            // Null parts are dropped together with their dots, so (null, "dbo", "T") gives
            // "dbo.T". An empty container name is kept, giving ".dbo.T".
            var tableKey = (containerName is null ? string.Empty : containerName + ".") + (ownerName is null ? string.Empty : ownerName + ".") + tableName;


            return
                TableInfoList.FirstOrDefault(ti => ti.Key == tableKey);
        }

        public TableInfo GetTableInfo(string key)
        {
            if (TableInfoList == null)
                return null;

            return
                TableInfoList.FirstOrDefault(ti => ti.Key == key);
        }
    }
    #endregion
}
