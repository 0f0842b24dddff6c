/*
 * Sets up a sign-driven warehouse processor that runs after the container registry. It defines the
 * keys that link signs to warehouses and the sizes of the board and statistics grids. Initialize
 * resets all per-world state, loads cached stock from disk, takes the registry's container map and
 * subscribes to its change event. OnContainerChanged drops cached inventories and marks affected
 * warehouses dirty so they are reprocessed shortly. Stock snapshots are saved to a tab-separated
 * cache through a temporary file, and WarehouseId finds a sign's warehouse from saved keys,
 * falling back to the sign's text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Utilities;

namespace BririVel
{
    [Processor("1f3823e7-1db0-4857-b8b8-e377bd8cd191")]
    [RunAfter<ContainerRegistryProcessor>]
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Keys under which sign objects store their warehouse link and related state; WarehouseId
        /// checks the request, info, board and stats keys in that order and uses the first one that
        /// is not blank.
        /// </summary>
        private const string RequestWarehouseKey = "BririVel.RequestWarehouse";
        private const string InfoWarehouseKey = "BririVel.InfoWarehouse";
        private const string BoardWarehouseKey = "BririVel.BoardWarehouse";
        private const string BoardGroupKey = "BririVel.BoardGroup";
        private const string BoardCellKey = "BririVel.BoardCell";
        private const string BoardRenderedTextKey = "BririVel.BoardRenderedText";
        private const string StatsWarehouseKey = "BririVel.StatsWarehouse";
        private const string StatsGroupKey = "BririVel.StatsGroup";
        private const string StatsCellKey = "BririVel.StatsCell";
        private const string StatsHistoryKey = "BririVel.StatsHistory";
        private const string StatsControlKey = "BririVel.StatsControl";
        private const string RequestRenderedTextKey = "BririVel.RequestRenderedText";
        private const string RequestTargetsKey = "BririVel.RequestTargets";
        private const string HelpGroupKey = "BririVel.HelpGroup";
        private const string HelpChildKey = "BririVel.HelpChild";
        private const string HelpWarehouseKey = "BririVel.HelpWarehouse";
        private const int BoardColumns = 4;
        private const int BoardRows = 4;
        private const int BoardCellCount = BoardColumns * BoardRows;
        /// <summary>
        /// Sixteen cells less four gives 12 cells per board page, so each page lists at most 12
        /// entries.
        /// </summary>
        private const int BoardPageSize = BoardCellCount - 4;
        /// <summary>
        /// With a zero-based index and four columns, cell 12 is the first cell of the last row,
        /// directly after the page cells 0 to 11.
        /// </summary>
        private const int BoardAnchorCell = BoardPageSize;
        private const int StatsColumns = 4;
        private const int StatsRows = 4;
        private const int StatsCellCount = StatsColumns * StatsRows;
        /// <summary>
        /// As on the board, 16 minus 4 places the statistics anchor at cell 12, the start of the
        /// bottom row.
        /// </summary>
        private const int StatsAnchorCell = StatsCellCount - 4;
        private const string AutoChestXKey = "BririVel.AutoChestX";
        private const string AutoChestYKey = "BririVel.AutoChestY";
        private const string AutoChestZKey = "BririVel.AutoChestZ";
        private const string AutoLabelItemKey = "BririVel.AutoLabelItem";
        private const string AutoLabelManagedKey = "BririVel.AutoLabelManaged";
        private const string InputRadiusKey = "BririVel.InputRadius";
        private const string InputWarehouseKey = "BririVel.InputWarehouse";
        private const string InputCanonicalKey = "BririVel.InputCanonical";
        private const float GroupRecoveryDistance = 50f;
        /// <summary>
        /// Static, so the value is shared by every instance and Initialize does not reset it.
        /// </summary>
        private static bool _germanNamesLoaded;

        /// <summary>
        /// Filled in Initialize from the container registry and read by the cycles that follow.
        /// </summary>
        private SectorDictionary<HashSet<ServersideQoLZDO>> _containers;
        private NetworkOverview _networkOverview;
        private DateTime _networkOverviewAt = DateTime.MinValue;
        private List<ServersideQoLZDO> _storageSigns;
        private HashSet<ServersideQoLZDO> _localStorage;
        private string _validatedTopology;
        /// <summary>
        /// Per-cycle inventory cache; OnContainerChanged removes a changed container from it so a
        /// stale inventory is not reused in the same cycle.
        /// </summary>
        private Dictionary<ServersideQoLZDO, ContainerState.IInventory> _cycleInventories;
        private string _performanceLogPath;
        private string _stockCachePath;
        private bool _performanceLogDisabled;
        private DateTime _globalInputValidationAt = DateTime.MinValue;
        /// <summary>
        /// Per-cycle counters and timings whose names match the performance log columns, from
        /// containers through in_Bps.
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
        internal const int MaxWildcardItems = 10;
        private const float HelpSignRange = 2.5f;
        private const string ChestRequestKey = "BririVel.ChestRequestWarehouse";
        private const string ChestInfoKey = "BririVel.ChestInfoWarehouse";
        private const string ChestTargetsKey = "BririVel.ChestRequestTargets";
        private const float ChestSignRange = 1.6f;
        /// <summary>
        /// These static fields outlive Initialize, which calls EnsureWorldIndex but never clears
        /// them.
        /// </summary>
        private static WorldObjectIndex _worldIndex;
        private static ZDOMan _worldIndexOwner;
        private static Dictionary<ZDOID, ZDO> _worldObjects;
        private static bool _creationPatchTried;
        private static bool _followsCreations;
        private const string ContainerSignsGuid = "ExampleDev.ServersideQoL.ContainerSigns";

        /// <summary>
        /// Falls back to every known sign while _storageSigns is null, which is how Initialize
        /// leaves it.
        /// </summary>
        private IEnumerable<ServersideQoLZDO> StorageSigns => _storageSigns ?? (IEnumerable<ServersideQoLZDO>)_signs;

        protected override void Initialize()
        {
            _signs.Clear();
            _pendingLabels.Clear();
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
            _validatedTopology = null;
            _lastAwake.Clear();
            _lastCompleted.Clear();
            _spatialLookups.Clear();
            _storageSigns = null;
            _localStorage = null;
            _slowCycleLoggedAt.Clear();
            _slowSampleAt.Clear();
            _performanceWindows.Clear();
            _boardAwakeUntil.Clear();
            _warehouseStockSnapshots.Clear();
            _warehouseStockTimes.Clear();
            _freshlyReadWarehouses.Clear();
            _globalInputErrors.Clear();
            _globalInputValidationAt = DateTime.MinValue;
            _requestSearchNotices.Clear();
            _inventoryIndex.Clear();
            // The stock snapshots and times were cleared above, so loading the cache here fills
            // them for the new session and is not wiped afterwards.
            InitializePerformanceLog();
            InitializeStockCache();
            EnsureWorldIndex();
            ContainerRegistryProcessor registry = Instance<ContainerRegistryProcessor>();
            _containers = registry.GetContainers(100f);
            // Removing the handler before adding it keeps a second Initialize call from
            // subscribing twice and handling each change twice.
            registry.ContainerChanged -= OnContainerChanged;
            registry.ContainerChanged += OnContainerChanged;
            WarehouseLocalization.Initialize(message => Logger.LogInfo(message));
            LoadGermanNames();
            Logger.LogInfo("BririVel Plus 1.0.2: localization, configurable capacity alerts, player-safe input ownership, solo-friendly visit deltas, target stock shopping list, delivery confirmation, automatic IN help sign, interactive rotating 4x4 stock board, rolling 4x4 statistics board, persistent linked automatic signs, safe transfers and multi-item withdrawal initialized; " + string.Format("{0} EN/DE item names loaded.", GermanNames.Count));
            Logger.LogInfo("Performance revision spatial-local-20260923: local labels, spatial links, coalesced scheduling, on-demand world reads.");
            Logger.LogInfo("Local patch 10: craft accepts * wildcards; patch 9: BririVel owns chest signs inside a warehouse (ContainerSigns contents lists are adopted as labels, 'Item 123' labels mean Item); patch 8: one save per chest per cycle; patch 7: faster world scans; patch 6: craft also covers hammer/hoe/cultivator pieces; patch 5: REQ/INFO links and help sign survive ContainerSigns sign recreation, craft REQ (craft <item> [lvl N] [xN]), wildcard REQ (*), sign-only IN/OUT marker scan, stale IN lock release (owner-based).");
        }

        /// <summary>
        /// Marks the network overview dirty, drops cached inventory for the changed container, and
        /// schedules each affected warehouse once, after half a second.
        /// </summary>
        private void OnContainerChanged(ServersideQoLZDO changed, ContainerState state)
        {
            _networkOverviewDirty = true;
            // any container change can alter a network's free-space estimate
            if (changed != null)
            {
                _inventoryIndex.Remove(changed);
                _cycleInventories?.Remove(changed);
            }
            // Several signs can belong to one warehouse; the case-insensitive set means only the
            // first sign found for each id is checked and scheduled.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ServersideQoLZDO sign in _signs)
            {
                string id = WarehouseId(sign);
                if (string.IsNullOrWhiteSpace(id) || !seen.Add(id))
                    continue;
                WarehouseNode node;
                // a change far away cannot be inbound to a known warehouse input
                if (changed != null && _knownNodes.TryGetValue(id, out node) && Distance2(changed, node.Input) > node.Radius * node.Radius)
                    continue;
                // Add returns false for an id that is already dirty, so a warehouse is not
                // scheduled again until its id leaves the set.
                if (_warehousesDirty.Add(id))
                    ScheduleReprocessing(sign, 0.5f);
            }
        }

        private static string DataDirectory => Path.Combine(Paths.ConfigPath, "BririVelPlus");
        /// <summary>
        /// Seed copy of the stock cache in the plugin folder; InitializeStockCache copies it into
        /// the data directory when no cache exists there yet.
        /// </summary>
        private static string OriginalStockCachePath => Path.Combine(Paths.PluginPath, "BririVel", "BririVel-stock-cache.tsv");
        /// <summary>
        /// Overwrites the log with a fresh header on every Initialize. If that fails,
        /// _performanceLogDisabled is set and the path is still kept.
        /// </summary>
        private void InitializePerformanceLog()
        {
            _performanceLogDisabled = false;
            string directory = DataDirectory;
            _performanceLogPath = Path.Combine(directory, "BririVel-performance.log");
            try
            {
                Directory.CreateDirectory(directory);
                File.WriteAllText(_performanceLogPath, "BririVel Plus 1.0.2 performance log\r\n" + string.Format("Started UTC: {0:O}\r\n", WarehouseClock.UtcNow) + "Revision: spatial-local-20260923; SUMMARY phase times are independent maxima; SLOW sampled at most once per 10s; skipped means throttled callbacks, not failed work.\r\n" + "UTC | kind | warehouse | state | cycles | skipped | avg_ms | max_ms | topology_ms | classify_ms | display_ms | transfer_ms | containers | signs | stores | inventory_reads | peers | ping_avg_ms | ping_max_ms | local_quality_min | remote_quality_min | out_Bps | in_Bps\r\n", Encoding.UTF8);
                // Removes a log left at the older location in the root folder.
                DeleteLegacyLog(Path.Combine(Paths.BepInExRootPath, "BririVel-performance.log"), "performance");
                Logger.LogInfo("Performance log reset: " + _performanceLogPath);
            }
            catch (Exception exception) { _performanceLogDisabled = true; Logger.LogWarning("Could not create warehouse performance log: " + exception.Message); }
        }
        /// <summary>
        /// Each line holds a base64 warehouse id, a base64 item name, a quantity and an optional
        /// round-trip UTC time. Lines with fewer than three columns or a quantity that is zero or
        /// below are skipped.
        /// </summary>
        private void InitializeStockCache()
        {
            string directory = DataDirectory;
            _stockCachePath = Path.Combine(directory, "BririVel-stock-cache.tsv");
            try
            {
                Directory.CreateDirectory(directory);
                if (WarehousePlugin.CopyIfMissing(OriginalStockCachePath, _stockCachePath))
                    Logger.LogInfo("Stock cache copied from " + OriginalStockCachePath + ".");
                if (!File.Exists(_stockCachePath)) return;
                foreach (string line in File.ReadAllLines(_stockCachePath, Encoding.UTF8))
                {
                    // A column that is not valid base64 throws, which ends the load at that line
                    // but keeps the entries read so far.
                    string[] columns = line.Split(new[] { '\t' });
                    int quantity;
                    if (columns.Length >= 3 && int.TryParse(columns[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out quantity) && quantity > 0)
                    {
                        string id = Encoding.UTF8.GetString(Convert.FromBase64String(columns[0]));
                        string item = Encoding.UTF8.GetString(Convert.FromBase64String(columns[1]));
                        Dictionary<string, int> stock;
                        // Item names are compared ordinally, so names that differ only in case are
                        // kept as separate items.
                        if (!_warehouseStockSnapshots.TryGetValue(id, out stock)) _warehouseStockSnapshots[id] = stock = new Dictionary<string, int>(StringComparer.Ordinal);
                        stock[item] = quantity;
                        DateTime updated;
                        // The time is stored per warehouse, so each line overwrites it and the
                        // last line read for a warehouse wins.
                        if (columns.Length >= 4 && DateTime.TryParse(columns[3], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out updated)) _warehouseStockTimes[id] = updated.ToUniversalTime();
                    }
                }
                Logger.LogInfo(string.Format("Loaded last-known stock for {0} warehouse(s).", _warehouseStockSnapshots.Count));
            }
            catch (Exception exception) { Logger.LogWarning("Could not read warehouse stock cache: " + exception.Message); }
        }
        /// <summary>
        /// Writes every positive stock entry, sorted by warehouse id ignoring case and then by item
        /// name. A warehouse with no positive stock writes no lines and is absent after the next
        /// load.
        /// </summary>
        private void SaveStockCache()
        {
            if (string.IsNullOrWhiteSpace(_stockCachePath)) return;
            try
            {
                string temporary = _stockCachePath + ".tmp";
                IEnumerable<string> lines = _warehouseStockSnapshots.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                    .SelectMany(warehouse => warehouse.Value.Where(stock => stock.Value > 0).OrderBy(stock => stock.Key, StringComparer.Ordinal)
                        .Select(stock => Convert.ToBase64String(Encoding.UTF8.GetBytes(warehouse.Key)) + "\t"
                            + Convert.ToBase64String(Encoding.UTF8.GetBytes(stock.Key)) + "\t"
                            + stock.Value.ToString(CultureInfo.InvariantCulture) + "\t"
                            + (_warehouseStockTimes.TryGetValue(warehouse.Key, out DateTime recorded) ? recorded.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : string.Empty)));
                // The full file is written to a temporary path first and then moved over the old
                // cache, so a failed write leaves the old file in place.
                File.WriteAllLines(temporary, lines, Encoding.UTF8);
                if (File.Exists(_stockCachePath)) File.Delete(_stockCachePath);
                File.Move(temporary, _stockCachePath);
            }
            catch (Exception exception) { Logger.LogWarning("Could not save warehouse stock cache: " + exception.Message); }
        }
        /// <summary>
        /// Equal counts plus a matching value for every left key is enough, because keys are
        /// unique. For example, {a:1, b:2} and {a:1, c:2} both have two entries but fail on b.
        /// </summary>
        private static bool StockEqual(Dictionary<string, int> left, Dictionary<string, int> right)
        {
            int value;
            return ReferenceEquals(left, right)
                || left != null && right != null && left.Count == right.Count
                && left.All(pair => right.TryGetValue(pair.Key, out value) && value == pair.Value);
        }

        /// <summary>
        /// Returns the trimmed warehouse id, or an empty string when neither a saved key nor a
        /// match of the sign's text gives one.
        /// </summary>
        private static string WarehouseId(ServersideQoLZDO sign)
        {
            foreach (string key in new[] { RequestWarehouseKey, InfoWarehouseKey, BoardWarehouseKey, StatsWarehouseKey })
            {
                string saved = sign.ZDO.GetString(key, string.Empty);
                if (!string.IsNullOrWhiteSpace(saved))
                    return saved.Trim();
            }
            // Only reached when all four saved keys are blank; the id comes from the named group
            // "id" of Marker matched against the sign's plain text.
            Match match = Marker.Match(PlainText(sign.Vars.GetText("")));
            return match.Success ? match.Groups["id"].Value.Trim() : string.Empty;
        }

        /// <summary>
        /// Returns false for every object, so this processor never claims a sign exclusively.
        /// </summary>
        protected override bool ClaimExclusive(ServersideQoLZDO zdo)
        {
            return false;
        }
    }
}
