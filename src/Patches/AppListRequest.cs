/*
 * Harmony patch that replaces the Steamworks integration's LoadAppNames(Action) with a prefix that
 * only invokes the callback and skips the original. Prepare drops the patch when that type or
 * method can't be found.
 */
using System;
using HarmonyLib;

namespace KingFishersIslandTools.Patches
{
    [HarmonyPatch]
    internal static class AppListRequest
    {
        private const string WebType = "HeathenEngineering.SteamworksIntegration.API.App+Web";

        private static System.Reflection.MethodBase TargetMethod()
        {
            Type web = AccessTools.TypeByName(WebType);
            return web == null
                ? null
                : AccessTools.Method(web, "LoadAppNames", new[] { typeof(Action) });
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static bool Prefix(Action callback)
        {
            if (callback != null)
            {
                callback();
            }
            return false;
        }
    }
}
