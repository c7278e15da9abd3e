/*
 * Loads the plugin: keeps the logger, binds preferences, patches each Harmony-attributed class in
 * the Patches namespace on its own, and adds IslandHub on a hidden object kept across scene loads.
 * Patch outcomes are counted so the ready message reports how many classes went on and how many
 * were skipped.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace KingFishersIslandTools.Core
{
    [BepInPlugin(Guid, Title, Release)]
    public sealed class IslandPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id.
        /// </summary>
        public const string Guid = "kingfishersislandtools.howtofish";
        public const string Title = "King Fisher's Island Tools";
        public const string Release = "1.0.0";

        internal static ManualLogSource Log;
        internal static Harmony Hooks;

        private void Awake()
        {
            Log = Logger;
            // Bound before the hub exists, so its handlers and the final log message find
            // preferences ready.
            Prefs.Bind(Config);
            Hooks = new Harmony(Guid);

            // Each patch class is applied on its own, so one that will not go on
            // stops nothing else.
            int live = 0;
            int skipped = 0;
            foreach (Type candidate in typeof(IslandPlugin).Assembly.GetTypes())
            {
                // Exact match only, so classes in nested namespaces are left out.
                if (candidate.Namespace != "KingFishersIslandTools.Patches") { continue; }
                if (candidate.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) { continue; }
                try
                {
                    Hooks.CreateClassProcessor(candidate).Patch();
                    live++;
                }
                catch (Exception ex)
                {
                    skipped++;
                    Log.LogWarning("Patch " + candidate.Name + " skipped: " + ex.Message);
                }
            }

            GameObject host = new GameObject("KingFishersIslandTools");
            // Kept out of the hierarchy and out of saves, and kept alive across scene loads by the
            // next line.
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);
            host.AddComponent<IslandHub>();

            Log.LogInfo(Title + " " + Release + " ready (" + live + " patches"
                        + (skipped > 0 ? ", " + skipped + " skipped" : string.Empty)
                        + "). Press " + Prefs.ViewerKey.Value + " to open the Options Viewer.");
        }
    }
}
