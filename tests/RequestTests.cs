/*
 * Drives REQ, target and FILL signs. A request names items and amounts, moves them from storage
 * into the OUT chest, and shows the result on the sign until the prompt returns. Wildcards match
 * item names, and craft requests fetch a recipe's ingredients while counting what OUT already
 * holds. A target list shows only items below their target and follows stock. A FILL chest is kept
 * at its amount only when it lies within the IN radius.
 */
using Xunit;

namespace BririVel.Tests
{
    public sealed class RequestTests
    {
        [Fact]
        public void RequestMovesItemsIntoOutShowsResultThenPrompt()
        {
            using var world = new TestWorld();
            world.Chest(0, 0);
            world.Sign(0, 0, "[WH:Main:IN]\nR=30");
            var wood = world.Chest(5, 0, ("Wood", 50));
            world.Sign(5, 0, "Wood");
            var misc = world.Chest(10, 0, ("Stone", 30));
            world.Sign(10, 0, "misc");
            var output = world.Chest(0, -5);
            world.Sign(0, -5, "[WH:Main:OUT]");
            // Requests are comma-separated item-and-amount pairs. Wood is taken from its labelled
            // chest and Stone from misc.
            var request = world.Sign(-2, -5, "[WH:Main:REQ] Wood 20, Stone 5");
            world.Start();
            world.Run(3);

            Assert.Equal(20, TestWorld.Count(output, "Wood"));
            Assert.Equal(5, TestWorld.Count(output, "Stone"));
            Assert.Equal(30, TestWorld.Count(wood, "Wood"));
            Assert.Equal(25, TestWorld.Count(misc, "Stone"));
            Assert.Equal("<color=white>Delivered: Wood x20\nDelivered: Stone x5", TestWorld.Text(request));
            // After ten more runs the result gives way to the prompt again.
            world.Run(10);
            Assert.StartsWith("<color=#80ffff>REQUEST: item amount", TestWorld.Text(request));

            GameHost.SetSignText(request, "Flux 3");
            world.Run(2);
            Assert.Equal("<color=white>Not found: Flux", TestWorld.Text(request));
            // Only 30 Wood remain after the 20 delivered, so the 5000 request ends as partly
            // delivered.
            GameHost.SetSignText(request, "Wood 5000");
            world.Run(2);
            Assert.Equal("<color=white>Partly delivered: Wood 30/5000", TestWorld.Text(request));
        }

        [Fact]
        public void WildcardAndCraftRequestsWithdrawWhatTheyNeed()
        {
            using var world = new TestWorld();
            GameHost.DefineItem("FineWood", "$item_finewood", "Fine wood", "Feinholz");
            world.Chest(0, 0);
            world.Sign(0, 0, "[WH:Main:IN]\nR=30");
            var misc = world.Chest(5, 0, ("Wood", 50), ("FineWood", 20), ("Stone", 10));
            world.Sign(5, 0, "misc");
            var output = world.Chest(0, -5, ("Wood", 2));
            world.Sign(0, -5, "[WH:Main:OUT]");
            // *wood* matches Wood and FineWood but not Stone. Five of each go to OUT, on top of
            // the 2 Wood already there.
            var request = world.Sign(-2, -5, "[WH:Main:REQ] *wood* 5");
            world.Start();
            world.Run(3);

            Assert.Equal(7, TestWorld.Count(output, "Wood"));
            Assert.Equal(5, TestWorld.Count(output, "FineWood"));
            Assert.Equal(0, TestWorld.Count(output, "Stone"));

            // Two clubs need 12 wood; the 7 already in OUT count.
            GameHost.SetSignText(request, "craft Club x2");
            world.Run(2);
            Assert.Equal(12, TestWorld.Count(output, "Wood"));
            // 50 - 5 - 5 = 40: the wildcard request and the craft request each took 5 Wood from
            // misc.
            Assert.Equal(40, TestWorld.Count(misc, "Wood"));
            Assert.Equal("<color=white>Craft: Club x2\nDelivered: Wood x5", TestWorld.Text(request));
        }

        [Fact]
        public void TargetStockShowsShoppingListThatFollowsStock()
        {
            using var world = new TestWorld();
            var input = world.Chest(0, 0);
            world.Sign(0, 0, "[WH:Main:IN]\nR=30");
            world.Chest(5, 0, ("Wood", 30));
            world.Sign(5, 0, "Wood");
            // The two Stone stacks add up to 80, which is over the target of 50, so Stone is not
            // listed.
            world.Chest(10, 0, ("Stone", 50), ("Stone", 30));
            world.Sign(10, 0, "Stone");
            var request = world.Sign(-2, -5, "[WH:Main:REQ] target Wood 100, Stone 50, Resin 5");
            world.Start();
            world.Run(3);
            // Missing items come first in red, and partly stocked items follow in orange.
            Assert.Equal("<color=#80ffff>SHOPPING LIST\n<color=#ff6666>Resin 0/5\n<color=#ffb347>Wood 30/100", TestWorld.Text(request));

            GameHost.AddItems(input, "Wood", 20);
            // The 20 Wood put into IN raise the entry to 50/100 without anyone editing the sign.
            world.Run(10);
            Assert.Equal("<color=#80ffff>SHOPPING LIST\n<color=#ff6666>Resin 0/5\n<color=#ffb347>Wood 50/100", TestWorld.Text(request));

            // A target line without an amount is refused, and the sign shows an example.
            GameHost.SetSignText(request, "target Wood");
            world.Run(2);
            Assert.Equal("<color=#ff6666>Invalid input, e.g. Wood 20\n<color=white>TARGET Wood 1000", TestWorld.Text(request));
        }

        [Fact]
        public void FillChestIsToppedUpInsideTheRadiusOnly()
        {
            using var world = new TestWorld();
            world.Chest(0, 0);
            world.Sign(0, 0, "[WH:Main:IN]\nR=20");
            var wood = world.Chest(5, 0, ("Wood", 50), ("Wood", 50));
            world.Sign(5, 0, "Wood");
            // This FILL chest is 8 from IN, inside R=20. The other FILL chest, at 25, lies
            // outside.
            var fill = world.Chest(0, 8, ("Wood", 10));
            world.Sign(0, 8, "[WH:Main:FILL]\nWood 50");
            var far = world.Chest(25, 0, ("Wood", 5));
            world.Sign(25, 0, "[WH:Main:FILL]\nWood 50");
            world.Start();
            world.Run(5);
            // 40 Wood are taken from the 100 in the Wood chest, leaving 60, and the far chest
            // keeps its 5.
            Assert.Equal(50, TestWorld.Count(fill, "Wood"));
            Assert.Equal(60, TestWorld.Count(wood, "Wood"));
            Assert.Equal(5, TestWorld.Count(far, "Wood"));

            // After 20 are taken out, the next cycles top the chest back up to 50, so the store
            // drops to 40.
            GameHost.RemoveItems(fill, "Wood", 20);
            world.Run(10);
            Assert.Equal(50, TestWorld.Count(fill, "Wood"));
            Assert.Equal(40, TestWorld.Count(wood, "Wood"));
        }
    }
}
