/*
 * Finds items in the world that suit an act, then cooks them, kills live gulls, or moves them into
 * a stacked grid in front of the player. Run is the entry point: it checks the session and
 * resolves private game members once through Learn. It then hands off to Cook, KillGulls or Bring,
 * and clears the shared _found and _lots lists in a finally block. Gather fills _found through
 * Fits and Loose. Bring measures each item into a Lot, keeps the nearest, orders them largest
 * first, picks a spot with Aim and lays them out in columns, with Put taking over each item's
 * simulation to move it and share its new place.
 */
using System;
using System.Collections.Generic;
using FishNet;
using HarmonyLib;
using KingFishersIslandTools.Core;
using KingFishersIslandTools.Net;
using UnityEngine;

namespace KingFishersIslandTools.Features
{
    /// <summary>
    /// "For everyone" (or just me): bring or cook things lying in the world —
    /// fish, cooked fish, raw fish, every catch, dropped weapons, gulls, gulls
    /// for cooking.
    /// </summary>
    internal static class WorldFunctions
    {
        /// <summary>
        /// Damage sent to every live gull that KillGulls collects.
        /// </summary>
        private const int Lethal = 1000000;
        /// <summary>
        /// Intended stack height per column: the item count divided by this, rounded up, gives the
        /// column count, e.g. 10 items give 3 columns.
        /// </summary>
        private const float Layers = 4f;
        /// <summary>
        /// Added to the widest footprint to make the grid cell size, which is then clamped between
        /// SmallestCell and LargestCell.
        /// </summary>
        private const float CellGap = 0.08f;
        private const float SmallestCell = 0.4f;
        private const float LargestCell = 1.4f;
        /// <summary>
        /// The pile centre is never placed nearer the feet than this plus half the grid width.
        /// </summary>
        private const float Reach = 1.4f;
        /// <summary>
        /// Left under the first item of a column and between each stacked item and the next.
        /// </summary>
        private const float StackGap = 0.04f;
        /// <summary>
        /// Floor probes start this far above the reference height and run ProbeDown down, so they
        /// find ground from 1.5 above to 4.5 below it.
        /// </summary>
        private const float ProbeUp = 1.5f;
        private const float ProbeDown = 6f;
        /// <summary>
        /// Eye position above the feet, used only when the player has no camera.
        /// </summary>
        private const float EyeHeight = 1.2f;
        /// <summary>
        /// Line of sight is checked to this height above a candidate floor, not to the floor
        /// itself.
        /// </summary>
        private const float AimHeight = 0.5f;
        private const float AimRange = 12f;
        private const float FarthestPile = 10f;
        /// <summary>
        /// Hit normals with an upward part below this count as a wall, not as ground.
        /// </summary>
        private const float SteepFloor = 0.55f;
        private const float WallGap = 0.3f;
        /// <summary>
        /// Step size when Aim walks its candidate point back toward the feet.
        /// </summary>
        private const float StepBack = 0.5f;
        /// <summary>
        /// A floor up to this far below the water height still counts as dry.
        /// </summary>
        private const float WaterGive = 0.4f;
        /// <summary>
        /// Edge of the cube used as the size of an item with no usable collider.
        /// </summary>
        private const float SmallItem = 0.3f;

        /// <summary>
        /// Scratch list reused by every Run and cleared in its finally block, so its contents are
        /// only meaningful during one Run.
        /// </summary>
        private static List<Item> _found = new List<Item>(64);

        /// <summary>
        /// Set on the first Learn call so private members are resolved only once; _ready then holds
        /// the result for every later call.
        /// </summary>
        private static bool _learned;
        private static bool _ready;
        /// <summary>
        /// These accessors are bound by Learn and are unusable until it has returned true.
        /// </summary>
        private static AccessTools.FieldRef<Item, Collider[]> _colliders;
        private static AccessTools.FieldRef<RigidbodySync, bool> _frozen;
        private static AccessTools.FieldRef<RigidbodySync, bool> _fixedForGood;
        private static AccessTools.FieldRef<RigidbodySync, bool> _seenOnBoat;
        /// <summary>
        /// Bound to ZeroVelocity and ToggleSimulation; Put calls them as halt, simulate, halt.
        /// </summary>
        private static Action<RigidbodySync> _halt;
        private static Action<RigidbodySync, bool> _simulate;

        /// <summary>
        /// Killing gulls and bringing weapons never look at your own catch.
        /// </summary>
        internal static bool ForOwnCatch(Act act)
        {
            return act != Act.KillGulls && act != Act.BringWeapons;
        }

