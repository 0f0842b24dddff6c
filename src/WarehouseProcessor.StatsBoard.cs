/*
 * Renders the warehouse statistics board, a group of signs that each show one cell of text. The
 * signs are grouped by a shared group key and indexed by cell number, and a group needs its anchor
 * cell before anything is drawn. Any manual controls set on the control cells are captured first.
 * A manual choice stays in effect for 60 seconds, and after that the board returns to automatic
 * paging. If no peer is within wake distance, the board shows a sleep banner. Otherwise it picks a
 * page and period and fills exactly twelve metric cells from the history, store and network data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;
using Logger = ServersideQoL.Logger;
using Object = UnityEngine.Object;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Walks each sign group separately. Cell 0 holds the title, cells 1 to 3 hold the period,
        /// page and tracking start, cells 4 to 15 hold the twelve metrics, and cell -2, when
        /// present, holds the control status.
        /// </summary>
        private void WriteStatisticsBoard(
            string id, string language, IEnumerable<ServersideQoLZDO> statsSigns,
            WarehouseStatsHistory history, List<ServersideQoLZDO> stores,
            ContainerRegistryProcessor registry, IReadOnlyList<Peer> peers,
            List<WarehouseNode> network, List<ServersideQoLZDO> containers, float markerRange2
        )
        {
            // Signs with a blank or missing group key belong to no board and are skipped.
            foreach (var statsGroup in statsSigns.Where(x => !string.IsNullOrWhiteSpace(x.ZDO.GetString(StatsGroupKey))).GroupBy(x => x.ZDO.GetString(StatsGroupKey)))
            {
                // A missing cell number reads as -1. When two signs share a cell number, only the
                // first one in the group gets written.
                var cells = statsGroup.GroupBy(x => x.ZDO.GetInt(StatsCellKey, -1)).ToDictionary(x => x.Key, x => x.First());
                // The anchor cell is required, so a partly built board stays untouched.
                if (!cells.TryGetValue(StatsAnchorCell, out _))
                {
                    continue;
                }

                // Captures run before the lookup below, so input stored in this pass already takes
                // effect on this render.
                CaptureStatsControls(statsGroup.Key, cells);
                StatsControl control = null;
                if (_statsControls.TryGetValue(statsGroup.Key, out var candidate))
                {
                    var age = WarehouseClock.UtcNow - candidate.ChangedAt;
                    // A control older than 60 seconds is dropped for good, so the board goes back
                    // to automatic page and period.
                    if (age.TotalSeconds >= 60)
                    {
                        _statsControls.Remove(statsGroup.Key);
                    }
                    else
                    {
                        control = candidate;
                    }
                }
                // Clamped to at least 1, so a zero or negative setting still leaves a usable wake
                // radius.
                var wakeDistance = Mathf.Max(1f, WarehouseConfig.Instance.BoardWakeDistance.Value);
                var awake = IsPanelAwake(peers, cells.Values, wakeDistance);
                WriteBoardCell(cells, 0, "<color=#80ffff>" + WarehouseLocalization.Text(language, "stats.title") + "\n" + id.ToUpperInvariant());
                if (!awake)
                {
                    WriteBoardCell(cells, 1, "<color=#8090a0>" + WarehouseLocalization.Text(language, "board.display_sleeping"));
                    WriteBoardCell(cells, 2, "<color=white>" + WarehouseLocalization.Format(language, "board.wake", wakeDistance.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)));
                    WriteBoardCell(cells, 3, "<color=#8090a0>" + 365 + " " + WarehouseLocalization.Text(language, "stats.days_short"));
                    var sleepLayout = SleepDisplayPolicy.Create(WarehouseLocalization.Text(language, "stats.sleep_word"), 12);
                    // Lays the sleep text over the twelve metric cells, one character per cell.
                    // The first LabelLength cells are cyan and the rest are grey.
                    for (var column = 0; column < 12; column++)
                    {
                        var color = column < sleepLayout.LabelLength ? "#80ffff" : "#8090a0";
                        WriteBoardCell(cells, column + 4, $"<color={color}><size=180%>{sleepLayout.Text[column]}");
                    }
                    // Skips paging and the data queries entirely while nobody is near.
                    continue;
                }
                // A floor of 3 seconds keeps automatic paging from flipping too fast.
                var pageSeconds = Math.Max(3f, WarehouseConfig.Instance.BoardPageSeconds.Value);
                // The network page exists only when the network spans more than one warehouse id.
                var pageCount = NetworkWarehouseIds(network).Count > 1 ? 5 : 4;
                // A manual page is one-based and wins when it is set. Otherwise whole seconds
                // since the Unix epoch, divided into slots of pageSeconds, cycle through the
                // pages. For example, 125 s with 10 s slots gives slot 12, and 12 % 4 = page 0.
                var currentPage = control?.Page - 1 ?? (int)((WarehouseClock.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds / pageSeconds) % pageCount;
                // Without a manual period, page 0 covers one day, page 3 covers a year, and every
                // other page covers 30 days.
                var days = control?.Days ?? (currentPage == 0 ? 1 : currentPage == 3 ? 365 : 30);
                // Page 1 in automatic mode lists all three of its ranges instead of a single
                // period.
                WriteBoardCell(cells, 1, "<color=white>" + WarehouseLocalization.Text(language, "stats.period") + "\n" + (control?.Days != null ? WarehouseLocalization.Format(language, "stats.days", days) : currentPage == 0 ? WarehouseLocalization.Text(language, "stats.today") : currentPage == 1 ? "7 / 30 / " + 365 : WarehouseLocalization.Format(language, "stats.days", days)));
                WriteBoardCell(cells, 2, $"<color=white>{WarehouseLocalization.Text(language, "board.page")}\n{currentPage + 1} / {pageCount}");
                WriteBoardCell(cells, 3, "<color=white>" + WarehouseLocalization.Text(language, "stats.tracked_since") + "\n" + DayLabel(history.FirstDayKey, true));
                // These three queries are shared by several pages, so they run once up front.
                var window = history.Window(days);
                var incoming = history.SumItems(days, true);
                var outgoing = history.SumItems(days, false);
                var lines = new List<BoardMessage>();
                switch (currentPage)
                {
                    case 0:
                    {
                        var input = window.Sum(x => x.Input);
                        var output = window.Sum(x => x.Output);
                        var stock = history.CurrentStock.Values.Sum();
                        // Counts the stores that the registry reports as holding items.
                        var active = stores.Count(x => registry.HasItems(x.ZDO));
                        // An empty store list shows 0% rather than dividing by zero. For example,
                        // 3 active out of 4 stores gives 75.
                        var average = stores.Count == 0 ? 0 : 100.0 * active / stores.Count;
                        lines.Add(Metric(language, "stats.input", FormatAmount(input), "#80ff80"));
                        lines.Add(Metric(language, "stats.output", FormatAmount(output), "#ffb347"));
                        lines.Add(SignedMetric(language, "stats.balance", input - output));
                        // Input plus output averaged over the period's days: 50 moved in 7 days shows 7.
                        lines.Add(Metric(language, "stats.per_day", FormatAmount((input + output) / days), "#80ffff"));
                        lines.Add(ItemMessage(language, "stats.top_input", incoming, "#80ff80"));
                        lines.Add(ItemMessage(language, "stats.top_output", outgoing, "#ffb347"));
                        lines.Add(Metric(language, "stats.current", FormatAmount(stock), "#80ffff"));
                        lines.Add(Metric(language, "stats.item_types", history.CurrentStock.Count.ToString(), "white"));
                        lines.Add(Metric(language, "stats.chests_now", active + " / " + stores.Count, "white"));
                        lines.Add(Metric(language, "stats.avg_use", average.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%", "#80ffff"));
                        // With no output, the ratio shows ∞ if anything came in and "-" otherwise.
                        // For example, 30 in and 20 out gives 1.50.
                        var ratio = output <= 0 ? input > 0 ? "∞" : "-" : ((double)input / output).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                        lines.Add(Metric(language, "stats.ratio", ratio, "#80ffff"));
                        lines.Add(Metric(language, "stats.days_tracked", history.TrackedDays.ToString(), "white"));
                        break;
                    }
                    case 1:
                    {
                        // With a manual period of 14 days this shows 14 days, the 14 days before
                        // that, and the full year. Each range takes four lines, so three ranges
                        // fill the twelve cells.
                        var ranges = control?.Days != null ? new[] { days, -days, 365 } : new[] { 7, 30, 365 };
                        foreach (var range in ranges)
                        {
                            // A negative range marks the earlier window of the same length.
                            var current = range < 0 ? history.PreviousWindow(-range) : history.Window(range);
                            var input = current.Sum(x => x.Input);
                            var output = current.Sum(x => x.Output);
                            var label = range < 0 ? WarehouseLocalization.Text(language, "stats.previous") : WarehouseLocalization.Format(language, "stats.days", range);
                            lines.Add(Metric(language, "stats.period", label, "white"));
                            lines.Add(Metric(language, "stats.input", FormatAmount(input), "#80ff80"));
                            lines.Add(Metric(language, "stats.output", FormatAmount(output), "#ffb347"));
                            lines.Add(SignedMetric(language, "stats.balance", input - output));
                        }
                        break;
                    }
                    case 2:
                    {
                            // Net change per item over the period is incoming minus outgoing, and
                            // an item missing from one side counts as 0.
                            var net = incoming.Keys.Union(outgoing.Keys).ToDictionary(k => k, k => incoming.GetValueOrDefault(k) - outgoing.GetValueOrDefault(k));
                        // The two largest gains and the two largest losses are taken, with losses
                        // sorted from most negative.
                        var risingAll = net.Where(x => x.Value > 0).OrderByDescending(x => x.Value).Take(2).ToList();
                        var fallingAll = net.Where(x => x.Value < 0).OrderBy(x => x.Value).Take(2).ToList();
                        // Confidence needs min(7, days) tracked days. A 30-day period needs 7 days
                        // of history, while a 1-day period needs only 1.
                        var hasConfidence = history.TrackedDays >= Math.Min(7, days);
                        // Without confidence, no item is eligible, so the empty forecast below
                        // shows "-".
                        var eligible = hasConfidence ? net : new Dictionary<string, int>();
                        lines.Add(TokenAt(language, "stats.rising", risingAll, 0, "#80ff80"));
                        lines.Add(TokenAt(language, "stats.rising", risingAll, 1, "#80ff80"));
                        lines.Add(TokenAt(language, "stats.falling", fallingAll, 0, "#ff6666"));
                        lines.Add(TokenAt(language, "stats.falling", fallingAll, 1, "#ff6666"));
                        // Days until empty is current stock divided by the average daily loss. For
                        // example, stock 100 with net -60 over 30 days loses 2 per day, which
                        // gives 50 days. The soonest item is shown.
                        var firstToEmpty = eligible.Where(x => x.Value < 0 && history.CurrentStock.GetValueOrDefault(x.Key) > 0).Select(x => new { x.Key, Days = history.CurrentStock.GetValueOrDefault(x.Key) / (-x.Value / (double)days) }).OrderBy(x => x.Days).FirstOrDefault();
                        lines.Add(Metric(language, "stats.empty_first", firstToEmpty == null ? "-" : LocalizedTokenName(firstToEmpty.Key, language), "#ffb347"));
                        lines.Add(Metric(language, "stats.eta", firstToEmpty == null ? "-" : firstToEmpty.Days.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " d", "#ffb347"));
                        var currentWindow = history.Window(days);
                        var previousWindow = history.PreviousWindow(days);
                        lines.Add(Metric(language, "stats.input_change", PercentChange(language, currentWindow.Sum(x => x.Input), previousWindow.Sum(x => x.Input)), "#80ffff"));
                        lines.Add(Metric(language, "stats.output_change", PercentChange(language, currentWindow.Sum(x => x.Output), previousWindow.Sum(x => x.Output)), "#80ffff"));
                        // The forecast looks back at least 7 days. Its growth is per day and is
                        // scaled to a weekly figure for display.
                        var forecastAvailable = history.TryCapacityForecast(Math.Max(days, 7), out var growth, out var daysToFull, 7);
                        lines.Add(Metric(language, "stats.chest_trend", forecastAvailable ? (growth * 7 >= 0 ? "+" : "") + (growth * 7).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " / " + WarehouseLocalization.Text(language, "stats.week") : "-", growth > 0 ? "#ffb347" : "#80ff80"));
                        // When no forecast is available, "not enough" appears. An infinite time
                        // shows "-", a time of zero or less shows the expand prompt, and under 14
                        // days is drawn red.
                        lines.Add(Metric(language, "stats.full_in", !forecastAvailable ? WarehouseLocalization.Text(language, "stats.not_enough") : double.IsInfinity(daysToFull) ? "-" : daysToFull <= 0 ? WarehouseLocalization.Text(language, "board.expand") : daysToFull.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " d", !forecastAvailable || double.IsInfinity(daysToFull) ? "#80ff80" : daysToFull < 14 ? "#ff6666" : "#ffb347"));
                        // For example, 4 tracked days on a 30-day period shows "4 / 30 d".
                        var confidence = Math.Min(history.TrackedDays, days) + " / " + days + " d";
                        lines.Add(Metric(language, "stats.confidence", hasConfidence ? confidence : WarehouseLocalization.Text(language, "stats.not_enough") + " " + confidence, hasConfidence ? "#80ff80" : "#ffb347"));
                        // Uses Math.Max so a period of zero cannot divide by zero.
                        lines.Add(Metric(language, "stats.net_day", FormatSignedAmount((window.Sum(x => x.Input) - window.Sum(x => x.Output)) / Math.Max(1, days)), "white"));
                        break;
                    }
                    case 3:
                    {
                        // Each of these is null when the window is empty, and the lines below then
                        // show "-". OrderBy is stable, so on a tie the earliest day in window
                        // order wins.
                        var busiestInput = window.OrderByDescending(x => x.Input).FirstOrDefault();
                        var busiestOutput = window.OrderByDescending(x => x.Output).FirstOrDefault();
                        var peak = window.OrderByDescending(x => x.Stock).FirstOrDefault();
                        var low = window.OrderBy(x => x.Stock).FirstOrDefault();
                        // On an empty dictionary this returns a default pair with a null key,
                        // which the IsNullOrEmpty checks below catch.
                        var topInput = incoming.OrderByDescending(x => x.Value).FirstOrDefault();
                        var topOutput = outgoing.OrderByDescending(x => x.Value).FirstOrDefault();
                        lines.Add(Metric(language, "stats.busy_in", busiestInput == null ? "-" : FormatAmount(busiestInput.Input), "#80ff80"));
                        lines.Add(Metric(language, "stats.date", busiestInput == null ? "-" : DayLabel(busiestInput.Key, false), "white"));
                        lines.Add(Metric(language, "stats.busy_out", busiestOutput == null ? "-" : FormatAmount(busiestOutput.Output), "#ffb347"));
                        lines.Add(Metric(language, "stats.date", busiestOutput == null ? "-" : DayLabel(busiestOutput.Key, false), "white"));
                        lines.Add(Metric(language, "stats.peak", peak == null ? "-" : FormatAmount(peak.Stock), "#80ff80"));
                        lines.Add(Metric(language, "stats.date", peak == null ? "-" : DayLabel(peak.Key, false), "white"));
                        lines.Add(Metric(language, "stats.low", low == null ? "-" : FormatAmount(low.Stock), "#ffb347"));
                        lines.Add(Metric(language, "stats.date", low == null ? "-" : DayLabel(low.Key, false), "white"));
                        lines.Add(Metric(language, "stats.top_input", string.IsNullOrEmpty(topInput.Key) ? "-" : LocalizedTokenName(topInput.Key, language), "#80ff80"));
                        lines.Add(Metric(language, "stats.amount", string.IsNullOrEmpty(topInput.Key) ? "-" : FormatAmount(topInput.Value), "white"));
                        lines.Add(Metric(language, "stats.top_output", string.IsNullOrEmpty(topOutput.Key) ? "-" : LocalizedTokenName(topOutput.Key, language), "#ffb347"));
                        lines.Add(Metric(language, "stats.amount", string.IsNullOrEmpty(topOutput.Key) ? "-" : FormatAmount(topOutput.Value), "white"));
                        break;
                    }
                    default:
                    {
                        var overview = GetNetworkOverview(language, network, containers, markerRange2, registry);
                        lines.AddRange(overview.Rows);
                        // Pads the rows with placeholders so the write loop always finds twelve
                        // entries.
                        while (lines.Count < 12)
                        {
                            lines.Add(new BoardMessage("-", "-", "white"));
                        }
                        // Overwrites the period cell written above, because the network page has
                        // no period.
                        WriteBoardCell(cells, 1, "<color=#80ffff>" + WarehouseLocalization.Text(language, "network.statistics"));
                        break;
                    }
                }
                // Every page supplies at least twelve lines, so this loop fills cells 4 to 15
                // exactly.
                for (var index = 0; index < 12; index++)
                {
                    var line = lines[index];
                    WriteBoardCell(cells, index + 4, "<color=white>" + line.Name + "\n<color=" + line.Color + ">" + line.Value);
                }
                // The control status cell is optional, and boards without it skip this step.
                if (cells.TryGetValue(-2, out _))
                {
                    string text;
                    if (control == null)
                    {
                        text = "<color=#80ffff>" + WarehouseLocalization.Text(language, "stats.control") + "\n<color=white>E: 1-" + 365 + " AUTO";
                    }
                    else
                    {
                        // Seconds left before the automatic mode returns, floored at 0. A control
                        // changed 45 s ago shows 15.
                        var remaining = Math.Max(0, 60 - (int)(WarehouseClock.UtcNow - control.ChangedAt).TotalSeconds);
                        var daysText = control.Days == null ? WarehouseLocalization.Text(language, "common.auto") : WarehouseLocalization.Format(language, "stats.days", control.Days.Value);
                        var pageText = control.Page == null ? WarehouseLocalization.Text(language, "common.auto") : WarehouseLocalization.Text(language, "stats.page_" + control.Page.Value);
                        text = "<color=#ffb347>" + WarehouseLocalization.Text(language, "stats.manual") + "\n<color=white>" + daysText + " · " + pageText + "\n" + WarehouseLocalization.Format(language, "stats.auto_in", remaining);
                    }
                    WriteBoardCell(cells, -2, text);
                }
            }
        }

        /// <summary>
        /// Reads user input from three control cells in a fixed order, cell 1, then cell 2, then
        /// cell -2, each with its own pair of flags, before the board looks up the group's stored
        /// control.
        /// </summary>
        private void CaptureStatsControls(string group, Dictionary<int, ServersideQoLZDO> cells)
        {
            CaptureStatsControl(group, cells, 1, true, false);
            CaptureStatsControl(group, cells, 2, false, true);
            CaptureStatsControl(group, cells, -2, true, true);
        }
    }
}
