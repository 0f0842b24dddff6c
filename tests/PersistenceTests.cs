/*
 * Checks what the plug-in reads and writes on disk. This covers the config file's language and
 * Enabled switch, the performance log in the data folder, and the stock cache, including a copy
 * taken from the plug-in folder. It also checks that a container-sign list is adopted as a label.
 * Logged captures console output around a start or restart so startup messages can be asserted.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BririVel.Tests
{
    public sealed class PersistenceTests
    {
        private static string Logged(Action action)
        {
            // The previous writer is kept so it can be put back afterwards.
            TextWriter console = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            // Restoring in finally returns the console even when the action throws, so output
            // written later still reaches the real console.
            try { action(); }
            finally { Console.SetOut(console); }
            return captured.ToString();
        }

        [Fact]
        public void PluginStartsWithItsConfigFileAndDataFolder()
        {
            using var world = new TestWorld();
            // With German set in the config, the request prompt is German after a few runs.
            string config = world.WriteConfig("[Localization]\nLanguage = German\n");
            world.Chest(0, 0);
            world.Sign(0, 0, "[WH:Main:IN]");
            var request = world.Sign(-2, -5, "[WH:Main:REQ]");
            Assert.Contains("BririVel Plus 1.1.0: localization", Logged(() => world.Start()));
            Assert.True(File.Exists(world.DataFile("BririVel-performance.log")));
            // Start writes settings missing from the config file back into it with their default
            // values, such as MaxMovesPerCycle = 250.
            Assert.Contains("MaxMovesPerCycle = 250", File.ReadAllText(config));
            world.Run(5);
            Assert.StartsWith("<color=#80ffff>ANFORDERUNG", TestWorld.Text(request));
        }

        [Fact]
        public void EnabledFalseInTheConfigFileSwitchesTheWarehouseOff()
        {
            using var world = new TestWorld();
            world.WriteConfig("[Warehouse]\nEnabled = false\n");
            var input = world.Chest(0, 0, ("Wood", 20));
            world.Sign(0, 0, "[WH:Main:IN]");
            world.Chest(5, 0);
            world.Sign(5, 0, "Wood");
            var request = world.Sign(-2, -5, "[WH:Main:REQ] Wood 3");
            // The object count taken before Start shows that the switched-off warehouse spawns
            // nothing. The assertions also check that no items move and no sign text changes.
            int objects = GameHost.Objects.Count();
            world.Start();
            world.Run(10);
            Assert.Equal(20, TestWorld.Count(input, "Wood"));
            Assert.Equal("[WH:Main:REQ] Wood 3", TestWorld.Text(request));
            Assert.Equal(objects, GameHost.Objects.Count());
        }

        [Fact]
        public void StockCacheOtherWarehousesStockAndPerformanceLog()
        {
            using var world = new TestWorld();
            // An older cache in the plug-in folder is copied into the empty data folder and loaded.
            string older = Path.Combine(world.Root, "plugins", "BririVel", "BririVel-stock-cache.tsv");
            Directory.CreateDirectory(Path.GetDirectoryName(older));
            // A single cache line for one warehouse, in the tab-separated form the loader reads.
            File.WriteAllText(older, "Qg==\tJGl0ZW1fc3RvbmU=\t3\t2025-01-01T11:00:00.0000000Z\n");
            world.Chest(300, 0);
            world.Sign(300, 0, "[WH:B:IN]\nR=20");
            world.Chest(305, 0, ("Stone", 10));
            world.Sign(305, 0, "Stone");
            world.Chest(300, -5);
            world.Sign(300, -5, "[WH:B:OUT]");
            var request = world.Sign(298, -5, "[WH:B:REQ]");
            // Start logs the one warehouse loaded from the copied cache and leaves the cache in
            // the data folder.
            Assert.Contains("Loaded last-known stock for 1 warehouse(s).", Logged(() => world.Start()));
            Assert.True(File.Exists(world.DataFile("BririVel-stock-cache.tsv")));
            world.Run(5);
            // Warehouse A is built after the start: the world index follows its creation.
            world.Chest(0, 0);
            world.Sign(0, 0, "[WH:A:IN]\nR=20");
            world.Chest(5, 0, ("Wood", 40));
            world.Sign(5, 0, "Wood");
            world.Run(10);

            GameHost.SetSignText(request, "[WH:B:REQ] Wood 5");
            world.Run(2);
            // Warehouse B has no Wood, so its request names A's live stock of 40.
            Assert.Contains("A 40 live", TestWorld.Text(request));
            world.Run(35);
            string performance = File.ReadAllText(world.DataFile("BririVel-performance.log"));
            Assert.StartsWith("BririVel Plus 1.1.0 performance log", performance);
            // The whole log is passed as the failure message, so a failed assertion shows what was
            // written.
            Assert.True(performance.Contains("| SUMMARY |"), performance);

            GameHost.SaveWorld();
            // Saving puts both warehouses into the cache, so the restart loads two.
            Assert.Contains("Loaded last-known stock for 2 warehouse(s).", Logged(world.Restart));
        }

        [Fact]
        public void ContainerSignsListIsAdoptedAsLabel()
        {
            using var world = new TestWorld();
            var input = world.Chest(0, 0);
            world.Sign(0, 0, "[WH:Main:IN]\nR=20");
            var wood = world.Chest(5, 0, ("Wood", 40));
            var list = world.Sign(5, 0, "<i ls>Wood 40");
            // Start is given an extra plug-in id, and with it the list sign over the chest is read
            // as a label.
            world.Start("ArgusMagnus.ServersideQoL.ContainerSigns");
            world.Run(5);
            GameHost.AddItems(input, "Wood", 15);
            world.Run(10);

            Assert.Equal("<color=white>Wood", TestWorld.Text(list));
            // 40 + 15 = 55: the deposited Wood is filed into the chest whose list became its
            // label.
            Assert.Equal(55, TestWorld.Count(wood, "Wood"));
            // The label is copied onto the chest.
            Assert.Equal("<color=white>Wood", GameHost.GetSignText(wood));
        }
    }
}
