/*
 * Keeps a live index of the world's containers and signs and uses it to read chests and sign text,
 * choose which sign labels a chest, move item stacks between inventories and log per-cycle
 * performance. EnsureWorldIndex builds the index from the private ZDOMan object dictionary. It
 * hooks object destruction and, once per process, patches object creation, so the index is told
 * about both. The static fields _worldIndex and _worldObjects are shared by every instance and
 * read by the static hooks. Inventories are cached per displays pass. RecordPerformance folds each
 * cycle's _cycle* counters into a window per id, and AppendPerformance writes those windows to a
 * pipe-separated log file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using HarmonyLib;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;
using Logger = ServersideQoL.Logger;

namespace BririVel;

public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
{
    /// <summary>
    /// Uses the drop prefab's name when there is one, falls back to the shared display name, and
    /// returns an empty string for a null item.
    /// </summary>
    private static string ItemName(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : item?.m_shared?.m_name ?? string.Empty;

    internal static string Normalize(string value)
    {
        var result = new StringBuilder();
        // The lazy pattern strips each tag separately, the text is lowercased invariantly, and
        // only letters and digits are kept, so "<b>Iron Ore</b>!" becomes "ironore".
        // TryStripContentCount compares alias keys in this form.
        foreach (var character in Regex.Replace(value ?? string.Empty, "<.*?>", string.Empty).ToLowerInvariant())
            if (char.IsLetterOrDigit(character))
                result.Append(character);
        return result.ToString();
    }

    // Container and sign membership follows ZDO creation/destruction events instead of
    // walking the whole world each cycle. The index is rebuilt when the ZDOMan instance changes.
    private void EnsureWorldIndex()
    {
        // '&&' binds tighter than '||', so this returns when there is no manager, or when an index
        // exists and already belongs to this manager. A new ZDOMan instance forces a rebuild.
        if (ZDOMan.instance is not { } manager || _worldIndex is not null && ReferenceEquals(_worldIndexOwner, manager))
            return;
        // Detaches the old manager's destroy event so it stops feeding the index that replaces it.
        if (_worldIndexOwner is not null)
            _worldIndexOwner.m_onZDODestroyed -= OnWorldObjectDestroyed;
        // Reads the private dictionary by reflection; it is null when the field is missing, and
        // world reads then stay off.
        _worldObjects = ObjectsByIdField?.GetValue(manager) as Dictionary<ZDOID, ZDO>;
        if (_worldObjects is null)
            Logger.LogError("ZDOMan.m_objectsByID not found: world-wide warehouse reads (topology, stock of other warehouses) are off.");
        // The source delegate is evaluated lazily and yields nothing while the dictionary is
        // missing. The liveness, container and sign predicates decide what the index keeps.
        _worldIndex = new WorldObjectIndex(
            () => (IEnumerable<ZDO>)_worldObjects?.Values ?? Array.Empty<ZDO>(),
            IsLiveWorldObject,
            zdo => IsContainerPrefab(zdo.GetPrefab()),
            IsSignObject);
        _worldIndexOwner = manager;
        manager.m_onZDODestroyed += OnWorldObjectDestroyed;
        // The patch only matters for telling the index whether it can rely on creation events;
        // FollowsCreations carries that result.
        PatchWorldObjectCreation();
        _worldIndex.FollowsCreations = _followsCreations;
    }

    private void PatchWorldObjectCreation()
    {
        if (_creationPatchTried)
            return;
        // Set before trying, so a failed lookup or patch is not retried on the next rebuild.
        _creationPatchTried = true;
        try
        {
            // Matches the non-public overload by its exact parameter types; any other signature
            // yields null.
            var method = typeof(ZDOMan).GetMethod(
                "CreateNewZDO",
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                new[] { typeof(ZDOID), typeof(Vector3), typeof(int) },
                null);
            if (method is null)
            {
                Logger.LogError("ZDOMan.CreateNewZDO(ZDOID, Vector3, int) not found: world-wide warehouse reads walk every object in the world.");
                return;
            }
            // Harmony passes the patched method's return value to the postfix parameter named
            // __result, which is the newly created ZDO.
            new Harmony("Example.BririVelPlus").Patch(
                method,
                postfix: new HarmonyMethod(typeof(WarehouseProcessor), nameof(OnWorldObjectCreated)));
            // Reached only when Patch did not throw, so a failed patch leaves the index walking
            // objects.
            _followsCreations = true;
        }
        catch (Exception exception)
        {
            Logger.LogError("Following created objects failed: world-wide warehouse reads walk every object in the world. " + exception);
        }
    }

    /// <summary>
    /// Static because it is a Harmony postfix. Creations before the index exists are ignored.
    /// </summary>
    internal static void OnWorldObjectCreated(ZDO __result) => _worldIndex?.Created(__result);

    private static void OnWorldObjectDestroyed(ZDO zdo) => _worldIndex?.Destroyed(zdo);

    // Only the dictionary's current objects count — a stale ZDO object kept alive past
    // destruction is not the one registered under its id.
    private static bool IsLiveWorldObject(ZDO zdo)
        => _worldObjects is not null
           && _worldObjects.TryGetValue(zdo.m_uid, out var current)
           && ReferenceEquals(current, zdo);

    private bool ReadWorldChestsAndSigns(List<ZDO> chests, List<PersistedSign> signs)
    {
        EnsureWorldIndex();
        // Returns false and leaves both lists untouched when the object dictionary could not be
        // read.
        if (_worldObjects is null)
            return false;
        // Chests go straight into the caller's list, while signs go into the _worldSigns field
        // buffer so their text can be checked first.
        _worldIndex.Read(chests, _worldSigns);
        foreach (var sign in _worldSigns)
        {
            var raw = sign.GetString(ZDOVars.s_text, string.Empty);
            // Signs with blank text are dropped, and the stored text has its tags removed.
            if (!string.IsNullOrWhiteSpace(raw))
                signs.Add(new(sign, PlainText(raw)));
        }
        return true;
    }

    private static bool IsSignObject(ZDO zdo)
    {
        var prefab = zdo.GetPrefab();
        // Results are cached per prefab hash.
        if (SignPrefabs.TryGetValue(prefab, out var sign))
            return sign;
        var reference = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        // A prefab that cannot be resolved, for example before ZNetScene exists, counts as a sign
        // and is not cached, so it is checked again later.
        if (reference == null)
            return true;
        sign = reference.GetComponent<Sign>() != null;
        SignPrefabs[prefab] = sign;
        return sign;
    }

    internal static string PlainText(string value) => Regex.Replace(value ?? string.Empty, "<.*?>", string.Empty);

    /// <summary>
    /// Ordinal search for the literal "&lt;i ls&gt;" marker in the raw text, tags included.
    /// </summary>
    internal static bool IsContainerSignsList(string raw) => (raw ?? string.Empty).IndexOf("<i ls>", StringComparison.Ordinal) >= 0;

    /// <summary>
    /// True only for signs whose mod creator marker is the Warehouse one.
    /// </summary>
    private static bool PlacedByWarehouse(ServersideQoLZDO sign) => sign.IsModCreator(out var creator) && creator == CreatorMarkers.Warehouse;

    internal static bool IsLabelText(string raw)
    {
        var plain = PlainText(raw);
        // The list marker is checked on the raw text because stripping tags would remove it. The
        // blank check and the four markers are tested on the plain text.
        return !IsContainerSignsList(raw)
               && !IsBlankLabel(plain)
               && !Marker.IsMatch(plain)
               && !IgnoreMarker.IsMatch(plain)
               && !DeleteMarker.IsMatch(plain)
               && !CleanMarker.IsMatch(plain);
    }

    internal static Dictionary<TChest, TSign> ChooseChestLabels<TChest, TSign>(IEnumerable<(TSign Sign, TChest Chest, bool Warehouse)> labels, ISet<TChest> managed)
        where TChest : class
    {
        // Per chest, the first sign seen wins until a warehouse sign arrives, and only the first
        // warehouse sign replaces it. For signs A (plain), B (warehouse) and C (warehouse) on one
        // chest, B wins.
        var candidates = new Dictionary<TChest, (TSign Sign, bool Warehouse)>();
        foreach (var (sign, chest, warehouse) in labels)
        {
            // Signs with no nearby chest, or whose chest is not managed, are dropped.
            if (chest is null || !managed.Contains(chest))
                continue;
            if (!candidates.TryGetValue(chest, out var current) || !current.Warehouse && warehouse)
                candidates[chest] = (sign, warehouse);
        }
        return candidates.ToDictionary(x => x.Key, x => x.Value.Sign);
    }

    private static bool ContainerSignsLoaded => Chainloader.PluginInfos.ContainsKey(ContainerSignsGuid);

    private void AdoptContainerSigns(List<ServersideQoLZDO> managed, List<ServersideQoLZDO> containers, float range2)
    {
        // Does nothing unless the ContainerSigns plugin is loaded and at least one container is
        // managed.
        if (!ContainerSignsLoaded || managed.Count == 0)
            return;
        // Each storage sign not placed by the warehouse and read as the DataAdopted zone is paired
        // with its nearest container. range2 is a squared distance compared with Distance2. A sign
        // with no container in range pairs with null and is discarded by ChooseChestLabels.
        foreach (var pair in ChooseChestLabels(
                     StorageSigns
                         .Where(sign => !PlacedByWarehouse(sign))
                         .Where(sign => ReadCanonicalZone(sign, sign.Vars.GetText("") ?? string.Empty) == signZone.DataAdopted)
                         .Select(sign => (
                             Sign: sign,
                             Chest: containers.Where(chest => Distance2(sign, chest) <= range2)
                                 .OrderBy(chest => Distance2(sign, chest))
                                 .FirstOrDefault(),
                             Warehouse: sign.Vars.HasText(warehouseSignSignature))),
                     new HashSet<ServersideQoLZDO>(managed)))
        {
            var value = pair.Value.Vars.GetText("") ?? string.Empty;
            // Skips chests that already show the same text, so unchanged labels cause no writes.
            if (string.Equals(pair.Key.Vars.GetText("") ?? string.Empty, value, StringComparison.Ordinal))
                continue;
            // Writes only if the ownership check passes after the claim attempt.
            if (!pair.Key.IsOwnerOrUnassigned())
                pair.Key.ClaimOwnership();
            if (pair.Key.IsOwnerOrUnassigned())
                pair.Key.Vars.SetText(value);
        }
    }

    /// <summary>
    /// Strips a trailing item count from a sign label only when the label without the count is
    /// a managed room's alias and the whole label is not. A room may legitimately contain
    /// trailing digits, so the count cannot be stripped unconditionally.
    /// </summary>
    internal static bool TryStripContentCount(string plain, out string name)
    {
        name = null;
        // The name must end in a non-digit and be followed by whitespace and digits, so "Iron Ore
        // 12" splits into "Iron Ore" and 12, while "Room2" does not match.
        var match = Regex.Match((plain ?? string.Empty).Trim(), @"^(?<name>.*\D)\s+\d+$", RegexOptions.CultureInvariant);
        if (!match.Success)
            return false;
        var stripped = match.Groups["name"].Value.Trim();
        // A label that is itself an alias stays whole; for example, "Smelter 2" is kept when it
        // names a room.
        if (AliasOwners.ContainsKey(Normalize(plain)) || !AliasOwners.ContainsKey(Normalize(stripped)))
            return false;
        name = stripped;
        return true;
    }

    /// <summary>
    /// A value with no letter or digit, such as "---", counts as blank.
    /// </summary>
    internal static bool IsBlankLabel(string value) => string.IsNullOrWhiteSpace(value) || !value.Any(char.IsLetterOrDigit);

    /// <summary>
    /// Claims ownership when needed and reports whether this side owns the container, or it is
    /// unassigned, after the attempt.
    /// </summary>
    private static bool Own(ContainerState state)
    {
        if (state.ZDO.IsOwnerOrUnassigned())
            return true;
        state.ZDO.ClaimOwnership();
        return state.ZDO.IsOwnerOrUnassigned();
    }

    private static int Move(
        ContainerState.IInventory source,
        ContainerState.IInventory destination,
        ItemDrop.ItemData item,
        int wanted)
    {
        var maximum = Math.Max(1, item.m_shared.m_maxStackSize);
        // Sums the free room in stacks that can take the item; with a maximum of 50 and stacks of
        // 30 and 45 that is 20 + 5 = 25.
        var compatibleSpace = destination.Items
            .Where(x => CanStack(x, item))
            .Sum(x => Math.Max(0, maximum - x.m_stack));
        // Grid size minus occupied slots; a 5x4 inventory holding 2 items has 18 empty slots.
        var emptySlots = destination.Inventory.GetWidth() * destination.Inventory.GetHeight()
                         - destination.Items.Count;
        var amount = WarehouseContainerPolicy.TransferAmount(
            item.m_stack,
            wanted,
            maximum,
            compatibleSpace,
            emptySlots);
        if (amount <= 0)
            return 0;
        // A clone carries the amount, so the source item is untouched until the removal below.
        var clone = item.Clone();
        clone.m_stack = amount;
        if (!destination.Inventory.AddItem(clone))
            return 0;
        // When removal from the source fails, the added clone is taken back out of the destination
        // so items are not duplicated.
        if (!source.Inventory.RemoveItem(item, amount))
        {
            destination.Inventory.RemoveItem(clone, amount);
            return 0;
        }
        // Both inventories are queued for saving only after a successful move.
        PendingInventorySaves.Add(destination);
        PendingInventorySaves.Add(source);
        return amount;
    }

    private static bool HasItem(ContainerState.IInventory inventory, ItemDrop.ItemData item)
        => inventory is not null && inventory.Items.Any(x => CanStack(x, item));

    /// <summary>
    /// Items stack when they share a shared name, quality, world level, variant and equal custom
    /// data; the prefab name is not compared.
    /// </summary>
    private static bool CanStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a is not null
           && b is not null
           && a.m_shared.m_name == b.m_shared.m_name
           && a.m_quality == b.m_quality
           && a.m_worldLevel == b.m_worldLevel
           && a.m_variant == b.m_variant
           && Equal(a.m_customData, b.m_customData);

    // Reads a container's inventory once, keeps it in the index and reuses it for the
    // rest of the current displays pass.
    private ContainerState.IInventory InventoryFor(
        ContainerRegistryProcessor registry,
        ServersideQoLZDO zdo)
    {
        if (zdo is null)
            return null;
        // When a pass cache exists it is checked first, including null entries, so a container
        // without an inventory is not read twice in one pass.
        if (_cycleInventories is not null && _cycleInventories.TryGetValue(zdo, out var reused))
            return reused;
        // _inventoryIndex keeps only non-null inventories, so a failed read is retried in a later
        // pass. Every miss here counts as a read.
        if (!_inventoryIndex.TryGetValue(zdo, out var inventory))
        {
            inventory = registry.GetState(zdo)?.GetInventory();
            if (inventory is not null)
                _inventoryIndex[zdo] = inventory;
            _cycleInventoryReads++;
        }
        if (_cycleInventories is not null)
            _cycleInventories[zdo] = inventory;
        return inventory;
    }

    private PerfWindow PerformanceWindow(string id)
    {
        if (_performanceWindows.TryGetValue(id, out var window))
            return window;
        // A new window starts timing from its creation.
        window = new() { Since = WarehouseClock.UtcNow };
        _performanceWindows[id] = window;
        return window;
    }

    private void RecordPerformance(string id, bool awake, long elapsedMs)
    {
        var window = PerformanceWindow(id);
        ++window.Cycles;
        // Phase times and network peaks keep their maximum, qualities their minimum, and
        // container, sign and store counts the latest cycle's value.
        if (awake) ++window.AwakeCycles; else ++window.SleepingCycles;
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
        // A cycle of 50 ms or more logs a SLOW line, at most once per 10 seconds per id; the first
        // slow cycle for an id always logs.
        if (elapsedMs >= 50L && (!_slowSampleAt.TryGetValue(id, out var when) || (WarehouseClock.UtcNow - when).TotalSeconds >= 10))
        {
            _slowSampleAt[id] = WarehouseClock.UtcNow;
            AppendPerformance("SLOW", id, awake ? "awake" : "sleeping", 1, window.Skipped, elapsedMs, elapsedMs,
                _cycleTopologyMs, _cycleClassifyMs, _cycleDisplayMs, _cycleTransferMs,
                _cycleContainers, _cycleSigns, _cycleStores, _cycleInventoryReads,
                _cyclePeers, _cyclePingAverage, _cyclePingMaximum, _cycleLocalQualityMinimum,
                _cycleRemoteQualityMinimum, _cycleOutBytesPerSecond, _cycleInBytesPerSecond);
        }
        // After 30 seconds the window is written as a SUMMARY with the average TotalMs / Cycles (3
        // cycles totalling 90 ms gives 30.0), then replaced by a fresh window.
        if ((WarehouseClock.UtcNow - window.Since).TotalSeconds >= 30)
        {
            AppendPerformance("SUMMARY", id, $"awake={window.AwakeCycles};sleeping={window.SleepingCycles}",
                window.Cycles, window.Skipped,
                window.Cycles == 0 ? 0 : (double)window.TotalMs / window.Cycles, window.MaxMs,
                window.TopologyMs, window.ClassifyMs, window.DisplayMs, window.TransferMs,
                window.Containers, window.Signs, window.Stores, window.InventoryReads,
                window.Peers, window.PingAverage, window.PingMaximum, window.LocalQualityMinimum,
                window.RemoteQualityMinimum, window.OutBytesPerSecond, window.InBytesPerSecond);
            _performanceWindows[id] = new() { Since = WarehouseClock.UtcNow };
        }
    }

    private bool ShouldLogTransferDiagnostic(string id)
    {
        var now = WarehouseClock.UtcNow;
        // Allows one diagnostic per id every 30 seconds, and the time is recorded only when one is
        // allowed.
        if (_transferDiagnosticAt.TryGetValue(id, out var when) && (now - when).TotalSeconds < 30)
            return false;
        _transferDiagnosticAt[id] = now;
        return true;
    }

    private void AppendPerformance(
        string kind, string id, string state, int cycles, int skipped, double averageMs, long maximumMs,
        long topologyMs, long classifyMs, long displayMs, long transferMs,
        int containers, int signs, int stores, int inventoryReads,
        int peers, int pingAverage, int pingMaximum, float localQualityMinimum,
        float remoteQualityMinimum, float outBytesPerSecond, float inBytesPerSecond)
    {
        // The first write failure disables the log for the rest of the session.
        if (_performanceLogDisabled || string.IsNullOrWhiteSpace(_performanceLogPath))
            return;
        try
        {
            var invariant = CultureInfo.InvariantCulture;
            // Fields are joined with " | ", the timestamp uses the "O" round-trip format, and
            // fractional values use the invariant culture.
            var line = string.Join(" | ",
                WarehouseClock.UtcNow.ToString("O", invariant), kind, id, state, cycles.ToString(), skipped.ToString(),
                averageMs.ToString("0.0", invariant), maximumMs.ToString(), topologyMs.ToString(), classifyMs.ToString(), displayMs.ToString(), transferMs.ToString(),
                containers.ToString(), signs.ToString(), stores.ToString(), inventoryReads.ToString(),
                peers.ToString(), pingAverage.ToString(), pingMaximum.ToString(), localQualityMinimum.ToString("0.000", invariant),
                remoteQualityMinimum.ToString("0.000", invariant), outBytesPerSecond.ToString("0", invariant), inBytesPerSecond.ToString("0", invariant));
            File.AppendAllText(_performanceLogPath, line + Environment.NewLine, Encoding.UTF8);
        }
        catch (Exception exception)
        {
            _performanceLogDisabled = true;
            Logger.LogWarning("Warehouse performance log disabled after write failure: " + exception.Message);
        }
    }

    // Collects the game's network statistics only. The measurement
    // never opens a connection, sends an RPC, or changes peer quality.
    private void CapturePeerMetrics(IReadOnlyList<Peer> peers)
    {
        // Reset first, so a missing ZNet or a failing call leaves zero peers and traffic and
        // qualities of 1.
        _cyclePeers = 0;
        _cyclePingAverage = _cyclePingMaximum = 0;
        _cycleLocalQualityMinimum = _cycleRemoteQualityMinimum = 1f;
        _cycleOutBytesPerSecond = _cycleInBytesPerSecond = 0f;
        if (ZNet.instance == null)
            return;
        try
        {
            ZNet.instance.GetNetStats(out var localQuality, out var remoteQuality,
                out var ping, out var outBytes, out var inBytes);
            _cyclePeers = Math.Max(0, ZNet.instance.GetNrOfPlayers());
            // GetNetStats reports a single ping, so the average and the maximum both take it;
            // negative values are clamped to 0.
            _cyclePingAverage = _cyclePingMaximum = Math.Max(0, ping);
            _cycleLocalQualityMinimum = localQuality;
            _cycleRemoteQualityMinimum = remoteQuality;
            _cycleOutBytesPerSecond = Math.Max(0f, outBytes);
            _cycleInBytesPerSecond = Math.Max(0f, inBytes);
        }
        catch
        {
            // No gameplay action depends on network statistics.
        }
    }

    private void DeleteLegacyLog(string path, string kind)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            // A missing file is not an error, and any deletion failure is logged as a warning
            // rather than thrown.
            if (!File.Exists(path))
                return;
            File.Delete(path);
            Logger.LogInfo($"Removed legacy warehouse {kind} log: {path}");
        }
        catch (Exception exception)
        {
            Logger.LogWarning($"Could not remove legacy warehouse {kind} log '{path}': {exception.Message}");
        }
    }

    private static bool Equal(Dictionary<string, string> a, Dictionary<string, string> b)
    {
        // The same reference, including both null, counts as equal. Otherwise the counts must
        // match and each key must map to the same string, so {a:1} and {a:2} differ.
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null || a.Count != b.Count) return false;
        foreach (var item in a)
            if (!b.TryGetValue(item.Key, out var value) || value != item.Value) return false;
        return true;
    }

    private List<ServersideQoLZDO> AllContainers()
        => _containers is null ? new() : _containers.Values.SelectMany(x => x).Distinct().ToList();

    private static float Distance2(ServersideQoLZDO a, ServersideQoLZDO b)
        => (a.ZDO.GetPosition() - b.ZDO.GetPosition()).sqrMagnitude;

    // A panel is awake when any peer is within the given distance of one of its cells.
    private static bool IsPanelAwake(IReadOnlyList<Peer> peers, IEnumerable<ServersideQoLZDO> cells, float distance)
    {
        if (peers is null)
            return false;
        // Compares squared distances; null cells are skipped, and a panel with no cells is never
        // awake.
        var distance2 = distance * distance;
        var positions = cells.Where(cell => cell is not null).Select(cell => cell.ZDO.GetPosition()).ToList();
        return peers.Any(peer =>
            peer is not null && positions.Any(position => (peer.RefPos - position).sqrMagnitude <= distance2));
    }
}
