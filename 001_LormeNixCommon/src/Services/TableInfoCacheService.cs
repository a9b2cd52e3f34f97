/*
 * Persists one TableInfoCache per session id as a binary file in a per-connector folder under the
 * user's application data, and deletes stale files. GetCache loads the file for CurrentSessionId
 * on its first call, or starts an empty cache, and keeps that instance for later calls.
 * SaveCurrentState writes the instance back. CurrentSessionId names the file, so it must be set
 * before either call. Disk errors become debug assertions only, so the caller just sees an empty
 * or unsaved cache.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.Services
{
    public class TableInfoCacheService
    {
        #region Fields

        private TableInfoCache _tableInfoCache;

        private static readonly string ConnectorName;

        private static readonly string ConnectorCacheFolderPath;

        #endregion

        #region Properties

        public string CurrentSessionId { get; set; }

        #endregion

        #region Constructors

        static TableInfoCacheService()
        {
            // Get current connector name
            var entryAssembly = Assembly.GetEntryAssembly();
            // When there is no entry assembly, the folder name falls back to "$".
            ConnectorName = entryAssembly == null ? "$" : entryAssembly.GetName().Name;
            ConnectorCacheFolderPath =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Properties.LocalizableResourcesUI.Garvovex, ConnectorName);
        }
        
        #endregion

        #region Methods

        public TableInfoCache GetCache()
        {
            DebugHelper.Assert(!string.IsNullOrEmpty(CurrentSessionId), "CurrentSessionId must be set before looking up the cache.");

            // The loaded instance is kept even if CurrentSessionId changes later. A later save
            // then writes that same data under the new id's file name.
            return _tableInfoCache ?? (_tableInfoCache = Deserialize() ?? new TableInfoCache());
        }

        public void SaveCurrentState()
        {
            DebugHelper.Assert(!string.IsNullOrEmpty(CurrentSessionId), "CurrentSessionId must be set before saving the cache.");

            Serialize();
        }

        private void Serialize()
        {
            // Nothing is written when GetCache was never called.
            if (_tableInfoCache == null)
                return;

            try
            {
                var serializedObjectCachePath = GetPath();

                // Any earlier file is removed first; FileMode.Create in the formatter would also
                // overwrite it.
                if(File.Exists(serializedObjectCachePath))
                    File.Delete(serializedObjectCachePath);

                CacheObjectFormatter.Serialize(serializedObjectCachePath, _tableInfoCache);

            }
            catch (Exception ex)
            {
                DebugHelper.Assert(false, "The serialization of the Cache threw an exception", ex.GetBaseException().Message);
            }
        }

        private TableInfoCache Deserialize()
        {
            DebugHelper.Assert(!string.IsNullOrEmpty(CurrentSessionId), "CurrentSessionId must be set before loading cache.");

            TableInfoCache cache = null;

            try
            {
                var serializedObjectCachePath = GetPath();
                var fileInfo = new FileInfo(serializedObjectCachePath);

                if (!fileInfo.Exists)
                    return null;

                // A file that cannot be read is deleted so the next load does not fail on it
                // again. The error is then rethrown to the outer handler, which asserts and lets
                // null be returned.
                try
                {
                    cache = CacheObjectFormatter.Deserialize<TableInfoCache>(serializedObjectCachePath);
                }
                catch
                {
                    File.Delete(serializedObjectCachePath);
                    throw;
                }
            }
            catch(Exception ex)
            {
                DebugHelper.Assert(false, "The deserialization of the Cache threw an exception", ex.GetBaseException().Message);
            }

            return cache;

        }

        private string GetPath()
        {
            var cachePath = ConnectorCacheFolderPath;
            if (!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }

            // For session id abc, the file is tableinfo_abc.cached inside the connector folder;
            // the folder is created here if it is missing.
            return Path.Combine(cachePath, $"tableinfo_{CurrentSessionId}.cached");
        }

        public void Cleanup()
        {
            // Files last written more than a day before now are deleted, whatever session they
            // belong to. If the folder is missing, enumeration throws, and that is only logged.
            var fileCreationTimeThreshold = DateTime.UtcNow.AddDays(-1);

            try
            {
                foreach (var fileInfo in Directory.EnumerateFiles(ConnectorCacheFolderPath).Select(f => new FileInfo(f)).Where(fi => fi.LastWriteTimeUtc < fileCreationTimeThreshold))
                {
                    fileInfo.Delete();
                }
            }
            catch (Exception e)
            {
                var logger = LoggingService.GetLog();
                logger.Error("Error while cleaning up the old cache files.", e);
            }
        }

        #endregion
    }
}
