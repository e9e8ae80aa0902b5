using System;
using System.Globalization;

namespace PeldeNor
{
    // Locale detection for the installer UI. Reads CurrentUICulture (the Windows
    // user-interface language — distinct from IME typing language and keyboard
    // layout) and normalises it to one of the supported ObnoLin culture
    // codes. Anything unrecognised returns "en".
    internal static class InstallerLanguage
    {
        // The culture codes the installer UI is offered in.
        private static readonly string[] Supported = new string[] {
            "zh","en","ja","ko","fr","de","es","th","id","ru",
            "ar","pt","it","pl","cs","nl","ms","he","hi","vi","tr",
            "zh-TW",
        };

        // The UI culture the current user has set in Windows (e.g. "zh-TW").
        internal static string Current
        {
            // Normalize always yields a member of Supported, so callers can use this result
            // directly as a culture code.
            get { return Normalize(CultureInfo.CurrentUICulture.Name); }
        }

        internal static bool IsSupported(string language)
        {
            return Array.IndexOf(Supported, language) >= 0;
        }

        // Map a raw culture name to a supported code. Package/CLDR quirks
        // (Traditional-Chinese regions → zh-TW, Indonesian "in", Hebrew "iw")
        // are folded back onto the supported codes.
        internal static string Normalize(string raw)
        {
            // Null or blank input becomes "", whose primary subtag is unsupported, so it falls
            // through to "en". Underscores become hyphens so "zh_HK" matches like "zh-HK".
            var c = (raw ?? "").Trim().ToLowerInvariant().Replace('_', '-');

            var traditional = new[] { "zh-tw", "zh-hk", "zh-mo", "zh-hant" };
            foreach (var t in traditional)
            {
                // Trailing subtags still match, e.g. "zh-hant-tw" maps to "zh-TW", while "zh-hans"
                // or "zh-cn" fall through to plain "zh".
                if (c == t || c.StartsWith(t + "-", StringComparison.Ordinal)) return "zh-TW";
            }

            // Only the language subtag is compared from here, so "pt-br" becomes "pt" and "fr-ca"
            // becomes "fr".
            var primary = c.Split('-')[0];
            if (primary == "in") return "id";
            if (primary == "iw") return "he";
            // The comparison is case-sensitive; "zh-TW" in Supported is reached only through the
            // early return above.
            return IsSupported(primary) ? primary : "en";
        }
    }
}
