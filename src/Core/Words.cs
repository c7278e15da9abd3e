/*
 * Every text the plugin shows, one instance per language. Resolve picks the stored language, then
 * the system's, then English. Choose switches the language, stores it and tells listeners. Texts
 * with {k}, {n}, {p}, {u}, {e} or {v} keep the placeholder for the caller to fill. Rows, acts and
 * choices are kept in the order of their enums, a label and then a note for each row and act.
 */
using System;
using System.Globalization;

namespace KingFishersIslandTools.Core
{
    internal sealed class Words
    {
        internal string Code, Endonym, InEnglish;
        internal string Language, KeyWait, KeyInUse, KeyUsed, KeyTip, KeyChange;
        internal string Bring, Done, Cook, Kill, Cooked, Killed, Brought, NothingFound;
        internal string CapAll, CapOthers, CapCurrent, Rename, Renamed;
        internal string LockSize, UnlockSize;
        internal string ServerTag, You, Afk, Down, Heal, Revive, Kick, Ban, TipKick, TipBan, MeTo, ToMe;
        internal string PlayerOptions, ServerOptions, FishOptions, SeagullOptions, WeaponOptions, BoatOptions;
        internal string ForYou, ForAll, BestWithAll, TagAll, TagYou;
        internal string TabOptions, TabWorld, TabPlayers, TabServer;
        internal string Amount, AmountAll, AmountNote, OnlyMyCatch, ServerPlayerOnly;
        internal string IslandMain, IslandMini, IslandTest, Joined, Left, Cash, StatSize, StatPlayed;
        internal string ErrEmpty, ErrLocal, ErrChar, ErrSystem, ErrDup, ErrSave;
        private string[] _rows, _acts, _choices;
        private string _stampFormat;
        private CultureInfo _culture;

        /// <summary>
        /// Part 0 is the row's label, part 1 its note.
        /// </summary>
        internal string Row(Core.Row row, int part) => _rows[(int)row * 2 + part];

        internal string ActText(Act act, int part) => _acts[(int)act * 2 + part];

        internal string ChoiceText(Switches.Choice choice) => _choices[(int)choice];

        internal string Stamp(DateTime when) => when.ToString(_stampFormat, _culture);

        internal static readonly Words[] All = { English(), German() };

        internal static Words Current { get; private set; } = All[0];

        internal static event Action Changed;

        internal static Words Find(string code)
        {
            foreach (Words words in All)
            {
                if (string.Equals(words.Code, code, StringComparison.OrdinalIgnoreCase)) { return words; }
            }
            return null;
        }

