using System;
using System.Collections.Generic;
using System.Linq;

namespace LormeNix.Common.Utilities
{
    public static class TreeExtension
    {
        /// <summary>
        /// Method converts recursive collection (where each child have reference on nested collection) into enumerable
        /// </summary>
        public static IEnumerable<T> Expand<T>(this T root, Func<T, IEnumerable<T>> nestedItemsSelector)
        {
            var nestedItems = nestedItemsSelector(root);

            if (nestedItems != null)
            {
                // Each level re-enumerates through nested iterators, so very deep trees cost more
                // per item and the depth is bounded by the stack.
                foreach (var item in nestedItems.SelectMany(item =>
                    item.Expand(i => nestedItemsSelector(i))))
                {
                    yield return item;
                }
            }
            yield return root;
        }

        /// <summary>
        /// Executes Action for each item in colleciton recursively
        /// </summary>
        /// <param name="performActionCondition">Function to determine if action should be performed</param>
        public static void TreeForeach<T>(this T source, Func<T, IEnumerable<T>> nestedItemsSelector, Action<T> action,
            Func<T, bool> performActionCondition = null) where T : class
        {
            TreeForeach(new[] { source }, nestedItemsSelector, action, performActionCondition);
        }

        /// <summary>
        /// Executes Action for each item in colleciton recursively
        /// </summary>
        /// <param name="performActionCondition">Function to determine if action should be performed</param>
        public static void TreeForeach<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> nestedItemsSelector,
            Action<T> action, Func<T, bool> performActionCondition = null)
        {
            foreach (var item in source)
            {
                // The condition only gates the action; children of a skipped item are still
                // visited.
                if (performActionCondition == null || performActionCondition(item))
                {
                    action(item);
                }

                var nestedItems = nestedItemsSelector(item);

                if (nestedItems != null)
                {
                    TreeForeach(nestedItems, nestedItemsSelector, action, performActionCondition);
                }
            }
        }

        /// <summary>
        /// Recursively converts source recursive collection into destination collection using provided search functions
        /// </summary>
        public static TR DeepConvert<T, TR>(this T root, Func<T, IEnumerable<T>> nestedItemsSelector, Func<T, TR> resultSelector, Action<TR, IEnumerable<TR>> setNestedResults)
        {
            var result = resultSelector(root);
            var nested = nestedItemsSelector(root).Select(i => i.DeepConvert(nestedItemsSelector, resultSelector, setNestedResults));
            setNestedResults(result, nested);
            return result;
        }

        /// <summary>
        /// Builds path to the node in the tree hierarchy
        /// </summary>
        public static IEnumerable<TR> BuildNodePath<T, TR>(this T node, Func<T, T> parentNodeSelector, Func<T, TR> pathComponentSelector) where T : class
        {
            // A stack reverses the walk up the parents, so the path reads root first and the node
            // last. For example, node C under B under A gives A, B, C.
            var path = new Stack<TR>();

            while (node != null)
            {
                var nodeValue = pathComponentSelector(node);
                path.Push(nodeValue);

                node = parentNodeSelector(node);
            }

            return path;
        }
    }
}
