/*
 * Holds a named value located by a '/'-separated path.
 */
using System.Linq;

namespace LormeNix.Parse.Data
{
    public class PaginationField
    {
        private const char PathSeparator = '/';

        public string Name { get; set; }

        public string Path { get; set; }

        public string Value { get; set; }

        public string LastPathSegment => PathSegments.Any() ? PathSegments.Last() : string.Empty;

        /// <summary>
        /// For example, "a/b" gives ["a","b"] with last segment "b", while an empty Path gives no
        /// segments and an empty last segment.
        /// </summary>
        public string[] PathSegments => !string.IsNullOrEmpty(Path) ? Path.Split(PathSeparator) : new string[] { };
    }
}
