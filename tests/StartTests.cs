/*
 * Checks startup and the viewer's layout. The start log must report the patch count and the viewer
 * key. Pressing F5 must open a viewer whose ForYou and ForAll panels list their rows in a fixed
 * order. Every Icon and Logo node under the viewer needs a sprite. A Motion started again from its
 * own end callback must run that second play to its end.
 */
using System.Collections.Generic;
using System.Linq;
using KingFishersIslandTools.Ui;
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
            // Leaving the world first lets the test read the start log.
            Assert.Contains("ready (23 patches). Press F5 to open the Options Viewer.", World.StartLog);
        }

        /// <summary>
        /// Yields every descendant of root, depth first, each child before its own children; root
        /// itself is left out.
        /// </summary>
        private static IEnumerable<Transform> Below(Transform root) => root.Cast<Transform>().SelectMany(child => Below(child).Prepend(child));

        [Fact]
        public void ViewerKeyOpensTheViewerWithItsRows()
        {
            World.Host();
            World.Press(Key.F5);
            Transform viewer = World.Viewer;
            Assert.NotNull(viewer);
            Transform forYou = World.Find(viewer, "ForYou", "Inner");
            Transform forAll = World.Find(viewer, "ForAll", "Inner");
            // The rows' object names in child order: 11 under ForYou and 5 under ForAll.
            Assert.Equal(new[] { "God", "Hunger", "Poison", "Ammo", "Head", "Shot", "Drip", "Bite", "Bait", "Keep", "Boat" },
                Enumerable.Range(0, forYou.childCount).Select(i => forYou.GetChild(i).gameObject.name));
            Assert.Equal(new[] { "Cash", "Gull", "Safe", "Bet", "Money" },
                Enumerable.Range(0, forAll.childCount).Select(i => forAll.GetChild(i).gameObject.name));
            Assert.All(forAll.Cast<Transform>(), line => Assert.NotEmpty(World.Text(line, "Name")));
            Assert.Equal("(all)", World.Text(forAll, "Money", "Who"));

            // Every row, world line and the header carry their picture.
            Transform[] pictures = Below(viewer).Where(node => node.gameObject.name == "Icon" || node.gameObject.name == "Logo").ToArray();
            // Counts every node named Icon or Logo anywhere below the viewer; all 29 need a
            // sprite.
            Assert.Equal(29, pictures.Length);
            Assert.All(pictures, node => Assert.NotNull(node.GetComponent<UnityEngine.UI.Image>().sprite));

            // A motion whose callback plays it again is stepped through the second play too.
            int ends = 0;
            Motion again = new Motion(_ => { });
            // The first play's end callback starts a second play, and only that second play's
            // callback counts, so ends reaches 1 only if the restarted play is stepped to its end.
            again.Play(0f, 1f, 0.1f, Curve.Linear, () => again.Play(0f, 1f, 0.1f, Curve.Linear, () => ends++));
            Loop.Run(30);
            Assert.Equal(1, ends);
            // F5 toggles, so a second press closes the viewer.
            World.Press(Key.F5);
            Assert.Null(World.Viewer);
        }
    }
}