        /// <summary>
        /// Only what you caught yourself: on when the allow-all switch is off,
        /// and under allow-all when this act's own checkbox is on.
        /// </summary>
        internal static bool OwnCatchOnly(Act act)
        {
            if (!ForOwnCatch(act)) { return false; }
            return !Session.AllFunctions || Prefs.OnlyMyCatch(act).Value;
        }

        /// <summary>
        /// Returns how many items were handled; most limits only Bring, and zero or less means no
        /// limit. Returns 0 outside the world, for gull killing or weapons when allow-all is off,
        /// or when Learn failed.
        /// </summary>
        internal static int Run(Act act, int most)
        {
            if (!Session.InWorld) { return 0; }
            if (!Session.AllFunctions && !ForOwnCatch(act)) { return 0; }
            if (!Learn()) { return 0; }

            OwnCatch.Tidy();
            try
            {
                if (act == Act.CookFish || act == Act.CookGulls) { return Cook(act); }
                if (act == Act.KillGulls) { return KillGulls(); }
                return Bring(act, most);
            }
            catch (Exception ex)
            {
                // Any exception reports 0, even if Bring had already moved some items before it
                // was thrown.
                IslandPlugin.Log.LogWarning("World option " + act + ": " + ex.Message);
                return 0;
            }
            finally
            {
                // Cleared after errors too, so no item references are kept between runs.
                _found.Clear();
                _lots.Clear();
            }
        }

        /// <summary>
        /// Runs when an item arrives: one that nobody here simulates and that
        /// was not received on a boat is moved straight to where it was sent.
        /// </summary>
        internal static void Arrive(Item item, Vector3 position, Quaternion rotation)
        {
            if (item == null) { return; }
            // Without Learn, _seenOnBoat is unbound, so nothing is moved.
            if (!Learn()) { return; }
            RigidbodySync rigid = item.RigidbodySync;
            if (rigid == null || rigid.IsSimulatedLocal) { return; }
            if (_seenOnBoat(rigid)) { return; }
            rigid.TeleportToPosRot(position, rotation, null, null);
        }

        /// <summary>
        /// Counts only items that were below fully cooked. With allow-all the missing amount is
        /// added directly, e.g. cookness 0.3 gets 0.7 to reach 1; otherwise each item goes to the
        /// server grill call.
        /// </summary>
        private static int Cook(Act act)
        {
            Gather(act);
            int done = 0;
            for (int i = 0; i < _found.Count; i++)
            {
                Item item = _found[i];
                float cook = item.Cookness;
                if (cook >= 1f) { continue; }

                if (Session.AllFunctions)
                {
                    item.CookItem(1f - cook);
                }
                else
                {
                    Server.Instance.GrillItemInLava(item);
                }
                done++;
            }
            return done;
        }

        /// <summary>
        /// Collects live gulls first and damages them in a second pass, so no bird is changed while
        /// ItemManager.Items is being enumerated. Returns the number of gulls damaged.
        /// </summary>
        private static int KillGulls()
        {
            _found.Clear();
            foreach (KeyValuePair<Transform, Item> entry in ItemManager.Items)
            {
                Item item = entry.Value;
                if (item == null) { continue; }
                // Only the entry keyed by the item's own transform is taken, so an item listed
                // under several transforms is counted once.
                if (entry.Key != item.transform) { continue; }

                Bird bird = item.Bird;
                if (bird == null || bird.IsDead) { continue; }
                if (item.IsDestroying || item.IsDeinitializing) { continue; }
                if (!item.gameObject.activeInHierarchy) { continue; }
                _found.Add(item);
            }

            for (int i = 0; i < _found.Count; i++)
            {
                _found[i].Bird.ServerChangeHp(Lethal);
            }
            return _found.Count;
        }

