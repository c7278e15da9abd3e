/*
 * Keeps a bit mask of flags for each client, plus Union, the OR of every stored mask. Has tests
 * Union first, so a bit no client holds is answered without a lookup. Set keeps only the low seven
 * bits, removes a client whose mask becomes zero, recomputes Union, and then acts only on newly
 * gained bits. Bit 2 refills the player's fullness, and bit 4 zeroes poison and fire. KeepOnly
 * removes clients missing from the given set.
 */
using System.Collections.Generic;
using KingFishersIslandTools.Core;

namespace KingFishersIslandTools.Features
{
    // Feature flags per client, keyed by Steam id.
    internal static class Ledger
    {
        private static readonly Dictionary<ulong, int> Book = new Dictionary<ulong, int>();
        private static readonly List<ulong> Scratch = new List<ulong>();
        internal static int Union { get; private set; }

        internal static bool Has(Player player, int bit)
        {
            if ((Union & bit) == 0 || player == null) return false;
            return Book.TryGetValue(player.SteamID, out int mask) && (mask & bit) != 0;
        }

        internal static void Set(ulong steamId, int mask)
        {
            if (steamId == 0) return;
            // Keeps bits 0 to 6, so 130 becomes 2.
            mask &= 127;

            Book.TryGetValue(steamId, out int previous);
            if (mask == 0) Book.Remove(steamId);
            else Book[steamId] = mask;
            Recount();

            // An absent client counts as previous 0. For example, previous 6 and new 7 gain only
            // bit 1, so neither refill runs again.
            int gained = mask & ~previous;
            if (gained != 0) ApplyGained(steamId, gained);
        }

        internal static void KeepOnly(HashSet<ulong> present)
        {
            // Ids are gathered first because a Dictionary cannot change while it is being
            // enumerated. Scratch is reused across calls.
            Scratch.Clear();
            foreach (KeyValuePair<ulong, int> entry in Book)
                if (!present.Contains(entry.Key)) Scratch.Add(entry.Key);
            if (Scratch.Count == 0) return;

            for (int i = 0; i < Scratch.Count; i++) Book.Remove(Scratch[i]);
            Recount();
        }

        internal static void Clear()
        {
            Book.Clear();
            Union = 0;
        }

        private static void Recount()
        {
            int union = 0;
            foreach (KeyValuePair<ulong, int> entry in Book) union |= entry.Value;
            Union = union;
        }

        private static void ApplyGained(ulong steamId, int gained)
        {
            if (!Session.AllFunctions) return;
            Player player = Roster.Find(steamId);
            if (player == null || player.Vitals == null) return;

            PlayerVitals vitals = player.Vitals;
            if ((gained & 2) != 0) vitals.RestoreFullness(100);
            if ((gained & 4) != 0)
            {
                vitals._syncedPoison.Value = 0;
                vitals._syncedFire.Value = 0;
            }
        }
    }
}
