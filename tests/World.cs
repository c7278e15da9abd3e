/*
 * Starts the plug-in once per test run, in a fresh temporary folder, and supplies the helpers the
 * tests use to reset the game and act on its UI. The static constructor points the config and save
 * paths at that folder, creates the loader's manager object with the plug-in on it, and keeps what
 * the plug-in wrote to the console in StartLog. Tests call Host, or Leave, to get back to a known
 * state, then reach UI objects by name with Find and drive them with Click, Drag and Press, each
 * followed by loop steps.
 */
using System;
using System.IO;
using BepInEx;
using FishNet;
using FishNet.Managing;
using KingFishersIslandTools.Core;
using KingFishersIslandTools.Ui;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KingFishersIslandTools.Tests
{
    /// <summary>
    /// The plug-in started once the way the loader starts it, and the game's world around it.
    /// </summary>
    internal static class World
    {
        internal const ulong HostId = 7001;
        internal const string ViewerName = "King Fisher's Island Tools Options Viewer";
        /// <summary>
        /// A new GUID per run keeps each run's config and saves apart from earlier runs.
        /// </summary>
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "kfit-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly string StartLog;

        static World()
        {
            Paths.ConfigPath = Path.Combine(Folder, "config");
            SaveManager.SaveFolder = Path.Combine(Folder, "saves");
            Directory.CreateDirectory(SaveManager.SaveFolder);
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            // Console output is redirected only while the plug-in starts, so StartLog holds just
            // its start-up output, and the real console is restored afterwards.
            Console.SetOut(log);
            new GameObject("BepInEx_Manager").AddComponent<IslandPlugin>();
            Console.SetOut(console);
            StartLog = log.ToString();
            Game.Title();
            Loop.Run(2);
        }

        /// <summary>Back at the title: no world, no viewer open.</summary>
        internal static void Leave()
        {
            OptionsViewer.Shut();
            Server.Instance?.StopServer();
            // A copy is iterated because the list is cleared right after the loop.
            foreach (Player player in PlayerManager.Players.ToArray()) UnityEngine.Object.Destroy(player.gameObject);
            PlayerManager.Players.Clear();
            // Items are destroyed from a copy of the values, and the ItemManager collection itself
            // is not cleared here.
            foreach (Item item in new System.Collections.Generic.List<Item>(ItemManager.Items.Values)) UnityEngine.Object.Destroy(item.gameObject);
            Player.LocalPlayer = null;
            // Clearing the local player and network manager means the next Host begins with
            // nothing left over from the previous test.
            InstanceFinder.NetworkManager = null;
            Loop.Run(2);
        }

        internal static Player Host()
        {
            Leave();
            Player me = Game.Host(HostId, "Hostess");
            Loop.Run(2);
            return me;
        }

        /// <summary>A player joining the host from their own peer.</summary>
        internal static Player Guest(ulong id, string name, out NetworkManager peer)
        {
            Player guest = Game.Arrive(InstanceFinder.NetworkManager, id, name, out peer);
            Loop.Run(2);
            return guest;
        }

        internal static void Press(Key key)
        {
            // The key is held for one tick so the game sees it pressed in a frame, then released,
            // and three more steps run so the reaction can complete.
            Keyboard.current.Press(key);
            Loop.Tick();
            Keyboard.current.Release(key);
            Loop.Run(3);
        }

        internal static Transform Viewer => GameObject.Find(ViewerName)?.transform;

        internal static Transform Open()
        {
            // F5 opens the viewer only when none exists; an open viewer is reused, never toggled
            // shut.
            if (Viewer == null) Press(Key.F5);
            Assert.NotNull(Viewer);
            return Viewer;
        }

        /// <summary>The first descendant named by each name in turn.</summary>
        internal static Transform Find(Transform root, params string[] names)
        {
            foreach (string name in names)
            {
                root = Below(root, name);
                Assert.True(root != null, "No " + name);
            }
            return root;
        }

        /// <summary>
        /// The search is depth-first: a child's whole subtree is checked before the next sibling,
        /// so a deeper match under an earlier child wins over a later direct child.
        /// </summary>
        private static Transform Below(Transform root, string name)
        {
            foreach (Transform child in root)
            {
                if (child.gameObject.name == name) return child;
                Transform found = Below(child, name);
                if (found != null) return found;
            }
            return null;
        }

        internal static T Part<T>(Transform root, params string[] names) => Find(root, names).GetComponent<T>();

        internal static PointerEventData Pointer(float x = 0f, float y = 0f, int clicks = 1) =>
            new PointerEventData(null) { button = PointerEventData.InputButton.Left, position = new Vector2(x, y), clickCount = clicks };

        internal static void Click(Transform target)
        {
            // The first click handler on the target is called directly, with no raycast, so a
            // handler that is covered or disabled still receives the click.
            target.GetComponent<IPointerClickHandler>().OnPointerClick(Pointer());
            Loop.Run(20);
        }

        internal static void Click(Transform root, params string[] names) => Click(Find(root, names));

        internal static void Tab(string name) => Click(Open(), "Tabs", name);

        internal static void Drag(Transform handle, float x, float y)
        {
            // Begin, drag and end all use the one component, so it must implement all three
            // handler interfaces or the casts throw; the drag starts at (0, 0), so (x, y) is the
            // total movement.
            IBeginDragHandler grip = handle.GetComponent<IBeginDragHandler>();
            grip.OnBeginDrag(Pointer());
            ((IDragHandler)grip).OnDrag(Pointer(x, y));
            ((IEndDragHandler)grip).OnEndDrag(Pointer(x, y));
            Loop.Run(2);
        }

        internal static string Text(Transform root, params string[] names) => Part<TMPro.TMP_Text>(root, names).text;
    }
}
