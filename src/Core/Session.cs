/*
 * What the plugin knows about the running game. The local player is the world; a started server
 * under it makes this the host, which has all functions. A client has its functions online once
 * the host's rules have arrived over the link. OwnPerks are the personal switches as bits, and
 * OwnRules the perk bits the host honours for clients: all of them on the host, and on a client
 * the set the host sent. Changed tells listeners that any of this may have moved.
 */
using System;
using FishNet;
using Steamworks;

namespace KingFishersIslandTools.Core
{
    internal static class Session
    {
        /// <summary>
        /// The seven perk bits the ledger keeps.
        /// </summary>
        internal const int AllPerks = 127;

        private static int _rules;
        private static bool _rulesArrived;

        internal static event Action Changed;

        internal static Player Me => Player.LocalPlayer;

        internal static bool InWorld => Me != null;

        /// <summary>
        /// Out of any world and not on the way into one.
        /// </summary>
        internal static bool AtTitle => !InWorld && !(InstanceFinder.ClientManager?.Started ?? false);

        internal static bool AllFunctions => InWorld && (InstanceFinder.ServerManager?.Started ?? false);

        internal static bool FunctionsOnline => AllFunctions || (InWorld && _rulesArrived);

        internal static int OwnPerks => Switches.Perks;

        internal static int OwnRules => AllFunctions ? AllPerks : _rules;

        /// <summary>
        /// The Steam id of whoever owns the lobby, which is whoever runs the server; 0 outside one.
        /// </summary>
        internal static ulong ServerSteamId => SteamMatchmaking.GetLobbyOwner(SteamManager.CurrentLobbyID).m_SteamID;

        internal static string NameOf(Player player)
        {
            return SteamFriends.GetFriendPersonaName(new CSteamID(player.SteamID));
        }

        internal static void RulesArrived(int rules)
        {
            _rules = rules;
            _rulesArrived = true;
            Touch();
        }

        internal static void Forget()
        {
            _rules = 0;
            _rulesArrived = false;
        }

        internal static void Touch()
        {
            Changed?.Invoke();
        }
    }
}
