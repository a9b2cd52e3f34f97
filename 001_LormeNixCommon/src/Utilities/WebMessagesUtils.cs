/*
 * Normalizes line breaks in a message: blank lines are dropped and the rest are rejoined with
 * "\n", so "a\r\n\r\nb" becomes "a\nb".
 */
using System.Linq;

namespace LormeNix.Common.Utilities
{
    public static class WebMessagesUtils
    {
        public static string PrepareWebMessage(this string message)
        {
            const string separator = "\n";
            var parsedLines = message.Split('\n', '\r').Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
            return string.Join(separator, parsedLines);
        }
    }
}
