/*
 * Maps capability names to version numbers. Because this is a dictionary with the default
 * comparer, each name holds at most one version and name matching is case-sensitive.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class ConnectorCapabilities : Dictionary<string, int>
    {
        public ConnectorCapabilities()
        {
        }

        public void Set(string capabilityName, int version)
        {
            // Adds the capability, or overwrites its earlier version, so a duplicate name never
            // throws.
            this[capabilityName] = version;
        }

        public bool HasCapability(string capabilityName)
        {
            return ContainsKey(capabilityName);
        }

        /// <summary>
        /// Returns null rather than throwing when the name is absent, so a missing capability
        /// differs from a stored version of zero.
        /// </summary>
        public int? GetCapabilityVersion(string capabilityName)
        {
            if (!ContainsKey(capabilityName))
            {
                return null;
            }
            return this[capabilityName];
        }
    }
}
