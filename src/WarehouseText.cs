using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BririVel
{
    /// <summary>
    /// Text helpers shared by the processor: rich-text removal, the normalized form used for
    /// matching, item aliases and label matching. Results of PlainText and Normalize are memoized,
    /// since the same sign and label texts are read on every cycle.
    /// </summary>
    internal static class WarehouseText
    {
        /// <summary>
        /// A tag never spans a line break, so line breaks and the label separator "\u001f" stay.
        /// </summary>
        static readonly Regex Tag = new Regex("<.*?>", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Each memo is emptied once it holds this many texts, which bounds its memory.
        /// </summary>
        const int MemoLimit = 4096;
        static readonly Dictionary<string, string> PlainMemo = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Dictionary<string, string> NormalizedMemo = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Removes rich-text tags such as "&lt;color=white&gt;", "&lt;size=60%&gt;" or
        /// "&lt;/b&gt;". Null gives an empty string.
        /// </summary>
        internal static string PlainText(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return Memo(PlainMemo, value, text => text.IndexOf('<') < 0 ? text : Tag.Replace(text, string.Empty));
        }

        /// <summary>
        /// Tags are removed first, then only letters and digits are kept, lowercased, so
        /// "&lt;b&gt;Ore Box&lt;/b&gt;" becomes "orebox". Letters such as "ü" are kept.
        /// </summary>
        internal static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return Memo(NormalizedMemo, value, text =>
            {
                var result = new StringBuilder(text.Length);
                foreach (char c in PlainText(text).ToLowerInvariant())
                    if (char.IsLetterOrDigit(c)) result.Append(c);
                return result.ToString();
            });
        }

        internal static TValue Memo<TValue>(Dictionary<string, TValue> memo, string key, Func<string, TValue> compute)
        {
            if (memo.TryGetValue(key, out TValue cached)) return cached;
            if (memo.Count >= MemoLimit) memo.Clear();
            TValue value = compute(key);
            memo[key] = value;
            return value;
        }

        /// <summary>
        /// Every normalized name an item answers to: its prefab name, its token without "$item_",
        /// its English and German names and the built-in German aliases of the prefab and token.
        /// Empty names and repeats are left out.
        /// </summary>
        internal static string[] BuildAliases(string prefab, string token, string english, string german)
        {
            var aliases = new List<string>();
            void Add(string alias)
            {
                if (!string.IsNullOrEmpty(alias) && !aliases.Contains(alias)) aliases.Add(alias);
            }
            string prefabName = Normalize(prefab);
            string tokenName = Normalize(token?.Replace("$item_", string.Empty));
            Add(prefabName);
            Add(tokenName);
            Add(Normalize(english));
            Add(Normalize(german));
            foreach (string alias in GermanAliases(prefabName).Concat(GermanAliases(tokenName))) Add(alias);
            return aliases.ToArray();
        }

        /// <summary>
        /// A label may join several sign texts with "\u001f"; it names the item when any part,
        /// normalized, is one of its aliases. A part carrying a fill priority ("Wood 3") is also
        /// tried without it. ambiguous is true when every matching alias is shared with other
        /// items, so the caller can ask whether the chest already holds this item.
        /// </summary>
        internal static bool LabelNamesItem(string label, IEnumerable<string> aliases, Func<string, bool> isShared, out bool ambiguous)
        {
            ambiguous = false;
            if (string.IsNullOrEmpty(label) || aliases == null) return false;
            var known = new HashSet<string>(aliases, StringComparer.Ordinal);
            bool found = false;
            foreach (string part in label.Split('\u001f'))
            {
                string plain = PlainText(part).Trim();
                string name = Normalize(plain);
                if (!known.Contains(name) && WarehouseContainerPolicy.TryParseNumberedLabel(plain, out string numbered, out _))
                    name = Normalize(numbered);
                if (name.Length == 0 || !known.Contains(name)) continue;
                // An alias that belongs to this item alone settles it.
                if (isShared == null || !isShared(name))
                {
                    ambiguous = false;
                    return true;
                }
                found = true;
                ambiguous = true;
            }
            return found;
        }

        /// <summary>
        /// Aliases are chosen by exact normalized name, switched first on length. Several names share
        /// alias sets, such as iron, ironore and scrapiron.
        /// </summary>
        static IEnumerable<string> GermanAliases(string name)
        {
            if (name == null) yield break;
            switch (name.Length)
            {
            case 3:
                if (name == "tin") { yield return "zinn"; yield return "zinnbarren"; }
                break;
            case 4:
                if (name == "wood") yield return "holz";
                else if (name == "coal") yield return "kohle";
                else if (name == "iron") { yield return "eisen"; yield return "eisenbarren"; yield return "altmetall"; }
                break;
            case 5:
                if (name == "stone") yield return "stein";
                else if (name == "resin") yield return "harz";
                break;
            case 6:
                if (name == "bronze") { yield return "bronze"; yield return "bronzebarren"; }
                else if (name == "silver") { yield return "silber"; yield return "silbererz"; yield return "silberbarren"; }
                else if (name == "copper") { yield return "kupfer"; yield return "kupfererz"; yield return "kupferbarren"; }
                break;
            case 7:
                if (name == "thistle") yield return "distel";
                else if (name == "ironore") { yield return "eisen"; yield return "eisenbarren"; yield return "altmetall"; }
                else if (name == "feather") { yield return "feder"; yield return "federn"; }
                break;
            case 8:
                // The name[2] test only pre-filters before the full comparison. The full string
                // equality decides.
                if (name[2] == 'n' && name == "finewood") yield return "edelholz";
                else if (name == "roundlog" || name == "corewood") yield return "kernholz";
                else if (name[2] == 'a' && name == "feathers") { yield return "feder"; yield return "federn"; }
                break;
            case 9:
                if (name == "silverore") { yield return "silber"; yield return "silbererz"; yield return "silberbarren"; }
                else if (name == "scrapiron") { yield return "eisen"; yield return "eisenbarren"; yield return "altmetall"; }
                else if (name == "copperore") { yield return "kupfer"; yield return "kupfererz"; yield return "kupferbarren"; }
                break;
            case 10:
                if (name == "blackmetal") { yield return "schwarzmetall"; yield return "schwarzmetallbarren"; }
                break;
            case 11:
                if (name == "ancientbark") yield return "uralteborke";
                break;
            case 15:
                if (name == "blackmetalscrap") { yield return "schwarzmetall"; yield return "schwarzmetallbarren"; }
                break;
            }
        }
    }
}
