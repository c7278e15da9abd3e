/*
 * Tests that drive the options viewer through the helpers in World, as a user would, and check
 * both the visible text and the Prefs values behind it. Each test first calls World.Host, which
 * clears the previous world and hosts a fresh one, because Prefs, SaveManager and the viewer are
 * static and shared by every test. Clicks, drags and key presses go straight to the UI handlers,
 * and a set number of loop steps runs after each one so its effects can settle before the asserts.
 */
using System.IO;
using KingFishersIslandTools.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace KingFishersIslandTools.Tests
{
    public class ViewerTests
    {
        [Fact]
        public void ChoosingALanguageChangesTheTextAndIsKept()
        {
            World.Host();
            Transform viewer = World.Open();
            // The language code is the name of the choice's object under Choices, and the caption
            // text is checked after each switch in both directions.
            World.Click(viewer, "Languages", "Choices", "de");
            Assert.Equal("de", Prefs.Language.Value);
            Assert.Equal("Sprache", World.Text(viewer, "Languages", "Caption"));
            World.Click(viewer, "Languages", "Choices", "en");
            Assert.Equal("Language", World.Text(viewer, "Languages", "Caption"));
        }

        [Fact]
        public void WindowIsCarriedResizedAndLocked()
        {
            World.Host();
            Transform viewer = World.Open();
            Prefs.Left.Value = 40f;
            Prefs.Top.Value = 60f;
            float width = Prefs.Width.Value;

            // Dragging the header by (30, -20) moves the window from (40, 60) to (70, 80): Left
            // grows with x, while a negative y raises Top, so the vertical axis runs opposite to
            // the pointer.
            World.Drag(World.Find(viewer, "Header"), 30f, -20f);
            Assert.Equal(new Vector2(70f, 80f), new Vector2(Prefs.Left.Value, Prefs.Top.Value));

            World.Drag(World.Find(viewer, "Edges", "Right"), 43f, 0f);
            // The pointer distance is divided by the Size scale and rounded, so with Size 1 a
            // 43-unit drag adds 43 to the width.
            Assert.Equal(Mathf.Round(width + 43f / Prefs.Size.Value), Prefs.Width.Value);

            World.Click(viewer, "Header", "Lock");
            Assert.True(Prefs.SizeLocked.Value);
            float locked = Prefs.Width.Value;
            // With the size locked, the same drag on the right edge must leave the width
            // unchanged.
            World.Drag(World.Find(viewer, "Edges", "Right"), 43f, 0f);
            Assert.Equal(locked, Prefs.Width.Value);
            World.Click(viewer, "Header", "Lock");
            Assert.False(Prefs.SizeLocked.Value);
        }

        [Fact]
        public void SaveIsRenamedFromTheServerTab()
        {
            World.Host();
            SaveManager.ServerSaves.Clear();
            SaveManager.ServerSaves.Add(SaveManager.CurServerSave = new SaveManager.ServerSaveObject { Name = "Cove" });
            SaveManager.ServerSaves.Add(new SaveManager.ServerSaveObject { Name = "Reef" });
            File.WriteAllText(SaveManager.FileOf("Cove"), "world");

            World.Tab("Server");
            Transform current = World.Find(World.Open(), "ServerPage", "Current");
            TMPro.TMP_InputField field = World.Find(current, "NameRow").GetComponentInChildren<TMPro.TMP_InputField>(true);
            // Setting the text alone updates the hint, and "reef" must clash with the save named
            // "Reef", so the duplicate check ignores case.
            field.text = "reef";
            Assert.Equal(Words.Current.ErrDup, World.Text(current, "Hint"));

            // Spaces around the name are trimmed before renaming, and the save file on disk moves
            // to the new name along with the save.
            field.text = " Lagoon ";
            field.onSubmit.Invoke(field.text);
            Assert.Equal("Lagoon", SaveManager.CurServerSave.Name);
            Assert.True(File.Exists(SaveManager.FileOf("Lagoon")));
            Assert.False(File.Exists(SaveManager.FileOf("Cove")));
            Assert.Equal("Renamed to Lagoon.", World.Text(current, "Hint"));
        }

        [Fact]
        public void StatsRowShowsTheStatsBox()
        {
            World.Host();
            World.Tab("Server");
            World.Click(World.Open(), "ServerPage", "Stats", "Switch");
            Assert.True(Prefs.ShowStats.Value);
            GameObject box = GameObject.Find("King Fisher's Island Tools FPS And Time");
            Assert.True(box.activeSelf);
            // Enough loop steps run for the box to fill the Fps field with a whole number.
            Loop.Run(80);
            Assert.Matches("^[0-9]+$", World.Text(box.transform, "Fps"));
            Assert.Equal("Game font", World.Part<TMPro.TMP_Text>(box.transform, "Fps").font.name);

            World.Click(World.Open(), "ServerPage", "Stats", "Switch");
            Assert.False(box.activeSelf);
        }

        [Fact]
        public void BoatKeyBringsTheBoatBesideThePlayer()
        {
            Player me = World.Host();
            me.transform.position = new Vector3(5f, 0f, 5f);
            World.Press(Key.J);
            Vector3 boat = BoatManager.Boat.HiddenPhysicsRig.position;
            // Only the horizontal offset counts, since y is dropped: the boat must land 6 units
            // from the player (6 squared is 36), checked to 3 decimal places.
            Assert.Equal(36f, (new Vector3(boat.x, 0f, boat.z) - me.transform.position).sqrMagnitude, 3);
        }
    }
}
