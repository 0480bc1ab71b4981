using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MidaRa.Models;

namespace MidaRa.Services.LucidPush
{
    /// <summary>
    /// Evaluates Lucid Push trigger conditions against a notification's event context
    /// (server-wide and per-subscriber), and renders message templates by substituting
    /// <c>{variable}</c> placeholders.
    ///
    /// Context values are plain objects keyed by the catalog field id. Comparisons are
    /// type-aware: Bool, Number, Date and StringList fields are real typed values; everything
    /// else compares as strings.
    /// </summary>
    public static class ConditionEvaluator
    {
        /// <summary>Hard cap on a single regex evaluation to bound ReDoS exposure.</summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Returns whether a subscription matches an event.
        ///
        /// An empty/null condition list is treated as "match everything" — a subscription with
        /// no conditions fires for every notification. A condition without a field never matches.
        /// A field id unknown to the catalog is compared as a string.
        /// </summary>
        /// <param name="conditions">Conditions attached to the subscription (may be null/empty).</param>
        /// <param name="logic">How the conditions combine: <see cref="LucidPushLogic.And"/> or any other value for "any".</param>
        /// <param name="context">
        /// The resolved event context: catalog field id → value (string, bool, number,
        /// DateTime, or IEnumerable&lt;string&gt;).
        /// </param>
        public static bool Evaluate(
            IReadOnlyList<LucidPushCondition> conditions,
            LucidPushLogic logic,
            IReadOnlyDictionary<string, object> context)
        {
            // A null or empty list matches whatever the logic. This check has to run before Any,
            // which returns false on an empty list and would make an "any" subscription with no
            // conditions never fire.
            if (conditions == null || conditions.Count == 0)
            {
                return true;
            }

            // Any logic value other than And means "any", so one matching condition is enough.
            // Both forms stop at the first deciding condition, so later conditions may never be
            // evaluated.
            return logic != LucidPushLogic.And
                ? conditions.Any(c => Matches(c, context))
                : conditions.All(c => Matches(c, context));
        }

        /// <summary>
        /// Evaluates a single condition. Uses the catalog to pick a comparison path; an unknown
        /// field id falls back to a string comparison.
        /// </summary>
        private static bool Matches(LucidPushCondition condition, IReadOnlyDictionary<string, object> ctx)
        {
            // Rejecting blank fields also keeps a null id away from the catalog lookup, whose
            // dictionary throws on a null key.
            if (condition == null || string.IsNullOrWhiteSpace(condition.Field))
            {
                return false;
            }

            if (!ctx.TryGetValue(condition.Field, out var raw) || raw == null)
            {
                // Field not present in this event's context — the only operator that
                // can still be meaningful is an explicit "is false" check.
                return condition.Operator == ConditionOperator.IsFalse;
            }

            // The catalog type picks the coercion, not the runtime type of raw. A number stored
            // under a String field compares as its invariant text, and a value that cannot be
            // coerced to the catalog type makes the condition false.
            ConditionFieldType fieldType = ConditionFieldCatalog.TryGetField(condition.Field, out var info)
                ? info.Type
                : ConditionFieldType.String;

            // A null value becomes empty text. The number, bool and date paths then fail to parse
            // it and return false, while string Contains, StartsWith and EndsWith match
            // everything.
            var value = condition.Value ?? string.Empty;

            // Nothing here checks the operator against the field's catalog list. Each type path
            // returns false for operators it does not handle, so a mismatched operator never
            // matches and never throws.
            return fieldType switch
            {
                ConditionFieldType.Bool => EvalBool(condition.Operator, raw, value),
                ConditionFieldType.Number => EvalNumber(condition.Operator, raw, value),
                ConditionFieldType.Date => EvalDate(condition.Operator, raw, value),
                ConditionFieldType.StringList => EvalStringList(condition.Operator, raw, value),
                _ => EvalString(condition.Operator, raw, value)
            };
        }

        private static bool EvalBool(ConditionOperator op, object raw, string expected)
        {
            if (!TryAsBool(raw, out var actual))
            {
                return false;
            }

            // Equals and NotEquals also need the expected text to coerce: "true", "False", "1" or
            // "0". Any other text makes both false, so NotEquals is not the inverse of Equals
            // here.
            return op switch
            {
                ConditionOperator.IsTrue => actual,
                ConditionOperator.IsFalse => !actual,
                ConditionOperator.Equals => TryAsBool(expected, out var expectedBool) && actual == expectedBool,
                ConditionOperator.NotEquals => TryAsBool(expected, out var expectedBool) && actual != expectedBool,
                _ => false
            };
        }

