/*
 * Covers how items put into an IN chest are filed. They go into chests whose sign names the item
 * or a group such as ore, and otherwise into misc chests, passing over chests someone has open and
 * private chest prefabs. Blank or counted signs become white labels, and a number on a label sets
 * the fill order. A janitor refiles misplaced items and merges chests that share a label. A lock
 * on IN held by an opener is released after the configured limits. Put drives each deposit by
 * running a cycle, adding the items, then running again.
 */
using System.Linq;
using ServersideQoL;
using UnityEngine;
using Xunit;

namespace BririVel.Tests
{
    /// <summary>IN sorting, automatic labels, janitor and compaction, and the stale IN lock.</summary>
    public sealed class IntakeTests
    {
        /// <summary>The warehouse's first cycle runs before the label signs are known; a player
        /// putting items into IN starts the next one.</summary>
        static void Put(TestWorld world, ZDO chest, params (string Item, int Amount)[] items)
        {
            world.Run(1);
            foreach (var (item, amount) in items) GameHost.AddItems(chest, item, amount);
            // Three more runs give the sorting cycle time to empty IN before the assertions read
            // the chests.
            world.Run(3);
        }

        [Fact]
        public void InSortsIntoLabelledChestsAndLeavesBusyAndPrivateChestsAlone()
        {
            using var world = new TestWorld();
            // The private prefab is defined so the personal chest can be spawned from it.
            GameHost.DefineContainerPrefab("piece_chest_private", 5, 2);
            GameHost.DefineItem("TinOre", "$item_tinore", "Tin ore", "Zinnerz", 30);
            ZDO input = world.Chest(0, 0);
            world.Sign(0, 0, "[WH:Main:IN]\nR=30");
            ZDO wood = world.Chest(5, 0, ("Wood", 10));
            world.Sign(5, 0, "Wood");
            ZDO ore = world.Chest(10, 0);
            world.Sign(10, 0, "ore");
            ZDO misc = world.Chest(15, 0);
            world.Sign(15, 0, "misc");
            ZDO busy = world.Chest(20, 0);
            world.Sign(20, 0, "Stone");
            ZDO personal = GameHost.Spawn("piece_chest_private", new Vector3(25, 0, 0));
            world.Sign(25, 0, "Stone");
            world.Start();
            // The Stone chest is held open by a peer, so it counts as busy and receives nothing.
            ProcessorHost.SetInUse(busy, true, ProcessorHost.AddPeer("Alice", new Vector3(20, 0, 2)));

            // Expected result: Wood becomes 10 + 40 = 50, both ores go to the ore chest, and Stone
            // finds its labelled chests busy or private, so it lands in misc.
            Put(world, input, ("CopperOre", 10), ("TinOre", 5), ("Stone", 20), ("Wood", 40));

            Assert.Empty(GameHost.ListItems(input));
            Assert.Equal(50, TestWorld.Count(wood, "Wood"));
            Assert.Equal(10, TestWorld.Count(ore, "CopperOre"));
            Assert.Equal(5, TestWorld.Count(ore, "TinOre"));
            Assert.Equal(20, TestWorld.Count(misc, "Stone"));
            Assert.Empty(GameHost.ListItems(busy));
            Assert.Empty(GameHost.ListItems(personal));
        }

        [Fact]
        public void BlankSignsBecomeLabelsCountsAreCleanedAndNumberedLabelsFillFirst()
        {
            using var world = new TestWorld();
            ZDO input = world.Chest(0, 0);
            world.Sign(0, 0, "[WH:Main:IN]\nR=30");
            world.Chest(5, 0, ("Stone", 10));
            // A blank sign over a chest holding Stone becomes a Stone label.
            ZDO stoneLabel = world.Sign(5, 0, "");
            ZDO numbered = world.Chest(10, 0, ("Wood", 10));
            ZDO numberedLabel = world.Sign(10, 0, "");
            world.Chest(15, 0, ("Resin", 5));
            // The count after the name is dropped from the label.
            ZDO resinLabel = world.Sign(15, 0, "Resin 40");
            ZDO plain = world.Chest(20, 0, ("Wood", 100));
            world.Sign(20, 0, "Wood");
            world.Start();

            // The 5 Wood go to the plain chest, which has less room, so it reaches 105 while the
            // unnumbered chest stays at 10.
            Put(world, input, ("Wood", 5));
            Assert.Equal("<color=white>Stone", TestWorld.Text(stoneLabel));
            Assert.Equal("<color=white>Wood", TestWorld.Text(numberedLabel));
            Assert.Equal("<color=white>Resin", TestWorld.Text(resinLabel));

            // The chest with less room would come first; the numbered label goes before it.
            GameHost.SetSignText(numberedLabel, "Wood 3");
            // Once numbered, that chest takes all 30: 10 + 30 = 40, and the plain chest stays at
            // 105.
            Put(world, input, ("Wood", 30));
            world.Run(10);
            // The number is kept on the label, shown at a smaller size.
            Assert.Equal("<color=white>Wood <size=60%>3</size>", TestWorld.Text(numberedLabel));
            Assert.Equal(40, TestWorld.Count(numbered, "Wood"));
            Assert.Equal(105, TestWorld.Count(plain, "Wood"));
        }

