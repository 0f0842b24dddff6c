/*
 * Holds the warehouse settings bound to a BepInEx config file, plus small static policies and
 * helpers used around them. These cover clamping the request-result display time, padding a sleep
 * label to board width, grid-bucketed nearest-item lookup, spacing and duplicate ordering rules,
 * translation checks, a replaceable clock, and container eligibility and transfer math. Apart from
 * the settings, most helpers are pure functions of their arguments. The one piece of mutable
 * shared state is WarehouseClock.Source. A SpatialLookup is built once from a snapshot and then
 * only queried.
 */
using BepInEx.Configuration;
using ServersideQoL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BririVel
{

public sealed class WarehouseConfig : ConfigBase<WarehouseConfig>
{
    public override ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<string> Language { get; }
    public ConfigEntry<float> Radius { get; }
    public ConfigEntry<float> MinimumRadius { get; }
    public ConfigEntry<float> MinimumWarehouseDistance { get; }
    public ConfigEntry<float> MarkerDistance { get; }
    public ConfigEntry<float> ScanInterval { get; }
    public ConfigEntry<int> MaxMoves { get; }
    public ConfigEntry<float> StaleInputLockSeconds { get; }
    public ConfigEntry<float> StaleInputLockPlayerDistance { get; }
    public ConfigEntry<float> StaleInputLockMaxSeconds { get; }
    public ConfigEntry<bool> AutoCreateLabels { get; }
    public ConfigEntry<float> LabelDistance { get; }
    public ConfigEntry<float> AutoLabelDelay { get; }
    public ConfigEntry<float> RequestResultSeconds { get; }
    public ConfigEntry<float> BoardPageSeconds { get; }
    public ConfigEntry<float> BoardWakeDistance { get; }
    public ConfigEntry<float> DeliveryNoticeSeconds { get; }
    public ConfigEntry<float> VisitSummarySeconds { get; }
    public ConfigEntry<int> CapacityWarningPercent { get; }
    public ConfigEntry<int> CapacityCriticalPercent { get; }
    public WarehouseConfig(ConfigFile file, Logger logger) : base(file, logger)
    {
        // For MaxMoves and RequestResultSeconds the last string argument differs from the property
        // name ("MaxMovesPerCycle", "ResultDisplaySeconds"), so the two names cannot be assumed to
        // match.
        Enabled = BindEx(file, "Warehouse", true, "Enable the warehouse.", null, null, "Enabled");
        Language = BindEx(file, "Localization", "English", "Default display language. Built in: English, German. External JSON translations may add more.", null, null, "Language");
        Radius = BindEx(file, "Warehouse", 100f, "Storage radius around the input chest.", null, null, "Radius");
        MinimumRadius = BindEx(file, "Warehouse", 10f, "Smallest radius selectable on an IN sign.", null, null, "MinimumRadius");
        MinimumWarehouseDistance = BindEx(file, "Warehouse", 210f, "Minimum distance between warehouse IN chests.", null, null, "MinimumWarehouseDistance");
        MarkerDistance = BindEx(file, "Warehouse", 3f, "Maximum sign-to-chest distance.", null, null, "MarkerDistance");
        ScanInterval = BindEx(file, "Warehouse", 3f, "Seconds between scans.", null, null, "ScanInterval");
        MaxMoves = BindEx(file, "Safety", 250, "Maximum stack moves per scan.", null, null, "MaxMovesPerCycle");
        StaleInputLockSeconds = BindEx(file, "Safety", 30f, "Seconds the IN chest may stay marked in use after its opener left or disconnected before the lock is released. 0 disables.", null, null, "StaleInputLockSeconds");
        StaleInputLockPlayerDistance = BindEx(file, "Safety", 4f, "The player who opened the IN chest keeps its lock while within this distance (m).", null, null, "StaleInputLockPlayerDistance");
        StaleInputLockMaxSeconds = BindEx(file, "Safety", 90f, "Hard limit (s): the IN chest lock is released after this long even if its opener is still nearby.", null, null, "StaleInputLockMaxSeconds");
        AutoCreateLabels = BindEx(file, "Labels", true, "Create persistent localized white labels for homogeneous storage chests.", null, null, "AutoCreateLabels");
        LabelDistance = BindEx(file, "Labels", 1f, "Maximum distance for ordinary storage labels and blank adoption signs.", null, null, "LabelDistance");
        AutoLabelDelay = BindEx(file, "Labels", 90f, "Seconds an unlabeled homogeneous chest must remain unchanged before a sign is created.", null, null, "AutoLabelDelay");
        // The binding does not limit this value itself; the 2–8 second range named in the
        // description is applied by RequestDisplayPolicy.ClampResultSeconds.
        RequestResultSeconds = BindEx(file, "Requests", 8f, "Seconds withdrawal results remain visible before the REQ sign returns to its target-stock view (maximum 8 seconds).", null, null, "ResultDisplaySeconds");
        BoardPageSeconds = BindEx(file, "Display", 3f, "Seconds each warehouse board page remains visible.", null, null, "BoardPageSeconds");
        BoardWakeDistance = BindEx(file, "Display", 5f, "Player distance in metres at which the stock board wakes up.", null, null, "BoardWakeDistance");
        DeliveryNoticeSeconds = BindEx(file, "Display", 6f, "Seconds a completed delivery remains visible on the stock board.", null, null, "DeliveryNoticeSeconds");
        VisitSummarySeconds = BindEx(file, "Display", 12f, "Seconds stock changes since the last visit remain visible after waking the board.", null, null, "VisitSummarySeconds");
        // The warning and critical percentages are bound independently, and nothing here requires
        // warning to be below critical.
        CapacityWarningPercent = BindEx(file, "Display", 80, "Occupied chest percentage at which the capacity display becomes orange.", null, null, "CapacityWarningPercent");
        CapacityCriticalPercent = BindEx(file, "Display", 95, "Occupied chest percentage at which the capacity display becomes red and requests expansion.", null, null, "CapacityCriticalPercent");
    }
}

internal static class RequestDisplayPolicy
{
    internal const float MinimumResultSeconds = 2f;
    internal const float MaximumResultSeconds = 8f;
    /// <summary>Limits the withdrawal-result display time to the supported 2–8 second range.</summary>
    internal static float ClampResultSeconds(float configuredSeconds)
    {
        // Both positive and negative infinity fall back to the maximum rather than the minimum.
        // Finite values are clamped, for example 0.5 becomes 2, 12 becomes 8 and 5 stays 5.
        if (float.IsNaN(configuredSeconds) || float.IsInfinity(configuredSeconds)) return MaximumResultSeconds;
        return Math.Max(MinimumResultSeconds, Math.Min(MaximumResultSeconds, configuredSeconds));
    }
}

internal static class SleepDisplayPolicy
{
    /// <summary>
    /// LabelLength is the count of leading characters of Text taken from the label; the rest of
    /// Text is Z padding.
    /// </summary>
    internal sealed class Layout
    {
        internal string Text { get; }
        internal int LabelLength { get; }
        internal Layout(string text, int labelLength) { Text = text; LabelLength = labelLength; }
    }

    /// <summary>Pads the sleeping label with Z characters to the fixed board width.</summary>
    internal static Layout Create(string localizedLabel, int cellCount)
    {
        if (cellCount <= 0) return new Layout(string.Empty, 0);
        // Whitespace is trimmed first, then trailing Z or z, so a label that already ends in Zs is
        // not padded twice. A label made only of Zs becomes empty.
        string label = (localizedLabel ?? string.Empty).Trim().TrimEnd('Z', 'z');
        int labelLength = Math.Min(label.Length, cellCount);
        // For example, "Ruhe" with 8 cells gives "RuheZZZZ" and LabelLength 4. A label longer than
        // the cell count is cut, and LabelLength then equals the cell count.
        return new Layout((label + new string('Z', cellCount)).Substring(0, cellCount), labelLength);
    }
}

/// <summary>Grid-bucketed nearest-neighbour lookup over an immutable snapshot of items.</summary>
internal sealed class SpatialLookup<T> where T : class
{
    /// <summary>
    /// Coordinates are read once at construction, so later movement of an item is not seen. Order
    /// is the enumeration index and serves only to break distance ties.
    /// </summary>
    private sealed class Entry
    {
        internal T Item;
        internal float X, Y, Z;
        internal int Order;
    }
    private const float CellSize = 16f;
    private readonly Dictionary<Tuple<int, int, int>, List<Entry>> cells = new Dictionary<Tuple<int, int, int>, List<Entry>>();
    internal SpatialLookup(IEnumerable<T> items, Func<T, float> x, Func<T, float> y, Func<T, float> z)
    {
        int order = 0;
        foreach (T item in items)
        {
            Entry entry = new Entry { Item = item, X = x(item), Y = y(item), Z = z(item), Order = order++ };
            // Floor makes negative coordinates fall into negative cells, for example -0.5 lands in
            // cell -1, while cell 0 covers [0, 16).
            Tuple<int, int, int> cell = Tuple.Create(Cell(entry.X), Cell(entry.Y), Cell(entry.Z));
            List<Entry> values; if (!cells.TryGetValue(cell, out values)) cells[cell] = values = new List<Entry>();
            values.Add(entry);
        }
    }
    private static int Cell(float value) { return (int)Math.Floor(value / CellSize); }
    /// <summary>
    /// Returns the item whose squared distance is at most radiusSquared and that passes include.
    /// Include is called only for entries that would beat or tie the current best, not for every
    /// item.
    /// </summary>
    internal T Nearest(float x, float y, float z, float radiusSquared,
        Func<T, bool> include = null, bool preferLastOnTie = false)
    {
        // A negative or NaN radius finds nothing.
        if (radiusSquared < 0 || float.IsNaN(radiusSquared)) return null;
        // Above 4096 (a 64 m radius) every entry is scanned directly instead of visiting a box of
        // cells that would span eight or more cells per axis.
        if (radiusSquared > 4096f)
        {
            Entry found = null; float bestSquared = radiusSquared;
            foreach (List<Entry> values in cells.Values) foreach (Entry entry in values)
            {
                float dx = entry.X - x, dy = entry.Y - y, dz = entry.Z - z;
                float squared = dx * dx + dy * dy + dz * dz;
                if (squared > bestSquared) continue;
                // On equal distance, the default keeps the smallest Order and preferLastOnTie
                // keeps the largest. The winner therefore does not depend on the dictionary's
                // visiting order.
                if (squared == bestSquared && found != null)
                    if (preferLastOnTie ? entry.Order < found.Order : entry.Order > found.Order) continue;
                if (include != null && !include(entry.Item)) continue;
                found = entry; bestSquared = squared;
            }
            return found == null ? null : found.Item;
        }
        float radius = (float)Math.Sqrt(radiusSquared);
        Entry best = null;
        // Starting the best at radiusSquared with a strict greater-than test lets an item exactly
        // on the radius qualify.
        float bestDistance = radiusSquared;
        // The cell box covers the cube around the point, for example x = 10 with radius 8 spans
        // cells 0 to 1. Entries in the cube's corners beyond the radius are rejected by the
        // distance test.
        int minX = Cell(x - radius), maxX = Cell(x + radius);
        int minY = Cell(y - radius), maxY = Cell(y + radius);
        int minZ = Cell(z - radius), maxZ = Cell(z + radius);
        for (int cellX = minX; cellX <= maxX; cellX++)
            for (int cellY = minY; cellY <= maxY; cellY++)
                for (int cellZ = minZ; cellZ <= maxZ; cellZ++)
                {
                    List<Entry> values;
                    if (!cells.TryGetValue(Tuple.Create(cellX, cellY, cellZ), out values)) continue;
                    foreach (Entry entry in values)
                    {
                        float dx = entry.X - x, dy = entry.Y - y, dz = entry.Z - z;
                        float distance = dx * dx + dy * dy + dz * dz;
                        if (distance > bestDistance) continue;
                        if (distance == bestDistance && best != null)
                            if (preferLastOnTie ? entry.Order < best.Order : entry.Order > best.Order) continue;
                        if (include != null && !include(entry.Item)) continue;
                        best = entry; bestDistance = distance;
                    }
                }
        return best == null ? null : best.Item;
    }
}

public static class WarehouseDistancePolicy
{
    /// <summary>
    /// The test is strict, so a distance equal to the minimum is allowed: 210 against 210 is not
    /// too close.
    /// </summary>
    public static bool IsTooClose(float distance, float minimum) { return distance < minimum; }
}
public static class WarehouseDuplicatePolicy
{
    /// <summary>
    /// A negative result puts left first. Canonical entries come first, then the higher
    /// infrastructure count, then the ordinal stable id, with null treated as empty. For example,
    /// left (false, 3, "b") precedes right (false, 1, "a") because its infrastructure is higher.
    /// </summary>
    public static int Compare(bool leftCanonical,int leftInfrastructure,string leftStableId,bool rightCanonical,int rightInfrastructure,string rightStableId)
    {
        int canonical = rightCanonical.CompareTo(leftCanonical); if(canonical!=0)return canonical;
        int infrastructure = rightInfrastructure.CompareTo(leftInfrastructure); if(infrastructure!=0)return infrastructure;
        return StringComparer.Ordinal.Compare(leftStableId??string.Empty,rightStableId??string.Empty);
    }
}

internal static class TranslationGate
{
    internal sealed class Report
    {
        internal readonly List<string> Missing=new List<string>(), Unknown=new List<string>(), InvalidPlaceholders=new List<string>();
        /// <summary>
        /// Only placeholder mismatches make a report invalid; missing and unknown keys are
        /// collected but do not fail it.
        /// </summary>
        internal bool IsValid { get { return InvalidPlaceholders.Count==0; } }
    }
    /// <summary>
    /// Accepts a 2–3 letter code with optional hyphenated 2–8 character subtags in any case.
    /// IsValidLanguageCode trims the input and turns underscores into hyphens first, so "de_AT"
    /// passes.
    /// </summary>
    private static readonly Regex LanguageCode=new Regex(@"^[a-z]{2,3}(?:-[a-z0-9]{2,8})*$",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches composite format items such as {0}, {1,5} or {2:N0} and captures the index.
    /// </summary>
    private static readonly Regex Placeholder=new Regex(@"\{([0-9]+)(?:,[^{}]+)?(?::[^{}]+)?\}",RegexOptions.CultureInvariant);
    internal static bool IsValidLanguageCode(string value){return LanguageCode.IsMatch((value??string.Empty).Trim().Replace('_','-'));}
    internal static Report Validate(IDictionary<string,string> reference,IDictionary<string,string> supplied)
    {
        Report report=new Report();
        // A null dictionary yields an empty report, which counts as valid.
        if(reference==null || supplied==null)return report;
        foreach(KeyValuePair<string,string> required in reference)
        {
            string translation;
            // A blank translation counts as missing and skips the placeholder comparison.
            if(!supplied.TryGetValue(required.Key,out translation) || string.IsNullOrWhiteSpace(translation))report.Missing.Add(required.Key);
            else if(!PlaceholderSet(required.Value).SequenceEqual(PlaceholderSet(translation)))report.InvalidPlaceholders.Add(required.Key);
        }
        foreach(string key in supplied.Keys)if(!reference.ContainsKey(key))report.Unknown.Add(key);
        // Sorting makes the report order independent of dictionary enumeration order.
        report.Missing.Sort(StringComparer.OrdinalIgnoreCase); report.Unknown.Sort(StringComparer.OrdinalIgnoreCase); report.InvalidPlaceholders.Sort(StringComparer.OrdinalIgnoreCase); return report;
    }
    /// <summary>
    /// Compares distinct indices as a set, so order and repetition in the text do not matter, but
    /// "{0} {1}" against "{0}" fails. Indices are sorted as strings ("10" before "2"), which is
    /// consistent because both sides are sorted the same way.
    /// </summary>
    private static string[] PlaceholderSet(string value)
    {return Placeholder.Matches(value??string.Empty).Cast<Match>().Select(match=>match.Groups[1].Value).Distinct().OrderBy(index=>index,StringComparer.Ordinal).ToArray();}
}

internal static class WarehouseClock
{
    /// <summary>
    /// The delegate is replaceable and read on every UtcNow access, so a replacement affects all
    /// callers immediately.
    /// </summary>
    internal static Func<DateTime> Source=delegate(){return DateTime.UtcNow;};
    internal static DateTime UtcNow{get{return Source();}}
}

public static class WarehouseContainerPolicy
{
    public static bool IsPrivatePrefab(string prefabName)
    {
        // The match is case-insensitive and by substring, so any name containing either fragment
        // is private. A null name is not private.
        var value = (prefabName ?? string.Empty).ToLowerInvariant();
        return value.Contains("chest_private") || value.Contains("personal");
    }
    public static bool CanManage(bool endpoint, bool ignored, bool isPrivate, bool inUse, bool hasStorageSign)
        => !endpoint && !ignored && !isPrivate && !inUse && hasStorageSign;
    /// <summary>
    /// Capacity is the free space in matching stacks plus empty slots times the stack ceiling.
    /// Negative inputs count as 0, and a max stack below 1 counts as 1. For example, source 50,
    /// wanted 40, maxStack 20, space 5 and 1 empty slot give capacity 25 and a result of 25.
    /// </summary>
    public static int TransferAmount(int sourceStack, int wanted, int maxStack, int matchingStackSpace, int emptySlots)
    {
        int ceiling = Math.Max(1, maxStack);
        int capacity = Math.Max(0, matchingStackSpace) + Math.Max(0, emptySlots) * ceiling;
        return Math.Min(Math.Min(Math.Max(0, sourceStack), Math.Max(0, wanted)), capacity);
    }
}
}
