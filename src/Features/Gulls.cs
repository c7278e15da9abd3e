/*
 * Harmony field references reach into each spawner's private prefab and cap fields. Held maps each
 * capped spawner to the cap it had before. Hold skips a spawner already in Held, so its saved cap
 * is never overwritten by the zero. Release writes every saved cap back and then empties the map.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace KingFishersIslandTools.Features
{
    // Spawners whose prefab is a bird get a zero cap; their own limit is kept and restored on release.
    internal static class Gulls
    {
        private static readonly AccessTools.FieldRef<ItemSpawner, Item> Prefab =
            AccessTools.FieldRefAccess<ItemSpawner, Item>("_itemToSpawn");
        private static readonly AccessTools.FieldRef<ItemSpawner, int> Limit =
            AccessTools.FieldRefAccess<ItemSpawner, int>("_maxItemsSpawned");

        private static readonly Dictionary<ItemSpawner, int> Held = new Dictionary<ItemSpawner, int>();

        internal static void Apply(bool block)
        {
            if (!block)
            {
                Release();
                return;
            }
            // Inactive spawners are left out. A spawner that becomes active later is capped only
            // if Hold is called for it.
            foreach (ItemSpawner spawner in UnityEngine.Object.FindObjectsByType<ItemSpawner>(
                UnityEngine.FindObjectsInactive.Exclude))
                Hold(spawner);
        }

        internal static void Hold(ItemSpawner spawner)
        {
            if (spawner == null || Held.ContainsKey(spawner)
                || !(Prefab(spawner) is Bird)) return;
            Held[spawner] = Limit(spawner);
            Limit(spawner) = 0;
        }

        internal static void Release()
        {
            foreach (KeyValuePair<ItemSpawner, int> entry in Held)
                if (entry.Key != null) Limit(entry.Key) = entry.Value;
            Held.Clear();
        }
    }
}
