/*
 * Covers four groups of rules: which new save names are refused and why, which rows a client may
 * switch under the host's rules, which keys the viewer key may take, and whether every language
 * keeps English's placeholders and gives each row a name. The save and session checks use shared
 * static state (SaveManager.ServerSaves, Session), so the tests clear or reset it themselves.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FishNet;
using KingFishersIslandTools.Core;
using KingFishersIslandTools.Features;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace KingFishersIslandTools.Tests
{
    public class RulesTests
    {
        [Fact]
        public void SaveNamesAreRefusedForEachRule()
        {
            // The save list is static, so it is cleared first and filled with exactly two names.
            SaveManager.ServerSaves.Clear();
            SaveManager.ServerSaves.Add(new SaveManager.ServerSaveObject { Name = "Cove" });
            SaveManager.ServerSaves.Add(new SaveManager.ServerSaveObject { Name = "Reef" });
            Assert.Equal(SaveNames.Verdict.Empty, SaveNames.Check("Cove", "   "));
            Assert.Equal(SaveNames.Verdict.BadChar, SaveNames.Check("Cove", "Bay:2"));
            Assert.Equal(SaveNames.Verdict.BadChar, SaveNames.Check("Cove", "Bay."));
            Assert.Equal(SaveNames.Verdict.System, SaveNames.Check("Cove", "nul.txt"));
            Assert.Equal(SaveNames.Verdict.Reserved, SaveNames.Check("Cove", "LOCAL"));
            // Names are trimmed and compared without case, so " REEF " clashes with the existing
            // Reef.
            Assert.Equal(SaveNames.Verdict.Taken, SaveNames.Check("Cove", " REEF "));
            // The first argument is the save being renamed, so matching its own name is not a
            // clash.
            Assert.Equal(SaveNames.Verdict.Fine, SaveNames.Check("Cove", "cove"));
            Assert.Equal(SaveNames.Verdict.Failed, SaveNames.RenameOther("Nowhere", "Bay"));
        }

        [Fact]
        public void ClientSwitchesOnlyThePerksTheHostAllows()
        {
            World.Host();
            Assert.True(Switches.CanSwitch(Row.Cash));

            // Once this process has joined as a client, a perk row stays locked until the host's
            // rules arrive.
            Game.Join(InstanceFinder.NetworkManager, 7401, "Bosun", out _);
            Assert.False(Switches.CanSwitch(Row.Hunger));

            Session.RulesArrived(Switches.PerkOf(Row.Hunger));
            Assert.True(Switches.CanSwitch(Row.Hunger));
            // The one grant for Hunger's perk unlocks Head as well, while God and Cash stay locked
            // and Stats is open regardless.
            Assert.True(Switches.CanSwitch(Row.Head));
            Assert.False(Switches.CanSwitch(Row.God));
            Assert.False(Switches.CanSwitch(Row.Cash));
            Assert.True(Switches.CanSwitch(Row.Stats));
            // Clears the received rules so later tests start without a session.
            Session.Forget();
        }

        private static void Catch(Key key)
        {
            // Clicks the Key button in the viewer's Languages panel, and the next key pressed is
            // taken as the new viewer key.
            World.Click(World.Open(), "Languages", "Key");
            World.Press(key);
        }

        [Fact]
        public void ViewerKeyRefusesKeysInUse()
        {
            World.Host();
            Transform viewer = World.Open();
            Catch(Key.J);
            Assert.Equal("J already has another job here.", World.Text(viewer, "Languages", "Caption"));
            Catch(Key.W);
            Assert.Equal("W is used by the game.", World.Text(viewer, "Languages", "Caption"));
            // Both refusals leave the viewer key at F5.
            Assert.Equal(Key.F5, Keys.ViewerKey);

            Catch(Key.K);
            Assert.Equal("K", Prefs.ViewerKey.Value);
            Loop.Run(30);
            World.Press(Key.K);
            Assert.Null(World.Viewer);
            // Pressing K again reopens the viewer, so Catch can reach the Key button and restore
            // F5 for later tests.
            World.Press(Key.K);
            Catch(Key.F5);
            Assert.Equal(Key.F5, Keys.ViewerKey);
        }

        [Fact]
        public void EveryLanguageKeepsThePlaceholdersOfEnglish()
        {
            // Takes every string field of Words, public or not, so new texts are checked without
            // changing this test.
            FieldInfo[] texts = typeof(Words).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(f => f.FieldType == typeof(string)).ToArray();
            Words english = Words.All[0];
            foreach (Words words in Words.All)
            {
                foreach (FieldInfo text in texts)
                {
                    // Takes placeholders of one lowercase letter in braces and sorts them, so a
                    // language may reorder them but must keep the same set: English "{n} joined
                    // {w}" and "{w} {n}" both give {n},{w}. A null text counts as empty.
                    string[] wanted = Regex.Matches((string)text.GetValue(english) ?? "", "{[a-z]}").Cast<Match>().Select(m => m.Value).OrderBy(v => v).ToArray();
                    string[] found = Regex.Matches((string)text.GetValue(words) ?? "", "{[a-z]}").Cast<Match>().Select(m => m.Value).OrderBy(v => v).ToArray();
                    Assert.True(wanted.SequenceEqual(found), words.Code + " " + text.Name);
                }
                // Walks the Row values from God to Stats, so every row between them needs a
                // non-empty name at index 0 in each language.
                for (Row row = Row.God; row <= Row.Stats; row++)
                    Assert.False(string.IsNullOrEmpty(words.Row(row, 0)), words.Code + " " + row);
            }
        }
    }
}
