/*
 * Tracks warehouses built from signs and nearby containers, and keeps the per-world state that
 * their processing relies on. Initialize clears every collection, resets the performance log,
 * reloads last-known stock from a tab-separated cache file and subscribes to registry container
 * changes and world-save events. OnContainerChanged marks affected warehouses dirty and schedules
 * their signs for reprocessing. SaveStockCache writes the stock snapshots back in the same format
 * that InitializeStockCache reads. WarehouseId resolves the warehouse a sign belongs to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using ServersideQoL;
using ServersideQoL.Processors;
using BririVel;
using static ServersideQoL.Processors.ContainerState;
using ServersideQoL.Utilities;
using UnityEngine;

namespace BririVel
{
[Processor("1f3823e7-1db0-4857-b8b8-e377bd8cd191")]
[RunAfter<ContainerRegistryProcessor>]
public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
{
        private const int BoardColumns = 4;
        private const int BoardRows = 4;
        /// <summary>
        /// With four columns and four rows the board has 16 cells.
        /// </summary>
        private const int BoardCellCount = BoardColumns * BoardRows;
        /// <summary>
        /// 16 - 4 = 12 cells per page, so four board cells are never filled by paged entries.
        /// </summary>
        private const int BoardPageSize = BoardCellCount - 4;
        /// <summary>
        /// Index 12 is the first of the last four cells, the ones outside a page.
        /// </summary>
        private const int BoardAnchorCell = BoardCellCount - 4;

        private const int StatsColumns = 4;
        private const int StatsRows = 4;
        private const int StatsCellCount = StatsColumns * StatsRows;
        /// <summary>
        /// Same layout as the stock board: 16 cells, anchor at index 12.
        /// </summary>
        private const int StatsAnchorCell = StatsCellCount - 4;

        /// <summary>
        /// Static, so Initialize does not reset it.
        /// </summary>
        private static bool _germanNamesLoaded;

        private SectorDictionary<HashSet<ServersideQoLZDO>> _containers;
        private NetworkOverview _networkOverview;
        private DateTime _networkOverviewAt;
        private List<ServersideQoLZDO> _storageSigns;
        private HashSet<ServersideQoLZDO> _localStorage;
        private DateTime _globalInputValidationAt;
        private DateTime _worldStockRefreshAt;
        /// <summary>
        /// Entries are dropped in OnContainerChanged, so a changed container's inventory is not
        /// reused from this map.
        /// </summary>
        private Dictionary<ServersideQoLZDO, IInventory> _cycleInventories;
        private string _performanceLogPath;
        private string _stockCachePath;
        private bool _performanceLogDisabled;
        /// <summary>
        /// The per-cycle counters and timings below line up with the columns written in the
        /// performance log header.
        /// </summary>
        private int _cycleContainers;
        private int _cycleSigns;
        private int _cycleStores;
        private int _cycleInventoryReads;
        private long _cycleTopologyMs;
        private long _cycleClassifyMs;
        private long _cycleDisplayMs;
        private long _cycleTransferMs;
        private int _cyclePeers;
        private int _cyclePingAverage;
        private int _cyclePingMaximum;
        private float _cycleLocalQualityMinimum;
        private float _cycleRemoteQualityMinimum;
        private float _cycleOutBytesPerSecond;
        private float _cycleInBytesPerSecond;
        internal const int MaxWildcardItems = 10; // patch 10: craft wildcards
        private Stopwatch _markWatch;
        private double _markLast;
        private const double StatsWriteSeconds = 60;
        private double _warmSpentMs;
        private Type _warmStateType;
        private System.Reflection.FieldInfo _warmInventoryField;
        private bool _warmReflectionFailed;
        private const int WarmUpThreshold = 48;
        private const double WarmUpBudgetMs = 4.0;
        private const double WarmUpMaxSeconds = 3.0;
        private const double WarmUpRearmSeconds = 60.0;

        /// <summary>
        /// GetStableHashCode gives the same value for the same string in every run, unlike
        /// string.GetHashCode.
        /// </summary>
        private static int KeyHash(string key) => key.GetStableHashCode();

        /// <summary>
        /// The ASCII unit separator control character.
        /// </summary>
        private const string LabelSeparator = "\u001f";
        private const float HelpSignRange = 2.5f;
        private const string ChestRequestKey = "BririVel.ChestRequestWarehouse";   // patch 9
        private const string ChestInfoKey = "BririVel.ChestInfoWarehouse";         // patch 9
        private const string ChestTargetsKey = "BririVel.ChestRequestTargets";
        private const float ChestSignRange = 1.6f;

        // World object index: every registered instance, indexed by ZDOID.
        private static WorldObjectIndex _worldIndex;
        private static ZDOMan _worldIndexOwner;
        private static Dictionary<ZDOID, ZDO> _worldObjects;
        private static bool _creationPatchTried;
        private static bool _followsCreations;

        private const string ContainerSignsGuid = "ArgusMagnus.ServersideQoL.ContainerSigns";

        /// <summary>
        /// Falls back to all signs while _storageSigns is null, which Initialize guarantees right
        /// after a reset.
        /// </summary>
        private IEnumerable<ServersideQoLZDO> StorageSigns => _storageSigns ?? (IEnumerable<ServersideQoLZDO>)_signs;

        protected override void Initialize()
        {
            _signs.Clear();
            _requestClearAt.Clear();
            _orphanBoardSeenAt.Clear();
            _boardControls.Clear();
            _helpPendingAt.Clear();
            _boardEnsurePendingAt.Clear();
            _boardReadyGroups.Clear();
            _statsEnsurePendingAt.Clear();
            _statsReadyGroups.Clear();
            _statsControls.Clear();
            _deliveryNotices.Clear();
            _boardVisits.Clear();
            _networkOverview = null;
            _networkOverviewDirty = true;
            _warehouseNextRun.Clear();
            _warehousesRunning.Clear();
            _warehousesDirty.Clear();
            _knownNodes.Clear();
            _validatedTopologyParts.Clear();
            _lastAwake.Clear();
            _lastCompleted.Clear();
            _spatialLookups.Clear();
            _storageSigns = null;
            _localStorage = null;
            _slowCycleLoggedAt.Clear();
            _slowSampleAt.Clear();
            _performanceWindows.Clear();
            _panelPositions.Clear();
            // Replaced with a new list rather than cleared, unlike the other collections.
            _acceptedWarehouseIds = new List<string>();
            _boardAnchors.Clear();
            _quarantineReported.Clear();
            _noSpace.Clear();
            _noSpaceNotices.Clear();
            _skipReported.Clear();
            _statsCache.Clear();
            _warehouseStockSnapshots.Clear();
            _warehouseStockTimes.Clear();
            _freshlyReadWarehouses.Clear();
            _globalInputErrors.Clear();
            // MinValue makes the first time-based check due at once.
            _globalInputValidationAt = DateTime.MinValue;
            _worldStockRefreshAt = DateTime.MinValue;
            _requestSearchNotices.Clear();
            _inventoryIndex.Clear();
            _warmQueue.Clear();
            _warmQueued.Clear();
            _warmDeadline.Clear();
            _warmArmedAt.Clear();
            _decodedContainers.Clear();
            // The stock cache loads after _warehouseStockSnapshots and _warehouseStockTimes are
            // cleared above, so the loaded entries survive.
            InitializePerformanceLog();
            InitializeStockCache();
            EnsureWorldIndex();

            var registry = Instance<ContainerRegistryProcessor>();
            _containers = registry.GetContainers(100);
            // Removing the handler before adding it means a repeated Initialize leaves exactly one
            // subscription, not two calls per change.
            registry.ContainerChanged -= OnContainerChanged;
            registry.ContainerChanged += OnContainerChanged;
            // Same remove-then-add pattern for the world-save event.
            ZNet.WorldSaveStarted -= OnWorldSaveStarted;
            ZNet.WorldSaveStarted += OnWorldSaveStarted;
            WarehouseLocalization.Initialize(message => Logger.LogInfo(message));
            LoadGermanNames();
            Logger.LogInfo("BririVel Plus 1.1.0: localization, configurable capacity alerts, player-safe input ownership, solo-friendly visit deltas, target stock shopping list, delivery confirmation, automatic IN help sign, interactive rotating 4x4 stock board, rolling 4x4 statistics board, persistent linked automatic signs, safe transfers and multi-item withdrawal initialized; "
                + GermanNames.Count + " EN/DE item names loaded; based on BririVel 2.0.3, build plus-1.1.0.");
            Logger.LogInfo("Performance revision plus-1.1.0: memoized sign/label text, per-type item aliases, warehouse-scoped change events, cached panel positions, throttled statistics writes, world index for read-only stock queries, inventory warm-up.");
            Logger.LogInfo("Local patch 10: craft accepts * wildcards; patch 9: BririVel owns chest signs inside a warehouse " +
                "(ContainerSigns contents lists are adopted as labels, 'Item 123' labels mean Item); " +
                "patch 8: one save per chest per cycle; " +
                "patch 7: faster world scans; " +
                "patch 6: craft also covers hammer/hoe/cultivator pieces; " +
                "patch 5: REQ/INFO links and help sign survive ContainerSigns sign recreation, " +
                "craft REQ (craft <item> [lvl N] [xN]), wildcard REQ (*), sign-only IN/OUT marker scan, " +
                "stale IN lock release (owner-based).");
        }

        /// <summary>
        /// Returns false for every object, so this processor never claims one exclusively.
        /// </summary>
        protected override bool ClaimExclusive(ServersideQoLZDO zdo) => false;

        /// <summary>
        /// A null container means "anything may have changed" and marks every known warehouse
        /// dirty.
        /// </summary>
        private void OnContainerChanged(ServersideQoLZDO changed, ContainerState state)
        {
            // Any container change invalidates the network overview, whichever warehouse is
            // affected.
            _networkOverviewDirty = true;

            // A chest change only touches warehouses whose INPUT radius contains
            // the changed container. While no warehouse is known yet, every
            // signed warehouse is marked instead.
            if (!(changed is null))
            {
                // Removing the cached inventory forces the next read of this container to fetch
                // fresh contents.
                _inventoryIndex.Remove(changed);
                _cycleInventories?.Remove(changed);
            }
            if (_knownNodes.Count > 0)
            {
                // The loop walks a copy of the node values, so the dictionary can change during
                // the loop without breaking enumeration. Squared distances avoid a square root.
                // With radius 10, a container 8 away gives 64 <= 100 and marks the warehouse
                // dirty. HashSet.Add returns false for an id already dirty, so each warehouse is
                // scheduled only once until it leaves the dirty set.
                foreach (var node in _knownNodes.Values.ToArray())
                    if (changed is null || Distance2(changed, node.Input) <= node.Radius * node.Radius)
                        if (_warehousesDirty.Add(node.Id))
                            ScheduleReprocessing(node.Sign, 0.5f);
                // Once nodes are known, signs without a node are not marked here.
                return;
            }

            // Case-insensitive, so signs reading "Main" and "main" count as one warehouse and only
            // the first such sign is scheduled.
            var queued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var sign in _signs)
            {
                string id = WarehouseId(sign);
                // Signs with no resolvable id are skipped.
                if (string.IsNullOrWhiteSpace(id) || !queued.Add(id)) continue;
                if (_warehousesDirty.Add(id))
                    ScheduleReprocessing(sign, 0.5f);
            }
        }

        /// <summary>
        /// Both the log and the stock cache live in a folder under the BepInEx config path.
        /// </summary>
        private static string DataDirectory => System.IO.Path.Combine(Paths.ConfigPath, "BririVelPlus");

        /// <summary>
        /// The older cache location, used only as a copy source when the new file is absent.
        /// </summary>
        private static string OriginalStockCachePath =>
            System.IO.Path.Combine(Paths.PluginPath, "BririVel", "BririVel-stock-cache.tsv");

        /// <summary>
        /// WriteAllText truncates any earlier log, so each Initialize starts a fresh file with the
        /// header lines. On failure the disabled flag is set.
        /// </summary>
        private void InitializePerformanceLog()
        {
            _performanceLogDisabled = false;
            string dir = DataDirectory;
            _performanceLogPath = System.IO.Path.Combine(dir, "BririVel-performance.log");
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(
                    _performanceLogPath,
                    "BririVel Plus 1.1.0 performance log\r\n" +
                    string.Format("Started UTC: {0:O}\r\n", WarehouseClock.UtcNow) +
                    "Revision: plus-1.1.0; SUMMARY phase times are independent maxima; SLOW sampled at most once per 10s; skipped means throttled callbacks, not failed work.\r\n" +
                    "UTC | kind | warehouse | state | cycles | skipped | avg_ms | max_ms | " +
                    "topology_ms | classify_ms | display_ms | transfer_ms | containers | signs | stores | inventory_reads | peers | " +
                    "ping_avg_ms | ping_max_ms | local_quality_min | remote_quality_min | out_Bps | in_Bps\r\n",
                    System.Text.Encoding.UTF8);
                Logger.LogInfo("Performance log reset: " + _performanceLogPath);
            }
            catch (Exception ex)
            {
                _performanceLogDisabled = true;
                Logger.LogWarning("Could not create warehouse performance log: " + ex.Message);
            }
        }

        private void InitializeStockCache()
        {
            string dir = DataDirectory;
            _stockCachePath = System.IO.Path.Combine(dir, "BririVel-stock-cache.tsv");
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                // When CopyIfMissing reports that it copied the old file, the copy is logged.
                if (WarehousePlugin.CopyIfMissing(OriginalStockCachePath, _stockCachePath))
                    Logger.LogInfo("Stock cache copied from " + OriginalStockCachePath + ".");
                // With no cache file the snapshots stay empty.
                if (!System.IO.File.Exists(_stockCachePath)) return;

                // Each line holds base64 warehouse id, base64 prefab, amount, and an optional
                // ISO-8601 scan time, separated by tabs. Base64 keeps tabs or line breaks inside
                // names from breaking the format. Lines with fewer than three fields, a
                // non-integer amount, or an amount of zero or less are skipped.
                foreach (string line in System.IO.File.ReadAllLines(_stockCachePath, System.Text.Encoding.UTF8))
                {
                    var parts = line.Split(new[] { '\t' });
                    if (parts.Length < 3 || !int.TryParse(parts[2], System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out int amount) || amount <= 0) continue;
                    // Invalid base64 throws a FormatException, which the outer catch logs; that
                    // stops the load, but entries already read stay loaded.
                    string id = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                    string prefab = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                    if (!_warehouseStockSnapshots.TryGetValue(id, out var stock))
                    {
                        stock = new Dictionary<string, int>(StringComparer.Ordinal);
                        _warehouseStockSnapshots[id] = stock;
                    }
                    // A repeated warehouse and prefab pair keeps the amount from the later line.
                    stock[prefab] = amount;
                    // The scan time is stored per warehouse, so the last parsable time among that
                    // warehouse's lines wins. An empty fourth field fails to parse and leaves no
                    // time.
                    if (parts.Length >= 4 && DateTime.TryParse(parts[3], System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime scanned))
                        _warehouseStockTimes[id] = scanned.ToUniversalTime();
                }
                Logger.LogInfo(string.Format("Loaded last-known stock for {0} warehouse(s).", _warehouseStockSnapshots.Count));
            }
            catch (Exception ex) { Logger.LogWarning("Could not read warehouse stock cache: " + ex.Message); }
        }

        /// <summary>
        /// Output is sorted by warehouse and then by prefab, so unchanged stock yields an identical
        /// file. Amounts of zero or less are dropped, matching the load filter. A warehouse whose
        /// items are all at zero writes no lines and is absent after a reload.
        /// </summary>
        private void SaveStockCache()
        {
            if (string.IsNullOrWhiteSpace(_stockCachePath)) return;
            try
            {
                string temp = _stockCachePath + ".tmp";
                var lines = _warehouseStockSnapshots.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                    .SelectMany(warehouse => warehouse.Value.Where(stock => stock.Value > 0).OrderBy(stock => stock.Key, StringComparer.Ordinal)
                        .Select(stock => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(warehouse.Key)) + "\t" +
                            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(stock.Key)) + "\t" +
                            stock.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t" +
                            (_warehouseStockTimes.TryGetValue(warehouse.Key, out DateTime scannedAt) ? scannedAt.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture) : "")));
                System.IO.File.WriteAllLines(temp, lines, System.Text.Encoding.UTF8);
                // File.Move fails when the target exists, so the old file is deleted first.
                // Between the delete and the move only the .tmp file holds the data.
                if (System.IO.File.Exists(_stockCachePath)) System.IO.File.Delete(_stockCachePath);
                System.IO.File.Move(temp, _stockCachePath);
            }
            catch (Exception ex) { Logger.LogWarning("Could not save warehouse stock cache: " + ex.Message); }
        }

        /// <summary>
        /// Two nulls, or the same instance, compare equal through ReferenceEquals. Null against
        /// non-null, or different counts, are unequal. Otherwise every key must exist on both sides
        /// with the same amount: {Wood:5} against {Wood:6} is false.
        /// </summary>
        private static bool StockEqual(Dictionary<string, int> left, Dictionary<string, int> right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null || left.Count != right.Count) return false;
            return left.All(pair => right.TryGetValue(pair.Key, out int value) && value == pair.Value);
        }

        /// <summary>
        /// The four ZDO keys are tried in fixed order, and the first non-blank value wins after
        /// trimming. Only when all are blank is the sign's plain text matched against Marker, using
        /// its "id" group. The result is an empty string when nothing matches.
        /// </summary>
        private static string WarehouseId(ServersideQoLZDO sign)
        {
            foreach (int key in new[] { RequestWarehouseKey, InfoWarehouseKey, BoardWarehouseKey, StatsWarehouseKey })
            {
                string value = sign.ZDO.GetString(key, string.Empty);
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            var match = Marker.Match(PlainText(sign.Vars.GetText(string.Empty)));
            return match.Success ? match.Groups["id"].Value.Trim() : string.Empty;
        }
    }
}
