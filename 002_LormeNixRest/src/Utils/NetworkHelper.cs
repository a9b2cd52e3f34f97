/*
 * Resolves a URI host through DNS and tests the resulting addresses. IsUriBlocked checks an allow
 * list, then a list of single IPs or CIDR ranges. IsUriLocalHost checks for loopback or the
 * machine's own addresses. Any failure, including DNS resolution, surfaces as
 * InvalidConnectionPropertiesException.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using LormeNix.Common.Exceptions;
using log4net;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Properties;
using LormeNix.Common.Source;

namespace LormeNix.Rest.Utils
{
    /// <summary>
    /// Uri utilities.
    /// </summary>
    public static class NetworkHelper
    {
        /// <summary>
        /// Checks if uri is blocked (resolve name to ip first).
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="blockedIPsList"></param>
        /// <param name="allowSourceList"></param>
        /// <returns></returns>
        public static bool IsUriBlocked(Uri uri, IEnumerable<string> blockedIPsList, IEnumerable<string> allowSourceList = null)
        {
            try
            {
                var host = Dns.GetHostAddresses(uri.DnsSafeHost);
                // Allow entries are checked first and win. If any resolved address of an allow
                // source matches the host, the URI is not blocked, whatever the blocked list says.
                if (allowSourceList != null)
                {
                    foreach (var source in allowSourceList)
                    {
                        // An empty entry ends the allow-list scan, so entries after it are never
                        // consulted.
                        if (string.IsNullOrEmpty(source))
                            break;
                        var sourceIP = Dns.GetHostAddresses(source);
                        var equal = host.Intersect(sourceIP);
                        if (equal.Any())
                            return false;
                    }
                }
                foreach (var blockedIP in blockedIPsList)
                {
                    IPAddress ip;
                    if (IPAddress.TryParse(blockedIP, out ip))
                    {
                        if (host.Contains(ip))
                            return true;
                    }
                    else
                    {
                        // For list of blocked IPs items written in CIDR notation uses IPNetwork2 package : https://www.nuget.org/packages/IPNetwork2/
                        System.Net.IPNetwork iPnetwork;
                        if (System.Net.IPNetwork.TryParse(blockedIP, out iPnetwork))
                        {
                            if (host.Any(hostIp => iPnetwork.Contains(hostIp)))
                                return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new InvalidConnectionPropertiesException(string.Format("Error applying URI restrictions: {0}", e.Message));
            }

            return false;
        }

        /// <summary>
        /// Check if uri is local host.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static bool IsUriLocalHost(Uri uri)
        {
            try
            {
                var host = Dns.GetHostAddresses(uri.DnsSafeHost);
                // The machine's own addresses, so a URI naming this host by an external address
                // also counts as local.
                var localHost = Dns.GetHostAddresses(Dns.GetHostName());
                foreach (var ip in host)
                {
                    if (IPAddress.IsLoopback(ip))
                        return true;
                    foreach (var lip in localHost)
                    {
                        if (ip.Equals(lip))
                            return true;
                    }
                }
            }
            catch (Exception e)
            {
                throw new InvalidConnectionPropertiesException(string.Format("Error applying URI restrictions: {0}", e.Message));
            }
            return false;
        }
    }
}
