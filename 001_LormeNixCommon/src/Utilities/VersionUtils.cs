/*
 * Reads the entry assembly's file version attribute and either formats it as a short application
 * version string or returns its revision part.
 */
using System.Linq;
using System.Reflection;

namespace LormeNix.Common.Utilities
{
    public class VersionUtils
    {
        public static string GetApplicationVersion()
        {
            var version = GetVersionInfo();

            // only show three parts of version: major, minor, build, ignore the revision
            var versionString = string.Format("{0}.{1}", version.Major, version.Minor);
            if (version.Build > 0)
            {
                versionString = string.Format("{0}.{1}", versionString, version.Build);
            }

            return versionString;
        }

        public static int GetRevision()
        {
            var version = GetVersionInfo();
            return version.Revision;
        }

        private static System.Version GetVersionInfo()
        {
            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null)
            {
                // An empty Version has Major and Minor 0 and Build and Revision -1, so callers get
                // "0.0" and a revision of -1.
                return new System.Version();
            }

            object[] attribs = assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            if (!attribs.Any())
            {
                return new System.Version();
            }

            return new System.Version(((AssemblyFileVersionAttribute)attribs[0]).Version);
        }
    }
}
