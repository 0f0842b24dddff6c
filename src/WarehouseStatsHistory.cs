/*
 * Keeps up to 90 days of per-day warehouse counters, keyed by the date from WarehouseClock.UtcNow,
 * with per-item input and output totals and a daily stock and chest-occupancy snapshot. AddInput,
 * AddOutput and SetSnapshot write into today's Day, which Today creates on demand. Window,
 * PreviousWindow, SumItems and TryCapacityForecast read ranges back. Parse and Serialize
 * round-trip the history as one pipe-separated line per day, while Changed marks unsaved edits
 * until Serialize clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ServersideQoL;

namespace BririVel;

internal sealed class WarehouseStatsHistory
{
    private readonly SortedDictionary<int, Day> _days = new();
    /// <summary>
    /// Item name to summed stack count from the last SetSnapshot only; it is rebuilt on each
    /// snapshot and never serialized.
    /// </summary>
    public readonly Dictionary<string, int> CurrentStock = new();
    /// <summary>
    /// Set by any added amount, snapshot difference, new day or pruned day; only Serialize clears
    /// it.
    /// </summary>
    public bool Changed { get; private set; }
    /// <summary>
    /// Counts calendar days from the oldest kept day through today inclusive, never below 1 when
    /// any day exists: an oldest day four days back gives 5.
    /// </summary>
    public int TrackedDays => _days.Count == 0 ? 0 : Math.Max(1, (WarehouseClock.UtcNow.Date - ParseKey(_days.Keys.First())).Days + 1);
    public int FirstDayKey => _days.Count == 0 ? Key(WarehouseClock.UtcNow.Date) : _days.Keys.First();

    internal sealed class Day
    {
        public int Key;
        public int Input;
        public int Output;
        public int Stock;
        public int Occupied;
        public int Capacity;
        public readonly Dictionary<string, int> Inputs = new();
        public readonly Dictionary<string, int> Outputs = new();
    }

    public static WarehouseStatsHistory Parse(string? value)
    {
        var history = new WarehouseStatsHistory();
        foreach (var line in (value ?? "").Split(['\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('|');
            // Lines without exactly eight fields or with a non-numeric key are skipped; other
            // numeric fields that fail to parse stay 0, and a repeated key keeps the later line.
            if (parts.Length != 8 || !int.TryParse(parts[0], out var key)) continue;
            var day = new Day { Key = key };
            int.TryParse(parts[1], out day.Input); int.TryParse(parts[2], out day.Output);
            int.TryParse(parts[3], out day.Stock); int.TryParse(parts[4], out day.Occupied); int.TryParse(parts[5], out day.Capacity);
            ParseMap(parts[6], day.Inputs); ParseMap(parts[7], day.Outputs);
            history._days[key] = day;
        }
        // Pruning right after loading drops stale days and sets Changed if any were removed, so a
        // freshly parsed history can already need saving.
        history.Prune();
        return history;
    }

    public void AddInput(string token, int amount) => Add(token, amount, true);
    public void AddOutput(string token, int amount) => Add(token, amount, false);
    private void Add(string token, int amount, bool input)
    {
        // Rejected input returns before Today, so it neither creates today's Day nor sets Changed.
        if (string.IsNullOrWhiteSpace(token) || amount <= 0) return;
        var day = Today(); var target = input ? day.Inputs : day.Outputs;
        target[token] = target.TryGetValue(token, out var old) ? old + amount : amount;
        if (input) day.Input += amount; else day.Output += amount;
        Changed = true;
    }

    public void SetSnapshot(List<ServersideQoLZDO> stores, Func<ServersideQoLZDO, IEnumerable<ItemDrop.ItemData>?> inventory)
    {
        CurrentStock.Clear();
        var occupied = 0;
        foreach (var store in stores)
        {
            var items = inventory(store);
            // A store with no inventory adds no stock and is not occupied, but it still counts
            // toward Capacity through stores.Count.
            if (items is null) continue;
            var used = false;
            foreach (var item in items.Where(item => item is not null && item.m_stack > 0 && item.m_shared is not null))
            {
                used = true; var name = item.m_shared.m_name;
                CurrentStock[name] = CurrentStock.TryGetValue(name, out var old) ? old + item.m_stack : item.m_stack;
            }
            if (used) occupied++;
        }
        var day = Today(); var stock = CurrentStock.Values.Sum();
        // Changed is set only when a total differs, so repeating an identical snapshot does not
        // force a save unless Today just created the day.
        if (day.Stock != stock || day.Occupied != occupied || day.Capacity != stores.Count) { day.Stock = stock; day.Occupied = occupied; day.Capacity = stores.Count; Changed = true; }
    }

    public List<Day> Window(int days)
    {
        // Covers today and the days-1 days before it, with days below 1 treated as 1: 7 starts six
        // days back.
        var minimum = Key(WarehouseClock.UtcNow.Date.AddDays(-(Math.Max(1, days) - 1)));
        return _days.Values.Where(x => x.Key >= minimum).ToList();
    }

    public List<Day> PreviousWindow(int days)
    {
        var today = WarehouseClock.UtcNow.Date;
        // The same-length span just before Window: for 7, from 13 days back through 7 days back.
        var minimum = Key(today.AddDays(-(Math.Max(1, days) * 2 - 1)));
        var maximum = Key(today.AddDays(-Math.Max(1, days)));
        return _days.Values.Where(x => x.Key >= minimum && x.Key <= maximum).ToList();
    }

    public Dictionary<string, int> SumItems(int days, bool input)
    {
        var result = new Dictionary<string, int>();
        foreach (var day in Window(days))
            foreach (var item in input ? day.Inputs : day.Outputs)
                result[item.Key] = result.TryGetValue(item.Key, out var old) ? old + item.Value : item.Value;
        return result;
    }

    /// <summary>
    /// Fits a least-squares line through the occupied chest counts of the days in the window that
    /// recorded a capacity, against calendar days, so a gap keeps its length. growthPerDay is its
    /// slope; daysToFull is how long that slope takes to fill today's free chests: 0 when already
    /// full, infinity when occupancy is not growing. Fewer than minDays (at least 2) such days give
    /// false, with growth 0 and infinity.
    /// </summary>
    public bool TryCapacityForecast(int lookbackDays, out double growthPerDay, out double daysToFull, int minDays = 2)
    {
        growthPerDay = 0; daysToFull = double.PositiveInfinity;
        var points = Window(lookbackDays).Where(d => d.Capacity > 0).ToList();
        if (points.Count < Math.Max(2, minDays)) return false;
        var origin = ParseKey(points[0].Key);
        var xs = points.Select(d => (ParseKey(d.Key) - origin).TotalDays).ToList();
        double meanX = xs.Average(), meanY = points.Average(d => (double)d.Occupied);
        double spread = xs.Sum(x => (x - meanX) * (x - meanX));
        if (spread <= 0) return false;
        // Worked case: occupancy 10, 12 and 14 on consecutive days gives a mean x of 1, a mean y
        // of 12, a spread of 2 and a slope of 4/2 = 2.
        growthPerDay = xs.Select((x, i) => (x - meanX) * (points[i].Occupied - meanY)).Sum() / spread;
        var last = points[points.Count - 1];
        var free = last.Capacity - last.Occupied;
        // Uses the newest day with a capacity, which may not be today: with capacity 20 and 14
        // occupied, 6 free chests at slope 2 give 3 days.
        daysToFull = free <= 0 ? 0 : growthPerDay > 0 ? free / growthPerDay : double.PositiveInfinity;
        return true;
    }

    public string Serialize()
    {
        // Serializing counts as saving, so Changed is cleared here even though the caller stores
        // the text.
        Prune(); Changed = false;
        // Field order is key, input, output, stock, occupied, capacity, inputs, outputs, which is
        // the order Parse reads back.
        return string.Join("\n", _days.Values.Select(d => string.Join("|", d.Key, d.Input, d.Output, d.Stock, d.Occupied, d.Capacity, FormatMap(d.Inputs), FormatMap(d.Outputs))));
    }

    /// <summary>
    /// One row per kept day, oldest first: ISO date, input, output, stock, occupied chests and
    /// chests, then that day's items in and out as "name xN" lists named through itemName. Fields
    /// holding a comma, quote or line break are quoted; nothing is changed or marked saved.
    /// </summary>
    public string ToCsv(Func<string, string> itemName)
    {
        // Items are ordered by amount descending, then ordinally by name; a null itemName or an
        // empty result falls back to the raw item name.
        string Items(Dictionary<string, int> map) => string.Join("; ", map.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => (itemName?.Invoke(x.Key) is { Length: > 0 } name ? name : x.Key) + " x" + x.Value.ToString(CultureInfo.InvariantCulture)));
        static string Field(string value) => value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        var lines = new List<string> { "Date,Input,Output,Stock,OccupiedChests,Chests,ItemsIn,ItemsOut" };
        foreach (var d in _days.Values)
            lines.Add(string.Join(",", new[] { d.Input, d.Output, d.Stock, d.Occupied, d.Capacity }.Select(x => x.ToString(CultureInfo.InvariantCulture))
                .Prepend(ParseKey(d.Key).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(Field(Items(d.Inputs))).Append(Field(Items(d.Outputs)))));
        // Rows end with CRLF, including the last one.
        return string.Join("\r\n", lines) + "\r\n";
    }

    private Day Today()
    {
        Prune();
        var key = Key(WarehouseClock.UtcNow.Date);
        // A new day starts with all counters at zero and sets Changed even before anything is
        // added to it.
        if (!_days.TryGetValue(key, out var day)) { day = new Day { Key = key }; _days[key] = day; Changed = true; }
        return day;
    }

    private void Prune()
    {
        // Keeps today plus the 89 previous days, 90 in all.
        var minimum = Key(WarehouseClock.UtcNow.Date.AddDays(-89));
        foreach (var key in _days.Keys.Where(x => x < minimum).ToList()) { _days.Remove(key); Changed = true; }
    }

    /// <summary>
    /// Packs a date as year*10000 + month*100 + day, so integer order matches date order: year Y,
    /// month 3, day 5 gives Y*10000 + 305.
    /// </summary>
    private static int Key(DateTime date) => date.Year * 10000 + date.Month * 100 + date.Day;
    private static DateTime ParseKey(int key) => new(key / 10000, key / 100 % 100, key % 100);

    private static string FormatMap(Dictionary<string, int> map) =>
        string.Join(",", map.OrderBy(x => x.Key).Select(x => $"{Uri.EscapeDataString(x.Key)}={x.Value.ToString(CultureInfo.InvariantCulture)}"));

    private static void ParseMap(string? value, Dictionary<string, int> map)
    {
        foreach (var entry in (value ?? "").Split([','], StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits on the last '=' and skips entries with an empty name or a non-integer amount;
            // a repeated name keeps the later amount.
            var separator = entry.LastIndexOf('='); if (separator <= 0 || !int.TryParse(entry.Substring(separator + 1), out var amount)) continue;
            map[Uri.UnescapeDataString(entry.Substring(0, separator))] = amount;
        }
    }
}
