// The host's part: builds a stand-in world from a scenario file, starts the mod through the
// stand-in loader, advances the clock, applies the scenario's timed steps and prints what a player
// would see. The scenario format is described in the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BririVel;
using ServersideQoL;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Scenario names are looked up ignoring case, so "Chest1" in an at line finds a chest defined
    /// as "chest1".
    /// </summary>
    private static readonly Dictionary<string, ZDO> Chests = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, ZDO> Signs = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Peer> Players = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Timed steps are gathered from at lines while the file is read and run only after the plugin
    /// has started. Main orders them with OrderBy, which is stable, so steps with the same time
    /// keep their file order.
    /// </summary>
    private static readonly List<(double At, string[] Step)> Steps = new();
    private static readonly List<string> Plugins = new();
    private static readonly List<(string Key, string Value)> Settings = new();
    private static string _chestPrefab = "piece_chest_wood", _signPrefab = "sign";
    private static string _root;
    private static double _end;

    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: example <scenario file> [data root]");
            return 2;
        }
        // The data root is deleted at the start of every run, so translations and saved files from
        // an earlier run never carry over.
        _root = Path.GetFullPath(args.Length > 1 ? args[1] : "example-run");
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
        GameHost.NewWorld();
        // The clock source is set before any scenario line is read and before the plugin is
        // loaded.
        WarehouseClock.Source = () => GameHost.NowUtc;
        // The whole scenario is read before the plugin starts, so every object, file, setting and
        // language already exists when it loads.
        foreach (string raw in File.ReadAllLines(args[0]))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            Define(Split(line));
        }
        StartPlugin();
        // No single tick advances the clock by more than half a second.
        double step = 0.5;
        foreach (var (at, parts) in Steps.OrderBy(s => s.At))
        {
            // For a step at 3 s with the clock at 0, RunUntil ticks six times by 0.5 s before the
            // step is applied.
            RunUntil(at, step);
            Apply(parts);
        }
        RunUntil(_end, step);
        Show();
        PrintFiles();
        return 0;
    }

    private static string[] Split(string line)
    {
        // Words are separated by spaces; "quoted text" is one word, with \n for a line break.
        var words = new List<string>();
        for (int i = 0; i < line.Length;)
        {
            if (line[i] == ' ') { i++; continue; }
            if (line[i] == '"')
            {
                int close = line.IndexOf('"', i + 1);
                if (close < 0) close = line.Length;
                words.Add(line.Substring(i + 1, close - i - 1).Replace("\\n", "\n"));
                i = close + 1;
                continue;
            }
            int end = line.IndexOf(' ', i);
            if (end < 0) end = line.Length;
            words.Add(line.Substring(i, end - i));
            i = end;
        }
        return words.ToArray();
    }

    /// <summary>
    /// Reads three consecutive words from index as x, y and z. For example, chest c 1 2 3 reads
    /// from index 2.
    /// </summary>
    private static Vector3 Position(string[] parts, int index) =>
        new(F(parts[index]), F(parts[index + 1]), F(parts[index + 2]));

    /// <summary>
    /// The invariant culture makes "1.5" parse the same on every system locale.
    /// </summary>
    private static float F(string value) => float.Parse(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Item and piece names come in as single words, so underscores stand for spaces: Fine_Wood
    /// becomes "Fine Wood".
    /// </summary>
    private static string Name(string value) => value.Replace('_', ' ');

    private static void Define(string[] p)
    {
        switch (p[0])
        {
            case "item":
                // Fields 5 to 9 are optional and take the defaults shown. Field 9 is passed ahead
                // of fields 7 and 8, so the call's argument order differs from the line's order.
                GameHost.DefineItem(p[1], p[2], Name(p[3]), Name(p[4]), p.Length > 5 ? int.Parse(p[5]) : 50,
                    p.Length > 6 ? Enum.Parse<ItemDrop.ItemData.ItemType>(p[6]) : ItemDrop.ItemData.ItemType.Material,
                    p.Length > 9 ? int.Parse(p[9]) : 1, p.Length > 7 ? F(p[7]) : 0f, p.Length > 8 ? F(p[8]) : 0f);
                break;
            case "recipe":
                GameHost.DefineRecipe(p[1], p[2], int.Parse(p[3]), Requirements(p.Skip(4)));
                break;
            case "piece":
                GameHost.DefinePiece(p[1], p[2], p[3], Name(p[4]), Name(p[5]), Requirements(p.Skip(6)));
                break;
            case "chestprefab":
                // Only chest lines after this one use the new prefab, because Spawn reads
                // _chestPrefab when the chest line is handled.
                _chestPrefab = p[1];
                GameHost.DefineContainerPrefab(p[1], int.Parse(p[2]), int.Parse(p[3]));
                break;
            case "signprefab":
                _signPrefab = p[1];
                GameHost.DefineSignPrefab(p[1]);
                break;
            case "plugin": Plugins.Add(p[1]); break;
            case "config": Settings.Add((p[1], p[2])); break;
            case "file": // a file the server's admin put under the data root (a translation ...): file <path in root> <source>
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, p[1])));
                File.Copy(p[2], Path.Combine(_root, p[1]), true);
                break;
            case "language": GameHost.SetLanguage(p[1]); break;
            case "chest":
                // The words are chest name x y z, followed by prefab:count words that are put in
                // at once.
                Chests[p[1]] = GameHost.Spawn(_chestPrefab, Position(p, 2));
                Put(p[1], p.Skip(5));
                break;
            case "sign":
                Signs[p[1]] = GameHost.Spawn(_signPrefab, Position(p, 2));
                GameHost.SetSignText(Signs[p[1]], p.Length > 5 ? p[5] : "");
                break;
            case "player":
                Players[p[1]] = ProcessorHost.AddPeer(p[1], Position(p, 2));
                break;
            case "at":
                // The step is the rest of the line after the time. For example, at 12 put c1
                // Wood:5 stores (12, [put, c1, Wood:5]).
                Steps.Add((double.Parse(p[1], CultureInfo.InvariantCulture), p.Skip(2).ToArray()));
                break;
            case "end":
                _end = double.Parse(p[1], CultureInfo.InvariantCulture);
                break;
            default:
                // Main does not catch this, so a misspelled line ends the run before the plugin
                // starts.
                throw new FormatException("Unknown scenario line: " + string.Join(' ', p));
        }
    }

    /// <summary>
    /// Each word is prefab:amount[:n] with the third field defaulting to 0. For example, Wood:10
    /// becomes Requirement("Wood", 10, 0).
    /// </summary>
    private static Piece.Requirement[] Requirements(IEnumerable<string> parts) =>
        parts.Select(part => part.Split(':'))
            .Select(r => GameHost.Requirement(r[0], int.Parse(r[1]), r.Length > 2 ? int.Parse(r[2]) : 0))
            .ToArray();

    private static void Put(string chest, IEnumerable<string> items)
    {
        foreach (string[] item in items.Select(i => i.Split(':')))
        {
            int wanted = int.Parse(item[1]);
            int added = GameHost.AddItems(Chests[chest], item[0], wanted);
            // A chest that runs out of room prints the shortfall and the scenario goes on.
            if (added < wanted) Console.WriteLine($"  (chest {chest} had room for {added} of {wanted} {item[0]})");
        }
    }

    private static void StartPlugin()
    {
        // Other plugins are marked loaded before the mod itself is loaded.
        foreach (string guid in Plugins) Chainloader.AddLoaded(guid);
        Chainloader.LoadPlugin(typeof(WarehousePlugin), _root);
        // Settings are applied the way a player edits them in the config file's entries.
        foreach (var (key, value) in Settings)
        {
            // The key is a property name of WarehouseConfig whose value carries a Value property.
            // If the property is unknown, or its value is null, the setting is reported as
            // unknown.
            object entry = typeof(WarehouseConfig).GetProperty(key)?.GetValue(WarehouseConfig.Instance)
                ?? throw new FormatException("Unknown setting: " + key);
            var valueProperty = entry.GetType().GetProperty("Value");
            // The text is converted to the type of Value with the invariant culture. So config
            // with a float setting takes "2.5", and a bool setting takes "true".
            valueProperty.SetValue(entry, Convert.ChangeType(value, valueProperty.PropertyType, CultureInfo.InvariantCulture));
        }
        // The processor starts only after every setting is in place.
        ProcessorHost.Start();
    }

    private static void RunUntil(double at, double step)
    {
        // The last tick is shortened so the clock lands on the target. From 0 to 1.2 the ticks are
        // 0.5, 0.5 and 0.2. The 1e-9 margin keeps rounding from adding a tiny extra tick.
        while (GameHost.Now + 1e-9 < at)
            ProcessorHost.Tick((float)Math.Min(step, at - GameHost.Now));
    }

    private static void Apply(string[] p)
    {
        // Line breaks in the step are printed back as \n, so each step stays on one console line.
        Console.WriteLine($"--- t={GameHost.Now:0.#}s: {string.Join(' ', p).Replace("\n", "\\n")}");
        switch (p[0])
        {
            case "write": GameHost.SetSignText(SignAt(p[1]), p.Length > 2 ? p[2] : ""); break;
            case "put": Put(p[1], p.Skip(2)); break;
            case "take":
                foreach (string[] item in p.Skip(2).Select(i => i.Split(':')))
                    GameHost.RemoveItems(Chests[p[1]], item[0], int.Parse(item[1]));
                break;
            case "move": ProcessorHost.MovePeer(Players[p[1]], Position(p, 2)); break;
            // The player is also dropped from Players, so a later step naming it throws
            // KeyNotFoundException.
            case "leave": ProcessorHost.RemovePeer(Players[p[1]]); Players.Remove(p[1]); break;
            case "open": ProcessorHost.SetInUse(Chests[p[1]], true, Players[p[2]]); break;
            case "close": ProcessorHost.SetInUse(Chests[p[1]], false); break;
            case "destroy":
                // Signs are checked first, so a name used for both a sign and a chest destroys
                // only the sign.
                if (Signs.Remove(p[1], out ZDO sign)) GameHost.Destroy(sign);
                else if (Chests.Remove(p[1], out ZDO chest)) GameHost.Destroy(chest);
                break;
            case "save": GameHost.SaveWorld(); break;
            // The world objects stay. The loader is cleared and the plugin is loaded again with
            // the same plugin list and settings.
            case "restart":
                ProcessorHost.Stop();
                Chainloader.Reset();
                StartPlugin();
                break;
            case "show": Show(); break;
            default: throw new FormatException("Unknown step: " + string.Join(' ', p));
        }
    }

    private static void Show()
    {
        Console.WriteLine($"=== world at t={GameHost.Now:0.#}s");
        // This maps each live named sign to its scenario name. Signs that are not named, such as
        // those the mod spawns, are printed as "placed".
        var named = Signs.Where(s => IsAlive(s.Value)).ToDictionary(s => s.Value, s => s.Key);
        // Signs are listed by x, then z, then y from high to low, so stacked signs print top
        // first.
        foreach (ZDO zdo in GameHost.Objects.Where(IsSign).OrderBy(z => z.GetPosition().x).ThenBy(z => z.GetPosition().z).ThenByDescending(z => z.GetPosition().y))
        {
            string name = named.TryGetValue(zdo, out string n) ? n : "placed";
            Vector3 at = zdo.GetPosition();
            Console.WriteLine($"sign {name} ({at.x:0.##} {at.y:0.##} {at.z:0.##}): {GameHost.GetSignText(zdo).Replace("\n", " | ")}");
        }
        foreach (var (name, chest) in Chests.Where(c => IsAlive(c.Value)))
        {
            // Stacks are grouped by prefab and their sizes summed, so two stacks of 50 Wood show
            // as "Wood 100".
            string items = string.Join(", ", GameHost.ListItems(chest).GroupBy(i => i.Prefab)
                .Select(g => $"{g.Key} {g.Sum(i => i.Stack)}"));
            Console.WriteLine($"chest {name}: {(items.Length == 0 ? "empty" : items)}");
        }
    }

    // A named sign, or a placed one addressed by its position "x,y,z" (the sign nearest to it).
    private static ZDO SignAt(string name) => Signs.TryGetValue(name, out ZDO sign) ? sign
        : GameHost.Objects.Where(IsSign).OrderBy(z => (z.GetPosition() - Position(name.Split(','), 0)).sqrMagnitude).First();

    /// <summary>
    /// Every call searches all world objects.
    /// </summary>
    private static bool IsAlive(ZDO zdo) => GameHost.Objects.Contains(zdo);

    /// <summary>
    /// Only objects of the current sign prefab count, so signs spawned before a later signprefab
    /// line are not matched.
    /// </summary>
    private static bool IsSign(ZDO zdo) => GameHost.PrefabName(zdo) == _signPrefab;

    private static void PrintFiles()
    {
        string data = Path.Combine(_root, "config", "BririVelPlus");
        if (!Directory.Exists(data)) return;
        // Files are printed in ordinal name order with at most 12 lines each, and "..." marks a
        // longer file.
        foreach (string file in Directory.GetFiles(data).OrderBy(f => f, StringComparer.Ordinal))
        {
            string[] lines = File.ReadAllLines(file);
            Console.WriteLine($"=== file {Path.GetFileName(file)} ({lines.Length} lines)");
            foreach (string line in lines.Take(12)) Console.WriteLine("  " + line);
            if (lines.Length > 12) Console.WriteLine("  ...");
        }
    }
}
