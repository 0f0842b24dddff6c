/*
 * Small holder classes carry the state for a warehouse scan, item placement, redistribution,
 * search queries and stock statistics, and expose it through instance methods that can act as
 * predicates, rank functions and sort keys. ScanScope holds one node's scan data, and ItemScope
 * and LabelScope nest beneath it; each inner scope reaches the outer data through its reference
 * chain. RedistributeScope, SourceScope, SourceItemScope and TargetLabelScope repeat that nesting
 * for moving items out of a source container. QueryScope and StoreScope serve searches, and
 * StatsScope and StatsDaysScope serve statistics. No constructors set the fields, so callers must
 * fill them before calling any method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServersideQoL;
using ServersideQoL.Processors;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Every method here reads fields that must already be set, and HoldsOnlyWarehouseItems
        /// writes to quarantined, so that list must be non-null before it is called.
        /// </summary>
        private sealed class ScanScope
        {
            public string id;

            public WarehouseNode localNode;

            public float signRadius;

            public HashSet<ServersideQoLZDO> optedIn;

            public ServersideQoLZDO input;

            /// <summary>
            /// It is compared directly with Distance2 results, so it holds a squared radius; a
            /// radius of 10 is stored as 100.
            /// </summary>
            public float radius2;

            public HashSet<ServersideQoLZDO> endpoints;

            public HashSet<ServersideQoLZDO> ignored;

            public WarehouseProcessor owner;

            public ContainerRegistryProcessor registry;

            public List<ServersideQoLZDO> quarantined;

            public Dictionary<ServersideQoLZDO, string> labels;

            internal bool MatchesId(WarehouseNode node)
            {
                return node.Id.Equals(this.id, StringComparison.OrdinalIgnoreCase);
            }

            internal bool InNodeRadius(ServersideQoLZDO chest)
            {
                // The squared distance is compared with the squared radius, so no square root is
                // needed; this uses the node's own Input and Radius, not the input and radius2
                // fields.
                return Distance2(chest, this.localNode.Input) <= this.localNode.Radius * this.localNode.Radius;
            }

            internal bool SignInRange(ServersideQoLZDO sign)
            {
                // A sign passes if it lies within signRadius of the node input or if LinkedInside
                // reports it for this node, so a distant sign can still count.
                return Distance2(sign, this.localNode.Input) <= this.signRadius * this.signRadius || LinkedInside(sign, this.localNode);
            }

            internal bool OptedInInRange(ServersideQoLZDO chest)
            {
                return this.optedIn.Contains(chest) && Distance2(chest, this.input) <= this.radius2;
            }

            internal bool CanManageContainer(ServersideQoLZDO chest)
            {
                // Only opted-in chests reach the policy call, which receives the endpoint, ignored
                // and private flags plus two fixed arguments, false and true.
                return this.optedIn.Contains(chest) && WarehouseContainerPolicy.CanManage(this.endpoints.Contains(chest), this.ignored.Contains(chest), this.owner.IsPrivateContainer(chest), false, true);
            }

            internal bool InInputRadius(ServersideQoLZDO chest)
            {
                return Distance2(chest, this.input) <= this.radius2;
            }

            internal bool HoldsOnlyWarehouseItems(ServersideQoLZDO chest)
            {
                // When this check fails, a chest whose inventory is non-null is appended to
                // quarantined as a side effect. Since quarantined is a List, checking the same
                // chest twice adds it twice.
                if (ContainsOnlyWarehouseItems(this.owner.InventoryFor(this.registry, chest)))
                {
                    return true;
                }
                if (this.owner.InventoryFor(this.registry, chest) != null)
                {
                    this.quarantined.Add(chest);
                }
                return false;
            }

            internal float DistanceToInput(ServersideQoLZDO chest)
            {
                return Distance2(chest, this.input);
            }

            internal IEnumerable<ItemDrop.ItemData> ItemsOf(ServersideQoLZDO store)
            {
                ContainerState.IInventory inventory = this.owner.InventoryFor(this.registry, store);
                // A missing inventory or null Items gives an empty sequence, so callers can
                // enumerate the result without null checks.
                return ((inventory != null) ? inventory.Items : null) ?? Enumerable.Empty<ItemDrop.ItemData>();
            }

            internal bool IsMiscChest(ServersideQoLZDO chest)
            {
                return this.owner.IsMiscChest(chest, this.labels);
            }
        }

        /// <summary>
        /// Ties a scan scope to one item, and fill priority is keyed by the scope id and the item's
        /// shared name.
        /// </summary>
        private sealed class ItemScope
        {
            public ScanScope scope;

            public ItemDrop.ItemData item;

            public Func<ServersideQoLZDO, int> fillPriorityFunc;

            internal int FillPriorityOf(ServersideQoLZDO chest)
            {
                return this.scope.owner.FillPriority(chest, this.scope.id, this.item.m_shared.m_name);
            }
        }

        private sealed class LabelScope
        {
            public ItemScope itemScope;

            /// <summary>
            /// Serves as the out target of TryGetValue in both methods, so each call overwrites it,
            /// with null when the chest has no label.
            /// </summary>
            public string label;

            public Func<ServersideQoLZDO, bool> acceptsFunc;

            public Func<ServersideQoLZDO, int> matchRankFunc;

            internal bool Accepts(ServersideQoLZDO chest)
            {
                // A labelled chest accepts the item only if its label matches. An unlabelled chest
                // accepts it only when IsSingleItemType approves its inventory for this item.
                return this.itemScope.scope.labels.TryGetValue(chest, out this.label) ? this.itemScope.scope.owner.LabelMatches(chest, this.label, this.itemScope.item, this.itemScope.scope.registry) : IsSingleItemType(this.itemScope.scope.owner.InventoryFor(this.itemScope.scope.registry, chest), this.itemScope.item);
            }

            /// <summary>
            /// Returns 2 when the chest already holds the item, 1 when only its label matches, and
            /// 0 otherwise. The inventory check runs first, so a labelled chest that already holds
            /// the item scores 2 without its label being checked.
            /// </summary>
            internal int MatchRank(ServersideQoLZDO chest)
            {
                if (HasItem(this.itemScope.scope.owner.InventoryFor(this.itemScope.scope.registry, chest), this.itemScope.item))
                {
                    return 2;
                }
                if (this.itemScope.scope.labels.TryGetValue(chest, out this.label) && this.itemScope.scope.owner.LabelMatches(chest, this.label, this.itemScope.item, this.itemScope.scope.registry))
                {
                    return 1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Shared state for redistribution, identified by warehouseId rather than by a node.
        /// </summary>
        private sealed class RedistributeScope
        {
            public Dictionary<ServersideQoLZDO, string> labels;

            public WarehouseProcessor owner;

            public ContainerRegistryProcessor registry;

            public string warehouseId;
        }

        private sealed class SourceScope
        {
            public RedistributeScope scope;

            public ServersideQoLZDO sourceZdo;

            public Func<ServersideQoLZDO, bool> isOtherFunc;

            public Func<ServersideQoLZDO, float> distanceFunc;

            internal bool IsOther(ServersideQoLZDO targetZdo)
            {
                // Excludes the source container so that it is not treated as one of its own
                // targets.
                return targetZdo != this.sourceZdo;
            }

            internal float DistanceToSource(ServersideQoLZDO targetZdo)
            {
                // Like the scan distances, this is a squared distance, suitable only for
                // comparison and ordering.
                return Distance2(targetZdo, this.sourceZdo);
            }
        }

        private sealed class SourceItemScope
        {
            public SourceScope source;

            public ItemDrop.ItemData item;

            public Func<ServersideQoLZDO, int> fillPriorityFunc;

            internal int FillPriorityOf(ServersideQoLZDO targetZdo)
            {
                return this.source.scope.owner.FillPriority(targetZdo, this.source.scope.warehouseId, this.item.m_shared.m_name);
            }
        }

        private sealed class TargetLabelScope
        {
            public SourceItemScope itemScope;

            public string label;

            public Func<ServersideQoLZDO, bool> acceptsFunc;

            public Func<ServersideQoLZDO, int> matchRankFunc;

            /// <summary>
            /// Applies the same accept rule as LabelScope.Accepts, but reaches labels, owner and
            /// registry through source.scope.
            /// </summary>
            internal bool Accepts(ServersideQoLZDO targetZdo)
            {
                return this.itemScope.source.scope.labels.TryGetValue(targetZdo, out this.label) ? this.itemScope.source.scope.owner.LabelMatches(targetZdo, this.label, this.itemScope.item, this.itemScope.source.scope.registry) : IsSingleItemType(this.itemScope.source.scope.owner.InventoryFor(this.itemScope.source.scope.registry, targetZdo), this.itemScope.item);
            }

            internal int MatchRank(ServersideQoLZDO targetZdo)
            {
                // Uses the same 2/1/0 ranking as LabelScope.MatchRank, with the inventory check
                // before the label check.
                if (HasItem(this.itemScope.source.scope.owner.InventoryFor(this.itemScope.source.scope.registry, targetZdo), this.itemScope.item))
                {
                    return 2;
                }
                if (this.itemScope.source.scope.labels.TryGetValue(targetZdo, out this.label) && this.itemScope.source.scope.owner.LabelMatches(targetZdo, this.label, this.itemScope.item, this.itemScope.source.scope.registry))
                {
                    return 1;
                }
                return 0;
            }
        }

        /// <summary>
        /// The token must equal the item's shared name exactly, and query is then checked
        /// separately by ItemMatchesQuery.
        /// </summary>
        private sealed class QueryScope
        {
            public WarehouseProcessor owner;

            public ContainerRegistryProcessor registry;

            public string id;

            public string token;

            public string query;

            public Func<ServersideQoLZDO, int> priorityFunc;

            internal IEnumerable<ItemDrop.ItemData> ItemsOf(ServersideQoLZDO store)
            {
                ContainerState.IInventory inventory = this.owner.InventoryFor(this.registry, store);
                return ((inventory != null) ? inventory.Items : null) ?? Enumerable.Empty<ItemDrop.ItemData>();
            }

            internal int StorePriority(ServersideQoLZDO store)
            {
                ContainerState.IInventory inventory = this.owner.InventoryFor(this.registry, store);
                // Keeps the items that match the token and maps each to its fill priority, turning
                // int.MaxValue into 1, then takes the maximum. For example, priorities 3 and
                // int.MaxValue become 3 and 1, giving 3. A store with no matching items gives 1.
                return (((inventory != null) ? inventory.Items : null) ?? Enumerable.Empty<ItemDrop.ItemData>()).Where(this.MatchesToken).Select(delegate (ItemDrop.ItemData item)
                {
                    int priority = this.owner.FillPriority(store, this.id, item.m_shared?.m_name);
                    return (priority != int.MaxValue) ? priority : 1;
                }).DefaultIfEmpty(1)
                    .Max();
            }

            internal bool MatchesToken(ItemDrop.ItemData item)
            {
                // A null token rejects every item, and items with a zero stack or no shared data
                // are rejected before the query check runs.
                return this.token != null && item != null && item.m_stack > 0 && item.m_shared != null && item.m_shared.m_name == this.token && ItemMatchesQuery(item, this.query);
            }
        }

        private sealed class StoreScope
        {
            public ServersideQoLZDO store;

            public QueryScope query;

            internal int ItemPriority(ItemDrop.ItemData item)
            {
                // Maps int.MaxValue to 1 in the same way as StorePriority, but for a single item;
                // a null m_shared passes a null name.
                int priority = this.query.owner.FillPriority(this.store, this.query.id, item.m_shared?.m_name);
                return (priority != int.MaxValue) ? priority : 1;
            }
        }

        private sealed class StatsScope
        {
            public WarehouseProcessor owner;

            public ContainerRegistryProcessor registry;

            public WarehouseStatsHistory history;

            public Func<ServersideQoLZDO, bool> hasItemsFunc;

            public Func<KeyValuePair<string, int>, bool> isDepletedFunc;

            internal bool HasItems(ServersideQoLZDO store)
            {
                ContainerState.IInventory inventory = this.owner.InventoryFor(this.registry, store);
                if (inventory != null)
                {
                    // Only non-null entries with a positive stack count, so a store with only
                    // empty slots, or with no inventory, reports false.
                    return inventory.Items.Any((ItemDrop.ItemData i) => i != null && i.m_stack > 0);
                }
                return false;
            }

            internal bool IsDepleted(KeyValuePair<string, int> netChange)
            {
                // True only for a negative net change on a key that is still in CurrentStock. For
                // example, {"x", -5} with x in stock gives true, while {"x", 0} gives false.
                if (netChange.Value < 0)
                {
                    return this.history.CurrentStock.ContainsKey(netChange.Key);
                }
                return false;
            }
        }

        private sealed partial class StatsDaysScope
        {
            /// <summary>
            /// Pairs the stats state with string-keyed incoming and outgoing count maps and a
            /// selected day count.
            /// </summary>
            public StatsScope stats;

            public Dictionary<string, int> incoming;

            public Dictionary<string, int> outgoing;

            public int selectedDays;
        }
    }
}
