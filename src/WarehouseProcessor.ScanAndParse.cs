/*
 * Builds a read-only snapshot of warehouse stock from persisted world data: it scans chests and
 * signs, picks warehouse inputs from marker signs, finds labelled storage within each warehouse's
 * radius, and decodes those containers through a revision-checked cache. The per-warehouse totals
 * go into shared snapshot, timestamp and "freshly read" collections, which StockStatus later
 * reads. A warm-up path queues undecoded live containers, and WarmInventories drains that queue
 * under a per-frame time budget. When the queue is empty, it marks the waiting warehouses dirty.
 * The rest parses request and craft text, ranks fuzzy item-name matches, and lists craftable
 * recipes and build pieces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;
using Logger = ServersideQoL.Logger;
namespace BririVel;

public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
{
    /// <summary>
    /// Returns true whenever at least one valid warehouse was read, because every processed node
    /// sets changed. Returns false when the scan fails, no IN marker has a nearby container, or an
    /// exception occurs. markerRange2 is a squared distance.
    /// </summary>
    bool RefreshPersistedWorldStockIndex(float markerRange2)
    {
        Stopwatch clock = Stopwatch.StartNew();
        long scanMs = 0, signsMs = 0, decodeMs = 0;
        try
        {
            // The out lists are null only when the scan failed, so checking the containers alone
            // covers both.
            bool index = ResolveWorldIndex(out List<ZDO>? allContainers, out List<PersistedSign>? signs, out int objectCount);
            if (allContainers is null) return false;
            scanMs = clock.ElapsedMilliseconds;

            // One spatial lookup is built and shared by the three sign passes below.
            PersistedContainerSpatialLookup lookup = new(allContainers);
            List<PersistedWarehouse> warehouses = [];
            // First pass: only IN markers that have a container within marker range become
            // warehouses. The id is trimmed and the radius comes from the marker payload.
            foreach (PersistedSign sign in signs)
            {
                Match input = Marker.Match(sign.Text);
                if (!input.Success || !input.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase)) continue;
                ZDO? stand = lookup.Nearest(sign.Zdo, markerRange2);
                if (stand is not null) warehouses.Add(new PersistedWarehouse(input.Groups["id"].Value.Trim(), sign.Zdo, stand, ParseInputRadius(input.Groups["payload"].Value)));
            }
            if (warehouses.Count == 0) return false;
            HashSet<ZDO> endpoints = [], ignored = [];
            // Second pass: containers next to IN, OUT or FILL markers are endpoints, and
            // ignore-marked ones are excluded. A sign matching both lists its container in both
            // sets.
            foreach (PersistedSign sign in signs)
            {
                Match marker = Marker.Match(sign.Text);
                string role = marker.Success ? marker.Groups["role"].Value.ToUpperInvariant() : string.Empty;
                bool addEndpoint = role is "IN" or "OUT" or "FILL";
                bool addIgnored = IgnoreMarker.IsMatch(sign.Text);
                if (!addEndpoint && !addIgnored) continue;
                ZDO? stand = lookup.Nearest(sign.Zdo, markerRange2);
                if (stand is null) continue;
                if (addEndpoint) endpoints.Add(stand);
                if (addIgnored) ignored.Add(stand);
            }

            // Squared so it can be compared with squared distances without a square root, e.g. a
            // distance of 3 gives 9.
            float labelRange2 = WarehouseConfig.Instance.LabelDistance.Value * WarehouseConfig.Instance.LabelDistance.Value;
            HashSet<ZDO> labelledChests = [];
            // Third pass: any other plain sign labels its nearest container as storage. Marker
            // signs and signs carrying help, request, info, board or stats keys are skipped.
            foreach (PersistedSign sign in signs)
            {
                string decoded = sign.Text ?? string.Empty;
                if (Marker.IsMatch(decoded) || IgnoreMarker.IsMatch(decoded) || DeleteMarker.IsMatch(decoded) || CleanMarker.IsMatch(decoded)) continue;
                if (sign.Zdo.GetBool(HelpChildKey, false)) continue;
                if (!string.IsNullOrWhiteSpace(sign.Zdo.GetString(RequestWarehouseKey, string.Empty))) continue;
                if (!string.IsNullOrWhiteSpace(sign.Zdo.GetString(InfoWarehouseKey, string.Empty))) continue;
                if (!string.IsNullOrWhiteSpace(sign.Zdo.GetString(BoardWarehouseKey, string.Empty))) continue;
                if (!string.IsNullOrWhiteSpace(sign.Zdo.GetString(StatsWarehouseKey, string.Empty))) continue;
                ZDO? stand = lookup.Nearest(sign.Zdo, labelRange2);
                if (stand is not null) labelledChests.Add(stand);
            }
            signsMs = clock.ElapsedMilliseconds - scanMs;

            // Drops warehouses whose sign has a recorded input error. For ids that differ only by
            // case, the first in sign order wins.
            List<PersistedWarehouse> validNodes = warehouses
                .Where(candidate => !_globalInputErrors.TryGetValue(candidate.Sign.m_uid.ToString(), out string? error) || string.IsNullOrWhiteSpace(error))
                .GroupBy(candidate => candidate.Id, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();

            // A chest is eligible if it is labelled, is neither an endpoint nor ignored, and lies
            // within some valid warehouse's radius of its input container. The boundary is
            // inclusive.
            HashSet<ZDO> eligibleStorage = new(labelledChests.Where(chest => !endpoints.Contains(chest) && !ignored.Contains(chest) &&
                validNodes.Any(persistedWarehouse => (chest.GetPosition() - persistedWarehouse.Input.GetPosition()).sqrMagnitude <= persistedWarehouse.Radius * persistedWarehouse.Radius)));
            var inventories = new List<PersistedContainer>(eligibleStorage.Count);
            foreach (ZDO chest in eligibleStorage)
            {
                // Chests without item data or without a Container prefab decode to null and are
                // left out.
                PersistedContainer? containerInventory = DecodeCached(chest);
                if (containerInventory is not null) inventories.Add(containerInventory);
            }
            decodeMs = clock.ElapsedMilliseconds - scanMs - signsMs;
            bool changed = false;
            DateTime now = WarehouseClock.UtcNow;
            foreach (PersistedWarehouse node in validNodes)
            {
                float radius2 = node.Radius * node.Radius;
                // Eligibility is a union over all warehouses, so each node re-applies its own
                // radius. Stacks are summed per shared item name, e.g. two chests holding 20 and
                // 30 of one item give 50.
                Dictionary<string, int> stock = inventories
                    .Where(container => eligibleStorage.Contains(container.Zdo) && (container.Zdo.GetPosition() - node.Input.GetPosition()).sqrMagnitude <= radius2)
                    .SelectMany(container => container.Items).Where(item => item is not null && item.m_stack > 0 && item.m_shared is not null && IsWarehouseItem(item))
                    .GroupBy(item => item.m_shared.m_name).ToDictionary(group => group.Key, group => group.Sum(item => item.m_stack), StringComparer.Ordinal);
                // The snapshot is replaced only when contents differ. The timestamp and the fresh
                // flag are updated either way.
                if (!_warehouseStockSnapshots.TryGetValue(node.Id, out Dictionary<string, int>? previous) || !StockEqual(previous, stock))
                {
                    _warehouseStockSnapshots[node.Id] = stock;
                    changed = true;
                }
                _warehouseStockTimes[node.Id] = now;
                _freshlyReadWarehouses.Add(node.Id);
                changed = true;
            }
            clock.Stop();
            // Timing is logged only for queries of 100 ms or more.
            if (clock.ElapsedMilliseconds >= 100)
            {
                Logger.LogInfo($"Global read-only stock query: {warehouses.Count} warehouse(s), " +
                    $"{inventories.Count}/{eligibleStorage.Count} eligible stocked container(s), " +
                    $"{objectCount} world objects, {signs.Count} signs; {clock.ElapsedMilliseconds} ms " +
                    $"({(index ? "index" : "scan")} {scanMs}, signs {signsMs}, inventory decode {decodeMs}).");
            }
            return changed;
        }
        catch (Exception exception)
        {
            // Previous snapshots and timestamps are left untouched, so callers keep the last known
            // stock.
            Logger.LogWarning($"Global read-only stock query failed; using indexed/last-known data. {exception.Message}");
            return false;
        }
    }
    /// <summary>
    /// On failure both out lists are set to null despite the non-null signature, and callers test
    /// for that.
    /// </summary>
    private bool ScanWorld(out List<ZDO> containers, out List<PersistedSign> signs)
    {
        containers = [];
        signs = [];
        if (!ReadWorldChestsAndSigns(containers, signs))
        {
            containers = null!;
            signs = null!;
            return false;
        }
        // Cache entries for containers absent from this scan are pruned, so removed chests do not
        // stay in the cache.
        if (_decodedContainers.Count > 0)
        {
            var live = new HashSet<ZDOID>(containers.Select(container => container.m_uid));
            foreach (var stale in _decodedContainers.Keys.Where(uid => !live.Contains(uid)).ToList())
            {
                _decodedContainers.Remove(stale);
            }
        }

        return true;
    }
    private bool ResolveWorldIndex(out List<ZDO> containers, out List<PersistedSign> signs, out int worldObjects)
    {
        bool indexed = ScanWorld(out containers, out signs);
        // Counts only the containers and signs found, and is 0 when the scan failed.
        worldObjects = indexed ? containers.Count + signs.Count : 0;
        return indexed;
    }
    /// <summary>
    /// The cache is keyed by uid and reused only when both the data revision and the ZDO instance
    /// match. A null result is cached too, so an empty chest is not re-read until its revision
    /// changes.
    /// </summary>
    private PersistedContainer? DecodeCached(ZDO chest)
    {
        uint revision = chest.DataRevision;
        if (_decodedContainers.TryGetValue(chest.m_uid, out KeyValuePair<uint, PersistedContainer?> entry)
            && entry.Key == revision && entry.Value?.Zdo == chest)
            return entry.Value;

        byte[]? itemData = chest.GetByteArray(ZDOVars.s_items, null);
        PersistedContainer? decoded = itemData is null || itemData.Length == 0 ? null : ReadPersistedContainer(chest, itemData);
        _decodedContainers[chest.m_uid] = new KeyValuePair<uint, PersistedContainer?>(revision, decoded);
        return decoded;
    }

    private static int FrameCount() => Time.frameCount;

    /// <summary>
    /// Reports whether the registry state already holds an inventory, by reading a private
    /// "_inventory" field through reflection. The field lookup is cached per state type. After any
    /// reflection failure, warm-up is turned off for good and every container counts as decoded.
    /// </summary>
    private bool IsDecoded(ContainerRegistryProcessor registry, ServersideQoLZDO zdo)
    {
        if (_warmReflectionFailed) return true;
        try
        {
            ContainerState? state = registry.GetState(zdo);
            if (state is null) return true;
            var stateType = state.GetType();
            if (stateType != _warmStateType)
            {
                _warmStateType = stateType;
                _warmInventoryField = stateType.GetField("_inventory", BindingFlags.Instance | BindingFlags.NonPublic);
                if (_warmInventoryField == null)
                {
                    _warmReflectionFailed = true;
                    Logger.LogWarning($"{stateType.FullName}._inventory not found: inventory warm-up is off.");
                    return true;
                }
            }
            return _warmInventoryField.GetValue(state) != null;
        }
        catch (Exception ex)
        {
            _warmReflectionFailed = true;
            Logger.LogWarning("Inventory warm-up is off: the container state could not be inspected. " + ex);
            return true;
        }
    }
    /// <summary>
    /// Returns true to postpone a warehouse's first cycle. An expired deadline is cleared, and the
    /// cycle proceeds. Without an active deadline, re-arming within WarmUpRearmSeconds of the last
    /// arming is refused.
    /// </summary>
    private bool DeferForInventoryWarmUp(string id, IEnumerable<ServersideQoLZDO> candidates)
    {
        DateTime now = WarehouseClock.UtcNow;
        if (_warmDeadline.TryGetValue(id, out DateTime deadline) && now >= deadline) { _warmDeadline.Remove(id); return false; }
        if (!_warmDeadline.ContainsKey(id) && _warmArmedAt.TryGetValue(id, out DateTime armed) && (now - armed).TotalSeconds < WarmUpRearmSeconds) return false;
        ContainerRegistryProcessor registry = Instance<ContainerRegistryProcessor>();
        int unknown = 0;
        foreach (ServersideQoLZDO zdo in candidates)
        {
            // Undecoded candidates are queued at most once through the _warmQueued set. This
            // happens even when the count later stays below the threshold.
            if (!IsDecoded(registry, zdo)) { unknown++; if (_warmQueued.Add(zdo)) _warmQueue.Enqueue(zdo); }
        }
        // Too few unknown chests to wait for, so any pending deadline is dropped and the cycle
        // runs now.
        if (unknown < WarmUpThreshold) { _warmDeadline.Remove(id); return false; }
        // The deadline is set only on the first deferral, so later calls count against the same
        // WarmUpMaxSeconds window.
        if (!_warmDeadline.ContainsKey(id))
        {
            _warmDeadline[id] = now.AddSeconds(WarmUpMaxSeconds);
            _warmArmedAt[id] = now;
            Logger.LogInfo($"Warehouse '{id}': decoding {unknown} chest inventories over the next frames before the first cycle.");
        }
        return true;
    }

    /// <summary>
    /// Decodes queued containers within WarmUpBudgetMs per frame; spent time resets when the frame
    /// number changes. The budget is checked before each chest, so a single slow read can overrun
    /// it.
    /// </summary>
    private void WarmInventories()
    {
        if (_warmQueue.Count == 0) return;
        int frame = FrameCount();
        if (frame != _warmFrame) { _warmFrame = frame; _warmSpentMs = 0; }
        if (_warmSpentMs >= WarmUpBudgetMs) return;
        ContainerRegistryProcessor registry = Instance<ContainerRegistryProcessor>();
        var lap = Stopwatch.StartNew();
        while (_warmQueue.Count > 0 && _warmSpentMs + lap.Elapsed.TotalMilliseconds < WarmUpBudgetMs)
        {
            var zdo = _warmQueue.Dequeue();
            _warmQueued.Remove(zdo);
            if (zdo is null) continue;
            try
            {
                var state = registry.GetState(zdo);
                // Asking the state for its inventory is what forces the decode; the result is
                // discarded.
                state?.GetInventory();
            }
            catch (Exception ex)
            {
                var position = zdo.ZDO.GetPosition();
                Logger.LogWarning($"Inventory warm-up: the chest at {position.x:0.#}/{position.y:0.#}/{position.z:0.#} could not be read. {ex}");
            }
        }
        _warmSpentMs += lap.Elapsed.TotalMilliseconds;
        // Once the queue is empty, every warehouse still holding a deadline is marked dirty so it
        // re-runs promptly.
        if (_warmQueue.Count > 0) return;
        foreach (string warehouse in _warmDeadline.Keys) _warehousesDirty.Add(warehouse);
    }

    /// <summary>
    /// Resolves an id to the spelling of a known node, then to a case-insensitive match among
    /// accepted ids. Otherwise the input is returned unchanged. _acceptedWarehouseIds must be set
    /// before this is called.
    /// </summary>
    private string CanonicalWarehouseId(string id)
    {
        if (_knownNodes.TryGetValue(id, out WarehouseNode? known)) return known.Id;
        foreach (string candidate in _acceptedWarehouseIds!)
            if (candidate.Equals(id, StringComparison.OrdinalIgnoreCase)) return candidate;
        return id;
    }
    /// <summary>
    /// Rebuilds the inventory offline with the prefab container's name, background and size, then
    /// loads the saved package into it. Returns null when the scene is missing, the prefab has no
    /// Container, or its lowercase name contains "chest_private" or "personal".
    /// </summary>
    private static PersistedContainer? ReadPersistedContainer(ZDO zdo, byte[] data)
    {
        ZNetScene scene = ZNetScene.instance;
        GameObject? source = scene != null ? scene.GetPrefab(zdo.GetPrefab()) : null;
        var originalContainer = source != null ? source.GetComponent<Container>() : null;
        if (originalContainer == null) return null;
        string prefab = source!.name.ToLowerInvariant();
        if (prefab.Contains("chest_private") || prefab.Contains("personal")) return null;
        var inventory = new Inventory(originalContainer.m_name, originalContainer.m_bkg, originalContainer.m_width, originalContainer.m_height);
        inventory.Load(new ZPackage(data));
        return new PersistedContainer(zdo, inventory.GetAllItems());
    }
    /// <summary>
    /// Live text for warehouses read this cycle, unknown when there is no timestamp, otherwise the
    /// localized last-seen time.
    /// </summary>
    private string StockStatus(string warehouseId, string language)
    {
        if (_freshlyReadWarehouses.Contains(warehouseId)) return WarehouseLocalization.Text(language, "request.stock_live");
        if (!_warehouseStockTimes.TryGetValue(warehouseId, out DateTime seen))
            return WarehouseLocalization.Text(language, "request.stock_unknown");
        // A stamp from today reads as a clock time; an older one as date and time.
        string rendered = seen.ToLocalTime().Date == DateTime.Now.Date
            ? seen.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture)
            : seen.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.CurrentCulture);
        return WarehouseLocalization.Format(language, "request.stock_seen", rendered);
    }
    /// <summary>
    /// Lower is better. 0 is an exact match; 1 is a substring either way; 2 or 3 is a
    /// near-substring within one edit; -1 is no match. The query is compared as given, so it must
    /// already be normalized.
    /// </summary>
    static int SuggestionScore(string query, string token, string display)
    {
        var candidates = new[]
        {
            Normalize(token),
            Normalize(display),
            Normalize(LocalizedTokenName(token, "de")),
            Normalize(LocalizedTokenName(token, "en"))
        }.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct();

        int best = int.MaxValue;
        foreach (string candidate in candidates)
        {
            if (candidate == query) return 0;
            if (candidate.Contains(query) || query.Contains(candidate)) best = Math.Min(best, 1);
            // E.g. the query "wod" against "wood" is not a substring, but the best window distance
            // is 1, which gives a score of 3.
            int distance = BestSubstringDistance(query, candidate);
            if (distance <= 1) best = Math.Min(best, 2 + distance);
        }
        return best == int.MaxValue ? -1 : best;
    }
    /// <summary>
    /// When the name is longer than the query, it tries every window of the query's length plus or
    /// minus one (at least 1) and keeps the smallest distance. E.g. "iron" inside "ironnails" gives
    /// 0.
    /// </summary>
    internal static int BestSubstringDistance(string query, string name)
    {
        if (name.Length <= query.Length) return DamerauDistance(query, name);
        int best = int.MaxValue;
        int minimumLength = Math.Max(1, query.Length - 1);
        for (int length = minimumLength; length <= Math.Min(name.Length, query.Length + 1); length++)
            for (int start = 0; start + length <= name.Length; start++)
                best = Math.Min(best, DamerauDistance(query, name.Substring(start, length)));
        return best;
    }

    /// <summary>
    /// Builds a full table of edit counts. E.g. "ab" against "ba" is 1 here through the
    /// transposition rule.
    /// </summary>
    internal static int DamerauDistance(string left, string right)
    {
        if (string.IsNullOrEmpty(left)) return right?.Length ?? 0;
        if (string.IsNullOrEmpty(right)) return left.Length;
        // Optimal-string-alignment distance. Adjacent transpositions are one edit.
        int[,] d = new int[left.Length + 1, right.Length + 1];
        for (int i = 0; i <= left.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= right.Length; j++) d[0, j] = j;
        for (int i = 1; i <= left.Length; i++) for (int j = 1; j <= right.Length; j++)
            {
                int cost = left[i - 1] == right[j - 1] ? 0 : 1;
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                if (i > 1 && j > 1 && left[i - 1] == right[j - 2] && left[i - 2] == right[j - 1])
                    d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
            }
        return d[left.Length, right.Length];
    }
    /// <summary>
    /// Same as above but without transpositions, keeping only two rows. "ab" against "ba" is 2.
    /// </summary>
    internal static int LevenshteinDistance(string left, string right)
    {
        if (string.IsNullOrEmpty(left)) return right?.Length ?? 0;
        if (string.IsNullOrEmpty(right)) return left.Length;
        int[] previous = [.. Enumerable.Range(0, right.Length + 1)];
        int[] current = new int[right.Length + 1];
        for (int i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= right.Length; j++)
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (left[i - 1] == right[j - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }
        // The swap at the end of each row leaves the last computed row in previous.
        return previous[right.Length];
    }
    /// <summary>
    /// Reads only the first line. The amount is the trailing digits with an optional "x", and must
    /// be 1 to 10000. E.g. "Bronze nails x5" gives "Bronze nails" and 5.
    /// </summary>
    internal static bool TryParseRequest(string payload, out string query, out int amount)
    {
        query = string.Empty; amount = 0;
        string first = payload.Replace("\r", string.Empty).Split('\n')[0].Trim();
        Match match = Regex.Match(first, @"^(?<item>.+?)\s+(?:x)?(?<amount>\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // NumberStyles.None rejects signs and spaces, and a value too large for int fails the
        // parse.
        if (!match.Success || !int.TryParse(match.Groups["amount"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount <= 0 || amount > 10000) return false;
        query = match.Groups["item"].Value.Trim(); return query.Length > 0;
    }

    /// <summary>
    /// Both count and level default to 1. E.g. "craft sword lvl 3 x2" gives sword, level 3, count
    /// 2, while "craft sword 3" reads 3 as the count.
    /// </summary>
    internal static bool TryParseCraftRequest(string payload, out string query, out int count, out int level)
    {
        query = string.Empty; count = 1; level = 1;
        string first = payload.Replace("\r", string.Empty).Split('\n')[0].Trim();
        Match match = Regex.Match(first, @"^(?:craft|herstellen)\s+(?<item>.+?)(?:\s+(?:lvl|level|stufe|q)\s*(?<level>\d+))?(?:\s+x?(?<count>\d+))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success) return false;
        if (match.Groups["count"].Success && (!int.TryParse(match.Groups["count"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out count) || count <= 0 || count > 1000)) return false;
        // The level has to lie between 1 and MaxWildcardItems inclusive.
        if (match.Groups["level"].Success && (!int.TryParse(match.Groups["level"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out level) || level <= 0 || level > MaxWildcardItems)) return false;
        query = match.Groups["item"].Value.Trim(); return query.Length > 0;
    }

    /// <summary>
    /// Collects build pieces from the build tables of every item in ObjectDB, keeping enabled
    /// pieces with at least one resource item. Distinct removes pieces shared by several tools. The
    /// result is empty when ObjectDB is absent.
    /// </summary>
    static IEnumerable<Piece> BuildPieces() => (ObjectDB.instance?.m_items ?? [])
        .Select(item => item != null ? item.GetComponent<ItemDrop>() : null).Select(drop => drop?.m_itemData?.m_shared?.m_buildPieces).Where(table => table != null)
        .SelectMany(table => table!.m_pieces, (table, go) => new { table, go }).Where(pair => pair.go != null).Select(pair => pair.go!.GetComponent<Piece>())
        .Where(piece => piece != null && piece.m_enabled && piece.m_resources is not null && piece.m_resources.Any(requirement => requirement?.m_resItem != null))
        .Distinct();

    /// <summary>
    /// If two pieces share a token, the later piece's localized name replaces the earlier one.
    /// </summary>
    private static void CapturePieceNames(Localization localization, Dictionary<string, string> displayNames)
    {
        foreach (Piece piece in BuildPieces())
            if (!string.IsNullOrEmpty(piece.m_name))
                displayNames[piece.m_name] = localization.Localize(piece.m_name);
    }

    /// <summary>
    /// Recipes get priority 0 when they yield one item and 1 otherwise. Pieces come last with
    /// priority 2, level 1 and no Item.
    /// </summary>
    static List<CraftTarget> CraftTargets()
    {
        List<CraftTarget> targets = [.. CraftableRecipes().Select(r => new CraftTarget
        {
            Name = r.name, Token = r.m_item.m_itemData.m_shared.m_name, Item = r.m_item.m_itemData, Recipe = r,
            Resources = r.m_resources, MaxLevel = Math.Max(1, r.m_item.m_itemData.m_shared.m_maxQuality),
            Priority = r.m_amount == 1 ? 0 : 1,
            Aliases = RecipeAliases(r).Where(alias => alias.Length > 0).ToHashSet()
        })];
        foreach (Piece piece in BuildPieces())
        {
            // Aliases come from the object name and the token without "$piece_", plus any English
            // or German table names. Empty normalized values are removed.
            HashSet<string> aliases = [Normalize(piece.name), Normalize(piece.m_name?.Replace("$piece_", string.Empty))];
            if (PieceEnglishNames.TryGetValue(piece.m_name ?? string.Empty, out string? english)) aliases.Add(Normalize(english));
            if (PieceGermanNames.TryGetValue(piece.m_name ?? string.Empty, out string? german)) aliases.Add(Normalize(german));
            aliases.Remove(string.Empty);
            targets.Add(new CraftTarget
            {
                Name = piece.name, Token = piece.m_name, Resources = piece.m_resources,
                MaxLevel = 1, Priority = 2, Aliases = aliases
            });
        }
        return targets;
    }
    /// <summary>
    /// The item's aliases plus the normalized name of the recipe's item object.
    /// </summary>
    static IEnumerable<string> RecipeAliases(Recipe recipe) => ItemAliases(recipe.m_item.m_itemData)
        .Concat([Normalize(recipe.m_item.name)]);
}
