/*
 * Covers the signs that describe and shape a warehouse. These are the INFO sign's capacity counts
 * and the help sign beside an IN marker. Also checked are the distance and name rules between IN
 * markers, and renaming, which relinks OUT, REQ and INFO. The CLEAN, DELETE and IGNORE markers are
 * tested, along with translations, built in or read from JSON files in the data folder. The
 * helpers fetch signs by position, so help signs and board cells the warehouse places itself can
 * be read where it puts them.
 */
using System.IO;
using System.Linq;
using ServersideQoL;
using UnityEngine;
using Xunit;

namespace BririVel.Tests
{
    public class TopologyTests
    {
        private static ZDO[] SignsAt(float x, float y, float z) => TestWorld.SignsAt(new Vector3(x, y, z));

        /// <summary>
        /// Single throws unless exactly one sign stands at the spot.
        /// </summary>
        private static string TextAt(float x, float y, float z) => TestWorld.Text(SignsAt(x, y, z).Single());

        [Fact]
        public void InfoSignShowsCapacityAndFollowsStock()
        {
            using var world = new TestWorld();
            ZDO input = world.Chest(0, 0);
            world.Sign(0, 0, "[WH:Main:IN]\nR=30");
            world.Chest(5, 0, ("Wood", 30)); world.Sign(5, 0, "Wood");
            world.Chest(10, 0, ("Stone", 20)); world.Sign(10, 0, "Stone");
            ZDO spare = world.Chest(15, 0); world.Sign(15, 0, "misc");
            ZDO info = world.Sign(-4, -5, "[WH:Main:INFO]");
            world.Start();
            world.Run(10);
            // There are three storage chests. Wood and Stone hold items, the empty misc chest
            // counts as empty reserved, and none is free.
            Assert.Equal("<color=white>WAREHOUSE MAIN\nFree: 0\nEmpty reserved: 1\nOccupied: 2 / 3", TestWorld.Text(info));

            GameHost.AddItems(input, "Resin", 10);
            world.Run(10);
            // Resin has no labelled chest, so it goes to misc, which makes all three chests
            // occupied.
            Assert.Equal(10, TestWorld.Count(spare, "Resin"));
            Assert.Equal("<color=white>WAREHOUSE MAIN\nFree: 0\nEmpty reserved: 0\nOccupied: 3 / 3", TestWorld.Text(info));
        }

