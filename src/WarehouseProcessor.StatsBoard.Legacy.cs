/*
 * Renders grouped statistics boards made of sign ZDOs, where signs sharing a group string form one
 * board and each sign's cell number picks its slot: -2 is a control cell, 0 to 3 are header cells
 * and 4 to 15 hold twelve name/value rows. For every group with an anchor cell, manual controls
 * are captured from cells 1, 2 and -2 and kept in _statsControls for 60 seconds, after which the
 * board returns to automatic paging. If IsPanelAwake reports false, only the title and a sleep
 * layout are written. Otherwise a page is chosen by the clock or by the manual control, and its
 * rows are built from the WarehouseStatsHistory or from the network overview.
 */
using ServersideQoL;
using ServersideQoL.Processors;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Writes every statistics board in one pass. The pages share selectedDays, the day window
        /// and the per-item incoming and outgoing sums, and a page's rows are written to cells 4 to
        /// 15 in the order they were added. markerRange2, registry, network and containers are only
        /// passed to GetNetworkOverview for the last page.
        /// </summary>
        private void WriteStatisticsBoard(string id, string language,
            IEnumerable<ServersideQoLZDO> statsSigns, WarehouseStatsHistory history,
            List<ServersideQoLZDO> stores, ContainerRegistryProcessor registry, IReadOnlyList<Peer> peers,
            List<WarehouseNode> network, List<ServersideQoLZDO> containers, float markerRange2)
        {
            // Signs with a blank or missing group string are ignored. The rest are grouped by that
            // string, so each group becomes one independent board.
            foreach (var statsGroup in statsSigns.Where(x => !string.IsNullOrWhiteSpace(
                x.ZDO.GetString(StatsGroupKey, string.Empty))).GroupBy(x =>
                    x.ZDO.GetString(StatsGroupKey, string.Empty)))
            {
                // When several signs claim the same cell number, only the first is kept. Signs
                // without a cell key all collect under -1, which no write below targets.
                Dictionary<int, ServersideQoLZDO> cells = statsGroup.GroupBy(x =>
                    x.ZDO.GetInt(StatsCellKey, -1)).ToDictionary(x => x.Key, x => x.First());
                ServersideQoLZDO anchor;
                // A group lacking the anchor cell is skipped entirely: nothing is captured or
                // written for it.
                if (!cells.TryGetValue(StatsAnchorCell, out anchor))
                {
                    continue;
                }
                // Reads the control-bearing cells on every pass, before this group's stored
                // control is looked up.
                CaptureStatsControls(statsGroup.Key, cells);
                StatsControl control = null;
                StatsControl storedControl;
                if (_statsControls.TryGetValue(statsGroup.Key, out storedControl))
                {
                    // A manual control lasts 60 seconds from ChangedAt. For example, a change made
                    // 59 s ago is still used, but at 60 s the entry is removed and control stays
                    // null, so paging and the day window return to automatic.
                    if ((WarehouseClock.UtcNow - storedControl.ChangedAt).TotalSeconds >= 60.0)
                    {
                        _statsControls.Remove(statsGroup.Key);
                    }
                    else
                    {
                        control = storedControl;
                    }
                }
                // The wake distance is clamped to at least 1. The same value is shown on the
                // sleeping board's wake hint.
                float boardRange = Mathf.Max(1.0f,
                    WarehouseConfig.Instance.BoardWakeDistance.Value);
                bool awake = IsPanelAwake(peers, cells.Values, boardRange);
                // The title (cell 0) is written whether the board is awake or asleep.
                WriteBoardCell(cells, 0,
                    "<color=#80ffff>" + WarehouseLocalization.Text(language, "stats.title") +
                    "\n" + id.ToUpperInvariant());
                if (!awake)
                {
                    WriteBoardCell(cells, 1,
                        "<color=#8090a0>" + WarehouseLocalization.Text(language, "board.display_sleeping"));
                    WriteBoardCell(cells, 2,
                        "<color=white>" + WarehouseLocalization.Format(language, "board.wake",
                            boardRange.ToString("0.#", CultureInfo.InvariantCulture)));
                    WriteBoardCell(cells, 3, "<color=#8090a0>90 " +
                        WarehouseLocalization.Text(language, "stats.days_short"));
                    // The sleep word is laid out over the twelve row cells. The first LabelLength
                    // cells are tinted cyan and the rest grey, so Text must supply at least twelve
                    // entries.
                    SleepDisplayPolicy.Layout sleepText = SleepDisplayPolicy.Create(
                        WarehouseLocalization.Text(language, "stats.sleep_word"), 12);
                    for (int index = 0; index < 12; index++)
                    {
                        string sleepColor = index < sleepText.LabelLength ? "#80ffff" : "#8090a0";
                        WriteBoardCell(cells, index + 4,
                            string.Format("<color={0}><size=180%>{1}", sleepColor,
                                sleepText.Text[index]));
                    }
                    // A sleeping board skips all page and control-cell writes, so cell -2 keeps
                    // its last text until the board wakes.
                    continue;
                }
                // Each automatic page stays up for at least 3 seconds.
                double pageSeconds = Math.Max(3.0,
                    WarehouseConfig.Instance.BoardPageSeconds.Value);
                // The fifth page (network overview) is offered only when more than one valid
                // network node exists; otherwise the board cycles pages 0 to 3.
                int pageCount = network.Count(x => x.Valid) > 1 ? 5 : 4;
                // A manual page is stored 1-based, hence the minus one. Automatic paging divides
                // seconds since the Unix epoch by pageSeconds, truncates, and wraps by pageCount.
                // For example, with 10 s pages at 1,000,000,035 s the quotient is 100,000,003, and
                // mod 5 gives page 3.
                int currentPage = control?.Page.HasValue == true ? control.Page.Value - 1 :
                    (int)((WarehouseClock.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds /
                        pageSeconds) % pageCount;
                // A manual day count wins. Otherwise page 0 uses 1 day, page 3 uses 90 days, and
                // every other page uses 30.
                int selectedDays = control?.Days ?? (currentPage == 0 ? 1 : currentPage == 3 ? 90 : 30);
                // With a manual day count the label always shows that count. Page 1 otherwise
                // shows all three fixed periods it lists.
                string periodValue = control?.Days.HasValue == true ?
                    WarehouseLocalization.Format(language, "stats.days", selectedDays) :
                    currentPage == 0 ? WarehouseLocalization.Text(language, "stats.today") :
                    currentPage == 1 ? "7 / 30 / 90" :
                    WarehouseLocalization.Format(language, "stats.days", selectedDays);
                WriteBoardCell(
                    cells, 1, "<color=white>" +
                    WarehouseLocalization.Text(language, "stats.period") + "\n" + periodValue);
                WriteBoardCell(cells, 2,
                    "<color=white>" + WarehouseLocalization.Text(language, "board.page") +
                    "\n" + (currentPage + 1) + " / " + pageCount);
                WriteBoardCell(cells, 3,
                    "<color=white>" + WarehouseLocalization.Text(language, "stats.tracked_since") +
                    "\n" + DayLabel(history.FirstDayKey));
                // These three values are computed once for the chosen window and reused by pages
                // 0, 2 and 3. Page 1 computes its own windows.
                List<WarehouseStatsHistory.Day> days = history.Window(selectedDays);
                var incoming = history.SumItems(selectedDays, true);
                var outgoing = history.SumItems(selectedDays, false);
                var messages = new List<BoardMessage>();
                if (currentPage == 0)
                {
                    int incomingTotal = days.Sum(x => x.Input);
                    int outgoingTotal = days.Sum(x => x.Output);
                    int currentTotal = history.CurrentStock.Values.Sum();
                    // Average use is the share of stores that BoardRules.IsChestInUse accepts; for
                    // example, 3 of 4 gives "75%". With no stores the value is 0, which avoids
                    // dividing by zero.
                    int inUse = stores.Count(BoardRules.IsChestInUse);
                    double averageUse = stores.Count == 0 ? 0.0 :
                        100.0 * inUse / stores.Count;
                    messages.Add(Metric(language, "stats.input", FormatAmount(incomingTotal),
                        "#80ff80"));
                    messages.Add(Metric(language, "stats.output", FormatAmount(outgoingTotal),
                        "#ffb347"));
                    messages.Add(SignedMetric(language, "stats.balance",
                        incomingTotal - outgoingTotal));
                    // The per-day figure is input plus output averaged over the window's days; page
                    // 0 defaults to a 1-day window, where that equals one day's throughput.
                    messages.Add(Metric(language, "stats.per_day",
                        FormatAmount((incomingTotal + outgoingTotal) / selectedDays), "#80ffff"));
                    messages.Add(ItemMessage(language, "stats.top_input", incoming,
                        "#80ff80"));
                    messages.Add(ItemMessage(language, "stats.top_output", outgoing,
                        "#ffb347"));
                    messages.Add(Metric(language, "stats.current", FormatAmount(currentTotal),
                        "#80ffff"));
                    messages.Add(Metric(language, "stats.item_types",
                        history.CurrentStock.Count.ToString(), "white"));
                    messages.Add(Metric(language, "stats.chests_now",
                        inUse + " / " + stores.Count, "white"));
                    messages.Add(Metric(language, "stats.avg_use",
                        averageUse.ToString("0", CultureInfo.InvariantCulture) + "%", "#80ffff"));
                    // With no output the ratio is "∞" if anything came in, else "-". Otherwise,
                    // for example, 300 in and 120 out gives "2.50".
                    string ratio = outgoingTotal <= 0 ? incomingTotal > 0 ? "∞" : "-" :
                        ((double)incomingTotal / outgoingTotal).ToString("0.00",
                            CultureInfo.InvariantCulture);
                    messages.Add(Metric(language, "stats.ratio", ratio, "#80ffff"));
                    messages.Add(Metric(language, "stats.days_tracked",
                        history.TrackedDays.ToString(), "white"));
                }
                else if (currentPage == 1)
                {
                    // A manual day count compares that window, the equally long window before it
                    // (marked by a negative value) and 90 days. Without one the periods are 7, 30
                    // and 90. Three periods at four rows each fill exactly twelve rows.
                    int[] periods = control?.Days.HasValue == true ?
                        new[] { selectedDays, -selectedDays, 90 } : new[] { 7, 30, 90 };
                    foreach (var period in periods)
                    {
                        // A negative entry selects the preceding window of that length rather than
                        // the latest one.
                        List<WarehouseStatsHistory.Day> periodDays = period < 0 ?
                            history.PreviousWindow(-period) : history.Window(period);
                        int incomingPeriod = periodDays.Sum(x => x.Input);
                        int outgoingPeriod = periodDays.Sum(x => x.Output);
                        string periodLabel = period < 0 ?
                            WarehouseLocalization.Text(language, "stats.previous") :
                            WarehouseLocalization.Format(language, "stats.days", period);
                        messages.Add(Metric(language, "stats.period", periodLabel, "white"));
                        messages.Add(Metric(language, "stats.input",
                            FormatAmount(incomingPeriod), "#80ff80"));
                        messages.Add(Metric(language, "stats.output",
                            FormatAmount(outgoingPeriod), "#ffb347"));
                        messages.Add(SignedMetric(language, "stats.balance",
                            incomingPeriod - outgoingPeriod));
                    }
                }
                else if (currentPage == 2)
                {
                    // Net change per item is incoming minus outgoing over the window, with 0 used
                    // for whichever side lacks the item.
                    var net = incoming.Keys.Union(outgoing.Keys)
                        .ToDictionary(k => k,
                            k => (incoming.TryGetValue(k, out int inValue) ? inValue : 0) -
                                 (outgoing.TryGetValue(k, out int outValue) ? outValue : 0));
                    // Keeps the two largest gains and the two largest losses, most negative first.
                    // Shorter lists are passed as they are to TokenAt.
                    List<KeyValuePair<string, int>> rising = net.Where(x => x.Value > 0)
                        .OrderByDescending(x => x.Value).Take(2).ToList();
                    List<KeyValuePair<string, int>> falling = net.Where(x => x.Value < 0)
                        .OrderBy(x => x.Value).Take(2).ToList();
                    // Confidence needs at least min(7, selectedDays) tracked days. A 30-day window
                    // needs 7 days, while a 3-day window needs 3.
                    bool confidence = history.TrackedDays >= Math.Min(7, selectedDays);
                    // Without confidence the "empties first" forecast is suppressed by searching
                    // an empty set.
                    Dictionary<string, int> eligible = confidence ? net :
                        new Dictionary<string, int>();
                    // Only items that are losing stock and are still in stock qualify. Days left
                    // is stock divided by the daily loss; for example, stock 120 with net -60 over
                    // 30 days loses 2 a day, giving 60 d. The smallest value wins, and the result
                    // is null when no item qualifies.
                    var empty = eligible.Where(x => x.Value < 0 && history.CurrentStock.ContainsKey(x.Key))
                        .Select(item => new { Key = item.Key, Days = history.CurrentStock[item.Key] /
                            (-item.Value / (double)Math.Max(1, selectedDays)) })
                        .OrderBy(x => x.Days).FirstOrDefault();
                    messages.Add(TokenAt(language, "stats.rising", rising, 0, "#80ff80"));
                    messages.Add(TokenAt(language, "stats.rising", rising, 1, "#80ff80"));
                    messages.Add(TokenAt(language, "stats.falling", falling, 0, "#ff6666"));
                    messages.Add(TokenAt(language, "stats.falling", falling, 1, "#ff6666"));
                    messages.Add(Metric(language, "stats.empty_first",
                        empty == null ? "-" : LocalizedTokenName(empty.Key, language), "#ffb347"));
                    messages.Add(Metric(language, "stats.eta",
                        empty == null ? "-" : empty.Days.ToString("0.#", CultureInfo.InvariantCulture) +
                            " d", "#ffb347"));
                    // Input and output change compare the latest window with the equally long
                    // window before it.
                    List<WarehouseStatsHistory.Day> current = history.Window(selectedDays);
                    List<WarehouseStatsHistory.Day> previous =
                        history.PreviousWindow(selectedDays);
                    messages.Add(Metric(language, "stats.input_change",
                        PercentChange(language, current.Sum(x => x.Input), previous.Sum(x => x.Input)),
                        "#80ffff"));
                    messages.Add(Metric(language, "stats.output_change",
                        PercentChange(language, current.Sum(x => x.Output), previous.Sum(x => x.Output)),
                        "#80ffff"));
                    messages.Add(ItemMessage(language, "stats.top_input", incoming,
                        "#80ff80"));
                    messages.Add(ItemMessage(language, "stats.top_output", outgoing,
                        "#ffb347"));
                    // Coverage caps tracked days at the window length. For example, 4 tracked days
                    // on a 30-day window shows "4 / 30 d" and is not confident, because 4 < 7.
                    int coverage = Math.Min(history.TrackedDays, selectedDays);
                    string requirement = coverage + " / " + selectedDays + " d";
                    messages.Add(Metric(language, "stats.confidence",
                        confidence ? requirement : WarehouseLocalization.Text(language, "stats.not_enough") +
                        " " + requirement, confidence ? "#80ff80" : "#ffb347"));
                    // Net per day uses integer division, so it truncates toward zero. Math.Max
                    // keeps a zero day count from dividing by zero.
                    messages.Add(Metric(language, "stats.net_day",
                        FormatSignedAmount((days.Sum(x => x.Input) - days.Sum(x => x.Output)) /
                        Math.Max(1, selectedDays)), "white"));
                }
                else if (currentPage == 3)
                {
                    // On an empty window each of these is null and its rows show "-". On ties, the
                    // day that comes first in the window wins, because LINQ ordering is stable.
                    WarehouseStatsHistory.Day busyIn = days.OrderByDescending(x => x.Input).FirstOrDefault();
                    WarehouseStatsHistory.Day busyOut = days.OrderByDescending(x => x.Output).FirstOrDefault();
                    WarehouseStatsHistory.Day peak = days.OrderByDescending(x => x.Stock).FirstOrDefault();
                    WarehouseStatsHistory.Day low = days.OrderBy(x => x.Stock).FirstOrDefault();
                    // With no item sums, FirstOrDefault yields a default pair whose Key is null,
                    // which the IsNullOrEmpty checks below turn into "-".
                    var topIn = incoming.OrderByDescending(x => x.Value).FirstOrDefault();
                    var topOut = outgoing.OrderByDescending(x => x.Value).FirstOrDefault();
                    messages.Add(Metric(language, "stats.busy_in",
                        busyIn == null ? "-" : FormatAmount(busyIn.Input), "#80ff80"));
                    messages.Add(Metric(language, "stats.date",
                        busyIn == null ? "-" : DayLabel(busyIn.Key), "white"));
                    messages.Add(Metric(language, "stats.busy_out",
                        busyOut == null ? "-" : FormatAmount(busyOut.Output), "#ffb347"));
                    messages.Add(Metric(language, "stats.date",
                        busyOut == null ? "-" : DayLabel(busyOut.Key), "white"));
                    messages.Add(Metric(language, "stats.peak",
                        peak == null ? "-" : FormatAmount(peak.Stock), "#80ff80"));
                    messages.Add(Metric(language, "stats.date",
                        peak == null ? "-" : DayLabel(peak.Key), "white"));
                    messages.Add(Metric(language, "stats.low",
                        low == null ? "-" : FormatAmount(low.Stock), "#ffb347"));
                    messages.Add(Metric(language, "stats.date",
                        low == null ? "-" : DayLabel(low.Key), "white"));
                    messages.Add(Metric(language, "stats.top_input",
                        string.IsNullOrEmpty(topIn.Key) ? "-" : LocalizedTokenName(topIn.Key, language),
                        "#80ff80"));
                    messages.Add(Metric(language, "stats.amount",
                        string.IsNullOrEmpty(topIn.Key) ? "-" : FormatAmount(topIn.Value), "white"));
                    messages.Add(Metric(language, "stats.top_output",
                        string.IsNullOrEmpty(topOut.Key) ? "-" : LocalizedTokenName(topOut.Key, language),
                        "#ffb347"));
                    messages.Add(Metric(language, "stats.amount",
                        string.IsNullOrEmpty(topOut.Key) ? "-" : FormatAmount(topOut.Value), "white"));
                }
                else
                {
                    // Overview rows are padded with "-" up to twelve. Only the first twelve rows
                    // are displayed.
                    NetworkOverview overview = GetNetworkOverview(
                        language, network, containers, markerRange2, registry);
                    messages.AddRange(overview.Rows);
                    while (messages.Count < 12)
                    {
                        messages.Add(new BoardMessage("-", "-", "white"));
                    }
                    // Replaces the period label written to cell 1 earlier, since a day window does
                    // not apply to this page.
                    WriteBoardCell(cells, 1, "<color=#80ffff>" +
                        WarehouseLocalization.Text(language, "network.statistics"));
                }
                // Pages 0 to 3 each add exactly twelve rows and the overview page is padded to at
                // least twelve, so indexes 0 to 11 always exist.
                for (int index = 0; index < 12; index++)
                {
                    BoardMessage message = messages[index];
                    WriteBoardCell(cells, index + 4,
                        "<color=white>" + message.Name + "\n<color=" + message.Color + ">" +
                        message.Value);
                }
                ServersideQoLZDO controlZdo;
                // The control cell is optional. In automatic mode it shows the input hint. In
                // manual mode it shows the chosen days and page, or "auto" for either one, and the
                // seconds until the override lapses: 60 minus the whole seconds elapsed, floored
                // at 0. For example, 45.7 s elapsed shows 15.
                if (cells.TryGetValue(-2, out controlZdo))
                {
                    string controlText = control == null ?
                        "<color=#80ffff>" + WarehouseLocalization.Text(language, "stats.control") +
                        "\n<color=white>E: 1-90 AUTO" :
                        "<color=#ffb347>" + WarehouseLocalization.Text(language, "stats.manual") +
                        "\n<color=white>" + (control.Days.HasValue ?
                        WarehouseLocalization.Format(language, "stats.days", control.Days.Value) :
                        WarehouseLocalization.Text(language, "common.auto")) + " · " +
                        (control.Page.HasValue ? WarehouseLocalization.Text(language,
                        "stats.page_" + control.Page.Value) : WarehouseLocalization.Text(language,
                        "common.auto")) + "\n" + WarehouseLocalization.Format(language,
                        "stats.auto_in", Math.Max(0, 60 - (int)(WarehouseClock.UtcNow -
                        control.ChangedAt).TotalSeconds));
                    WriteBoardCell(cells, -2, controlText);
                }
            }
        }

        /// <summary>
        /// Captures controls from the period cell (1), the page cell (2) and the control cell (-2),
        /// each with its own pair of flags. WriteStatisticsBoard calls this before reading
        /// _statsControls.
        /// </summary>
        private void CaptureStatsControls(string group, Dictionary<int, ServersideQoLZDO> cells)
        {
            CaptureStatsControl(group, cells, 1, true, false);
            CaptureStatsControl(group, cells, 2, false, true);
            CaptureStatsControl(group, cells, -2, true, true);
        }
    }
}