        private static int Bring(Act act, int most)
        {
            Player me = Session.Me;
            // Without a player or their transform there are no feet to pile at.
            if (me == null || me.Transform == null) { return 0; }

            Gather(act);
            if (_found.Count == 0) { return 0; }

            Vector3 feet = Feet(me);

            // Measure each one and judge the work on its distance from the feet.
            _lots.Clear();
            // Distance is squared; it is used only for ordering, where the square gives the same
            // order.
            for (int i = 0; i < _found.Count; i++)
            {
                Item item = _found[i];
                Transform shape = item.RigidbodySync.transform;
                Bounds bounds = Box(item, shape.position);
                _lots.Add(new Lot
                {
                    Item = item,
                    Shape = shape,
                    Box = bounds,
                    Distance = (shape.position - feet).sqrMagnitude,
                    Footprint = Mathf.Max(bounds.size.x, bounds.size.z),
                });
            }

            _lots.Sort(NearestFirst);
            // Keeps the nearest, e.g. most 5 with 12 found keeps the 5 closest to the feet.
            if (most > 0 && _lots.Count > most)
            {
                _lots.RemoveRange(most, _lots.Count - most);
            }

            // The biggest sets the grid, or a big one lands inside a small one.
            // It still comes first so it is the one left lowest.
            _lots.Sort(LargestFirst);
            float widest = 0f;
            for (int i = 0; i < _lots.Count; i++)
            {
                widest = Mathf.Max(widest, _lots[i].Footprint);
            }

            // Example: widest 0.5 gives a cell of 0.58; widest 2 is clamped to 1.4; items narrower
            // than 0.32 still get 0.4.
            float cell = Mathf.Clamp(widest + CellGap, SmallestCell, LargestCell);
            // Example with 10 items: 3 columns, laid out 2 across, and reach is one cell, which is
            // half the grid width.
            int columns = Mathf.CeilToInt(_lots.Count / Layers);
            int across = Mathf.CeilToInt(Mathf.Sqrt(columns));
            float reach = across * cell * 0.5f;

            // From the feet, not the camera, so looking down never throws far.
            int mask = GameInfo.LevelLayer | GameInfo.BoatLayer;
            Vector3 ahead = me.CurPlayerRot * Vector3.forward;
            // The nearest allowed distance is Reach plus half the grid, so the pile never reaches
            // back over the feet.
            Vector3 spot = Aim(me, feet, ahead, Reach + reach, reach, mask);

            // The grid runs sideways at right angles to the facing, each column
            // stacking up from its own floor.
            Vector3 right = new Vector3(ahead.z, 0f, -ahead.x);
            float[] floors = new float[columns];
            float[] rise = new float[columns];
            int done = 0;

            for (int i = 0; i < _lots.Count; i++)
            {
                Lot lot = _lots[i];
                // Item i goes into column i mod columns at layer i / columns. With 3 columns and
                // across 2, columns 0, 1 and 2 sit at half a cell left-near, right-near and
                // left-far of the spot, and the right-far cell stays empty.
                int column = i % columns;
                float sideways = ((column % across) - (across - 1) * 0.5f) * cell;
                float beyond = ((column / across) - (across - 1) * 0.5f) * cell;
                Vector3 point = spot + right * sideways + ahead * beyond;

                // Items below columns are the first one in each column, so each column's floor
                // is probed once, from the spot's height.
                if (i < columns)
                {
                    floors[column] = Floor(point, spot.y, mask, out float under) ? under : spot.y;
                }

                Bounds bounds = lot.Box;
                // Offset from the transform to the box centre; subtracting it below puts the box
                // centre, not the pivot, at the target.
                Vector3 grip = bounds.center - lot.Shape.position;
                // Example: floor 2, first item 0.3 tall: its bottom is 2.04, rise becomes 0.34,
                // and the next item's bottom is 2.38.
                float bottom = floors[column] + rise[column] + StackGap;
                rise[column] += bounds.size.y + StackGap;

                // Raising by half the box height sets the box's lowest point on bottom.
                Vector3 at = new Vector3(point.x, bottom + bounds.extents.y, point.z);
                // rise was already raised, so a failed Put leaves an empty layer in that column.
                if (Put(lot.Item, lot.Shape, at - grip))
                {
                    done++;
                }
            }
            return done;
        }

        // Taking over the simulation is what lets the item be moved.
        private static bool Put(Item item, Transform shape, Vector3 position)
        {
            RigidbodySync rigid = item.RigidbodySync;
            // With allow-all, the simulation is taken over unless it is already local and synced
            // to this client's connection; otherwise only when it is not local.
            if (Session.AllFunctions ? !rigid.IsSimulatedLocal || rigid.SyncedSimulator != InstanceFinder.ClientManager.Connection
                                     : !rigid.IsSimulatedLocal)
            {
                rigid.StartSimulateLocal(default(Vector3), default(Quaternion));
            }
            // When taking over did not leave the item simulated here, it is not moved and not
            // counted.
            if (!rigid.IsSimulatedLocal) { return false; }

            // The current rotation is written to the rigidbody with the new position so the two
            // agree.
            Quaternion rotation = shape.rotation;
            Rigidbody rigidbody = item.Rig;
            shape.position = position;
            rigidbody.position = position;
            rigidbody.rotation = rotation;

            // Velocity is cleared on both sides of switching simulation on, so the item starts at
            // rest in its new place.
            _halt(rigid);
            _simulate(rigid, true);
            _halt(rigid);

            // Everyone else learns of the move from this.
            Link.SharePlace(item, shape, rigid.OnBoat);
            return true;
        }

