using System;

namespace Westwind.Tools
{
    public static class StringExtensions
    {
        /// <summary>
        /// Returns the text between the first beginDelim and the endDelim after it, or an empty
        /// string when either is missing. allowMissingEndDelimiter returns the rest of the text
        /// when there is no endDelim; returnDelimiters includes both delimiters in the result.
        /// </summary>
        public static string ExtractString(this string source, string beginDelim, string endDelim,
            bool caseSensitive = false, bool allowMissingEndDelimiter = false, bool returnDelimiters = false)
        {
            if (string.IsNullOrEmpty(source))
                return string.Empty;

            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int begin = source.IndexOf(beginDelim, comparison);
            if (begin < 0)
                return string.Empty;

            int start = begin + beginDelim.Length;
            int end = source.IndexOf(endDelim, start, comparison);
            if (end < 0)
            {
                if (!allowMissingEndDelimiter)
                    return string.Empty;
                return source.Substring(returnDelimiters ? begin : start);
            }

            if (returnDelimiters)
                return source.Substring(begin, end + endDelim.Length - begin);
            return source.Substring(start, end - start);
        }
    }
}
