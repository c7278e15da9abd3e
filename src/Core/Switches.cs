/*
 * Which of the Options Viewer's rows are on. Rows backed by a preference read and write it, so
 * the patch that reads the preference sees the switch; the other personal rows are held here for
 * the session. Personal rows that are perks reach the server through the ledger on the host, or
 * through the network link on a client. Rows for everyone belong to the host.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using KingFishersIslandTools.Features;
using KingFishersIslandTools.Net;

namespace KingFishersIslandTools.Core
{
    internal static class Switches
    {
        /// <summary>
        /// Personal rows act on the player who switches them, Everyone rows on the host's world,
        /// and Here rows on this screen only.
        /// </summary>
        internal enum Reach
        {
            Personal,
            Everyone,
            Here
        }

        /// <summary>
        /// The ticks under a row: the first is under Shot, the others under Bet.
        /// </summary>
        internal enum Choice
        {
            ShotHead,
            BetMe,
            BetAll
        }

        private static readonly HashSet<Row> On = new HashSet<Row>();

        internal static Reach ReachOf(Row row)
        {
            if (row == Row.Stats) { return Reach.Here; }
            return row < Row.Boat ? Reach.Personal : Reach.Everyone;
        }

        /// <summary>
        /// The ledger bit of a perk row, or 0 for a row that is not a perk.
        /// </summary>
        internal static int PerkOf(Row row)
        {
            switch (row)
            {
                case Row.God: return 1;
                case Row.Hunger: return 2;
                case Row.Poison: return 4;
                case Row.Drip: return 8;
                case Row.Bite: return 16;
                case Row.Bait: return 32;
                case Row.Keep: return 64;
                default: return 0;
            }
        }

        private static ConfigEntry<bool> PrefOf(Row row)
        {
            switch (row)
            {
                case Row.Keep: return Prefs.KeepItems;
                case Row.Wave: return Prefs.JoinLeave;
                case Row.Cash: return Prefs.InfiniteCash;
                case Row.Gull: return Prefs.BlockGulls;
                case Row.Safe: return Prefs.SafeCatch;
                case Row.Freeze: return Prefs.FreezeBoatItems;
                case Row.Stats: return Prefs.ShowStats;
                default: return null;
            }
        }

        internal static bool IsOn(Row row)
        {
            ConfigEntry<bool> pref = PrefOf(row);
            return pref != null ? pref.Value : On.Contains(row);
        }

        /// <summary>
        /// The perk rows that are on, as ledger bits.
        /// </summary>
        internal static int Perks
        {
            get
            {
                int bits = 0;
                for (Row row = Row.God; row < Row.Boat; row++)
                {
                    if (IsOn(row)) { bits |= PerkOf(row); }
                }
                return bits;
            }
        }

        /// <summary>
        /// A row for everyone only on the host; a personal row on the host, or on a client whose
        /// host is online and whose rules allow the perk.
        /// </summary>
        internal static bool CanSwitch(Row row)
        {
            switch (ReachOf(row))
            {
                case Reach.Here:
                    return true;
                case Reach.Everyone:
                    return Session.AllFunctions;
                default:
                    int perk = PerkOf(row);
                    return Session.AllFunctions
                        || (Session.FunctionsOnline && (perk == 0 || (Session.OwnRules & perk) != 0));
            }
        }

        internal static void Set(Row row, bool on)
        {
            ConfigEntry<bool> pref = PrefOf(row);
            if (pref != null) { pref.Value = on; }
            else if (on) { On.Add(row); }
            else { On.Remove(row); }

            if (row == Row.Gull && Session.AllFunctions) { Gulls.Apply(on); }
            if (PerkOf(row) != 0) { SharePerks(); }
            Session.Touch();
        }

        internal static ConfigEntry<bool> EntryOf(Choice choice)
        {
            switch (choice)
            {
                case Choice.ShotHead: return Prefs.ShotHead;
                case Choice.BetMe: return Prefs.BetMe;
                default: return Prefs.BetAll;
            }
        }

        internal static void SetChoice(Choice choice, bool on)
        {
            EntryOf(choice).Value = on;
            Session.Touch();
        }

        /// <summary>
        /// The host books its own perks in the ledger; a client sends them to the host.
        /// </summary>
        internal static void SharePerks()
        {
            if (!Session.AllFunctions)
            {
                Link.SendPerks();
                return;
            }
            if (Session.Me != null) { Ledger.Set(Session.Me.SteamID, Session.OwnPerks); }
        }
    }
}
