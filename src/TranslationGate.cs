/*
 * Validates a supplied translation table against a reference table, reporting keys that are
 * missing or blank, keys not in the reference, and keys whose numbered placeholders differ. Only
 * placeholder mismatches make a report invalid; missing and unknown keys are listed but still
 * pass. Language codes are checked separately by pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BririVel
{
    internal static class TranslationGate
    {
        /// <summary>
        /// Two or three letters plus optional hyphenated subtags of 2 to 8 alphanumerics,
        /// case-insensitive; underscores become hyphens first, so "pt_BR" passes.
        /// </summary>
        static readonly Regex LanguageCode = new Regex(
            "^[a-z]{2,3}(?:-[a-z0-9]{2,8})*$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches composite format items such as {0}, {1,5} or {2:N2} and captures the numeric
        /// index in group 1.
        /// </summary>
        static readonly Regex Placeholder = new Regex(
            @"\{([0-9]+)(?:,[^{}]+)?(?::[^{}]+)?\}",
            RegexOptions.CultureInvariant);

        internal static bool IsValidLanguageCode(string value)
        {
            string normalized = (value ?? string.Empty).Trim().Replace('_', '-');
            return LanguageCode.IsMatch(normalized);
        }

        internal static Report Validate(
            IDictionary<string, string> reference,
            IDictionary<string, string> supplied)
        {
            Report report = new Report();
            // With either table null, an empty report is returned, which counts as valid.
            if (reference == null || supplied == null) return report;

            foreach (KeyValuePair<string, string> requiredPair in reference)
            {
                if (!supplied.TryGetValue(requiredPair.Key, out string translated) ||
                    string.IsNullOrWhiteSpace(translated))
                {
                    report.Missing.Add(requiredPair.Key);
                    continue;
                }
                // Indexes are compared as sorted sets. Reordering and repeats are allowed, so
                // "{0} {0}" against "{0}" passes, but "{1}" against "{0}" fails.
                string[] expected = PlaceholderSet(requiredPair.Value);
                string[] actual = PlaceholderSet(translated);
                if (!expected.SequenceEqual(actual))
                    report.InvalidPlaceholders.Add(requiredPair.Key);
            }
            // Unknown keys are found with the reference dictionary's own key comparison.
            foreach (string key in supplied.Keys)
                if (!reference.ContainsKey(key)) report.Unknown.Add(key);

            // Sorting makes report order independent of dictionary enumeration order.
            report.Missing.Sort(StringComparer.OrdinalIgnoreCase);
            report.Unknown.Sort(StringComparer.OrdinalIgnoreCase);
            report.InvalidPlaceholders.Sort(StringComparer.OrdinalIgnoreCase);
            return report;
        }

        static string[] PlaceholderSet(string value)
        {
            // Indexes are sorted as strings, so "10" precedes "2"; both sides use the same order,
            // so SequenceEqual still compares like with like.
            return Placeholder.Matches(value ?? string.Empty)
                .Cast<Match>()
                .Select(match => match.Groups[1].Value)
                .Distinct()
                .OrderBy(index => index, StringComparer.Ordinal)
                .ToArray();
        }

        internal sealed class Report
        {
            internal bool IsValid { get { return InvalidPlaceholders.Count == 0; } }
            internal readonly List<string> Missing = new List<string>();
            internal readonly List<string> Unknown = new List<string>();
            internal readonly List<string> InvalidPlaceholders = new List<string>();
        }
    }
}
