/*
 * Supports the warehouse processor with world lookups, label handling, item transfers and
 * performance logging. A Harmony postfix on ZDOMan.CreateNewZDO feeds newly created objects into a
 * static world index, which ReadWorldChestsAndSigns then reads instead of walking every object.
 * Sign labels are filtered by text rules, one is chosen per managed chest, and when the
 * ContainerSigns plugin is loaded that label text is copied onto the chest. Move transfers items
 * between inventories, undoing the add if the removal fails, and queues both sides for saving.
 * Per-cycle counters feed rolling performance windows that append SLOW samples and 30-second
 * SUMMARY lines to a log file.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        private void PatchWorldObjectCreation()
        {
            // The flag is set before patching, so a failed or missing patch is never retried;
            // _followsCreations stays false in that case.
            if (_creationPatchTried) return;
            _creationPatchTried = true;

            try
            {
                // The exact parameter list selects the non-public instance overload; a different
                // signature yields null and the error path below.
                var creator = typeof(ZDOMan).GetMethod("CreateNewZDO",
                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new[] { typeof(ZDOID), typeof(Vector3), typeof(int) }, null);
                if (creator == null)
                {
                    Logger.LogError("ZDOMan.CreateNewZDO(ZDOID, Vector3, int) not found: "
                        + "world-wide warehouse reads walk every object in the world.");
                    return;
                }
                new Harmony("Example.BririVelPlus").Patch(creator,
                    postfix: new HarmonyMethod(typeof(WarehouseProcessor), nameof(OnWorldObjectCreated)));
                // Set only after Patch returned without throwing, so it means created objects
                // really reach the index.
                _followsCreations = true;
            }
            catch (Exception e)
            {
                Logger.LogError("Following created objects failed: world-wide warehouse reads walk "
                    + "every object in the world. " + e);
            }
        }

        /// <summary>
        /// Harmony binds __result to the ZDO returned by CreateNewZDO. Objects created while
        /// _worldIndex is still null are not recorded.
        /// </summary>
        internal static void OnWorldObjectCreated(ZDO __result)
        {
            _worldIndex?.Created(__result);
        }

        private static void OnWorldObjectDestroyed(ZDO zdo)
        {
            _worldIndex?.Destroyed(zdo);
        }

        /// <summary>
        /// Besides a matching uid, the map must hold this very instance; a different ZDO object
        /// with the same uid counts as not live.
        /// </summary>
        private static bool IsLiveWorldObject(ZDO zdo)
        {
            return _worldObjects != null
                && _worldObjects.TryGetValue(zdo.m_uid, out ZDO live)
                && ReferenceEquals(live, zdo);
        }

        /// <summary>
        /// Returns false when no world object map exists, leaving both lists untouched; otherwise
        /// fills chests from the index and adds only signs with non-blank text, stored as plain
        /// text.
        /// </summary>
        private bool ReadWorldChestsAndSigns(List<ZDO> chests, List<PersistedSign> signs)
        {
            EnsureWorldIndex();
            if (_worldObjects == null) return false;
            _worldIndex.Read(chests, _worldSigns);
            foreach (var zdo in _worldSigns)
            {
                var text = zdo.GetString(ZDOVars.s_text, string.Empty);
                if (!string.IsNullOrWhiteSpace(text))
                    signs.Add(new PersistedSign(zdo, PlainText(text)));
            }
            return true;
        }

        /// <summary>
        /// Results are cached per prefab hash. When the scene or prefab cannot be resolved the
        /// object is treated as a sign without caching, so a later call can still classify it
        /// properly.
        /// </summary>
        private static bool IsSignObject(ZDO zdo)
        {
            var prefab = zdo.GetPrefab();
            if (SignPrefabs.TryGetValue(prefab, out bool sign))
                return sign;
            var loaded = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (loaded == null)
                return true;
            sign = loaded.GetComponent<Sign>() != null;
            SignPrefabs[prefab] = sign;
            return sign;
        }

        internal static string PlainText(string value)
        {
            return WarehouseText.PlainText(value);
        }

        internal static bool IsContainerSignsList(string raw)
        {
            // An ordinal substring test on the raw, unformatted text; null counts as empty and
            // returns false.
            return (raw ?? string.Empty).IndexOf("<i ls>", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// True only when the creator markers equal exactly CreatorMarkers.Warehouse; other
        /// combined markers do not count.
        /// </summary>
        private static bool PlacedByWarehouse(ServersideQoLZDO sign)
        {
            CreatorMarkers markers = default;
            return sign.IsModCreator(ref markers) && markers == CreatorMarkers.Warehouse;
        }

        /// <summary>
        /// The list marker is tested on the raw text, the other checks on plain text. A label needs
        /// at least one letter or digit and must match none of the four marker patterns.
        /// </summary>
        internal static bool IsLabelText(string raw)
        {
            var plain = PlainText(raw);
            return !IsContainerSignsList(raw)
                && !IsBlankLabel(plain)
                && !Marker.IsMatch(plain)
                && !IgnoreMarker.IsMatch(plain)
                && !DeleteMarker.IsMatch(plain)
                && !CleanMarker.IsMatch(plain);
        }

        /// <summary>
        /// Picks at most one sign per managed chest. The first candidate wins unless a later one
        /// has full text and the current one does not, e.g. (A, chest, false), (B, chest, true),
        /// (C, chest, true) gives B. Null chests and chests not in managed are skipped.
        /// </summary>
        internal static Dictionary<TChest, TSign> ChooseChestLabels<TChest, TSign>(
            IEnumerable<(TSign Sign, TChest Chest, bool FullText)> labels,
            ISet<TChest> managed)
            where TChest : class
        {
            var options = new Dictionary<TChest, (TSign Sign, bool Full)>();
            foreach (var label in labels)
            {
                var chest = label.Chest;
                if (chest == null || !managed.Contains(chest)) continue;
                if (!options.TryGetValue(chest, out var current) || (!current.Full && label.FullText))
                    options[chest] = (label.Sign, label.FullText);
            }
            return options.ToDictionary(x => x.Key, x => x.Value.Sign);
        }

        private static bool ContainerSignsLoaded =>
            BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(ContainerSignsGuid);

        /// <summary>
        /// Copies the chosen label sign's text onto its container; range2 is a squared distance,
        /// compared with Distance2.
        /// </summary>
        private void AdoptContainerSigns(List<ServersideQoLZDO> managed,
            List<ServersideQoLZDO> containers, float range2)
        {
            // Does nothing without the ContainerSigns plugin or with no managed containers.
            if (!ContainerSignsLoaded || managed.Count == 0) return;

            // Only label signs not placed by this warehouse count. Each is tied to its nearest
            // container within range.
            foreach (var pair in ChooseChestLabels(StorageSigns
                .Where(sign => IsLabelText(sign.Vars.GetText("") ?? string.Empty))
                .Where(sign => !PlacedByWarehouse(sign))
                .Select(sign => (Sign: sign,
                    Chest: containers
                        .Where(container => Distance2(sign, container) <= range2)
                        .OrderBy(container => Distance2(sign, container))
                        .FirstOrDefault(),
                    FullText: !ContainerSignText.IsContinuationChunk(sign.Vars.GetText("") ?? string.Empty))),
                new HashSet<ServersideQoLZDO>(managed)))
            {
                var value = pair.Value.Vars.GetText("") ?? string.Empty;
                // Skips containers whose text already matches, avoiding a needless ownership claim
                // and write.
                if (string.Equals(pair.Key.Vars.GetText("") ?? string.Empty, value, StringComparison.Ordinal)) continue;
                // The text is written only if ownership is held after the claim attempt; otherwise
                // the container is left for a later pass.
                if (!pair.Key.IsOwnerOrUnassigned()) pair.Key.ClaimOwnership();
                if (pair.Key.IsOwnerOrUnassigned()) pair.Key.Vars.SetText(value);
            }
        }

        /// <summary>
        /// Strips a trailing count, e.g. "Wood 25" gives "Wood", but only when the stripped name is
        /// a known alias and the full text is not. The regex needs the name to end with a
        /// non-digit, then whitespace and digits.
        /// </summary>
        internal static bool TryStripContentCount(string plain, out string name)
        {
            name = null;
            var match = Regex.Match((plain ?? string.Empty).Trim(), @"^(?<name>.*\D)\s+\d+$", RegexOptions.CultureInvariant);
            if (!match.Success) return false;
            var stripped = match.Groups["name"].Value.Trim();
            if (AliasOwners.ContainsKey(Normalize(plain)) || !AliasOwners.ContainsKey(Normalize(stripped))) return false;
            name = stripped;
            return true;
        }

        /// <summary>
        /// Text made only of symbols or spaces, such as "---", counts as blank.
        /// </summary>
        internal static bool IsBlankLabel(string value)
        {
            return string.IsNullOrWhiteSpace(value) || !value.Any(char.IsLetterOrDigit);
        }

        /// <summary>
        /// Returns true at once if this peer already owns the ZDO or it is unassigned; otherwise
        /// claims it and reports the re-checked state. A null state or ZDO gives false.
        /// </summary>
        private static bool Own(ContainerState state)
        {
            if (state?.ZDO == null) return false;
            if (state.ZDO.IsOwnerOrUnassigned()) return true;
            state.ZDO.ClaimOwnership();
            return state.ZDO.IsOwnerOrUnassigned();
        }

        /// <summary>
        /// Returns the number of items moved, or 0 when nothing moved. Example: max stack 50 and
        /// matching destination stacks of 30 and 45 give joinable 20 + 5 = 25; an 8x4 grid holding
        /// 10 items gives 22 free slots. TransferAmount combines these with the stack size and
        /// wanted count.
        /// </summary>
        private static int Move(ContainerState.IInventory source, ContainerState.IInventory destination,
            ItemDrop.ItemData item, int wanted)
        {
            // A max stack size of zero or less is treated as 1 so the room calculation stays
            // non-negative.
            var max = Math.Max(1, item.m_shared.m_maxStackSize);
            // Measure a whole collation, not each fragment independently.
            var joinable = destination.Items.Where(x => CanStack(x, item))
                .Sum(x => Math.Max(0, max - x.m_stack));
            var freeSlots = destination.Inventory.GetWidth() * destination.Inventory.GetHeight()
                - destination.Items.Count;
            var amount = WarehouseContainerPolicy.TransferAmount(item.m_stack, wanted, max, joinable, freeSlots);
            if (amount <= 0) return 0;
            // A clone is added so the source item keeps its own stack count until RemoveItem
            // adjusts it.
            var copy = item.Clone();
            copy.m_stack = amount;
            // AddItem itself performs the complete stacking logic; do not add a
            // second exact-match pass for the amount already represented above.
            if (!destination.Inventory.AddItem(copy)) return 0;
            // The source may have changed concurrently. Never delete what was not
            // added: undo and report no progress.
            if (!source.Inventory.RemoveItem(item, amount))
            {
                destination.Inventory.RemoveItem(copy, amount);
                return 0;
            }
            // Saves are queued only after both sides changed successfully.
            PendingInventorySaves.Add(destination);
            PendingInventorySaves.Add(source);
            return amount;
        }

        private static bool HasItem(ContainerState.IInventory inventory, ItemDrop.ItemData item)
        {
            // A null inventory reports false; any stack-compatible item counts, whatever its stack
            // size.
            return inventory != null && inventory.Items.Any(x => CanStack(x, item));
        }

        /// <summary>
        /// Items stack only when name, quality, world level, variant and custom data all match; a
        /// null item never matches.
        /// </summary>
        private static bool CanStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            return a != null && b != null && a.m_shared.m_name == b.m_shared.m_name
                && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel
                && a.m_variant == b.m_variant && Equal(a.m_customData, b.m_customData);
        }

        /// <summary>
        /// Two null dictionaries are equal through ReferenceEquals; one null or differing counts
        /// gives false, otherwise every key must map to an equal string.
        /// </summary>
        private static bool Equal(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Count != b.Count) return false;
            foreach (var pair in a)
                if (!b.TryGetValue(pair.Key, out var value) || value != pair.Value) return false;
            return true;
        }

        private List<ServersideQoLZDO> AllContainers()
        {
            // Distinct removes containers that appear in more than one group; a null map gives an
            // empty list.
            return _containers != null
                ? _containers.Values.SelectMany(x => x).Distinct().ToList()
                : new List<ServersideQoLZDO>();
        }

        /// <summary>
        /// Looks first in the per-cycle cache, then in the persistent index, and only then asks the
        /// registry, counting that as an inventory read. A null result is cached for the cycle but
        /// not stored in the persistent index, so a later cycle asks the registry again.
        /// </summary>
        private ContainerState.IInventory InventoryFor(ContainerRegistryProcessor registry,
            ServersideQoLZDO zdo)
        {
            if (zdo == null) return null;
            if (_cycleInventories != null && _cycleInventories.TryGetValue(zdo, out var cached))
                return cached;
            if (!_inventoryIndex.TryGetValue(zdo, out var inventory))
            {
                var state = registry.GetState(zdo);
                inventory = state?.GetInventory();
                if (inventory != null) _inventoryIndex[zdo] = inventory;
                _cycleInventoryReads++;
            }
            if (_cycleInventories != null) _cycleInventories[zdo] = inventory;
            return inventory;
        }

        private PerfWindow PerformanceWindow(string id)
        {
            // Windows are created lazily, with Since set to the current time.
            if (_performanceWindows.TryGetValue(id, out var cached)) return cached;
            cached = new PerfWindow { Since = WarehouseClock.UtcNow };
            _performanceWindows[id] = cached;
            return cached;
        }

        /// <summary>
        /// Stage times, reads, peers, ping and traffic keep the maximum seen in the window, quality
        /// keeps the minimum, and container, sign and store counts keep the last cycle's value.
        /// </summary>
        private void RecordPerformance(string id, bool awake, long elapsedMs)
        {
            var window = PerformanceWindow(id);
            window.Cycles++;
            if (awake) window.AwakeCycles++; else window.SleepingCycles++;
            window.TotalMs += elapsedMs;
            window.MaxMs = Math.Max(window.MaxMs, elapsedMs);
            window.TopologyMs = Math.Max(window.TopologyMs, _cycleTopologyMs);
            window.ClassifyMs = Math.Max(window.ClassifyMs, _cycleClassifyMs);
            window.DisplayMs = Math.Max(window.DisplayMs, _cycleDisplayMs);
            window.TransferMs = Math.Max(window.TransferMs, _cycleTransferMs);
            window.Containers = _cycleContainers;
            window.Signs = _cycleSigns;
            window.Stores = _cycleStores;
            window.InventoryReads = Math.Max(window.InventoryReads, _cycleInventoryReads);
            window.Peers = Math.Max(window.Peers, _cyclePeers);
            window.PingAverage = Math.Max(window.PingAverage, _cyclePingAverage);
            window.PingMaximum = Math.Max(window.PingMaximum, _cyclePingMaximum);
            window.LocalQualityMinimum = Math.Min(window.LocalQualityMinimum, _cycleLocalQualityMinimum);
            window.RemoteQualityMinimum = Math.Min(window.RemoteQualityMinimum, _cycleRemoteQualityMinimum);
            window.OutBytesPerSecond = Math.Max(window.OutBytesPerSecond, _cycleOutBytesPerSecond);
            window.InBytesPerSecond = Math.Max(window.InBytesPerSecond, _cycleInBytesPerSecond);

            // A cycle of 50 ms or more is logged as SLOW, at most once per 10 seconds per id; the
            // first slow cycle for an id always logs.
            if (elapsedMs >= 50L &&
                (!_slowSampleAt.TryGetValue(id, out var sampled) ||
                (WarehouseClock.UtcNow - sampled).TotalSeconds >= 10d))
            {
                _slowSampleAt[id] = WarehouseClock.UtcNow;
                AppendPerformance("SLOW", id, (awake ? "awake" : "sleeping") + " [" + _cycleDetail.ToString().Trim() + "]",
                    1, window.Skipped, elapsedMs, elapsedMs, _cycleTopologyMs, _cycleClassifyMs, _cycleDisplayMs,
                    _cycleTransferMs, _cycleContainers, _cycleSigns, _cycleStores, _cycleInventoryReads,
                    _cyclePeers, _cyclePingAverage, _cyclePingMaximum, _cycleLocalQualityMinimum,
                    _cycleRemoteQualityMinimum, _cycleOutBytesPerSecond, _cycleInBytesPerSecond);
            }

            // Summaries are written only after the window has spanned 30 seconds.
            if ((WarehouseClock.UtcNow - window.Since).TotalSeconds < 30d)
                return;
            AppendPerformance("SUMMARY", id, $"awake={window.AwakeCycles};sleeping={window.SleepingCycles}",
                window.Cycles, window.Skipped, window.Cycles == 0 ? 0 : (double)window.TotalMs / window.Cycles,
                window.MaxMs, window.TopologyMs, window.ClassifyMs, window.DisplayMs, window.TransferMs,
                window.Containers, window.Signs, window.Stores, window.InventoryReads,
                window.Peers, window.PingAverage, window.PingMaximum, window.LocalQualityMinimum,
                window.RemoteQualityMinimum, window.OutBytesPerSecond, window.InBytesPerSecond);
            // A fresh window replaces the old one, so every counter, Skipped included, restarts
            // from zero.
            _performanceWindows[id] = new PerfWindow { Since = WarehouseClock.UtcNow };
        }

        /// <summary>
        /// Allows one diagnostic per id every 30 seconds; the time is recorded only when true is
        /// returned, and the first call for an id is always true.
        /// </summary>
        private bool ShouldLogTransferDiagnostic(string id)
        {
            var now = WarehouseClock.UtcNow;
            if (_transferDiagnosticAt.TryGetValue(id, out var logged)
                && (now - logged).TotalSeconds < 30d)
                return false;
            _transferDiagnosticAt[id] = now;
            return true;
        }

        /// <summary>
        /// Writes one pipe-separated line; timestamps and decimal fields use the invariant culture
        /// so the columns parse the same way everywhere.
        /// </summary>
        private void AppendPerformance(string kind, string id, string state, int cycles, int skipped,
            double averageMs, long maximumMs, long topologyMs, long classifyMs, long displayMs,
            long transferMs, int containers, int signs, int stores, int inventoryReads,
            int peers, int pingAverage, int pingMaximum, float localQualityMinimum,
            float remoteQualityMinimum, float outBytesPerSecond, float inBytesPerSecond)
        {
            if (_performanceLogDisabled || string.IsNullOrWhiteSpace(_performanceLogPath)) return;
            try
            {
                var fields = string.Join(" | ", new[]
                {
                    WarehouseClock.UtcNow.ToString("O", CultureInfo.InvariantCulture), kind, id, state,
                    cycles.ToString(), skipped.ToString(), averageMs.ToString("0.0", CultureInfo.InvariantCulture),
                    maximumMs.ToString(), topologyMs.ToString(), classifyMs.ToString(), displayMs.ToString(),
                    transferMs.ToString(), containers.ToString(), signs.ToString(), stores.ToString(),
                    inventoryReads.ToString(), peers.ToString(), pingAverage.ToString(),
                    pingMaximum.ToString(), localQualityMinimum.ToString("0.000", CultureInfo.InvariantCulture),
                    remoteQualityMinimum.ToString("0.000", CultureInfo.InvariantCulture),
                    outBytesPerSecond.ToString("0", CultureInfo.InvariantCulture),
                    inBytesPerSecond.ToString("0", CultureInfo.InvariantCulture)
                });
                File.AppendAllText(_performanceLogPath, fields + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception e)
            {
                // After one failed write the log stays off for the rest of this instance's life,
                // so later cycles skip file work.
                _performanceLogDisabled = true;
                Logger.LogWarning("Warehouse performance log disabled after write failure: " + e.Message);
            }
        }

        private void CapturePeerMetrics()
        {
            // Neutral defaults come first, so without ZNet or after an exception the cycle reports
            // zero peers and traffic and a quality of 1.
            _cyclePeers = 0;
            _cyclePingAverage = _cyclePingMaximum = 0;
            _cycleLocalQualityMinimum = _cycleRemoteQualityMinimum = 1f;
            _cycleOutBytesPerSecond = _cycleInBytesPerSecond = 0f;
            if (ZNet.instance == null) return;
            try
            {
                ZNet.instance.GetNetStats(out float localQuality, out float remoteQuality, out int ping,
                    out float outBytes, out float inBytes);
                _cyclePeers = Math.Max(0, ZNet.instance.GetNrOfPlayers());
                // GetNetStats reports a single ping, so average and maximum get the same value,
                // clamped at zero.
                _cyclePingAverage = _cyclePingMaximum = Math.Max(0, ping);
                _cycleLocalQualityMinimum = localQuality;
                _cycleRemoteQualityMinimum = remoteQuality;
                _cycleOutBytesPerSecond = Math.Max(0f, outBytes);
                _cycleInBytesPerSecond = Math.Max(0f, inBytes);
            }
            catch
            {
            }
        }

        private static float Distance2(ServersideQoLZDO a, ServersideQoLZDO b)
        {
            // A squared distance avoids a square root; callers compare it with a squared range.
            return (a.ZDO.GetPosition() - b.ZDO.GetPosition()).sqrMagnitude;
        }

        /// <summary>
        /// Awake when any non-null peer is within distance of any non-null cell; a null peer list
        /// gives false. For distance 20 the test is sqrMagnitude &lt;= 400.
        /// </summary>
        private static bool IsPanelAwake(IReadOnlyList<Peer> peers, IEnumerable<ServersideQoLZDO> cells, float distance)
        {
            if (peers == null) return false;
            var distance2 = distance * distance;
            var positions = cells.Where(cell => cell != null)
                .Select(cell => cell.ZDO.GetPosition()).ToList();
            return peers.Any(peer => peer != null && positions.Any(position => (peer.RefPos - position).sqrMagnitude <= distance2));
        }
    }
}
