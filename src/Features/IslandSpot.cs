/*
 * Classifies the host's island as main, mini, test or none, and gives its number. Find starts from
 * the online manager's current island. If a mini island is loaded and the host stands nearer to it
 * on the horizontal plane, Find switches to the mini island, then passes that index plus one to
 * Name. Name reads the scene path at that build index and takes the file name's trailing digits as
 * the number. The name's prefix decides the kind. The last answer is cached by index, so repeated
 * calls for the same island skip the lookup.
 */
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using KingFishersIslandTools.Core;

namespace KingFishersIslandTools.Features
{
    // Which island the host is on, read from the world's own places only.
    internal static class IslandSpot
    {
        internal enum Kind { None, Main, Mini, Test }

        /// <summary>
        /// Starts at -1, so the first lookup for any non-negative index is worked out afresh.
        /// </summary>
        private static int _namedScene = -1;
        private static Kind _namedKind;
        private static int _namedNumber;

        internal static Kind Find(out int number)
        {
            number = 0;
            if (!Session.InWorld || !OnlineIslandManager.Instance) return Kind.None;

            int scene = OnlineIslandManager.CurIsland;
            // A value of 255 is read as no mini island being loaded.
            byte mini = OnlineIslandManager.CurMini;
            Player me = Session.Me;
            // With a mini island loaded, whichever island the host stands closer to decides.
            if (mini != 255 && Island.MiniIsland && me != null && me.Transform != null
                && IslandManager.IsInitialized)
            {
                // Any failure while reading the positions leaves the main island's index in place.
                try
                {
                    Vector3 position = me.Transform.position;
                    Vector3 island = IslandManager.GetIslandInfo(scene).IslandPosition;
                    if (Flat(position, Island.MiniPos) < Flat(position, island)) scene = mini;
                }
                catch (System.Exception) { }
            }
            // The index is shifted up by one before it is used as a build index.
            return Name(scene + 1, out number);
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            // Squared distance in the x–z plane, ignoring height. Squares are enough because the
            // result is only compared.
            float x = a.x - b.x, z = a.z - b.z;
            return x * x + z * z;
        }

        private static Kind Name(int scene, out int number)
        {
            if (scene == _namedScene)
            {
                number = _namedNumber;
                return _namedKind;
            }

            Kind kind = Kind.None;
            number = 0;
            // An index past the build list gives no path, so the result is None with number 0, and
            // that result is still cached.
            string path = scene < SceneManager.sceneCountInBuildSettings
                ? SceneUtility.GetScenePathByBuildIndex(scene)
                : null;
            if (!string.IsNullOrEmpty(path))
            {
                string named = Path.GetFileNameWithoutExtension(path);
                number = TrailingNumber(named);
                // For example, Mini3 gives Mini 3 and Island12 gives Main 12. A bare Island, or a
                // name that contains Island without starting with it, gives Test. Anything else
                // gives None.
                if (named.StartsWith("Mini", System.StringComparison.OrdinalIgnoreCase) && number > 0)
                    kind = Kind.Mini;
                else if (named.StartsWith("Island", System.StringComparison.OrdinalIgnoreCase) && number > 0)
                    kind = Kind.Main;
                else if (named.IndexOf("Island", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    kind = Kind.Test;
            }

            _namedScene = scene;
            _namedKind = kind;
            _namedNumber = number;
            return kind;
        }

        private static int TrailingNumber(string name)
        {
            int start = name.Length;
            while (start > 0 && char.IsDigit(name[start - 1])) start--;
            // For Island12 the scan steps back over 2 and 1 to start at 6 and parses 12. A name
            // with no trailing digits, or a digit run too long for an int, gives 0.
            return start < name.Length && int.TryParse(name.Substring(start), out int number) ? number : 0;
        }
    }
}
