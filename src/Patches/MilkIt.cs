/*
 * Fishing patches gated by Ledger perk bits, plus tracking of creatures the local player caught.
 * Bit 8 marks a hooked ordinary creature with SetDrip, bit 16 zeroes the bait's catch time, and
 * bit 32 stops bait from being used up; each checks the rod holder or inventory owner. The record
 * patches add a creature to OwnCatch when a local hit or explosion kills it or when it is on the
 * local player's rod. They remove it when a live creature moves to another player's rod.
 */
using HarmonyLib;

namespace KingFishersIslandTools.Patches
{
    [HarmonyPatch(typeof(Item), "SetAttachedRod")]
    internal static class DripCatch
    {
        private static void Postfix(Item __instance, FishingRod rod)
        {
            if ((Features.Ledger.Union & 8) == 0 || rod == null)
            {
                return;
            }

            Creature creature = __instance.Creature;
            // Bosses, and creatures that are already drip, are left alone.
            if (creature == null || creature.BossType != BossType.None || creature.IsDrip)
            {
                return;
            }

            if (Features.Ledger.Has(rod.Holder, 8))
            {
                creature.SetDrip();
            }
        }
    }

    [HarmonyPatch(typeof(CreatureManager), "FindFishForBait")]
    internal static class QuickBite
    {
        /// <summary>
        /// The RandomizedCatchTime setter is called through a delegate bound once.
        /// </summary>
        private static readonly System.Action<Bait, float> SetCatchTime =
            AccessTools.MethodDelegate<System.Action<Bait, float>>(
                AccessTools.PropertySetter(typeof(Bait), "RandomizedCatchTime"));

        private static void Prefix(Bait bait)
        {
            // A catch time already at or below zero needs no change.
            if ((Features.Ledger.Union & 16) == 0 || bait == null
                || bait.FishingRod == null || bait.RandomizedCatchTime <= 0f)
            {
                return;
            }

            if (Features.Ledger.Has(bait.FishingRod.Holder, 16))
            {
                SetCatchTime(bait, 0f);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), "ServerOnBaitUsed")]
    internal static class BaitKeeper
    {
        private static readonly AccessTools.FieldRef<PlayerInventory, Player> Owner =
            AccessTools.FieldRefAccess<PlayerInventory, Player>("_player");

        /// <summary>
        /// False skips the original, so the bait is not used up for an owner with bit 32.
        /// </summary>
        private static bool Prefix(PlayerInventory __instance)
        {
            if ((Features.Ledger.Union & 32) == 0)
            {
                return true;
            }

            return !Features.Ledger.Has(Owner(__instance), 32);
        }
    }

    [HarmonyPatch(typeof(Creature), "LocalHit")]
    internal static class HitKillRecord
    {
        private static readonly AccessTools.FieldRef<Creature, bool> DeadHere =
            AccessTools.FieldRefAccess<Creature, bool>("_localIsDead");

        /// <summary>
        /// __state carries whether the creature was already dead locally before the hit. Only a hit
        /// that turns it from alive to dead counts for the local player.
        /// </summary>
        private static void Prefix(Creature __instance, out bool __state)
        {
            __state = DeadHere(__instance);
        }

        private static void Postfix(Creature __instance, Player player, bool __state)
        {
            if (__state || player == null || player != Player.LocalPlayer)
            {
                return;
            }

            if (DeadHere(__instance))
            {
                Features.OwnCatch.Add(__instance);
            }
        }
    }

    [HarmonyPatch]
    internal static class BlastKillRecord
    {
        private static System.Reflection.MethodBase Target()
        {
            // Matched by name prefix; Prepare skips the patch when nothing matches.
            return AccessTools.FirstMethod(typeof(Creature), method =>
                method.Name.StartsWith("RpcLogic___ObserverExplosionHit", System.StringComparison.Ordinal));
        }

        private static bool Prepare()
        {
            return Target() != null;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return Target();
        }

        /// <summary>
        /// __0 is the first argument and __2 the third. The creature is recorded when __0 is the
        /// local player and Hp minus __2 is zero or less.
        /// </summary>
        private static void Postfix(Creature __instance, Player __0, int __2)
        {
            if (__0 != null && __0 == Player.LocalPlayer && __instance.Hp - __2 <= 0)
            {
                Features.OwnCatch.Add(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Item), "OnAttachedRodChange")]
    internal static class RodCatchRecord
    {
        private static void Postfix(Item __instance, FishingRod next)
        {
            Creature creature = __instance.Creature;
            if (creature == null || next == null)
            {
                return;
            }

            Player local = Player.LocalPlayer;
            // A creature on the local player's rod is recorded. Moved to another rod while alive,
            // it is removed; a dead one keeps its record.
            if (local != null && next.Holder == local)
            {
                Features.OwnCatch.Add(creature);
            }
            else if (!creature.IsDead)
            {
                Features.OwnCatch.Remove(creature);
            }
        }
    }
}
