/*
 * Manages the signs around warehouses. It finds nearby help signs and the container closest to a
 * sign, copies a sign's warehouse link values onto that container, and copies them back onto a
 * sign that was recreated. It also lays out grids of stock-board and statistics-board signs around
 * an anchor sign, reads filter and page edits from board control cells, and writes shopping lists
 * onto request signs. Both nearby lookups go through WorldObjectsNear, which uses a shared static
 * buffer and returns a new list. Every sign the board methods create is added to _signs and
 * removes itself from it when destroyed, so _signs is the shared record that duplicate checks and
 * grid filling work from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using HarmonyLib;
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Utilities;
using UnityEngine;
using static ItemDrop;
using Logger = ServersideQoL.Logger;

namespace BririVel;

public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
{
    /// <summary>
    /// Returns help-child signs that carry a non-blank help group, sorted nearest first; an empty
    /// list means none are in range.
    /// </summary>
    private static List<ZDO> NearbyHelpSigns(ServersideQoLZDO inputSign)
    {
        Vector3 position = inputSign.ZDO.GetPosition();
        // The limit is a squared distance: help signs within HelpSignRange (2.5 units), nearest first.
        return WorldObjectsNear(position)
            .Where(zdo => zdo.GetBool("BririVel.HelpChild") && !string.IsNullOrWhiteSpace(zdo.GetString("BririVel.HelpGroup")))
            .Select(zdo => new { zdo, distance2 = (zdo.GetPosition() - position).sqrMagnitude })
            .Where(candidate => candidate.distance2 <= HelpSignRange * HelpSignRange).OrderBy(candidate => candidate.distance2).Select(candidate => candidate.zdo).ToList();
    }

    /// <summary>
    /// Gathers the valid ZDOs in the sectors around the zone containing position, skipping null or
    /// invalid entries.
    /// </summary>
    private static List<ZDO> WorldObjectsNear(Vector3 position)
    {
        // The buffer is static and shared, so it is cleared before the fill to drop any earlier
        // contents and cleared again afterwards so no references linger; callers get their own
        // copy in result.
        WorldLookupBuffer.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new SimulationDistance(1, 1, true), WorldLookupBuffer);
        List<ZDO> result = [.. WorldLookupBuffer.Where(x => x != null && x.IsValid())];
        WorldLookupBuffer.Clear();
        return result;
    }

    /// <summary>
    /// Caches whether a prefab hash has a Container component, so each prefab is inspected only
    /// once after a successful lookup.
    /// </summary>
    private static bool IsContainerPrefab(int prefab)
    {
        if (ContainerPrefabs.TryGetValue(prefab, out bool cached)) return cached;
        // If the scene is not ready or the prefab is unknown, false is returned without caching,
        // so a later call can still find the prefab once it is available.
        GameObject gameObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (gameObject == null) return false;
        cached = gameObject.GetComponent<Container>() != null;
        ContainerPrefabs[prefab] = cached;
        return cached;
    }

    /// <summary>
    /// Picks the closest container-prefab object near the sign, or null when none is within
    /// ChestSignRange.
    /// </summary>
    private static ZDO ChestForSign(ServersideQoLZDO sign)
    {
        Vector3 position = sign.ZDO.GetPosition();
        // The limit is a squared distance: ChestSignRange squared, so only the nearest
        // container within about 1.6 units counts.
        return WorldObjectsNear(position)
            .Where(zdo => IsContainerPrefab(zdo.GetPrefab()))
            .Select(zdo => new { zdo, distance2 = (zdo.GetPosition() - position).sqrMagnitude })
            .Where(candidate => candidate.distance2 <= ChestSignRange * ChestSignRange).OrderBy(candidate => candidate.distance2).Select(candidate => candidate.zdo).FirstOrDefault();
    }

    /// <summary>
    /// Avoids real-time save churn: writing an unchanged value still marks the ZDO dirty.
    /// </summary>
    private static void SetIfChanged(ZDO zdo, string key, string value)
    {
        // A null value counts as an empty string in both the comparison and the write, so null and
        // "" never cause a rewrite of each other.
        if (!string.Equals(zdo.GetString(key), value ?? string.Empty, StringComparison.Ordinal))
            zdo.Set(key, value ?? string.Empty);
    }

    /// <summary>
    /// Copies the sign's request warehouse, info warehouse and request targets onto the nearest
    /// chest; RestoreChestSignLinks later reads them back from there.
    /// </summary>
    private void SaveChestSignLinks(ServersideQoLZDO sign)
    {
        // With no chest in range the links are not saved anywhere and the method does nothing.
        ZDO chest = ChestForSign(sign);
        if (chest == null) return;

        SetIfChanged(chest, ChestRequestKey, sign.ZDO.GetString("BririVel.RequestWarehouse"));
        SetIfChanged(chest, ChestInfoKey, sign.ZDO.GetString("BririVel.InfoWarehouse"));
        SetIfChanged(chest, ChestTargetsKey, sign.ZDO.GetString("BririVel.RequestTargets"));
    }

    private void RestoreChestSignLinks(ServersideQoLZDO sign, string plainText)
    {
        // Runs at most once per sign object; the Destroyed handler removes the entry so a
        // recreated sign is checked again.
        if (!_chestLinkChecked.Add(sign)) return;
        sign.Destroyed += destroyed => { _chestLinkChecked.Remove(destroyed); };

        // A sign that already holds a request or info link is the source of truth, so its values
        // are pushed to the chest instead of being restored.
        if (!string.IsNullOrWhiteSpace(sign.ZDO.GetString("BririVel.RequestWarehouse")) ||
            !string.IsNullOrWhiteSpace(sign.ZDO.GetString("BririVel.InfoWarehouse")))
        {
            SaveChestSignLinks(sign);
            return;
        }

        // Help children, auto-labelled signs and stock or statistics board cells are never
        // restored from a chest, because their text is managed elsewhere.
        if (sign.ZDO.GetBool("BririVel.HelpChild")) return;
        if (sign.ZDO.GetBool("BririVel.AutoLabelManaged") ||
            !string.IsNullOrWhiteSpace(sign.ZDO.GetString("BririVel.AutoLabelItem")) ||
            !string.IsNullOrWhiteSpace(sign.ZDO.GetString("BririVel.BoardGroup")) ||
            !string.IsNullOrWhiteSpace(sign.ZDO.GetString("BririVel.StatsGroup")))
            return;

        ZDO chest = ChestForSign(sign);
        // The chest's own text, stripped to plain text and trimmed, must equal the sign's text;
        // for example a chest labelled "Wood" only restores links onto a sign that reads "Wood".
        if (chest == null ||
            !string.Equals(PlainText(chest.GetString(ZDOVars.s_text)).Trim(),
                (plainText ?? string.Empty).Trim(), StringComparison.Ordinal))
            return;

        // Nothing is restored when the chest has neither link stored.
        string request = chest.GetString(ChestRequestKey);
        string info = chest.GetString(ChestInfoKey);
        if (string.IsNullOrWhiteSpace(request) && string.IsNullOrWhiteSpace(info)) return;

        if (!string.IsNullOrWhiteSpace(request))
        {
            sign.ZDO.Set("BririVel.RequestWarehouse", request);
            string targets = chest.GetString(ChestTargetsKey);
            if (!string.IsNullOrWhiteSpace(targets)) sign.ZDO.Set("BririVel.RequestTargets", targets);
            // Stores the current text as the last rendered text, so the restored sign counts as
            // unchanged rather than as a newly typed command.
            sign.ZDO.Set("BririVel.RequestRenderedText", (plainText ?? string.Empty).Trim());
            Logger.LogInfo($"Warehouse '{request}': restored REQ sign link from its chest after the sign was recreated.");
        }

        if (!string.IsNullOrWhiteSpace(info))
        {
            sign.ZDO.Set("BririVel.InfoWarehouse", info);
            Logger.LogInfo($"Warehouse '{info}': restored INFO sign link from its chest after the sign was recreated.");
        }
    }

    /// <summary>
    /// First makes sure the group's board signs have no duplicate cells, then places a sign for
    /// each missing cell around the anchor.
    /// </summary>
    private void EnsureBoard(ServersideQoLZDO anchor, string id)
    {
        string group = anchor.ZDO.GetString(BoardGroupKey);
        if (string.IsNullOrWhiteSpace(group)) return;
        // The first call for a group only records a pending time and returns; calls within the
        // next 5 seconds also return. After that the group enters _boardReadyGroups, and later
        // calls here skip the wait.
        if (!_boardReadyGroups.Contains(group))
        {
            if (!_boardEnsurePendingAt.TryGetValue(group, out DateTime pendingAt))
            {
                _boardEnsurePendingAt[group] = WarehouseClock.UtcNow;
                return;
            }
            if ((WarehouseClock.UtcNow - pendingAt).TotalSeconds < 5) return;
            _boardEnsurePendingAt.Remove(group);
            _boardReadyGroups.Add(group);
        }

        // Signs are grouped by cell, and one sign per cell is kept. In the anchor cell the anchor
        // itself is preferred, so the anchor is never the one destroyed.
        List<ServersideQoLZDO> boardSigns = _signs.Where(x => x.ZDO.GetString(BoardGroupKey) == group).ToList();
        int removed = 0;
        foreach (var duplicates in boardSigns.GroupBy(x => x.ZDO.GetInt(BoardCellKey)))
        {
            ServersideQoLZDO keep = duplicates.Key == BoardAnchorCell && duplicates.Contains(anchor) ? anchor : duplicates.First();
            foreach (ServersideQoLZDO duplicate in duplicates.Where(x => x != keep).ToList())
            {
                _signs.Remove(duplicate);
                duplicate.Destroy();
                removed++;
            }
        }
        if (removed > 0) Logger.LogInfo($"Warehouse '{id}': removed {removed} duplicate stock-board sign layer(s) from '{group}'.");
        // Rebuilt after the removals so that a cell is treated as present only if a surviving sign
        // holds it.
        Dictionary<int, ServersideQoLZDO> existing = _signs.Where(x => x.ZDO.GetString(BoardGroupKey) == group).GroupBy(x => x.ZDO.GetInt(BoardCellKey)).ToDictionary(x => x.Key, x => x.First());
        Quaternion rotation = anchor.ZDO.GetRotation();
        Vector3 root = anchor.ZDO.GetPosition();
        const float columnSpacing = 1.12f;
        const float rowSpacing = 0.50f;
        int created = 0;
        for (int cell = 0; cell < BoardCellCount; cell++)
        {
            // Cells run row by row, with BoardColumns cells per row. Cells that already have a
            // sign are skipped, and so is the anchor's own cell.
            if (cell == BoardAnchorCell || existing.ContainsKey(cell)) continue;
            int column = cell % BoardColumns;
            int row = cell / BoardColumns;
            // Columns extend to the anchor's local negative x and rows step downward from 1.5
            // units above it. For example, column 2 in row 1 gives a local offset of (-2.24, 1.0,
            // 0), which is then rotated to match the anchor.
            Vector3 position = root + rotation * new Vector3(column * -columnSpacing, (3 - row) * rowSpacing, 0);
            ServersideQoLZDO placed = PlacePiece(position, Prefabs.Sign, rotation,
                CreatorMarkers.Time | CreatorMarkers.Robe | CreatorMarkers.Tool);
            // A failed placement leaves that cell empty; it is filled on a later call, because the
            // cell is still missing from existing.
            if (placed == null) continue;
            placed.Fields<Piece>().Set(() => x => x.m_canBeRemoved, true);
            placed.ZDO.Set(BoardWarehouseKey, id);
            placed.ZDO.Set(BoardGroupKey, group);
            placed.ZDO.Set(BoardCellKey, cell, false);
            // Placeholder text until the board contents are rendered.
            placed.Vars.SetText("<color=white>...");
            if (_signs.Add(placed)) placed.Destroyed += destroyed => { _signs.Remove(destroyed); };
            created++;
        }
        if (created > 0) Logger.LogInfo($"Warehouse '{id}': created {created} sign(s) for 4x4 stock board '{group}'.");
    }

    /// <summary>
    /// Works like EnsureBoard for statistics boards, with its own keys, pending times and ready set
    /// and a narrower column spacing. It does not remove duplicates, and it adds one control sign.
    /// </summary>
    private void EnsureStatsBoard(ServersideQoLZDO anchor, string id)
    {
        string group = anchor.ZDO.GetString(StatsGroupKey);
        if (string.IsNullOrWhiteSpace(group)) return;
        if (!_statsReadyGroups.Contains(group))
        {
            if (!_statsEnsurePendingAt.TryGetValue(group, out DateTime pendingAt))
            {
                _statsEnsurePendingAt[group] = WarehouseClock.UtcNow;
                return;
            }
            if ((WarehouseClock.UtcNow - pendingAt).TotalSeconds < 5) return;
            _statsEnsurePendingAt.Remove(group);
            _statsReadyGroups.Add(group);
        }

        Dictionary<int, ServersideQoLZDO> existing = _signs
            .Where(x => x.ZDO.GetString(StatsGroupKey) == group)
            .GroupBy(x => x.ZDO.GetInt(StatsCellKey))
            .ToDictionary(x => x.Key, x => x.First());
        Quaternion rotation = anchor.ZDO.GetRotation();
        Vector3 root = anchor.ZDO.GetPosition();
        const float columnSpacing = 1.02f;
        const float rowSpacing = 0.50f;
        int created = 0;
        for (int cell = 0; cell < StatsCellCount; cell++)
        {
            if (cell == StatsAnchorCell || existing.ContainsKey(cell)) continue;
            int column = cell % StatsColumns;
            int row = cell / StatsColumns;
            Vector3 position = root + rotation * new Vector3(column * -columnSpacing, (3 - row) * rowSpacing, 0);
            ServersideQoLZDO placed = PlacePiece(position, Prefabs.Sign, rotation,
                CreatorMarkers.Time | CreatorMarkers.Robe | CreatorMarkers.Tool);
            if (placed == null) continue;
            placed.Fields<Piece>().Set(() => x => x.m_canBeRemoved, true);
            placed.ZDO.Set(StatsWarehouseKey, id);
            placed.ZDO.Set(StatsGroupKey, group);
            placed.ZDO.Set(StatsCellKey, cell, false);
            placed.Vars.SetText("<color=white>...");
            if (_signs.Add(placed)) placed.Destroyed += destroyed => { _signs.Remove(destroyed); };
            created++;
        }

        // The control sign is recognised by StatsControlKey rather than by cell, so one is created
        // only when no existing group sign carries that flag.
        if (!existing.Values.Any(x => x.ZDO.GetBool(StatsControlKey)))
        {
            // Sits below the grid and between the first two columns: local offset (-1.53, -0.55,
            // 0) before rotation.
            Vector3 position = root + rotation * new Vector3(-columnSpacing * 1.50f, -0.55f, 0);
            ServersideQoLZDO control = PlacePiece(position, Prefabs.Sign, rotation,
                CreatorMarkers.Time | CreatorMarkers.Robe | CreatorMarkers.Tool);
            if (control != null)
            {
                control.Fields<Piece>().Set(() => x => x.m_canBeRemoved, true);
                control.ZDO.Set(StatsWarehouseKey, id);
                control.ZDO.Set(StatsGroupKey, group);
                // Cell -2 lies outside the 0-based grid range, so the control never occupies or
                // blocks a real cell.
                control.ZDO.Set(StatsCellKey, -2, false);
                control.ZDO.Set(StatsControlKey, true);
                control.Vars.SetText("<color=#80ffff>CONTROL\n<color=white>E: 1-365 AUTO");
                // Stores the shown plain text under BoardRenderedTextKey, the value that
                // CaptureBoardControlInput compares a sign's text against to detect an edit.
                control.ZDO.Set(BoardRenderedTextKey,
                    PlainText(control.Vars.GetText("")).Trim());
                if (_signs.Add(control)) control.Destroyed += destroyed => { _signs.Remove(destroyed); };
                created++;
            }
        }

        if (created > 0) Logger.LogInfo($"Warehouse '{id}': created {created} sign/control(s) for 4x4 statistics board '{group}'.");
    }

    /// <summary>
    /// Only cells 1 and 2 act as inputs: cell 1 sets a name prefix filter and cell 2 sets a page
    /// number.
    /// </summary>
    private void CaptureBoardControlInput(ServersideQoLZDO sign, string group, int cell)
    {
        if (string.IsNullOrWhiteSpace(group) || (cell != 1 && cell != 2)) return;
        string currentText = sign.ZDO.GetString(BoardRenderedTextKey);
        // A sign with no recorded rendered text cannot be compared, so its edits are ignored.
        if (string.IsNullOrEmpty(currentText)) return;
        string submitted = PlainText(sign.Vars.GetText("")).Trim();
        if (string.Equals(submitted, currentText, StringComparison.Ordinal)) return;

        string value = submitted;
        // Only the last line of the submitted text counts. For example, "FILTER\nWood" yields
        // "Wood".
        int newlineIndex = value.LastIndexOf('\n');
        if (newlineIndex >= 0) value = value.Substring(newlineIndex + 1);
        value = value.Trim();
        // An empty value or "AUTO" in any letter case removes the group's override entirely.
        if (string.IsNullOrWhiteSpace(value) || value.Equals("AUTO", StringComparison.OrdinalIgnoreCase))
        {
            _boardControls.Remove(group);
            Logger.LogInfo($"Stock board '{group}': returned to automatic rotation.");
            return;
        }

        if (!_boardControls.TryGetValue(group, out BoardControl control)) control = new BoardControl();
        if (cell == 1)
        {
            control.Prefix = value;
            // A new prefix clears any chosen page, so the filtered list starts again from its
            // default page.
            control.Page = null;
        }
        else
        {
            // The first run of digits is the page. For example, "Page 3" gives 3, and "0" is
            // raised to 1. Text with no digits is ignored and leaves the current control
            // unchanged.
            var match = System.Text.RegularExpressions.Regex.Match(value, @"\d+");
            if (!match.Success || !int.TryParse(match.Value, out int page)) return;
            control.Page = Math.Max(1, page);
        }
        // Records the edit time on the control entry.
        control.ChangedAt = WarehouseClock.UtcNow;
        _boardControls[group] = control;
        Logger.LogInfo($"Stock board '{group}': filter='{control.Prefix ?? "ALLE"}', page={control.Page?.ToString() ?? "1"} for 60 seconds.");
    }

    /// <summary>
    /// Replaces each request sign's text with up to three of its most under-stocked targets,
    /// counted across all the given stores.
    /// </summary>
    private void WriteShoppingLists(string language, IEnumerable<ServersideQoLZDO> requestSigns, List<ServersideQoLZDO> stores, ContainerRegistryProcessor registry)
    {
        // Stores whose inventory cannot be resolved add no items; empty stacks and items with no
        // shared data are dropped.
        List<ItemData> items = [.. stores.SelectMany(store =>
                InventoryFor(registry, store)?.Items ?? Enumerable.Empty<ItemData>())
            .Where(item => item != null && item.m_stack > 0 && item.m_shared != null)];

        foreach (ServersideQoLZDO sign in requestSigns.Distinct())
        {
            // Signs without stored targets are left untouched.
            Dictionary<string, int> targets = DeserializeTargets(sign.ZDO.GetString(RequestTargetsKey));
            if (targets.Count == 0) continue;

            ServersideQoLZDO.ZDOVars vars = sign.Vars;
            string text = PlainText(vars.GetText("")).Trim();
            string lastRendered = sign.ZDO.GetString(RequestRenderedTextKey);
            // The command is read from the marker's payload when the text still holds the marker,
            // as Process reads it.
            System.Text.RegularExpressions.Match marker = Marker.Match(text);
            bool parsedCommand = RequestPolicy.TryStripKeyword(marker.Success ? marker.Groups["payload"].Value : text, WarehouseLocalization.TargetKeywords(), out _);
            // A sign is rewritten only while its text matches what was last rendered or parses as
            // a target command. This prevents overwriting text a player typed that is neither.
            if (!string.Equals(text, lastRendered, StringComparison.Ordinal) && !parsedCommand) continue;
            // Status text is left in place.
            if (IsStatus(text)) continue;

            List<TargetStatus> deficits = targets
                .Select(target =>
                {
                    // The target name is resolved to an item name token. When none is found, the
                    // current amount is 0.
                    string token = ChooseRequestToken(items, target.Key);
                    int current = token == null ? 0 : items
                        .Where(item => item.m_shared.m_name == token && ItemMatchesQuery(item, target.Key))
                        .Sum(item => item.m_stack);
                    return new TargetStatus(target.Key, current, target.Value);
                })
                .Where(status => status.Current < status.Target)
                .OrderBy(status => status.Target <= 0 ? 1 : (double)status.Current / status.Target)
                .ThenBy(status => status.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(3)
                .ToList();

            // With no shortfall, the sign shows the idle heading, a fulfilled line and an example
            // command line.
            if (deficits.Count == 0)
            {
                string fulfilled = "<color=#80ffff>" + WarehouseLocalization.Text(language, "request.idle") + "\n<color=#80ff80>" +
                                 WarehouseLocalization.Text(language, "shopping.fulfilled") + "\n<color=white>" +
                                 WarehouseLocalization.Text(language, "request.example_item") + " 100";
                WriteRequestText(sign, fulfilled);
                continue;
            }

            StringBuilder builder = new StringBuilder("<color=#80ffff>").Append(WarehouseLocalization.Text(language, "shopping.title"));
            foreach (TargetStatus deficit in deficits)
            {
                // A target with nothing in stock is shown in red, and one that is partly stocked
                // in orange.
                string color = deficit.Current <= 0 ? "#ff6666" : deficit.Current < deficit.Target ? "#ffb347" : "#80ff80";
                builder.Append("\n<color=").Append(color).Append('>')
                    .Append(deficit.Name).Append(' ')
                    .Append(FormatAmount(deficit.Current)).Append('/')
                    .Append(FormatAmount(deficit.Target));
            }
            WriteRequestText(sign, builder.ToString());
        }
    }
}
