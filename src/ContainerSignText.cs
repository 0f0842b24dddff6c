using System;
using System.Linq;

namespace BririVel
{
    /// <summary>
    /// Texts of the ContainerSigns add-on's content lists. A long list is spread over several
    /// signs: only the first carries the list marker, and each further sign continues it, starting
    /// with an ellipsis ("..." or "…") before the next entries.
    /// </summary>
    internal static class ContainerSignText
    {
        /// <summary>
        /// True for a sign that continues a list begun on another sign: its plain text starts with
        /// an ellipsis and holds at least one letter or digit after it. A bare "..." (the reset or
        /// placeholder text) is not a chunk.
        /// </summary>
        internal static bool IsContinuationChunk(string raw)
        {
            string plain = WarehouseText.PlainText(raw).TrimStart();
            string rest = plain.StartsWith("...", StringComparison.Ordinal) ? plain.Substring(3)
                : plain.StartsWith("\u2026", StringComparison.Ordinal) ? plain.Substring(1)
                : null;
            return rest != null && rest.Any(char.IsLetterOrDigit);
        }
    }
}
