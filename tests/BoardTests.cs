/*
 * Drives two warehouse display boards through a TestWorld. The stock board sleeps until a peer
 * comes near, then lists stock, applies a filter typed into one of its cells, reports deposits and
 * shows suggestions for a misspelt request. The statistics board's page and period are picked by
 * writing into its cells. Cell turns a cell index into the sign standing at that spot. Board reads
 * all 16 cells with colour tags stripped, so assertions can match an item and its amount across a
 * cell's two lines. Stock boards are read with a column spacing of 1.12 and statistics boards with
 * 1.02.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ServersideQoL;
using UnityEngine;
using Xunit;

namespace BririVel.Tests
{
    public class BoardTests
    {
        /// <summary>The sign in a board's cell: cells grow left and up from the anchor (cell 12).</summary>
        static ZDO Cell(ZDO anchor, int cell, float columnSpacing)
        {
            // The column is cell % 4 and the row is cell / 4. For cell 1 at spacing 1.12 this
            // gives an offset of (-1.12, 1.5, 0), while cell 12 gives (0, 0, 0). Single throws
            // unless exactly one sign stands there.
            Vector3 at = anchor.GetPosition() + new Vector3(cell % 4 * -columnSpacing, (3 - cell / 4) * 0.5f, 0);
            return TestWorld.SignsAt(at).Single();
        }

        /// <summary>What the board's 16 cells show, without colour tags, one cell per line pair.</summary>
        static string Board(ZDO anchor, float columnSpacing) => string.Join("\n",
            Enumerable.Range(0, 16).Select(cell => Regex.Replace(TestWorld.Text(Cell(anchor, cell, columnSpacing)), "<[^>]+>", "")));

        [Fact]
        public void StockBoardSleepsWakesAndShowsStockFilterDeliveryAndSuggestions()
        {
            using var world = new TestWorld();
            ZDO input = world.Chest(0, 0);
            world.Sign(0, 0, "[WH:Main:IN]\nR=30");
            world.Chest(5, 0, ("Wood", 40));
            world.Sign(5, 0, "Wood");
            world.Chest(10, 0, ("Stone", 20));
            world.Sign(10, 0, "Stone");
            world.Chest(0, -5);
            world.Sign(0, -5, "[WH:Main:OUT]");
            ZDO request = world.Sign(-2, -5, "[WH:Main:REQ]");
            ZDO board = world.Sign(-6, 6, "[WH:Main:BOARD]");
            Peer alice = ProcessorHost.AddPeer("Alice", new Vector3(0, 0, -40));
            world.Start();
            world.Run(35);
            // The peer starts 40 back on z, far from the board, so after these runs the board
            // still reads as sleeping.
            Assert.Contains("Display sleeping", Board(board, 1.12f));

            // Moving the peer beside the board wakes it, and within three runs it lists Stone 20
            // and Wood 40.
            ProcessorHost.MovePeer(alice, new Vector3(-7, 0, 6));
            world.Run(3);
            string awake = Board(board, 1.12f);
            Assert.Contains("Stone\n20", awake);
            Assert.Contains("Wood\n40", awake);

            // Cell 1 takes the filter text. The board shows it upper-cased and keeps only matching
            // items, so Wood drops out.
            GameHost.SetSignText(Cell(board, 1, 1.12f), "STOCK\nSt");
            world.Run(2);
            string filtered = Board(board, 1.12f);
            Assert.Contains("STOCK\nST", filtered);
            Assert.Contains("Stone\n20", filtered);
            Assert.DoesNotContain("Wood", filtered);

            // The 10 Wood put into IN are reported on the board as a deposit of +10.
            GameHost.AddItems(input, "Wood", 10);
            world.Run(3);
            Assert.Contains("DEPOSITED", Board(board, 1.12f));
            Assert.Contains("Wood\n+10", Board(board, 1.12f));

            // The misspelt wod matches no item, so the board turns to suggestions. It lists Wood
            // with MAIN 50, which is the 40 stocked plus the 10 deposited, and the request sign
            // gives the count.
            GameHost.SetSignText(request, "[WH:Main:REQ] wod 5");
            world.Run(3);
            Assert.Contains("SUGGESTIONS\nWOD", Board(board, 1.12f));
            Assert.Contains("Wood\nMAIN 50", Board(board, 1.12f));
            Assert.Contains("Suggestions for wod: 1 on the board", TestWorld.Text(request));
        }

        [Fact]
        public void StatisticsBoardShowsInputAndOutputExportsCsvAndKeepsHistoryOverRestart()
        {
            using var world = new TestWorld();
            ZDO input = world.Chest(0, 0);
            world.Sign(0, 0, "[WH:Main:IN]\nR=30");
            world.Chest(5, 0, ("Wood", 40));
            world.Sign(5, 0, "Wood");
            world.Chest(0, -5);
            world.Sign(0, -5, "[WH:Main:OUT]");
            ZDO request = world.Sign(-2, -5, "[WH:Main:REQ]");
            ZDO stats = world.Sign(-6, 6, "[WH:Main:STATS]");
            ProcessorHost.AddPeer("Alice", new Vector3(-7, 0, 6));
            world.Start();
            world.Run(10);
            GameHost.AddItems(input, "Wood", 30);
            world.Run(3);
            GameHost.SetSignText(request, "[WH:Main:REQ] Wood 20");
            world.Run(3);

            GameHost.SetSignText(Cell(stats, 2, 1.02f), "overview");
            world.Run(2);
            // Cell 2 selects the page. The overview shows 30 in through IN and 20 out through the
            // request.
            Assert.Contains("Input\n30\nOutput\n20", Board(stats, 1.02f));
            // Cell 1 sets the period in days, and the trend page is page 3 of 4.
            GameHost.SetSignText(Cell(stats, 1, 1.02f), "7");
            GameHost.SetSignText(Cell(stats, 2, 1.02f), "trend");
            world.Run(2);
            string trend = Board(stats, 1.02f);
            Assert.Contains("PERIOD\n7 days\nPAGE\n3 / 4", trend);
            // Wood rises by 10: the 30 stored minus the 20 delivered.
            Assert.Contains("Rising\nWood +10", trend);
            // The overview with the manual 7 days: 50 moved in 7 days is 7 a day.
            GameHost.SetSignText(Cell(stats, 2, 1.02f), "overview");
            world.Run(2);
            string overview = Board(stats, 1.02f);
            Assert.Contains("PERIOD\n7 days\nPAGE\n1 / 4", overview);
            Assert.Contains("Moved\n7\n", overview);

            GameHost.SaveWorld();
            // The CSV holds a header and one row. Stock 50 is the 40 present at start plus 30 in
            // minus 20 out, and the single Wood chest is the one occupied chest.
            string[] csv = File.ReadAllLines(world.DataFile("BririVel-statistics-MAIN.csv"));
            Assert.Equal(new[] { "Date,Input,Output,Stock,OccupiedChests,Chests,ItemsIn,ItemsOut", "2025-01-01,30,20,50,1,1,Wood x30,Wood x20" }, csv);

            // After the restart the overview shows the same input and output again, so the history
            // is kept.
            world.Restart();
            world.Run(3);
            GameHost.SetSignText(Cell(stats, 2, 1.02f), "overview");
            world.Run(2);
            Assert.Contains("Input\n30\nOutput\n20", Board(stats, 1.02f));
        }
    }
}
