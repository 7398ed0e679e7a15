using System;
using System.Text;

namespace Outfitter
{
    /// <summary>
    /// Helpers for strings that come from outside the process: what the player types, or what a shared file holds.
    /// </summary>
    internal static class Text
    {
        /// <summary>The punctuation kept besides letters and digits.</summary>
        private const string Marks = "-_.,'!?()&+#";

        /// <summary>
        /// Keeps letters, digits and <see cref="Marks"/>; whitespace between kept characters becomes a single space, and
        /// leading or trailing whitespace is dropped. Everything else is dropped. Stops before the result would exceed
        /// <paramref name="max"/>.
        /// </summary>
        /// <param name="text">The text to clean; may be null or empty.</param>
        /// <param name="max">The longest the result may be.</param>
        internal static string Plain(string text, int max)
        {
            if (string.IsNullOrEmpty(text) || max <= 0)
            {
                return string.Empty;
            }

            StringBuilder plain = new StringBuilder(Math.Min(text.Length, max));

            // True once whitespace has been met, until the next kept character; consecutive whitespace collapses into one space.
            bool missed = false;

            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c) || Marks.IndexOf(c) >= 0)
                {
                    // A space only between kept characters, never at the start.
                    bool space = missed && plain.Length > 0;

                    if (plain.Length + (space ? 2 : 1) > max)
                    {
                        break;
                    }

                    if (space)
                    {
                        plain.Append(' ');
                    }

                    missed = false;
                    plain.Append(c);
                    continue;
                }

                if (char.IsWhiteSpace(c))
                {
                    missed = true;
                }
            }

            return plain.ToString();
        }

        /// <summary>
        /// The text if it could be a prefab name — at most 64 characters of letters, digits, <c>_ - . ( )</c> and inner
        /// spaces — or null otherwise.
        /// </summary>
        internal static string PrefabName(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length > 64 || text[0] == ' ' || text[text.Length - 1] == ' ')
            {
                return null;
            }

            foreach (char c in text)
            {
                if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9') &&
                    c != '_' && c != '-' && c != '.' && c != '(' && c != ')' && c != ' ')
                {
                    return null;
                }
            }

            return text;
        }
    }
}