        [Fact]
        public void JanitorRefilesCompactionMergesAndNoSpaceIsShown()
        {
            using var world = new TestWorld();
            ZDO input = world.Chest(0, 0);
            world.Sign(0, 0, "[WH:Main:IN]\nR=30");
            // The Wood-labelled chest holds Stone, which the janitor refiles into the Stone chest:
            // 10 + 20 = 30.
            ZDO wood = world.Chest(5, 0, ("Stone", 20));
            world.Sign(5, 0, "Wood");
            ZDO stone = world.Chest(10, 0, ("Stone", 10));
            world.Sign(10, 0, "Stone");
            ZDO first = world.Chest(15, 0, ("Wood", 250));
            // Both blank signs become Wood labels, giving two chests with one label for compaction
            // to merge.
            world.Sign(15, 0, "");
            ZDO second = world.Chest(20, 0, ("Wood", 250));
            world.Sign(20, 0, "");
            world.Sign(-5, 5, "[WH:Main:BOARD]");
            world.Start();
            ProcessorHost.AddPeer("Alice", new Vector3(-5, 0, 3));

            world.Run(5);
            // Hammer has neither a labelled chest nor a misc chest. It stays in IN, and a sign
            // appears that shows it in red with its count.
            Put(world, input, ("Hammer", 1));
            Assert.Equal(1, TestWorld.Count(input, "Hammer"));
            Assert.Contains(GameHost.Objects.Where(z => GameHost.PrefabName(z) == TestWorld.SignPrefab),
                sign => TestWorld.Text(sign) == "<color=white>Hammer\n<color=#ff6666>x1");
            Assert.Equal(0, TestWorld.Count(wood, "Stone"));
            Assert.Equal(30, TestWorld.Count(stone, "Stone"));

            GameHost.RemoveItems(input, "Hammer", 1);
            // Once the Hammer is gone, compaction merges 250 + 250 into one chest. Which chest is
            // emptied is not fixed, so the counts are sorted before comparing.
            world.Run(65);
            Assert.Equal(new[] { 0, 500 },
                new[] { TestWorld.Count(first, "Wood"), TestWorld.Count(second, "Wood") }.OrderBy(n => n));

            // Resin has no labelled chest: the janitor leaves it in the misc chests it is in.
            ZDO miscA = world.Chest(0, 10, ("Resin", 5)); world.Sign(0, 10, "misc");
            ZDO miscB = world.Chest(5, 10, ("Resin", 7)); world.Sign(5, 10, "misc");
            world.Run(35);
            Assert.Equal(new[] { 5, 7 }, new[] { TestWorld.Count(miscA, "Resin"), TestWorld.Count(miscB, "Resin") });
        }

        [Fact]
        public void StaleInLockIsReleasedWhenTheOpenerWalksAwayAndAtTheLimitWhenNear()
        {
            using var world = new TestWorld();
            ZDO input = world.Chest(0, 0, ("Wood", 10));
            world.Sign(0, 0, "[WH:Main:IN]\nR=30");
            ZDO wood = world.Chest(5, 0);
            world.Sign(5, 0, "Wood");
            ZDO farInput = world.Chest(300, 0, ("Wood", 10));
            world.Sign(300, 0, "[WH:Far:IN]\nR=30");
            ZDO farWood = world.Chest(305, 0);
            world.Sign(305, 0, "Wood");
            world.Start();
            // The limits are set after Start and apply from here on: 20 for an opener who walks
            // away, and 60 as the limit for one who stays near.
            WarehouseConfig.Instance.StaleInputLockSeconds.Value = 20f;
            WarehouseConfig.Instance.StaleInputLockMaxSeconds.Value = 60f;
            Peer alice = ProcessorHost.AddPeer("Alice", new Vector3(0, 0, 2));
            ProcessorHost.SetInUse(input, true, alice);
            ProcessorHost.SetInUse(farInput, true, ProcessorHost.AddPeer("Bob", new Vector3(300, 0, 2)));

            world.Run(5);
            // The opener moves 50 away from IN, so within the next 30 runs the lock is treated as
            // stale and the 10 Wood are filed.
            ProcessorHost.MovePeer(alice, new Vector3(50, 0, 0));
            world.Run(30);
            Assert.Equal(10, TestWorld.Count(wood, "Wood"));
            // The far IN is still held by a peer standing beside it, so its lock lasts until the
            // 60 limit.
            Assert.Equal(10, TestWorld.Count(farInput, "Wood"));

            // At 65 runs in total the far lock is past the limit, and its Wood is filed as well.
            world.Run(30);
            Assert.Equal(10, TestWorld.Count(farWood, "Wood"));
        }
    }
}
