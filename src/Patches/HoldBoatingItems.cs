/*
 * Pins loose items on the server's copy of the managed boat to the hull while it moves, and
 * releases them once it stays calm. Each physics step, new items get their pose recorded in the
 * hull's frame, then every held body is moved back to that pose. Items that stop qualifying are
 * released, and items another simulator takes are skipped for a pause. A second patch changes a
 * local driver's input while the options panel is open and restores it after each tick.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using KingFishersIslandTools.Core;
using UnityEngine;

namespace KingFishersIslandTools.Patches
{
	[HarmonyPatch]
	internal static class BoatItemHold
	{
		/// <summary>
		/// One pinned item, with its pose and each extra rigidbody's pose stored relative to the
		/// hull. The Part arrays share their index with the item's ExtraRigs and keep null entries
		/// in place.
		/// </summary>
		private sealed class Hold
		{
			internal Item Item;
			internal RigidbodySync Sync;
			internal Rigidbody Body;
			internal Vector3 Position;
			internal Quaternion Rotation;
			internal Rigidbody[] Parts;
			internal Vector3[] PartPositions;
			internal Quaternion[] PartRotations;
			internal bool[] PartsWereKinematic;
		}

		private static readonly Dictionary<RigidbodySync, Hold> Held = new Dictionary<RigidbodySync, Hold>();
		/// <summary>
		/// Scratch list for keys to remove, shared by Step and ForgetTouches, since a dictionary
		/// can't change while it is being enumerated.
		/// </summary>
		private static readonly List<RigidbodySync> Letting = new List<RigidbodySync>();
		/// <summary>
		/// Items another simulator took mid-hold, mapped to the Time.time after which they may be
		/// held again.
		/// </summary>
		private static readonly Dictionary<RigidbodySync, float> Touched = new Dictionary<RigidbodySync, float>();
		/// <summary>
		/// Highest speed relative to the hull at which an item is picked up; it is compared
		/// squared, so 1.5 becomes 2.25.
		/// </summary>
		private const float Settled = 1.5f;
		private const float Moving = 0.5f;
		/// <summary>
		/// Lowest allowed dot of hull up with world up, which allows roughly 26 degrees of tilt.
		/// </summary>
		private const float Upright = 0.9f;
		private const float CalmFor = 1f;
		private const float TouchPause = 1f;
		/// <summary>
		/// Idle seconds so far, reset when the boat is busy or everything is released.
		/// </summary>
		private static float _calm;

		private static readonly AccessTools.FieldRef<RigidbodySync, Item> ItemOf =
			AccessTools.FieldRefAccess<RigidbodySync, Item>("_item");

		private static readonly AccessTools.FieldRef<RigidbodySync, bool> GameFrozen =
			AccessTools.FieldRefAccess<RigidbodySync, bool>("_isFrozen");

		private static readonly AccessTools.FieldRef<RigidbodySync, bool> GameFixed =
			AccessTools.FieldRefAccess<RigidbodySync, bool>("_isPermaFrozen");

		private static readonly Action<RigidbodySync, bool> SetSending =
			AccessTools.MethodDelegate<Action<RigidbodySync, bool>>(
				AccessTools.PropertySetter(typeof(RigidbodySync), "IsSendingUpdates"));

		/// <summary>
		/// Expired pauses are cleared before the scan so those items can be held this step. New
		/// holds are renewed in the same step, so they are pinned at once.
		/// </summary>
		[HarmonyPatch(typeof(Boat), "FixedUpdate")]
		[HarmonyPostfix]
		private static void Step(Boat __instance)
		{
			if (!__instance.IsServerInitialized || __instance != BoatManager.Boat) return;

			if (!Prefs.FreezeBoatItems.Value)
			{
				if (Held.Count > 0) LetAllGo(__instance);
				return;
			}

			Rigidbody hull = __instance.HiddenPhysicsRig;
			if (hull == null) return;

			// Any driver, speed or tilt restarts the idle count. A calm boat keeps holding for
			// CalmFor seconds (50 steps at 0.02 s) before releasing everything.
			if (Busy(__instance, hull)) _calm = 0f;
			else
			{
				_calm += Time.fixedDeltaTime;
				if (_calm >= CalmFor)
				{
					if (Held.Count > 0) LetAllGo(__instance);
					return;
				}
			}

			if (Touched.Count > 0) ForgetTouches();

			Vector3 at = hull.position;
			Quaternion toWorld = hull.rotation;
			// TryHold gets this inverse to turn world poses into hull-local ones, and Keep gets
			// toWorld, the hull rotation, to turn them back.
			Quaternion toHull = Quaternion.Inverse(toWorld);

			BoatTrigger zone = __instance.BoatTrigger;
			if (zone != null)
			{
				foreach (RigidbodySync sync in zone.ItemsOnBoat)
				{
					if (sync == null || Held.ContainsKey(sync) || Touched.ContainsKey(sync)) continue;
					TryHold(sync, hull, at, toHull);
				}
			}

			Letting.Clear();
			foreach (KeyValuePair<RigidbodySync, Hold> pair in Held)
			{
				if (!Keep(pair.Value, at, toWorld)) Letting.Add(pair.Key);
			}
			for (int i = 0; i < Letting.Count; i++)
			{
				if (Held.TryGetValue(Letting[i], out Hold gone))
				{
					Held.Remove(Letting[i]);
					LetGo(gone, __instance);
				}
			}
		}

		/// <summary>
		/// Having any driver counts as busy even when the boat is still.
		/// </summary>
		private static bool Busy(Boat boat, Rigidbody hull)
		{
			return boat.Driver != null ||
				boat.VelocityMag > Moving ||
				Vector3.Dot(hull.transform.up, Vector3.up) < Upright;
		}

		/// <summary>
		/// Live bosses and live creatures with a Bird are refused, while dead creatures are treated
		/// like any other item.
		/// </summary>
		private static bool Loose(Item item, RigidbodySync sync)
		{
			if (item == null || item.IsDestroying || item.IsDeinitializing || item.IsInInventory ||
				!item.gameObject.activeInHierarchy) return false;

			if (item.Holder != null || item.SyncedHolder != null || item.AttachedRod != null ||
				item.BirdHolder != null) return false;

			Creature creature = item.Creature;
			if (creature != null && !creature.IsDead)
			{
				if (creature.BossType != BossType.None || item.Bird != null) return false;
			}

			return item.Rig != null && !sync.IsFloating && !GameFrozen(sync) && !GameFixed(sync);
		}

		private static void TryHold(RigidbodySync sync, Rigidbody hull, Vector3 at, Quaternion toHull)
		{
			Item item = ItemOf(sync);
			if (!Loose(item, sync)) return;

			Rigidbody body = item.Rig;
			if (item.Creature != null && !item.Creature.IsDead && body.worldCenterOfMass.y < WaterManager.WaterHeight) return;

			// Velocity relative to the hull at the item's centre of mass. For example, an item at
			// 2.0 over a hull point at 1.0 gives drift 1.0, squared 1.0, under 2.25, so it is
			// held.
			Vector3 drift = (sync.IsSimulatedLocal ? body.linearVelocity : sync.FakeVelocity) -
				hull.GetPointVelocity(body.worldCenterOfMass);
			if (drift.sqrMagnitude > Settled * Settled) return;

			// The item must be simulated here to be moved; if taking it over fails, it is tried
			// again on a later step.
			if (!sync.IsSimulatedLocal)
			{
				sync.StartSimulateLocal(default, default);
				if (!sync.IsSimulatedLocal) return;
			}

			var hold = new Hold
			{
				Item = item,
				Sync = sync,
				Body = body,
				Position = toHull * (body.position - at),
				Rotation = toHull * body.rotation
			};

			ItemExtraRigidbody[] spare = item.ExtraRigs;
			int n = spare != null ? spare.Length : 0;
			hold.Parts = new Rigidbody[n];
			hold.PartPositions = new Vector3[n];
			hold.PartRotations = new Quaternion[n];
			hold.PartsWereKinematic = new bool[n];
			for (int i = 0; i < n; i++)
			{
				Rigidbody part = spare[i] != null ? spare[i].Rig : null;
				hold.Parts[i] = part;
				if (part == null) continue;
				hold.PartPositions[i] = toHull * (part.position - at);
				hold.PartRotations[i] = toHull * part.rotation;
				// Recorded so LetGo only clears kinematic on parts this code turned kinematic.
				hold.PartsWereKinematic[i] = part.isKinematic;
			}

			Held[sync] = hold;
		}

		/// <summary>
		/// A false result makes Step release the item.
		/// </summary>
		private static bool Keep(Hold hold, Vector3 at, Quaternion toWorld)
		{
			RigidbodySync sync = hold.Sync;
			if (sync == null || hold.Body == null || !Loose(hold.Item, sync)) return false;

			if (!sync.IsSimulatedLocal)
			{
				// Someone else took the item mid-hold. Step back and give
				// it long enough to settle elsewhere before asking.
				Touched[sync] = Time.time + TouchPause;
				return false;
			}

			// Both are set every step, so a change made elsewhere is undone on the next one.
			if (!sync.IsSendingUpdates) SetSending(sync, true);
			if (!hold.Body.isKinematic) sync.SetKinematic(true);

			hold.Body.MovePosition(at + toWorld * hold.Position);
			hold.Body.MoveRotation(toWorld * hold.Rotation);

			for (int i = 0; i < hold.Parts.Length; i++)
			{
				Rigidbody part = hold.Parts[i];
				if (part == null) continue;
				if (!part.isKinematic) part.isKinematic = true;
				part.MovePosition(at + toWorld * hold.PartPositions[i]);
				part.MoveRotation(toWorld * hold.PartRotations[i]);
			}

			return true;
		}

		/// <summary>
		/// Parts are restored before the early return, so they regain physics even when the item is
		/// left to the game. If the item is still simulated here, it takes the hull's point and
		/// angular velocity and keeps moving with the hull.
		/// </summary>
		private static void LetGo(Hold hold, Boat boat)
		{
			if (hold.Sync == null || hold.Body == null) return;

			for (int i = 0; i < hold.Parts.Length; i++)
			{
				Rigidbody part = hold.Parts[i];
				if (part != null && part.isKinematic && !hold.PartsWereKinematic[i]) part.isKinematic = false;
			}

			// Leave the rigidbody alone if the game has since hidden the item,
			// frozen it or picked it up - it knows best.
			Item item = hold.Item;
			if (item == null || item.Holder != null || item.SyncedHolder != null || item.IsInInventory ||
				GameFrozen(hold.Sync) || GameFixed(hold.Sync)) return;

			hold.Sync.SetKinematic(false);

			Rigidbody hull = boat != null ? boat.HiddenPhysicsRig : null;
			if (hull != null && hold.Sync.IsSimulatedLocal)
			{
				hold.Body.linearVelocity = hull.GetPointVelocity(hold.Body.worldCenterOfMass);
				hold.Body.angularVelocity = hull.angularVelocity;
			}
		}

		/// <summary>
		/// Also clears the pauses and the idle count.
		/// </summary>
		private static void LetAllGo(Boat boat)
		{
			foreach (KeyValuePair<RigidbodySync, Hold> pair in Held) LetGo(pair.Value, boat);
			Held.Clear();
			Touched.Clear();
			_calm = 0f;
		}

		/// <summary>
		/// Also drops entries whose sync was destroyed, which Unity's == null reports.
		/// </summary>
		private static void ForgetTouches()
		{
			float now = Time.time;
			Letting.Clear();
			foreach (KeyValuePair<RigidbodySync, float> pair in Touched)
			{
				if (pair.Key == null || now >= pair.Value) Letting.Add(pair.Key);
			}
			for (int i = 0; i < Letting.Count; i++) Touched.Remove(Letting[i]);
		}
	}

	[HarmonyPatch(typeof(Boat), "TickUpdate")]
	internal static class BoatDrivesOn
	{
		private static readonly AccessTools.FieldRef<Boat, Unity.Mathematics.half2> DriveInput =
			AccessTools.FieldRefAccess<Boat, Unity.Mathematics.half2>("_localDriveInput");

		private static bool _lowered;
		private static Unity.Mathematics.half2 _kept;

		/// <summary>
		/// This applies only to a local driver while the panel is open and not typing. The first
		/// input component becomes 0 and the second is clamped to at least 0, so (-0.3, 0.8)
		/// becomes (0, 0.8) and (0.7, -0.4) becomes (0, 0).
		/// </summary>
		[HarmonyPrefix]
		private static void Narrow(Boat __instance)
		{
			if (!Ui.InputGuard.Raised || Ui.OptionsViewer.Typing || !Ui.OptionsViewer.IsOpen) return;

			Player driver = __instance.Driver;
			if (driver == null || !driver.Owner.IsLocalClient) return;

			ref Unity.Mathematics.half2 drive = ref DriveInput(__instance);
			_kept = drive;
			drive = new Unity.Mathematics.half2((Unity.Mathematics.half)0f, (Unity.Mathematics.half)Mathf.Max(0f, drive.y));
			Ui.InputGuard.Flag(false);
			_lowered = true;
		}

		/// <summary>
		/// Harmony runs this even if TickUpdate throws, so the input and guard flag are always put
		/// back. _lowered limits this to ticks the prefix changed.
		/// </summary>
		[HarmonyFinalizer]
		private static void Restore(Boat __instance)
		{
			if (!_lowered) return;
			_lowered = false;
			DriveInput(__instance) = _kept;
			Ui.InputGuard.Flag(true);
		}
	}
}
