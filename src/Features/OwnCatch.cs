/*
 * A set of creatures marked as the plugin's own, with add, remove, membership and clear. Add
 * ignores null, and Has answers false for null. Tidy drops entries that Unity reports as null or
 * that are deinitializing.
 */
using System.Collections.Generic;

namespace KingFishersIslandTools.Features
{
    // Creatures tracked as this plugin's own; destroyed ones are dropped on tidy.
    internal static class OwnCatch
    {
        private static readonly HashSet<Creature> Catch = new HashSet<Creature>();
        /// <summary>
        /// The predicate is built once, so each Tidy call reuses it instead of creating a new
        /// delegate.
        /// </summary>
        private static readonly System.Predicate<Creature> Gone = Invalid;

        internal static void Add(Creature creature)
        {
            if (creature != null) Catch.Add(creature);
        }

        internal static void Remove(Creature creature)
        {
            Catch.Remove(creature);
        }

        internal static bool Has(Creature creature)
        {
            return creature != null && Catch.Contains(creature);
        }

        internal static void Tidy()
        {
            Catch.RemoveWhere(Gone);
        }

        internal static void Clear()
        {
            Catch.Clear();
        }

        private static bool Invalid(Creature creature)
        {
            return creature == null || creature.IsDeinitializing;
        }
    }
}
