using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BririVel
{
    /// <summary>
    /// Remembers a regex's result per text, since the same sign texts are matched many times per
    /// cycle. Match results are read-only, so one instance can be handed out repeatedly. The memo
    /// is bounded as WarehouseText's are (WarehouseText.Memo).
    /// </summary>
    internal sealed class MatchCache
    {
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
            return WarehouseText.Memo(results, text ?? string.Empty, regex.Match);
        }

        internal bool IsMatch(string text) => Match(text).Success;
    }
}
