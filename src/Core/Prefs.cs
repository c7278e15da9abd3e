/*
 * The plugin's preferences, bound once from the loader's config file. Keys are stored by their
 * Input System names, window places and sizes in canvas units, and every other preference as on or
 * off. Each world function has its own own-catch entry, and each choice under a row its own entry.
 */
using BepInEx.Configuration;

namespace KingFishersIslandTools.Core
{
    internal static class Prefs
    {
        internal static ConfigEntry<string> ViewerKey;
        internal static ConfigEntry<string> BoatKey;
        internal static ConfigEntry<string> Language;

        internal static ConfigEntry<float> Left;
        internal static ConfigEntry<float> Top;
        internal static ConfigEntry<float> Size;
        internal static ConfigEntry<float> Width;
        internal static ConfigEntry<float> Height;
        internal static ConfigEntry<bool> SizeLocked;

        internal static ConfigEntry<bool> ShowStats;
        internal static ConfigEntry<float> StatsLeft;
        internal static ConfigEntry<float> StatsTop;
        internal static ConfigEntry<float> StatsSize;

        internal static ConfigEntry<bool> KeepItems;
        internal static ConfigEntry<bool> JoinLeave;
        internal static ConfigEntry<bool> InfiniteCash;
        internal static ConfigEntry<bool> BlockGulls;
        internal static ConfigEntry<bool> SafeCatch;
        internal static ConfigEntry<bool> FreezeBoatItems;

        internal static ConfigEntry<bool> ShotHead;
        internal static ConfigEntry<bool> BetMe;
        internal static ConfigEntry<bool> BetAll;

        private static ConfigEntry<bool>[] _ownCatch;

        /// <summary>
        /// Whether the given world function takes only what the host caught.
        /// </summary>
        internal static ConfigEntry<bool> OnlyMyCatch(Act act)
        {
            return _ownCatch[(int)act];
        }

        internal static void Bind(ConfigFile config)
        {
            ViewerKey = config.Bind("Keys", "ViewerKey", "F5", "Key that opens the Options Viewer.");
            BoatKey = config.Bind("Keys", "BoatKey", "J", "Key that calls the boat.");
            Language = config.Bind("Viewer", "Language", string.Empty, "Language code; empty follows the system.");

            Left = config.Bind("Viewer", "Left", 40f, "Distance of the viewer from the left of the screen.");
            Top = config.Bind("Viewer", "Top", 60f, "Distance of the viewer from the top of the screen.");
            Size = config.Bind("Viewer", "Size", 0.86f, "Scale of the viewer.");
            Width = config.Bind("Viewer", "Width", 460f, "Width of the viewer.");
            Height = config.Bind("Viewer", "Height", 0f, "Height of the viewer; 0 fits its content.");
            SizeLocked = config.Bind("Viewer", "SizeLocked", false, "Keeps the viewer's size and shape.");

            ShowStats = config.Bind("Stats", "ShowStats", false, "Shows the stats box.");
            StatsLeft = config.Bind("Stats", "Left", 20f, "Distance of the stats box from the left of the screen.");
            StatsTop = config.Bind("Stats", "Top", 20f, "Distance of the stats box from the top of the screen.");
            StatsSize = config.Bind("Stats", "Size", 1f, "Scale of the stats box.");

            KeepItems = config.Bind("Options", "KeepItems", false, "Keeps the held item when dying.");
            JoinLeave = config.Bind("Options", "JoinLeave", true, "Shows a notice when a player joins or leaves.");
            InfiniteCash = config.Bind("Options", "InfiniteCash", false, "Shopping costs nothing.");
            BlockGulls = config.Bind("Options", "BlockGulls", false, "No gulls spawn.");
            SafeCatch = config.Bind("Options", "SafeCatch", false, "Gulls find nothing to steal.");
            FreezeBoatItems = config.Bind("Options", "FreezeBoatItems", false, "Items on the moving boat stay put.");

            ShotHead = config.Bind("Choices", "ShotHead", false, "One-shot bow hits count as headshots.");
            BetMe = config.Bind("Choices", "BetMe", true, "Bets apply to the host.");
            BetAll = config.Bind("Choices", "BetAll", false, "Bets apply to everyone.");

            Act[] acts = (Act[])System.Enum.GetValues(typeof(Act));
            _ownCatch = new ConfigEntry<bool>[acts.Length];
            for (int i = 0; i < acts.Length; i++)
            {
                _ownCatch[i] = config.Bind("OwnCatch", acts[i].ToString(), false, "Takes only your own catch.");
            }
        }
    }
}
