/*
 * Renders a warehouse's stock onto a grid of sign panels. It gathers item totals from the given
 * store containers, works out chest occupancy and its colour, and then writes each panel's cells.
 * Each panel shows the first of these that applies: a sleeping screen when no peer is near, a
 * timed notice, a summary of changes since the last visit, a network overview page, or paged stock
 * lists. Panels are told apart by a group key and cells by a cell index. Visit state and filter
 * controls are kept per panel, notices per warehouse id, and the network overview is cached across
 * calls until its signature changes, it is marked dirty or it ages out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        private void WriteWarehouseBoard(string id, string language, IEnumerable<ServersideQoLZDO> boardSigns, List<ServersideQoLZDO> stores,
            ContainerRegistryProcessor registry, IReadOnlyList<Peer> peers, List<WarehouseNode> network, List<ServersideQoLZDO> containers, float markerRange2)
        {
            // Sums every positive stack across all stores by shared item name, so the same item
            // split over several chests becomes one entry, sorted by display name without regard
            // to case in the current culture.
            List<StockEntry> stock = stores
                .SelectMany(store => InventoryFor(registry, store)?.Items ?? Enumerable.Empty<ItemDrop.ItemData>())
                .Where(item => item != null && item.m_stack > 0 && item.m_shared != null)
                .GroupBy(item => item.m_shared.m_name)
                .Select(group => new StockEntry(group.Key, LocalizedItemName(group.First(), language), group.Sum(item => item.m_stack)))
                .OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Counts as empty only stores the registry has state for and whose inventory holds no
            // positive stack; stores without state count as occupied.
            int emptyChests = stores.Count(store => registry.GetState(store) != null && !InventoryFor(registry, store).Items.Any(item => item != null && item.m_stack > 0));
            // Math.Max keeps the occupied count at zero or above.
            int occupiedChests = Math.Max(0, stores.Count - emptyChests);
            // With no stores occupancy is 0 rather than a division by zero; for example 6 occupied
            // of 8 gives 0.75.
            double occupancy = stores.Count == 0 ? 0 : (double)occupiedChests / stores.Count;
            double warningThreshold = Mathf.Clamp(WarehouseConfig.Instance.CapacityWarningPercent.Value, 0, 100) / 100.0;
            // The critical percent is clamped to be no lower than the warning percent. With
            // warning 70 and critical 90, an occupancy of 0.75 is amber and shows "6 / 8", while
            // 0.9 or more is red and shows the expand text instead of the count.
            double criticalThreshold = Mathf.Clamp(WarehouseConfig.Instance.CapacityCriticalPercent.Value, WarehouseConfig.Instance.CapacityWarningPercent.Value, 100) / 100.0;
            string colour = occupancy >= criticalThreshold ? "#ff6666" : occupancy >= warningThreshold ? "#ffb347" : "#80ff80";
            string occupancyValue = occupancy >= criticalThreshold ? WarehouseLocalization.Text(language, "board.expand") : occupiedChests.ToString() + " / " + stores.Count.ToString();
            // A pending no-space flag for this warehouse overrides the occupancy colour and text,
            // whatever the fill level.
            if (_noSpace.ContainsKey(id))
            {
                colour = "#ff6666";
                occupancyValue = WarehouseLocalization.Text(language, "board.no_space");
            }
            Dictionary<string, StockEntry> stockByToken = stock.ToDictionary(entry => entry.Token, entry => entry, StringComparer.Ordinal);
            // Signs with a blank group key are skipped, and each remaining group is one panel.
            foreach (IGrouping<string, ServersideQoLZDO> group in boardSigns.Where(sign => !string.IsNullOrWhiteSpace(sign.ZDO.GetString(BoardGroupKey, string.Empty)))
                .GroupBy(sign => sign.ZDO.GetString(BoardGroupKey, string.Empty)))
            {
                // Cells are keyed by their stored index, with -1 when none is set; if two signs
                // share an index only the first is written to.
                Dictionary<int, ServersideQoLZDO> cells = group.GroupBy(sign => sign.ZDO.GetInt(BoardCellKey, -1)).ToDictionary(x => x.Key, x => x.First());
                ServersideQoLZDO anchor;
                if (!cells.TryGetValue(BoardAnchorCell, out anchor)) anchor = group.First();
                float wakeDistance = Mathf.Max(1f, WarehouseConfig.Instance.BoardWakeDistance.Value);
                // Whether a panel is awake depends on peers being within the wake distance, which
                // is never below 1.
                bool awake = IsPanelAwake(peers, cells.Values, wakeDistance);
                BoardVisitState visit;
                // On first sight the current stock becomes the baseline. Going from awake to
                // asleep drops pending changes. Going from asleep to awake diffs the stock against
                // the baseline, moves the baseline to now and shows the summary for at least 2
                // seconds.
                if (!_boardVisits.TryGetValue(group.Key, out visit)) { visit = new BoardVisitState { Awake = awake }; visit.Baseline = CloneSnapshot(stockByToken); _boardVisits[group.Key] = visit; }
                else if (visit.Awake && !awake) { visit.Awake = false; visit.Changes.Clear(); }
                else if (!visit.Awake && awake) { visit.Awake = true; visit.Changes = CalculateChanges(visit.Baseline, stockByToken); visit.Baseline = CloneSnapshot(stockByToken); visit.SummaryUntil = WarehouseClock.UtcNow.AddSeconds(Math.Max(2f, WarehouseConfig.Instance.VisitSummarySeconds.Value)); }
                // A sleeping panel gets a fixed header in cells 0 to 3 and a large sleep word in
                // the rest, and any request search notice for this warehouse is discarded.
                if (!awake)
                {
                    _requestSearchNotices.Remove(id);
                    WriteBoardCell(cells, 0, "<color=#80ffff>" + WarehouseLocalization.Text(language, "board.warehouse") + "\n" + id.ToUpperInvariant());
                    WriteBoardCell(cells, 1, "<color=#8090a0>" + WarehouseLocalization.Text(language, "board.display_sleeping"));
                    WriteBoardCell(cells, 2, "<color=white>" + WarehouseLocalization.Format(language, "board.wake", wakeDistance.ToString("0.#", CultureInfo.InvariantCulture)));
                    WriteBoardCell(cells, 3, "<color=" + colour + ">" + WarehouseLocalization.Text(language, "board.chests") + "\n" + occupancyValue);
                    SleepDisplayPolicy.Layout sleep = SleepDisplayPolicy.Create(WarehouseLocalization.Text(language, "board.sleep_word"), BoardPageSize);
                    // Body cells start at index 4, after the four header cells; characters within
                    // the label length are cyan and the rest grey.
                    for (int cell = 0; cell < BoardPageSize; cell++) { string cellColour = cell < sleep.LabelLength ? "#80ffff" : "#8090a0"; WriteBoardCell(cells, cell + 4, string.Format("<color={0}><size=200%>{1}", cellColour, sleep.Text[cell])); }
                    continue;
                }
                RequestSearchNotice searchNotice;
                // Notices are checked in a fixed priority: request search, then no space, then
                // deposits. An expired notice is removed when it is reached, so the next one in
                // line can show.
                if (_requestSearchNotices.TryGetValue(id, out searchNotice))
                {
                    if (WarehouseClock.UtcNow < searchNotice.Until)
                    {
                        WriteRequestSearchBoard(cells, id, language, searchNotice, colour, occupancyValue);
                        continue;
                    }
                    _requestSearchNotices.Remove(id);
                }
                DeliveryNotice noSpaceNotice;
                if (_noSpaceNotices.TryGetValue(id, out noSpaceNotice))
                {
                    if (WarehouseClock.UtcNow < noSpaceNotice.Until)
                    {
                        WriteBoardMessage(cells, id, language, WarehouseLocalization.Text(language, "board.no_space"), noSpaceNotice.Items.Select(x => new BoardMessage(x.Key, "x" + FormatAmount(x.Value), "#ff6666")).ToList(), colour, occupancyValue);
                        continue;
                    }
                    _noSpaceNotices.Remove(id);
                }
                DeliveryNotice notice;
                if (_deliveryNotices.TryGetValue(id, out notice))
                {
                    if (WarehouseClock.UtcNow < notice.Until)
                    {
                        WriteBoardMessage(cells, id, language, WarehouseLocalization.Text(language, "board.deposited"), notice.Items.Select(x => new BoardMessage(x.Key, "+" + FormatAmount(x.Value), "#80ff80")).ToList(), colour, occupancyValue);
                        continue;
                    }
                    _deliveryNotices.Remove(id);
                }
                // The since-visit summary shows gains in green with a plus sign and losses in
                // amber, only while its window is open and there are changes.
                if (WarehouseClock.UtcNow < visit.SummaryUntil && visit.Changes.Count > 0)
                {
                    WriteBoardMessage(cells, id, language, WarehouseLocalization.Text(language, "board.since_visit"), visit.Changes.Select(x => new BoardMessage(x.Name, (x.Amount > 0 ? "+" : string.Empty) + FormatSignedAmount(x.Amount), x.Amount > 0 ? "#80ff80" : "#ffb347")).ToList(), colour, occupancyValue);
                    continue;
                }
                BoardControl control = null;
                if (_boardControls.TryGetValue(group.Key, out control))
                {
                    // A filter or page control is dropped 60 seconds after it last changed, and
                    // the board goes back to rotating.
                    if ((WarehouseClock.UtcNow - control.ChangedAt).TotalSeconds >= 60) { _boardControls.Remove(group.Key); control = null; }
                }
                List<StockEntry> view = stock;
                if (control != null && !string.IsNullOrWhiteSpace(control.Prefix))
                {
                    string prefix = Normalize(control.Prefix);
                    // Prefix matching compares normalized names, ignoring case.
                    view = stock.Where(entry => Normalize(entry.Name).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                // The network page is added only while no control is active and more than one
                // warehouse id is known.
                bool networkPage = control == null && NetworkWarehouseIds(network).Count > 1;
                // Pages round up, and an empty view still has one page; with a page size of 8, 25
                // entries give 4 stock pages, plus 1 for the network page.
                int searchPages = Math.Max(1, (view.Count + BoardPageSize - 1) / BoardPageSize), pages = searchPages + (networkPage ? 1 : 0);
                double pageSeconds = Math.Max(2f, WarehouseConfig.Instance.BoardPageSeconds.Value);
                // Without a control the page rotates on Unix time: at 1000 seconds with 8-second
                // pages and 5 pages, 125 % 5 gives page 0. With a control its 1-based page,
                // default 1, is clamped into range.
                int page = control == null ? (int)(WarehouseClock.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds / pageSeconds) % pages : Mathf.Clamp(control.Page.GetValueOrDefault(1) - 1, 0, pages - 1);
                // When present, the network page is always page 0, which moves stock pages up by
                // one.
                if (networkPage && page == 0)
                {
                    var overview = GetNetworkOverview(language, network, containers, markerRange2, registry);
                    WriteBoardCell(cells, 0, "<color=#80ffff>" + WarehouseLocalization.Text(language, "network.active"));
                    WriteBoardCell(cells, 1, "<color=white>" + WarehouseLocalization.Text(language, "network.local") + "\n" + id.ToUpperInvariant());
                    WriteBoardCell(cells, 2, string.Format("<color=white>{0}\n1 / {1}", WarehouseLocalization.Text(language, "board.page"), pages));
                    WriteBoardCell(cells, 3, "<color=" + colour + ">" + WarehouseLocalization.Text(language, "board.chests") + "\n" + occupancyValue);
                    // Only the first page-size rows of the overview fit, so later rows, including
                    // the totals, may not show.
                    for (int cell = 0; cell < BoardPageSize; cell++) WriteBoardCell(cells, cell + 4, cell < overview.Rows.Count ? "<color=white>" + overview.Rows[cell].Name + "\n<color=" + overview.Rows[cell].Color + ">" + overview.Rows[cell].Value : "<color=white>-");
                    continue;
                }
                int searchPage = page - (networkPage ? 1 : 0);
                List<StockEntry> shown = view.Skip(searchPage * BoardPageSize).Take(BoardPageSize).ToList();
                // The header shows the span of initials on this page, for example "A - F", or a
                // no-matches text when the page is empty.
                string range = shown.Count == 0 ? WarehouseLocalization.Text(language, "board.no_matches") : Initial(shown.First().Name) + " - " + Initial(shown.Last().Name);
                WriteBoardCell(cells, 0, "<color=#80ffff>" + WarehouseLocalization.Text(language, "board.warehouse") + "\n" + id.ToUpperInvariant());
                string filter = control == null || string.IsNullOrWhiteSpace(control.Prefix) ? range : control.Prefix.ToUpperInvariant();
                // Amber header cells mark a panel whose view is being driven by a control rather
                // than rotating.
                string modeColour = control == null ? "white" : "#ffb347";
                WriteBoardCell(cells, 1, "<color=" + modeColour + ">" + WarehouseLocalization.Text(language, "board.stock") + "\n" + filter);
                WriteBoardCell(cells, 2, string.Format("<color={0}>{1}\n{2} / {3}", modeColour, WarehouseLocalization.Text(language, "board.page"), page + 1, pages));
                WriteBoardCell(cells, 3, "<color=" + colour + ">" + WarehouseLocalization.Text(language, "board.chests") + "\n" + occupancyValue);
                for (int cell = 0; cell < BoardPageSize; cell++) WriteBoardCell(cells, cell + 4, cell < shown.Count ? "<color=white>" + shown[cell].Name + "\n<color=#80ffff>" + FormatAmount(shown[cell].Amount) : "<color=white>-");
            }
        }
        /// <summary>
        /// Joins accepted ids with the ids of valid network nodes, removes duplicates without
        /// regard to case, and sorts them the same way, so the order is stable between calls.
        /// </summary>
        private List<string> NetworkWarehouseIds(List<WarehouseNode> network)
        {
            return _acceptedWarehouseIds.Concat(network.Where(x => x.Valid).Select(x => x.Id))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
        }
        private NetworkOverview GetNetworkOverview(string language, List<WarehouseNode> network,
            List<ServersideQoLZDO> containers, float markerRange2, ContainerRegistryProcessor registry)
        {
            List<string> ids = NetworkWarehouseIds(network);
            // The signature captures the language and, for each id, either the node's radius and
            // position or, for remote ids, the ticks of the last stock time (0 if unknown). Any
            // change to it invalidates the cached overview.
            string signature = WarehouseLocalization.Resolve(language) + "|" + string.Join("|", ids.Select(id =>
            {
                WarehouseNode node = network.FirstOrDefault(x => x.Valid && x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                DateTime stockTime;
                return id.ToUpperInvariant() + ":" + (node == null ? "remote:" + (_warehouseStockTimes.TryGetValue(id, out stockTime) ? stockTime.Ticks : 0L) : node.Radius.ToString("0.###", CultureInfo.InvariantCulture) + ":" + node.Input.ZDO.GetPosition());
            }));
            // The cache is reused while it is not dirty, the signature matches, and it is younger
            // than the scan interval, which is never below 3 seconds.
            if (_networkOverview != null && !_networkOverviewDirty && _networkOverview.Signature == signature && (WarehouseClock.UtcNow - _networkOverviewAt).TotalSeconds < Math.Max(3f, WarehouseConfig.Instance.ScanInterval.Value)) return _networkOverview;

            List<BoardMessage> messages = new List<BoardMessage>();
            int chests = 0, stock = 0;
            bool remote = false;
            HashSet<string> itemTypes = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in ids)
            {
                WarehouseNode node = network.FirstOrDefault(x => x.Valid && x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                // Local nodes are scanned live from their stores. Remote ids fall back to saved
                // stock snapshots, which give an amount but no chest count, hence "?K" in grey.
                if (node != null)
                {
                    List<ServersideQoLZDO> stores = StoresForNode(node, containers, markerRange2, registry);
                    List<ItemDrop.ItemData> items = stores.SelectMany(x => InventoryFor(registry, x)?.Items ?? Enumerable.Empty<ItemDrop.ItemData>())
                        .Where(x => x?.m_stack > 0 && x.m_shared != null).ToList();
                    int amount = items.Sum(x => x.m_stack); chests += stores.Count; stock += amount;
                    foreach (ItemDrop.ItemData item in items) itemTypes.Add(item.m_shared.m_name);
                    messages.Add(new BoardMessage(id.ToUpperInvariant(), string.Format("{0} / {1}K", FormatAmount(amount), stores.Count), "#80ffff"));
                }
                else
                {
                    remote = true;
                    int amount = 0;
                    Dictionary<string, int> snapshot;
                    // Snapshot keys are added to the same type set as local item names, so a type
                    // held in several warehouses is counted once.
                    if (_warehouseStockSnapshots.TryGetValue(id, out snapshot)) foreach (KeyValuePair<string, int> entry in snapshot) { amount += entry.Value; itemTypes.Add(entry.Key); }
                    stock += amount;
                    messages.Add(new BoardMessage(id.ToUpperInvariant(), FormatAmount(amount) + " / ?K", "#8090a0"));
                }
            }
            // Four totals follow the per-warehouse rows; the chest total gets a "+" when any
            // warehouse is remote, because those chests are not counted.
            messages.Add(new BoardMessage(WarehouseLocalization.Text(language, "network.warehouses"), ids.Count.ToString(CultureInfo.InvariantCulture), "#80ff80"));
            messages.Add(new BoardMessage(WarehouseLocalization.Text(language, "network.chests_world"), chests.ToString(CultureInfo.InvariantCulture) + (remote ? "+" : string.Empty), "#80ff80"));
            messages.Add(new BoardMessage(WarehouseLocalization.Text(language, "network.stock_world"), FormatAmount(stock), "#80ff80"));
            messages.Add(new BoardMessage(WarehouseLocalization.Text(language, "network.types_world"), itemTypes.Count.ToString(CultureInfo.InvariantCulture), "#80ff80"));
            // The new result, its time and the cleared dirty flag are stored together, so the
            // check at the top stays consistent.
            _networkOverview = new NetworkOverview(signature, messages);
            _networkOverviewAt = WarehouseClock.UtcNow;
            _networkOverviewDirty = false;
            return _networkOverview;
        }
    }
}
