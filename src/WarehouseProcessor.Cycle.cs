/*
 * Runs one processing cycle for a single warehouse id. It rebuilds the network of warehouse nodes
 * from the markers, resolves the local node and sorts the signs around it by role. It then moves
 * items from the input chest into storage, serves requests, refills, compacts and writes the
 * display signs. The phases run in a fixed order: topology, then classification and labels, then
 * displays, then transfers. The time of each phase is the difference between readings of one
 * stopwatch. Several fields are written here for other members to read, including _knownNodes,
 * _localStorage, _storageSigns, _panelPositions and the stock snapshots. A second method clears an
 * IN chest's in-use flag once it has been held too long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Leaves early through ReportSkippedCycle when there is no valid local node, no input
        /// chest, no container state or no readable inventory. The janitor, delivery, requests,
        /// refill and compaction steps all share one transferBudget, passed by ref, so earlier
        /// steps leave fewer moves for later ones.
        /// </summary>
        private void ProcessWarehouseCore(string id, IReadOnlyList<Peer> peers)
        {
            _cycleDetail.Clear();
            System.Diagnostics.Stopwatch cycleStopwatch = System.Diagnostics.Stopwatch.StartNew();
            if (!_germanNamesLoaded)
            {
                LoadGermanNames();
            }
            string ownerLanguage = LanguageForWarehouse(id);
            List<ServersideQoLZDO> allCandidates = AllContainers();
            _cycleContainers = allCandidates.Count;
            _cycleSigns = _signs.Count;
            // Holds the square of MarkerDistance, not the distance itself; a MarkerDistance of 5
            // gives 25.
            float maxRouteSegment = WarehouseConfig.Instance.MarkerDistance.Value * WarehouseConfig.Instance.MarkerDistance.Value;
            MarkStart();
            List<WarehouseNode> discoveredNodes = DiscoverWarehouseNodes(allCandidates, maxRouteSegment);
            Mark("nodes");
            ValidateWarehouseNodes(discoveredNodes, maxRouteSegment);
            Mark("validate");
            // Only valid nodes are kept. If two valid nodes share an id, the one enumerated later
            // overwrites the earlier one.
            _knownNodes.Clear();
            foreach (WarehouseNode node in discoveredNodes.Where(n => n.Valid))
            {
                _knownNodes[node.Id] = node;
            }
            UpdateInputHelpSigns(discoveredNodes);
            UpdateUnpairedInputSigns(discoveredNodes);
            // This is the elapsed time since the cycle started. The later phase timings subtract
            // it, and each other, to get their own share.
            _cycleTopologyMs = cycleStopwatch.ElapsedMilliseconds;
            Mark("helpSigns");
            // Searches all discovered nodes, including invalid ones, so an invalid local node is
            // reported as locked with its error rather than as missing. A valid node of the id
            // comes first, so a rejected duplicate marker does not lock the accepted one.
            WarehouseNode localNode = discoveredNodes.Where(node =>
                node.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).OrderBy(node => !node.Valid).FirstOrDefault();
            if (localNode == null || !localNode.Valid)
            {
                ReportSkippedCycle(
                    id,
                    localNode == null
                        ? "no IN marker with a reachable input chest (network: " + string.Join(", ", discoveredNodes.Select(n => n.Id)) + ")"
                        : "warehouse locked (" + localNode.Error + ")",
                    localNode == null ? "board.no_input" : "board.locked",
                    ownerLanguage);
                return;
            }
            // The local storage set is used later to filter allCandidates, so storage keeps the
            // order of allCandidates and not the order of this set.
            _localStorage = new HashSet<ServersideQoLZDO>(StoresForNode(localNode, allCandidates, maxRouteSegment, Instance<ContainerRegistryProcessor>()));
            // Uses plain distances rather than squared ones. For example, radius 20, LabelDistance
            // 3 and MarkerDistance 5 give 20 + 5 + 2 = 27.
            float signRadius = localNode.Radius + Math.Max(WarehouseConfig.Instance.LabelDistance.Value, WarehouseConfig.Instance.MarkerDistance.Value) + 2.0f;
            _storageSigns = _signs.Where(sign => Vector3.Distance(sign.ZDO.GetPosition(), localNode.Position) <= signRadius).ToList();
            Mark("localSets");
            HashSet<ServersideQoLZDO> endpoints = new HashSet<ServersideQoLZDO>();
            ServersideQoLZDO input = localNode.Input;
            ServersideQoLZDO output = null;
            List<Request> requests = new List<Request>();
            List<ServersideQoLZDO> reportSigns = new List<ServersideQoLZDO>();
            List<ServersideQoLZDO> boardSigns = new List<ServersideQoLZDO>();
            List<ServersideQoLZDO> statsSigns = new List<ServersideQoLZDO>();
            List<FillOrder> fillOrders = new List<FillOrder>();
            // Holds the square of LabelDistance; a LabelDistance of 3 gives 9.
            float signDistance = WarehouseConfig.Instance.LabelDistance.Value * WarehouseConfig.Instance.LabelDistance.Value;
            // The explicit warehouse keys on a sign count only when its text does not match
            // Marker. Among the explicit keys the priority is REQ, INFO, BOARD, STATS. A REQ set
            // by key uses the whole sign text as its payload, while a marker REQ uses only the
            // payload group. Signs for any other role are used only if they have a container
            // within reach as an anchor.
            foreach (ServersideQoLZDO sign in _signs)
            {
                Match match = Marker.Match(PlainText(sign.Vars.GetText(String.Empty))); string explicitRequest = sign.ZDO.GetString(RequestWarehouseKey, string.Empty); string explicitInfo = sign.ZDO.GetString(InfoWarehouseKey, string.Empty); string explicitBoard = sign.ZDO.GetString(BoardWarehouseKey, string.Empty); string explicitStats = sign.ZDO.GetString(StatsWarehouseKey, string.Empty);
                bool explicitRequestSign = !match.Success && explicitRequest.Equals(id, StringComparison.OrdinalIgnoreCase);
                bool explicitInfoSign = !match.Success && explicitInfo.Equals(id, StringComparison.OrdinalIgnoreCase);
                bool explicitBoardSign = !match.Success && explicitBoard.Equals(id, StringComparison.OrdinalIgnoreCase);
                bool explicitStatsSign = !match.Success && explicitStats.Equals(id, StringComparison.OrdinalIgnoreCase);
                if (!explicitRequestSign && !explicitInfoSign && !explicitBoardSign && !explicitStatsSign && !(match.Success && match.Groups["id"].Value.Equals(id, StringComparison.OrdinalIgnoreCase))) continue; string role = explicitRequestSign ? "REQ" : explicitInfoSign ? "INFO" : explicitBoardSign ? "BOARD" : explicitStatsSign ? "STATS" : match.Groups["role"].Value.ToUpperInvariant(); string payload = role == "REQ" ? (explicitRequestSign ? PlainText(sign.Vars.GetText(String.Empty)).Trim() : match.Groups["payload"].Value.Trim()) : PlainText(sign.Vars.GetText(String.Empty)).Trim();
                if (role == "REQ") { requests.Add(new Request(sign, payload)); continue; }
                if (role == "INFO") { reportSigns.Add(sign); continue; }
                if (role == "BOARD") { boardSigns.Add(sign); continue; }
                if (role == "STATS") { statsSigns.Add(sign); continue; }
                ServersideQoLZDO anchor = NearestContainer(sign, allCandidates, maxRouteSegment); if (anchor == null)
                {
                    continue;
                }

                endpoints.Add(anchor);
                if (role == "IN" && anchor == localNode.Input) input = anchor;
                // When several OUT signs exist, the last one enumerated wins. If there is none,
                // output stays null for ProcessRequest.
                if (role == "OUT") output = anchor;
                if (role == "FILL") fillOrders.Add(new FillOrder(sign, anchor, match.Groups["payload"].Value));
            }
            // Replaced every cycle that gets this far, so panels that were removed drop out of the
            // array.
            _panelPositions[id] = boardSigns.Concat(statsSigns).Select(sign => sign.ZDO.GetPosition()).ToArray();
            Mark("signLoop");
            if (input == null)
            {
                ReportSkippedCycle(id, "input chest not resolved", "board.no_input", ownerLanguage);
                return;
            }
            ContainerRegistryProcessor registry = Instance<ContainerRegistryProcessor>();
            ContainerState inputState = registry.GetState(input);
            if (inputState == null)
            {
                ReportSkippedCycle(id, "input chest has no container state", "board.input_unavailable", ownerLanguage);
                return;
            }
            ContainerState.IInventory inputInventory = InventoryFor(registry, input);
            if (inputInventory == null)
            {
                ReportSkippedCycle(id, "input chest inventory unavailable", "board.input_unavailable", ownerLanguage);
                return;
            }
            ReportSkippedCycle(id, null, null, ownerLanguage);
            // The squared node radius, used by ScanScope for its range test; a radius of 20 gives
            // 400.
            float radius2 = localNode.Radius * localNode.Radius;
            Mark("source");
            HashSet<ServersideQoLZDO> ignored = DiscoverIgnored(allCandidates, maxRouteSegment);
            Mark("ignored");
            RefreshAutomaticLabels(allCandidates, signDistance, registry, ownerLanguage, id);
            Mark("refreshLabels");
            Dictionary<ServersideQoLZDO, string> labels = DiscoverLabels(allCandidates, signDistance, null, true, id);
            Mark("discoverLabels");
            Dictionary<ServersideQoLZDO, ServersideQoLZDO> automaticDefinitions = DiscoverBlankSigns(allCandidates, signDistance, null, id);
            Mark("blankSigns");
            // A chest counts as opted in if it has a label or a blank definition sign.
            HashSet<ServersideQoLZDO> optedIn = new HashSet<ServersideQoLZDO>(labels.Keys);
            optedIn.UnionWith(automaticDefinitions.Keys);
            // When this defers, the cycle ends before any transfer and before labels and displays
            // are written.
            if (DeferForInventoryWarmUp(id, allCandidates.Where(container => _localStorage.Contains(container))))
            {
                return;
            }
            List<ServersideQoLZDO> quarantined = new List<ServersideQoLZDO>();
            // Opted-in chests in the radius that could be managed but hold non-warehouse items are
            // left out of storage (StoresForNode); HoldsOnlyWarehouseItems collects them for the
            // report.
            ScanScope quarantineScope = new ScanScope { owner = this, registry = registry, optedIn = optedIn, input = input, radius2 = radius2, endpoints = endpoints, ignored = ignored, quarantined = quarantined };
            foreach (ServersideQoLZDO chest in allCandidates.Where(quarantineScope.OptedInInRange).Where(quarantineScope.CanManageContainer)) quarantineScope.HoldsOnlyWarehouseItems(chest);
            // Sorted nearest first by squared distance to the node. Stores is the subset whose
            // container state is present, in the same order.
            List<ServersideQoLZDO> storageCandidates = allCandidates.Where(container => _localStorage.Contains(container))
                    .OrderBy(container => Vector3.SqrMagnitude(container.ZDO.GetPosition() - localNode.Position)).ToList();
            List<ServersideQoLZDO> stores = storageCandidates.Where(candidate =>
                        registry.GetState(candidate) != null
                    ).ToList();
            ReportQuarantinedStorage(id, quarantined, registry);
            Mark("storesFilter");
            _cycleStores = stores.Count;
            // Clamped to at least 1, so a MaxMoves of 0 or less still allows one move. The budget
            // counts moves, not items.
            int transferBudget = Math.Max(1, WarehouseConfig.Instance.MaxMoves.Value);
            int janitorMoves = CorrectMisfiledItems(id, stores, labels, registry, ref transferBudget);
            if (janitorMoves > 0) Logger.LogInfo($"Warehouse '{id}' janitor refiled {janitorMoves} valid misplaced item(s) in total.");
            Mark("janitor");

            // Only the first stats sign keeps history. A snapshot is taken here before the
            // transfers and again after them, and then the history is stored back.
            ServersideQoLZDO statsSign = statsSigns.FirstOrDefault(); StatsCacheEntry historyEntry = statsSign == null ? null : TakeStatsHistory(statsSign); WarehouseStatsHistory history = historyEntry == null ? null : historyEntry.History; if (history != null) SnapshotStatistics(history, storageCandidates, registry);
            Mark("statsLoad");
            // Keyed by the internal item name with ordinal comparison, unlike the localized,
            // case-insensitive names used for notices. A chest without a container state adds
            // nothing.
            Dictionary<string, int> currentStockCounts = storageCandidates.SelectMany(container =>
                    registry.GetState(container)?.Inventory.Items.Where(IsWarehouseItem) ?? Enumerable.Empty<ItemDrop.ItemData>())
                .GroupBy(item => item.m_shared.m_name).ToDictionary(group => group.Key, group => group.Sum(item => item.m_stack), StringComparer.Ordinal);
            // The snapshot, its time and the cache are replaced only when the stock differs. The
            // stored time is therefore that of the last change, not of the last cycle.
            if (!_warehouseStockSnapshots.TryGetValue(id, out Dictionary<string, int> previousStock) ||
                !StockEqual(previousStock, currentStockCounts))
            {
                _warehouseStockSnapshots[id] = currentStockCounts;
                _warehouseStockTimes[id] = WarehouseClock.UtcNow;
                SaveStockCache();
            }
            Mark("stockSnapshot");
            _cycleClassifyMs = cycleStopwatch.ElapsedMilliseconds - _cycleTopologyMs;
            WhitenWarehouseLabels(storageCandidates.Concat(endpoints).Concat(ignored).Distinct().ToList(), allCandidates, signDistance);
            Mark("whiten");
            LabelHomogeneousStores(id, stores, labels, automaticDefinitions, registry, ownerLanguage);
            AdoptContainerSigns(stores, allCandidates, signDistance);
            Mark("autoLabel");
            WriteWarehouseInfo(id, ownerLanguage, reportSigns, storageCandidates, labels, registry);
            WriteShoppingLists(ownerLanguage, requests.Select(request => request.Sign), storageCandidates, registry);
            Mark("infoShopping");
            WriteWarehouseBoard(id, ownerLanguage, boardSigns, storageCandidates, registry, peers, discoveredNodes, allCandidates, maxRouteSegment); Mark("board");
            _cycleDisplayMs = cycleStopwatch.ElapsedMilliseconds - _cycleTopologyMs - _cycleClassifyMs;
            int delivered = 0;
            HashSet<ServersideQoLZDO> touchedStores = new HashSet<ServersideQoLZDO>();
            // Keyed by localized name using the current culture and ignoring case. Two items with
            // the same localized name are added into one entry.
            Dictionary<string, int> deliveredByItem = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            // Delivery needs at least one warehouse item in the input chest. A chest holding only
            // other items never starts a delivery.
            bool canDeliver = inputInventory.Items.Any(IsWarehouseItem);
            ServersideQoLZDO.ZDOVars inputVars = input.Vars;
            bool inputInUse = inputVars.GetInUse(false);
            // A lock that is not released keeps inputInUse true, which blocks delivery this cycle.
            // When the chest is not in use, its watch time is dropped so a later lock starts a new
            // watch.
            if (inputInUse && TryReleaseStaleInputLock(id, input, inputState, peers))
            {
                inputInUse = false;
            }
            else if (!inputInUse)
            {
                _inputInUseSince.Remove(input.ZDO.m_uid);
            }
            bool inputOwnedBefore = inputState.ZDO.IsOwnerOrUnassigned();
            // Because of short-circuit evaluation, ownership of the input is requested only when
            // there is something to deliver and the chest is free.
            bool ownsSourceForDelivery = canDeliver && !inputInUse && Own(inputState);
            int matchingTargets = 0;
            int missingStateTargets = 0;
            int blockedTargets = 0;
            int noMoveTargets = 0;
            ScanScope scanScope = new ScanScope { id = id, owner = this, registry = registry, labels = labels };
            // Misc chests, chests that are not single-type, and chests whose inventory cannot be
            // read are added after the matching chests as a fallback for every item.
            List<ServersideQoLZDO> typedTargets = stores.Where(candidate =>
            {
                ContainerState.IInventory targetInventory = InventoryFor(registry, candidate);
                return scanScope.IsMiscChest(candidate) || targetInventory == null || !IsSingleItemType(targetInventory, targetInventory.Items.FirstOrDefault());
            }).ToList();
            Dictionary<string, int> notificationShortages = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            bool fullNeedsProcessed = false;
            if (canDeliver && !inputInUse && ownsSourceForDelivery)
            {
                fullNeedsProcessed = true;
                // The items are copied into a list first, because Move changes the input inventory
                // while this loop runs.
                List<ItemDrop.ItemData> warehouseInputItems = inputInventory.Items.ToList();
                foreach (ItemDrop.ItemData item in warehouseInputItems)
                {
                    if (transferBudget <= 0) break;
                    if (item == null || item.m_stack <= 0) continue;
                    if (!IsWarehouseItem(item)) continue;
                    Vector3 inputPosition = input.ZDO.GetPosition();
                    int remainingFromInput = item.m_stack;
                    // A labelled chest takes what its label names, an unlabelled one what it
                    // already holds alone. Chests holding the item rank first, then numbered
                    // labels by fill priority, then the least space for this item, and the
                    // farthest first among ties, so partly filled chests fill up before emptier ones.
                    LabelScope labelScope = new LabelScope { itemScope = new ItemScope { scope = scanScope, item = item } };
                    // The typed fallback chests are appended after the ranked chests without being
                    // filtered for this item. The per-candidate checks below still apply to them.
                    List<ServersideQoLZDO> orderedTargets = stores
                        .Where(candidate =>
                        {
                            ContainerState.IInventory targetInventory = InventoryFor(registry, candidate);
                            return targetInventory != null && labelScope.Accepts(candidate) && CanMergeItem(targetInventory, item);
                        }).OrderByDescending(labelScope.MatchRank).ThenBy(labelScope.itemScope.FillPriorityOf)
                        .ThenBy(target => FreeCapacity(InventoryFor(registry, target), item))
                        .ThenByDescending(target => Vector3.SqrMagnitude(target.ZDO.GetPosition() - inputPosition)).Concat(typedTargets).ToList();
                    foreach (ServersideQoLZDO candidate in orderedTargets)
                    {
                        if (transferBudget <= 0) break;
                        if (remainingFromInput <= 0) break;
                        // A chest that is in use is skipped before the counters change, so it does
                        // not show up in the diagnostic counts.
                        if (candidate.Vars.GetInUse(false)) continue;
                        matchingTargets++;
                        ContainerState state = registry.GetState(candidate);
                        if (state == null) { missingStateTargets++; continue; }
                        if (!Own(state)) { blockedTargets++; continue; }
                        ContainerState.IInventory targetInventory = InventoryFor(registry, candidate);
                        // Checked before Move, while the target's inventory still shows what it
                        // held before this item arrives.
                        bool newAutomaticLabel = !labels.ContainsKey(candidate) && IsSingleItemType(targetInventory, item);
                        int moved = Move(inputInventory, targetInventory, item, remainingFromInput);
                        if (moved <= 0) noMoveTargets++;
                        if (moved <= 0) continue;
                        string deliveredName = LocalizedItemName(item, ownerLanguage); deliveredByItem[deliveredName] = deliveredByItem.TryGetValue(deliveredName, out int deliveredCount) ? deliveredCount + moved : moved; delivered += moved;
                        history?.AddInput(item.m_shared.m_name, moved);
                        remainingFromInput -= moved;
                        // One successful move costs one unit of budget whatever its size, so
                        // moving 50 items costs the same as moving 1.
                        transferBudget--;
                        touchedStores.Add(candidate);
                        if (newAutomaticLabel && WarehouseConfig.Instance.AutoCreateLabels.Value)
                        {
                            string label = CreateAutomaticLabel(id, candidate, item, automaticDefinitions, ownerLanguage);
                            if (!string.IsNullOrEmpty(label)) labels[candidate] = label;
                        }
                    }
                    // A shortage is recorded only while budget remains, so items left over because
                    // the budget ran out are not reported as lacking space. For example, 100 wood
                    // with 60 stored and budget left records a shortage of 40.
                    if (remainingFromInput > 0 && transferBudget > 0)
                    {
                        string missingName = LocalizedItemName(item, ownerLanguage); notificationShortages[missingName] = notificationShortages.TryGetValue(missingName, out int shortage) ? shortage + remainingFromInput : remainingFromInput;
                    }
                }
            }

            // The notification includes items that did not fit this cycle.
            if (fullNeedsProcessed || !canDeliver)
            {
                UpdateNoSpace(id, notificationShortages);
            }
            // Logs why nothing moved, but only when the input holds items and
            // ShouldLogTransferDiagnostic allows it for this id. The counters show where the
            // candidate chests dropped out.
            if (inputInventory.Items.Any(item => item != null && item.m_stack > 0) && delivered == 0 && ShouldLogTransferDiagnostic(id))
            {
                string rejectedItems = string.Join(", ", inputInventory.Items.Where(item => item != null && item.m_stack > 0).Select(item => $"{item.m_shared.m_name} x{item.m_stack}"));
                int warehouseItemStacks = inputInventory.Items.Count(item => item != null && item.m_stack > 0 && IsWarehouseItem(item));
                Logger.LogWarning(
                    $"Warehouse '{id}': transfer diagnostic; input=[{rejectedItems}], " +
                    $"warehouseItems={canDeliver}, rejectedItemStacks={warehouseItemStacks}, " +
                    $"INInUse={inputInUse}, sourceOwnerBefore={inputOwnedBefore}, " +
                    $"sourceOwnershipGranted={ownsSourceForDelivery}, stores={stores.Count}, " +
                    $"matchingTargets={matchingTargets}, missingTargetStates={missingStateTargets}, " +
                    $"targetOwnershipBlocked={blockedTargets}, moveReturnedZero={noMoveTargets}.");
            }
            if (delivered > 0)
            {
                // The notice stays for at least 2 seconds, even if DeliveryNoticeSeconds is set
                // lower.
                _deliveryNotices[id] = new DeliveryNotice(deliveredByItem,
                    WarehouseClock.UtcNow.AddSeconds(Math.Max(2, WarehouseConfig.Instance.DeliveryNoticeSeconds.Value)));
                Logger.LogInfo($"Warehouse '{id}': stored {delivered} item(s) into " +
                               $"{touchedStores.Count} chest(s); {stores.Count} candidate chest(s) scanned.");
            }

            // Requests run after delivery and take their moves from what delivery left of the
            // budget.
            foreach (Request request in requests)
            {
                ProcessRequest(id, ownerLanguage, request, output, storageCandidates, registry, history, ref transferBudget, maxRouteSegment);
            }
            RefillChests(id, ownerLanguage, fillOrders, input, localNode.Radius, stores, registry, history,
                ref transferBudget);
            // Compaction runs only once the input chest is completely empty, counting
            // non-warehouse items too.
            if (!inputInventory.Items.Any(item => item != null && item.m_stack > 0))
            {
                CompactStorage(id, stores, labels, registry, allCandidates, signDistance, ref transferBudget);
            }
            if (history != null) { SnapshotStatistics(history, storageCandidates, registry); StoreStatsHistory(statsSign, historyEntry); WriteStatisticsBoard(id, ownerLanguage, statsSigns, history, storageCandidates, registry, peers, discoveredNodes, allCandidates, maxRouteSegment); }
            _cycleTransferMs = cycleStopwatch.ElapsedMilliseconds - _cycleTopologyMs -
                _cycleClassifyMs - _cycleDisplayMs;
        }

        /// <summary>
        /// Reports whether the IN chest's in-use flag was cleared. The first time a lock is seen,
        /// the method only records the time. A lock is released once it has been held for at least
        /// StaleInputLockSeconds, provided the owner is not connected or is farther than the
        /// allowed distance. If the owner is nearby, the lock is released only after the hard
        /// limit. For example, with a minimum of 60 s and a maximum of 300 s, an owner 3 m away
        /// within a 10 m limit keeps the lock until 300 s. An owner 20 m away loses it at 60 s.
        /// </summary>
        private bool TryReleaseStaleInputLock(
            string id,
            ServersideQoLZDO input,
            ContainerState state,
            IReadOnlyList<Peer> peers)
        {
            float minimumSeconds = WarehouseConfig.Instance.StaleInputLockSeconds.Value;
            // A minimum of zero or less turns stale-lock release off entirely.
            if (minimumSeconds <= 0.0f)
            {
                return false;
            }

            ZDOID inputId = input.ZDO.m_uid;
            DateTime now = WarehouseClock.UtcNow;
            // The watch time is kept per input ZDO id. The caller removes it when the flag is seen
            // cleared.
            if (!_inputInUseSince.TryGetValue(inputId, out DateTime since))
            {
                _inputInUseSince[inputId] = now;
                Logger.LogInfo($"Warehouse '{id}': IN chest is marked in use; watching for a stale lock.");
                return false;
            }

            double heldSeconds = (now - since).TotalSeconds;
            Vector3 inputPosition = input.ZDO.GetPosition();
            // Negative distances are clamped to 0. At 0 an owner counts as nearby only when
            // standing exactly on the chest's position.
            float playerDistance = Mathf.Max(0.0f,
                WarehouseConfig.Instance.StaleInputLockPlayerDistance.Value);
            long ownerId = input.ZDO.GetOwner();
            // A null peer list, or an owner id that no connected peer has, leaves ownerPeer null.
            // That is reported as the owner not being connected.
            Peer ownerPeer = peers?.FirstOrDefault(peer => peer?.ZNetPeer != null && peer.ZNetPeer.m_uid == ownerId);
            bool ownerNearby = ownerPeer != null &&
                Vector3.SqrMagnitude(ownerPeer.RefPos - inputPosition) <= playerDistance * playerDistance;
            // The hard limit is never lower than the minimum, so a smaller configured maximum has
            // no effect.
            float hardLimit = Mathf.Max(minimumSeconds,
                WarehouseConfig.Instance.StaleInputLockMaxSeconds.Value);
            if (heldSeconds < minimumSeconds || (ownerNearby && heldSeconds < hardLimit))
            {
                return false;
            }

            // The flag is written only after ownership is granted. If it is not granted, the watch
            // time is kept and the next cycle tries again.
            if (!Own(state))
            {
                Logger.LogWarning($"Warehouse '{id}': stale IN chest lock ({heldSeconds:0} s) could not be released: ownership was not granted.");
                return false;
            }

            // The watch entry is removed together with the flag, so a new lock starts a fresh
            // watch.
            input.Vars.SetInUse(false);
            _inputInUseSince.Remove(inputId);
            string reason = ownerPeer == null
                ? "its owner is not connected"
                : ownerNearby
                    ? $"hard limit {hardLimit:0} s reached"
                    : $"its owner is more than {playerDistance:0.#} m away";
            Logger.LogWarning($"Warehouse '{id}': released stale IN chest lock after {heldSeconds:0} s; {reason}.");
            return true;
        }
    }
}
