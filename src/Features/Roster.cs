/*
 * Looks up players in the game's player list by Steam id, network object id or owning connection.
 * Each lookup is a linear scan that returns the first match or null. Two checks report whether a
 * player is down and whether it is the one running the server.
 */
using System.Collections.Generic;
using FishNet.Connection;
using KingFishersIslandTools.Core;

namespace KingFishersIslandTools.Features
{
    internal static class Roster
    {
        internal static Player Find(ulong steamId)
        {
            List<Player> players = PlayerManager.Players;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player != null && player.SteamID == steamId) return player;
            }
            return null;
        }

        internal static Player FindObject(int objectId)
        {
            List<Player> players = PlayerManager.Players;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player != null && player.ObjectId == objectId) return player;
            }
            return null;
        }

        // The player owned by the given connection.
        internal static Player Find(NetworkConnection connection)
        {
            // The owner is compared by reference to the given connection.
            if (connection == null) return null;
            List<Player> players = PlayerManager.Players;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player != null && player.Owner == connection) return player;
            }
            return null;
        }

        internal static bool IsDown(Player player)
        {
            // Written as not above zero, so zero and negative health count as down. A player
            // without vitals does not.
            return player != null && player.Vitals != null && !(player.Vitals.Health > 0);
        }

        internal static bool RunsServer(Player player)
        {
            if (player == null) return false;
            // With all functions, the host itself is the server. Otherwise the session's server
            // Steam id decides, and a 0 id matches nobody.
            if (Session.AllFunctions) return player == Session.Me;
            ulong host = Session.ServerSteamId;
            return host != 0 && player.SteamID == host;
        }
    }
}
