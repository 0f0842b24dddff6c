/*
 * Handles each sign handed to the processor by reading its text as a marker and acting on it.
 * Clean and delete markers remove signs. REQ, INFO, BOARD, STATS and IN role markers store
 * warehouse IDs on the ZDO, so a sign keeps its role after its text is replaced with rendered
 * output. Tracked signs live in _signs, and role handling calls ProcessWarehouse, which throttles
 * runs, calls ProcessWarehouseCore and resets per-cycle caches in a finally block. Each pass
 * either dequeues the sign or reschedules it after a delay taken from the scan interval or the
 * board page time. LanguageForWarehouse and ResolveLanguage choose a localization language from IN
 * marker payloads, and HasAwakeBoard checks whether a player is near a board.
 */
using BepInEx.Configuration;
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Processors.ContainerState;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BririVel;

public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>> {
    /// <summary>
    /// The clean and delete markers are checked before the sign is added to _signs, so those signs
    /// leave tracking and are dequeued. For other signs, the stored role IDs are read and then
    /// overwritten by any marker in the current text. The first non-empty ID, checked in the order
    /// request, info, board, stats, decides which branch runs.
    /// </summary>
    protected override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, ProcessorPrefabInfo<Sign> prefabInfo) {
        // The sign's Piece is marked removable on every pass, before any branch can return.
        zdo.Fields<Piece>().Set(() => x => x.m_canBeRemoved, true);
        var text = PlainText(zdo.Vars.GetText(""));

        // Only warehouse-placed signs stacked on this one (Distance2 below 0.0025) are destroyed.
        // The marked sign itself is only dropped from _signs, and the log counts it too, so three
        // stacked copies log 4.
        if (CleanMarker.IsMatch(text)) {
            var stack = _signs.Where(other => !ReferenceEquals(other, zdo) && PlacedByWarehouse(other) && Distance2(other, zdo) < 0.0025f).ToList();
            foreach (var other in stack)
                other.Destroy();
            _signs.Remove(zdo);
            Logger.LogInfo($"Cleaned warehouse sign stack: removed {stack.Count + 1} sign(s).");
            return ProcessResult.DEQUEUE;
        }

        // A board group takes precedence over a stats group, and the whole group, this sign
        // included, is destroyed. A sign in neither group is only dropped from tracking and is not
        // destroyed.
        if (DeleteMarker.IsMatch(text)) {
            var boardGroup = zdo.ZDO.GetString(BoardGroupKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(boardGroup)) {
                // ToList takes a snapshot first, because _signs is changed inside the loop.
                foreach (var sign in _signs.Where(x => x.ZDO.GetString(BoardGroupKey, string.Empty) == boardGroup).ToList()) {
                    _signs.Remove(sign);
                    sign.Destroy();
                }
                Logger.LogInfo($"Deleted warehouse board group '{boardGroup}'.");
                return ProcessResult.DEQUEUE;
            }
            var statsGroup = zdo.ZDO.GetString(StatsGroupKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(statsGroup)) {
                foreach (var sign in _signs.Where(x => x.ZDO.GetString(StatsGroupKey, string.Empty) == statsGroup).ToList()) {
                    _signs.Remove(sign);
                    sign.Destroy();
                }
                Logger.LogInfo($"Deleted warehouse statistics group '{statsGroup}'.");
                return ProcessResult.DEQUEUE;
            }
            _signs.Remove(zdo);
            Logger.LogInfo("Deleted warehouse sign marked [WH:DELETE].");
            return ProcessResult.DEQUEUE;
        }

        // Add returns false for a sign that is already tracked. So the Destroyed handler is
        // attached once per sign, and only newly tracked marker signs mark their warehouse dirty,
        // which lets it run outside its schedule.
        var addedToOperationalSet = _signs.Add(zdo);
        if (addedToOperationalSet)
            zdo.Destroyed += destroyed => _signs.Remove(destroyed);
        var match = Marker.Match(text);
        if (addedToOperationalSet && match.Success)
            _warehousesDirty.Add(match.Groups["id"].Value);

        // Only text without a marker calls RestoreChestSignLinks. The REQ, INFO and TARGET paths
        // call SaveChestSignLinks instead.
        if (!match.Success)
            RestoreChestSignLinks(zdo, text);

        var request = zdo.ZDO.GetString(RequestWarehouseKey, string.Empty);
        var info = zdo.ZDO.GetString(InfoWarehouseKey, string.Empty);
        var board = zdo.ZDO.GetString(BoardWarehouseKey, string.Empty);
        var stats = zdo.ZDO.GetString(StatsWarehouseKey, string.Empty);
        if (match.Success && match.Groups["role"].Value.Equals("REQ", StringComparison.OrdinalIgnoreCase)) {
            request = match.Groups["id"].Value;
            zdo.ZDO.Set(RequestWarehouseKey, request);
            SaveChestSignLinks(zdo);
        }
        if (match.Success && match.Groups["role"].Value.Equals("INFO", StringComparison.OrdinalIgnoreCase)) {
            info = match.Groups["id"].Value;
            zdo.ZDO.Set(InfoWarehouseKey, info);
            SaveChestSignLinks(zdo);
        }
        // The group ID is created once as a 32-character hex GUID and kept on later passes, and
        // this sign is set as the anchor cell of its board.
        if (match.Success && match.Groups["role"].Value.Equals("BOARD", StringComparison.OrdinalIgnoreCase)) {
            board = match.Groups["id"].Value;
            zdo.ZDO.Set(BoardWarehouseKey, board);
            if (string.IsNullOrWhiteSpace(zdo.ZDO.GetString(BoardGroupKey, string.Empty)))
                zdo.ZDO.Set(BoardGroupKey, Guid.NewGuid().ToString("N"));
            zdo.ZDO.Set(BoardCellKey, BoardAnchorCell);
            EnsureBoard(zdo, board);
        }
        if (match.Success && match.Groups["role"].Value.Equals("STATS", StringComparison.OrdinalIgnoreCase)) {
            stats = match.Groups["id"].Value;
            zdo.ZDO.Set(StatsWarehouseKey, stats);
            if (string.IsNullOrWhiteSpace(zdo.ZDO.GetString(StatsGroupKey, string.Empty)))
                zdo.ZDO.Set(StatsGroupKey, Guid.NewGuid().ToString("N"));
            zdo.ZDO.Set(StatsCellKey, StatsAnchorCell);
            EnsureStatsBoard(zdo, stats);
        }
        // A rename is applied only when the policy allows it. If no ID was stored before and no
        // other IN sign uses the name, the name is stored without migrating signs. Otherwise a
        // conflict may be logged and the old ID stays.
        if (match.Success && match.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase)) {
            var inputId = match.Groups["id"].Value.Trim();
            var inputRadius = ParseInputRadius(match.Groups["payload"].Value);
            WarehouseRenamePolicy.TryResolvePreviousId(
                zdo.ZDO.GetString(InputWarehouseKey, string.Empty), inputId, out var previousInputId);
            var hasDuplicateInputId = HasOtherInputWithId(zdo, inputId);
            if (WarehouseRenamePolicy.CanApplyRename(previousInputId, inputId, hasDuplicateInputId)) {
                MigrateWarehouseSigns(zdo, previousInputId, inputId, inputRadius);
                zdo.ZDO.Set(InputWarehouseKey, inputId);
            } else if (string.IsNullOrWhiteSpace(previousInputId) && !hasDuplicateInputId) {
                zdo.ZDO.Set(InputWarehouseKey, inputId);
            } else if (WarehouseRenamePolicy.ShouldLogRenameConflict(previousInputId, hasDuplicateInputId)) {
                Logger.LogWarning($"Warehouse rename to '{inputId}' was not applied: another IN marker already uses that name.");
            }
            // The radius and help sign are refreshed on every pass, even when a rename was
            // refused.
            zdo.ZDO.Set(InputRadiusKey, ParseInputRadius(match.Groups["payload"].Value));
            EnsureHelpSign(zdo, inputId, ResolveLanguage(match.Groups["payload"].Value));
        }

        if (!string.IsNullOrWhiteSpace(request)) {
            // The editable part is the text after the marker, or the whole text when this pass
            // found no marker but a stored request ID exists.
            var editable = match.Success ? match.Groups["payload"].Value.Trim() : text.Trim();
            var rendered = zdo.ZDO.GetString(RequestRenderedTextKey, string.Empty);

            // Empty input writes the prompt and drops any pending clear deadline.
            if (string.IsNullOrWhiteSpace(editable)) {
                _requestClearAt.Remove(zdo);
                WriteRequestPrompt(zdo, request, LanguageForWarehouse(request));
                return ScheduleReprocessing(Mathf.Max(1f, WarehouseConfig.Instance.ScanInterval.Value));
            }
            if (editable.StartsWith("SOLL ", StringComparison.OrdinalIgnoreCase) || editable.StartsWith("TARGET ", StringComparison.OrdinalIgnoreCase)) {
                // Both prefixes include their space, so "TARGET Wood 1000" strips 7 characters and
                // parses "Wood 1000". A parse failure writes a red error and an example line, and
                // saves nothing.
                var prefixLength = editable.StartsWith("SOLL ", StringComparison.OrdinalIgnoreCase) ? 5 : 7;
                if (TryParseTargets(editable.Substring(prefixLength).Trim(), out var targets)) {
                    zdo.ZDO.Set(RequestTargetsKey, SerializeTargets(targets));
                    SaveChestSignLinks(zdo);
                    Logger.LogInfo($"Warehouse '{request}': saved {targets.Count} target stock value(s).");
                    ProcessWarehouse(request, peers, force: true);
                } else {
                    var targetLanguage = LanguageForWarehouse(request);
                    WriteRequestText(zdo, "<color=#ff6666>" + WarehouseLocalization.Text(targetLanguage, "request.error_example") + "\n<color=white>" + WarehouseLocalization.Text(targetLanguage, "request.target") + " Wood 1000");
                }
                return ScheduleReprocessing(Mathf.Max(1f, WarehouseConfig.Instance.ScanInterval.Value));
            }
            // An untouched prompt needs no forced run, only the normal scheduled one.
            if (IsRequestPrompt(editable)) {
                ProcessWarehouse(request, peers);
                return ScheduleReprocessing(Mathf.Max(1f, WarehouseConfig.Instance.ScanInterval.Value));
            }
            // The text still equals what was last rendered, so the player has not edited it. A
            // status message gets a clear deadline once, and after it passes the prompt returns
            // and the warehouse runs immediately.
            if (!string.IsNullOrWhiteSpace(rendered) && string.Equals(editable, rendered, StringComparison.Ordinal)) {
                if (IsStatus(editable) && !_requestClearAt.ContainsKey(zdo))
                    _requestClearAt[zdo] = WarehouseClock.UtcNow.AddSeconds(RequestDisplayPolicy.ClampResultSeconds(WarehouseConfig.Instance.RequestResultSeconds.Value));
                if (_requestClearAt.TryGetValue(zdo, out var clearAt) && WarehouseClock.UtcNow >= clearAt) {
                    _requestClearAt.Remove(zdo);
                    WriteRequestPrompt(zdo, request, LanguageForWarehouse(request));
                    ProcessWarehouse(request, peers, force: true);
                } else {
                    ProcessWarehouse(request, peers);
                }
                return ScheduleReprocessing(Mathf.Max(1f, WarehouseConfig.Instance.ScanInterval.Value));
            }
            // Status text that differs from the last rendered text also gets a deadline, but
            // clearing it does not force a run.
            if (IsStatus(editable)) {
                if (!_requestClearAt.TryGetValue(zdo, out var clearAt)) {
                    clearAt = WarehouseClock.UtcNow.AddSeconds(RequestDisplayPolicy.ClampResultSeconds(WarehouseConfig.Instance.RequestResultSeconds.Value));
                    _requestClearAt[zdo] = clearAt;
                }
                if (WarehouseClock.UtcNow >= clearAt) {
                    WriteRequestPrompt(zdo, request, LanguageForWarehouse(request));
                    _requestClearAt.Remove(zdo);
                }
                return ScheduleReprocessing(Mathf.Max(1f, WarehouseConfig.Instance.ScanInterval.Value));
            }

            // Any other text counts as a new request. The clear timer is dropped and the warehouse
            // runs immediately.
            _requestClearAt.Remove(zdo);
            ProcessWarehouse(request, peers, force: true);
            return ScheduleReprocessing(Mathf.Max(1f, WarehouseConfig.Instance.ScanInterval.Value));
        }

        if (!string.IsNullOrWhiteSpace(info)) {
            ProcessWarehouse(info, peers);
            return ScheduleReprocessing(Mathf.Max(1f, WarehouseConfig.Instance.ScanInterval.Value));
        }

        if (!string.IsNullOrWhiteSpace(board)) {
            var boardGroup = zdo.ZDO.GetString(BoardGroupKey, string.Empty);
            var boardCell = zdo.ZDO.GetInt(BoardCellKey, -1);
            // Board control input is captured before the orphan check, so it is read even on the
            // pass that destroys the group.
            CaptureBoardControlInput(zdo, boardGroup, boardCell);
            if (!string.IsNullOrWhiteSpace(boardGroup)) {
                // A group whose anchor cell is not tracked gets a first-seen time. If still no
                // anchor is tracked at least 10 seconds later, every tracked sign in the group is
                // destroyed.
                var hasOperationalAnchor = _signs.Any(sign => sign.ZDO.GetString(BoardGroupKey, string.Empty) == boardGroup && sign.ZDO.GetInt(BoardCellKey, -1) == BoardAnchorCell);
                if (hasOperationalAnchor) {
                    _orphanBoardSeenAt.Remove(boardGroup);
                } else if (!_orphanBoardSeenAt.TryGetValue(boardGroup, out var firstSeen)) {
                    _orphanBoardSeenAt[boardGroup] = WarehouseClock.UtcNow;
                } else if ((WarehouseClock.UtcNow - firstSeen).TotalSeconds >= 10) {
                    var orphans = _signs.Where(sign => sign.ZDO.GetString(BoardGroupKey, string.Empty) == boardGroup).ToList();
                    foreach (var orphan in orphans) {
                        _signs.Remove(orphan);
                        orphan.Destroy();
                    }
                    _orphanBoardSeenAt.Remove(boardGroup);
                    Logger.LogInfo($"Removed {orphans.Count} orphaned stock-board sign(s) from group '{boardGroup}'.");
                    return ProcessResult.DEQUEUE;
                }
            }
            // Only the anchor cell rebuilds the board and runs the warehouse. Other cells just
            // keep being rescheduled.
            if (boardCell == BoardAnchorCell)
                EnsureBoard(zdo, board);
            if (boardCell == BoardAnchorCell)
                ProcessWarehouse(board, peers);
            // Half of BoardPageSeconds, clamped to between 0.5 and 1 second. For example, 6 gives
            // 1, and 1.2 gives 0.6.
            return ScheduleReprocessing(Mathf.Min(1f, Mathf.Max(0.5f, WarehouseConfig.Instance.BoardPageSeconds.Value / 2f)));
        }

        if (!string.IsNullOrWhiteSpace(stats)) {
            var statsCell = zdo.ZDO.GetInt(StatsCellKey, -1);
            var statsGroup = zdo.ZDO.GetString(StatsGroupKey, string.Empty);
            // A cell 6 that carries history triggers the 3x3-to-4x4 migration. The other signs in
            // its group are destroyed, this sign becomes the anchor, and the group's ready and
            // pending entries are cleared so EnsureStatsBoard builds it again.
            if (statsCell == 6 && !string.IsNullOrWhiteSpace(zdo.ZDO.GetString(StatsHistoryKey, string.Empty))) {
                foreach (var sign in _signs.Where(x => !ReferenceEquals(x, zdo) && x.ZDO.GetString(StatsGroupKey, string.Empty) == statsGroup).ToList()) {
                    _signs.Remove(sign);
                    sign.Destroy();
                }
                zdo.ZDO.Set(StatsCellKey, StatsAnchorCell);
                _statsReadyGroups.Remove(statsGroup);
                _statsEnsurePendingAt.Remove(statsGroup);
                Logger.LogInfo($"Warehouse '{stats}': migrated 3x3 statistics board to 4x4.");
                statsCell = StatsAnchorCell;
            }
            if (statsCell == StatsAnchorCell)
                EnsureStatsBoard(zdo, stats);
            // A non-anchor cell still runs the warehouse when its StatsControlKey flag is set.
            if (statsCell == StatsAnchorCell || zdo.ZDO.GetBool(StatsControlKey, false))
                ProcessWarehouse(stats, peers);
            return ScheduleReprocessing(Mathf.Min(1f, Mathf.Max(0.5f, WarehouseConfig.Instance.BoardPageSeconds.Value / 2f)));
        }

        // Plain marker signs and ignore-marker signs have their text written back in white, and
        // only marker signs run their warehouse.
        if (match.Success || IgnoreMarker.IsMatch(text))
            WriteWhite(zdo, text);
        if (match.Success)
            ProcessWarehouse(match.Groups["id"].Value, peers);
        return ScheduleReprocessing(Mathf.Max(1f, WarehouseConfig.Instance.ScanInterval.Value));
    }

    /// <summary>
    /// Returns the language from the first tracked IN sign, in _signs enumeration order, whose ID
    /// matches case-insensitively. It falls back to the configured default when no such sign
    /// exists.
    /// </summary>
    private string LanguageForWarehouse(string id) {
        foreach (var sign in _signs) {
            var match = Marker.Match(PlainText(sign.Vars.GetText("")));
            if (match.Success && match.Groups["id"].Value.Equals(id, StringComparison.OrdinalIgnoreCase) && match.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase))
                return ResolveLanguage(match.Groups["payload"].Value);
        }
        return ResolveLanguage(string.Empty);
    }

    /// <summary>
    /// The LANG or LANGUAGE line must stand alone, so "LANG = de" yields "de". A null payload is
    /// treated as empty.
    /// </summary>
    internal static string ResolveLanguage(string payload) {
        // A valid standalone LANG directive overrides the global default.
        var match = Regex.Match(payload ?? string.Empty, @"(?:^|[\r\n])\s*LANG(?:UAGE)?\s*=\s*(?<language>[A-Za-z][A-Za-z0-9_-]*)\s*(?:$|[\r\n])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return WarehouseLocalization.Resolve(match.Success ? match.Groups["language"].Value : WarehouseConfig.Instance.Language.Value);
    }

    /// <summary>
    /// Runs one coordinated cycle for a trimmed warehouse ID. A re-entrant call, or one the
    /// schedule rejects, only increments the skip count.
    /// </summary>
    private void ProcessWarehouse(string id, IReadOnlyList<Peer> peers, bool force = false) {
        if (string.IsNullOrWhiteSpace(id))
            return;
        var warehouse = id.Trim();
        var now = WarehouseClock.UtcNow;
        if (_warehousesRunning.Contains(warehouse)) {
            PerformanceWindow(warehouse).Skipped++;
            return;
        }
        // A board that has just come into a player's range lets the warehouse run even before its
        // next scheduled time.
        var awake = HasAwakeBoard(warehouse, peers);
        var wasAwake = _lastAwake.TryGetValue(warehouse, out var previouslyAwake) && previouslyAwake;
        var becameAwake = awake && !wasAwake;
        _lastAwake[warehouse] = awake;
        _warehouseNextRun.TryGetValue(warehouse, out var nextRun);
        _lastCompleted.TryGetValue(warehouse, out var completedAt);
        if (!WarehouseSchedule.CanRun(now, nextRun, completedAt, force, becameAwake, _warehousesDirty.Contains(warehouse))) {
            PerformanceWindow(warehouse).Skipped++;
            return;
        }
        _warehousesDirty.Remove(warehouse);
        var normalInterval = Math.Max(1.0, WarehouseConfig.Instance.ScanInterval.Value);
        // A visible board drives faster edits/transfers. Once no player is within
        // BoardWakeDistance, keep a much slower safety cycle rather than stopping
        // item movement and inventory persistence permanently.
        var intervalSeconds = awake ? 1.0 : Math.Max(30.0, normalInterval * 10.0);
        // Awake warehouses repeat every second. Sleeping ones wait the larger of 30 seconds and
        // ten scan intervals, so a scan of 5 gives 50 seconds and a scan of 2 gives 30.
        _warehouseNextRun[warehouse] = now.AddSeconds(intervalSeconds);
        _warehousesRunning.Add(warehouse);
        // Per-cycle caches and counters are reset before the core runs. The finally block clears
        // them again, so nothing carries over into another warehouse's cycle.
        _cycleInventories = new Dictionary<ServersideQoLZDO, IInventory>();
        _cycleContainers = _cycleSigns = _cycleStores = _cycleInventoryReads = 0;
        _cycleTopologyMs = _cycleClassifyMs = _cycleDisplayMs = _cycleTransferMs = 0;
        CapturePeerMetrics(peers);
        var stopwatch = Stopwatch.StartNew();
        try {
            ProcessWarehouseCore(warehouse, peers);
        } finally {
            // Pending inventory saves are flushed even when the core throws, and the warehouse is
            // then removed from the running set so it can run again.
            FlushInventorySaves();
            stopwatch.Stop();
            _cycleInventories = null;
            _spatialLookups.Clear();
            _storageSigns = null;
            _localStorage = null;
            _warehousesRunning.Remove(warehouse);
            _lastCompleted[warehouse] = WarehouseClock.UtcNow;
            // The next run is counted from completion, so a long cycle does not shorten the gap
            // before the next one.
            _warehouseNextRun[warehouse] = WarehouseClock.UtcNow.AddSeconds(intervalSeconds);
            RecordPerformance(warehouse, awake, stopwatch.ElapsedMilliseconds);
            // A cycle slower than 150 ms while awake, or 250 ms while asleep, is logged at most
            // once every 120 seconds per warehouse.
            var cycleLogThreshold = awake ? 150L : 250L;
            if (stopwatch.ElapsedMilliseconds >= cycleLogThreshold
                && (!_slowCycleLoggedAt.TryGetValue(warehouse, out var loggedAt) || (WarehouseClock.UtcNow - loggedAt).TotalSeconds >= 120)) {
                _slowCycleLoggedAt[warehouse] = WarehouseClock.UtcNow;
                Logger.LogWarning($"Warehouse '{warehouse}': slow coordinated cycle {stopwatch.ElapsedMilliseconds} ms "
                    + $"(board {(awake ? "awake" : "sleeping")}).");
            }
        }
    }

    /// <summary>
    /// The warehouse is awake when any non-null peer is within BoardWakeDistance (at least 1) of a
    /// tracked board or stats sign with this ID. Squared distances are compared, so 20 becomes 400.
    /// With no peers the result is false.
    /// </summary>
    private bool HasAwakeBoard(string id, IReadOnlyList<Peer> peers) {
        if (peers == null || peers.Count == 0)
            return false;
        var distance2 = Mathf.Pow(Mathf.Max(1f, WarehouseConfig.Instance.BoardWakeDistance.Value), 2f);
        return _signs.Any(sign => {
            var boardId = sign.ZDO.GetString(BoardWarehouseKey, string.Empty);
            var statsId = sign.ZDO.GetString(StatsWarehouseKey, string.Empty);
            return (boardId.Equals(id, StringComparison.OrdinalIgnoreCase) || statsId.Equals(id, StringComparison.OrdinalIgnoreCase))
                && peers.Any(peer => peer != null && (peer.RefPos - sign.ZDO.GetPosition()).sqrMagnitude <= distance2);
        });
    }
}
