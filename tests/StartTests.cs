using System.Linq;
using KingFishersIslandTools.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace KingFishersIslandTools.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsWithEveryPatchApplied()
        {
            World.Leave();
            Assert.Contains("ready (23 patches). Press F5 to open the Options Viewer.", World.StartLog);
        }

        [Fact]
        public void ViewerKeyOpensTheViewerWithItsRows()
        {
            World.Host();
            World.Press(Key.F5);
            Transform viewer = World.Viewer;
            Assert.NotNull(viewer);
            Transform forYou = World.Find(viewer, "ForYou", "Inner");
            Transform forAll = World.Find(viewer, "ForAll", "Inner");
            Assert.Equal(new[] { "God", "Hunger", "Poison", "Ammo", "Head", "Shot", "Drip", "Bite", "Bait", "Keep", "Boat" },
                Enumerable.Range(0, forYou.childCount).Select(i => forYou.GetChild(i).gameObject.name));
            Assert.Equal(new[] { "Cash", "Gull", "Safe", "Bet", "Freeze", "Money" },
                Enumerable.Range(0, forAll.childCount).Select(i => forAll.GetChild(i).gameObject.name));

            Loop.Run(30);
            World.Press(Key.F5);
            Assert.Null(World.Viewer);
        }
    }
}
