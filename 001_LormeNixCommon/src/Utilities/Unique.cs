using System;
using System.Collections.Generic;
using System.Linq;

namespace LormeNix.Common.Utilities
{
    public static class Unique
    {
        /// <summary>
        /// Makes unique names for collection items
        /// </summary>
        /// <param name="uniqPostfixFormat">Postfix format to generate unique names. please note "{}" simbols are mandatory and will be replaced with index that will be increased util it reach uniqueness</param>
        public static void MakeUniqueNames<T>(ICollection<T> items, Func<T, string> nameSelector,
            Action<T, string> nameSetter, string uniqPostfixFormat = "_u{}") where T : class
        {
            // Duplicates are collected before any renaming, so renames made in the loop do not
            // change which items are processed.
            var duplicatedItems = items.GroupBy(nameSelector).Where(g => g.Count() > 1)
                    .SelectMany(g => g.Skip(1)).ToList();

            foreach (var duplicatedItem in duplicatedItems)
            {
                // Each call re-reads all current names, so a postfix chosen earlier in this loop
                // is seen and not reused.
                IncreaseUntilUnique(duplicatedItem, items, nameSelector, nameSetter, uniqPostfixFormat);
            }
        }

        /// <summary>
        /// Generates unique name for new item
        /// </summary>
        /// <param name="uniqPostfixFormat">Postfix format to generate unique names. please note "{}" simbols are mandatory</param>
        public static string MakeUniqueName<T>(string newItemName, IEnumerable<T> items, Func<T, string> nameSelector, string uniqPostfixFormat = "_u{}") where T : class
        {
            // please note "{}" is replaced manually to "{1}" since format strings are specified as "{}"
            uniqPostfixFormat = "{0}" + uniqPostfixFormat.Replace("{}", "{1}");

            var resultName = newItemName;
            var allNames = items.Select(nameSelector).ToArray();
            var counter = 0;

            // The original name is tried first and returned unchanged when free.
            while (allNames.Contains(resultName))
            {
                resultName = string.Format(uniqPostfixFormat, newItemName, counter);
                counter += 1;
            }

            return resultName;
        }

        /// <summary>
        /// Increases index to make item unique
        /// </summary>
        /// <param name="uniqPostfixFormat">Postfix format to generate unique names. please note "{}" simbols are mandatory</param>
        private static void IncreaseUntilUnique<T>(T duplicatedItem, IEnumerable<T> items, Func<T, string> nameSelector, Action<T, string> nameSetter, string uniqPostfixFormat)
        {
            // please note "{}" is replaced manually to "{1}" since format strings are specified as "{}"
            uniqPostfixFormat = "{0}" + uniqPostfixFormat.Replace("{}", "{1}");

            var duplicatedItemName = nameSelector(duplicatedItem);

            // The snapshot includes the item's own current name. That is harmless, because a
            // postfixed value never equals the bare name.
            var allNames = items.Select(nameSelector).ToArray();

            var counter = 0;

            while (true)
            {
                var value = string.Format(uniqPostfixFormat, duplicatedItemName, counter);
                counter += 1;

                // If the format has no "{}", every attempt yields the same value, and this loop
                // never ends when that value is taken.
                if (allNames.Contains(value)) continue;
                nameSetter(duplicatedItem, value);

                break;
            }
        }
    }
}
