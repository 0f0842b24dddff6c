/*
 * Tests WarehouseStatsHistory parsing, serialization, CSV export, calendar-day windows and the
 * chest-capacity forecast. WarehouseClock.Source is static shared state, so every test pins it to
 * Today before parsing.
 */
using System;
using System.Linq;
using Xunit;

namespace BririVel.Tests
{
    public class WarehouseStatsHistoryTests
    {
        static readonly DateTime Today = new DateTime(2025, 12, 31, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>One stored day: key|input|output|stock|occupied|capacity|items in|items out.</summary>
        static string Line(int daysAgo, int input, int occupied = 0, int capacity = 0, string inputs = "") =>
            $"{Today.AddDays(-daysAgo):yyyyMMdd}|{input}|0|0|{occupied}|{capacity}|{inputs}|";

        [Fact]
        public void ParseSkipsBadLinesAndSerializeAndCsvGiveTheKeptDays()
        {
            WarehouseClock.Source = () => Today;
            // The text line and the line with the non-date key are dropped. The kept days come
            // back sorted by date, with tokens still percent-encoded, yet Changed stays false.
            var history = WarehouseStatsHistory.Parse(
                "20251231|5|3|40|2|4|%24item_wood=5|%24item_stone=3\nbad line\n2025x|1|2|3|4|5||\n20251230|1|0|35|2|4|Tar%2C%20black=1|");
            Assert.Equal("20251230|1|0|35|2|4|Tar%2C%20black=1|\n20251231|5|3|40|2|4|%24item_wood=5|%24item_stone=3", history.Serialize());
            Assert.False(history.Changed);
            // The CSV decodes tokens and quotes values that contain a comma. It uses the
            // callback's name when one is given, otherwise the raw token, and ends rows with CRLF.
            Assert.Equal("Date,Input,Output,Stock,OccupiedChests,Chests,ItemsIn,ItemsOut\r\n"
                + "2025-12-30,1,0,35,2,4,\"Tar, black x1\",\r\n"
                + "2025-12-31,5,3,40,2,4,Wood x5,$item_stone x3\r\n",
                history.ToCsv(token => token == "$item_wood" ? "Wood" : null));
        }

        [Fact]
        public void WindowsCountCalendarDaysAndNinetyDaysAreKept()
        {
            WarehouseClock.Source = () => Today;
            var history = WarehouseStatsHistory.Parse(string.Join("\n",
                Line(0, 1, inputs: "a=1"), Line(6, 2, inputs: "a=2"), Line(7, 4, inputs: "a=4"), Line(13, 8), Line(14, 16),
                Line(60, 32), Line(90, 64)));
            // Changed is true here because the day 90 days ago is pruned.
            Assert.True(history.Changed);
            // Window(7) covers today and the six days before it, 1+2=3. PreviousWindow(7) covers
            // days 7 to 13, 4+8=12. Window(365) sums only the kept days, 1+2+4+8+16+32=63.
            Assert.Equal(3, history.Window(7).Sum(d => d.Input));
            Assert.Equal(12, history.PreviousWindow(7).Sum(d => d.Input));
            Assert.Equal(63, history.Window(365).Sum(d => d.Input));
            // Counts calendar days from the oldest kept day, 60 days ago, through today inclusive.
            Assert.Equal(61, history.TrackedDays);
            Assert.Equal(3, history.SumItems(7, true)["a"]);
        }

        [Fact]
        public void CapacityForecastFitsOccupiedChestsOverCalendarDays()
        {
            WarehouseClock.Source = () => Today;
            var growing = WarehouseStatsHistory.Parse(string.Join("\n", Line(6, 0, 3, 20), Line(3, 0, 6, 20), Line(0, 0, 9, 20)));
            // Occupied chests rise 3, 6, 9 over days 6, 3, 0: a growth of 1 chest per day. That
            // leaves 20-9=11 days to full.
            Assert.True(growing.TryCapacityForecast(7, out double growth, out double daysToFull, 3));
            Assert.Equal(1, growth, 6);
            Assert.Equal(11, daysToFull, 6);
            // With 7 as the last argument the same data fails, and the outputs are reset to 0 and
            // infinity.
            Assert.False(growing.TryCapacityForecast(7, out growth, out daysToFull, 7));
            Assert.Equal((0d, double.PositiveInfinity), (growth, daysToFull));

            var full = WarehouseStatsHistory.Parse(string.Join("\n", Line(1, 0, 4, 5), Line(0, 0, 5, 5)));
            // Already at 5 of 5 chests, so days to full is 0.
            Assert.True(full.TryCapacityForecast(7, out _, out daysToFull));
            Assert.Equal(0, daysToFull);
        }
    }
}
