/*
 * Lets players keep their items through death. For players with Ledger perk bit 64, the server
 * death deselects the slot and stows the held item, and the drop-all is skipped. LocalDie stows
 * the local player's held item when the KeepItems preference is on and functions are online. The
 * field accessors read the _player field of PlayerDying and PlayerInventory.
 */
using HarmonyLib;
using KingFishersIslandTools.Core;

namespace KingFishersIslandTools.Patches
{
    internal static class DyingOwner
    {
        /// <summary>
        /// Acts only on an item that is held, not already stowed and present in the inventory. The
        /// item is stowed, then released from the hands, then the held reference is cleared.
        /// </summary>
        internal static void PutAway(Player player)
        {
            Item held = player.Holding.HeldItem;
            if (held == null || held.IsInInventory || !player.Inventory.HasItemInInventory(held))
            {
                return;
            }

            held.PutInInventory();
            player.Hands.DropItem(true, null);
            player.Holding.SetHeldItem(null);
        }

        internal static readonly AccessTools.FieldRef<PlayerDying, Player> Of =
            AccessTools.FieldRefAccess<PlayerDying, Player>("_player");

        internal static readonly AccessTools.FieldRef<PlayerInventory, Player> OfInventory =
            AccessTools.FieldRefAccess<PlayerInventory, Player>("_player");
    }

    [HarmonyPatch(typeof(PlayerDying), "ServerDie")]
    internal static class SlotsStayOnDeath
    {
        private static void Prefix(PlayerDying __instance)
        {
            // When bit 64 is missing from Union, the original runs without any per-player lookup.
            if ((Features.Ledger.Union & 64) == 0)
            {
                return;
            }

            Player player = DyingOwner.Of(__instance);
            if (!Features.Ledger.Has(player, 64) || player.Inventory == null || player.Holding == null)
            {
                return;
            }

            // -1 deselects the current slot; it is written only when a slot is selected.
            if (player.Inventory._syncedCurSlot.Value != -1)
            {
                player.Inventory.ServerSetSyncedCurSlot(-1);
            }

            DyingOwner.PutAway(player);
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), "ServerDropAll")]
    internal static class SlotsStayOnRespawn
    {
        private static bool Prefix(PlayerInventory __instance)
        {
            if ((Features.Ledger.Union & 64) == 0)
            {
                return true;
            }

            // Returning false skips dropping everything, but only for the owner with bit 64.
            return !Features.Ledger.Has(DyingOwner.OfInventory(__instance), 64);
        }
    }

    [HarmonyPatch(typeof(PlayerDying), "LocalDie")]
    internal static class SlotsStayInHand
    {
        private static void Prefix(PlayerDying __instance)
        {
            if (!Prefs.KeepItems.Value || !Session.FunctionsOnline)
            {
                return;
            }

            Player player = DyingOwner.Of(__instance);
            if (player == null || player != Player.LocalPlayer || player.Holding == null || player.Inventory == null)
            {
                return;
            }

            DyingOwner.PutAway(player);
        }
    }
}