        [Fact]
        public void HelpSignsShowTopologyAndRenameRelinksSigns()
        {
            using var world = new TestWorld();
            // Placed first, so this sign comes before Main's IN sign in the sign order.
            world.Chest(400, 0); ZDO duplicate = world.Sign(400, 0, "note");
            ZDO input = world.Chest(0, 0);
            ZDO inSign = world.Sign(0, 0, "[WH:Main:IN]\nR=30");
            // A blank sign: the chest gets an automatic label of this warehouse, which the rename carries.
            world.Chest(5, 0, ("Wood", 30)); world.Sign(5, 0, "");
            ZDO output = world.Chest(0, -5); ZDO outSign = world.Sign(0, -5, "[WH:Main:OUT]");
            ZDO request = world.Sign(-2, -5.5f, "[WH:Main:REQ]");
            ZDO info = world.Sign(-4, -5.5f, "[WH:Main:INFO]");
            world.Chest(100, 0); ZDO near = world.Sign(100, 0, "note");
            world.Start();
            // The help sign comes with the general help text; the next cycle writes the status.
            world.Run(35);
            // The help sign stands at an offset of (1.2, 0.5, 0.5) from the IN chest. It reports
            // the radius, the distance check and a REQ line.
            Assert.Equal("<color=#80ffff>WAREHOUSE MAIN\n<color=white>RADIUS 30 M\n<color=#80ff80>DISTANCE OK\n<color=white>REQ: WOOD 100", TextAt(1.2f, 0.5f, 0.5f));

            // A second IN 100 m away (minimum 210 m) and a third one reusing the name, in German.
            GameHost.SetSignText(near, "[WH:North:IN]");
            GameHost.SetSignText(duplicate, "[WH:Main:IN]\nLANG=de");
            // After these runs North is locked as too close, at 100 against a minimum of 210. The
            // duplicate Main is locked in German because its name is taken.
            world.Run(40);
            Assert.Equal("<color=#ff6666>WAREHOUSE LOCKED\nTOO CLOSE TO MAIN: 100 M (MIN. 210 M)\n<color=white>MIN 210 M\nCORRECT IN MARKER", TextAt(101.2f, 0.5f, 0.5f));
            Assert.StartsWith("<color=#ff6666>LAGER GESPERRT\nNAME BEREITS VERGEBEN\n", TextAt(401.2f, 0.5f, 0.5f));
            // The rejected duplicate does not lock Main: what goes into its IN chest is still stored.
            GameHost.AddItems(input, "Wood", 4);
            world.Run(3);
            // All 4 Wood leave IN for the chest labelled from the blank sign.
            Assert.Equal(0, TestWorld.Count(input, "Wood"));

            // Renaming IN rewrites the OUT sign to the new name, and REQ and INFO follow. A Wood 5
            // request then fills OUT, and INFO heads with DEPOT.
            GameHost.SetSignText(inSign, "[WH:Depot:IN]\nR=30");
            world.Run(3);
            Assert.Equal("<color=white>[WH:Depot:OUT]", TestWorld.Text(outSign));
            GameHost.SetSignText(request, "Wood 5");
            world.Run(5);
            Assert.Equal(5, TestWorld.Count(output, "Wood"));
            Assert.StartsWith("<color=white>WAREHOUSE DEPOT\n", TestWorld.Text(info));

            // A name another IN marker uses is refused: the linked signs keep the old one.
            GameHost.SetSignText(inSign, "[WH:North:IN]\nR=30");
            world.Run(3);
            Assert.Equal("<color=white>[WH:Depot:OUT]", TestWorld.Text(outSign));

            // With that IN marker gone, the one 100 m away is no longer too close.
            GameHost.Destroy(inSign);
            world.Run(3);
            // North now shows the normal cyan header instead of the locked one.
            Assert.StartsWith("<color=#80ffff>WAREHOUSE NORTH\n", TextAt(101.2f, 0.5f, 0.5f));
        }

        [Fact]
        public void CleanDeleteAndIgnoreMarkers()
        {
            using var world = new TestWorld();
            ZDO input = world.Chest(0, 0);
            world.Sign(0, 0, "[WH:Main:IN]\nR=30");
            // The IGNORE sign beside the chest keeps it out of the warehouse. Its Wood label
            // receives no Wood, and its Stone 3 stays.
            ZDO ignored = world.Chest(10, 0, ("Stone", 3)); world.Sign(10, 0, "Wood"); world.Sign(10.5f, -0.5f, "[WH:IGNORE]");
            ZDO misc = world.Chest(15, 0); world.Sign(15, 0, "misc");
            world.Chest(20, 0); world.Sign(20, 0, "Stone");
            ZDO board = world.Sign(-10, -10.5f, "[WH:Main:BOARD]");
            // Two boards on one anchor spot: their page signs stand in stacks of two.
            world.Sign(30, -10.5f, "[WH:Main:BOARD]");
            world.Sign(30, -10.5f, "[WH:Main:BOARD]");
            ZDO clean = GameHost.Spawn(TestWorld.SignPrefab, new Vector3(30, 2, -10));
            world.Start();
            world.Run(10);
            // Counts the 16 cells of the first board in the strip from x -14 to -9 at z -10.
            Assert.Equal(16, GameHost.Objects.Count(o => o.GetPosition().z == -10 && o.GetPosition().x is >= -14 and <= -9));
            ZDO[] stack = SignsAt(30, 2, -10);
            // The page signs of the two boards plus the spawned sign make three at this spot.
            Assert.Equal(3, stack.Length);

            GameHost.AddItems(input, "Wood", 30);
            // CLEAN removes the signs stacked at its spot, itself included. DELETE on the board
            // anchor removes the board's cells in the counted strip.
            GameHost.SetSignText(clean, "[WH:CLEAN]");
            GameHost.SetSignText(board, "[WH:DELETE]");
            world.Run(0.5);
            // The stack is gone; the boards place their missing cells again later.
            Assert.DoesNotContain(GameHost.Objects, stack.Contains);
            Assert.Equal(0, GameHost.Objects.Count(o => o.GetPosition().z == -10 && o.GetPosition().x is >= -14 and <= -9));

            world.Run(10);
            Assert.Equal(0, TestWorld.Count(ignored, "Wood"));
            Assert.Equal(3, TestWorld.Count(ignored, "Stone"));
            // All 30 Wood go to misc, because the ignored chest's label does not take part.
            Assert.Equal(30, TestWorld.Count(misc, "Wood"));
        }

