/*
 * Checks the World tab's actions against item objects the tests build themselves in a hosted
 * world. Lying assembles an item with the physics and sync components, Away moves items to x 40,
 * and Near counts any item with x below 20 as brought to the host. Run opens the World tab and
 * clicks the chip on the row named after the action. The island header test adds scenes and island
 * data to static lists, and resets them at its end so later tests do not see them.
 */
using KingFishersIslandTools.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace KingFishersIslandTools.Tests
{
    public class WorldTests
    {
        private static T Lying<T>(string name) where T : Item
        {
            GameObject body = new GameObject(name);
            body.AddComponent<Rigidbody>();
            // The collider is small and flat, like an item lying on the ground.
            body.AddComponent<Collider>().size = new Vector3(0.5f, 0.2f, 0.5f);
            T item = body.AddComponent<T>();
            body.AddComponent<RigidbodySync>();
            return item;
        }

        private static void Run(Act act)
        {
            World.Tab("World");
            World.Click(World.Find(World.Open(), "WorldPage", act.ToString()), "Chip");
        }

        private static bool Near(Item item) => item.transform.position.x < 20f;

        private static void Away(params Item[] items)
        {
            foreach (Item item in items) item.transform.position = new Vector3(40f, 0f, 40f);
        }

        [Fact]
        public void EachWorldFunctionDoesItsWork()
        {
            World.Host();
            Fish raw = Lying<Fish>("Raw");
            Fish cooked = Lying<Fish>("Cooked");
            Bird gull = Lying<Bird>("Gull");
            Item sword = Lying<Item>("Sword");
            sword.gameObject.AddComponent<Melee>();
            // Hp 0 makes both fish dead catch, and a Cookness of 1 marks the second one cooked,
            // which is how the raw and cooked actions tell them apart.
            raw.Hp = cooked.Hp = 0;
            cooked.Cookness = 1f;
            Away(raw, cooked, gull, sword);

            Run(Act.BringRaw);
            Assert.True(Near(raw) && !Near(cooked));
            Run(Act.BringCooked);
            Assert.True(Near(cooked));
            // Both fish are sent away again so that BringFish must bring back raw and cooked fish
            // alike while leaving the gull behind.
            Away(raw, cooked);
            Run(Act.BringFish);
            Assert.True(Near(raw) && Near(cooked) && !Near(gull));

            Run(Act.KillGulls);
            Assert.True(gull.IsDead);
            Run(Act.BringGulls);
            Assert.True(Near(gull));
            Run(Act.CookGulls);
            Assert.Equal(1f, gull.Cookness);
            Run(Act.CookFish);
            Assert.Equal(1f, raw.Cookness);
            Run(Act.BringWeapons);
            Assert.True(Near(sword));
        }

        [Fact]
        public void OwnCatchTickBringsOnlyWhatIKilled()
        {
            Player me = World.Host();
            Fish mine = Lying<Fish>("Mine");
            Fish theirs = Lying<Fish>("Theirs");
            // Only this fish is killed by the host through a hit; the other is simply set to Hp 0
            // with no killer.
            mine.LocalHit(me, 10);
            theirs.Hp = 0;
            Away(mine, theirs);

            World.Tab("World");
            // The tick switches the own-catch filter on for BringFish and is clicked again after
            // the run, so the filter does not stay on for later tests.
            World.Click(World.Open(), "WorldPage", "BringFish", "Tick");
            Run(Act.BringFish);
            World.Click(World.Open(), "WorldPage", "BringFish", "Tick");
            Assert.True(Near(mine) && !Near(theirs));
        }

        [Fact]
        public void HeaderNamesTheIslandTheHostStandsOn()
        {
            Player me = World.Host();
            SceneManager.Scenes.AddRange(new[] { "Scenes/Title.unity", "Scenes/Island3.unity", "Scenes/Mini2.unity" });
            GameObject islands = new GameObject("Islands");
            islands.AddComponent<OnlineIslandManager>();
            // With these scenes and island 0 current, the header must read "Island 3".
            OnlineIslandManager.CurIsland = 0;
            Transform viewer = World.Open();
            Assert.Equal("Island 3", World.Text(viewer, "Header", "Island", "Name"));

            IslandManager.Islands.Add(new IslandInfo { IslandPosition = new Vector3(300f, 0f, 0f) });
            // Marking the islands as ready and the player as standing at the mini island's
            // position switches the header to the mini island, and 40 loop steps give the header
            // time to refresh.
            IslandManager.IsInitialized = Island.MiniIsland = true;
            Island.MiniPos = me.transform.position;
            OnlineIslandManager.CurMini = 1;
            Loop.Run(40);
            Assert.Equal("Mini island 2", World.Text(viewer, "Header", "Island", "Name"));

            // The scenes and island manager are removed because these lists and the instance are
            // static and would otherwise carry over into later tests.
            SceneManager.Scenes.Clear();
            Object.Destroy(islands);
            OnlineIslandManager.Instance = null;
        }
    }
}
