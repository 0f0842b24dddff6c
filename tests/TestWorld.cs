using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BririVel;
using ServersideQoL;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BririVel.Tests
{
    /// <summary>
    /// A stand-in world with a few items, started through the loader as the game would start the
    /// plug-in. Tests share static game state, so they run one at a time.
    /// </summary>
    internal sealed class TestWorld : IDisposable
    {
        public const string ChestPrefab = "piece_chest_wood";
        public const string SignPrefab = "sign";
        public readonly string Root = Path.Combine(Path.GetTempPath(), "bririvel-test-" + Guid.NewGuid().ToString("N"));

        public TestWorld()
        {
            GameHost.NewWorld();
            WarehouseClock.Source = () => GameHost.NowUtc;
            GameHost.DefineContainerPrefab(ChestPrefab, 5, 2);
            GameHost.DefineSignPrefab(SignPrefab);
            GameHost.DefineItem("Wood", "$item_wood", "Wood", "Holz");
            GameHost.DefineItem("Stone", "$item_stone", "Stone", "Stein");
            GameHost.DefineItem("Resin", "$item_resin", "Resin", "Harz");
            GameHost.DefineItem("CopperOre", "$item_copperore", "Copper ore", "Kupfererz");
            GameHost.DefineItem("Hammer", "$item_hammer", "Hammer", "Hammer", 1, ItemDrop.ItemData.ItemType.Tool);
            GameHost.DefineItem("Club", "$item_club", "Club", "Keule", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            GameHost.DefineRecipe("Recipe_Club", "Club", 1, GameHost.Requirement("Wood", 6));
        }

        public void Start(params string[] loadedPlugins)
        {
            foreach (string guid in loadedPlugins) Chainloader.AddLoaded(guid);
            Chainloader.LoadPlugin(typeof(WarehousePlugin), Root);
            ProcessorHost.Start();
        }

        public void Restart()
        {
            ProcessorHost.Stop();
            Chainloader.Reset();
            Start();
        }

        public ZDO Chest(float x, float z, params (string Item, int Amount)[] items)
        {
            ZDO chest = GameHost.Spawn(ChestPrefab, new Vector3(x, 0, z));
            foreach (var (item, amount) in items) GameHost.AddItems(chest, item, amount);
            return chest;
        }

        /// <summary>A sign half a metre in front of and above the spot (x, z).</summary>
        public ZDO Sign(float x, float z, string text)
        {
            ZDO sign = GameHost.Spawn(SignPrefab, new Vector3(x, 0.5f, z + 0.5f));
            GameHost.SetSignText(sign, text);
            return sign;
        }

        public static string Text(ZDO sign) => GameHost.GetSignText(sign);

        /// <summary>The signs standing at the spot (within a tenth of a metre).</summary>
        public static ZDO[] SignsAt(Vector3 at) => GameHost.Objects
            .Where(o => GameHost.PrefabName(o) == SignPrefab && (o.GetPosition() - at).sqrMagnitude < 0.01f)
            .ToArray();

        public static int Count(ZDO chest, string item) => GameHost.CountItems(chest, item);

        public void Run(double seconds)
        {
            double end = GameHost.Now + seconds;
            while (GameHost.Now + 1e-9 < end) ProcessorHost.Tick((float)Math.Min(0.5, end - GameHost.Now));
        }

        /// <summary>Writes the plug-in's config file before the start, as a player's edit would; returns its path.</summary>
        public string WriteConfig(string text)
        {
            string config = Path.Combine(Root, "config", WarehousePlugin.Guid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, text);
            return config;
        }

        public string DataFile(string name) => Path.Combine(Root, "config", "BririVelPlus", name);

        public void Dispose()
        {
            if (ProcessorHost.Started) ProcessorHost.Stop();
            Chainloader.Reset();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
