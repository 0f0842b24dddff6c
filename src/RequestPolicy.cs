/*
 * Parses request text and picks the item token a request resolves to. TryStripKeyword removes a
 * leading command word, MatchRank scores how a name matched (0 best), and ChooseToken picks among
 * scored candidates by rank, then stock.
 */
using System;
using System.Collections.Generic;

namespace BririVel
{
    internal static class RequestPolicy
    {
        internal static bool TryStripKeyword(string text, IEnumerable<string> keywords, out string rest)
        {
            rest = string.Empty;
            string trimmed = (text ?? string.Empty).TrimStart();
            if (trimmed.Length == 0 || keywords == null) return false;
            foreach (string keyword in keywords)
            {
                string currentKeyword = (keyword ?? string.Empty).Trim();
                // The keyword must be followed by whitespace, so with "get" the text "get wood"
                // yields "wood", while "getaway" or a bare "get" fail; keywords are tried in order
                // and the first match wins.
                if (currentKeyword.Length > 0 && trimmed.Length > currentKeyword.Length
                    && trimmed.StartsWith(currentKeyword, StringComparison.OrdinalIgnoreCase)
                    && char.IsWhiteSpace(trimmed[currentKeyword.Length]))
                {
                    rest = trimmed.Substring(currentKeyword.Length).Trim();
                    return true;
                }
            }
            return false;
        }

        internal static int MatchRank(
            bool localizedName,
            bool prefabOrToken)
        {
            if (localizedName) return 0;
            return prefabOrToken ? 1 : 2;
        }

        internal static string ChooseToken(IEnumerable<(string token, int rank, int stock)> candidates)
        {
            string best = null;
            int bestRank = int.MaxValue;
            int bestStock = -1;
            // Lower rank wins, then higher stock, then the ordinally smaller token: ("b",0,5)
            // beats ("a",1,9), and ("a",0,5) beats ("b",0,5); null or empty tokens are skipped and
            // null returns when none remain.
            foreach ((string token, int rank, int stock) in candidates)
            {
                if (string.IsNullOrEmpty(token)) continue;
                if (rank < bestRank ||
                    (rank == bestRank && stock > bestStock) ||
                    (rank == bestRank && stock == bestStock &&
                     string.CompareOrdinal(token, best) < 0))
                {
                    best = token; bestRank = rank; bestStock = stock;
                }
            }
            return best;
        }
    }
}