        private static bool EvalNumber(ConditionOperator op, object raw, string expected)
        {
            if (!TryAsDouble(raw, out var actual))
            {
                return false;
            }

            // In and NotIn take a comma- or semicolon-separated list and skip entries that do not
            // parse. For example "2019, 2020; x" holds 2019 and 2020, so NotIn is true for an
            // actual value of 2021.
            if (op == ConditionOperator.In || op == ConditionOperator.NotIn)
            {
                bool inSet = SplitList(expected)
                    .Any(s => TryAsDouble(s, out var d) && Math.Abs(d - actual) < 1e-9);
                return op == ConditionOperator.In ? inSet : !inSet;
            }

            // Every other operator needs one parsable threshold. An unparsable one makes all of
            // them false, NotEquals included.
            if (!TryAsDouble(expected, out var expectedNumber))
            {
                return false;
            }

            // Equality uses an absolute tolerance of 1e-9, so values closer than that count as
            // equal. A NaN makes both Equals and NotEquals false.
            return op switch
            {
                ConditionOperator.Equals => Math.Abs(actual - expectedNumber) < 1e-9,
                ConditionOperator.NotEquals => Math.Abs(actual - expectedNumber) >= 1e-9,
                ConditionOperator.GreaterThan => actual > expectedNumber,
                ConditionOperator.LessThan => actual < expectedNumber,
                ConditionOperator.GreaterOrEqual => actual >= expectedNumber,
                ConditionOperator.LessOrEqual => actual <= expectedNumber,
                _ => false
            };
        }

        private static bool EvalDate(ConditionOperator op, object raw, string expected)
        {
            if (!TryAsDate(raw, out var actual))
            {
                return false;
            }

            // Both sides must parse. A string with an offset is shifted to UTC before the day is
            // taken, so 01:00 at +02:00 falls on the previous UTC day.
            if (!TryAsDate(expected, out var target))
            {
                return false;
            }

            // Compare the calendar day, not the time-of-day.
            int cmp = DateTime.Compare(actual.Date, target.Date);

            return op switch
            {
                ConditionOperator.Equals => cmp == 0,
                ConditionOperator.NotEquals => cmp != 0,
                ConditionOperator.GreaterThan => cmp > 0,
                ConditionOperator.LessThan => cmp < 0,
                ConditionOperator.GreaterOrEqual => cmp >= 0,
                ConditionOperator.LessOrEqual => cmp <= 0,
                _ => false
            };
        }

        private static bool EvalStringList(ConditionOperator op, object raw, string expected)
        {
            // A plain string counts as a one-element list. Any other non-enumerable value makes
            // every operator false.
            var actualList = AsStringList(raw);
            if (actualList == null)
            {
                return false;
            }

            switch (op)
            {
                // Contains matches a whole element, ignoring case, not a substring. "sci-fi"
                // matches an element "Sci-Fi" but not "Sci-Fi Classics".
                case ConditionOperator.Contains:
                    return actualList.Any(s => string.Equals(s, expected, StringComparison.OrdinalIgnoreCase));
                case ConditionOperator.NotContains:
                    return !actualList.Any(s => string.Equals(s, expected, StringComparison.OrdinalIgnoreCase));
                // An empty or separator-only expected value leaves wanted empty, so In is false
                // and NotIn is true.
                case ConditionOperator.In:
                case ConditionOperator.NotIn:
                {
                    // Subscriber supplied a comma-separated list: does the item's list contain
                    // any one of those values?
                    var wanted = SplitList(expected);
                    bool any = actualList.Any(have =>
                        wanted.Any(want => string.Equals(have, want, StringComparison.OrdinalIgnoreCase)));
                    return op == ConditionOperator.In ? any : !any;
                }
            }

            return false;
        }

