/*
 * Runs the warehouse's janitor passes and its sign-driven withdrawal requests. The janitor passes
 * label chests that hold one item type, turn labels of managed chests white, move misfiled
 * warehouse items to chests whose label matches, and delete items that are not warehouse items.
 * ProcessRequest splits a request sign's text into comma-separated queries and sends each one to
 * the craft, wildcard, single-item or suggestion handling. Item moves share a `ref int moves`
 * budget with the caller. The world stock index is refreshed lazily, at most once per request.
 * State kept across calls includes `_pendingLabels`, `_requestClearAt`,
 * `_warehouseStockSnapshots`, `_requestSearchNotices` and `PendingInventorySaves`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Processors.ContainerState;
using UnityEngine;

namespace BririVel;

public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
{
    /// <summary>
    /// Gives each unlabelled, not-in-use store the label from CreateAutomaticLabel when all of its
    /// non-empty stacks share one `m_name` token. For example, three wood stacks get labelled,
    /// while wood plus one stone stack is skipped. Stores skipped because they are labelled, in
    /// use, empty or mixed are dropped from `_pendingLabels`.
    /// </summary>
    private void LabelHomogeneousStores(
        List<ServersideQoLZDO> stores,
        Dictionary<ServersideQoLZDO, string> labels,
        Dictionary<ServersideQoLZDO, ServersideQoLZDO> blankSigns,
        ContainerRegistryProcessor registry,
        string language)
    {
        if (!WarehouseConfig.Instance.AutoCreateLabels.Value) return;
        foreach (var store in stores)
        {
            if (labels.ContainsKey(store) || store.Vars.GetInUse())
            {
                _pendingLabels.Remove(store);
                continue;
            }
            // With no registry state the store is skipped but, unlike the other skips, stays in
            // `_pendingLabels`.
            if (registry.GetState(store) is null) continue;
            var items = InventoryFor(registry, store).Items.Where(x => x is not null && x.m_stack > 0 && x.m_shared is not null).ToList();
            if (items.Count == 0)
            {
                _pendingLabels.Remove(store);
                continue;
            }
            var itemType = items[0].m_shared.m_name;
            // Items count as one type when they share the `m_name` token, even if other fields
            // differ.
            if (items.Any(x => x.m_shared.m_name != itemType))
            {
                _pendingLabels.Remove(store);
                continue;
            }
            var label = CreateAutomaticLabel(store, items[0], blankSigns, language);
            // An empty label from CreateAutomaticLabel leaves the store unlabelled and still
            // pending.
            if (!string.IsNullOrEmpty(label)) labels[store] = label;
        }
    }

    /// <summary>
    /// Privacy is decided only from the prefab name.
    /// </summary>
    private bool IsPrivateContainer(ServersideQoLZDO chest)
        => WarehouseContainerPolicy.IsPrivatePrefab(GetPrefabInfo(chest).PrefabName);

    /// <summary>
    /// The argument order must match WarehouseContainerPolicy.CanManage: endpoint, ignored,
    /// private, in use, then storage sign.
    /// </summary>
    private bool CanManageContainer(
        ServersideQoLZDO chest,
        HashSet<ServersideQoLZDO> endpoints,
        HashSet<ServersideQoLZDO> ignored,
        bool hasStorageSign)
        => WarehouseContainerPolicy.CanManage(
            endpoints.Contains(chest),
            ignored.Contains(chest),
            IsPrivateContainer(chest),
            chest.Vars.GetInUse(),
            hasStorageSign);

    /// <summary>
    /// For each plain label sign, finds the nearest container within range2 and recolours the sign
    /// white when that container is in `managed`. Remembered info, board and stats signs are left
    /// alone, as are blank labels and delete or clean markers.
    /// </summary>
    private void WhitenWarehouseLabels(List<ServersideQoLZDO> managed, List<ServersideQoLZDO> containers, float range2)
    {
        // A set gives each sign's lookup constant time instead of a list scan.
        var managedSet = new HashSet<ServersideQoLZDO>(managed);
        foreach (var sign in StorageSigns)
        {
            if (IsRememberedInfo(sign) || IsRememberedBoard(sign) || IsRememberedStats(sign)) continue;
            var plain = PlainText(sign.Vars.GetText());
            // The markers are tested on the plain text so that colour markup cannot hide them.
            if (IsBlankLabel(plain) || DeleteMarker.IsMatch(plain) || CleanMarker.IsMatch(plain)) continue;
            var store = NearestContainer(sign, containers, range2);
            if (store is not null && managedSet.Contains(store)) WriteWhite(sign, plain);
        }
    }

    private static void WriteWhite(ServersideQoLZDO sign, string plain)
    {
        // A text that already starts with the white tag (in any case) is left as it is, which
        // avoids an ownership claim and a network write on every pass.
        if ((sign.Vars.GetText() ?? string.Empty).StartsWith("<color=white>", StringComparison.OrdinalIgnoreCase)) return;
        if (!sign.IsOwnerOrUnassigned()) sign.ClaimOwnership();
        sign.Vars.SetText("<color=white>" + plain);
    }

    /// <summary>
    /// Returns false for a null inventory and true for an empty one. Otherwise every slot must have
    /// the incoming `m_name`. A null slot compares as a null name, so it only matches when the
    /// incoming name is also null.
    /// </summary>
    private static bool IsSingleItemType(IInventory? inventory, ItemDrop.ItemData incoming)
        => inventory is not null && (inventory.Items.Count == 0 || inventory.Items.All(x => x?.m_shared?.m_name == incoming?.m_shared?.m_name));

    /// <summary>
    /// Null and zero-stack slots are ignored, so an empty inventory returns true.
    /// </summary>
    private static bool ContainsOnlyWarehouseItems(IInventory? inventory)
        => inventory is not null && inventory.Items.All(item => item is null || item.m_stack <= 0 || IsWarehouseItem(item));

    /// <summary>
    /// For each labelled store, moves every warehouse item that does not match that store's label
    /// into other stores whose label does match. Each successful Move costs one unit of `moves`,
    /// and the count of items moved is returned. The lists are copied with ToList because Move
    /// changes the inventories while they are being walked.
    /// </summary>
    private int CorrectMisfiledItems(
        string warehouseId,
        List<ServersideQoLZDO> stores,
        Dictionary<ServersideQoLZDO, string> labels,
        ContainerRegistryProcessor registry,
        ref int moves)
    {
        var corrected = 0;
        foreach (var sourceZdo in stores.ToList())
        {
            // Unlabelled stores are never sources; they are only fallback text in the log.
            if (moves <= 0 || !labels.TryGetValue(sourceZdo, out var sourceLabel)) continue;
            var sourceState = registry.GetState(sourceZdo);
            var source = InventoryFor(registry, sourceZdo);
            if (source is null) continue;
            foreach (var item in source.Items.ToList())
            {
                if (moves <= 0) break;
                if (item is null || item.m_stack <= 0 || !IsWarehouseItem(item)) continue;
                if (LabelMatches(sourceZdo, sourceLabel, item, registry)) continue;
                // If the source cannot be owned, all of its remaining items are left for a later
                // pass.
                if (!Own(sourceState)) break;
                var remaining = item.m_stack;
                // Targets with more free slots are tried first, and ties go to the nearer one. For
                // example, C (5 free), B (3 free, 4 m) and A (3 free, 10 m) are tried in the order
                // C, B, A.
                foreach (var target in stores
                             .Where(x => x != sourceZdo && labels.TryGetValue(x, out var label) && LabelMatches(x, label, item, registry))
                             .OrderByDescending(FreeSlots)
                             .ThenBy(x => Vector3.Distance(sourceZdo.Position, x.Position)))
                {
                    if (moves <= 0 || remaining <= 0) break;
                    var targetState = registry.GetState(target);
                    if (targetState is null || !Own(targetState)) continue;
                    // Move may take only part of `remaining`; whatever is left over goes on to the
                    // next target.
                    var transferred = Move(source, InventoryFor(registry, target), item, remaining);
                    if (transferred <= 0) continue;
                    _ = labels.TryGetValue(target, out var targetLabel);
                    var targetText = targetLabel is null ? "(free/unlabelled)" : PlainText(targetLabel).Trim();
                    Logger.LogInfo($"Warehouse '{warehouseId}' janitor moved {transferred} x '{item.m_shared.m_name}' from '{PlainText(sourceLabel).Trim()}' to '{targetText}'.");
                    corrected += transferred;
                    remaining -= transferred;
                    // The budget counts transfers, not items: moving 50 wood at once costs 1.
                    moves--;
                }
            }
        }
        return corrected;
    }

    /// <summary>
    /// Deletes every stack that fails IsWarehouseItem from each distinct, non-null, not-in-use
    /// target and returns the total count deleted. If a chest ends up fully empty, each
    /// auto-label-managed sign linked to it or nearest to it is reset to a white "-" with its
    /// stored item cleared. The chest is also removed from `_pendingLabels`.
    /// </summary>
    private int SanitizeForbiddenItems(
        IEnumerable<ServersideQoLZDO> targets,
        ContainerRegistryProcessor registry,
        List<ServersideQoLZDO> allContainers,
        float markerRange2)
    {
        var removedTotal = 0;
        foreach (var chest in targets.Where(x => x is not null).Distinct())
        {
            var state = registry.GetState(chest);
            var inventory = InventoryFor(registry, chest);
            if (inventory is null || chest.Vars.GetInUse()) continue;
            var forbidden = inventory.Items.Where(item => item is not null && item.m_stack > 0 && !IsWarehouseItem(item)).ToList();
            // Because `||` short-circuits, Own is only called when there is something to remove.
            if (forbidden.Count == 0 || !Own(state)) continue;
            var removed = 0;
            foreach (var item in forbidden)
            {
                var amount = item.m_stack;
                // A failed RemoveItem is skipped and not counted.
                if (!inventory.Inventory.RemoveItem(item, amount)) continue;
                removed += amount;
            }
            // Nothing is saved when no removal succeeded.
            if (removed == 0) continue;
            inventory.Save();
            removedTotal += removed;
            // A chest that still holds warehouse items keeps its label.
            if (inventory.Items.Any(item => item is not null && item.m_stack > 0)) continue;
            foreach (var sign in StorageSigns.Where(sign =>
                         sign.ZDO.GetBool(AutoLabelManagedKey) && LinkedOrNearestContainer(sign, allContainers, markerRange2) == chest))
            {
                if (!sign.IsOwnerOrUnassigned()) sign.ClaimOwnership();
                sign.ZDO.Set(AutoLabelItemKey, string.Empty);
                sign.Vars.SetText("<color=white>-");
            }
            _pendingLabels.Remove(chest);
        }
        return removedTotal;
    }

    /// <summary>
    /// Cheated items and items without shared data are rejected. Tokens starting with `$item_` or
    /// `$animal_fish` are accepted, and anything else is accepted only if its item type's enum name
    /// is Trophy.
    /// </summary>
    private static bool IsWarehouseItem(ItemDrop.ItemData item)
    {
        if (item?.m_shared is null || item.m_cheated) return false;
        var name = item.m_shared.m_name ?? string.Empty;
        if (name.StartsWith("$item_", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith("$animal_fish", StringComparison.OrdinalIgnoreCase)) return true;
        return string.Equals(item.m_shared.m_itemType.ToString(), "Trophy", StringComparison.OrdinalIgnoreCase);
    }

    private static string LocalizedItemName(ItemDrop.ItemData? item, string language)
    {
        var token = item?.m_shared?.m_name;
        // A language that resolves to "de" uses the German catalog and any other uses the English
        // one. A missing or unlisted token falls back to ItemName.
        var catalog = WarehouseLocalization.Resolve(language) == "de"
            ? GermanDisplayNames
            : EnglishDisplayNames;
        return !string.IsNullOrEmpty(token) && catalog.TryGetValue(token, out var name)
            ? name
            : ItemName(item);
    }

    /// <summary>
    /// Withdraws items into the output chest for the sign's request and writes the joined per-query
    /// results back to the sign. It also schedules when the result text is cleared.
    /// </summary>
    private void ProcessRequest(
        string id,
        string language,
        Request request,
        ServersideQoLZDO outputZdo,
        List<ServersideQoLZDO> stores,
        ContainerRegistryProcessor registry,
        WarehouseStatsHistory? stats,
        ref int moves,
        List<WarehouseNode> network,
        List<ServersideQoLZDO> containers,
        float markerRange2)
    {
        // Status text, prompts, "SOLL " lines and the text last rendered to this sign are ignored,
        // so the sign's own output is never read back as a new request.
        if (string.IsNullOrWhiteSpace(request.Payload) || IsStatus(request.Payload) || IsRequestPrompt(request.Payload) ||
            request.Payload.StartsWith("SOLL ", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(request.Payload, request.Sign.ZDO.GetString(RequestRenderedTextKey, string.Empty), StringComparison.Ordinal))
            return;
        if (outputZdo.Vars.GetInUse()) return;
        var outputState = registry.GetState(outputZdo);
        if (outputState is null || !Own(outputState)) return;
        var output = InventoryFor(registry, outputZdo);
        var worldRead = false;
        // A local function refreshes the world index at most once per request, even when several
        // queries need it.
        void EnsureWorldSnapshot()
        {
            if (worldRead) return;
            RefreshWorldStockIndex(network, containers, markerRange2, registry);
            worldRead = true;
        }
        // For example, "wood 20, stone*, ,iron" becomes ["wood 20", "stone*", "iron"]. Blank
        // entries are dropped and the list is capped at MaxWildcardItems.
        var queries = request.Payload.Split([','], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Take(MaxWildcardItems)
            .ToArray();
        // This is reached by payloads made only of commas and spaces.
        if (queries.Length == 0)
        {
            WriteStatus(id, request.Sign, WarehouseLocalization.Text(language, "request.error_example"));
            return;
        }
        var results = new List<string>();
        // Shared by the craft queries of this request only, with keys compared case-insensitively.
        var connectedStock = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Craft syntax is tested first, so it wins even if the query contains '*'.
        foreach (var query in queries)
            if (TryParseCraftRequest(query, out var recipeQuery, out var craftOutputs, out var craftBatches))
                results.Add(ProcessCraftRequest(
                    id,
                    language,
                    recipeQuery,
                    craftOutputs,
                    craftBatches,
                    output,
                    stores,
                    registry,
                    stats,
                    ref moves,
                    EnsureWorldSnapshot,
                    network,
                    containers,
                    markerRange2,
                    connectedStock));
            else if (query.IndexOf('*') >= 0)
                results.Add(ProcessWildcardRequest(id, language, query, output, stores, registry, stats, ref moves));
            else if (!TryParseRequest(query, out var itemQuery, out var amount))
            {
                // The refresh is needed first because suggestions read `_warehouseStockSnapshots`.
                EnsureWorldSnapshot();
                results.Add(BuildRequestSuggestions(id, language, query));
            }
            else
            {
                var result = ProcessSingleRequest(id, language, itemQuery, amount, output, stores, registry, stats, ref moves, out var localAvailable);
                // The remote stock is only listed; nothing is moved from other warehouses.
                if (localAvailable < amount)
                {
                    EnsureWorldSnapshot();
                    var remote = FindRemoteStock(id, itemQuery, network, containers, markerRange2, registry);
                    if (remote.Count > 0) result += "\n" + string.Join(" | ", remote);
                }
                // Suggestions are added only when nothing matched locally.
                if (localAvailable == 0)
                {
                    var suggestions = BuildRequestSuggestions(id, language, itemQuery);
                    if (!string.IsNullOrWhiteSpace(suggestions)) result += "\n" + suggestions;
                }
                results.Add(result);
            }
        WriteStatus(id, request.Sign, string.Join("\n", results));
        // The result stays on the sign until now plus the clamped configured seconds.
        _requestClearAt[request.Sign] = WarehouseClock.UtcNow.AddSeconds(RequestDisplayPolicy.ClampResultSeconds(WarehouseConfig.Instance.RequestResultSeconds.Value));
    }

    /// <summary>
    /// Moves up to `amount` matching items from the stores, in list order, into the output and
    /// reports the outcome. For example, with amount 20, stores holding 12 and 15, and moves 5, it
    /// moves 12 then 8, giving done with 2 moves used. `displayName` ends up as the localized name
    /// of the last matched item.
    /// </summary>
    private string ProcessSingleRequest(
        string id,
        string language,
        string query,
        int amount,
        IInventory output,
        List<ServersideQoLZDO> stores,
        ContainerRegistryProcessor registry,
        WarehouseStatsHistory? stats,
        ref int moves,
        out int locallyAvailable)
    {
        var remaining = amount;
        var moved = 0;
        var displayName = query;
        // This counts all matching stock, including chests skipped below as in use or not owned,
        // which lets "busy" be told apart from "not found".
        locallyAvailable = stores
            .SelectMany(store => InventoryFor(registry, store)?.Items ?? Enumerable.Empty<ItemDrop.ItemData?>())
            .Where(item => item is not null && item.m_stack > 0 && ItemMatchesQuery(item, query))
            .Sum(item => item!.m_stack);
        var matchedAny = false;
        foreach (var store in stores)
        {
            if (moves <= 0 || remaining <= 0) break;
            if (store.Vars.GetInUse()) continue;
            var state = registry.GetState(store);
            if (state is null || !Own(state)) continue;
            var source = InventoryFor(registry, store);
            var items = source.Items.Where(x => ItemMatchesQuery(x, query)).ToList();
            foreach (var item in items)
            {
                if (moves <= 0 || remaining <= 0) break;
                // This is set before Move, so matches that move nothing are reported as output
                // full.
                matchedAny = true;
                displayName = LocalizedItemName(item, language);
                var transferred = Move(source, output, item, remaining);
                if (transferred <= 0) continue;
                moved += transferred;
                remaining -= transferred;
                moves--;
                // Stats record only what was actually transferred.
                stats?.AddOutput(item.m_shared.m_name, transferred);
            }
        }
        // Result order: all moved, some moved, matches reached but nothing moved (taken as output
        // full), matches only in chests in use, not owned or past the move budget (busy), no
        // match at all.
        var result = moved == amount ? WarehouseLocalization.Format(language, "request.done", displayName, moved) : moved > 0 ? WarehouseLocalization.Format(language, "request.partial", displayName, moved, amount) : matchedAny ? WarehouseLocalization.Format(language, "request.output_full", displayName) : locallyAvailable > 0 ? WarehouseLocalization.Format(language, "request.busy", query) : WarehouseLocalization.Format(language, "request.not_found", query);
        Logger.LogInfo($"Warehouse '{id}': withdrawal '{query}' moved {moved}/{amount} item(s).{(locallyAvailable < amount ? $" Local stock {locallyAvailable}/{amount}; informational world lookup may follow." : string.Empty)}");
        return result;
    }

    /// <summary>
    /// For every stock snapshot except the local one (compared case-insensitively), sums the stock
    /// whose token exactly matches the query. It returns entries like "NORTH 40 status", sorted by
    /// warehouse id. The status is shown in the local warehouse's language.
    /// </summary>
    private List<string> FindRemoteStock(
        string localId,
        string query,
        List<WarehouseNode> network,
        List<ServersideQoLZDO> containers,
        float markerRange2,
        ContainerRegistryProcessor registry)
    {
        var results = new List<string>();
        foreach (var entry in _warehouseStockSnapshots
                     .Where(pair => !pair.Key.Equals(localId, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            var amount = entry.Value
                .Where(stock => TokenMatchesQuery(stock.Key, query))
                .Sum(stock => stock.Value);
            if (amount <= 0) continue;
            results.Add(entry.Key.ToUpperInvariant() + " " + FormatAmount(amount) + " " + StockStatus(entry.Key, LanguageForWarehouse(localId)));
        }
        return results;
    }

    private static bool TokenMatchesQuery(string token, string query)
    {
        // Matches only on whole-name equality after Normalize, against the raw token or its German
        // or English name; a blank query never matches.
        var normalizedQuery = Normalize(query);
        if (string.IsNullOrWhiteSpace(normalizedQuery)) return false;
        return new[]
            {
                token,
                LocalizedTokenName(token, "de"),
                LocalizedTokenName(token, "en")
            }
            .Select(Normalize)
            .Any(name => name == normalizedQuery);
    }

    /// <summary>
    /// Scores every token in all stock snapshots with SuggestionScore, where a negative score means
    /// it is not a candidate. Candidates are merged by token, keeping the best score and each
    /// warehouse's amount and status. The result is stored as a board notice for the local
    /// warehouse, and a message saying the suggestions are on the board is returned.
    /// </summary>
    private string BuildRequestSuggestions(string localId, string language, string query)
    {
        var normalizedQuery = Normalize(query);
        if (string.IsNullOrWhiteSpace(normalizedQuery))
            return WarehouseLocalization.Text(language, "request.error_example");

        // Existing in-memory known/last-read stock only; never walk through chests from here.
        var candidates = new List<RequestSuggestion>();
        foreach (var warehouse in _warehouseStockSnapshots)
            foreach (var stock in warehouse.Value)
            {
                var name = LocalizedTokenName(stock.Key, language);
                var score = SuggestionScore(normalizedQuery, stock.Key, name);
                if (score < 0) continue;
                // This is a linear search, so the same token seen in several warehouses is merged
                // into one candidate.
                var match = candidates.FirstOrDefault(candidate => candidate.Token.Equals(stock.Key, StringComparison.Ordinal));
                if (match is null)
                {
                    match = new RequestSuggestion
                    {
                        Token = stock.Key,
                        Name = name,
                        Score = score
                    };
                    candidates.Add(match);
                }
                // For a new candidate this has no effect; for an existing one it keeps the lowest,
                // best score.
                match.Score = Math.Min(match.Score, score);
                match.Amounts[warehouse.Key] = stock.Value;
                match.Statuses[warehouse.Key] = StockStatus(warehouse.Key, language);
            }
        // If any candidate scores 1 or less, only those are kept and the weaker ones are dropped.
        var strong = candidates.Any(candidate => candidate.Score <= 1)
            ? candidates.Where(candidate => candidate.Score <= 1)
            : candidates;
        var suggestions = strong.OrderBy(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(36)
            .ToList();
        if (suggestions.Count == 0)
            return WarehouseLocalization.Format(language, "request.not_found", query);

        // The page count is rounded up, so a count one over a full page needs two pages.
        var pages = Math.Max(1, (suggestions.Count + BoardPageSize - 1) / BoardPageSize);
        // One page is shown for 10 s; more pages get 24 s each, so 3 pages last 72 s.
        var durationSeconds = pages == 1 ? 10d : pages * 8d * 3d;
        // Replaces any earlier notice for this warehouse.
        _requestSearchNotices[localId] = new RequestSearchNotice(
            query,
            suggestions,
            WarehouseClock.UtcNow,
            WarehouseClock.UtcNow.AddSeconds(durationSeconds));
        return WarehouseLocalization.Format(language, "request.shown_on_board", query, suggestions.Count);
    }

    private void FlushInventorySaves()
    {
        if (PendingInventorySaves.Count == 0) return;
        // The set is copied and cleared before saving, so a failed save is logged and dropped
        // rather than retried. One failure does not stop the other saves.
        var inventories = PendingInventorySaves.ToList();
        PendingInventorySaves.Clear();
        foreach (var inventory in inventories)
        {
            try { inventory.Save(); }
            catch (Exception ex) { Logger.LogWarning($"Deferred chest save failed: {ex.Message}"); }
        }
    }

    private void RefreshWorldStockIndex(
        List<WarehouseNode> network,
        List<ServersideQoLZDO> containers,
        float markerRange2,
        ContainerRegistryProcessor registry)
    {
        // Pending chest saves are written first so the index is built after those changes are
        // stored. The cache is saved only when RefreshPersistedWorldStockIndex returns true.
        FlushInventorySaves();
        _freshlyReadWarehouses.Clear();
        if (RefreshPersistedWorldStockIndex(markerRange2)) SaveStockCache();
    }
}
