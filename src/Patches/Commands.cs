/*
 * Four small Harmony patches. They reject banned Steam users when they connect and tag a new Steam
 * lobby with a marker key. While the options viewer is open, they keep the cursor free and make
 * Escape step back instead of pausing.
 */
using HarmonyLib;
using Steamworks;

namespace KingFishersIslandTools.Patches
{
    [HarmonyPatch(typeof(SteamLobbyAuthenticator), "OnRemoteConnection")]
    internal static class BanGate
    {
        /// <summary>
        /// Delegate to the authenticator's Reject method, bound once when the class initialises.
        /// </summary>
        private static readonly System.Action<SteamLobbyAuthenticator, FishNet.Connection.NetworkConnection, string> Reject =
            AccessTools.MethodDelegate<System.Action<SteamLobbyAuthenticator, FishNet.Connection.NetworkConnection, string>>(
                AccessTools.Method(typeof(SteamLobbyAuthenticator), "Reject"));

        private static bool Prefix(SteamLobbyAuthenticator __instance, FishNet.Connection.NetworkConnection connection)
        {
            if (connection == null || !ConnectionManager.IsUsingSteam)
            {
                return true;
            }

            // The connection address is parsed as a Steam ID. Anything that doesn't parse, or an
            // ID that isn't banned, falls through to the game's normal handling.
            if (!ulong.TryParse(connection.GetAddress(), out ulong id) || !Features.PlayerFunctions.IsBanned(id))
            {
                return true;
            }

            Reject(__instance, connection, "Steam user " + id + " is banned from this server until the game restarts.");
            return false;
        }
    }

    [HarmonyPatch(typeof(SteamManager), "OnLobbyCreated")]
    internal static class LobbyMark
    {
        private static void Postfix()
        {
            // Any exception from reading the lobby or setting its data is swallowed here.
            try
            {
                CSteamID lobby = SteamManager.CurrentLobbyID;
                if (lobby != CSteamID.Nil)
                {
                    SteamMatchmaking.SetLobbyData(lobby, "kingfishersislandtools", "1");
                }
            }
            catch (System.Exception)
            {
            }
        }
    }

    [HarmonyPatch(typeof(PlayerCamera), "ToggleMouse")]
    internal static class FreeCursor
    {
        /// <summary>
        /// Forcing unlock to true keeps the cursor unlocked for as long as the viewer is open.
        /// </summary>
        private static void Prefix(ref bool unlock)
        {
            if (Ui.OptionsViewer.IsOpen)
            {
                unlock = true;
            }
        }
    }

    [HarmonyPatch(typeof(PauseManager), "PauseInput")]
    internal static class EscapeStepsBack
    {
        /// <summary>
        /// Returning false skips the pause handling, so Escape only moves the viewer back one step.
        /// </summary>
        private static bool Prefix(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            if (!Ui.OptionsViewer.IsOpen)
            {
                return true;
            }

            Ui.OptionsViewer.StepBack();
            return false;
        }
    }
}
