/*
 * Holds the shared state of the warehouse sign processor: per-sign, per-board and per-warehouse
 * dictionaries of deadlines, cached controls, stock snapshots and performance counters, plus the
 * small record types stored in them. It also holds the marker patterns that recognise warehouse
 * sign text, static name and prefab tables, and a spatial helper that finds the nearest container
 * to a persisted sign. Warehouse ids are kept in case-insensitive dictionaries, which matches the
 * case-insensitive marker pattern. Board and stats dictionaries compare their keys ordinally, so
 * differently cased keys are separate entries there. Instances of the nested types are created and
 * read by the processor's other members.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Processors.ContainerState;
using UnityEngine;

namespace BririVel
{
    [Processor("1f3823e7-1db0-4857-b8b8-e377bd8cd191")]
    [RunAfter<ContainerRegistryProcessor>]
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Set of sign objects the processor is tracking; as a HashSet it holds each sign at most
        /// once.
        /// </summary>
        private readonly HashSet<ServersideQoLZDO> _signs = new HashSet<ServersideQoLZDO>();

        /// <summary>
        /// Per-sign label state, each entry pairing an item type with the moment it was recorded.
        /// </summary>
        private readonly Dictionary<ServersideQoLZDO, PendingLabel> _pendingLabels =
            new Dictionary<ServersideQoLZDO, PendingLabel>();

        private readonly Dictionary<ServersideQoLZDO, string> _labelItemTokens =
            new Dictionary<ServersideQoLZDO, string>();

        private readonly Dictionary<ServersideQoLZDO, DateTime> _requestClearAt =
            new Dictionary<ServersideQoLZDO, DateTime>();

        /// <summary>
        /// Timestamps keyed by board string rather than by object, using exact, case-sensitive
        /// comparison.
        /// </summary>
        private readonly Dictionary<string, DateTime> _orphanBoardSeenAt =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>
        /// Paging and prefix state per board key; ChangedAt in each entry records when the control
        /// last changed.
        /// </summary>
        private readonly Dictionary<string, BoardControl> _boardControls =
            new Dictionary<string, BoardControl>(StringComparer.Ordinal);

        private readonly Dictionary<ServersideQoLZDO, DateTime> _helpPendingAt =
            new Dictionary<ServersideQoLZDO, DateTime>();

        private readonly Dictionary<string, DateTime> _boardEnsurePendingAt =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>
        /// Board keys in this set are treated as already prepared, alongside the pending-since
        /// times held in _boardEnsurePendingAt.
        /// </summary>
        private readonly HashSet<string> _boardReadyGroups = new HashSet<string>(StringComparer.Ordinal);

        private readonly Dictionary<string, DateTime> _statsEnsurePendingAt =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);

        private readonly HashSet<string> _statsReadyGroups = new HashSet<string>(StringComparer.Ordinal);

        private readonly Dictionary<string, StatsControl> _statsControls =
            new Dictionary<string, StatsControl>(StringComparer.Ordinal);

        /// <summary>
        /// Delivery notices are keyed case-insensitively, so keys differing only in letter case
        /// share one notice.
        /// </summary>
        private readonly Dictionary<string, DeliveryNotice> _deliveryNotices =
            new Dictionary<string, DeliveryNotice>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, BoardVisitState> _boardVisits =
            new Dictionary<string, BoardVisitState>(StringComparer.Ordinal);

        /// <summary>
        /// Starts true, so the network overview counts as stale before any overview has been built.
        /// </summary>
        private bool _networkOverviewDirty = true;

        /// <summary>
        /// The warehouse-keyed collections from here on ignore case, so "Main" and "main" address
        /// the same warehouse, just as the IgnoreCase Marker pattern accepts both spellings.
        /// </summary>
        private readonly Dictionary<string, DateTime> _warehouseNextRun =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _warehousesRunning =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _warehousesDirty =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, WarehouseNode> _knownNodes =
            new Dictionary<string, WarehouseNode>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> _lastAwake =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _lastCompleted =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by list reference: List does not override equality, so only the same list instance
        /// finds its cached lookup, and a new list with equal contents gets a new entry.
        /// </summary>
        private readonly Dictionary<List<ServersideQoLZDO>, SpatialLookup<ServersideQoLZDO>> _spatialLookups =
            new Dictionary<List<ServersideQoLZDO>, SpatialLookup<ServersideQoLZDO>>();

        private readonly Dictionary<string, DateTime> _slowCycleLoggedAt =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _slowSampleAt =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _transferDiagnosticAt =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, PerfWindow> _performanceWindows =
            new Dictionary<string, PerfWindow>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _boardAwakeUntil =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-warehouse map of item key to amount; the matching time for each snapshot is kept in
        /// _warehouseStockTimes under the same warehouse key.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, int>> _warehouseStockSnapshots =
            new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _warehouseStockTimes =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _freshlyReadWarehouses=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _globalInputErrors =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, RequestSearchNotice> _requestSearchNotices =
            new Dictionary<string, RequestSearchNotice>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Caches the inventory found for each sign object so it can be reused without looking it
        /// up again.
        /// </summary>
        private readonly Dictionary<ServersideQoLZDO, IInventory> _inventoryIndex =
            new Dictionary<ServersideQoLZDO, IInventory>();
        /// <summary>
        /// Keyed by the game's ZDOID rather than by the wrapper object, recording since when each
        /// input has counted as in use.
        /// </summary>
        private readonly Dictionary<ZDOID, DateTime> _inputInUseSince =
            new Dictionary<ZDOID, DateTime>();
        private readonly HashSet<ServersideQoLZDO> _chestLinkChecked =
            new HashSet<ServersideQoLZDO>();
        private readonly List<ZDO> _worldSigns = new List<ZDO>();

        /// <summary>
        /// Wraps a spatial index over raw ZDOs that only accepts objects whose prefab carries a
        /// Container component, remembering each verdict so later searches over the same instance
        /// avoid repeated prefab lookups.
        /// </summary>
        private sealed class PersistedContainerSpatialLookup
        {
            private readonly SpatialLookup<ZDO> lookup;
            private readonly HashSet<ZDO> checkedObjects = new HashSet<ZDO>();
            private readonly HashSet<ZDO> containers = new HashSet<ZDO>();

            internal PersistedContainerSpatialLookup(List<ZDO> objects)
            {
                // Positions are read from each ZDO through the three coordinate selectors passed
                // here.
                lookup = new SpatialLookup<ZDO>(
                    objects,
                    zdo => zdo.GetPosition().x,
                    zdo => zdo.GetPosition().y,
                    zdo => zdo.GetPosition().z);
            }

            /// <summary>
            /// Searches around the sign's current position and passes IsContainer as the filter, so
            /// any candidate without a Container component is skipped even if it is nearer.
            /// </summary>
            internal ZDO Nearest(ZDO sign,float range2)
            {
                Vector3 position=sign.GetPosition();
                return lookup.Nearest(
                    position.x,
                    position.y,
                    position.z,
                    range2,
                    IsContainer,
                    true);
            }

            /// <summary>
            /// Two caches make each candidate cost at most one prefab lookup: containers holds
            /// accepted objects, checkedObjects holds every object already examined, so a rejected
            /// object returns false at once on later calls.
            /// </summary>
            private bool IsContainer(ZDO candidate)
            {
                if(containers.Contains(candidate)) return true;
                if(checkedObjects.Contains(candidate)) return false;
                checkedObjects.Add(candidate);
                ZNetScene scene=ZNetScene.instance;
                // The ternaries use Unity's object-to-bool conversion, which is false for a
                // missing or destroyed scene or prefab; in that case the candidate stays marked as
                // checked and is rejected.
                GameObject prefab=scene?scene.GetPrefab(candidate.GetPrefab()):null;
                if((prefab?prefab.GetComponent<Container>():null)==null) return false;
                containers.Add(candidate);
                return true;
            }
        }

        private sealed class Request
        {
            public ServersideQoLZDO Sign { get; }
            public string Payload { get; }

            public Request(ServersideQoLZDO sign, string payload)
            {
                Sign = sign;
                Payload = payload;
            }
        }

        private sealed class RequestSuggestion
        {
            public string Token { get; set; }
            public string Name { get; set; }
            public int Score { get; set; }
            /// <summary>
            /// Both dictionaries ignore key case, so amounts and statuses recorded under
            /// differently cased keys merge into one entry.
            /// </summary>
            public Dictionary<string, int> Amounts { get; } =
                new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Statuses { get; } =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Search result for a request, with the query text, its ranked matches and the window from
        /// StartedAt to Until.
        /// </summary>
        private sealed class RequestSearchNotice
        {
            public string Query { get; }
            public List<RequestSuggestion> Matches { get; }
            public DateTime StartedAt { get; }
            public DateTime Until { get; }

            public RequestSearchNotice(
                string query,
                List<RequestSuggestion> matches,
                DateTime startedAt,
                DateTime until)
            {
                Query = query;
                Matches = matches;
                StartedAt = startedAt;
                Until = until;
            }
        }

        private sealed class PersistedSign
        {
            public ZDO Zdo { get; }
            public string Text { get; }

            public PersistedSign(ZDO zdo, string text)
            {
                Zdo = zdo;
                Text = text;
            }
        }

        private sealed class PersistedContainer
        {
            public ZDO Zdo { get; }
            public List<ItemDrop.ItemData> Items { get; }

            public PersistedContainer(ZDO zdo, List<ItemDrop.ItemData> items)
            {
                Zdo = zdo;
                // A null item list is replaced with an empty one, so readers of Items can
                // enumerate it without a null check.
                Items = items ?? new List<ItemDrop.ItemData>();
            }
        }

        private sealed class PersistedWarehouse
        {
            public string Id { get; }
            public ZDO Sign { get; }
            public ZDO Input { get; }
            public float Radius { get; }

            public PersistedWarehouse(string id, ZDO sign, ZDO input, float radius)
            {
                Id = id;
                Sign = sign;
                Input = input;
                Radius = radius;
            }
        }

        /// <summary>
        /// Candidate pairing of sign and input for a warehouse id; Infrastructure is an integer
        /// count and Canonical a flag carried alongside it for choosing between candidates.
        /// </summary>
        private sealed class PersistedInputCandidate
        {
            public string Id { get; }
            public ZDO Sign { get; }
            public ZDO Input { get; }
            public int Infrastructure { get; }
            public bool Canonical { get; }

            public PersistedInputCandidate(string id, ZDO sign, ZDO input, int infrastructure, bool canonical)
            {
                Id = id;
                Sign = sign;
                Input = input;
                Infrastructure = infrastructure;
                Canonical = canonical;
            }
        }

        /// <summary>
        /// Live description of one warehouse; Valid starts true and Error starts empty, and both
        /// can be changed after construction to mark the node as broken.
        /// </summary>
        private sealed class WarehouseNode
        {
            public string Id { get; }
            public ServersideQoLZDO Sign { get; }
            public ServersideQoLZDO Input { get; }
            public float Radius { get; }
            public string Language { get; }
            public bool Valid { get; set; } = true;
            public string Error { get; set; } = string.Empty;

            public WarehouseNode(
                string id,
                ServersideQoLZDO sign,
                ServersideQoLZDO input,
                float radius,
                string language)
            {
                Id = id;
                Sign = sign;
                Input = input;
                Radius = radius;
                Language = language;
            }
        }

        private sealed class NetworkOverview
        {
            public string Signature { get; }
            public List<BoardMessage> Rows { get; }

            public NetworkOverview(string signature, List<BoardMessage> rows)
            {
                Signature = signature;
                Rows = rows;
            }
        }

        /// <summary>
        /// Mutable counters for one performance window beginning at Since; time totals and maxima
        /// are in milliseconds as longs, and the two quality minimums start at 1 while every other
        /// field starts at zero.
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
            public float LocalQualityMinimum { get; set; } = 1f;
            public float RemoteQualityMinimum { get; set; } = 1f;
        }

        private sealed class PendingLabel
        {
            public string ItemType { get; }
            public DateTime Since { get; }

            public PendingLabel(string itemType, DateTime since)
            {
                ItemType = itemType;
                Since = since;
            }
        }

        private sealed class StockEntry
        {
            public string Token { get; }
            public string Name { get; }
            public int Amount { get; }

            public StockEntry(string token, string name, int amount)
            {
                Token = token;
                Name = name;
                Amount = amount;
            }
        }

        /// <summary>
        /// Page is nullable, so "no page chosen" is kept apart from any explicit page number.
        /// </summary>
        private sealed class BoardControl
        {
            public string Prefix { get; set; }
            public int? Page { get; set; }
            public DateTime ChangedAt { get; set; }
        }

        /// <summary>
        /// Days and Page are both nullable, so an unset value differs from zero.
        /// </summary>
        private sealed class StatsControl
        {
            public int? Days { get; set; }
            public int? Page { get; set; }
            public DateTime ChangedAt { get; set; }
        }

        private sealed class TargetStatus
        {
            public string Name { get; }
            public int Current { get; }
            public int Target { get; }

            public TargetStatus(string name, int current, int target)
            {
                Name = name;
                Current = current;
                Target = target;
            }
        }

        private sealed class DeliveryNotice
        {
            public Dictionary<string, int> Items { get; }
            public DateTime Until { get; }

            public DeliveryNotice(Dictionary<string, int> items, DateTime until)
            {
                Items = items;
                Until = until;
            }
        }

        /// <summary>
        /// Per-board record of whether the board is awake, the stock seen as a baseline, the
        /// changes found against it and when the summary display ends.
        /// </summary>
        private sealed class BoardVisitState
        {
            public bool Awake { get; set; }
            /// <summary>
            /// The baseline dictionary ignores key case, so two stock entries whose keys differ
            /// only in case collapse into one.
            /// </summary>
            public Dictionary<string, StockEntry> Baseline { get; set; } =
                new Dictionary<string, StockEntry>(StringComparer.OrdinalIgnoreCase);
            public List<StockChange> Changes { get; set; } = new List<StockChange>();
            public DateTime SummaryUntil { get; set; }
        }

        private sealed class StockChange
        {
            public string Name { get; }
            public int Amount { get; }

            public StockChange(string name, int amount)
            {
                Name = name;
                Amount = amount;
            }
        }

        private sealed class BoardMessage
        {
            public string Name { get; }
            public string Value { get; }
            public string Color { get; }

            public BoardMessage(string name, string value, string color)
            {
                Name = name;
                Value = value;
                Color = color;
            }
        }

        /// <summary>
        /// Craftable target with its recipe data and aliases; the fields are public and mutable,
        /// unlike the read-only record types above.
        /// </summary>
        private sealed class CraftTarget
        {
            public string Name;
            public string Token;
            public ItemDrop.ItemData Item;
            public Recipe Recipe;
            public Piece.Requirement[] Resources;
            public int MaxLevel;
            public int Priority;
            public HashSet<string> Aliases;

            /// <summary>
            /// With an item present the name comes from LocalizedItemName; otherwise a piece name
            /// table is picked by the resolved language, and Name is the fallback when the token is
            /// missing or maps to blank text.
            /// </summary>
            public string DisplayName(string language)
            {
                if(Item!=null)
                    return LocalizedItemName(Item,language);

                string resolved;
                // Only a resolved language of exactly "de" selects the German table; every other
                // resolved language uses the English one.
                Dictionary<string,string> source=WarehouseLocalization.Resolve(language)=="de"
                    ?PieceGermanNames
                    :PieceEnglishNames;
                // A null Token is looked up as an empty string, so Name is returned unless that
                // key exists with non-blank text.
                return source.TryGetValue(Token??string.Empty,out resolved) && !string.IsNullOrWhiteSpace(resolved)
                    ?resolved
                    :Name;
            }
        }

        /// <summary>
        /// Parses tagged sign text: "[WH:main:IN]rest" yields id "main", role "IN" and payload
        /// "rest". Leading whitespace is allowed, the id is limited to letters, digits, underscore
        /// and hyphen, and [\s\S]* lets the payload cover several lines.
        /// </summary>
        internal static readonly Regex Marker = new Regex(
            @"^\s*\[WH:(?<id>[A-Za-z0-9_-]+):(?<role>IN|OUT|REQ|INFO|BOARD|STATS)\](?<payload>[\s\S]*)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Matches only when the whole text is the ignore tag, with optional surrounding
        /// whitespace; any other text, even after the tag, fails.
        /// </summary>
        internal static readonly Regex IgnoreMarker = new Regex(
            @"^\s*\[WH:IGNORE\]\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Same whole-text rule as IgnoreMarker, for the delete tag, in any letter case.
        /// </summary>
        internal static readonly Regex DeleteMarker = new Regex(
            @"^\s*\[WH:DELETE\]\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Same whole-text rule, for the clean tag.
        /// </summary>
        internal static readonly Regex CleanMarker = new Regex(
            @"^\s*\[WH:CLEAN\]\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        private static readonly Dictionary<string, string> GermanNames =
            new Dictionary<string, string>();
        private static readonly Dictionary<string, string> GermanDisplayNames =
            new Dictionary<string, string>();
        private static readonly Dictionary<string, string> EnglishNames =
            new Dictionary<string, string>();
        private static readonly Dictionary<string, string> EnglishDisplayNames =
            new Dictionary<string, string>();
        private static readonly Dictionary<string, string> PrefabNames =
            new Dictionary<string, string>();
        /// <summary>
        /// Each alias key maps to a set of owner strings, so one alias can belong to several
        /// owners; keys are compared ordinally and case-sensitively.
        /// </summary>
        internal static readonly Dictionary<string, HashSet<string>> AliasOwners =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Caches a true or false verdict per integer key for sign prefabs; ContainerPrefabs below
        /// holds the same kind of verdict for containers.
        /// </summary>
        private static readonly Dictionary<int, bool> SignPrefabs =
            new Dictionary<int, bool>();
        /// <summary>
        /// Static, so pending inventory saves are shared by every processor instance; as a set it
        /// holds each inventory at most once.
        /// </summary>
        private static readonly HashSet<IInventory> PendingInventorySaves =
            new HashSet<IInventory>();
        private static readonly Dictionary<string, string> PieceEnglishNames =
            new Dictionary<string, string>();
        private static readonly Dictionary<string, string> PieceGermanNames =
            new Dictionary<string, string>();
        /// <summary>
        /// Static reusable list for world lookups; being shared, its contents belong to whichever
        /// caller filled it last.
        /// </summary>
        private static readonly List<ZDO> WorldLookupBuffer = new List<ZDO>();
        private static readonly Dictionary<int, bool> ContainerPrefabs =
            new Dictionary<int, bool>();
        /// <summary>
        /// Reflects the non-public instance field m_objectsByID of ZDOMan; GetField returns null if
        /// no field of that name exists, so this value can be null.
        /// </summary>
        private static readonly FieldInfo ObjectsByIdField =
            typeof(ZDOMan).GetField(
                "m_objectsByID",
                BindingFlags.Instance | BindingFlags.NonPublic );
    }
}
