/*
 * Folds text into forms used for comparison and search. Accents are stripped by decomposing to
 * FormD and dropping non-spacing marks, symbols are dropped or turned into spaces, and backslashes
 * in paths become forward slashes. Normalize chains lowercasing, trimming, accent removal and
 * symbol removal. NormalizeExactSearchTerm shares the first steps, but it drops apostrophes and
 * turns other symbols into a space instead of removing them.
 */
using System.Globalization;
using System.Text;

namespace MidaRa.Helpers
{
internal static class TextHelper
    {
        public static string RemoveAccents(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var normalized = text.Normalize(System.Text.NormalizationForm.FormD);
            var builder = new System.Text.StringBuilder(normalized.Length);

            foreach (var ch in normalized)
            {
                // Example: é decomposes to e plus a combining acute, which is a NonSpacingMark, so
                // only e is kept. Recomposing to FormC afterwards rejoins any pairs that were not
                // stripped.
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    builder.Append(ch);
            }

            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        public static string RemoveSymbols(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var result = new System.Text.StringBuilder(text.Length);

            foreach (var ch in text)
            {
                // Letters and digits are kept. A whitespace character is kept only when the output
                // is empty or its last character is not whitespace, so a run of spaces collapses
                // to one. Any other symbol is dropped.
                if (char.IsLetterOrDigit(ch) || (char.IsWhiteSpace(ch) && (result.Length == 0 || !char.IsWhiteSpace(result[^1]))))
                {
                    result.Append(ch);
                }
                else if (ch == '・')
                {
                    result.Append(' ');
                }
            }

            return result.ToString();
        }

        public static string Normalize(string text)
        {
            // The helpers hand empty input back unchanged, but this method returns null for both
            // null and empty input.
            if (string.IsNullOrEmpty(text))
                return null;

            return RemoveSymbols(RemoveAccents(text.ToLowerInvariant().Trim()));
        }

        public static string NormalizeExactSearchTerm(string text)
        {
            // Expects non-null text, because ToLowerInvariant is called directly.
            var normalized = RemoveAccents(text.ToLowerInvariant().Trim());
            var result = new System.Text.StringBuilder(normalized.Length);

            foreach (var ch in normalized)
            {
                switch (ch)
                {
                    case '\'':
                    case '‘':
                    case '’':
                        // Apostrophes are removed outright, so "don't" becomes "dont" rather than
                        // "don t".
                        continue;
                }

                // Whitespace is kept as it is, without collapsing runs. Every other symbol becomes
                // one space.
                if (char.IsLetterOrDigit(ch) || char.IsWhiteSpace(ch))
                    result.Append(ch);
                else
                    result.Append(' ');
            }

            return result.ToString();
        }

        public static string NormalizePath(string path)
        {
            return path.Replace('\\', '/');
        }
    }
}
