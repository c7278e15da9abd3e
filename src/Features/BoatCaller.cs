/*
 * Moves the unlocked boat, when no one is driving it, into open water near a player. Bring
 * measures the hull's horizontal half-size, then searches rings of growing radius around the
 * player, fanning out alternately from the player's facing. It takes the first spot where the
 * centre and four points a hull reach away all have water deeper than MinDepth, and where a
 * hull-sized box meets no collider other than a boat's. The boat is placed side-on to the player
 * at the water surface plus its current height offset. Returns false if no spot fits.
 */
using KingFishersIslandTools.Core;
using UnityEngine;

namespace KingFishersIslandTools.Features
{
    internal static class BoatCaller
    {
        private const float FirstGap = 2f;
        private const float LastGap = 18f;
        private const float RingStep = 2f;
        private const int Directions = 12;
        private const float TurnStep = 360f / Directions;
        private const float MinDepth = 2f;
        private const float ProbeHeight = 30f;
        private const float ProbeLength = 90f;
        /// <summary>
        /// Shared result buffer for Blocked; an overlap with more than 24 colliders reports only
        /// the first 24.
        /// </summary>
        private static readonly Collider[] Touching = new Collider[24];

        internal static bool Bring(Player player)
        {
            if (!Session.AllFunctions || player == null || player.Transform == null)
            {
                return false;
            }

            Boat boat = BoatManager.Boat;
            BoatManager manager = BoatManager.Instance;
            if (boat == null || manager == null || !boat.BoatUnlocked || boat.Driver != null
                || boat.HiddenPhysicsRig == null)
            {
                return false;
            }

            float reach = HullReach(boat);
            Rigidbody body = boat.HiddenPhysicsRig;
            // The boat's current height above or below the water, clamped to the range -2 to 2, is
            // reapplied at the new spot so the boat keeps the same draft.
            float rise = Mathf.Clamp(body.position.y - WaterManager.GetWaterHeight(body.position), -MinDepth, MinDepth);
            int ground = GameInfo.LevelLayer;

            Vector3 stand = player.Transform.position;
            Vector3 heading = player.Transform.forward;
            heading.y = 0f;
            // A player looking almost straight up or down has almost no flat heading, so world
            // forward is used to keep the angle defined.
            if (heading.sqrMagnitude < 0.0001f)
            {
                heading = Vector3.forward;
            }
            float forward = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;

            // The radius runs from reach+2 to reach+18 in steps of 2; with reach 4 that is 6, 8,
            // …, 22, which is nine rings.
            for (float distance = reach + FirstGap; distance <= reach + LastGap; distance += RingStep)
            {
                for (int i = 0; i < Directions; i++)
                {
                    // Angle offsets by i: 0 → 0°, 1 → +30°, 2 → -30°, 3 → +60°, … 10 → -150°, 11 →
                    // +180°, so spots closest to the player's facing are tried first.
                    int step = (i + 1) / 2;
                    float around = forward + (i % 2 == 1 ? step : -step) * TurnStep;
                    Vector3 outward = Quaternion.Euler(0f, around, 0f) * Vector3.forward;
                    Vector3 spot = stand + outward * distance;
                    float water = WaterManager.GetWaterHeight(spot);
                    // Horizontal perpendicular to outward; the boat is later turned to face along
                    // it, so it lies side-on to the player.
                    Vector3 across = new Vector3(-outward.z, 0f, outward.x);
                    if (!Deep(spot, water, ground) || !Deep(spot + outward * reach, water, ground)
                        || !Deep(spot - outward * reach, water, ground)
                        || !Deep(spot + across * reach, water, ground) || !Deep(spot - across * reach, water, ground))
                    {
                        continue;
                    }
                    Vector3 place = new Vector3(spot.x, water + rise, spot.z);
                    if (Blocked(place, reach, ground))
                    {
                        continue;
                    }
                    Quaternion turn = Quaternion.LookRotation(across, Vector3.up);
                    manager.TryMoveBoat(place, turn);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes half the larger horizontal extent of the combined bounds of the boat's non-trigger
        /// colliders. Falls back to 4 if none are found, and clamps the result to 2..12.
        /// </summary>
        private static float HullReach(Boat boat)
        {
            bool any = false;
            Bounds near = default(Bounds);
            foreach (System.Collections.Generic.KeyValuePair<Collider, Boat> pair in BoatManager.ColToBoat)
            {
                Collider col = pair.Key;
                if (pair.Value != boat || col == null || col.isTrigger)
                {
                    continue;
                }
                if (!any)
                {
                    near = col.bounds;
                    any = true;
                }
                else
                {
                    near.Encapsulate(col.bounds);
                }
            }
            float span = any ? Mathf.Max(near.extents.x, near.extents.z) : 4f;
            return Mathf.Clamp(span, 2f, 12f);
        }

        /// <summary>
        /// Casts down from 30 above the water for up to 90 against the level layer. A miss counts
        /// as deep; otherwise the ground hit must be more than 2 below the water surface.
        /// </summary>
        private static bool Deep(Vector3 point, float water, int ground)
        {
            if (!Physics.Raycast(new Vector3(point.x, water + ProbeHeight, point.z), Vector3.down,
                    out RaycastHit hit, ProbeLength, ground, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            return hit.point.y < water - MinDepth;
        }

        /// <summary>
        /// Checks a box 2·reach wide and deep and 3 tall, centred 2 above the placement. It counts
        /// as blocked by any level-layer collider that is not registered to a boat, so the boat's
        /// own hull never blocks it.
        /// </summary>
        private static bool Blocked(Vector3 place, float reach, int ground)
        {
            Vector3 middle = place + Vector3.up * 2f;
            Vector3 half = new Vector3(reach, 1.5f, reach);
            int hits = Physics.OverlapBoxNonAlloc(middle, half, Touching, Quaternion.identity, ground,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                if (Touching[i] != null && !BoatManager.ColToBoat.ContainsKey(Touching[i]))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
