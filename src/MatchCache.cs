using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BririVel
{
    /// <summary>
    /// Remembers a regex's result per text, since the same sign texts are matched many times per
    /// cycle. Match results are read-only, so one instance can be handed out repeatedly. The memo
    /// is emptied once it holds Limit texts, which bounds its memory.
    /// </summary>
    internal sealed class MatchCache
    {
        private const int Limit = 4096;
        private readonly Regex regex;
        private readonly Dictionary<string, Match> results = new Dictionary<string, Match>(StringComparer.Ordinal);

        internal MatchCache(Regex regex)
        {
            this.regex = regex ?? throw new ArgumentNullException(nameof(regex));
        }

        /// <summary>
        /// Null is matched as an empty string.
        /// </summary>
        internal Match Match(string text)
        {
            text ??= string.Empty;
            if (results.TryGetValue(text, out Match cached)) return cached;
            if (results.Count >= Limit) results.Clear();
            Match match = regex.Match(text);
            results[text] = match;
            return match;
        }

        internal bool IsMatch(string text) => Match(text).Success;
    }
}