        /// <summary>
        /// Fits, loose, and - for your own catch - owned by you, over every
        /// item already in the world.
        /// </summary>
        private static void Gather(Act act)
        {
            _found.Clear();
            // Worked out once for the whole pass, not per item.
            bool mine = OwnCatchOnly(act);
            foreach (KeyValuePair<Transform, Item> entry in ItemManager.Items)
            {
                Item item = entry.Value;
                if (item == null) { continue; }
                if (entry.Key != item.transform) { continue; }
                if (!Fits(item, act)) { continue; }
                if (!Loose(item)) { continue; }
                // Own catch is matched on the item's creature, not on the item.
                if (mine && !OwnCatch.Has(item.Creature)) { continue; }
                _found.Add(item);
            }
        }

        private static bool Fits(Item item, Act act)
        {
            // Unlisted acts, KillGulls among them, match nothing, so Gather returns an empty list
            // for them.
            switch (act)
            {
                case Act.CookFish:
                case Act.BringRaw:
                    return DeadFish(item) && item.Cookness < 1f;
                case Act.BringCooked:
                    return DeadFish(item) && item.Cookness >= 1f;
                case Act.BringFish:
                    return DeadFish(item);
                case Act.BringGulls:
                    return DeadGull(item);
                case Act.CookGulls:
                    return DeadGull(item) && item.Cookness < 1f;
                case Act.BringWeapons:
                    return (item.Weapon != null || item.Melee != null) && item.CanPickUp;
                default:
                    return false;
            }
        }

        private static bool DeadFish(Item item)
        {
            if (item.Fish == null) { return false; }
            if (!item.Fish.IsDead) { return false; }
            return item.CanPickUp;
        }

        private static bool DeadGull(Item item)
        {
            if (item.Bird == null) { return false; }
            if (!item.Bird.IsDead) { return false; }
            return item.CanPickUp;
        }

        /// <summary>
        /// Not being destroyed, interactable, active, and not in an inventory, hand, rod or bird's
        /// hold. Uses the Learn accessors, so it is only reached from Run after Learn has
        /// succeeded.
        /// </summary>
        private static bool Loose(Item item)
        {
            if (item.IsDestroying || item.IsDeinitializing) { return false; }
            if (!item.IsInteractable) { return false; }
            if (item.IsInInventory) { return false; }
            if (!item.gameObject.activeInHierarchy) { return false; }
            if (item.Holder != null || item.SyncedHolder != null) { return false; }
            if (item.AttachedRod != null || item.BirdHolder != null) { return false; }

            RigidbodySync rigid = item.RigidbodySync;
            if (rigid == null || item.Rig == null) { return false; }
            // Frozen items are skipped, whether the freeze is temporary or permanent.
            if (_frozen(rigid) || _fixedForGood(rigid)) { return false; }
            return true;
        }

        // The size from the item's enabled, solid colliders.
        private static Bounds Box(Item item, Vector3 at)
        {
            Collider[] colliders = _colliders(item);
            bool any = false;
            Bounds box = new Bounds();
            if (colliders != null)
            {
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider one = colliders[i];
                    if (one == null) { continue; }
                    if (!one.enabled || one.isTrigger) { continue; }
                    if (!one.gameObject.activeInHierarchy) { continue; }
                    // The first collider seeds the box, since a new Bounds sits at the world
                    // origin and encapsulating into it would stretch the box to the origin.
                    if (!any)
                    {
                        box = one.bounds;
                        any = true;
                    }
                    else
                    {
                        box.Encapsulate(one.bounds);
                    }
                }
            }
            // Falls back to a SmallItem cube centred on the given position.
            return any ? box : new Bounds(at, Vector3.one * SmallItem);
        }

