/*
 * Renders warehouse signs and matches items to chest labels and search queries. Board writers
 * receive sign cells keyed by position: cells 0 to 3 form the header and cells from 4 upward hold
 * one row each. A cell is rewritten only when its text changes, and a plain-text copy is stored
 * under BoardRenderedTextKey. CaptureStatsControl compares that copy with the sign's current text
 * to detect a player edit, then records a manual period or page in _statsControls. Item matching
 * compares normalized aliases built from the prefab name, the item token, and the English and
 * German names that LoadGermanNames captures once by switching the game language. BuildAliasOwners
 * runs on those name tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ServersideQoL;
using ServersideQoL.Processors;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization.NodeDeserializers;

namespace BririVel;

public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
{
    /// <summary>
    /// Acts only when the cell exists, something has already been rendered to it, and its current
    /// plain text differs from that rendered copy, so text that WriteBoardCell wrote itself is
    /// never treated as input.
    /// </summary>
    private void CaptureStatsControl(string group, Dictionary<int, ServersideQoLZDO> cells, int cell, bool allowDays, bool allowPage)
    {
        int number;
        if (!cells.TryGetValue(cell, out var record)) return;
        string rendered = record.ZDO.GetString(BoardRenderedTextKey, string.Empty);
        string plain = PlainText(record.Vars.GetText("")).Trim();
        if (string.IsNullOrEmpty(rendered) || string.Equals(plain, rendered, StringComparison.Ordinal)) return;
        string normalized = Normalize(plain);
        // A blank edit, or any text containing "auto", drops the whole group's override.
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Contains("auto"))
        {
            _statsControls.Remove(group);
            Logger.LogInfo($"Statistics board '{group}': returned to automatic rotation.");
            return;
        }

        // Starting from the existing override means an edit that sets only the days keeps the
        // earlier page, and the reverse.
        var statsControl = _statsControls.TryGetValue(group, out var existingControl)
            ? existingControl
            : new StatsControl();
        bool changed = false;
        // Collects every digit run in order; a run too large for int fails TryParse, becomes -1
        // and is filtered out. For example, "14 days page 3" gives [14, 3].
        var numbers = Regex.Matches(plain, @"\d+").Cast<Match>()
            .Select(match => int.TryParse(match.Value, out number) ? number : -1)
            .Where(value => value >= 0)
            .ToList();
        if (allowDays)
        {
            // FirstOrDefault yields 0 when no value lies in 1..90, which leaves Days untouched;
            // [120, 14] picks 14.
            int days = numbers.FirstOrDefault(value => value >= 1 && value <= 90);
            if (days > 0) { statsControl.Days = days; changed = true; }
        }

        if (allowPage)
        {
            int page = ParseStatsPage(normalized, numbers, allowDays);
            if (page > 0) { statsControl.Page = page; changed = true; }
        }

        // An edit with no usable number or keyword leaves any existing override unchanged.
        if (changed)
        {
            statsControl.ChangedAt = WarehouseClock.UtcNow;
            _statsControls[group] = statsControl;
            Logger.LogInfo($"Statistics board '{group}': manual period={statsControl.Days?.ToString() ?? "AUTO"}, " +
                           $"page={statsControl.Page?.ToString() ?? "AUTO"} for 60 seconds.");
        }
    }

    /// <summary>
    /// Returns a page from 1 to 4, or 0 when nothing matches. Keywords are checked in a fixed order
    /// and the first hit wins, so "today compare" gives 1. When the days are also parsed from the
    /// text and more than one number exists, the first number is skipped as the days. "14 3" gives
    /// 3, while a lone "2" serves as both days and page.
    /// </summary>
    internal static int ParseStatsPage(string normalized, List<int> numbers, bool combined)
    {
        if (normalized.Contains("ubersicht") || normalized.Contains("übersicht") ||
            normalized.Contains("overview") || normalized.Contains("heute") || normalized.Contains("today")) return 1;
        if (normalized.Contains("vergleich") || normalized.Contains("compare")) return 2;
        if (normalized.Contains("trend") || normalized.Contains("prognose") || normalized.Contains("forecast")) return 3;
        if (normalized.Contains("rekord") || normalized.Contains("record")) return 4;
        return (combined && numbers.Count > 1 ? numbers.Skip(1) : numbers)
            .FirstOrDefault(value => value >= 1 && value <= 4);
    }

    private static BoardMessage Metric(string language, string key, string value, string color) =>
        new(WarehouseLocalization.Text(language, key), value, color);

    /// <summary>
    /// Zero gets no sign but is coloured green like positives; -1500 becomes "-1.5k" in red.
    /// </summary>
    private static BoardMessage SignedMetric(string language, string key, int value) => Metric(
        language,
        key,
        (value > 0 ? "+" : string.Empty) + FormatSignedAmount(value),
        value >= 0 ? "#80ff80" : "#ff6666");

    /// <summary>
    /// An index past the end of the list renders "-" instead of throwing.
    /// </summary>
    private static BoardMessage TokenAt(string language, string key,
        List<KeyValuePair<string, int>> values, int index, string color) => index < values.Count
        ? TokenMessage(language, key, values[index].Key, values[index].Value, color)
        : Metric(language, key, "-", color);

    /// <summary>
    /// A previous value of zero or less cannot serve as a base, so the result is "-" when both are
    /// empty, or the localized "new" marker. Otherwise 150 against 100 gives "+50%" and 50 against
    /// 100 gives "-50%", with the minus coming from the number format.
    /// </summary>
    internal static string PercentChange(string language, int current, int previous)
    {
        if (previous <= 0) return current <= 0 ? "-" : WarehouseLocalization.Text(language, "stats.new");
        double value = 100.0 * (current - previous) / previous;
        return (value > 0 ? "+" : string.Empty) + value.ToString("0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Treats the last two digits of the key as the day and the two before them as the month, so
    /// 1207 becomes "07.12.".
    /// </summary>
    internal static string DayLabel(int key) =>
        (key % 100).ToString("00", CultureInfo.InvariantCulture) + "." +
        ((key / 100) % 100).ToString("00", CultureInfo.InvariantCulture) + ".";

    private static BoardMessage ItemMessage(string language, string key,
        Dictionary<string, int> values, string color)
    {
        // Picks the largest value; an empty dictionary yields a default pair with a null key,
        // which TokenMessage renders as "-".
        var presented = values.OrderByDescending(x => x.Value).FirstOrDefault();
        return TokenMessage(language, key, presented.Key, presented.Value, color);
    }
    private static BoardMessage TokenMessage(string language, string key, string token, int value, string color) =>
        new(WarehouseLocalization.Text(language, key),
            string.IsNullOrWhiteSpace(token) ? "-" : LocalizedTokenName(token, language) + " " + (value > 0 ? "+" : string.Empty) + FormatSignedAmount(value),
            color);

    /// <summary>
    /// Builds new StockEntry objects so later changes to the source entries do not alter the
    /// snapshot.
    /// </summary>
    private static Dictionary<string, StockEntry> CloneSnapshot(Dictionary<string, StockEntry> source) =>
        source.ToDictionary(x => x.Key, x => new StockEntry(x.Value.Token, x.Value.Name, x.Value.Amount), StringComparer.Ordinal);

    /// <summary>
    /// Merges both key sets case-insensitively and treats a missing side as zero. The name comes
    /// from the newer entry when present. For example, before {iron 10} and after {iron 4, copper
    /// 3} give iron -6 and copper +3. Unchanged items are dropped, the rest are ordered by absolute
    /// change, and the list is cut to one board page.
    /// </summary>
    private static List<StockChange> CalculateChanges(
        Dictionary<string, StockEntry> before,
        Dictionary<string, StockEntry> after)
    {
        before ??= new Dictionary<string, StockEntry>(StringComparer.OrdinalIgnoreCase);
        after ??= new Dictionary<string, StockEntry>(StringComparer.OrdinalIgnoreCase);
        return before.Keys.Union(after.Keys, StringComparer.OrdinalIgnoreCase)
            .Select(key =>
            {
                var oldEntry = before.TryGetValue(key, out var old) ? old : null;
                var newEntry = after.TryGetValue(key, out var current) ? current : null;
                return new StockChange(
                    newEntry?.Name ?? oldEntry?.Name ?? key,
                    (newEntry?.Amount ?? 0) - (oldEntry?.Amount ?? 0));
            })
            .Where(x => x.Amount != 0)
            .OrderByDescending(x => Math.Abs(x.Amount))
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(BoardPageSize)
            .ToList();
    }

    /// <summary>
    /// Every row up to BoardPageSize is written, with "-" for unused rows, so entries left from a
    /// longer earlier list are cleared. The positions cell shows the number of messages passed in.
    /// </summary>
    private static void WriteBoardMessage(Dictionary<int, ServersideQoLZDO> cells, string id, string language,
        string heading, List<BoardMessage> messages, string capacityColor,
        string capacityLabel)
    {
        WriteBoardCell(cells, 0, $"<color=#80ffff>{WarehouseLocalization.Text(language, "board.warehouse")}\n{id.ToUpperInvariant()}");
        WriteBoardCell(cells, 1, $"<color=#ffb347>{heading}");
        WriteBoardCell(cells, 2, $"<color=white>{WarehouseLocalization.Text(language, "board.positions")}\n{messages.Count}");
        WriteBoardCell(cells, 3, $"<color={capacityColor}>{WarehouseLocalization.Text(language, "board.chests")}\n{capacityLabel}");
        for (int index = 0; index < BoardPageSize; index++)
        {
            var text = index < messages.Count
                ? $"<color=white>{messages[index].Name}\n<color={messages[index].Color}>{messages[index].Value}"
                : "<color=white>-";
            WriteBoardCell(cells, index + 4, text);
        }
    }

    private static void WriteRequestSearchBoard(
        Dictionary<int, ServersideQoLZDO> cells,
        string id,
        string language,
        RequestSearchNotice search,
        string capacityColor,
        string capacityLabel)
    {
        // Ceiling division with a minimum of one page: 13 matches at a page size of 8 give (13 +
        // 7) / 8 = 2 pages.
        int pages = Math.Max(1, (search.Matches.Count + BoardPageSize - 1) / BoardPageSize);
        // The visible page is derived from the time elapsed since the search started. With 2 pages
        // and 20 seconds elapsed, 20 / 8 = 2.5 truncates to 2, and 2 % 2 shows page index 0.
        double interval = pages == 1 ? 10.0 : 8.0;
        int page = Math.Min(pages - 1,
            (int)((WarehouseClock.UtcNow - search.StartedAt).TotalSeconds / interval) % pages);
        var visible = search.Matches.Skip(page * BoardPageSize).Take(BoardPageSize).ToList();

        WriteBoardCell(cells, 0, $"<color=#80ffff>{WarehouseLocalization.Text(language, "board.warehouse")}\n{id.ToUpperInvariant()}");
        WriteBoardCell(cells, 1, $"<color=#ffb347>{WarehouseLocalization.Text(language, "request.suggestions")}\n{search.Query.ToUpperInvariant()}");
        WriteBoardCell(cells, 2, $"<color=white>{WarehouseLocalization.Text(language, "board.page")}\n{page + 1} / {pages}");
        WriteBoardCell(cells, 3, $"<color={capacityColor}>{WarehouseLocalization.Text(language, "board.chests")}\n{capacityLabel}");
        for (int cell = 0; cell < BoardPageSize; cell++)
        {
            string text = "<color=white>-";
            if (cell < visible.Count)
            {
                var match = visible[cell];
                // Lists this board's own warehouse first and the others alphabetically, each
                // followed by its status when one is recorded.
                string amounts = string.Join(" | ", match.Amounts
                    .OrderBy(pair => pair.Key.Equals(id, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(pair => pair.Key.ToUpperInvariant() + " " + FormatAmount(pair.Value) + " " +
                        (match.Statuses.TryGetValue(pair.Key, out string status) ? status : string.Empty)));
                text = $"<color=#80ff80>{match.Name}\n<color=#80ffff>{amounts}";
            }

            WriteBoardCell(cells, cell + 4, text);
        }
    }

    /// <summary>
    /// Missing cells are skipped. Unchanged text is not rewritten, and each write also stores the
    /// plain text that CaptureStatsControl uses to tell the board's own output apart from a player
    /// edit.
    /// </summary>
    private static void WriteBoardCell(Dictionary<int, ServersideQoLZDO> cells, int cell, string text)
    {
        if (!cells.TryGetValue(cell, out var record)) return;
        if (!string.Equals(record.Vars.GetText(""), text, StringComparison.Ordinal))
        {
            // Ownership is claimed first so the text and the rendered copy are set by the owner.
            if (!record.IsOwnerOrUnassigned()) record.ClaimOwnership();
            record.Vars.SetText(text);
            record.ZDO.Set(BoardRenderedTextKey, PlainText(text).Trim());
        }
    }

    internal static string Initial(string name) => string.IsNullOrWhiteSpace(name) ? "-" : char.ToUpperInvariant(name.Trim()[0]).ToString();

    /// <summary>
    /// 999 stays "999", 1000 becomes "1k", 1500 becomes "1.5k" and 2500000 becomes "2.5M". Negative
    /// values fall into the first branch, which is why FormatSignedAmount formats the absolute
    /// value and adds the sign itself.
    /// </summary>
    internal static string FormatAmount(int amount) => amount < 1000 ? amount.ToString(CultureInfo.InvariantCulture) :
        amount < 1000000 ? (amount / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "k" :
        (amount / 1000000.0).ToString("0.#", CultureInfo.InvariantCulture) + "M";
    internal static string FormatSignedAmount(int amount) =>
        amount >= 0 ? FormatAmount(amount) : "-" + FormatAmount(Math.Abs(amount));

    /// <summary>
    /// Only stores with registry state are inspected. An empty store counts as reserved when it has
    /// a label, and as free otherwise. Stores without registry state still count toward the total
    /// and therefore toward occupied: 10 stores with 3 free and 2 reserved show 5 / 10 occupied.
    /// </summary>
    private void WriteWarehouseInfo(string id, string language, IEnumerable<ServersideQoLZDO> infoSigns,
        List<ServersideQoLZDO> stores,
        Dictionary<ServersideQoLZDO, string> labels,
        ContainerRegistryProcessor registry)
    {
        int free = 0, reserved = 0;
        foreach (var store in stores)
        {
            if (registry.GetState(store) == null) continue;
            bool filled = InventoryFor(registry, store).Items
                .Any(item => item != null && item.m_stack > 0);
            if (!filled)
            {
                if (labels.ContainsKey(store)) reserved++; else free++;
            }
        }

        int occupied = Math.Max(0, stores.Count - free - reserved);
        string text = $"<color=white>{WarehouseLocalization.Text(language, "board.warehouse")} {id.ToUpperInvariant()}\n" +
                      $"{WarehouseLocalization.Text(language, "info.free")} {free}\n" +
                      $"{WarehouseLocalization.Text(language, "info.empty_reserved")} {reserved}\n" +
                      $"{WarehouseLocalization.Text(language, "info.occupied")} {occupied} / {stores.Count}";

        // Distinct keeps a sign that appears twice from being handled twice, and unchanged text is
        // neither rewritten nor logged.
        foreach (var infoSign in infoSigns.Distinct())
            if (!string.Equals(infoSign.Vars.GetText(""), text, StringComparison.Ordinal))
            {
                if (!infoSign.IsOwnerOrUnassigned())
                    infoSign.ClaimOwnership();
                infoSign.Vars.SetText(text);
                Logger.LogInfo($"Warehouse '{id}': capacity sign updated: {free} free, " +
                              $"{reserved} reserved empty, {occupied}/{stores.Count} occupied.");
            }
    }

    /// <summary>
    /// A sign counts as bound to a warehouse as a request sign when its ZDO holds a non-blank
    /// warehouse id under the matching key; the info, board and stats checks below work the same
    /// way with their own keys.
    /// </summary>
    private static bool IsRememberedRequest(ServersideQoLZDO sign) =>
        !string.IsNullOrWhiteSpace(sign.ZDO.GetString(RequestWarehouseKey, string.Empty));

    private static bool IsRememberedInfo(ServersideQoLZDO sign) =>
        !string.IsNullOrWhiteSpace(sign.ZDO.GetString(InfoWarehouseKey, string.Empty));

    private static bool IsRememberedBoard(ServersideQoLZDO sign) =>
        !string.IsNullOrWhiteSpace(sign.ZDO.GetString(BoardWarehouseKey, string.Empty));

    private static bool IsRememberedStats(ServersideQoLZDO sign) =>
        !string.IsNullOrWhiteSpace(sign.ZDO.GetString(StatsWarehouseKey, string.Empty));

    private ServersideQoLZDO LinkedOrNearestContainer(ServersideQoLZDO sign,
        List<ServersideQoLZDO> containers, float range2)
    {
        // NaN is the default, so a sign without stored chest coordinates falls through to the
        // nearest-container search.
        float x = sign.ZDO.GetFloat(AutoChestXKey, float.NaN);
        float y = sign.ZDO.GetFloat(AutoChestYKey, float.NaN);
        float z = sign.ZDO.GetFloat(AutoChestZKey, float.NaN);
        // With coordinates stored, only a container within 0.1 units of that exact spot is
        // accepted, because the squared distance must be below 0.01. If none is there the result
        // is null, with no fallback to the nearest container.
        if (!float.IsNaN(x) && !float.IsNaN(y) && !float.IsNaN(z))
        {
            var expectedPosition = new Vector3(x, y, z);
            var directMatch = Lookup(containers).Nearest(x, y, z, 0.01f);
            if (directMatch != null &&
                (directMatch.ZDO.GetPosition() - expectedPosition).sqrMagnitude < 0.01f)
                return directMatch;

            return null;
        }

        return NearestContainer(sign, containers, range2);
    }

    /// <summary>
    /// A chest with a captured item token must match that token exactly. Otherwise one of the
    /// item's aliases must equal the normalized label. If that label is an alias shared by more
    /// than one item token, the chest must already hold the item to settle which item is meant.
    /// </summary>
    private bool LabelMatches(ServersideQoLZDO chest, string label, ItemDrop.ItemData item, ContainerRegistryProcessor registry) =>
        _labelItemTokens.TryGetValue(chest, out var token)
            ? string.Equals(token, item?.m_shared?.m_name ?? string.Empty, StringComparison.Ordinal)
            : ItemAliases(item).Any(x => x == Normalize(label)) &&
              (!AliasOwners.TryGetValue(Normalize(label), out var owners) ||
               owners.Count <= 1 || HasItem(InventoryFor(registry, chest), item));

    private static bool ItemMatchesQuery(ItemDrop.ItemData item, string query) =>
        ItemAliases(item).Any(x => x == Normalize(query));

    /// <summary>
    /// Yields aliases in this order: prefab name, token with "$item_" removed (skipped when equal
    /// to the prefab), English name, German name, then German aliases. Only the German aliases are
    /// de-duplicated here, so callers that need unique values apply Distinct.
    /// </summary>
    private static IEnumerable<string> ItemAliases(ItemDrop.ItemData item)
    {
        string prefab = Normalize(ItemName(item));
        string token = Normalize(item?.m_shared?.m_name?.Replace("$item_", string.Empty));
        if (prefab.Length > 0) yield return prefab;
        if (token.Length > 0 && token != prefab) yield return token;
        if (item?.m_shared != null && EnglishNames.TryGetValue(item.m_shared.m_name, out var english) &&
            english.Length > 0) yield return english;
        if (item?.m_shared != null && GermanNames.TryGetValue(item.m_shared.m_name, out var german) &&
            german.Length > 0) yield return german;
        foreach (var alias in GermanAliases(prefab).Concat(GermanAliases(token)).Distinct())
            yield return alias;
    }

    /// <summary>
    /// Runs once, and only after ObjectDB exists. The flag is set before the work starts, so a
    /// failure part-way is not retried. The English pass must finish before the German one, and
    /// BuildAliasOwners runs after both because ItemAliases reads both name tables.
    /// </summary>
    private static void LoadGermanNames()
    {
        if (_germanNamesLoaded || ObjectDB.instance == null) return;
        _germanNamesLoaded = true;

        var localization = Localization.instance;
        string originalLanguage = localization.GetSelectedLanguage();
        // The finally block restores the player's selected language even when capturing or writing
        // the table fails.
        try
        {
            localization.SetLanguage("English");
            CaptureLocalizedNames(localization, EnglishNames, EnglishDisplayNames);
            CapturePieceNames(localization, PieceEnglishNames);
            localization.SetLanguage("German");
            CaptureLocalizedNames(localization, GermanNames, GermanDisplayNames);
            CapturePieceNames(localization, PieceGermanNames);
            BuildAliasOwners();
            // Writes a tab-separated table of prefab, token, English and German names to the
            // BepInEx config folder, sorted by token.
            File.WriteAllLines(
                Path.Combine(Paths.ConfigPath, "BririVel-items-en-de.tsv"),
                new[] { "Prefab\tToken\tEnglish\tDeutsch" }
                    .Concat(GermanNames.Keys.OrderBy(token => token)
                        .Select(token => Value(PrefabNames, token) + "\t" + token + "\t" +
                        Value(EnglishNames, token) + "\t" + Value(GermanNames, token))));
        }
        finally { localization.SetLanguage(originalLanguage); }
    }

    /// <summary>
    /// Skips null prefabs and items without a token. The destination receives the normalized name,
    /// used for matching, and displayNames receives the raw localized text. PrefabNames is refilled
    /// on each pass with the same prefab names.
    /// </summary>
    private static void CaptureLocalizedNames(Localization localization, Dictionary<string, string> destination,
        Dictionary<string, string> displayNames)
    {
        foreach (var prefab in ObjectDB.instance.m_items)
        {
            string token = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
            if (string.IsNullOrEmpty(token)) continue;
            string name = localization.Localize(token);
            destination[token] = Normalize(name);
            if (displayNames != null) displayNames[token] = name;
            PrefabNames[token] = prefab.name;
        }
    }

    private static string Value(Dictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var value) ? value : string.Empty;

    /// <summary>
    /// Rebuilds from scratch, mapping each alias to the set of item tokens that produce it. An
    /// alias owned by more than one token is what LabelMatches treats as ambiguous.
    /// </summary>
    private static void BuildAliasOwners()
    {
        AliasOwners.Clear();
        foreach (var prefab in ObjectDB.instance.m_items)
        {
            var item = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            string token = item?.m_shared?.m_name;
            if (string.IsNullOrWhiteSpace(token)) continue;
            foreach (string alias in ItemAliases(item).Where(x => x.Length > 0).Distinct())
            {
                if (!AliasOwners.TryGetValue(alias, out var owners))
                    owners = AliasOwners[alias] = new HashSet<string>(StringComparer.Ordinal);
                owners.Add(token);
            }
        }
    }
}
