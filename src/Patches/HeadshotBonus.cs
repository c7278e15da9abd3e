/*
 * Postfix on the ranged and melee kill-score bonus lists. While either headshot feature is active,
 * it adds a localized headshot bonus worth 1.25 unless one with that name is already there.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace KingFishersIslandTools.Patches
{
    [HarmonyPatch]
    internal static class HeadshotBonus
    {
        private const float HeadWorth = 1.25f;

        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(KillScoreCalculator), "GetRangedBonuses");
            yield return AccessTools.Method(typeof(KillScoreCalculator), "GetMeleeBonuses");
        }

        [HarmonyPostfix]
        private static void Add(List<Bonus> __result)
        {
            if ((!HeadshotEveryHit.Active && !OneShotBowSniper.Head) || __result == null)
            {
                return;
            }

            string label;
            // If the localized string can't be read, the list is left unchanged.
            try
            {
                label = LocalizationManager.HeadshotLocalized.GetLocalizedString();
            }
            catch (System.Exception)
            {
                return;
            }

            for (int i = 0; i < __result.Count; i++)
            {
                if (__result[i].Name == label)
                {
                    return;
                }
            }

            // Inserts after every leading entry worth at least 1.25; for worths 2, 1.5 and 1 the
            // bonus goes at index 2.
            int at = 0;
            while (at < __result.Count && __result[at].Worth >= HeadWorth)
            {
                at++;
            }

            __result.Insert(at, new Bonus(label, HeadWorth));
        }
    }
}
