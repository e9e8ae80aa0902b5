/*
 * Maps a culture name to one supported interface language, falling back to en. It lowercases,
 * turns underscores into hyphens and sends Traditional Chinese tags to zh-TW. Otherwise it keeps
 * the primary subtag: zh_Hant_TW gives zh-TW, pt-BR gives pt, iw-IL gives he, and an empty name
 * gives en.
 */
using System;
using System.Globalization;

namespace PeldeNor {
    internal static class InstallerLanguage {
        private static readonly string[] Supported = {
            "zh", "en", "ja", "ko", "fr", "de", "es", "th", "id", "ru", "ar", "pt",
            "it", "pl", "cs", "nl", "ms", "he", "hi", "vi", "tr", "hu", "zh-TW"
        };

        internal static string Current { get { return Normalize(CultureInfo.CurrentUICulture.Name); } }

        /// <summary>
        /// The lookup is ordinal and case-sensitive, so only the exact form zh-TW is supported.
        /// </summary>
        internal static bool IsSupported(string language) {
            return Array.IndexOf(Supported, language) >= 0;
        }
        internal static string Normalize(string raw) {
            string normalized = (raw ?? "").Trim().ToLowerInvariant().Replace('_', '-');
            foreach (string prefix in new[] { "zh-tw", "zh-hk", "zh-mo", "zh-hant" }) {
                if (normalized == prefix || normalized.StartsWith(prefix + "-", StringComparison.Ordinal))
                    return "zh-TW";
            }
            string primary = normalized.Split('-')[0];
            if (primary == "in") return "id";
            if (primary == "iw") return "he";
            return IsSupported(primary) ? primary : "en";
        }
    }
}
