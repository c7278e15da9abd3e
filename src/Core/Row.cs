namespace KingFishersIslandTools.Core
{
    /// <summary>
    /// The Options Viewer's rows in the order it builds them: For You runs from God to Boat, For
    /// All from Cash to Money, Freeze sits on the world tab, and Wave and Stats on the server tab.
    /// </summary>
    internal enum Row
    {
        God,
        Hunger,
        Poison,
        Ammo,
        Head,
        Shot,
        Drip,
        Bite,
        Bait,
        Keep,
        Boat,
        Wave,
        Cash,
        Gull,
        Safe,
        Bet,
        Money,
        Freeze,
        Stats
    }

    /// <summary>
    /// The world functions, in the order of the world tab.
    /// </summary>
    internal enum Act
    {
        CookFish,
        BringCooked,
        BringRaw,
        BringFish,
        KillGulls,
        BringGulls,
        CookGulls,
        BringWeapons
    }
}
