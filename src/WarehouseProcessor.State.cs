/*
 * Holds the state of the warehouse sign processor: collections keyed by sign or container objects
 * or by warehouse id, the regexes that recognise marker text on signs, the hashed keys that stored
 * values use, and small record classes that carry data between the other parts of this partial
 * class. Maps keyed by warehouse id compare case-insensitively, while board, stats, topology and
 * input-error maps compare ordinally with case. So "Main" and "main" share one scheduling entry
 * but get separate board controls. Every collection starts empty from its field initializer, and
 * the constructor adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;
using static BririVel.WarehouseText;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        private readonly HashSet<ServersideQoLZDO> _signs = [];
        /// <summary>
        /// Item token that each sign's chest label was written for. The two maps below use the same
        /// sign keys, and the three together describe one written label.
        /// </summary>
        private readonly Dictionary<ServersideQoLZDO, string> _labelItemTokens = [];
        // warehouse each sign's chest label was written for
        private readonly Dictionary<ServersideQoLZDO, string> _labelWarehouseIds = [];
        // priority each chest label was last written with
        private readonly Dictionary<ServersideQoLZDO, int> _labelPriorities = [];
        /// <summary>
        /// Keyed by the sign wrapper object through its default equality, like the other
        /// ServersideQoLZDO-keyed maps here.
        /// </summary>
        private readonly Dictionary<ServersideQoLZDO, DateTime> _requestClearAt = [];
        private readonly Dictionary<string, DateTime> _orphanBoardSeenAt = new(StringComparer.Ordinal);
        /// <summary>
        /// Ordinal and case-sensitive, unlike the warehouse-id maps further down, so group keys
        /// must match exactly.
        /// </summary>
        private readonly Dictionary<string, BoardControl> _boardControls = new(StringComparer.Ordinal);
        private readonly Dictionary<ServersideQoLZDO, DateTime> _helpPendingAt = [];
        /// <summary>
        /// Board groups have a pending timestamp here and a ready set below. Stats groups have the
        /// same pair of collections.
        /// </summary>
        private readonly Dictionary<string, DateTime> _boardEnsurePendingAt = new(StringComparer.Ordinal);
        private readonly HashSet<string> _boardReadyGroups = new(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> _statsEnsurePendingAt = new(StringComparer.Ordinal);
        private readonly HashSet<string> _statsReadyGroups = new(StringComparer.Ordinal);
        private readonly Dictionary<string, StatsControl> _statsControls = new(StringComparer.Ordinal);
        /// <summary>
        /// Compares case-insensitively, so notices for "Main" and "MAIN" land in one entry.
        /// </summary>
        private readonly Dictionary<string, DeliveryNotice> _deliveryNotices = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, BoardVisitState> _boardVisits = new(StringComparer.Ordinal);
        /// <summary>
        /// Starts true, unlike a default bool, so anything that checks it before the first
        /// assignment sees the overview as dirty.
        /// </summary>
        private bool _networkOverviewDirty = true;
        /// <summary>
        /// Per-warehouse scheduling state: next run time, the running and dirty sets, known nodes,
        /// last awake flag and last completion, all compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, DateTime> _warehouseNextRun = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _warehousesRunning = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _warehousesDirty = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, WarehouseNode> _knownNodes = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> _lastAwake = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _lastCompleted = new(StringComparer.OrdinalIgnoreCase);

        // spatial index per warehouse group
        private readonly Dictionary<List<ServersideQoLZDO>, SpatialLookup<ServersideQoLZDO>> _spatialLookups = [];
        /// <summary>
        /// Four more per-warehouse maps keyed case-insensitively by id. Each holds a timestamp or a
        /// rolling PerfWindow.
        /// </summary>
        private readonly Dictionary<string, DateTime> _slowCycleLoggedAt = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _slowSampleAt = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _transferDiagnosticAt = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, PerfWindow> _performanceWindows = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The only collection field in this class that isn't readonly, so the whole list can be
        /// replaced rather than only edited.
        /// </summary>
        private List<string> _acceptedWarehouseIds = [];
        private readonly Dictionary<string, Vector3[]> _panelPositions = new(StringComparer.OrdinalIgnoreCase);

        // Last-known stock per warehouse and when it was read.
        private readonly Dictionary<string, Dictionary<string, int>> _warehouseStockSnapshots = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Read time for the stock snapshot above under the same warehouse id, so the two maps are
        /// meant to share keys.
        /// </summary>
        private readonly Dictionary<string, DateTime> _warehouseStockTimes = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _freshlyReadWarehouses = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _globalInputErrors = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _validatedTopologyParts = new(StringComparer.Ordinal);
        private readonly HashSet<string> _localTopologyKeys = new(StringComparer.Ordinal);
        private readonly Dictionary<string, RequestSearchNotice> _requestSearchNotices = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Matches text such as "  [WH:Main:IN] iron" and gives id "Main", role "IN" and payload "
        /// iron". Leading whitespace is allowed, the id may use letters, digits, '_' and '-', and
        /// the role must be one of seven words. IgnoreCase also accepts "[wh:main:in]", where the
        /// role group then holds "in". The payload uses [\s\S]* so it takes every following line,
        /// and it may be empty.
        /// </summary>
        private static readonly Regex MarkerRegex = new(
            @"^\s*\[WH:(?<id>[A-Za-z0-9_-]+):(?<role>IN|OUT|REQ|INFO|BOARD|STATS|FILL)\](?<payload>[\s\S]*)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        internal static readonly MatchCache Marker = new(MarkerRegex);
        /// <summary>
        /// The three marker regexes below accept only the bare marker with optional whitespace
        /// around it. "[WH:IGNORE] x" matches none of them, and because they have no second colon,
        /// MarkerRegex never matches them either.
        /// </summary>
        internal static readonly Regex IgnoreMarker = new(@"^\s*\[WH:IGNORE\]\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        internal static readonly Regex DeleteMarker = new(@"^\s*\[WH:DELETE\]\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        internal static readonly Regex CleanMarker = new(@"^\s*\[WH:CLEAN\]\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Each name is passed through KeyHash once when the type initialises. Changing any string
        /// feeds a different name into KeyHash, and values stored under the old key are not looked
        /// up again.
        /// </summary>
        private static readonly int RequestWarehouseKey = KeyHash("BririVel.RequestWarehouse");
        private static readonly int InfoWarehouseKey = KeyHash("BririVel.InfoWarehouse");
        private static readonly int BoardWarehouseKey = KeyHash("BririVel.BoardWarehouse");
        private static readonly int BoardGroupKey = KeyHash("BririVel.BoardGroup");
        private static readonly int BoardCellKey = KeyHash("BririVel.BoardCell");
        private static readonly int BoardRenderedTextKey = KeyHash("BririVel.BoardRenderedText");
        private static readonly int StatsWarehouseKey = KeyHash("BririVel.StatsWarehouse");
        private static readonly int StatsGroupKey = KeyHash("BririVel.StatsGroup");
        private static readonly int StatsCellKey = KeyHash("BririVel.StatsCell");
        private static readonly int StatsHistoryKey = KeyHash("BririVel.StatsHistory");
        private static readonly int StatsControlKey = KeyHash("BririVel.StatsControl");
        private static readonly int RequestRenderedTextKey = KeyHash("BririVel.RequestRenderedText");
        private static readonly int RequestTargetsKey = KeyHash("BririVel.RequestTargets");
        private static readonly int HelpGroupKey = KeyHash("BririVel.HelpGroup");
        private static readonly int HelpChildKey = KeyHash("BririVel.HelpChild");
        private static readonly int HelpWarehouseKey = KeyHash("BririVel.HelpWarehouse");
        /// <summary>
        /// One position is spread over three separate keys, one for each axis.
        /// </summary>
        private static readonly int AutoChestXKey = KeyHash("BririVel.AutoChestX");
        private static readonly int AutoChestYKey = KeyHash("BririVel.AutoChestY");
        private static readonly int AutoChestZKey = KeyHash("BririVel.AutoChestZ");
        private static readonly int AutoLabelItemKey = KeyHash("BririVel.AutoLabelItem");
        private static readonly int AutoLabelManagedKey = KeyHash("BririVel.AutoLabelManaged");
        private static readonly int AutoLabelWarehouseKey = KeyHash("BririVel.AutoLabelWarehouse");
        private static readonly int AutoLabelPriorityKey = KeyHash("BririVel.AutoLabelPriority");
        /// <summary>
        /// Static, so it is shared by every processor instance, and compared ordinally.
        /// </summary>
        internal static readonly Dictionary<string, HashSet<string>> AliasOwners = new(StringComparer.Ordinal);
        /// <summary>
        /// These static name tables use the default string comparer, which is ordinal and
        /// case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, string> GermanNames = new();
        private static readonly Dictionary<string, string> GermanDisplayNames = new();
        private static readonly Dictionary<string, string> EnglishNames = new();
        private static readonly Dictionary<string, string> EnglishDisplayNames = new();
        private static readonly Dictionary<string, string> PrefabNames = new();
        /// <summary>
        /// Static cache from prefab hash to a yes/no answer, shared across instances.
        /// </summary>
        private static readonly Dictionary<int, bool> SignPrefabs = new();
        private static readonly Dictionary<string, string[]> AliasCache = new(StringComparer.Ordinal);
        private static readonly int InputRadiusKey = KeyHash("BririVel.InputRadius");
        private static readonly int InputWarehouseKey = KeyHash("BririVel.InputWarehouse");
        private static readonly int InputCanonicalKey = KeyHash("BririVel.InputCanonical");
        private static readonly HashSet<ContainerState.IInventory> PendingInventorySaves = [];

        private static readonly Dictionary<string, string> PieceEnglishNames = [];
        private static readonly Dictionary<string, string> PieceGermanNames = [];
        private static readonly List<ZDO> WorldLookupBuffer = [];
        private static readonly Dictionary<int, bool> ContainerPrefabs = [];
        /// <summary>
        /// Looked up once by reflection as a non-public instance field. GetField returns null if no
        /// such field exists.
        /// </summary>
        private static readonly FieldInfo ObjectsByIdField = typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Bundles a sign, the chest it refers to and the sign's payload text.
        /// </summary>
        private sealed class FillOrder(
            ServersideQoLZDO sign,
            ServersideQoLZDO chest,
            string payload)
        {
            public ServersideQoLZDO Sign { get; } = sign;
            public ServersideQoLZDO Chest { get; } = chest;
            public string Payload { get; } = payload;
        }

        /// <summary>
        /// Mutable fields: the raw text, a parsed history and the time it was written.
        /// </summary>
        private sealed class StatsCacheEntry
        {
            public string Raw;
            public WarehouseStatsHistory History;
            public DateTime WrittenAt;
        }

        /// <summary>
        /// Finds the nearest container to a sign among a fixed set of objects, and caches the
        /// per-object container check.
        /// </summary>
        private sealed class PersistedContainerSpatialLookup
        {
            private readonly SpatialLookup<ZDO> lookup;
            private readonly HashSet<ZDO> checkedObjects = [];
            private readonly HashSet<ZDO> containers = [];

            /// <summary>
            /// Builds the spatial index from each object's position at construction time. Later
            /// moves are not reflected.
            /// </summary>
            internal PersistedContainerSpatialLookup(List<ZDO> objects) =>
                lookup = new SpatialLookup<ZDO>(
                    objects,
                    zdo => zdo.GetPosition().x,
                    zdo => zdo.GetPosition().y,
                    zdo => zdo.GetPosition().z);

            /// <summary>
            /// Searches around the sign's position, passing range2 and the flag through unchanged,
            /// and accepts only candidates that IsContainer approves.
            /// </summary>
            internal ZDO? Nearest(ZDO sign, float range2)
            {
                Vector3 origin = sign.GetPosition();
                return lookup.Nearest(origin.x, origin.y, origin.z, range2, IsContainer, true);
            }

            /// <summary>
            /// Remembers each answer. Every candidate examined goes into checkedObjects, and
            /// positives also go into containers, so the containers test must come first. If
            /// ZNetScene.instance is null, the prefab resolves to null and the candidate is
            /// recorded as not a container. It then stays false for this lookup's lifetime, even
            /// after the scene becomes available.
            /// </summary>
            private bool IsContainer(ZDO candidate)
            {
                if (containers.Contains(candidate))
                    return true;
                if (checkedObjects.Contains(candidate))
                    return false;

                checkedObjects.Add(candidate);
                ZNetScene scene = ZNetScene.instance;
                GameObject? prefab = scene != null ? scene.GetPrefab(candidate.GetPrefab()) : null;
                if ((prefab != null ? prefab.GetComponent<Container>() : null) == null)
                    return false;

                containers.Add(candidate);
                return true;
            }
        }

        private sealed class Request(
            ServersideQoLZDO sign,
            string payload)
        {
            public ServersideQoLZDO Sign { get; } = sign;
            public string Payload { get; } = payload;
        }

        /// <summary>
        /// Amounts and Statuses can't be replaced, but their contents can change, and their keys
        /// compare case-insensitively.
        /// </summary>
        private sealed class RequestSuggestion
        {
            public string Token { get; set; }
            public string Name { get; set; }
            public int Score { get; set; }
            public Dictionary<string, int> Amounts { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Statuses { get; } = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds a search query, its matches and the window from StartedAt to Until.
        /// </summary>
        private sealed class RequestSearchNotice(
            string query,
            List<RequestSuggestion> matches,
            DateTime startedAt,
            DateTime until)
        {
            public string Query { get; } = query;
            public List<RequestSuggestion> Matches { get; } = matches;
            public DateTime StartedAt { get; } = startedAt;
            public DateTime Until { get; } = until;
        }

        private sealed class PersistedSign(ZDO zdo, string text)
        {
            public ZDO Zdo { get; } = zdo;
            public string Text { get; } = text;
        }

        private sealed class PersistedContainer(ZDO zdo, List<ItemDrop.ItemData> items)
        {
            public ZDO Zdo { get; } = zdo;
            /// <summary>
            /// A null items argument becomes an empty list, so Items is never null.
            /// </summary>
            public List<ItemDrop.ItemData> Items { get; } = items ?? [];
        }

        private sealed class PersistedWarehouse(string id, ZDO sign, ZDO input, float radius)
        {
            public string Id { get; } = id;
            public ZDO Sign { get; } = sign;
            public ZDO Input { get; } = input;
            public float Radius { get; } = radius;
        }

        private sealed class PersistedInputCandidate(string id, ZDO sign, ZDO input, bool canonical)
        {
            public string Id { get; } = id;
            public ZDO Sign { get; } = sign;
            public ZDO Input { get; } = input;
            public bool Canonical { get; } = canonical;
        }

        /// <summary>
        /// A warehouse as built from its sign and input object, with radius and language.
        /// </summary>
        private sealed class WarehouseNode(
            string id,
            ServersideQoLZDO sign,
            ServersideQoLZDO input,
            float radius,
            string language)
        {
            public string Id { get; } = id;
            public ServersideQoLZDO Sign { get; } = sign;
            public ServersideQoLZDO Input { get; } = input;
            public float Radius { get; } = radius;
            public string Language { get; } = language;
            /// <summary>
            /// Read from the input object on every access rather than stored, so it follows the
            /// input if that moves.
            /// </summary>
            public Vector3 Position => Input.ZDO.GetPosition();
            /// <summary>
            /// New nodes start valid with an empty error.
            /// </summary>
            public bool Valid { get; set; } = true;
            public string Error { get; set; } = string.Empty;
        }

        private sealed class NetworkOverview(string signature, List<BoardMessage> rows)
        {
            public string Signature { get; } = signature;
            public List<BoardMessage> Rows { get; } = rows;
        }

        /// <summary>
        /// Rolling counters for one performance window.
        /// </summary>
        private sealed class PerfWindow
        {
            public DateTime Since { get; set; }
            public int Cycles { get; set; }
            public int Skipped { get; set; }
            public int AwakeCycles { get; set; }
            public int SleepingCycles { get; set; }
            public long TotalMs { get; set; }
            public long MaxMs { get; set; }
            public long TopologyMs { get; set; }
            public long ClassifyMs { get; set; }
            public long DisplayMs { get; set; }
            public long TransferMs { get; set; }
            public int Containers { get; set; }
            public int Signs { get; set; }
            public int Stores { get; set; }
            public int InventoryReads { get; set; }
            public int Peers { get; set; }
            public int PingAverage { get; set; }
            public int PingMaximum { get; set; }
            public float OutBytesPerSecond { get; set; }
            public float InBytesPerSecond { get; set; }
            /// <summary>
            /// The two quality minimums start at 1.0, while every other member starts at its type's
            /// default.
            /// </summary>
            public float LocalQualityMinimum { get; set; } = 1.0f;
            public float RemoteQualityMinimum { get; set; } = 1.0f;
        }

        private sealed class StockEntry(string token, string name, int amount)
        {
            public string Token { get; } = token;
            public string Name { get; } = name;
            public int Amount { get; } = amount;
        }

        /// <summary>
        /// The nullable Prefix and Page let "not set" be told apart from an empty prefix or page 0.
        /// StatsControl uses Days and Page the same way.
        /// </summary>
        private sealed class BoardControl
        {
            public string? Prefix { get; set; }
            public int? Page { get; set; }
            public DateTime ChangedAt { get; set; }
        }
        private sealed class StatsControl
        {
            public int? Days { get; set; }
            public int? Page { get; set; }
            public DateTime ChangedAt { get; set; }
        }

        private sealed class TargetStatus(string name, int current, int target)
        {
            public string Name { get; } = name;
            public int Current { get; } = current;
            public int Target { get; } = target;
        }

        /// <summary>
        /// Stores the caller's dictionary reference itself, so later changes to that dictionary
        /// show through Items.
        /// </summary>
        private sealed class DeliveryNotice(Dictionary<string, int> items, DateTime until)
        {
            public Dictionary<string, int> Items { get; } = items;
            public DateTime Until { get; } = until;
        }

        /// <summary>
        /// Case-insensitive per-warehouse maps that pair item amounts with a timed notice.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, int>> _noSpace = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DeliveryNotice> _noSpaceNotices = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Setters allow Baseline and Changes to be swapped wholesale. The default Baseline
        /// compares keys case-insensitively.
        /// </summary>
        private sealed class BoardVisitState
        {
            public bool Awake { get; set; }
            public DateTime SummaryUntil { get; set; }
            public Dictionary<string, StockEntry> Baseline { get; set; } = new(StringComparer.OrdinalIgnoreCase);
            public List<StockChange> Changes { get; set; } = [];
        }

        private sealed class StockChange(string name, int amount)
        {
            public string Name { get; } = name;
            public int Amount { get; } = amount;
        }

        private sealed class BoardMessage(string name, string value, string color)
        {
            public string Name { get; } = name;
            public string Value { get; } = value;
            public string Color { get; } = color;
        }

        /// <summary>
        /// Fields are public and mutable, and Name and Token may be null.
        /// </summary>
        private sealed class CraftTarget
        {
            public string Name, Token;
            public ItemDrop.ItemData? Item; public Recipe? Recipe;
            public Piece.Requirement[]? Resources;
            public int MaxLevel, Priority;
            public HashSet<string> Aliases;
            /// <summary>
            /// Uses the localized item name when Item is set. Otherwise it picks the German piece
            /// table when the language resolves to "de", else the English one, and looks up Token,
            /// with null treated as "". A missing or blank entry falls back to Name. For example,
            /// with Item null, language resolving to "de" and Token "x" absent from the German
            /// table, the result is Name.
            /// </summary>
            public string DisplayName(string language)
            {
                if (Item is not null)
                    return LocalizedItemName(Item, language);
                Dictionary<string, string> source = WarehouseLocalization.Resolve(language) == "de"
                    ? PieceGermanNames : PieceEnglishNames;
                return source.TryGetValue(Token ?? string.Empty, out string resolved)
                    && !string.IsNullOrWhiteSpace(resolved) ? resolved : Name;
            }
        }

        /// <summary>
        /// Maps sign objects to their inventories, and input ids to the time each was first seen in
        /// use.
        /// </summary>
        private readonly Dictionary<ServersideQoLZDO, ContainerState.IInventory> _inventoryIndex = [];
        private readonly Dictionary<ZDOID, DateTime> _inputInUseSince = [];
        private readonly Dictionary<string, ServersideQoLZDO> _boardAnchors = new(StringComparer.Ordinal);

        /// <summary>
        /// A single builder held by the instance rather than created per call.
        /// </summary>
        private readonly StringBuilder _cycleDetail = new();
        private readonly Dictionary<string, DateTime> _compactAt = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at -1 instead of 0.
        /// </summary>
        private int _warmFrame = -1;
        private readonly Dictionary<string, DateTime> _warmDeadline = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _warmArmedAt = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stores a uint beside each decoded container, keyed by object id.
        /// </summary>
        private readonly Dictionary<ZDOID, KeyValuePair<uint, PersistedContainer>> _decodedContainers = [];
        private readonly Queue<ServersideQoLZDO> _warmQueue = [];
        /// <summary>
        /// Tracks the same objects as the queue above, so membership can be tested without scanning
        /// the queue.
        /// </summary>
        private readonly HashSet<ServersideQoLZDO> _warmQueued = [];
        private readonly HashSet<ServersideQoLZDO> _chestLinkChecked = [];
        private readonly Dictionary<ServersideQoLZDO, StatsCacheEntry> _statsCache = [];
        private readonly Dictionary<string, string> _skipReported = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Outer keys are List instances, and List compares by reference, so a new list with the
        /// same contents gets its own memo. Inner keys pair an object with a float.
        /// </summary>
        private readonly Dictionary<List<ServersideQoLZDO>, Dictionary<(ServersideQoLZDO, float), ServersideQoLZDO>> _nearestMemo = [];
        private readonly Dictionary<string, DateTime> _miscJanitorAt = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _quarantineReported = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<ZDO> _worldSigns = [];

        /// <summary>
        /// Does nothing beyond the field initializers, which create all of the state above.
        /// </summary>
        public WarehouseProcessor()
        {
        }
    }
}
