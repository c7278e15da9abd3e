using KingFishersIslandTools.Core;

namespace KingFishersIslandTools.Patches
{
    /// <summary>
    /// Every hit counts as a headshot while its row is on.
    /// </summary>
    internal static class HeadshotEveryHit
    {
        internal static bool Active => Switches.IsOn(Row.Head);
    }

    /// <summary>
    /// One-shot bow hits; with the head tick on they also count as headshots.
    /// </summary>
    internal static class OneShotBowSniper
    {
        internal static bool Head => Switches.IsOn(Row.Shot) && Switches.EntryOf(Switches.Choice.ShotHead).Value;
    }
}
