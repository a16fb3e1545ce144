/*
 * Turns short text fields into words, function-like "Name(arg)" entries, integer ranges, lists,
 * dictionaries and time spans, and formats seconds back as text. Most readers split with
 * WordSeparators through GetWords. GetFunctionName and GetFunctionArgument pair up to read entries
 * such as "Fire(3)", and GetDictionaryInt applies both to each word. Text made by
 * SecondsToStringTimeSpan can be read back by FromTimeSpanInSeconds. The two separator arrays are
 * public static fields, so changing one changes parsing for every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaNex {
    public static class DXParser {

        /// <summary>
        /// Because '-' is a separator, a minus sign never survives into a word. The time-span
        /// readers check the first character for it instead, and GetRangeInt reads "5-10" as two
        /// numbers.
        /// </summary>
        public static char[] WordSeparators = new char[]
        {' ', ';', '\n', '\t', '\r', '-', ':', '+', '|', '&', '(', ')', '[', ']', '*', '/', ','};

        /// <summary>
        /// Only whitespace, used to trim text before searching it for a character.
        /// </summary>
        public static char[] TextSeparators = new char[]
        {' ', '\n', '\r', '\t'};

        public static string GetWord(string text) {
            // Returns null when the text holds only separators.
            return text.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        }

        public static string[] GetWords(string text) {
            return text.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string GetWordBefore(string text, char c) {

            text = text.Trim(TextSeparators);

            int nF = text.IndexOf(c);

            // If the character is missing or is the very first one, the whole trimmed text comes
            // back, so "Fire" gives "Fire".
            if (nF <= 0)
                return text;

            return text.Substring(0, nF);

        }

        public static string GetWordBetween(string text, char c1, char c2) {

            text = text.Trim(TextSeparators);

            // Uses the first occurrence of each character, so "Fire(3)" gives "3". The result is
            // null when either character is missing or c2 comes before c1.
            int nIni = text.IndexOf(c1);
            int nFin = text.IndexOf(c2);

            if (nIni < 0 || nFin < 0 || nFin <= nIni)
                return null;

            return text.Substring(nIni + 1, nFin - nIni - 1);

        }

        public static string MsToStringTimeSpan(int ms) {
            // Integer division drops the remainder, so 1999 ms prints as "1s".
            return SecondsToStringTimeSpan(ms / 1000);
        }

        /// <summary>
        /// Example: 90061 gives "1d 1h 1m 1s", which FromTimeSpanInSeconds reads back. The tests
        /// use &gt; not &gt;=, so exactly 3600 prints as "60m" and exactly 60 as "60s".
        /// </summary>
        public static string SecondsToStringTimeSpan(int nSeconds) {

            var ret = new System.Text.StringBuilder();

            if (nSeconds > 3600 * 24) {
                ret.Append($"{nSeconds / (3600 * 24)}d");
                nSeconds -= 3600 * 24 * (nSeconds / (3600 * 24));
            }

            if (nSeconds > 3600) {
                ret.Append($" {nSeconds / (3600)}h");
                nSeconds -= 3600 * (nSeconds / 3600);
            }

            if (nSeconds > 60) {
                ret.Append($" {nSeconds / (60)}m");
                nSeconds -= 60 * (nSeconds / 60);
            }

            ret.Append($" {nSeconds}s");

            return ret.ToString().Trim(' ');
        }

        public static int FromTimeSpanInSeconds(string text) {

            if (string.IsNullOrWhiteSpace(text))
                return 0;

            var isNegative = false;

            // The sign is read from the first character only and applied to the total, so "-1h
            // 30m" gives -5400.
            if (text.FirstOrDefault() == '-') {
                isNegative = true;
            }

            var words = GetWords(text);
            var time = 0;

            foreach (var w in words) {

                var mult = 0;

                // Later tests overwrite earlier ones, so d beats h, h beats m and m beats s. The
                // unit is taken to be the last character, which Remove strips before parsing. A
                // word with no unit letter counts as plain seconds, and any other malformed word
                // makes int.Parse throw.
                if (w.Contains('s')) {
                    mult = 1;
                }

                if (w.Contains('m')) {
                    mult = 60;
                }

                if (w.Contains('h')) {
                    mult = 3600;
                }

                if (w.Contains('d')) {
                    mult = 3600 * 24;
                }

                if (mult == 0) {
                    time += int.Parse(w);
                } else {
                    time += (mult * int.Parse(w.Remove(w.Length - 1)));
                }

            }

            if (isNegative)
                return -time;

            return time;

        }

        public static int FromTimeSpanInHours(string text) {

            if (string.IsNullOrWhiteSpace(text))
                return 0;

            var isNegative = false;

            if (text.FirstOrDefault() == '-') {
                isNegative = true;
            }

            var words = GetWords(text);
            var hours = 0;

            foreach (var w in words) {

                var mult = 0;

                // Words holding 's' or 'm' are skipped entirely, so "1d 2h 30m" gives 26. A bare
                // number counts as hours.
                if (!w.Contains('s') && !w.Contains('m')) {

                    if (w.Contains('h')) {
                        mult = 1;
                    }

                    if (w.Contains('d')) {
                        mult = 24;
                    }

                    if (mult == 0) {
                        hours += int.Parse(w);
                    } else {
                        hours += (mult * int.Parse(w.Remove(w.Length - 1)));
                    }

                }

            }

            if (isNegative)
                return -hours;

            return hours;
        }

        public static string GetFunctionName(string text) {
            return GetWordBefore(text, '(').Trim();
        }

        public static string GetFunctionArgument(string text) {
            return GetWordBetween(text, '(', ')');
        }

        public static DXPair<int> GetRangeInt(string text) {

            var words = GetWords(text);

            // Empty text gives (0,0), a single number n gives (n,n), and any words after the
            // second are ignored.
            if (words.Length == 0)
                return new DXPair<int>(0, 0);

            if (words.Length == 1)
                return new DXPair<int>(int.Parse(words[0]));

            return new DXPair<int>(
                int.Parse(words[0]),
                int.Parse(words[1])
            );
        }

        public static List<T> GetList<T>(string text, Func<string, T> parseValue) {

            if (string.IsNullOrWhiteSpace(text))
                return new List<T>();

            var words = DXEXtensions_String.Split(text, true, new[] { ' ', ',', ';' });

            // Each piece is passed through parseValue in order. The splitting itself is done by
            // DXEXtensions_String.Split.
            return words.Select(w => parseValue(w)).ToList();

        }

        public static Dictionary<T, int> GetDictionaryInt<T>(string text, Func<string, T> parseValue) {

            if (string.IsNullOrWhiteSpace(text))
                return new Dictionary<T, int>();

            var words = DXEXtensions_String.Split(text, true, new[] { ' ', ',', ';' });

            // Each word such as "Fire(3)" maps its parsed name to its argument. A missing or
            // non-numeric argument gives 0, and two words with the same parsed key make
            // ToDictionary throw.
            return words.ToDictionary(w => parseValue(GetFunctionName(w)), w => {
                int nR = 0;
                int.TryParse(GetFunctionArgument(w), out nR);
                return nR;
            });

        }

    }
}
