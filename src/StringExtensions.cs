/*
 * String helpers for filling SecureString instances, replacing text case-insensitively, simple RTF
 * handling and joining names into a readable list with its own final separator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;

namespace Telrovik.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// Appends to whatever the SecureString already holds and then seals it, so it cannot be
        /// changed afterwards and a second call on it throws.
        /// </summary>
        public static void SetString(this SecureString secureString, string content)
        {
            if (content == null)
                throw new ArgumentNullException("content");
            if (secureString == null)
                throw new ArgumentNullException("secureString");

            for (int i = 0; i < content.Length; i++)
            {
                secureString.AppendChar(content[i]);
            }

            secureString.MakeReadOnly();
        }

        public static string ReplaceIgnoreCase(this string input, string search, string replace)
        {
            if (string.IsNullOrEmpty(search))
                return input;
            int start = 0;
            // Continuing after the inserted replacement keeps text inside it from being matched
            // again. Example: "aXa" with search "x" and replace "xx" gives "axxa" and stops,
            // instead of looping.
            while ((start = input.IndexOf(search, start, StringComparison.InvariantCultureIgnoreCase)) != -1)
            {
                input = input.Remove(start, search.Length).Insert(start, replace);
                start += replace.Length;
            }
            return input;
        }

        /// <summary>
        ///     Gibt an, ob ein String im RTF-Format vorliegt.
        /// </summary>
        public static bool IsRichText(this string input)
        {
            return input.StartsWith(@"{\rtf1");
        }

        /// <summary>
        ///     Wandelt einen normalen Text in einen RTF-Block um.
        /// </summary>
        public static string ToRichText(this string input)
        {
            var output = new StringBuilder(input);

            // Backslashes are escaped first so that the backslashes added for braces are not
            // doubled.
            output.Replace(@"\", @"\\");
            output.Replace(@"{", @"\{");
            output.Replace(@"}", @"\}");

            var res = new StringBuilder();
            foreach (var c in output.ToString()) 
                if (c <= 127)
                    res.Append(c);
                else
                    res.Append("\\u" + Convert.ToUInt32(c) + "?");

            // Double line breaks are replaced before single ones so that a blank line becomes one
            // paragraph break instead of two line breaks.
            res.Replace(Environment.NewLine + Environment.NewLine, @"\par ");
            res.Replace(Environment.NewLine, @"\line ");

            return res.ToString();
        }

        public static string JoinNames(IEnumerable items, string separator = ", ", string lastSeparator = "und")
        {
            // OfType<object> leaves out null items before ToString is called.
            return items.OfType<object>().Select(i => i.ToString()).Join(separator, lastSeparator);
        }

        /// <summary>
        /// Example: A, B and C give "A, B und C", two items give "A und B", and an empty sequence
        /// gives an empty string. The sequence is enumerated several times.
        /// </summary>
        public static string Join(this IEnumerable<string> strings, string separator = ", ", string lastSeparator = "und")
        {
            var count = strings.Count();
            return count == 0
                ? string.Empty
                : (count == 1
                    ? strings.First()
                    : string.Join(separator, strings.Take(count - 1)) + " " + lastSeparator + " " + strings.Last());
        }
    }
}