        internal static void Resolve()
        {
            Current = Find(Prefs.Language.Value)
                ?? Find(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                ?? All[0];
        }

        internal static void Choose(string code)
        {
            Words chosen = Find(code);
            if (chosen == null || chosen == Current) { return; }
            Current = chosen;
            Prefs.Language.Value = chosen.Code;
            Changed?.Invoke();
        }

        private static Words English() => new Words
        {
            Code = "en", Endonym = "English", InEnglish = string.Empty, _culture = CultureInfo.InvariantCulture,
            _stampFormat = "yyyy-MM-dd HH:mm",
            Language = "Language", KeyWait = "Press a key…", KeyInUse = "{k} already has another job here.",
            KeyUsed = "{k} is used by the game.", KeyTip = "Click to change the boat key.",
            KeyChange = "Click to change the key that opens this window.",
            Bring = "Bring", Done = "Done", Cook = "Cook", Kill = "Kill", Cooked = "Cooked {n}.",
            Killed = "Killed {n}.", Brought = "Brought {n}.", NothingFound = "Nothing found.",
            CapAll = "Saves", CapOthers = "Other saves", CapCurrent = "This world's save", Rename = "Rename",
            Renamed = "Renamed to {v}.", LockSize = "Lock the size", UnlockSize = "Unlock the size",
            ServerTag = "HOST", You = "YOU", Afk = "AFK", Down = "DOWN", Heal = "Heal", Revive = "Revive",
            Kick = "Kick", Ban = "Ban", TipKick = "Removes the player; they may come back.",
            TipBan = "Removes the player until the game restarts.", MeTo = "Me → {p}", ToMe = "{p} → me",
            PlayerOptions = "Players", ServerOptions = "Server", FishOptions = "Fish", SeagullOptions = "Gulls",
            WeaponOptions = "Weapons", BoatOptions = "Boat", ForYou = "For you", ForAll = "For all",
            BestWithAll = "Most options need the host to run these tools too.", TagAll = "all", TagYou = "you",
            TabOptions = "Options", TabWorld = "World", TabPlayers = "Players", TabServer = "Server",
            Amount = "Amount", AmountAll = "all", AmountNote = "The most to bring at once.",
            OnlyMyCatch = "Only my catch", ServerPlayerOnly = "Only the host can do this.",
            IslandMain = "Island {n}", IslandMini = "Mini island {n}", IslandTest = "Test island",
            Joined = "joined", Left = "left", Cash = "{u} · {e}", StatSize = "Size", StatPlayed = "Played",
            ErrEmpty = "Type a name.", ErrLocal = "That name is kept for the local save.",
            ErrChar = "A name can't hold < > : \" / \\ | ? * or end in a dot.",
            ErrSystem = "The system keeps that name for itself.", ErrDup = "Another save has that name.",
            ErrSave = "The save could not be renamed.",
            _rows = new[]
            {
                "God mode", "Nothing hurts you.",
                "No hunger", "Your fullness never drops.",
                "No poison or fire", "Poison and burning pass you by.",
                "Endless ammo", "Your shots never run out.",
                "Headshot every hit", "Every hit scores as a headshot.",
                "One-shot bow", "A bow hit kills at once.",
                "Drip catch", "Every fish you reel in drips.",
                "Quick bite", "Fish bite as soon as the bait lands.",
                "Bait keeper", "Your bait is never used up.",
                "Keep items", "What you carry stays with you when you die.",
                "Call the boat", "Brings the boat to the water in front of you.",
                "Join and leave notices", "Tells you when a player arrives or goes.",
                "Infinite cash", "Shopping costs nothing.",
                "No gulls", "Gulls stop spawning.",
                "Safe catch", "Gulls find nothing to steal.",
                "Bets", "Who the bets count for.",
                "Money", "Add or take dollars and euros.",
                "Hold boat cargo", "Loose items stay put on the moving boat.",
                "Stats box", "Shows frames per second and time played.",
            },
            _acts = new[]
            {
                "Cook fish", "Cooks every raw fish lying around.",
                "Bring cooked fish", "Piles cooked fish in front of you.",
                "Bring raw fish", "Piles raw fish in front of you.",
                "Bring all fish", "Piles every dead fish in front of you.",
                "Kill gulls", "Kills every living gull.",
                "Bring dead gulls", "Piles dead gulls in front of you.",
                "Cook gulls", "Cooks every dead gull.",
                "Bring weapons", "Piles dropped weapons in front of you.",
            },
            _choices = new[] { "Counts as a headshot", "For me", "For everyone" },
        };

        private static Words German() => new Words
        {
            Code = "de", Endonym = "Deutsch", InEnglish = "German", _culture = CultureInfo.GetCultureInfo("de-DE"),
            _stampFormat = "dd.MM.yyyy HH:mm",
            Language = "Sprache", KeyWait = "Drücke eine Taste…", KeyInUse = "{k} hat hier schon eine andere Aufgabe.",
            KeyUsed = "{k} nutzt das Spiel.", KeyTip = "Klicken, um die Boot-Taste zu ändern.",
            KeyChange = "Klicken, um die Taste für dieses Fenster zu ändern.",
            Bring = "Holen", Done = "Erledigt", Cook = "Kochen", Kill = "Töten", Cooked = "{n} gekocht.",
            Killed = "{n} getötet.", Brought = "{n} geholt.", NothingFound = "Nichts gefunden.",
            CapAll = "Spielstände", CapOthers = "Andere Spielstände", CapCurrent = "Spielstand dieser Welt",
            Rename = "Umbenennen", Renamed = "Umbenannt in {v}.", LockSize = "Größe sperren",
            UnlockSize = "Größe freigeben", ServerTag = "HOST", You = "DU", Afk = "AFK", Down = "AM BODEN",
            Heal = "Heilen", Revive = "Wiederbeleben", Kick = "Kicken", Ban = "Bannen",
            TipKick = "Entfernt den Spieler; er darf zurückkommen.",
            TipBan = "Entfernt den Spieler bis zum Neustart des Spiels.", MeTo = "Ich → {p}", ToMe = "{p} → ich",
            PlayerOptions = "Spieler", ServerOptions = "Server", FishOptions = "Fische", SeagullOptions = "Möwen",
            WeaponOptions = "Waffen", BoatOptions = "Boot", ForYou = "Für dich", ForAll = "Für alle",
            BestWithAll = "Die meisten Optionen brauchen diese Tools auch beim Host.", TagAll = "alle",
            TagYou = "du", TabOptions = "Optionen", TabWorld = "Welt", TabPlayers = "Spieler",
            TabServer = "Server", Amount = "Anzahl", AmountAll = "alle", AmountNote = "Höchstens so viele auf einmal.",
            OnlyMyCatch = "Nur mein Fang", ServerPlayerOnly = "Das kann nur der Host.",
            IslandMain = "Insel {n}", IslandMini = "Mini-Insel {n}", IslandTest = "Testinsel",
            Joined = "ist da", Left = "ist weg", Cash = "{u} · {e}", StatSize = "Größe", StatPlayed = "Gespielt",
            ErrEmpty = "Gib einen Namen ein.", ErrLocal = "Dieser Name gehört dem lokalen Spielstand.",
            ErrChar = "Ein Name darf kein < > : \" / \\ | ? * enthalten und nicht auf Punkt enden.",
            ErrSystem = "Diesen Namen behält das System für sich.", ErrDup = "Ein anderer Spielstand heißt schon so.",
            ErrSave = "Der Spielstand ließ sich nicht umbenennen.",
            _rows = new[]
            {
                "Gottmodus", "Nichts verletzt dich.",
                "Kein Hunger", "Deine Sättigung sinkt nie.",
                "Kein Gift, kein Feuer", "Gift und Brand lassen dich in Ruhe.",
                "Endlose Munition", "Dir geht nie die Munition aus.",
                "Jeder Treffer ein Kopfschuss", "Jeder Treffer zählt als Kopfschuss.",
                "Ein-Schuss-Bogen", "Ein Bogentreffer tötet sofort.",
                "Tropf-Fang", "Jeder Fisch, den du einholst, tropft.",
                "Schneller Biss", "Fische beißen, sobald der Köder landet.",
                "Köder behalten", "Dein Köder wird nie verbraucht.",
                "Sachen behalten", "Was du trägst, bleibt beim Tod bei dir.",
                "Boot rufen", "Bringt das Boot ins Wasser vor dir.",
                "Kommen und Gehen", "Meldet, wenn ein Spieler kommt oder geht.",
                "Unendlich Geld", "Einkaufen kostet nichts.",
                "Keine Möwen", "Es erscheinen keine Möwen mehr.",
                "Sicherer Fang", "Möwen finden nichts zum Stehlen.",
                "Wetten", "Für wen die Wetten zählen.",
                "Geld", "Dollar und Euro hinzufügen oder abziehen.",
                "Bootsladung halten", "Lose Sachen bleiben auf dem fahrenden Boot liegen.",
                "Statistik", "Zeigt Bilder pro Sekunde und Spielzeit.",
            },
            _acts = new[]
            {
                "Fische kochen", "Kocht jeden rohen Fisch, der herumliegt.",
                "Gekochte Fische holen", "Stapelt gekochte Fische vor dir.",
                "Rohe Fische holen", "Stapelt rohe Fische vor dir.",
                "Alle Fische holen", "Stapelt jeden toten Fisch vor dir.",
                "Möwen töten", "Tötet jede lebende Möwe.",
                "Tote Möwen holen", "Stapelt tote Möwen vor dir.",
                "Möwen kochen", "Kocht jede tote Möwe.",
                "Waffen holen", "Stapelt liegengelassene Waffen vor dir.",
            },
            _choices = new[] { "Zählt als Kopfschuss", "Für mich", "Für alle" },
        };
    }
}
