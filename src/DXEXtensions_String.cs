/*
 * String helpers: a Split whose empty-entry choice is a bool, and a StringBuilder extension for
 * formatted lines.
 */
using System;
using System.Text;

namespace CyvaNex
{
    public static class DXEXtensions_String
    {
        public static string[] Split(string text, bool removeEmptyEntries, char[] separators)
        {
            // With removeEmptyEntries, ",a,,b" gives a and b; without it, four items, two of them
            // empty.
            return text.Split(separators, removeEmptyEntries ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);
        }

        /// <summary>
        /// AppendFormat followed by a line break.
        /// </summary>
        public static StringBuilder AppendLineFormat(this StringBuilder This, string format, params object[] args)
        {
            return This.AppendFormat(format, args).AppendLine();
        }
    }
}
