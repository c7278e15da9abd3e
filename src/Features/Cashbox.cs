/*
 * Adds to or takes from the host's dollar or euro balance through the world's own money calls, and
 * fills a text template with both balances. Add and Remove both refuse when all functions are off,
 * when there is no money manager, or when the amount is zero or negative. Add limits the amount to
 * the room left below int.MaxValue, and Remove limits it to what is held. Taking is true only
 * while the remove call is running.
 */
using System;
using System.Globalization;
using KingFishersIslandTools.Core;

namespace KingFishersIslandTools.Features
{
    // The host's own funds, read and changed where the world already books money.
    internal static class Cashbox
    {
        internal const int MaxDigits = 7;
        internal static bool Taking { get; private set; }

        internal static bool Add(long amount, Currency currency)
        {
            MoneyManager manager = MoneyManager.Instance;
            if (!Session.AllFunctions || manager == null || amount <= 0) return false;

            int held = currency == Currency.Euro ? manager._euro.Value : manager._money.Value;
            // Room left below int.MaxValue, with a negative balance counted as zero. For example,
            // holding 2,147,483,000 leaves 647, so an Add of 1,000 books only 647.
            long room = int.MaxValue - Math.Max(0, held);
            int amt = (int)Math.Min(amount, room);
            if (amt <= 0) return false;

            MoneyManager.AddMoney(amt, Session.Me, currency);
            return true;
        }

        internal static bool Remove(long amount, Currency currency)
        {
            MoneyManager manager = MoneyManager.Instance;
            if (!Session.AllFunctions || manager == null || amount <= 0) return false;

            int held = currency == Currency.Euro ? manager._euro.Value : manager._money.Value;
            int amt = (int)Math.Min(amount, Math.Max(0, held));
            if (amt <= 0) return false;

            // The flag is raised just around the call and reset in finally, so it drops back to
            // false even if RemoveMoney throws.
            Taking = true;
            try { MoneyManager.RemoveMoney(amt, Session.Me, currency); }
            finally { Taking = false; }
            return true;
        }

        internal static string Balance(Words words)
        {
            return words.Cash
                .Replace("{u}", "$" + MoneyManager.Money.ToString("N0", CultureInfo.InvariantCulture))
                .Replace("{e}", "€" + MoneyManager.Euro.ToString("N0", CultureInfo.InvariantCulture));
        }
    }
}
