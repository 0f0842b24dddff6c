/*
 * Computes per-warehouse item stock from the saved world state rather than from loaded chests,
 * then supports request handling with fuzzy item-name matching, request parsing and a list of
 * craftable recipes and build pieces. RefreshPersistedWorldStockIndex pairs marker signs with
 * their nearest chests, picks labelled storage chests within each warehouse's radius and decodes
 * their saved inventories through ReadPersistedContainer. It writes the sums into
 * _warehouseStockSnapshots, _warehouseStockTimes and _freshlyReadWarehouses, which StockStatus
 * later reads to say whether stock is live, last seen at a time, or unknown. SuggestionScore ranks
 * names with the substring and edit-distance helpers, and CraftTargets merges recipes and build
 * pieces into one ranked target list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;

namespace BririVel;

public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
{
    /// <summary>
    /// markerRange2 and every other range in this method are squared distances, compared against
    /// sqrMagnitude so no square root is taken. It returns true once at least one valid warehouse
    /// was refreshed, and false when the world read fails, no IN marker has a chest in range, no
    /// warehouse survives filtering, or an exception is thrown.
    /// </summary>
    private bool RefreshPersistedWorldStockIndex(float markerRange2)
    {
        // One stopwatch is split into phases by subtraction: phaseMs is the world scan, signMs the
        // sign passes and containerMs the filtering and inventory decoding.
        Stopwatch total = Stopwatch.StartNew();
        long phaseMs = 0L;
        long signMs = 0L;
        long containerMs = 0L;
        try
        {
            List<ZDO> containers = [];
            List<PersistedSign> signs = [];
            // When the world objects cannot be read, the method returns before touching any
            // snapshot, so callers keep their last-known data.
            if (!ReadWorldChestsAndSigns(containers, signs)) return false;
            phaseMs = total.ElapsedMilliseconds;
            PersistedContainerSpatialLookup lookup = new(containers);

            List<PersistedWarehouse> candidates = [];
            foreach (PersistedSign sign in signs)
            {
                // Only IN markers define warehouses; the chest nearest the sign within marker
                // range becomes the input chest, and the marker payload supplies the collection
                // radius.
                Match match = Marker.Match(sign.Text);
                if (!match.Success || !match.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase)) continue;
                ZDO? chest = lookup.Nearest(sign.Zdo, markerRange2);
                if (chest is not null) candidates.Add(new PersistedWarehouse(match.Groups["id"].Value.Trim(), sign.Zdo, chest, ParseInputRadius(match.Groups["payload"].Value)));
            }
            // Without any IN marker the stock snapshots, times and fresh set stay unchanged.
            if (candidates.Count == 0) return false;

            // Chests tagged as IN or OUT endpoints, or carrying an ignore sign, are gathered here
            // so the storage filter below can exclude them even when they also carry a plain
            // label.
            HashSet<ZDO> endpoints = [];
            HashSet<ZDO> ignored = [];
            foreach (PersistedSign sign in signs)
            {
                Match match = Marker.Match(sign.Text);
                bool endpoint = match.Success && (match.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase) || match.Groups["role"].Value.Equals("OUT", StringComparison.OrdinalIgnoreCase));
                bool ignore = IgnoreMarker.IsMatch(sign.Text);
                if (!endpoint && !ignore) continue;
                ZDO? chest = lookup.Nearest(sign.Zdo, markerRange2);
                if (chest is null) continue;
                if (endpoint) endpoints.Add(chest);
                if (ignore) ignored.Add(chest);
            }
            // Squared like markerRange2, so a label distance of 3 becomes 9 for the sqrMagnitude
            // comparison.
            float labelDistance = WarehouseConfig.Instance.LabelDistance.Value;
            float labelDistance2 = labelDistance * labelDistance;
            HashSet<ZDO> noteChests = [];
            foreach (PersistedSign sign in signs)
            {
                // Sign text may be null, so it is treated as empty before the regex checks.
                string text = sign.Text ?? string.Empty;
                // Any other sign counts as a storage label. Marker, ignore, delete and clean signs
                // do not, and neither do signs tagged as help, request, info, board or stats
                // displays.
                if (Marker.IsMatch(text) || IgnoreMarker.IsMatch(text) || DeleteMarker.IsMatch(text) || CleanMarker.IsMatch(text)) continue;
                if (sign.Zdo.GetBool(HelpChildKey, false)
                    || !string.IsNullOrWhiteSpace(sign.Zdo.GetString(RequestWarehouseKey, string.Empty))
                    || !string.IsNullOrWhiteSpace(sign.Zdo.GetString(InfoWarehouseKey, string.Empty))
                    || !string.IsNullOrWhiteSpace(sign.Zdo.GetString(BoardWarehouseKey, string.Empty))
                    || !string.IsNullOrWhiteSpace(sign.Zdo.GetString(StatsWarehouseKey, string.Empty))) continue;
                ZDO? chest = lookup.Nearest(sign.Zdo, labelDistance2);
                if (chest is not null) noteChests.Add(chest);
            }
            signMs = total.ElapsedMilliseconds - phaseMs;

            // Warehouses whose input sign has a recorded, non-blank error are dropped. Of several
            // warehouses sharing an id, compared without case, only the first in sign order is
            // kept.
            List<PersistedWarehouse> validNodes = candidates
                .Where(candidate => !_globalInputErrors.TryGetValue(candidate.Sign.m_uid.ToString(), out string? error) || string.IsNullOrWhiteSpace(error))
                .GroupBy(candidate => candidate.Id, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            // A chest is storage only if it is labelled, is neither an endpoint nor ignored, and
            // lies inside the radius of at least one valid warehouse's input chest.
            HashSet<ZDO> eligibleStorage = new(noteChests.Where(chest => !endpoints.Contains(chest) && !ignored.Contains(chest) && validNodes.Any(persistedWarehouse => (chest.GetPosition() - persistedWarehouse.Input.GetPosition()).sqrMagnitude <= persistedWarehouse.Radius * persistedWarehouse.Radius)));

            List<PersistedContainer> containersWithInventory = new(eligibleStorage.Count);
            foreach (ZDO zdo in eligibleStorage)
            {
                // Chests with no saved item data are skipped without decoding.
                byte[]? data = zdo.GetByteArray(ZDOVars.s_items);
                if (data is null || data.Length == 0) continue;
                PersistedContainer? container = ReadPersistedContainer(zdo, data);
                if (container is not null) containersWithInventory.Add(container);
            }
            containerMs = total.ElapsedMilliseconds - phaseMs - signMs;

            bool indexChanged = false;
            // One timestamp is used for every warehouse refreshed in this pass.
            DateTime readAt = WarehouseClock.UtcNow;
            foreach (PersistedWarehouse node in validNodes)
            {
                float radius2 = node.Radius * node.Radius;
                // Each warehouse sums the items of every storage chest inside its own radius, so a
                // chest within reach of two warehouses counts toward both. Stacks are keyed by the
                // shared item name; for example, stacks of 50 and 30 under one name give 80.
                Dictionary<string, int> localStock = containersWithInventory
                    .Where(container => eligibleStorage.Contains(container.Zdo) && (container.Zdo.GetPosition() - node.Input.GetPosition()).sqrMagnitude <= radius2)
                    .SelectMany(container => container.Items)
                    .Where(item => item is not null && item.m_stack > 0 && item.m_shared is not null && IsWarehouseItem(item))
                    .GroupBy(item => item.m_shared.m_name)
                    .ToDictionary(group => group.Key, group => group.Sum(item => item.m_stack), StringComparer.Ordinal);
                // The snapshot is replaced only when it is missing or its contents differ from the
                // new sums.
                if (!_warehouseStockSnapshots.TryGetValue(node.Id, out Dictionary<string, int>? currentStock) || !StockEqual(currentStock, localStock))
                {
                    _warehouseStockSnapshots[node.Id] = localStock;
                    indexChanged = true;
                }
                // The warehouse is timestamped and marked fresh even when its stock is unchanged,
                // which is what StockStatus reports as live.
                _warehouseStockTimes[node.Id] = readAt;
                _freshlyReadWarehouses.Add(node.Id);
                indexChanged = true;
            }
            total.Stop();
            // Only passes that take 100 ms or longer are logged, each with its per-phase
            // breakdown.
            if (total.ElapsedMilliseconds >= 100)
                Logger.LogInfo(
                    $"Global read-only stock query: {candidates.Count} warehouse(s), " +
                    $"{containersWithInventory.Count}/{eligibleStorage.Count} eligible stocked container(s), " +
                    $"{containers.Count} world objects, {signs.Count} signs; " +
                    $"{total.ElapsedMilliseconds} ms (scan {phaseMs}, " +
                    $"signs {signMs}, inventory decode {containerMs}).");
            return indexChanged;
        }
        catch (Exception error)
        {
            // Any failure leaves the previous snapshots in place and reports false.
            Logger.LogWarning("Global read-only stock query failed; using indexed/last-known data. " + error.Message);
            return false;
        }
    }

    /// <summary>
    /// Rebuilds a chest's inventory from its saved bytes, using the width, height and background of
    /// the prefab's Container component. It returns null when the scene, the prefab or the
    /// Container component is missing.
    /// </summary>
    private static PersistedContainer? ReadPersistedContainer(ZDO zdo, byte[] data)
    {
        ZNetScene? scene = ZNetScene.instance;
        GameObject? prefab = scene is not null ? scene.GetPrefab(zdo.GetPrefab()) : null;
        Container? container = prefab is not null ? prefab.GetComponent<Container>() : null;
        if (container == null) return null;
        string name = prefab!.name.ToLowerInvariant();
        // Prefabs whose lowercased name contains "chest_private" or "personal" are never read, so
        // their contents stay out of warehouse stock.
        if (name.Contains("chest_private") || name.Contains("personal")) return null;
        Inventory inventory = new(container.m_name, container.m_bkg, container.m_width, container.m_height);
        inventory.Load(new ZPackage(data));
        return new PersistedContainer(zdo, inventory.GetAllItems());
    }

    /// <summary>
    /// Reports freshness in three tiers: live when read in this refresh, unknown when never
    /// timestamped, otherwise seen at a time. The fresh set is checked first, so a fresh warehouse
    /// never shows a time.
    /// </summary>
    private string StockStatus(string warehouseId, string language)
    {
        if (_freshlyReadWarehouses.Contains(warehouseId)) return WarehouseLocalization.Text(language, "request.stock_live");
        if (!_warehouseStockTimes.TryGetValue(warehouseId, out DateTime seenAt)) return WarehouseLocalization.Text(language, "request.stock_unknown");
        // A timestamp from today, by local date, shows as "HH:mm" only; an older one shows as
        // "dd.MM HH:mm".
        string stamp = seenAt.ToLocalTime().Date == DateTime.Now.Date
            ? seenAt.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture)
            : seenAt.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.CurrentCulture);
        return WarehouseLocalization.Format(language, "request.stock_seen", stamp);
    }

    /* Scores how well `query` names this token: 0 for an exact match, 1 for a
     * substring, 2-3 for a near typo, -1 for no match. The token, its display
     * name and its German and English names are all compared. */
    private static int SuggestionScore(string query, string token, string display)
    {
        // Blank candidates are removed and duplicates are compared once, for example when the
        // display name and the English name normalize to the same text.
        string[] candidates = { Normalize(token), Normalize(display), Normalize(LocalizedTokenName(token, "de")), Normalize(LocalizedTokenName(token, "en")) };
        int best = int.MaxValue;
        foreach (string candidate in candidates.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct())
        {
            if (candidate == query) return 0;
            // Containment in either direction scores 1, so a query longer than the name also
            // matches when it contains the whole name.
            if (candidate.Contains(query) || query.Contains(candidate)) best = Math.Min(best, 1);
            int distance = BestSubstringDistance(query, candidate);
            // Edit distance only counts up to 1. For example, "wod" against "wood" finds "woo" at
            // distance 1 and scores 3, since neither string contains the other.
            if (distance <= 1) best = Math.Min(best, 2 + distance);
        }
        return best == int.MaxValue ? -1 : best;
    }

    // A partial query is a substring question, not a whole-name distance.
    internal static int BestSubstringDistance(string query, string name)
    {
        // When the name is no longer than the query, the whole name is compared.
        if (name.Length <= query.Length) return DamerauDistance(query, name);
        int best = int.MaxValue;
        // For tolerant fragment matching only compute near-length windows, not
        // every substring of every item name in the world.
        int minimumWindow = Math.Max(1, query.Length - 1);
        // Windows run from one longer to one shorter than the query. For "iron" in "ironscrap",
        // lengths 5, 4 and 3 are tried, and the window "iron" gives 0.
        for (int length = Math.Min(name.Length, query.Length + 1); length >= minimumWindow; length--)
            for (int start = 0; start + length <= name.Length; start++) best = Math.Min(best, DamerauDistance(query, name.Substring(start, length)));
        return best;
    }

    /// <summary>
    /// Edit distance in which inserts, deletes, substitutions and swaps of two neighbouring
    /// characters each cost 1. An empty or null left side returns the length of the right side, or
    /// 0 when that is null too.
    /// </summary>
    internal static int DamerauDistance(string left, string right)
    {
        if (string.IsNullOrEmpty(left)) return right?.Length ?? 0;
        if (string.IsNullOrEmpty(right)) return left.Length;
        // table[row, column] holds the distance between the first row characters of left and the
        // first column characters of right; the first row and column hold the cost of pure inserts
        // or deletes.
        int[,] table = new int[left.Length + 1, right.Length + 1];
        for (int row = 0; row <= left.Length; row++) table[row, 0] = row;
        for (int column = 0; column <= right.Length; column++) table[0, column] = column;
        for (int row = 1; row <= left.Length; row++)
            for (int column = 1; column <= right.Length; column++)
            {
                int substitution = left[row - 1] == right[column - 1] ? 0 : 1;
                table[row, column] = Math.Min(Math.Min(table[row - 1, column] + 1, table[row, column - 1] + 1), table[row - 1, column - 1] + substitution);
                // An adjacent transposition counts as one edit; plain Levenshtein
                // charges it as two.
                if (row > 1 && column > 1 && left[row - 1] == right[column - 2] && left[row - 2] == right[column - 1])
                    table[row, column] = Math.Min(table[row, column], table[row - 2, column - 2] + 1);
            }
        return table[left.Length, right.Length];
    }

    /// <summary>
    /// Classic edit distance with two rolling rows, using O(right.Length) memory; "kitten" against
    /// "sitting" gives 3.
    /// </summary>
    internal static int LevenshteinDistance(string left, string right)
    {
        if (string.IsNullOrEmpty(left)) return right?.Length ?? 0;
        if (string.IsNullOrEmpty(right)) return left.Length;
        int[] previous = Enumerable.Range(0, right.Length + 1).ToArray();
        int[] current = new int[right.Length + 1];
        for (int leftIndex = 1; leftIndex <= left.Length; leftIndex++)
        {
            current[0] = leftIndex;
            for (int rightIndex = 1; rightIndex <= right.Length; rightIndex++)
                current[rightIndex] = Math.Min(Math.Min(current[rightIndex - 1] + 1, previous[rightIndex] + 1), previous[rightIndex - 1] + (left[leftIndex - 1] == right[rightIndex - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }
        // After the final swap, previous holds the last computed row.
        return previous[right.Length];
    }

    /* "<item name> <amount>" on the first line: a pull request. Returns the
     * trimmed item text and an amount between 1 and 10000 on success. */
    internal static bool TryParseRequest(string payload, out string query, out int amount)
    {
        // The out values are reset first, so a failed parse still leaves query empty.
        query = string.Empty;
        amount = 0;
        // The lazy item group lets the number attach to the last token. For example, "Iron Nails
        // x5" gives "Iron Nails" and 5, and "Wood 1 20" gives "Wood 1" and 20. Only the first line
        // of the payload is read.
        Match match = Regex.Match(
            payload.Replace("\r", string.Empty).Split('\n')[0].Trim(),
            @"^(?<item>.+?)\s+(?:x)?(?<amount>\d+)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // NumberStyles.None rejects signs and separators. Digit runs too large for an int fail
        // TryParse and return false, and amount may still hold a parsed out-of-range value when
        // false is returned.
        if (!match.Success || !int.TryParse(match.Groups["amount"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount <= 0 || amount > 10_000)
            return false;
        query = match.Groups["item"].Value.Trim();
        return query.Length > 0;
    }

    /// <summary>
    /// Parses "craft" or "herstellen", then the item, an optional level after lvl, level, stufe or
    /// q, and an optional count with an optional x. A missing level or count stays at 1.
    /// </summary>
    internal static bool TryParseCraftRequest(string payload, out string query, out int count, out int level)
    {
        query = string.Empty;
        count = 1;
        level = 1;
        // For example, "craft bronze sword lvl 2 x3" gives "bronze sword", level 2 and count 3,
        // and "herstellen nails 5" gives "nails" with count 5.
        Match match = Regex.Match(
            payload.Replace("\r", string.Empty).Split('\n')[0].Trim(),
            @"^(?:craft|herstellen)\s+(?<item>.+?)(?:\s+(?:lvl|level|stufe|q)\s*(?<level>\d+))?(?:\s+x?(?<count>\d+))?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success) return false;
        // A count outside 1 to 1000 rejects the whole request.
        if (match.Groups["count"].Success && (!int.TryParse(match.Groups["count"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out count) || count <= 0 || count > 1_000))
            return false;
        // The level is capped by MaxWildcardItems, and zero is rejected.
        if (match.Groups["level"].Success && (!int.TryParse(match.Groups["level"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out level) || level <= 0 || level > MaxWildcardItems))
            return false;
        query = match.Groups["item"].Value.Trim();
        return query.Length > 0;
    }

    // ---------------------------------------------------------------- crafting

    private static IEnumerable<Piece> BuildPieces() =>
        (ObjectDB.instance?.m_items ?? [])
            .Where(item => item != null && item.GetComponent<ItemDrop>() != null)
            .Select(item => item.GetComponent<ItemDrop>().m_itemData?.m_shared?.m_buildPieces)
            .Where(table => table != null)
            .SelectMany(table => table.m_pieces, (table, go) => new
            {
                table,
                go
            })
            .Where(pair => pair.go != null)
            .Select(pair => pair.go.GetComponent<Piece>())
            .Where(piece =>
                piece != null &&
                piece.m_enabled &&
                piece.m_resources != null &&
                piece.m_resources.Any(requirement => requirement?.m_resItem != null))
            .Distinct();

    /// <summary>
    /// Maps each build piece's token to its localized name; a token seen again simply overwrites
    /// the same entry.
    /// </summary>
    private static void CapturePieceNames(Localization localization, Dictionary<string, string> displayNames)
    {
        foreach (Piece piece in BuildPieces())
            if (!string.IsNullOrEmpty(piece.m_name)) displayNames[piece.m_name] = localization.Localize(piece.m_name);
    }

    /// <summary>
    /// Recipes come first and build pieces follow. Priority is 0 for recipes that yield one item, 1
    /// for multi-yield recipes and 2 for pieces, and recipe MaxLevel is raised to at least 1 when
    /// the item reports a lower maximum quality.
    /// </summary>
    private static List<CraftTarget> CraftTargets()
    {
        List<CraftTarget> targets = CraftableRecipes().Select(r => new CraftTarget
        {
            Name = r.name,
            Token = r.m_item.m_itemData.m_shared.m_name,
            Item = r.m_item.m_itemData,
            Recipe = r,
            Resources = r.m_resources,
            MaxLevel = Math.Max(1, r.m_item.m_itemData.m_shared.m_maxQuality),
            Priority = r.m_amount == 1 ? 0 : 1,
            Aliases = new(RecipeAliases(r).Where(alias => alias.Length > 0))
        }).ToList();
        // Pieces listed by several build tools appear once, since the piece enumeration is made
        // distinct.
        foreach (Piece piece in BuildPieces())
        {
            // Aliases come from the prefab name and from the token without "$piece_", plus the
            // English and German names when the lookup tables have them.
            HashSet<string> aliases = new() { Normalize(piece.name), Normalize(piece.m_name?.Replace("$piece_", string.Empty)) };
            if (PieceEnglishNames.TryGetValue(piece.m_name ?? string.Empty, out string? english)) aliases.Add(Normalize(english));
            if (PieceGermanNames.TryGetValue(piece.m_name ?? string.Empty, out string? german)) aliases.Add(Normalize(german));
            // The empty string is removed so a null token or missing name never becomes a blank
            // alias that could match.
            aliases.Remove(string.Empty);
            // Pieces have no item or recipe and a single level, so only their resources and
            // aliases drive crafting matches.
            targets.Add(new CraftTarget { Name = piece.name, Token = piece.m_name, Resources = piece.m_resources, MaxLevel = 1, Priority = 2, Aliases = aliases });
        }
        return targets;
    }

    /// <summary>
    /// A recipe's aliases are its item's aliases plus the item's normalized prefab name;
    /// CraftTargets drops empty ones.
    /// </summary>
    private static IEnumerable<string> RecipeAliases(Recipe recipe) => ItemAliases(recipe.m_item.m_itemData).Concat([Normalize(recipe.m_item.name)]);

    // Recipes that are disabled, have no item or carry no usable requirements
    // are skipped.
    private static List<Recipe> CraftableRecipes() => (ObjectDB.instance?.m_recipes ?? [])
        .Where(r => r != null && r.m_enabled && r.m_item != null
            && r.m_item.m_itemData?.m_shared != null && r.m_resources != null
            && r.m_resources.Any(requirement => requirement?.m_resItem != null))
        .ToList();
}