        /// <summary>
        /// What you are looking at, clamped to the reach band, stepping back
        /// toward the feet until there is dry, visible ground, or straight ahead
        /// on the feet when there is none.
        /// </summary>
        private static Vector3 Aim(Player me, Vector3 feet, Vector3 ahead, float nearest, float half, int mask)
        {
            Transform cam = me.CamObject;
            Vector3 eye = cam != null ? cam.position : feet + Vector3.up * EyeHeight;
            // With no camera hit, the search starts at nearest and at the feet's height.
            float reach = nearest;
            float height = feet.y;

            if (cam != null && Physics.Raycast(eye, cam.forward, out RaycastHit hit, AimRange,
                                               mask, QueryTriggerInteraction.Ignore))
            {
                // A steep face pulls the pile back by half its size and a gap.
                Vector3 on = hit.point;
                // Example: for a grid half 0.58 wide, a wall hit is pulled back 0.88 along the
                // facing.
                if (hit.normal.y < SteepFloor) { on -= ahead * (half + WallGap); }

                Vector3 across = on - feet;
                across.y = 0f;
                // Only the part of the hit that lies along the facing counts. The upper bound is
                // lifted to nearest when nearest exceeds FarthestPile, so the clamp stays valid.
                reach = Mathf.Clamp(Vector3.Dot(across, ahead), nearest, Mathf.Max(nearest, FarthestPile));
                // Starting height never goes below the feet, so a hit in a hollow still probes
                // down from feet level.
                height = Mathf.Max(feet.y, on.y);
            }

            float depth = reach;
            // Tries points from reach back toward nearest in StepBack steps, and always ends
            // exactly at nearest; e.g. reach 3.2 and nearest 1.98 try 3.2, 2.7, 2.2 and 1.98.
            while (true)
            {
                Vector3 point = feet + ahead * depth;
                if (Floor(point, height, mask, out float floor)
                    && floor >= WaterManager.GetWaterHeight(point) - WaterGive
                    && !Physics.Linecast(eye, new Vector3(point.x, floor + AimHeight, point.z),
                                         mask, QueryTriggerInteraction.Ignore))
                {
                    return new Vector3(point.x, floor, point.z);
                }
                if (depth <= nearest) { break; }
                depth = Mathf.Max(nearest, depth - StepBack);
            }
            // When no point passes, the spot is at nearest along the facing at the feet's own
            // height, with no floor found.
            return feet + ahead * nearest;
        }

        private static bool Floor(Vector3 spot, float from, int mask, out float floor)
        {
            // A miss leaves floor at from and returns false; callers then use their own reference
            // height.
            Vector3 above = new Vector3(spot.x, from + ProbeUp, spot.z);
            if (Physics.Raycast(above, Vector3.down, out RaycastHit hit, ProbeDown,
                                mask, QueryTriggerInteraction.Ignore))
            {
                floor = hit.point.y;
                return true;
            }
            floor = from;
            return false;
        }

        private static Vector3 Feet(Player me)
        {
            PlayerMovement movement = me.Movement;
            // A zero feet position is taken as not yet set, and the transform is used instead.
            if (movement != null && movement.CurFeetWorldPos != Vector3.zero) { return movement.CurFeetWorldPos; }
            return me.Transform.position;
        }

        private static bool Learn()
        {
            if (_learned) { return _ready; }
            _learned = true;
            try
            {
                _colliders = AccessTools.FieldRefAccess<Item, Collider[]>("_worldColliders");
                _frozen = AccessTools.FieldRefAccess<RigidbodySync, bool>("_isFrozen");
                _fixedForGood = AccessTools.FieldRefAccess<RigidbodySync, bool>("_isPermaFrozen");
                _seenOnBoat = AccessTools.FieldRefAccess<RigidbodySync, bool>("_receivedOnBoat");
                _halt = AccessTools.MethodDelegate<Action<RigidbodySync>>(
                    AccessTools.Method(typeof(RigidbodySync), "ZeroVelocity"));
                _simulate = AccessTools.MethodDelegate<Action<RigidbodySync, bool>>(
                    AccessTools.Method(typeof(RigidbodySync), "ToggleSimulation"));
                // Only the two method delegates are checked; an exception during resolution leaves
                // _ready false. Failure is not retried, since _learned is already set.
                _ready = _halt != null && _simulate != null;
            }
            catch (Exception ex)
            {
                IslandPlugin.Log.LogWarning("World options not ready: " + ex.Message);
                _ready = false;
            }
            return _ready;
        }

        /// <summary>
        /// Per-item measurement that Bring keeps while it sorts, trims and lays out the items.
        /// </summary>
        private struct Lot
        {
            internal Item Item;
            internal Transform Shape;
            internal Bounds Box;
            internal float Distance;
            internal float Footprint;
        }

        /// <summary>
        /// Cleared at the start of Bring and again in Run's finally block.
        /// </summary>
        private static List<Lot> _lots = new List<Lot>(64);

        /// <summary>
        /// NearestFirst sorts by rising squared distance, and LargestFirst by falling footprint;
        /// List.Sort is unstable, so equal values may swap places.
        /// </summary>
        private static readonly Comparison<Lot> NearestFirst = (a, b) => a.Distance.CompareTo(b.Distance);
        private static readonly Comparison<Lot> LargestFirst = (a, b) => b.Footprint.CompareTo(a.Footprint);
    }
}