        private static bool EvalString(ConditionOperator op, object raw, string expected)
        {
            // Non-string values are formatted with the invariant culture, so a bool reads "True"
            // and a double uses '.'.
            var actual = (raw as string) ?? Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;

            switch (op)
            {
                case ConditionOperator.Equals:
                    return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.NotEquals:
                    return !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                // An empty expected value is found in every string, so Contains, StartsWith and
                // EndsWith match and NotContains never does.
                case ConditionOperator.Contains:
                    return actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case ConditionOperator.NotContains:
                    return actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0;
                case ConditionOperator.StartsWith:
                    return actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.EndsWith:
                    return actual.EndsWith(expected, StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.In:
                case ConditionOperator.NotIn:
                {
                    var inSet = SplitList(expected)
                        .Any(s => string.Equals(actual, s, StringComparison.OrdinalIgnoreCase));
                    return op == ConditionOperator.In ? inSet : !inSet;
                }
                // IsMatch is unanchored: the pattern may match anywhere in the text unless it uses
                // ^ and $.
                case ConditionOperator.Matches:
                {
                    try
                    {
                        // RegexTimeout caps execution, and any malformed pattern throws, which the
                        // catch below converts to false.
                        return Regex.IsMatch(actual, expected, RegexOptions.IgnoreCase, RegexTimeout);
                    }
                    catch
                    {
                        return false;
                    }
                }
            }

            return false;
        }

        // --------------------------------------------------------------------
        // Coercion helpers
        // --------------------------------------------------------------------

        private static bool TryAsBool(object raw, out bool value)
        {
            // bool.TryParse accepts "true" and "false" in any case, with surrounding whitespace.
            // "1" and "0" are tried only after it fails. The bare string case rejects every other
            // string before it can reach Convert.ToBoolean.
            switch (raw)
            {
                case bool b:
                    value = b;
                    return true;
                case string s when bool.TryParse(s, out value):
                    return true;
                case string s when s == "1":
                    value = true;
                    return true;
                case string s when s == "0":
                    value = false;
                    return true;
                case string:
                    value = false;
                    return false;
                case null:
                    value = false;
                    return false;
                default:
                    // Numeric IConvertible values convert, with non-zero as true. Types without
                    // IConvertible throw, and are reported as not convertible.
                    try
                    {
                        value = Convert.ToBoolean(raw, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch
                    {
                        value = false;
                        return false;
                    }
            }
        }

        private static bool TryAsDouble(object raw, out double value)
        {
            switch (raw)
            {
                case null:
                    value = 0;
                    return false;
                case double d:
                    value = d;
                    return true;
                case float f:
                    // Through its shortest text, so a rating of 7.9f compares as 7.9.
                    value = double.Parse(f.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    return true;
                case int i:
                    value = i;
                    return true;
                case long l:
                    value = l;
                    return true;
                case decimal m:
                    value = (double)m;
                    return true;
                case string s:
                    // Try invariant first, then the current culture, to accept thresholds typed
                    // with either '.' or the host's decimal separator (e.g. ',').
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        return true;
                    }

                    // Invariant wins when both cultures accept the text. NumberStyles.Float allows
                    // no group separator, so "1,5" fails invariant and can parse here as 1.5 under
                    // a comma-decimal culture, while "1.5" is always read the invariant way.
                    return double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
                default:
                    // Other IConvertible numbers such as short or uint convert here. DateTime and
                    // non-convertible objects throw and return false.
                    try
                    {
                        value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch
                    {
                        value = 0;
                        return false;
                    }
            }
        }

        private static bool TryAsDate(object raw, out DateTime value)
        {
            switch (raw)
            {
                // A DateTime passes through unchanged with its Kind. Only DateTimeOffset and
                // string inputs are moved to UTC, and DateTime.Compare ignores Kind.
                case DateTime dt:
                    value = dt;
                    return true;
                case DateTimeOffset dto:
                    value = dto.UtcDateTime;
                    return true;
                case string s:
                    // Normalise to UTC; timestamps without an offset are assumed to be UTC.
                    return DateTime.TryParse(s, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);
                case null:
                    value = default;
                    return false;
                // Numbers and all other types are never read as dates.
                default:
                    value = default;
                    return false;
            }
        }

        /// <summary>Normalises a string-list context value (or a single string) to a flat string list.</summary>
        private static List<string> AsStringList(object raw)
        {
            switch (raw)
            {
                case null:
                    return null;
                // string must be matched before IEnumerable, because a string is itself an
                // enumerable of chars and would otherwise split into single characters.
                case string s:
                    return new List<string> { s };
                // Null and empty elements are dropped, so a list of only empty values behaves as
                // an empty list.
                case IEnumerable enumerable:
                    return enumerable
                        .Cast<object>()
                        .Select(x => x?.ToString() ?? string.Empty)
                        .Where(x => x.Length > 0)
                        .ToList();
                default:
                    return null;
            }
        }

        /// <summary>
        /// There is no escaping, so a value containing ',' or ';' cannot be listed. For example "
        /// PG, PG-13;; R " gives [PG, PG-13, R], and null gives an empty list.
        /// </summary>
        private static List<string> SplitList(string raw)
        {
            return (raw ?? string.Empty)
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
        }

        // --------------------------------------------------------------------
        // Template rendering
        // --------------------------------------------------------------------

        /// <summary>
        /// Substitutes <c>{field.id}</c> placeholders in a template with values from the
        /// context. Placeholders with no value in the context are replaced by an empty string.
        /// </summary>
        public static string Render(string template, IReadOnlyDictionary<string, object> context)
        {
            // A null or empty template renders as empty text, never null.
            if (string.IsNullOrEmpty(template))
            {
                return string.Empty;
            }

            // Only tokens that start with a letter and use letters, digits, '_' or '.' are
            // placeholders; "{1}" and "{ name }" stay verbatim. A RegexTimeout here is not caught,
            // so RegexMatchTimeoutException reaches the caller.
            return Regex.Replace(
                template,
                @"\{([A-Za-z][A-Za-z0-9_.]*)\}",
                match =>
                {
                    var key = match.Groups[1].Value;
                    // Key matching follows the context dictionary's own comparer, not the
                    // catalog's case-insensitive one.
                    if (!context.TryGetValue(key, out var raw) || raw == null)
                    {
                        return string.Empty;
                    }

                    // Lists join with ", ", and a null element leaves an empty slot ("a, , b"). A
                    // DateTime shows only its day. DateTimeOffset, numbers and bools go through
                    // Convert.ToString with the invariant culture.
                    return raw switch
                    {
                        string s => s,
                        IEnumerable enumerable when raw is not string => string.Join(", ",
                            enumerable.Cast<object>().Select(x => x?.ToString())),
                        DateTime dt => dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        _ => Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty
                    };
                },
                RegexOptions.None,
                RegexTimeout);
        }
    }
}
