/*
 * Runs the item-moving and bookkeeping steps of a warehouse cycle: topping up FILL chests from
 * storage, merging one item type out of a chest into its other single-type holders, and tracking
 * when input items find no room. Each step spends one shared move budget passed by ref,
 * decremented once per successful Move, so one cycle's moves stay bounded across steps. Statistics
 * histories are taken out of `_statsCache` by TakeStatsHistory and must be put back with
 * StoreStatsHistory; world saves flush them to their sign ZDOs and export CSV files. It also
 * handles INACTIVE board output, the input radius parsed from sign text, and the check for a
 * duplicate IN sign.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;

namespace BririVel;

public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
{
    /// <summary>
    /// Tops each FILL chest up to the per-item counts parsed from its payload. Example: target 100
    /// with 40 already in the chest gives missing 60; store stacks of 50 and 20 are then moved with
    /// the remaining shortfall as the limit, costing two moves.
    /// </summary>
    private void RefillChests(string id, string language, List<FillOrder> fills, ServersideQoLZDO input, float radius,
        List<ServersideQoLZDO> stores, ContainerRegistryProcessor registry, WarehouseStatsHistory stats, ref int moves)
    {
        foreach (FillOrder fill in fills)
        {
            if (moves <= 0)
                break;
            // Distance is compared squared against radius squared, which avoids a square root.
            // Chests that are out of range, in use, or have an unparseable payload are skipped.
            if (Distance2(fill.Chest, input) > radius * radius ||
                fill.Chest.Vars.GetInUse(false) || !TryParseTargets(PlainText(fill.Payload), out Dictionary<string, int> targets))
                continue;
            var fillState = registry.GetState(fill.Chest);
            var fillInventory = InventoryFor(registry, fill.Chest);
            if (fillState == null || fillInventory == null)
                continue;
            // Snapshot of all stored items taken once per FILL chest, before anything moves; it is
            // only used to resolve which item token a target names.
            List<ItemDrop.ItemData> storedItems = stores.SelectMany(store => InventoryFor(registry, store)?.Items ?? Enumerable.Empty<ItemDrop.ItemData>()).Where(item => item is { m_stack: > 0, m_shared: not null }).ToList();
            foreach (var target in targets)
            {
                if (moves <= 0)
                    break;
                // Storage contents are tried first, so a target can be resolved even when the FILL
                // chest holds none of the item yet.
                string? itemToken = ChooseRequestToken(storedItems, target.Key) ?? ChooseRequestToken(fillInventory.Items, target.Key);
                if (itemToken == null) continue;
                int available = fillInventory.Items.Where(item => item?.m_shared?.m_name == itemToken).Sum(item => item.m_stack);
                int missing = target.Value - available;
                if (missing <= 0) continue;
                // If the FILL chest's state cannot be owned, the remaining targets for this chest
                // are abandoned, not just this one.
                if (!Own(fillState)) break;
                int added = 0;
                foreach (var store in stores)
                {
                    if (moves <= 0 || missing <= 0) break;
                    if (store.Vars.GetInUse(false)) continue;
                    var state = registry.GetState(store);
                    var storageInventory = InventoryFor(registry, store);
                    if (state == null || storageInventory == null) continue;
                    List<ItemDrop.ItemData> items = storageInventory.Items.Where(item => item is { m_stack:>0 } && item.m_shared?.m_name == itemToken).ToList();
                    if (items.Count == 0 || !Own(state)) continue;
                    foreach (var item in items)
                    {
                        if (moves <= 0) break; if (missing <= 0) break;
                        int moved = Move(storageInventory, fillInventory, item, missing);
                        if (moved <= 0) continue;
                        // Each successful Move costs one unit of budget whatever its quantity, and
                        // the moved amount is recorded as warehouse output.
                        added += moved; missing -= moved; moves--; stats?.AddOutput(itemToken, moved);
                    }
                }
                if (added > 0)
                    Logger.LogInfo($"Warehouse '{id}': refilled {added} x '{LocalizedTokenName(itemToken, language)}' " +
                        $"into FILL chest ({target.Value} wanted).");
            }
        }
    }

    /// <summary>
    /// Throttled to once per 60 seconds per warehouse. The next check time is set before any work,
    /// so a call that moves nothing still waits the full interval.
    /// </summary>
    private void CompactStorage(string id, List<ServersideQoLZDO> stores,
        Dictionary<ServersideQoLZDO, string> labels, ContainerRegistryProcessor registry,
        List<ServersideQoLZDO> containers, float labelRange2, ref int moves)
    {
        DateTime now = WarehouseClock.UtcNow;
        if (moves <= 0 || _compactAt.TryGetValue(id, out DateTime nextCheck) && now < nextCheck) return;
        _compactAt[id] = now.AddSeconds(60);

        // Groups single-item storage chests by item token, with each chest's total count and one
        // sample stack used for capacity checks.
        var byToken = new Dictionary<string, List<(ServersideQoLZDO chest, int count, ItemDrop.ItemData sample)>>(StringComparer.Ordinal);
        foreach (ServersideQoLZDO store in stores)
        {
            var inventory = InventoryFor(registry, store);
            List<ItemDrop.ItemData> contents = (inventory?.Items ?? Enumerable.Empty<ItemDrop.ItemData>()).Where(item => item is { m_stack:>0 } && item.m_shared != null).ToList();
            if (contents.Count == 0) continue;
            string token = contents[0].m_shared.m_name;
            if (contents.Any(item => item.m_shared.m_name != token)) continue; // mixed chest is never compacted
            // A chest with an automatic label token counts only when that token matches its
            // contents. Otherwise a chest with a written label is excluded if the label is a
            // category or does not match the item. Unlabelled chests always count.
            if (_labelItemTokens.TryGetValue(store, out string? autoToken)
                ? autoToken != token
                : labels.TryGetValue(store, out string? label) &&
                  (TryLabelCategory(label, out _) || !LabelMatches(store, label, contents[0], registry)))
                continue;
            if (!byToken.TryGetValue(token, out var holders)) byToken[token] = holders = new();
            holders.Add((store, contents.Sum(item => item.m_stack), contents[0]));
        }
        foreach (var pair in byToken)
        {
            // Compaction needs at least two chests holding the same item.
            if (pair.Value.Count < 2) continue;
            // The source is the chest with the highest fill priority, with int.MaxValue ranked as
            // 1; ties go to the smallest count. Example: priorities 0, 2 and MaxValue rank as 0, 2
            // and 1, so the priority-2 chest is emptied.
            var sourceHolder = pair.Value.OrderByDescending(x => FillPriority(x.chest, id, pair.Key) == int.MaxValue ? 1 : FillPriority(x.chest,id,pair.Key)).ThenBy(x=>x.count).First();
            var destinations = pair.Value.Where(x => !ReferenceEquals(x.chest, sourceHolder.chest))
                .OrderBy(x=>FillPriority(x.chest,id,pair.Key)).ThenByDescending(x=>x.count).ToList();
            // Nothing moves unless the other holders together can take the source's whole count.
            // This keeps a half-moved chest from being left behind.
            if (destinations.Sum(x=>FreeCapacity(InventoryFor(registry, x.chest), sourceHolder.sample)) < sourceHolder.count) continue;
            var source = registry.GetState(sourceHolder.chest); var sourceInventory = InventoryFor(registry, sourceHolder.chest);
            if (source == null || sourceInventory == null || !Own(source)) continue;
            int movedTotal = 0;
            foreach (var destination in destinations)
            {
                var state = registry.GetState(destination.chest); if (state == null || !Own(state)) continue;
                var destinationInventory = InventoryFor(registry, destination.chest);
                // Iterates a copy because Move changes the source inventory during the loop.
                foreach (ItemDrop.ItemData sourceItem in sourceInventory.Items.Where(x => x is { m_stack:>0 }).ToList())
                {
                    if (moves <= 0) break;
                    int moved = Move(sourceInventory, destinationInventory, sourceItem, sourceItem.m_stack);
                    if (moved > 0) { movedTotal += moved; moves--; }
                }
            }
            if (movedTotal != 0)
            {
                bool released = sourceInventory.Items.All(x => x is not { m_stack:>0 });
                string itemName = LocalizedTokenName(pair.Key, LanguageForWarehouse(id));
                Logger.LogInfo($"Warehouse '{id}': compacted {movedTotal} x '{itemName}' into {destinations.Count} chest(s)" +
                    (released ? "; one chest is free again." : "."));
                if (released)
                    ReleaseAutomaticLabel(sourceHolder.chest, pair.Key, containers, labelRange2);
                // Only the first item group that actually moved something is compacted per call.
                break;
            }
        }
    }

    /// <summary>
    /// Free room for an item: the gaps in compatible stacks plus empty slots times the stack size.
    /// Example: stack size 50, compatible stacks of 30 and 50, a 4x2 grid with 5 occupied slots
    /// gives 20 + 3×50 = 170.
    /// </summary>
    private static int FreeCapacity(ContainerState.IInventory? inventory, ItemDrop.ItemData? item)
    {
        if (inventory == null || item?.m_shared == null) return 0;
        // Clamped to at least 1 so an item with a zero max stack size still counts one per empty
        // slot.
        int maxStack = Math.Max(1, item.m_shared.m_maxStackSize);
        int spaceInExistingStacks = inventory.Items.Where(stack => CanStack(stack, item)).Sum(stack => Math.Max(0, maxStack - stack.m_stack));
        int emptySlots = inventory.Inventory.GetWidth() * inventory.Inventory.GetHeight() - inventory.Items.Count;
        return spaceInExistingStacks + Math.Max(0, emptySlots) * maxStack;
    }

    /// <summary>
    /// A chest can take an item when it has room for at least one more of it; which chests may
    /// take it at all is decided by their label (LabelScope.Accepts).
    /// </summary>
    private static bool CanMergeItem(ContainerState.IInventory inventory, ItemDrop.ItemData item)
        => FreeCapacity(inventory, item) > 0;

    /// <summary>
    /// Clears automatic labels that name this token at priority 0 and point at the emptied chest,
    /// so the chest can be given another item.
    /// </summary>
    private void ReleaseAutomaticLabel(ServersideQoLZDO chest, string token, List<ServersideQoLZDO> containers, float labelRange2)
    {
        foreach (ServersideQoLZDO sign in StorageSigns
            .Where(sign => sign.ZDO.GetBool(AutoLabelManagedKey, false) &&
                sign.ZDO.GetString(AutoLabelItemKey, string.Empty) == token &&
                sign.ZDO.GetInt(AutoLabelPriorityKey, 0) == 0 &&
                ReferenceEquals(LinkedOrNearestContainer(sign, containers, labelRange2), chest))
            .ToList())
        {
            // Ownership is claimed before writing so the ZDO changes come from the current owner.
            if (!sign.IsOwnerOrUnassigned()) sign.ClaimOwnership();
            sign.ZDO.Set(AutoLabelItemKey, string.Empty);
            sign.ZDO.Set(AutoLabelPriorityKey, 0);
            sign.Vars.SetText("<color=white>...");
        }
    }

    /// <summary>
    /// Stores the per-item counts that found no room for this warehouse. Logs and raises a delivery
    /// notice only when an item is new or its count grew; shrinking counts update silently.
    /// </summary>
    private void UpdateNoSpace(string id, Dictionary<string, int> current)
    {
        _noSpace.TryGetValue(id, out Dictionary<string, int>? previous);
        // An empty report clears the stored state and any notice, and logs recovery only if
        // something had been stuck before.
        if (current.Count == 0)
        {
            if (previous != null) Logger.LogInfo($"Warehouse '{id}': all input items found room again.");
            _noSpace.Remove(id);
            _noSpaceNotices.Remove(id);
            return;
        }
        bool changed = previous == null || current.Any(pair => !previous.TryGetValue(pair.Key, out int old) || pair.Value > old);
        _noSpace[id] = current;
        if (changed)
        {
            _noSpaceNotices[id] = new DeliveryNotice(current,
                WarehouseClock.UtcNow.AddSeconds(Math.Max(2f, WarehouseConfig.Instance.DeliveryNoticeSeconds.Value)));
            Logger.LogWarning($"Warehouse '{id}': no room for " +
                string.Join(", ", current.Select(x => x.Key + " x" + x.Value)) +
                "; items stay in IN. Add storage chests or a SONSTIGES chest.");
        }
    }

    /// <summary>
    /// Removes the cached entry for the caller to use, reusing it only while the sign's stored
    /// string still equals the cached raw text. Otherwise the history is reparsed, and WrittenAt is
    /// set to MinValue so the next store may write at once.
    /// </summary>
    private StatsCacheEntry TakeStatsHistory(ServersideQoLZDO anchor)
    {
        string raw = anchor.ZDO.GetString(StatsHistoryKey, string.Empty);
        if (_statsCache.TryGetValue(anchor, out StatsCacheEntry? entry) && entry.Raw == raw)
        {
            _statsCache.Remove(anchor);
            return entry;
        }
        // Also drops a stale entry whose raw text no longer matches the ZDO.
        _statsCache.Remove(anchor);
        return new StatsCacheEntry { Raw = raw, History = WarehouseStatsHistory.Parse(raw), WrittenAt = DateTime.MinValue };
    }

    private void StoreStatsHistory(ServersideQoLZDO anchor, StatsCacheEntry entry)
    {
        DateTime now = WarehouseClock.UtcNow;
        // Writes to the ZDO only when the history changed and StatsWriteSeconds have passed since
        // the last write. In either case the entry goes back into the cache.
        if (entry.History.Changed && (now - entry.WrittenAt).TotalSeconds >= StatsWriteSeconds)
        {
            string serialized = entry.History.Serialize();
            if (!anchor.IsOwnerOrUnassigned()) anchor.ClaimOwnership();
            anchor.ZDO.Set(StatsHistoryKey, serialized);
            entry.Raw = serialized;
            entry.WrittenAt = now;
        }
        _statsCache[anchor] = entry;
    }

    private void OnWorldSaveStarted()
    {
        // Separate try blocks let the CSV export run even when flushing throws.
        try { FlushStatsHistories(); }
        catch (Exception ex) { Logger.LogWarning("Could not flush warehouse statistics before world save: " + ex.Message); }
        try { ExportStatisticsCsv(); }
        catch (Exception ex) { Logger.LogWarning("Could not export warehouse statistics CSV: " + ex.Message); }
    }

    /// <summary>
    /// Writes every changed history whatever its last write time, but only for signs still in
    /// `_signs`. Entries taken out by TakeStatsHistory and not yet stored are not in the cache and
    /// are not flushed.
    /// </summary>
    private void FlushStatsHistories()
    {
        foreach (var pair in _statsCache.ToList())
            if (pair.Value.History.Changed && _signs.Contains(pair.Key))
            {
                string serialized = pair.Value.History.Serialize();
                if (!pair.Key.IsOwnerOrUnassigned()) pair.Key.ClaimOwnership();
                pair.Key.ZDO.Set(StatsHistoryKey, serialized);
                pair.Value.Raw = serialized;
                pair.Value.WrittenAt = WarehouseClock.UtcNow;
            }
    }

    private void ExportStatisticsCsv()
    {
        string directory = DataDirectory; Directory.CreateDirectory(directory);
        foreach (var pair in _statsCache.ToList())
        {
            string id = pair.Key.ZDO.GetString(StatsWarehouseKey, string.Empty).Trim();
            // Only ids made of ASCII letters, digits, underscore and hyphen are used, since the id
            // becomes part of the file name.
            if (id.Length == 0 || !Regex.IsMatch(id, "^[A-Za-z0-9_-]+$")) continue;
            string language = LanguageForWarehouse(id);
            string finalPath = Path.Combine(directory, "BririVel-statistics-" + id.ToUpperInvariant() + ".csv");
            string temporaryPath = finalPath + ".tmp";
            // Written to a temporary file first, in UTF-8 with a byte order mark. Item names are
            // localized in the warehouse's language.
            File.WriteAllText(temporaryPath, pair.Value.History.ToCsv(token=>LocalizedTokenName(token,language)), new System.Text.UTF8Encoding(true));
            // The existing file is deleted first because File.Move(string, string) throws when the
            // destination exists.
            if (File.Exists(finalPath)) File.Delete(finalPath);
            File.Move(temporaryPath, finalPath);
        }
    }

    private void SnapshotStatistics(WarehouseStatsHistory stats, List<ServersideQoLZDO> stores, ContainerRegistryProcessor registry)
    {
        stats.SetSnapshot(stores, store => InventoryFor(registry, store)?.Items);
    }

    /// <summary>
    /// Boards are repainted on every skipped cycle. The log is written only when the skip reason
    /// changes, including a single resume message when the reason becomes null.
    /// </summary>
    private void ReportSkippedCycle(string id, string? reason, string? displayKey, string language)
    {
        if (reason != null) ShowInactivePanels(id, displayKey, language);
        _skipReported.TryGetValue(id, out string? previous);
        if (string.Equals(previous, reason, StringComparison.Ordinal)) return;
        if (reason == null)
        {
            _skipReported.Remove(id);
            Logger.LogInfo($"Warehouse '{id}': processing resumed.");
            return;
        }
        _skipReported[id] = reason;
        Logger.LogWarning($"Warehouse '{id}': cycle skipped, boards show INACTIVE: {reason}.");
    }

    private void ShowInactivePanels(string id, string? displayKey, string language)
    {
        string title = "<color=#80ffff>" + WarehouseLocalization.Text(language, "board.warehouse") + "\n" + id.ToUpperInvariant();
        string inactive = "<color=#ff6666>" + WarehouseLocalization.Text(language, "board.inactive");
        string message = "<color=#ffb347>" + WarehouseLocalization.Text(language, displayKey ?? "board.no_input");
        // Board and statistics signs for this warehouse are grouped by their board and statistics
        // group keys joined with "|".
        foreach (var group in _signs.Where(sign => sign.ZDO.GetString(BoardWarehouseKey, string.Empty).Equals(id, StringComparison.OrdinalIgnoreCase) ||
            sign.ZDO.GetString(StatsWarehouseKey, string.Empty).Equals(id, StringComparison.OrdinalIgnoreCase))
            .GroupBy(sign => sign.ZDO.GetString(BoardGroupKey, string.Empty) + "|" + sign.ZDO.GetString(StatsGroupKey, string.Empty)))
        {
            // A key starting with "|" has no board group, so the group is treated as a statistics
            // display and uses statistics cells.
            bool stats = group.Key.StartsWith("|", StringComparison.Ordinal);
            var byCell = group.GroupBy(sign => sign.ZDO.GetInt(stats ? StatsCellKey : BoardCellKey, -1))
                .ToDictionary(x => x.Key, x => x.First());
            int cells = stats ? StatsCellCount : BoardCellCount;
            for (int cell = 0; cell < cells; cell++)
            {
                // Cells 0–2 show the title, INACTIVE and the reason; every later cell shows a
                // dash.
                WriteBoardCell(byCell, cell, cell == 0 ? title : cell == 1 ? inactive : cell == 2 ? message : "<color=#8090a0>-");
            }
        }
    }

    /// <summary>
    /// Reads "R=" or "RADIUS=" (any case, at the start or after whitespace, comma or dot decimal)
    /// and clamps it between the minimum and the configured radius. Example: configured 32, minimum
    /// 4: "R=5,5" gives 5.5, "R=100" gives 32, "R=2" gives 4, no match gives 32.
    /// </summary>
    internal static float ParseInputRadius(string payload)
    {
        // The configured radius is never below 10, and the minimum is kept between 1 and that
        // value.
        float configured = Mathf.Max(10f, WarehouseConfig.Instance.Radius.Value);
        float minimum = Mathf.Clamp(WarehouseConfig.Instance.MinimumRadius.Value, 1f, configured);
        Match match = Regex.Match(payload ?? string.Empty, @"(?:^|\s)R(?:ADIUS)?\s*=\s*(?<radius>\d+(?:[\.,]\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success ||
            !float.TryParse(match.Groups["radius"].Value.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float requested))
            return configured;
        return Mathf.Clamp(requested, minimum, configured);
    }

    /// <summary>
    /// Returns true when another sign's plain text parses as an IN marker with the same id,
    /// compared ignoring case.
    /// </summary>
    private bool HasOtherInputWithId(ServersideQoLZDO inputSign, string id)
    {
        foreach (ServersideQoLZDO other in _signs)
        {
            if (ReferenceEquals(other, inputSign)) continue;
            Match match = Marker.Match(PlainText(other.Vars.GetText()));
            if (match.Success && match.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase) &&
                match.Groups["id"].Value.Equals(id, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
