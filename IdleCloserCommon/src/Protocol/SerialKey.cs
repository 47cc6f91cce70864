/*
 * A serial key whose shape is checked on construction: six hyphen-separated groups of four letters
 * or digits, accepted in any case. The key is stored upper-cased, so a lower-case key and its
 * upper-case form give the same WholeKey text.
 */
#region

using System;
using System.Text.RegularExpressions;

#endregion

namespace IdleCloser.Common.Protocol
{
    /// <summary>
    ///     Represents license serial key like XXXX-XXXX-XXXX-XXXX-XXXX-XXXX.
    ///     Serializable.
    /// </summary>
    [Serializable]
    public class SerialKey
    {
        public SerialKey(string wholeKey)
        {
            if (!ShapeValid(wholeKey))
            {
                throw new ArgumentException("Bad serial shape");
            }

            WholeKey = wholeKey.ToUpperInvariant();
        }
        
        /// <summary>
        ///     Gets whole serial key.
        /// </summary>
        public string WholeKey { get; private set; }

        /// <inheritdoc />
        public override string ToString()
        {
            return WholeKey;
        }

        public static bool ShapeValid(string wholeKey)
        {
            // The blank check comes first because Regex.Match throws on a null input.
            return !string.IsNullOrWhiteSpace(wholeKey) &&
                    Regex.Match(wholeKey, KeyPattern,
                            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Success;
        }

        private static readonly string KeyPattern = @"^([0-9a-z]{4}-){5}([0-9a-z]{4})$";
    }
}
