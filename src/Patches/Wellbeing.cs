/*
 * Per-player protections on PlayerVitals, driven by Ledger perk bits. Bit 1 skips damage, bit 2
 * skips fullness loss, and bit 4 skips new poison and fire. Each prefix returns false, skipping
 * the original, only for a player who has the bit. VitalsOwner reads the _player field to find
 * that player.
 */
using HarmonyLib;

namespace KingFishersIslandTools.Patches
{
    internal static class VitalsOwner
    {
        internal static readonly AccessTools.FieldRef<PlayerVitals, Player> Of =
            AccessTools.FieldRefAccess<PlayerVitals, Player>("_player");
    }

    [HarmonyPatch(typeof(PlayerVitals), "TakeDamage")]
    internal static class GodGuard
    {
        private static bool Prefix(PlayerVitals __instance)
        {
            // With bit 1 missing from Union, the original always runs without a per-player lookup.
            if ((Features.Ledger.Union & 1) == 0)
            {
                return true;
            }

            return !Features.Ledger.Has(VitalsOwner.Of(__instance), 1);
        }
    }

    [HarmonyPatch(typeof(PlayerVitals), "LowerFullness")]
    internal static class HungerGuard
    {
        private static bool Prefix(PlayerVitals __instance)
        {
            if ((Features.Ledger.Union & 2) == 0)
            {
                return true;
            }

            return !Features.Ledger.Has(VitalsOwner.Of(__instance), 2);
        }
    }

    [HarmonyPatch]
    internal static class PoisonGuard
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerVitals), "ApplyNewPoison");
            yield return AccessTools.Method(typeof(PlayerVitals), "ApplyNewFire");
        }

        [HarmonyPrefix]
        private static bool Skip(PlayerVitals __instance)
        {
            if ((Features.Ledger.Union & 4) == 0)
            {
                return true;
            }

            return !Features.Ledger.Has(VitalsOwner.Of(__instance), 4);
        }
    }
}
