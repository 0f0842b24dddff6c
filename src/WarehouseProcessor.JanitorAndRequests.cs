/*
 * Keeps a warehouse's chests in order and serves withdrawal requests written on signs.
 * CorrectMisfiledItems moves warehouse items out of chests whose label does not match them, and
 * ReportQuarantinedStorage logs signed chests that are left out because they hold other items.
 * ProcessRequest splits a sign's text into parts and sends each one to craft, wildcard,
 * single-item or suggestion handling. It writes all result lines back to the sign at once and
 * schedules when they are cleared. Single requests choose one item token, pull matching stacks
 * into the output chest and, when local stock is short, add other warehouses' stock from
 * snapshots. Those snapshots are refreshed at most once per request through
 * RefreshWorldStockIndex. A move budget passed by ref is shared by all of these steps and goes
 * down by one per successful transfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Returns the total number of items moved. The caller's moves budget drops by one per
        /// transfer, not per item, so moving 3 stacks of 50 costs 3 moves and adds 150 to the
        /// result.
        /// </summary>
        private int CorrectMisfiledItems(
            string warehouseId,
            List<ServersideQoLZDO> stores,
            Dictionary<ServersideQoLZDO, string> labels,
            ContainerRegistryProcessor registry,
            ref int moves)
        {
            int corrected = 0;
            DateTime now = WarehouseClock.UtcNow;
            DateTime nextJanitorAt;
            // The misc chests are swept only when no time is stored for this warehouse or the
            // stored time has passed. The next sweep is then set 30 seconds ahead, so a sweep at t
            // skips misc sources until t+30s.
            bool runMiscJanitor = !_miscJanitorAt.TryGetValue(warehouseId, out nextJanitorAt) ||
                                  now >= nextJanitorAt;
            if (runMiscJanitor) _miscJanitorAt[warehouseId] = now.AddSeconds(30);

            foreach (ServersideQoLZDO sourceZdo in stores.ToList())
            {
                // Chests without a label are never sources. Once the budget reaches zero, the
                // remaining chests are skipped rather than the loop being left.
                if (moves <= 0 || !labels.TryGetValue(sourceZdo, out string sourceLabel)) continue;
                bool sourceIsMisc = IsMiscChest(sourceZdo, labels);
                if (!runMiscJanitor && sourceIsMisc) continue;

                ContainerState sourceState = registry.GetState(sourceZdo);
                ContainerState.IInventory sourceInventory = InventoryFor(registry, sourceZdo);
                if (sourceInventory == null || sourceState == null) continue;

                // Iterates a copy, so items moved out during the loop do not disturb the
                // enumeration.
                foreach (ItemDrop.ItemData item in sourceInventory.Items.ToList())
                {
                    if (moves <= 0) break;
                    if (item == null || item.m_stack <= 0 || !IsWarehouseItem(item)) continue;
                    // Items already sitting in a chest whose label matches them stay where they
                    // are.
                    if (LabelMatches(sourceZdo, sourceLabel, item, registry)) continue;
                    // If Own fails for the source state, the rest of this chest is abandoned for
                    // this pass and the next chest is tried.
                    if (!Own(sourceState)) break;

                    int remaining = item.m_stack;
                    // Chests whose label matches come before misc chests, then those with most
                    // free space (no state sorts last via int.MinValue), then the nearest. Squared
                    // distance is enough for ordering. The keys are read once when enumeration
                    // starts, so free space does not update after each move. Items in a misc chest
                    // only go to a chest whose label matches, not to another misc chest.
                    IEnumerable<ServersideQoLZDO> candidates = stores
                        .Where(store => !store.ZDO.m_uid.Equals(sourceZdo.ZDO.m_uid))
                        .Where(store => labels.TryGetValue(store, out string destinationLabel) &&
                            ((!sourceIsMisc && IsMiscChest(store, labels)) ||
                             LabelMatches(store, destinationLabel, item, registry)))
                        .OrderBy(store => IsMiscChest(store, labels) ? 1 : 0)
                        .ThenByDescending(store => registry.GetState(store)?.FreeSpace ?? int.MinValue)
                        .ThenBy(store =>
                        {
                            Vector3 delta = store.ZDO.GetPosition() - sourceZdo.ZDO.GetPosition();
                            return delta.x * delta.x + delta.y * delta.y + delta.z * delta.z;
                        });

                    foreach (ServersideQoLZDO destinationZdo in candidates)
                    {
                        if (moves <= 0 || remaining <= 0) break;
                        ContainerState destinationState = registry.GetState(destinationZdo);
                        // A destination without state, or one Own rejects, is passed over and the
                        // next candidate in the order is tried.
                        if (destinationState == null || !Own(destinationState)) continue;
                        ContainerState.IInventory destination = InventoryFor(registry, destinationZdo);
                        int moved = Move(sourceInventory, destination, item, remaining);
                        // A Move that transfers nothing, for example into a full chest, costs no
                        // budget and falls through to the next candidate.
                        if (moved <= 0) continue;
                        string destinationLabel = labels.TryGetValue(destinationZdo, out string label)
                            ? LabelForLog(label)
                            : "(free/unlabelled)";
                        Logger.LogInfo(
                            $"Warehouse '{warehouseId}' janitor moved {moved} x " +
                            $"'{item.m_shared.m_name}' from '{LabelForLog(sourceLabel)}' to " +
                            $"'{destinationLabel}'.");
                        corrected += moved;
                        remaining -= moved;
                        moves--;
                    }
                }
            }
            return corrected;
        }

        /// <summary>
        /// Logs only when the set of excluded chests changes. The signature is the chests' ids
        /// sorted ordinally and joined with ';', so {B, A} and {A, B} count as the same set and are
        /// not logged twice.
        /// </summary>
        private void ReportQuarantinedStorage(
            string warehouseId,
            List<ServersideQoLZDO> quarantined,
            ContainerRegistryProcessor registry)
        {
            string signature = string.Join(";",
                quarantined.Select(chest => chest.ZDO.m_uid.ToString()).OrderBy(uid => uid,
                    StringComparer.Ordinal));
            if (_quarantineReported.TryGetValue(warehouseId, out string previous) &&
                previous == signature) return;
            // The signature is stored before the empty check. An empty set is therefore recorded
            // too, and a later non-empty set is reported again.
            _quarantineReported[warehouseId] = signature;
            if (quarantined.Count == 0) return;

            // At most MaxWildcardItems chests are listed one by one. The rest are summed up in the
            // single warning after the loop.
            foreach (ServersideQoLZDO chest in quarantined.Take(MaxWildcardItems))
            {
                Vector3 position = chest.ZDO.GetPosition();
                ContainerState.IInventory inventory = InventoryFor(registry, chest);
                // Lists only the stacks that IsWarehouseItem rejects, marking cheated ones. A
                // chest with no inventory yields an empty list.
                string contents = string.Join(", ", (inventory?.Items ??
                    Enumerable.Empty<ItemDrop.ItemData>())
                    .Where(stack => stack != null && stack.m_stack > 0 && !IsWarehouseItem(stack))
                    .Select(stack => $"{ItemName(stack)} x{stack.m_stack}" +
                        (stack.m_cheated ? " (cheated)" : string.Empty)));
                Logger.LogWarning(
                    $"Warehouse '{warehouseId}': signed chest at {position.x:0.#}/{position.y:0.#}/{position.z:0.#} " +
                    $"is excluded from the warehouse because it holds non-warehouse item(s): " +
                    $"{contents}. Nothing was removed.");
            }
            if (quarantined.Count > MaxWildcardItems)
                Logger.LogWarning(
                    $"Warehouse '{warehouseId}': {quarantined.Count - MaxWildcardItems} " +
                    "further signed chest(s) are excluded for the same reason.");
        }

        /// <summary>
        /// Null items, items without shared data and cheated items are never warehouse items. Names
        /// starting with "$item_" or "$animal_fish", compared case-insensitively, are accepted.
        /// Anything else qualifies only if its item type's name is "Trophy".
        /// </summary>
        private static bool IsWarehouseItem(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_cheated) return false;
            string name = item.m_shared.m_name ?? string.Empty;
            if (name.StartsWith("$item_", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("$animal_fish", StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(item.m_shared.m_itemType.ToString(), "Trophy",
                StringComparison.OrdinalIgnoreCase);
        }

        private static string LocalizedItemName(ItemDrop.ItemData item, string language)
        {
            string token = item?.m_shared?.m_name;
            // Only a language that resolves to "de" uses the German table. Every other language
            // uses English, and a token missing from the table falls back to ItemName.
            Dictionary<string, string> names = WarehouseLocalization.Resolve(language) == "de"
                ? GermanDisplayNames
                : EnglishDisplayNames;
            if (string.IsNullOrEmpty(token) || !names.TryGetValue(token, out string name))
                return ItemName(item);
            return name;
        }

        /// <summary>
        /// Handles one sign's request. Parts are separated by commas and each part adds one result
        /// line. All parts share the moves budget, the reservations and a single lazy world-stock
        /// refresh.
        /// </summary>
        private void ProcessRequest(
            string id,
            string language,
            Request request,
            ServersideQoLZDO outputZdo,
            List<ServersideQoLZDO> stores,
            ContainerRegistryProcessor registry,
            WarehouseStatsHistory stats,
            ref int moves,
            float markerRange2)
        {
            // Sign text that is blank, a status, a prompt, a target keyword, or exactly the text
            // last rendered under RequestRenderedTextKey is not treated as a withdrawal.
            if (!IsWithdrawalRequest(request)) return;
            // Without an output chest the error is shown and given the same clearing delay as a
            // normal result.
            if (outputZdo == null)
            {
                WriteStatus(request.Sign, WarehouseLocalization.Text(language, "request.no_output"));
                _requestClearAt[request.Sign] = WarehouseClock.UtcNow.AddSeconds(
                    RequestDisplayPolicy.ClampResultSeconds(
                        WarehouseConfig.Instance.RequestResultSeconds.Value));
                return;
            }
            // While the output chest is in use, nothing is written, so the request text stays on
            // the sign unchanged.
            if (outputZdo.Vars.GetInUse(false)) return;

            ContainerState outputState = registry.GetState(outputZdo);
            if (outputState == null || !Own(outputState)) return;
            ContainerState.IInventory output = InventoryFor(registry, outputZdo);

            // Refreshes the world stock index at most once per call, only for parts that need it.
            // It is also passed to craft handling.
            bool worldRead = false;
            Action ensureWorldRead = () =>
            {
                if (worldRead) return;
                RefreshWorldStockIndex(markerRange2);
                worldRead = true;
            };

            // Example: "wood 20, , stone" becomes ["wood 20", "stone"]. Blank and whitespace-only
            // parts are dropped, and anything past MaxWildcardItems parts is ignored.
            string[] parts = request.Payload
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .Take(MaxWildcardItems)
                .ToArray();
            if (parts.Length == 0)
            {
                WriteStatus(request.Sign, WarehouseLocalization.Text(language, "request.error_example"));
                return;
            }

            List<string> lines = new List<string>();
            // Keys ignore case, and the dictionary is shared by every craft part in this request.
            Dictionary<string, int> reservations = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The order decides how a part is read: craft syntax first, then any '*' as a
            // wildcard, then text that does not parse goes to suggestions, and only the rest is a
            // single withdrawal.
            foreach (string part in parts)
            {
                if (TryParseCraftRequest(part, out string craftQuery, out int craftAmount, out int craftCount))
                {
                    lines.Add(ProcessCraftRequest(id, language, craftQuery, craftAmount, craftCount, output,
                        stores, registry, stats, ref moves, ensureWorldRead, reservations));
                }
                else if (part.IndexOf('*') >= 0)
                {
                    lines.Add(ProcessWildcardRequest(id, language, part, output, stores, registry, stats,
                        ref moves));
                }
                else if (!TryParseRequest(part, out string query, out int amount))
                {
                    ensureWorldRead();
                    lines.Add(BuildRequestSuggestions(id, language, part));
                }
                else
                {
                    string line = ProcessSingleRequest(id, language, query, amount, output, stores, registry,
                        stats, ref moves, out int locallyAvailable);
                    // Other warehouses are looked up only on a shortfall. For example, asking for
                    // 50 with 30 local appends one " | "-joined line of remote stock.
                    if (locallyAvailable < amount)
                    {
                        ensureWorldRead();
                        List<string> remote = FindRemoteStock(id, language, query);
                        if (remote.Count > 0) line = line + "\n" + string.Join(" | ", remote);
                    }
                    // Suggestions are added only when nothing matching is held locally at all.
                    if (locallyAvailable == 0)
                    {
                        string suggestions = BuildRequestSuggestions(id, language, query);
                        // With no suggestion it gives the not-found text this line already holds.
                        if (!string.IsNullOrWhiteSpace(suggestions) && suggestions != WarehouseLocalization.Format(language, "request.not_found", query)) line = line + "\n" + suggestions;
                    }
                    lines.Add(line);
                }
            }

            // The sign is written once with every part's line and then cleared after the
            // configured, clamped number of seconds.
            WriteStatus(request.Sign, string.Join("\n", lines));
            _requestClearAt[request.Sign] = WarehouseClock.UtcNow.AddSeconds(
                RequestDisplayPolicy.ClampResultSeconds(
                    WarehouseConfig.Instance.RequestResultSeconds.Value));
        }

        private static bool IsWithdrawalRequest(Request request)
        {
            return !string.IsNullOrWhiteSpace(request.Payload) &&
                   !IsStatus(request.Payload) &&
                   !IsRequestPrompt(request.Payload) &&
                   !RequestPolicy.TryStripKeyword(request.Payload, WarehouseLocalization.TargetKeywords(), out _) &&
                   !string.Equals(request.Payload,
                       request.Sign.ZDO.GetString(RequestRenderedTextKey, string.Empty),
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// Moves up to amount items of the chosen token into output. locallyAvailable counts
        /// matching stock in every store, including stores that are in use or fail Own, so it can
        /// exceed what can be moved.
        /// </summary>
        private string ProcessSingleRequest(
            string id,
            string language,
            string query,
            int amount,
            ContainerState.IInventory output,
            List<ServersideQoLZDO> stores,
            ContainerRegistryProcessor registry,
            WarehouseStatsHistory stats,
            ref int moves,
            out int locallyAvailable)
        {
            int remaining = amount;
            int moved = 0;
            string displayName = query;

            List<ItemDrop.ItemData> available = stores
                .SelectMany(store => InventoryFor(registry, store)?.Items ?? Enumerable.Empty<ItemDrop.ItemData>())
                .Where(item => item != null && item.m_stack > 0 && item.m_shared != null)
                .ToList();
            // A null token makes matches reject everything, so nothing is moved and
            // locallyAvailable is 0.
            string token = ChooseRequestToken(available, query);
            Func<ItemDrop.ItemData, bool> matches = item =>
                item != null && item.m_stack > 0 && token != null &&
                string.Equals(item.m_shared?.m_name, token, StringComparison.Ordinal);
            locallyAvailable = available.Where(matches).Sum(item => item.m_stack);
            bool found = false;

            // Stores are ordered by how much matching stock they hold, so the largest holdings are
            // drawn from first. The sort keys are computed when the loop starts.
            IEnumerable<ServersideQoLZDO> ordered = stores.OrderByDescending(store =>
                InventoryFor(registry, store)?.Items.Where(matches).Sum(item => item.m_stack) ?? 0);
            foreach (ServersideQoLZDO store in ordered)
            {
                if (moves <= 0 || remaining <= 0) break;
                // Stores in use and stores Own rejects are skipped but still count towards
                // locallyAvailable, which leads to the "busy" result.
                if (store.Vars.GetInUse(false)) continue;
                ContainerState state = registry.GetState(store);
                if (state == null || !Own(state)) continue;
                ContainerState.IInventory inventory = InventoryFor(registry, store);
                // Iterates a copy because Move can change this inventory while the loop runs.
                foreach (ItemDrop.ItemData item in inventory.Items.Where(matches).ToList())
                {
                    if (moves <= 0 || remaining <= 0) break;
                    // A matching stack counts as found even if Move returns zero. This is what
                    // separates "output full" from stock that could not be reached.
                    found = true;
                    displayName = LocalizedItemName(item, language);
                    int step = Move(inventory, output, item, remaining);
                    if (step <= 0) continue;
                    moved += step;
                    remaining -= step;
                    moves--;
                    // Output statistics are optional. A null stats object just skips the record.
                    stats?.AddOutput(item.m_shared.m_name, step);
                }
            }

            // "done" needs the full amount; any smaller positive amount is "partial". Stock held
            // only in chests in use or not owned, or left after the move budget is spent, is
            // "busy".
            string result = moved == amount
                ? WarehouseLocalization.Format(language, "request.done", displayName, moved)
                : moved > 0
                    ? WarehouseLocalization.Format(language, "request.partial", displayName, moved, amount)
                    : found
                        ? WarehouseLocalization.Format(language, "request.output_full", displayName)
                        : locallyAvailable > 0
                            ? WarehouseLocalization.Format(language, "request.busy", query)
                            : WarehouseLocalization.Format(language, "request.not_found", query);
            // Example: 4 of 10 moved gives "partial", and the log notes local stock 4/10 because
            // it is below the amount asked for.
            Logger.LogInfo(
                $"Warehouse '{id}': withdrawal '{query}' moved {moved}/{amount} item(s)." +
                (locallyAvailable < amount
                    ? $" Local stock {locallyAvailable}/{amount}; informational world lookup may follow."
                    : string.Empty));
            return result;
        }

        /// <summary>
        /// Groups the matching stacks by token, keeps the smallest rank seen for each token and
        /// sums their stack sizes. RequestPolicy.ChooseToken then picks from those. A query that
        /// normalizes to empty yields null.
        /// </summary>
        private static string ChooseRequestToken(IEnumerable<ItemDrop.ItemData> items, string query)
        {
            string normalized = Normalize(query);
            if (string.IsNullOrEmpty(normalized)) return null;

            Dictionary<string, (int Rank, int Amount)> candidates =
                new Dictionary<string, (int Rank, int Amount)>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in items)
            {
                if (item?.m_shared == null || item.m_stack <= 0 || !ItemMatchesQuery(item, query)) continue;
                string token = item.m_shared.m_name;
                // An alias match needs the normalized English or German name to equal the query
                // exactly. A name match compares the normalized display name, or the token with
                // "$item_" removed.
                bool aliasMatch = EnglishNames.TryGetValue(token, out string english) && english == normalized ||
                                  GermanNames.TryGetValue(token, out string german) && german == normalized;
                bool nameMatch = Normalize(ItemName(item)) == normalized ||
                                 Normalize(token.Replace("$item_", string.Empty)) == normalized;
                int rank = RequestPolicy.MatchRank(aliasMatch, nameMatch);
                candidates[token] = candidates.TryGetValue(token, out (int Rank, int Amount) existing)
                    ? (Math.Min(existing.Rank, rank), existing.Amount + item.m_stack)
                    : (rank, item.m_stack);
            }
            return RequestPolicy.ChooseToken(
                candidates.Select(pair => (pair.Key, pair.Value.Rank, pair.Value.Amount)));
        }

        /// <summary>
        /// Builds one line per other warehouse, compared by id ignoring case, whose snapshot holds
        /// a positive matching total. Lines are sorted by id and read as id in upper case, amount,
        /// then status.
        /// </summary>
        private List<string> FindRemoteStock(string localId, string language, string query)
        {
            List<string> results = new List<string>();
            IEnumerable<KeyValuePair<string, Dictionary<string, int>>> warehouses = _warehouseStockSnapshots
                .Where(pair => !pair.Key.Equals(localId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, Dictionary<string, int>> warehouse in warehouses)
            {
                int amount = warehouse.Value
                    .Where(stock => TokenMatchesQuery(stock.Key, query))
                    .Sum(stock => stock.Value);
                if (amount > 0)
                    results.Add(warehouse.Key.ToUpperInvariant() + " " + FormatAmount(amount) + " " +
                                StockStatus(warehouse.Key, language));
            }
            return results;
        }

        private static bool TokenMatchesQuery(string token, string query)
        {
            string normalized = Normalize(query);
            if (string.IsNullOrWhiteSpace(normalized) || string.IsNullOrEmpty(token)) return false;
            // Matching is exact membership in the token's alias list, not a substring test.
            return Array.IndexOf(TokenAliases(token), normalized) >= 0;
        }

        private static string[] TokenAliases(string token)
        {
            string prefab = PrefabNames.TryGetValue(token, out string prefabName) ? prefabName : token;
            string cacheKey = prefab + "\u0001" + token;
            if (AliasCache.TryGetValue(cacheKey, out string[] cached)) return cached;

            string english = EnglishNames.TryGetValue(token, out string englishName) ? englishName : null;
            string german = GermanNames.TryGetValue(token, out string germanName) ? germanName : null;
            string[] aliases = WarehouseText.BuildAliases(prefab, token, english, german);
            AliasCache[cacheKey] = aliases;
            return aliases;
        }

        /// <summary>
        /// Searches every warehouse snapshot, the local one included, for tokens that
        /// SuggestionScore accepts (score of 0 or more). Each token appears once, with its lowest
        /// score and its amount and status per warehouse. The chosen entries are stored as a board
        /// notice for this warehouse.
        /// </summary>
        private string BuildRequestSuggestions(string localId, string language, string query)
        {
            string normalized = Normalize(query);
            if (string.IsNullOrWhiteSpace(normalized))
                return WarehouseLocalization.Text(language, "request.error_example");

            List<RequestSuggestion> suggestions = new List<RequestSuggestion>();
            foreach (KeyValuePair<string, Dictionary<string, int>> warehouse in _warehouseStockSnapshots)
            {
                foreach (KeyValuePair<string, int> stock in warehouse.Value)
                {
                    string name = LocalizedTokenName(stock.Key, language);
                    int score = SuggestionScore(normalized, stock.Key, name);
                    if (score < 0) continue;

                    RequestSuggestion suggestion = suggestions.FirstOrDefault(candidate =>
                        candidate.Token.Equals(stock.Key, StringComparison.Ordinal));
                    if (suggestion == null)
                    {
                        suggestion = new RequestSuggestion { Token = stock.Key, Name = name, Score = score };
                        suggestions.Add(suggestion);
                    }
                    suggestion.Score = Math.Min(suggestion.Score, score);
                    suggestion.Amounts[warehouse.Key] = stock.Value;
                    suggestion.Statuses[warehouse.Key] = StockStatus(warehouse.Key, language);
                }
            }

            // If any score is 1 or less, only those close matches are kept. Otherwise every scored
            // entry stays.
            IEnumerable<RequestSuggestion> pool = suggestions.Any(candidate => candidate.Score <= 1)
                ? suggestions.Where(candidate => candidate.Score <= 1)
                : suggestions;
            // At most 36 entries are kept, sorted by score and then by name, ignoring case in the
            // current culture.
            List<RequestSuggestion> shown = pool
                .OrderBy(candidate => candidate.Score)
                .ThenBy(candidate => candidate.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(36)
                .ToList();
            if (shown.Count == 0)
                return WarehouseLocalization.Format(language, "request.not_found", query);

            // Pages are a ceiling division by BoardPageSize, with at least one. A single page
            // shows for 10 seconds, while 3 pages would show for 3 × 8 × 3 = 72 seconds.
            int pages = Math.Max(1, (shown.Count + BoardPageSize - 1) / BoardPageSize);
            double seconds = pages == 1 ? 10d : pages * 8d * 3d;
            // Replaces any earlier notice for this warehouse. The sign itself only gets a short
            // pointer to the board.
            _requestSearchNotices[localId] = new RequestSearchNotice(query, shown, WarehouseClock.UtcNow,
                WarehouseClock.UtcNow.AddSeconds(seconds));
            return WarehouseLocalization.Format(language, "request.shown_on_board", query, shown.Count);
        }

        /// <summary>
        /// The queue is copied and cleared before saving. A save that throws is logged, is not
        /// queued again, and does not stop the remaining saves.
        /// </summary>
        private void FlushInventorySaves()
        {
            if (PendingInventorySaves.Count == 0) return;
            List<ContainerState.IInventory> pending = PendingInventorySaves.ToList();
            PendingInventorySaves.Clear();
            foreach (ContainerState.IInventory inventory in pending)
            {
                try
                {
                    inventory.Save();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Deferred chest save failed: " + ex.Message);
                }
            }
        }

        private void RefreshWorldStockIndex(float markerRange2)
        {
            // Deferred saves are flushed and the freshly-read set is cleared on every call, even
            // when the throttle below returns early.
            FlushInventorySaves();
            _freshlyReadWarehouses.Clear();
            DateTime now = WarehouseClock.UtcNow;
            // The refresh time is updated only when a refresh actually runs, and the stock cache
            // is saved only when that refresh reports a change.
            if (!GlobalScanPolicy.ShouldRefreshWorldStock(now, _worldStockRefreshAt)) return;
            bool changed = RefreshPersistedWorldStockIndex(markerRange2);
            _worldStockRefreshAt = now;
            if (changed) SaveStockCache();
        }
    }
}
