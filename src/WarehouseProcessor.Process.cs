/*
 * Runs the per-sign processing step for warehouse signs, sorting each sign by the marker in its
 * text and keeping the shared sign set, request timers, board-orphan timers and per-warehouse
 * schedules up to date. Process handles the clean and delete markers first, then registers the
 * sign, stores role keys on its ZDO for request, info, board, stats and input markers, and hands
 * the warehouse ID to ProcessWarehouse. ProcessWarehouse guards against re-entry, decides through
 * WarehouseSchedule whether a cycle may run, and always clears its per-cycle caches in a finally
 * block. The remaining helpers find board anchors, sign languages and nearby players for those
 * decisions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;
using static BririVel.WarehouseLocalization;

namespace BririVel;

public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
{
    protected override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, ProcessorPrefabInfo<Sign> prefabInfo)
    {
        // The piece is marked removable on every pass, before any marker check, so even signs that
        // are about to be deleted get this flag.
        zdo.Fields<Piece>().Set(() => x => x.m_canBeRemoved, true);
        string text = PlainText(zdo.Vars.GetText(""));
        if (CleanMarker.IsMatch(text))
        {
            // Collects the other warehouse-placed signs in the same stack, meaning those closer
            // than the 0.0025 Distance2 threshold; the marker sign is left out here and removed by
            // the Delete result, which is why the log adds one to the count.
            var group = _signs.Where(other => !ReferenceEquals(other, zdo) && PlacedByWarehouse(other) && Distance2(other, zdo) < 0.0025f).ToList();
            foreach (var other in group) other.Destroy();
            _signs.Remove(zdo);
            Logger.LogInfo($"Cleaned warehouse sign stack: removed {group.Count + 1} sign(s).");
            return ProcessResult.Delete;
        }
        // A delete on any sign in a board or stats group removes the whole group; a sign that
        // belongs to no group removes only itself.
        if (DeleteMarker.IsMatch(text))
        {
            string boardGroup = zdo.ZDO.GetString(BoardGroupKey, "");
            if (!string.IsNullOrWhiteSpace(boardGroup))
            {
                // ToList takes a snapshot first, because the loop removes entries from _signs
                // while it walks them.
                foreach (var sign in _signs.Where(x => x.ZDO.GetString(BoardGroupKey, "") == boardGroup).ToList()) { _signs.Remove(sign); sign.Destroy(); }
                Logger.LogInfo($"Deleted warehouse board group '{boardGroup}'.");
                return ProcessResult.Delete;
            }
            string statsGroup = zdo.ZDO.GetString(StatsGroupKey, "");
            if (!string.IsNullOrWhiteSpace(statsGroup))
            {
                foreach (var sign in _signs.Where(x => x.ZDO.GetString(StatsGroupKey, "") == statsGroup).ToList()) { _signs.Remove(sign); sign.Destroy(); }
                Logger.LogInfo($"Deleted warehouse statistics group '{statsGroup}'.");
                return ProcessResult.Delete;
            }
            _signs.Remove(zdo);
            Logger.LogInfo("Deleted warehouse sign marked [WH:DELETE].");
            return ProcessResult.Delete;
        }

        // Add returns false for a sign that is already tracked, so the Destroyed handler is
        // attached only once per sign and handlers do not pile up on reprocessing.
        bool newSign = _signs.Add(zdo);
        if (newSign)
            zdo.Destroyed += destroyed => _signs.Remove(destroyed);

        var match = Marker.Match(text);
        // Only the first sighting of a marked sign marks its warehouse dirty, which lets the
        // schedule run a cycle right away instead of waiting for the next interval.
        if (newSign && match.Success) _warehousesDirty.Add(match.Groups["id"].Value);
        // Unmarked text can be live feedback that has overwritten the marker, so the links saved
        // on the ZDO are restored instead of being lost.
        if (!match.Success) RestoreChestSignLinks(zdo, text);
        // The role IDs start from values stored on the ZDO, so a sign whose text no longer shows
        // its marker keeps its role; the branches below overwrite them only when a marker is
        // present.
        string requestWarehouseId = zdo.ZDO.GetString(RequestWarehouseKey, "");
        string infoWarehouseId = zdo.ZDO.GetString(InfoWarehouseKey, "");
        string boardWarehouseId = zdo.ZDO.GetString(BoardWarehouseKey, "");
        string statsWarehouseId = zdo.ZDO.GetString(StatsWarehouseKey, "");
        if (match.Success && match.Groups["role"].Value.Equals("REQ", StringComparison.OrdinalIgnoreCase))
        {
            requestWarehouseId = match.Groups["id"].Value;
            zdo.ZDO.Set(RequestWarehouseKey, requestWarehouseId);
            SaveChestSignLinks(zdo);
        }
        if (match.Success && match.Groups["role"].Value.Equals("INFO", StringComparison.OrdinalIgnoreCase))
        {
            infoWarehouseId = match.Groups["id"].Value;
            zdo.ZDO.Set(InfoWarehouseKey, infoWarehouseId);
            SaveChestSignLinks(zdo);
        }
        if (match.Success && match.Groups["role"].Value.Equals("BOARD", StringComparison.OrdinalIgnoreCase))
        {
            boardWarehouseId = match.Groups["id"].Value;
            zdo.ZDO.Set(BoardWarehouseKey, boardWarehouseId);
            // The group GUID is created only once, so reprocessing an anchor keeps the same group,
            // and the page signs tagged with it stay linked to it.
            if (string.IsNullOrWhiteSpace(zdo.ZDO.GetString(BoardGroupKey, ""))) zdo.ZDO.Set(BoardGroupKey, Guid.NewGuid().ToString("N"));
            zdo.ZDO.Set(BoardCellKey, BoardAnchorCell, false);
            EnsureBoard(zdo, boardWarehouseId);
        }
        if (match.Success && match.Groups["role"].Value.Equals("STATS", StringComparison.OrdinalIgnoreCase))
        {
            statsWarehouseId = match.Groups["id"].Value;
            zdo.ZDO.Set(StatsWarehouseKey, statsWarehouseId);
            if (string.IsNullOrWhiteSpace(zdo.ZDO.GetString(StatsGroupKey, ""))) zdo.ZDO.Set(StatsGroupKey, Guid.NewGuid().ToString("N"));
            zdo.ZDO.Set(StatsCellKey, StatsAnchorCell, false);
            EnsureStatsBoard(zdo, statsWarehouseId);
        }
        if (match.Success && match.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase))
        {
            string inputWarehouseId = match.Groups["id"].Value.Trim();
            float inputRadius = ParseInputRadius(match.Groups["payload"].Value);
            // A rename happens only when the policy finds a previous ID and no other IN marker
            // already uses the new one; a first-time ID is stored without migration; a blocked
            // rename keeps the old stored ID and may log a conflict.
            WarehouseRenamePolicy.TryResolvePreviousId(zdo.ZDO.GetString(InputWarehouseKey, ""), inputWarehouseId, out string previousInputWarehouseId);
            bool duplicate = HasOtherInputWithId(zdo, inputWarehouseId);
            if (WarehouseRenamePolicy.CanApplyRename(previousInputWarehouseId, inputWarehouseId, duplicate))
            {
                MigrateWarehouseSigns(zdo, previousInputWarehouseId, inputWarehouseId, inputRadius);
                zdo.ZDO.Set(InputWarehouseKey, inputWarehouseId);
            }
            else if (string.IsNullOrWhiteSpace(previousInputWarehouseId) && !duplicate)
            {
                zdo.ZDO.Set(InputWarehouseKey, inputWarehouseId);
            }
            else if (WarehouseRenamePolicy.ShouldLogRenameConflict(previousInputWarehouseId, duplicate))
            {
                Logger.LogWarning($"Warehouse rename to '{inputWarehouseId}' was not applied: another IN marker already uses that name.");
            }
            zdo.ZDO.Set(InputRadiusKey, ParseInputRadius(match.Groups["payload"].Value));
            EnsureHelpSign(zdo, inputWarehouseId, ResolveLanguage(match.Groups["payload"].Value));
        }
        // Request signs check their cases in order: empty text shows the prompt, keyword text
        // saves targets, prompt text refreshes, the last rendered text or a status waits out its
        // display timer, and any other text counts as a new request.
        if (!string.IsNullOrWhiteSpace(requestWarehouseId))
        {
            // Normal request text is rendered after its marker.  While live
            // feedback is active, the visible white text replaces the service
            // marker, so retain the remembered warehouse ID without treating the
            // residual white status text as a new request.
            string requestText = match.Success ? match.Groups["payload"].Value.Trim() : text.Trim();
            string renderedRequestText = zdo.ZDO.GetString(RequestRenderedTextKey, "");
            if (string.IsNullOrWhiteSpace(requestText))
            {
                _requestClearAt.Remove(zdo);
                WriteRequestPrompt(zdo, LanguageForWarehouse(requestWarehouseId));
                return ScheduleReprocessing(Mathf.Max(1, WarehouseConfig.Instance.ScanInterval.Value));
            }
            // If the target list fails to parse, a red error with an example line is written and
            // nothing is saved, so the stored targets from earlier stay in effect.
            if (RequestPolicy.TryStripKeyword(requestText, TargetKeywords(), out string targetText))
            {
                if (TryParseTargets(targetText, out var targets))
                {
                    zdo.ZDO.Set(RequestTargetsKey, SerializeTargets(targets));
                    SaveChestSignLinks(zdo);
                    Logger.LogInfo($"Warehouse '{requestWarehouseId}': saved {targets.Count} target stock value(s).");
                    ProcessWarehouse(requestWarehouseId, peers, force: true);
                }
                else
                {
                    string language = LanguageForWarehouse(requestWarehouseId);
                    WriteRequestText(zdo, "<color=#ff6666>" + Text(language, "request.error_example") + "\n<color=white>" + Text(language, "request.target") + " " + Text(language, "request.example_item") + " 1000");
                }
                return ScheduleReprocessing(Mathf.Max(1, WarehouseConfig.Instance.ScanInterval.Value));
            }
            if (IsRequestPrompt(requestText))
            {
                ProcessWarehouse(requestWarehouseId, peers, false);
                return ScheduleReprocessing(Mathf.Max(1, WarehouseConfig.Instance.ScanInterval.Value));
            }
            // Text equal to what the processor last rendered is its own output, not player input,
            // so it never triggers a forced run unless the status display time has ended.
            if (!string.IsNullOrWhiteSpace(renderedRequestText) && string.Equals(requestText, renderedRequestText, StringComparison.Ordinal))
            {
                // The clear time is set only once per shown status, so later passes do not keep
                // pushing it back.
                if (IsStatus(requestText) && !_requestClearAt.ContainsKey(zdo))
                    _requestClearAt[zdo] = WarehouseClock.UtcNow.AddSeconds(RequestDisplayPolicy.ClampResultSeconds(WarehouseConfig.Instance.RequestResultSeconds.Value));
                if (_requestClearAt.TryGetValue(zdo, out var renderedClearAt) && WarehouseClock.UtcNow >= renderedClearAt)
                {
                    _requestClearAt.Remove(zdo);
                    WriteRequestPrompt(zdo, LanguageForWarehouse(requestWarehouseId));
                    ProcessWarehouse(requestWarehouseId, peers, force: true);
                }
                else
                {
                    ProcessWarehouse(requestWarehouseId, peers, false);
                }
                return ScheduleReprocessing(Mathf.Max(1, WarehouseConfig.Instance.ScanInterval.Value));
            }
            // A status that does not match the rendered text keeps the same timer rule but only
            // goes back to the prompt, with no forced run.
            if (IsStatus(requestText))
            {
                if (!_requestClearAt.TryGetValue(zdo, out var clearAt))
                {
                    clearAt = WarehouseClock.UtcNow.AddSeconds(RequestDisplayPolicy.ClampResultSeconds(WarehouseConfig.Instance.RequestResultSeconds.Value));
                    _requestClearAt[zdo] = clearAt;
                }
                if (WarehouseClock.UtcNow >= clearAt)
                {
                    WriteRequestPrompt(zdo, LanguageForWarehouse(requestWarehouseId));
                    _requestClearAt.Remove(zdo);
                }
                return ScheduleReprocessing(Mathf.Max(1, WarehouseConfig.Instance.ScanInterval.Value));
            }
            // Any other text is treated as a new player request, so the old timer is dropped and
            // the warehouse runs with force.
            _requestClearAt.Remove(zdo);
            ProcessWarehouse(requestWarehouseId, peers, true);
            return ScheduleReprocessing(Mathf.Max(1, WarehouseConfig.Instance.ScanInterval.Value));
        }
        if (!string.IsNullOrWhiteSpace(infoWarehouseId)) { ProcessWarehouse(infoWarehouseId, peers, false); return ScheduleReprocessing(Mathf.Max(1, WarehouseConfig.Instance.ScanInterval.Value)); }
        if (!string.IsNullOrWhiteSpace(boardWarehouseId))
        {
            string group = zdo.ZDO.GetString(BoardGroupKey, "");
            int cell = zdo.ZDO.GetInt(BoardCellKey, -1);
            // Control input is read for every board sign, page signs included, before the orphan
            // check can delete the group.
            CaptureBoardControlInput(zdo, group, cell);
            // A board group is valid only while its [BOARD] anchor exists.
            // Remove any page signs whose anchor has been missing for a while.
            if (!string.IsNullOrWhiteSpace(group))
            {
                if (HasBoardAnchor(group))
                {
                    _orphanBoardSeenAt.Remove(group);
                }
                else if (!_orphanBoardSeenAt.TryGetValue(group, out DateTime missingSince))
                {
                    // A newly loaded page may briefly arrive before its anchor
                    // sign. Wait for the anchor to remain absent instead of
                    // deleting pages on a single transient ZDO view.
                    _orphanBoardSeenAt[group] = WarehouseClock.UtcNow;
                }
                else if ((WarehouseClock.UtcNow - missingSince).TotalSeconds >= 10d)
                {
                    var orphanedPages = _signs.Where(sign => sign.ZDO.GetString(BoardGroupKey, "") == group).ToList();
                    foreach (var orphanedSign in orphanedPages) { _signs.Remove(orphanedSign); orphanedSign.Destroy(); }
                    _orphanBoardSeenAt.Remove(group);
                    Logger.LogInfo($"Removed {orphanedPages.Count} orphaned stock-board sign(s) from group '{group}'.");
                    return ProcessResult.Delete;
                }
            }
            // Only the anchor rebuilds the board and starts processing, so a board with many pages
            // runs one cycle per pass and not one per page.
            if (cell == BoardAnchorCell) EnsureBoard(zdo, boardWarehouseId);
            if (cell == BoardAnchorCell) ProcessWarehouse(boardWarehouseId, peers, false);
            // Board signs are checked more often than others: half the page time, kept between 0.5
            // and 1 second; 6 seconds gives 3, capped to 1, and 0.8 gives 0.4, raised to 0.5.
            return ScheduleReprocessing(Mathf.Min(1f, Mathf.Max(0.5f, WarehouseConfig.Instance.BoardPageSeconds.Value / 2f)));
        }
        if (!string.IsNullOrWhiteSpace(statsWarehouseId))
        {
            int cell = zdo.ZDO.GetInt(StatsCellKey, -1);
            if (cell == StatsAnchorCell) EnsureStatsBoard(zdo, statsWarehouseId);
            // Stats control signs also start processing, so input on them is handled without
            // waiting for the anchor's next pass.
            if (cell == StatsAnchorCell || zdo.ZDO.GetBool(StatsControlKey, false)) ProcessWarehouse(statsWarehouseId, peers, false);
            return ScheduleReprocessing(Mathf.Min(1f, Mathf.Max(0.5f, WarehouseConfig.Instance.BoardPageSeconds.Value / 2f)));
        }
        // Plain warehouse markers and ignore-marked text are rewritten through WriteWhite; other
        // text is left untouched.
        if (match.Success || IgnoreMarker.IsMatch(text)) WriteWhite(zdo, text);
        if (match.Success) ProcessWarehouse(match.Groups["id"].Value, peers);
        return ScheduleReprocessing(Mathf.Max(1, WarehouseConfig.Instance.ScanInterval.Value));
    }

    // Returns true when the anchor sign for a [BOARD] group still exists and
    // carries the same group/page identity.  The cached anchor is verified
    // against the real sign set before it is trusted.
    private bool HasBoardAnchor(string group)
    {
        // The cached anchor counts only if it is still tracked and still carries this group and
        // the anchor cell; otherwise a full scan runs and the cache is refreshed or removed.
        if (_boardAnchors.TryGetValue(group, out var cachedAnchor) &&
            _signs.Contains(cachedAnchor) &&
            cachedAnchor.ZDO.GetString(BoardGroupKey, "") == group &&
            cachedAnchor.ZDO.GetInt(BoardCellKey, -1) == BoardAnchorCell)
        {
            return true;
        }

        var anchor = _signs.FirstOrDefault(sign => sign.ZDO.GetString(BoardGroupKey, "") == group &&
                                                   sign.ZDO.GetInt(BoardCellKey, -1) == BoardAnchorCell);
        if (anchor is not null) _boardAnchors[group] = anchor;
        else _boardAnchors.Remove(group);
        return anchor is not null;
    }

    /// <summary>
    /// Uses the LANG line of the first IN sign whose ID matches without regard to case; with no
    /// match it falls back to the configured language.
    /// </summary>
    private string LanguageForWarehouse(string? id)
    {
        foreach (var sign in _signs)
        {
            var found = Marker.Match(PlainText(sign.Vars.GetText("")));
            if (found.Success && found.Groups["id"].Value.Equals(id, StringComparison.OrdinalIgnoreCase) &&
                found.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase))
                return ResolveLanguage(found.Groups["payload"].Value);
        }
        return ResolveLanguage("");
    }

    internal static string ResolveLanguage(string? payload)
    {
        // The LANG or LANGUAGE assignment must stand alone on a line; for example, a payload line
        // "lang = de" gives "de", while "LANG=de extra" does not match and the config default is
        // used.
        var match = Regex.Match(payload ?? "", @"(?:^|[\r\n])\s*LANG(?:UAGE)?\s*=\s*(?<language>[A-Za-z][A-Za-z0-9_-]*)\s*(?:$|[\r\n])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        return WarehouseLocalization.Resolve(match.Success ? match.Groups["language"].Value : WarehouseConfig.Instance.Language.Value);
    }

    private void ProcessWarehouse(string? id, IReadOnlyList<Peer> peers, bool force = false)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        // Inventories are warmed before the re-entry and schedule checks, so this work is done
        // even when the cycle is then skipped.
        WarmInventories();
        string canonicalId = CanonicalWarehouseId(id.Trim());
        DateTime now = WarehouseClock.UtcNow;
        // A cycle for the same canonical ID that is already running, for example one reached
        // through nested processing, is counted as skipped and not re-entered.
        if (_warehousesRunning.Contains(canonicalId))
        {
            PerformanceWindow(canonicalId).Skipped++;
            return;
        }
        bool awakeBoard = HasAwakeBoard(canonicalId, peers);
        // The board counts as just woken when it is awake now and was not awake, or had no record,
        // on the previous call; this lets a player arriving at a board get an immediate cycle.
        bool boardJustWoke = awakeBoard && (!_lastAwake.TryGetValue(canonicalId, out bool wasAwake) || !wasAwake);
        _lastAwake[canonicalId] = awakeBoard;
        _warehouseNextRun.TryGetValue(canonicalId, out var nextRun);
        _lastCompleted.TryGetValue(canonicalId, out var lastCompleted);
        if (!WarehouseSchedule.CanRun(now, nextRun, lastCompleted, force, boardJustWoke, _warehousesDirty.Contains(canonicalId)))
        { PerformanceWindow(canonicalId).Skipped++; return; }
        _warehousesDirty.Remove(canonicalId);
        double scanSeconds = Math.Max(1d, WarehouseConfig.Instance.ScanInterval.Value);
        // Sleeping panels retain their real cached content. Probe them cheaply
        // while awake panels refresh promptly, so walking to a board after a
        // delay immediately reveals any update without full-cycle overhead.
        double runInterval = awakeBoard ? 1d : Math.Max(30d, scanSeconds * 10d);
        // The next run is set before the cycle so overlapping calls respect it, and set again in
        // finally so the interval is counted from completion.
        _warehouseNextRun[canonicalId] = now.AddSeconds(runInterval);
        _warehousesRunning.Add(canonicalId);
        // Per-cycle caches and counters are reset here and cleared in finally, so nothing from one
        // warehouse's cycle carries over into the next, even after an exception.
        _cycleInventories = [];
        _cycleContainers = _cycleSigns = _cycleStores = _cycleInventoryReads = 0;
        _cycleTopologyMs = _cycleClassifyMs = _cycleDisplayMs = _cycleTransferMs = 0;
        CapturePeerMetrics();
        Stopwatch cycle = Stopwatch.StartNew();
        try { ProcessWarehouseCore(canonicalId, peers); }
        finally { FlushInventorySaves(); cycle.Stop(); _cycleInventories = null; _spatialLookups.Clear(); _nearestMemo.Clear(); _storageSigns = null; _localStorage = null; _warehousesRunning.Remove(canonicalId); _lastCompleted[canonicalId] = WarehouseClock.UtcNow; _warehouseNextRun[canonicalId] = WarehouseClock.UtcNow.AddSeconds(runInterval); RecordPerformance(canonicalId, awakeBoard, cycle.ElapsedMilliseconds);
            // Slow cycles are logged at 150 ms with an awake board or 250 ms otherwise, at most
            // once every 120 seconds per warehouse.
            long softLimitMs = awakeBoard ? 150 : 250;
            if (cycle.ElapsedMilliseconds >= softLimitMs && (!_slowCycleLoggedAt.TryGetValue(canonicalId, out var lastSlowLog) || (WarehouseClock.UtcNow - lastSlowLog).TotalSeconds >= 120d)) { _slowCycleLoggedAt[canonicalId] = WarehouseClock.UtcNow; Logger.LogWarning($"Warehouse '{canonicalId}': slow coordinated cycle {cycle.ElapsedMilliseconds} ms " + $"(board {(awakeBoard ? "awake" : "sleeping")})."); } }
    }

    private bool HasAwakeBoard(string id, IReadOnlyList<Peer> peers)
    {
        if (peers == null || peers.Count == 0) return false;
        // The squared radius is compared with squared distances so no square root is needed; a
        // wake distance of 20 gives 400, and anything below 1 is raised to 1.
        float distance2 = Mathf.Pow(Mathf.Max(1f, WarehouseConfig.Instance.BoardWakeDistance.Value), 2f);
        // Once panel positions are cached for this warehouse, only those positions are checked,
        // and the sign scan below is skipped even when no cached position is near.
        if (_panelPositions.TryGetValue(id, out var positions))
        {
            foreach (var peer in peers) if (peer is not null) foreach (var position in positions) if ((peer.RefPos - position).sqrMagnitude <= distance2) return true;
            return false;
        }
        // The fallback checks every board or stats sign whose warehouse ID matches without regard
        // to case against every non-null peer.
        return _signs.Any(sign =>
        {
            string board = sign.ZDO.GetString(BoardWarehouseKey, "");
            string stats = sign.ZDO.GetString(StatsWarehouseKey, "");
            return (board.Equals(id, StringComparison.OrdinalIgnoreCase) || stats.Equals(id, StringComparison.OrdinalIgnoreCase)) && peers.Any(peer => peer is not null && (peer.RefPos - sign.ZDO.GetPosition()).sqrMagnitude <= distance2);
        });
    }

    /// <summary>
    /// Starts a fresh timing breakdown; Mark does nothing until this has been called.
    /// </summary>
    private void MarkStart() { _cycleDetail.Clear(); _markWatch = Stopwatch.StartNew(); _markLast = 0d; }
    /// <summary>
    /// Appends the milliseconds since the previous mark, such as "scan=12.3 ", formatted with the
    /// invariant culture so the decimal point does not depend on the server locale.
    /// </summary>
    private void Mark(string name) { if (_markWatch is null) return; double now = _markWatch.Elapsed.TotalMilliseconds; _cycleDetail.Append(name).Append('=').Append((now - _markLast).ToString("0.0", CultureInfo.InvariantCulture)).Append(' '); _markLast = now; }
}