        [Fact]
        public void GermanWarehouseAndExternalTranslations()
        {
            using var world = new TestWorld();
            Directory.CreateDirectory(Path.GetDirectoryName(world.DataFile("fr.json")));
            // fr.json swaps {0} and {1}, so the amount comes before the item. Keys it lacks stay
            // in English.
            File.WriteAllText(world.DataFile("fr.json"), "{ \"info.free\": \"Libre :\", \"request.done\": \"Livré : {1} x {0}\" }");
            File.WriteAllText(world.DataFile("es.json"), "{ \"info.free\": \"Libre:\", \"request.done\": \"Entregado: {0}\" }");
            world.Chest(0, 0, ("Wood", 40));
            // LANG on each IN marker picks that warehouse's language: de is built in, while fr and
            // es come from the files.
            world.Sign(0, 0, "[WH:Haus:IN]\nR=30\nLANG=de");
            world.Chest(5, 0); world.Sign(5, 0, "Holz");
            ZDO output = world.Chest(0, -5); world.Sign(0, -5, "[WH:Haus:OUT]");
            ZDO request = world.Sign(-2, -5.5f, "[WH:Haus:REQ]");
            ZDO info = world.Sign(-4, -5.5f, "[WH:Haus:INFO]");
            world.Sign(-10, -10.5f, "[WH:Haus:BOARD]");
            world.Chest(1000, 0, ("Wood", 10));
            world.Sign(1000, 0, "[WH:Maison:IN]\nR=30\nLANG=fr");
            world.Chest(1005, 0); world.Sign(1005, 0, "Wood");
            ZDO frenchOutput = world.Chest(1000, -5); world.Sign(1000, -5, "[WH:Maison:OUT]");
            ZDO frenchRequest = world.Sign(998, -5.5f, "[WH:Maison:REQ]");
            ZDO frenchInfo = world.Sign(996, -5.5f, "[WH:Maison:INFO]");
            world.Chest(2000, 0, ("Stone", 5));
            world.Sign(2000, 0, "[WH:Casa:IN]\nR=30\nLANG=es");
            world.Chest(2005, 0); world.Sign(2005, 0, "Stone");
            ZDO spanishInfo = world.Sign(1996, -5.5f, "[WH:Casa:INFO]");
            world.Start();
            world.Run(35);
            Assert.Equal("<color=white>LAGER HAUS\nFrei: 0\nLeer reserviert: 0\nBelegt: 1 / 1", TestWorld.Text(info));
            Assert.StartsWith("<color=#80ffff>ANFORDERUNG: Artikel Menge\n", TestWorld.Text(request));
            Assert.StartsWith("<color=#80ffff>LAGER HAUS\n", TextAt(1.2f, 0.5f, 0.5f));
            // No peer is near, so the German board reads as sleeping.
            Assert.Equal("<color=#8090a0>Anzeige schläft", TextAt(-11.12f, 2, -10));
            Assert.Equal("<color=white>WAREHOUSE MAISON\nLibre : 0\nEmpty reserved: 0\nOccupied: 1 / 1", TestWorld.Text(frenchInfo));
            // es.json breaks a placeholder, so it is not used: English stays.
            Assert.Equal("<color=white>WAREHOUSE CASA\nFree: 0\nEmpty reserved: 0\nOccupied: 1 / 1", TestWorld.Text(spanishInfo));

            // The German item name Holz is resolved to Wood for the request.
            GameHost.SetSignText(request, "Holz 20");
            GameHost.SetSignText(frenchRequest, "Wood 5");
            world.Run(3);
            Assert.Equal(20, TestWorld.Count(output, "Wood"));
            Assert.Equal("<color=white>Geliefert: Holz x20", TestWorld.Text(request));
            Assert.Equal(5, TestWorld.Count(frenchOutput, "Wood"));
            // Item and amount come in the order fr.json gives: 5 x Wood.
            Assert.Equal("<color=white>Livré : 5 x Wood", TestWorld.Text(frenchRequest));
        }
    }
}
