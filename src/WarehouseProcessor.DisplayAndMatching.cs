/*
 * Renders warehouse board signs (stock messages, request-search pages, statistics controls and
 * capacity counts), matches items to chest labels through name aliases, and sets up an index of
 * world objects for the current ZDOMan. WriteBoardCell stores a plain copy of each text it writes
 * under BoardRenderedTextKey, and CaptureStatsControl compares a cell's visible text with that
 * copy to tell a player's edit from the board's own output. LoadGermanNames fills the English and
 * German name tables, clears AliasCache and rebuilds AliasOwners; ItemAliases and LabelMatches
 * read those tables, so aliases cached before that call lack localized names. LoadGermanNames
 * needs ObjectDB.instance to exist and does nothing until it does.
 */
using BepInEx;
using ServersideQoL;
using ServersideQoL.Processors;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.IO;
using UnityEngine;

namespace BririVel;

public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>> {
    /// <summary>
    /// When the visible text differs from the stored rendered copy, it is read as a manual
    /// override: blank text or any text containing "auto" removes the group's override, and
    /// otherwise digits and keywords set the period and page. A missing cell, or a cell never
    /// written by WriteBoardCell, ends the call early.
    /// </summary>
    private void CaptureStatsControl(string group, Dictionary<int, ServersideQoLZDO> cells, int cell, bool allowDays, bool allowPage) {
        if (!cells.TryGetValue(cell, out ServersideQoLZDO record)) return;
        string rendered = record.ZDO.GetString(BoardRenderedTextKey, string.Empty);
        string visible = PlainText(record.Vars.GetText(string.Empty)).Trim();
        // An empty rendered copy means this board has not been written yet, so its text is not
        // treated as a player edit.
        if (string.IsNullOrEmpty(rendered)
            || string.Equals(visible, rendered, StringComparison.Ordinal)) return;
        string normalized = Normalize(visible);
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Contains("auto")) {
            _statsControls.Remove(group);
            Logger.LogInfo("Statistics board '" + group + "': returned to automatic rotation.");
            return;
        }
        // An existing override is reused, so a text that only names a page keeps a period set
        // earlier.
        StatsControl control = _statsControls.TryGetValue(group, out StatsControl current) ? current : new StatsControl();
        bool changed = false;
        // Every digit run becomes a number; a run too large for int fails TryParse, becomes -1 and
        // is dropped. For example "30 days page 2" gives [30, 2].
        var numbers = Regex.Matches(visible, @"\d+").Cast<Match>().Select(x => int.TryParse(x.Value, out int number) ? number : -1).Where(x => x >= 0).ToList();
        if (allowDays) {
            // The first number from 1 to 365 becomes the period; FirstOrDefault yields 0 when none
            // fits, which leaves Days unchanged. [500, 30, 2] gives 30.
            int days = numbers.FirstOrDefault(x => x is >= 1 and <= 365);
            if (days > 0) { control.Days = days; changed = true; }
        }
        if (allowPage) {
            int page = ParseStatsPage(normalized, numbers, allowDays);
            if (page > 0) { control.Page = page; changed = true; }
        }
        // The override is stored only when a value was parsed, so text with no usable content
        // never adds an empty StatsControl to _statsControls.
        if (changed) {
            control.ChangedAt = WarehouseClock.UtcNow;
            _statsControls[group] = control;
            Logger.LogInfo("Statistics board '" + group + "': manual period=" + (control.Days?.ToString() ?? "AUTO") + ", page=" + (control.Page?.ToString() ?? "AUTO") + " for 60 seconds.");
        }
    }

    /// <summary>
    /// Keywords win over digits and are checked in this order: overview or today gives page 1,
    /// compare gives 2, trend or forecast gives 3, record gives 4. The result 0 means no page was
    /// recognised.
    /// </summary>
    internal static int ParseStatsPage(string normalized, List<int> numbers, bool combined) {
        if (normalized.Contains("ubersicht") || normalized.Contains("übersicht") || normalized.Contains("overview") || normalized.Contains("heute") || normalized.Contains("today")) return 1;
        if (normalized.Contains("vergleich") || normalized.Contains("compare")) return 2;
        if (normalized.Contains("trend") || normalized.Contains("prognose") || normalized.Contains("forecast")) return 3;
        if (normalized.Contains("rekord") || normalized.Contains("record")) return 4;
        // On a board that also takes days, the first number is taken as the period, so the page
        // comes from the remaining numbers. "30 2" gives page 2. A lone "2" still gives page 2
        // because a single number is not skipped, and CaptureStatsControl then also takes 2 as the
        // period.
        IEnumerable<int> source = combined && numbers.Count > 1 ? numbers.Skip(1) : numbers;
        return source.FirstOrDefault(x => x is >= 1 and <= 4);
    }

    private static BoardMessage Metric(string language, string key, string value, string color) => new(WarehouseLocalization.Text(language, key), value, color);

    /// <summary>
    /// Only positive values get a "+", because FormatSignedAmount already adds "-" to negatives.
    /// Zero shows as "0" in green, and -1500 shows as "-1.5k" in red.
    /// </summary>
    private static BoardMessage SignedMetric(string language, string key, int value) => Metric(language, key, (value > 0 ? "+" : string.Empty) + FormatSignedAmount(value), value >= 0 ? "#80ff80" : "#ff6666");

    /// <summary>
    /// An index past the end of the list shows "-" with the same label, so a short list still fills
    /// every slot.
    /// </summary>
    private static BoardMessage TokenAt(string language, string key, List<KeyValuePair<string, int>> values, int index, string color) => index >= values.Count
        ? Metric(language, key, "-", color)
        : TokenMessage(language, key, values[index].Key, values[index].Value, color);

    /// <summary>
    /// A previous value of zero or less cannot serve as a divisor, so the result is "-" when
    /// current is also zero or less and the "new" label otherwise. Current 150 against previous 100
    /// gives "+50%", and 50 against 100 gives "-50%" (the sign comes from ToString).
    /// </summary>
    internal static string PercentChange(string language, int current, int previous) {
        if (previous <= 0) return current <= 0 ? "-" : WarehouseLocalization.Text(language, "stats.new");
        double value = 100d * (current - previous) / previous;
        return (value > 0 ? "+" : string.Empty) + value.ToString("0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// The key is split by decimal digits: the last two digits come first, the next two digits come
    /// second, and everything above them comes last. That last part is shortened to two digits
    /// unless fullYear is set, so 12345678 gives "78.56.34", or "78.56.1234" with fullYear.
    /// </summary>
    internal static string DayLabel(int key, bool fullYear = false) => (key % 100).ToString("00", CultureInfo.InvariantCulture) + "." + (key / 100 % 100).ToString("00", CultureInfo.InvariantCulture) + "." + (fullYear ? (key / 10000).ToString(CultureInfo.InvariantCulture) : (key / 10000 % 100).ToString("00", CultureInfo.InvariantCulture));

    /// <summary>
    /// The entry with the highest value wins, and ties keep enumeration order. An empty dictionary
    /// gives a default pair with a null key, which TokenMessage shows as "-".
    /// </summary>
    private static BoardMessage ItemMessage(string language, string key, Dictionary<string, int> values, string color) {
        var item = values.OrderByDescending(x => x.Value).FirstOrDefault();
        return TokenMessage(language, key, item.Key, item.Value, color);
    }

    /// <summary>
    /// A blank token shows "-" without an amount. Otherwise the localized item name is followed by
    /// the signed, shortened amount.
    /// </summary>
    private static BoardMessage TokenMessage(string language, string key, string token, int value, string color) => new(
        WarehouseLocalization.Text(language, key),
        string.IsNullOrWhiteSpace(token) ? "-" : LocalizedTokenName(token, language) + " " + (value > 0 ? "+" : string.Empty) + FormatSignedAmount(value), color);

    /// <summary>
    /// Each entry is copied into a new StockEntry, so later changes to the live entries do not
    /// alter the snapshot used for comparison.
    /// </summary>
    private static Dictionary<string, StockEntry> CloneSnapshot(Dictionary<string, StockEntry> source) => source.ToDictionary(x => x.Key, x => new StockEntry(x.Value.Token, x.Value.Name, x.Value.Amount), StringComparer.Ordinal);

    /// <summary>
    /// A null snapshot counts as empty, so every item in the other snapshot appears as added or
    /// removed. Keys are joined without regard to case. The name is taken from the newer entry,
    /// then the older entry, then the key. Zero deltas are dropped, and the rest are sorted by size
    /// and then by name, then cut to one board page. An item going from 10 to 4 gives -6.
    /// </summary>
    private static List<StockChange> CalculateChanges(Dictionary<string, StockEntry> before, Dictionary<string, StockEntry> after) {
        before ??= new Dictionary<string, StockEntry>(StringComparer.OrdinalIgnoreCase);
        after ??= new Dictionary<string, StockEntry>(StringComparer.OrdinalIgnoreCase);
        return before.Keys.Union(after.Keys, StringComparer.OrdinalIgnoreCase)
            .Select(key => {
                StockEntry start = before.TryGetValue(key, out StockEntry beforeEntry) ? beforeEntry : null;
                StockEntry end = after.TryGetValue(key, out StockEntry afterEntry) ? afterEntry : null;
                return new StockChange(end?.Name ?? start?.Name ?? key, (end?.Amount ?? 0) - (start?.Amount ?? 0));
            })
            .Where(x => x.Amount != 0)
            .OrderByDescending(x => Math.Abs(x.Amount))
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(BoardPageSize)
            .ToList();
    }

    /// <summary>
    /// Cells 0 to 3 hold the warehouse id, the heading, the message count and the chest capacity,
    /// and item slots start at cell 4. Unused slots get "-" so that text from an earlier, longer
    /// page is overwritten. The count shows every message even though only one page of them is
    /// drawn.
    /// </summary>
    private static void WriteBoardMessage(Dictionary<int, ServersideQoLZDO> cells, string id, string language, string heading, List<BoardMessage> messages, string capacityColor, string capacityLabel) {
        WriteBoardCell(cells, 0, "<color=#80ffff>" + WarehouseLocalization.Text(language, "board.warehouse") + "\n" + id.ToUpperInvariant());
        WriteBoardCell(cells, 1, "<color=#ffb347>" + heading);
        WriteBoardCell(cells, 2, $"<color=white>{WarehouseLocalization.Text(language, "board.positions")}\n{messages.Count}");
        WriteBoardCell(cells, 3, "<color=" + capacityColor + ">" + WarehouseLocalization.Text(language, "board.chests") + "\n" + capacityLabel);
        for (int i = 0; i < BoardPageSize; i++) {
            string text = i < messages.Count ? "<color=white>" + messages[i].Name + "\n<color=" + messages[i].Color + ">" + messages[i].Value : "<color=white>-";
            WriteBoardCell(cells, i + 4, text);
        }
    }

    private static void WriteRequestSearchBoard(Dictionary<int, ServersideQoLZDO> cells, string id, string language, RequestSearchNotice search, string capacityColor, string capacityLabel) {
        // Ceiling division with a minimum of 1, so an empty result still shows "1 / 1". For
        // example, 13 matches at 6 per page gives (13 + 5) / 6 = 3 pages.
        int pages = Math.Max(1, (search.Matches.Count + BoardPageSize - 1) / BoardPageSize);
        double period = pages == 1 ? 10d : 8d;
        // The page rotates with the time since the search started, at 8 seconds per page. After 20
        // seconds with 3 pages, 20 / 8 = 2.5 truncates to 2, and 2 % 3 = 2 is shown as "3 / 3".
        int page = Math.Min(pages - 1, (int)((WarehouseClock.UtcNow - search.StartedAt).TotalSeconds / period) % pages);
        List<RequestSuggestion> visible = search.Matches.Skip(page * BoardPageSize).Take(BoardPageSize).ToList();
        WriteBoardCell(cells, 0, "<color=#80ffff>" + WarehouseLocalization.Text(language, "board.warehouse") + "\n" + id.ToUpperInvariant());
        WriteBoardCell(cells, 1, "<color=#ffb347>" + WarehouseLocalization.Text(language, "request.suggestions") + "\n" + search.Query.ToUpperInvariant());
        WriteBoardCell(cells, 2, $"<color=white>{WarehouseLocalization.Text(language, "board.page")}\n{page + 1} / {pages}");
        WriteBoardCell(cells, 3, "<color=" + capacityColor + ">" + WarehouseLocalization.Text(language, "board.chests") + "\n" + capacityLabel);
        for (int index = 0; index < BoardPageSize; index++) {
            string text = "<color=white>-";
            if (index < visible.Count) {
                var match = visible[index];
                // The board's own warehouse is listed first and the others follow alphabetically,
                // each with its amount and its status text when one exists.
                string destinations = string.Join(" | ", match.Amounts
                    .OrderBy(pair => pair.Key.Equals(id, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(pair => pair.Key.ToUpperInvariant() + " " + FormatAmount(pair.Value) + " "
                        + (match.Statuses.TryGetValue(pair.Key, out string status) ? status : string.Empty)));
                text = "<color=#80ff80>" + match.Name + "\n<color=#80ffff>" + destinations;
            }
            WriteBoardCell(cells, index + 4, text);
        }
    }

    /// <summary>
    /// The cell is written only when its text differs, so a board that has not changed causes no
    /// ownership claim and no ZDO writes. Ownership is taken before writing, and the plain trimmed
    /// copy is stored for CaptureStatsControl to compare against.
    /// </summary>
    private static void WriteBoardCell(Dictionary<int, ServersideQoLZDO> cells, int cell, string text) {
        if (!cells.TryGetValue(cell, out ServersideQoLZDO record)) return;
        if (!string.Equals(record.Vars.GetText(string.Empty), text, StringComparison.Ordinal)) {
            if (!record.IsOwnerOrUnassigned()) record.ClaimOwnership();
            record.Vars.SetText(text);
            record.ZDO.Set(BoardRenderedTextKey, PlainText(text).Trim());
        }
    }

    internal static string Initial(string name) => string.IsNullOrWhiteSpace(name) ? "-" : char.ToUpperInvariant(name.Trim()[0]).ToString();

    /// <summary>
    /// 999 gives "999", 1000 gives "1k", 1500 gives "1.5k" and 2,340,000 gives "2.3M". Negative
    /// input always falls into the first branch, and FormatSignedAmount handles the sign.
    /// </summary>
    internal static string FormatAmount(int amount) {
        if (amount < 1_000) return amount.ToString(CultureInfo.InvariantCulture);
        if (amount < 1_000_000) return (amount / 1_000d).ToString("0.#", CultureInfo.InvariantCulture) + "k";
        return (amount / 1_000_000d).ToString("0.#", CultureInfo.InvariantCulture) + "M";
    }

    internal static string FormatSignedAmount(int amount) => amount < 0 ? "-" + FormatAmount(Math.Abs(amount)) : FormatAmount(amount);

    /// <summary>
    /// Counts empty chests as free or reserved and counts the rest as occupied. The same text is
    /// then written to each info sign whose text differs.
    /// </summary>
    private void WriteWarehouseInfo(string id, string language, IEnumerable<ServersideQoLZDO> infoSigns, List<ServersideQoLZDO> stores, Dictionary<ServersideQoLZDO, string> labels, ContainerRegistryProcessor registry) {
        int free = 0, reserved = 0;
        foreach (var chest in stores) {
            // A chest without registry state is not counted as free or reserved, yet it is still
            // included in stores.Count, so it shows up as occupied.
            if (registry.GetState(chest) is null) continue;
            if (InventoryFor(registry, chest).Items.Any(item => item is { m_stack: > 0 })) continue;
            // An empty chest that carries a label is reserved; any other empty chest is free.
            if (labels.ContainsKey(chest)) reserved++; else free++;
        }
        // With 10 chests, 3 free and 2 reserved, this gives 5, shown as "5 / 10". Math.Max keeps
        // the value from going below zero.
        int occupied = Math.Max(0, stores.Count - free - reserved);
        string text = "<color=white>" + WarehouseLocalization.Text(language, "board.warehouse") + " " + id.ToUpperInvariant() + "\n"
            + $"{WarehouseLocalization.Text(language, "info.free")} {free}\n"
            + $"{WarehouseLocalization.Text(language, "info.empty_reserved")} {reserved}\n"
            + $"{WarehouseLocalization.Text(language, "info.occupied")} {occupied} / {stores.Count}";
        // Distinct makes a sign that appears twice in the input get written and logged only once.
        foreach (var sign in infoSigns.Distinct()) {
            if (!string.Equals(sign.Vars.GetText(string.Empty), text, StringComparison.Ordinal)) {
                if (!sign.IsOwnerOrUnassigned()) sign.ClaimOwnership();
                sign.Vars.SetText(text);
                Logger.LogInfo($"Warehouse '{id}': capacity sign updated: {free} free, " +
                               $"{reserved} reserved empty, {occupied}/{stores.Count} occupied.");
            }
        }
    }

    /// <summary>
    /// A sign holds a role (request, info, board or stats) when its ZDO has a non-blank warehouse
    /// id under that role's key.
    /// </summary>
    private static bool IsRememberedRequest(ServersideQoLZDO sign) => !string.IsNullOrWhiteSpace(sign.ZDO.GetString(RequestWarehouseKey, string.Empty));
    private static bool IsRememberedInfo(ServersideQoLZDO sign) => !string.IsNullOrWhiteSpace(sign.ZDO.GetString(InfoWarehouseKey, string.Empty));
    private static bool IsRememberedBoard(ServersideQoLZDO sign) => !string.IsNullOrWhiteSpace(sign.ZDO.GetString(BoardWarehouseKey, string.Empty));
    private static bool IsRememberedStats(ServersideQoLZDO sign) => !string.IsNullOrWhiteSpace(sign.ZDO.GetString(StatsWarehouseKey, string.Empty));
    private ServersideQoLZDO LinkedOrNearestContainer(ServersideQoLZDO sign, List<ServersideQoLZDO> containers,
        float range2) {
        // The exact chest a sign was printed for is tied to it by position, not
        // used merely as the nearest neighbour. A copied or overwritten sign then
        // cannot quietly bind to the wrong store, while deleting the linked chest
        // leaves a visible broken link instead of silently moving to another one.
        float x = sign.ZDO.GetFloat(AutoChestXKey, float.NaN), y = sign.ZDO.GetFloat(AutoChestYKey, float.NaN), z = sign.ZDO.GetFloat(AutoChestZKey, float.NaN);
        // The exact link is used only when all three stored coordinates are present. A sign
        // without them falls back to the nearest container within range2.
        if (!float.IsNaN(x) && !float.IsNaN(y) && !float.IsNaN(z)) {
            var linked = new Vector3(x, y, z);
            ServersideQoLZDO exact = Lookup(containers).Nearest(x, y, z, 0.01f);
            // A squared distance below 0.01 means the chest must lie within 0.1 units of the
            // stored point.
            if (exact is not null && (exact.ZDO.GetPosition() - linked).sqrMagnitude < 0.01f) return exact;
            return null;
        }
        return NearestContainer(sign, containers, range2);
    }

    /// <summary>
    /// Three tiers apply. A chest bound to an item token accepts only that exact token. A category
    /// label accepts items in its category, except that Misc never matches here. Any other label
    /// must name one of the item's aliases, and when the alias belongs to more than one item token
    /// in AliasOwners, the chest must already hold the item.
    /// </summary>
    private bool LabelMatches(ServersideQoLZDO chest, string label, ItemDrop.ItemData item, ContainerRegistryProcessor registry) {
        string itemName = item?.m_shared?.m_name ?? string.Empty;
        if (_labelItemTokens.TryGetValue(chest, out string expected)) {
            return string.Equals(expected, itemName, StringComparison.Ordinal);
        }
        if (TryLabelCategory(label, out WarehouseCategories.Category category)) {
            return category != WarehouseCategories.Category.Misc && InCategory(item, category);
        }
        return WarehouseText.LabelNamesItem(label, ItemAliases(item), alias =>
            AliasOwners.TryGetValue(alias, out HashSet<string> owners) && owners.Count > 1, out bool ambiguous)
            && (!ambiguous || HasItem(InventoryFor(registry, chest), item));
    }

    private static bool TryLabelCategory(string label, out WarehouseCategories.Category category) {
        category = WarehouseCategories.Category.None;
        // A label containing LabelSeparator lists several items, so it is never read as a
        // category. A null or empty label returns false with category None.
        return !string.IsNullOrEmpty(label) && label.IndexOf(LabelSeparator, StringComparison.Ordinal) < 0
            && WarehouseCategories.TryParse(Normalize(label), out category);
    }

    private static bool InCategory(ItemDrop.ItemData item, WarehouseCategories.Category category) {
        var shared = item?.m_shared;
        return shared is not null && WarehouseCategories.Contains(category, shared.m_name, shared.m_itemType.ToString(), shared.m_food, shared.m_foodStamina);
    }

    /// <summary>
    /// A chest bound to an item token never counts as Misc, even if its label reads as the Misc
    /// category.
    /// </summary>
    private bool IsMiscChest(ServersideQoLZDO chest, Dictionary<ServersideQoLZDO, string> labels)
        => !_labelItemTokens.ContainsKey(chest)
           && labels.TryGetValue(chest, out string label)
           && TryLabelCategory(label, out WarehouseCategories.Category category)
           && category == WarehouseCategories.Category.Misc;

    private static string LabelForLog(string label) => PlainText(label ?? string.Empty).Replace(LabelSeparator, " + ").Trim();

    /// <summary>
    /// The query is normalized like the aliases and must equal one of them exactly; a partial match
    /// does not count.
    /// </summary>
    private static bool ItemMatchesQuery(ItemDrop.ItemData item, string query)
        => Array.IndexOf(ItemAliases(item), Normalize(query)) >= 0;

    private static string[] ItemAliases(ItemDrop.ItemData item) {
        string prefabName = ItemName(item);
        string token = item?.m_shared?.m_name ?? string.Empty;
        // The separator character keeps different prefab and token pairs from joining into the
        // same key.
        string cacheKey = prefabName + "\u0001" + token;
        if (AliasCache.TryGetValue(cacheKey, out string[] cached)) return cached;

        string englishName = token.Length > 0 && EnglishNames.TryGetValue(token, out string en) ? en : null;
        string germanName = token.Length > 0 && GermanNames.TryGetValue(token, out string de) ? de : null;
        string[] aliases = WarehouseText.BuildAliases(prefabName, token, englishName, germanName);
        AliasCache[cacheKey] = aliases;
        return aliases;
    }

    /// <summary>
    /// The loaded flag is set before any work, so a failure later in the method is not retried. The
    /// selected language is switched to English and then German so the table of each can be read,
    /// and the finally block restores the player's language even if a capture throws.
    /// </summary>
    private static void LoadGermanNames() {
        if (_germanNamesLoaded || ObjectDB.instance == null) return;
        _germanNamesLoaded = true;
        Localization localization = Localization.instance;
        string previous = localization.GetSelectedLanguage();
        try {
            localization.SetLanguage("English");
            CaptureLocalizedNames(localization, EnglishNames, EnglishDisplayNames);
            CapturePieceNames(localization, PieceEnglishNames);
            localization.SetLanguage("German");
            CaptureLocalizedNames(localization, GermanNames, GermanDisplayNames);
            CapturePieceNames(localization, PieceGermanNames);
            // The cache is cleared before BuildAliasOwners so that the owners are built from
            // aliases that include both name tables. The TSV lists each German-named token,
            // sorted, with its prefab, English and German names.
            AliasCache.Clear();
            BuildAliasOwners();
            File.WriteAllLines(
                Path.Combine(Paths.ConfigPath, "BririVel-items-en-de.tsv"),
                new[] { "Prefab\tToken\tEnglish\tDeutsch" }.Concat(GermanNames.Keys.OrderBy(k => k).Select(token =>
                    Value(PrefabNames, token) + "\t" + token + "\t" +
                    Value(EnglishNames, token) + "\t" + Value(GermanNames, token))));
        } finally {
            localization.SetLanguage(previous);
        }
    }

    private static void CaptureLocalizedNames(Localization localization,
        Dictionary<string, string> destination, Dictionary<string, string> displayNames) {
        foreach (GameObject prefab in ObjectDB.instance.m_items) {
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string token = item?.m_itemData?.m_shared?.m_name;
            if (string.IsNullOrEmpty(token)) continue;
            string text = localization.Localize(token);
            // Only the normalized text goes into the matching table, while displayNames receives
            // the text as the game shows it.
            destination[token] = Normalize(text);
            // displayNames keeps the original text for display; 'destination' is
            // normalised because it is only used for item matching.
            if (displayNames != null) displayNames[token] = text;
            // Both language passes write the same prefab name here. When several prefabs share a
            // token, the last one enumerated is kept.
            PrefabNames[token] = prefab.name;
        }
    }

    private static string Value(Dictionary<string, string> values, string key) => values.TryGetValue(key, out string value) ? value : string.Empty;

    /// <summary>
    /// Maps each non-empty alias to the set of item tokens that produce it. A set with more than
    /// one token marks the alias as ambiguous for LabelMatches.
    /// </summary>
    private static void BuildAliasOwners() {
        AliasOwners.Clear();
        foreach (GameObject prefab in ObjectDB.instance.m_items) {
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData data = item?.m_itemData;
            string token = data?.m_shared?.m_name;
            if (string.IsNullOrWhiteSpace(token)) continue;
            foreach (string alias in ItemAliases(data).Where(x => x.Length > 0).Distinct()) {
                if (!AliasOwners.TryGetValue(alias, out HashSet<string> owners)) {
                    owners = AliasOwners[alias] = new HashSet<string>(StringComparer.Ordinal);
                }
                owners.Add(token);
            }
        }
    }

    /// <summary>
    /// The drop prefab's name is preferred. Unity's bool test on m_dropPrefab is false for a null
    /// or destroyed object, and in that case the shared token is used, then an empty string.
    /// </summary>
    private static string ItemName(ItemDrop.ItemData item) => item?.m_dropPrefab ? item.m_dropPrefab.name : item?.m_shared?.m_name ?? string.Empty;

    internal static string Normalize(string value) => WarehouseText.Normalize(value);
    /// <summary>
    /// The index is rebuilt only when ZDOMan.instance differs from the instance it was built for.
    /// The destroy handler is moved from the old instance to the new one so events from an old
    /// ZDOMan no longer reach this processor.
    /// </summary>
    private void EnsureWorldIndex() {
        ZDOMan current = ZDOMan.instance;
        if (current == null || (_worldIndex != null && ReferenceEquals(_worldIndexOwner, current))) return;
        if (_worldIndexOwner != null) _worldIndexOwner.m_onZDODestroyed -= OnWorldObjectDestroyed;
        // If the objects dictionary cannot be read, _worldObjects stays null and the index lists
        // no objects, because the allObjects delegate falls back to an empty array. The delegate
        // reads the field each time it is called.
        _worldObjects = ObjectsByIdField?.GetValue(current) as Dictionary<ZDOID, ZDO>;
        if (_worldObjects == null) Logger.LogError("ZDOMan.m_objectsByID not found: world-wide warehouse reads (topology, stock of other warehouses) are off.");
        _worldIndex = new WorldObjectIndex(
            allObjects: () => (IEnumerable<ZDO>)_worldObjects?.Values ?? Array.Empty<ZDO>(),
            isLive: IsLiveWorldObject,
            isContainer: zdo => IsContainerPrefab(zdo.GetPrefab()),
            isSign: IsSignObject);
        _worldIndexOwner = current;
        current.m_onZDODestroyed += OnWorldObjectDestroyed;
        PatchWorldObjectCreation();
        // The creation-following setting is copied onto the new index, so it is kept when the
        // index is rebuilt.
        _worldIndex.FollowsCreations = _followsCreations;
    }
}
