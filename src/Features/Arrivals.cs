/*
 * Tracks which players, keyed by non-zero Steam ID, are in the session, and shows join and leave
 * notices. Refresh rebuilds the present set from the player list, records a name for each
 * newcomer, and drops any IDs that are no longer present. The first Refresh after Reset only
 * records who is there, so players already in the session are not announced. Reset clears the
 * record and any notices on screen.
 */
using System.Collections.Generic;
using KingFishersIslandTools.Core;
using KingFishersIslandTools.Ui;

namespace KingFishersIslandTools.Features
{
    internal static class Arrivals
    {
        /// <summary>
        /// Maps a Steam ID to the name captured when the player was first seen, so a leave notice
        /// can still show the name after the player is gone.
        /// </summary>
        private static readonly Dictionary<ulong, string> Known = new Dictionary<ulong, string>();
        private static readonly HashSet<ulong> Present = new HashSet<ulong>();
        /// <summary>
        /// Reused buffer: Known can't be changed while it is being enumerated, so departures are
        /// collected first and removed in a second loop.
        /// </summary>
        private static readonly List<ulong> Departed = new List<ulong>();
        private static bool _primed;

        internal static HashSet<ulong> LastPresent
        {
            get { return Present; }
        }

        internal static void Refresh()
        {
            Present.Clear();
            List<Player> seats = PlayerManager.Players;
            for (int i = 0; i < seats.Count; i++)
            {
                Player player = seats[i];
                if (player != null && player.SteamID != 0)
                {
                    Present.Add(player.SteamID);
                }
            }

            // Notices need an earlier Refresh (_primed), all functions enabled and the join/leave
            // preference on. Each name is still recorded when notices are off.
            bool notify = _primed && Session.AllFunctions && Prefs.JoinLeave.Value;

            for (int i = 0; i < seats.Count; i++)
            {
                Player player = seats[i];
                if (player == null || player.SteamID == 0 || Known.ContainsKey(player.SteamID))
                {
                    continue;
                }

                string name = Session.NameOf(player);
                Known[player.SteamID] = name;
                if (notify && player != Session.Me)
                {
                    Notices.Show(true, name);
                }
            }

            Departed.Clear();
            foreach (KeyValuePair<ulong, string> entry in Known)
            {
                if (!Present.Contains(entry.Key))
                {
                    Departed.Add(entry.Key);
                }
            }
            for (int i = 0; i < Departed.Count; i++)
            {
                if (notify)
                {
                    Notices.Show(false, Known[Departed[i]]);
                }
                Known.Remove(Departed[i]);
            }

            _primed = true;
        }

        internal static void Reset()
        {
            Known.Clear();
            Present.Clear();
            _primed = false;
            Notices.Clear();
        }
    }
}
