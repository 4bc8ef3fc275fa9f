using SMS.Provider.Constants;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SMS.Provider.Extentions
{
    public static class StringExtentions
    {
        /// <summary>
        /// Replaces every key of the map with its value (a null value removes the key). A null text stays null.
        /// </summary>
        public static string RequestBodyReplace(Dictionary<string, string> replaceDictionary, string text)
        {
            if (text == null)
                return null;

            foreach (var item in replaceDictionary)
            {
                text = text.Replace(item.Key, item.Value);
            }

            return text;
        }

        /// <summary>
        /// Removes one leading occurrence of value.
        /// </summary>
        public static string CropStart(this string text, string value)
        {
            return !string.IsNullOrEmpty(value) && text.StartsWith(value, StringComparison.Ordinal) ? text.Substring(value.Length) : text;
        }

        /// <summary>
        /// Removes one trailing occurrence of value.
        /// </summary>
        public static string CropEnd(this string text, string value)
        {
            return !string.IsNullOrEmpty(value) && text.EndsWith(value, StringComparison.Ordinal) ? text.Substring(0, text.Length - value.Length) : text;
        }

        public static IEnumerable<string> SplitStr(this string text, string separator)
        {
            return text.Split(separator);
        }

        /// <summary>
        /// Parses "key:value;key:value" into (key, value) pairs; a pair is split at its first key/value
        /// separator, and pairs without a key are skipped.
        /// </summary>
        public static List<(string, string)> HeadersParse(this string header)
        {
            var headers = new List<(string, string)>();
            if (string.IsNullOrWhiteSpace(header))
                return headers;

            foreach (var pair in header.Split(SmsProviderConstants.Instance.HeaderSplit, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = pair.IndexOf(SmsProviderConstants.Instance.HeaderKeyValSplit, StringComparison.Ordinal);
                if (index <= 0)
                    continue;

                var key = pair.Substring(0, index).Trim();
                if (key.Length > 0)
                    headers.Add((key, pair.Substring(index + SmsProviderConstants.Instance.HeaderKeyValSplit.Length).Trim()));
            }

            return headers;
        }

        public static string ToUpperEng(this string text)
        {
            return text.ToUpper(CultureInfo.InvariantCulture);
        }
    }
}
