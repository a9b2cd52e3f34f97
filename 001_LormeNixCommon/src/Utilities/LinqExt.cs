/*
 * Adds two per-item helpers: Do runs an action lazily as items are pulled, and ForEach runs it
 * eagerly.
 */
using System;
using System.Collections.Generic;

namespace LormeNix.Common.Utilities
{
    public static class LinqExt
    {
        public static IEnumerable<TSource> Do<TSource>(this IEnumerable<TSource> source, Action<TSource> action)
        {
            // Nothing runs until the result is enumerated, and each enumeration runs the action
            // again.
            foreach (var item in source)
            {
                action(item);
                yield return item;
            }
        }

        /// <summary>
        /// Runs the action on each item at once.
        /// </summary>
        public static void ForEach<TSource>(this IEnumerable<TSource> source, Action<TSource> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}
