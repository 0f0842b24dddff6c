/*
 * Runs one processing cycle for a single warehouse id. It rebuilds the marker topology and picks
 * the valid node for that id, then sorts nearby signs into request, info, board and statistics
 * displays or IN/OUT container markers. Next it cleans and refiles the managed stores and
 * refreshes labels and displays. It then moves items from the IN chest into stores and serves
 * requests into the OUT chest, with one move budget shared across these steps. Stale IN locks are
 * released by a timer kept per chest, and the two small helpers parse an input radius and detect
 * duplicate IN markers.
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

namespace BririVel {
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>> {
        /// <summary>
        /// Every early return ends the cycle before labels, displays and transfers run. The four
        /// _cycle*Ms fields are phase lengths taken from one stopwatch by subtracting the earlier
        /// phases. For example, 40 ms after topology and 70 ms after classification gives a
        /// classification time of 30 ms.
        /// </summary>
        void ProcessWarehouseCore(string id, IReadOnlyList<Peer> peers) {
            var cycleWatch = Stopwatch.StartNew();
            string language = LanguageForWarehouse(id);
            var containers = AllContainers();
            _cycleContainers = containers.Count;
            _cycleSigns = _signs.Count;
            float markerDistance = WarehouseConfig.Instance.MarkerDistance.Value;
            // Distances are compared squared throughout, so a MarkerDistance of 3 becomes 9 here.
            float maxDistance2 = markerDistance * markerDistance;

            var nodes = DiscoverWarehouseNodes(containers, maxDistance2);
            ValidateWarehouseNodes(nodes, maxDistance2);
            ReconcileLegacyWarehouseSigns(nodes);
            // The cache is rebuilt on each cycle, so it holds only nodes that passed validation;
            // if two valid nodes share an Id, the later one wins.
            _knownNodes.Clear();
            foreach (var known in nodes.Where(static n => n.Valid))
                _knownNodes[known.Id] = known;
            UpdateInputHelpSigns(nodes);
            UpdateUnpairedInputSigns(nodes);
            _cycleTopologyMs = cycleWatch.ElapsedMilliseconds;
            // The id is matched case-insensitively, so "main" and "MAIN" address the same
            // warehouse. A valid node of the id comes first, so a rejected duplicate marker does
            // not stop the accepted one.
            var node = nodes.Where(n => n.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).OrderBy(n => !n.Valid).FirstOrDefault();
            if (node is null || !node.Valid) return;
            _localStorage = new(containers.Where(c => node.Contains(c)));
            // The sign search reaches past the node radius by the larger of the label and marker
            // distances plus 2. For example, radius 20, label 3 and marker 5 give 27, which is
            // compared as 729.
            float signRadius = node.Radius + Math.Max(
                WarehouseConfig.Instance.LabelDistance.Value,
                WarehouseConfig.Instance.MarkerDistance.Value) + 2f;
            _storageSigns = _signs
                .Where(s => s.Vars.GetPosition().SqDist(node.Position) <= signRadius * signRadius)
                .ToList();
            // Containers found next to any role marker are collected here so that they are later
            // excluded from the stores.
            var endpoints = new HashSet<ServersideQoLZDO>();
            // The input defaults to the node's own input. An IN marker can only confirm that chest
            // and cannot point to another one.
            var input = node.Input;
            // The last OUT marker seen in the loop decides the output chest.
            ServersideQoLZDO outputContainer = null;
            var requests = new List<Request>();
            var statisticsBoards = new List<ServersideQoLZDO>();
            var infoBoards = new List<ServersideQoLZDO>();
            var boards = new List<ServersideQoLZDO>();
            float labelDistance = WarehouseConfig.Instance.LabelDistance.Value;
            float maxLabelDistance2 = labelDistance * labelDistance;
            foreach (var sign in _signs) {
                var match = Marker.Match(PlainText(sign.Vars.GetText()));
                string requestWarehouseId = sign.ZDO.GetString(RequestWarehouseKey);
                string infoWarehouseId = sign.ZDO.GetString(InfoWarehouseKey);
                string boardWarehouseId = sign.ZDO.GetString(BoardWarehouseKey);
                string statsWarehouseId = sign.ZDO.GetString(StatsWarehouseKey);
                // Metadata on a blank physical display is explicit authority for
                // that role.
                bool modernRequest = !match.Success &&
                    requestWarehouseId.Equals(id, StringComparison.OrdinalIgnoreCase);
                bool modernInfo = !match.Success &&
                    infoWarehouseId.Equals(id, StringComparison.OrdinalIgnoreCase);
                bool modernBoard = !match.Success &&
                    boardWarehouseId.Equals(id, StringComparison.OrdinalIgnoreCase);
                bool modernStatistics = !match.Success &&
                    statsWarehouseId.Equals(id, StringComparison.OrdinalIgnoreCase);
                // A sign is kept only if a metadata key names this id or its text marker carries
                // this id; everything else is skipped.
                if (!(modernRequest || modernInfo || modernBoard || modernStatistics) &&
                    (!match.Success || !match.Groups["id"].Value
                         .Equals(id, StringComparison.OrdinalIgnoreCase))) continue;
                // When several metadata keys name this id, the role is chosen in the order REQ,
                // INFO, BOARD, STATS.
                string role = modernRequest
                    ? "REQ"
                    : modernInfo ? "INFO"
                        : modernBoard ? "BOARD"
                            : modernStatistics ? "STATS"
                                : match.Groups["role"].Value.ToUpperInvariant();
                if (role == "REQ") {
                    // A metadata request uses the whole plain sign text, while a text-marker
                    // request uses only its payload group; both are trimmed.
                    requests.Add(new(sign,
                        (modernRequest
                            ? PlainText(sign.Vars.GetText())
                            : match.Groups["payload"].Value).Trim()));
                    continue;
                }
                if (role == "INFO") { infoBoards.Add(sign); continue; }
                if (role == "BOARD") { boards.Add(sign); continue; }
                if (role == "STATS") { statisticsBoards.Add(sign); continue; }
                // The remaining roles, such as IN and OUT, attach to the nearest container within
                // marker distance; a marker with no such container is ignored.
                var container = NearestContainer(sign, containers, maxDistance2);
                if (container is null) continue;
                endpoints.Add(container);
                if (role == "IN" && container == node.Input) input = container;
                if (role == "OUT") outputContainer = container;
            }
            // The node may have no input chest, and then nothing further is done.
            if (input is null) return;

            var registry = Instance<ContainerRegistryProcessor>();
            var state = registry.GetState(input);
            if (state is null) return;

            var inventory = InventoryFor(registry, input);
            if (inventory is null) return;

            float radius2 = node.Radius * node.Radius;
            var ignored = DiscoverIgnored(containers, maxDistance2);
            RefreshAutomaticLabels(containers, maxLabelDistance2, registry, language);
            var labels = DiscoverLabels(containers, maxLabelDistance2, null, true);
            var blankSigns = DiscoverBlankSigns(containers, maxLabelDistance2, null);
            // If superseded generated labels were removed, labels and blank signs are discovered
            // again, so the dictionaries do not refer to signs that were just removed.
            if (RemoveSupersededGeneratedLabels(blankSigns, containers, maxLabelDistance2))
            {
                labels = DiscoverLabels(containers, maxLabelDistance2, null, true);
                blankSigns = DiscoverBlankSigns(containers, maxLabelDistance2, null);
            }
            RepairGeneratedLabelPlacement(containers, maxLabelDistance2);
            // A container counts as opted in when it has either a text label or a blank sign.
            var optedIn = new HashSet<ServersideQoLZDO>(labels.Keys);
            optedIn.UnionWith(blankSigns.Keys);

            // Stores are registered containers inside the node radius, other than the input,
            // endpoints and ignored ones. They are sorted nearest first, and LINQ's stable sort
            // keeps that order among targets of equal priority during delivery.
            var stores = containers
                .Where(zdo => zdo.Vars.GetPosition().SqDist(node.Position) <= radius2)
                .Where(zdo => zdo != input && !endpoints.Contains(zdo) && !ignored.Contains(zdo))
                .Where(zdo => registry.GetState(zdo) is not null)
                .OrderBy(zdo => zdo.Vars.GetPosition().SqDist(node.Position))
                .ToList();
            int sanitized = SanitizeForbiddenItems(stores, registry, containers, maxLabelDistance2);
            if (sanitized > 0)
                Logger.LogWarning($"Warehouse '{id}' janitor purged {sanitized} forbidden internal item(s) " +
                                  "from signed managed storage; IN was left untouched.");
            _cycleStores = stores.Count;
            // The budget is at least 1 even when MaxMoves is 0 or negative. It is passed by ref to
            // refiling, delivery and requests, so earlier steps reduce what later ones may do.
            int moveBudget = Math.Max(1, WarehouseConfig.Instance.MaxMoves.Value);
            int corrected = CorrectMisfiledItems(id, stores, labels, registry, ref moveBudget);
            if (corrected > 0)
                Logger.LogInfo($"Warehouse '{id}' janitor refiled {corrected} valid misplaced item(s) in total.");

            // Statistics history lives on the first statistics sign that has not been edited. If
            // there is none, stats stays null and every statistics step is skipped.
            var statsBoard = statisticsBoards.FirstOrDefault(s => !s.Vars.HasBeenEdited());
            WarehouseStatsHistory stats = statsBoard is null
                ? null
                : WarehouseStatsHistory.Parse(statsBoard.ZDO.GetString(StatsHistoryKey));
            // This snapshot is taken before transfers; the one near the end is taken after them.
            stats?.SetSnapshot(stores, c => RelevantItems(c.Vars.GetInventory()));
            // Stock is summed per internal item name; for example, chests holding 20 and 30 of the
            // same item give 50. The snapshot and its time are saved only when the stock differs
            // from the previous one, so the time marks the last change.
            var statisticsStockSnapshot = stores
                .SelectMany(c => RelevantItems(c.Vars.GetInventory()))
                .Where(static i => i is not null)
                .GroupBy(i => i.m_shared.m_name)
                .ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack),
                              StringComparer.Ordinal);
            if (!_warehouseStockSnapshots.TryGetValue(id, out var previousStock) ||
                !StockEqual(previousStock, statisticsStockSnapshot)) {
                _warehouseStockSnapshots[id] = statisticsStockSnapshot;
                _warehouseStockTimes[id] = WarehouseClock.UtcNow;
                SaveStockCache();
            }
            _cycleClassifyMs = cycleWatch.ElapsedMilliseconds - _cycleTopologyMs;
            // Endpoints and ignored containers can overlap the stores, so Distinct whitens each
            // container once.
            WhitenWarehouseLabels(stores.Concat(endpoints).Concat(ignored).Distinct().ToList(),
                containers, maxLabelDistance2);
            LabelHomogeneousStores(stores, labels, blankSigns, registry, language);
            AdoptContainerSigns(stores, containers, maxLabelDistance2);
            WriteWarehouseInfo(id, language, infoBoards, stores, labels, registry);
            WriteShoppingLists(id, language, requests.Select(r => r.Sign), stores, registry);
            WriteWarehouseBoard(id, language, boards, stores, registry, peers, nodes, containers, maxDistance2);
            _cycleDisplayMs = cycleWatch.ElapsedMilliseconds - _cycleTopologyMs - _cycleClassifyMs;

            int deliveredStacks = 0;
            var usedTargets = new HashSet<ServersideQoLZDO>();
            // Quantities are merged by localized name, so names that differ only in case under the
            // current culture share one entry.
            var deliveryMix = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            bool inputHasStock = inventory.Items.Any(item => item is not null && item.m_stack > 0 && IsWarehouseItem(item));
            // A locked chest may have its stale lock released. An unlocked chest drops its lock
            // timer, so a later lock starts timing from zero.
            bool inputWasInUse = input.Vars.GetInUse();
            if (inputWasInUse && TryReleaseStaleInputLock(id, input, state, peers))
                inputWasInUse = false;
            else if (!inputWasInUse)
                _inputInUseSince.Remove(input.ZDO.m_uid);
            bool inputOwnerBefore = state.ZDO.IsOwnerOrUnassigned();
            // Short-circuiting means ownership is requested only when there is warehouse stock and
            // no lock.
            bool inputOwnershipGranted = inputHasStock && !inputWasInUse && Own(state);
            int diagnosticMatchingTargets = 0, diagnosticMissingTargetStates = 0;
            int diagnosticTargetOwnershipBlocked = 0, diagnosticMoveReturnedZero = 0;
            if (inputHasStock && !inputWasInUse && inputOwnershipGranted) {
                // The item list is copied because Move changes the inventory while the loop runs.
                foreach (var item in inventory.Items.ToList()) {
                    // A null or empty slot is skipped, so items in slots after it are still stored.
                    if (moveBudget <= 0) break;
                    if (item is null || item.m_stack <= 0) continue;
                    if (!IsWarehouseItem(item)) continue;
                    int transferable = item.m_stack;
                    // Candidates are opted-in containers or containers that hold only this item's
                    // type. Labeled ones are tried first (rank 2), then opted-in blanks (1), then
                    // the rest (0).
                    foreach (var target in stores
                                 .Where(target => optedIn.Contains(target) ||
                                                  IsSingleItemType(InventoryFor(registry, target), item))
                                 .OrderByDescending(target => labels.ContainsKey(target) ? 2
                                     : optedIn.Contains(target) ? 1 : 0)) {
                        if (moveBudget <= 0) break;
                        // transferable is what is left of the current stack; once it reaches zero,
                        // the next item is taken.
                        if (transferable <= 0) break;
                        ++diagnosticMatchingTargets;
                        var targetState = registry.GetState(target);
                        if (targetState is null)
                            ++diagnosticMissingTargetStates;
                        else if (!Own(targetState))
                            ++diagnosticTargetOwnershipBlocked;
                        else {
                            var targetInventory = InventoryFor(registry, target);
                            // An unlabeled chest that holds only this item type can receive an
                            // automatic label after a successful move. Writing it into labels
                            // makes later items in the same cycle rank this chest as labeled.
                            bool exactDestination = !labels.ContainsKey(target) &&
                                                    IsSingleItemType(targetInventory, item);
                            // Each successful move costs one unit of budget, whatever the amount
                            // moved.
                            int stored = Move(inventory, targetInventory, item, transferable);
                            if (stored <= 0)
                                ++diagnosticMoveReturnedZero;
                            if (stored > 0) {
                                string deliveredName = LocalizedItemName(item, language);
                                deliveryMix[deliveredName] = deliveryMix.TryGetValue(deliveredName, out int prior) ? prior + stored : stored;
                                deliveredStacks += stored;
                                stats?.AddInput(item.m_shared.m_name, stored);
                                transferable -= stored;
                                moveBudget--;
                                usedTargets.Add(target);
                                if (exactDestination && WarehouseConfig.Instance.AutoCreateLabels.Value) {
                                    string blankLabel = CreateAutomaticLabel(
                                        target, item, blankSigns, language);
                                    if (!string.IsNullOrEmpty(blankLabel)) labels[target] = blankLabel;
                                }
                            }
                        }
                    }
                }
            }
            // The diagnostic is logged only when the input holds items but nothing was delivered,
            // and only when ShouldLogTransferDiagnostic allows it. The counters show at which step
            // the candidate targets failed.
            if (inventory.Items.Any(static item => item is not null) &&
                deliveredStacks == 0 && ShouldLogTransferDiagnostic(id)) {
                string sourceItems = string.Join(", ", inventory.Items
                    .Where(static item => item is not null)
                    .Select(static item => $"{item.m_dropPrefab?.name ?? "unknown"} x {item.m_stack}"));
                int rejectedStacks = inventory.Items.Count(item => item is not null && item.m_stack > 0 && !IsWarehouseItem(item));
                Logger.LogWarning(
                    $"Warehouse '{id}': transfer diagnostic; input=[{sourceItems}], " +
                    $"warehouseItems={inputHasStock}, rejectedItemStacks={rejectedStacks}, " +
                    $"INInUse={inputWasInUse}, sourceOwnerBefore={inputOwnerBefore}, " +
                    $"sourceOwnershipGranted={inputOwnershipGranted}, stores={stores.Count}, " +
                    $"matchingTargets={diagnosticMatchingTargets}, " +
                    $"missingTargetStates={diagnosticMissingTargetStates}, " +
                    $"targetOwnershipBlocked={diagnosticTargetOwnershipBlocked}, " +
                    $"moveReturnedZero={diagnosticMoveReturnedZero}.");
            }
            if (deliveredStacks > 0) {
                // The notice lasts at least 2 seconds; a DeliveryNoticeSeconds of 0.5 still gives
                // 2.
                _deliveryNotices[id] = new(deliveryMix,
                    WarehouseClock.UtcNow.AddSeconds(Math.Max(2f,
                        WarehouseConfig.Instance.DeliveryNoticeSeconds.Value)));
                Logger.LogInfo($"Warehouse '{id}': stored {deliveredStacks} item(s) into " +
                               $"{usedTargets.Count} chest(s); {stores.Count} candidate chest(s) scanned.");
            }

            // Requests are served only when an OUT chest exists, and they use whatever move budget
            // is left.
            if (outputContainer is not null)
                foreach (var request in requests) {
                    ProcessRequest(id, language, request, outputContainer, stores, registry, stats, ref moveBudget, nodes, containers, markerDistance * markerDistance);
                }

            if (stats is not null) {
                stats.SetSnapshot(stores, c => RelevantItems(c.Vars.GetInventory()));
                // The history is written back to the board only when Changed reports a difference.
                if (stats.Changed)
                    statsBoard.ZDO.Set(StatsHistoryKey, stats.Serialize());
                WriteStatisticsBoard(id, language, statisticsBoards, stats, stores, registry,
                    peers, nodes, containers, maxDistance2);
            }
            // Transfer time is whatever remains after the three earlier phases.
            _cycleTransferMs = cycleWatch.ElapsedMilliseconds - _cycleTopologyMs -
                _cycleClassifyMs - _cycleDisplayMs;
        }

        /// <summary>
        /// The first time a lock is seen, only its time is recorded. Later the lock is released
        /// once it is older than StaleInputLockSeconds, unless the owner is near the chest, in
        /// which case the hard limit applies. A staleLimit of zero or less turns release off. For
        /// example, with 60 and 300 a nearby owner keeps the lock until 300 s, while an absent or
        /// distant owner keeps it only until 60 s.
        /// </summary>
        bool TryReleaseStaleInputLock(
            string id, ServersideQoLZDO input, ContainerState state,
            IReadOnlyList<Peer> peers) {
            float staleLimit = WarehouseConfig.Instance.StaleInputLockSeconds.Value;
            if (staleLimit <= 0) return false;
            ZDOID inputId = input.ZDO.m_uid;
            DateTime now = WarehouseClock.UtcNow;
            if (!_inputInUseSince.TryGetValue(inputId, out DateTime since)) {
                _inputInUseSince[inputId] = now;
                Logger.LogInfo($"Warehouse '{id}': IN chest is marked in use; watching for a stale lock.");
                return false;
            }
            double age = (now - since).TotalSeconds;
            Vector3 position = input.ZDO.GetPosition();
            float trustedDistance = Mathf.Max(0,
                WarehouseConfig.Instance.StaleInputLockPlayerDistance.Value);
            long owner = input.ZDO.GetOwner();
            // The chest owner is found among the connected peers by peer uid; peers may be null.
            var player = peers?.FirstOrDefault(p => p?.ZNetPeer is not null && p.ZNetPeer.m_uid == owner);
            bool ownerIsNearby = player is not null &&
                (player.RefPos - position).sqrMagnitude <= trustedDistance * trustedDistance;
            // The hard limit never drops below the stale limit.
            float hardLimit = Mathf.Max(staleLimit,
                WarehouseConfig.Instance.StaleInputLockMaxSeconds.Value);
            if (age < staleLimit || (ownerIsNearby && age < hardLimit)) return false;
            // Without ownership the flag stays set and the timer is kept, so the release is tried
            // again on the next cycle.
            if (!Own(state)) {
                Logger.LogWarning($"Warehouse '{id}': stale IN chest lock ({age:0} s) could not be released: " +
                               "ownership was not granted.");
                return false;
            }
            input.Vars.SetInUse(false);
            _inputInUseSince.Remove(inputId);
            // No matching player means the owner is not connected. A nearby owner can only reach
            // this point through the hard limit; otherwise the owner was too far away.
            string reason = player is null
                ? "its owner is not connected"
                : ownerIsNearby
                    ? $"hard limit {hardLimit:0} s reached"
                    : $"its owner is more than {trustedDistance:0.#} m away";
            Logger.LogWarning(
                $"Warehouse '{id}': released stale IN chest lock after {age:0} s; {reason}.");
            return true;
        }

        // A payload can opt into a smaller but not larger
        // bound. A malformed value preserves the configured maximum.
        internal static float ParseInputRadius(string payload) {
            // The maximum is at least 10, and the minimum is kept between 1 and that maximum. For
            // example, Radius 8 gives a maximum of 10, and MinimumRadius 0 gives a minimum of 1.
            float max = Math.Max(10f, WarehouseConfig.Instance.Radius.Value);
            float minimumSetting = WarehouseConfig.Instance.MinimumRadius.Value;
            float min = Mathf.Clamp(minimumSetting, 1f, max);
            // The pattern accepts R= or RADIUS= at the start or after whitespace, with a decimal
            // comma or point. For example, "IN r=12,5" gives 12.5, and a request of 50 with a
            // maximum of 30 gives 30.
            Match match = Regex.Match(payload ?? string.Empty,
                @"(?:^|\s)R(?:ADIUS)?\s*=\s*(?<radius>\d+(?:[\.,]\d+)?)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success ||
                !float.TryParse(match.Groups["radius"].Value.Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture,
                    out float requested)) return max;
            return Mathf.Clamp(requested, min, max);
        }
        /// <summary>
        /// Only text markers count here: another sign matches when its text carries the IN role and
        /// this id, both compared case-insensitively. Metadata-only signs are not considered.
        /// </summary>
        bool HasOtherInputWithId(ServersideQoLZDO inputSign, string id) {
            return _signs.Any(other => other != inputSign &&
                Marker.Match(PlainText(other.Vars.GetText())) is { Success: true, Groups: var groups } &&
                groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase) &&
                groups["id"].Value.Equals(id, StringComparison.OrdinalIgnoreCase));
        }
    }
}
