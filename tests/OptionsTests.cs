/*
 * Clicks row switches on the viewer's Options page and checks that the game's patched methods
 * change behaviour: god damage, keeping items on death, free spending, hunger, poison, fire, the
 * bird's item search and headshot bonuses. Flip opens the Options tab and toggles one row's
 * switch, so flipping a row twice puts it back. Each test fixes the starting state first, by
 * setting God off or clearing prefs, and flips its rows back at the end so later tests find them
 * off.
 */
using KingFishersIslandTools.Core;
using UnityEngine;
using Xunit;

namespace KingFishersIslandTools.Tests
{
    public class OptionsTests
    {
        private static void Flip(string row)
        {
            World.Tab("Options");
            World.Click(World.Open(), "OptionsPage", row, "Switch");
        }

        [Fact]
        public void RowsSwitchedInTheViewerChangeWhatTheirPatchesDo()
        {
            Player me = World.Host();
            // Fixing God off here makes the first Flip("God") turn it on rather than off.
            Switches.Set(Row.God, false);
            Prefs.KeepItems.Value = false;
            Prefs.InfiniteCash.Value = false;
            MoneyManager.AddMoney(500, me, Currency.Dollar);

            Flip("God");
            me.Vitals.TakeDamage(30f);
            Assert.Equal(100f, me.Vitals.Health);

            Item held = new GameObject("Rod").AddComponent<Item>();
            me.Inventory.Items.Add(held);
            me.Holding.SetHeldItem(held);
            // The Keep row is backed by Prefs.KeepItems, which the next assert checks directly.
            Flip("Keep");
            Assert.True(Prefs.KeepItems.Value);
            me.Dying.LocalDie();
            Assert.Contains(held, me.Inventory.Items);

            Flip("Cash");
            MoneyManager.RemoveMoney(200, me, Currency.Dollar);
            // With Cash on, removing 200 leaves the 500 added at the start untouched.
            Assert.Equal(500, MoneyManager.Money);

            Flip("God");
            me.Vitals.TakeDamage(30f);
            // God is off again, so 30 damage takes health from 100 to 70.
            Assert.Equal(70f, me.Vitals.Health);
            // Keep and Cash were set false at the start, so this second flip returns them to off.
            Flip("Keep");
            Flip("Cash");
        }

        [Fact]
        public void MoneyRowAddsAndTakesThroughTheCashbox()
        {
            Player me = World.Host();
            Transform viewer = World.Open();
            World.Tab("Options");
            Transform money = World.Find(viewer, "OptionsPage", "Money");
            // The amount is typed into the row's field and then applied with the Chip button; the
            // balance text shows both currencies, as "$1,000 - EUR0".
            World.Part<TMPro.TMP_InputField>(money, "Controls", "Field").text = "1000";
            World.Click(money, "Controls", "Chip");
            Assert.Equal(1000, MoneyManager.Money);
            Assert.Equal("$1,000 - EUR0", World.Text(money, "Balance"));

            // Free shopping leaves the host's own taking alone.
            Prefs.InfiniteCash.Value = true;
            World.Click(World.Find(money, "Remove").GetChild(1));
            // The pref is reset before the assert so it cannot carry over into other tests.
            Prefs.InfiniteCash.Value = false;
            Assert.Equal(0, MoneyManager.Money);
        }

        [Fact]
        public void PerkCatchAndHeadRowsReachTheirPatches()
        {
            Player me = World.Host();
            // An Item must exist in the scene so the bird's search has something to find once Safe
            // is off.
            new GameObject("Fish").AddComponent<Item>();
            Flip("Hunger");
            Flip("Poison");
            Flip("Safe");
            Flip("Head");
            me.Vitals.LowerFullness(30f);
            me.Vitals.ApplyNewPoison(5f);
            Assert.Equal(100f, me.Vitals.Fullness);
            me.Vitals.ApplyNewFire(5f);
            // With Poison on, both the poison and the fire applied above end at zero.
            Assert.Equal(0f, me.Vitals._syncedPoison.Value + me.Vitals._syncedFire.Value);
            Assert.Null(ItemManager.AvailableItemForBird(Vector3.zero));
            KillScoreCalculator score = new GameObject("Score").AddComponent<KillScoreCalculator>();
            // With Head on, the first bonus is Headshot for both ranged and melee, even though
            // false is passed.
            Assert.Equal("Headshot", score.GetRangedBonuses(null, false)[0].Name);
            Assert.Equal("Headshot", score.GetMeleeBonuses(null, false)[0].Name);

            Flip("Head");
            Flip("Hunger");
            Flip("Poison");
            Flip("Safe");
            me.Vitals.LowerFullness(30f);
            // All four rows are off again, so fullness falls by the full 30, from 100 to 70.
            Assert.Equal(70f, me.Vitals.Fullness);
            Assert.NotNull(ItemManager.AvailableItemForBird(Vector3.zero));
        }
    }
}
