/*
 * Host-side patches that take effect when their preference is on and all functions are enabled.
 * They make purchases free, pass each item spawner to Gulls.Hold on Start, and leave birds with no
 * item to take.
 */
using HarmonyLib;
using KingFishersIslandTools.Core;

namespace KingFishersIslandTools.Patches
{
    [HarmonyPatch(typeof(MoneyManager), "RemoveMoney")]
    internal static class FreeShopping
    {
        private static void Prefix(ref int amount)
        {
            // While Cashbox.Taking is set, the amount is passed through unchanged.
            if (Prefs.InfiniteCash.Value && Session.AllFunctions && !Features.Cashbox.Taking)
            {
                amount = 0;
            }
        }
    }

    [HarmonyPatch(typeof(ItemSpawner), "Start")]
    internal static class GullSpawnerStart
    {
        private static void Postfix(ItemSpawner __instance)
        {
            if (Prefs.BlockGulls.Value && Session.AllFunctions)
            {
                Features.Gulls.Hold(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(ItemManager), "AvailableItemForBird")]
    internal static class GullsFindNothing
    {
        private static bool Prefix(ref Item __result)
        {
            if (Prefs.SafeCatch.Value && Session.AllFunctions)
            {
                // A null result, with the original skipped, means no item is offered to the bird.
                __result = null;
                return false;
            }

            return true;
        }
    }
}
