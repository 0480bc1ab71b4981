/*
 * Normalises language codes into the shape TMDB requests use.
 */
namespace MidaRa.Helpers
{
    public static class LanguageCodeHelper
    {
        /// <summary>TMDB form: "pt_br" → "pt-BR", "DE" → "de", blank → "en-US".</summary>
        public static string NormalizeTmdbLanguage(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "en-US";
            // Split with a count of 2 keeps anything after the first hyphen together: "sr_latn_rs"
            // becomes "sr-latn-rs", then ["sr","latn-rs"].
            var parts = code.Trim().Replace('_', '-').Split('-', 2);
            var language = parts[0].ToLowerInvariant();
            if (parts.Length == 1) return language;
            // Only a two-letter region is upper-cased, so "pt-br" gives "pt-BR" while "zh-hans"
            // stays "zh-hans".
            return language + "-" + (parts[1].Length == 2 ? parts[1].ToUpperInvariant() : parts[1]);
        }
    }
}
