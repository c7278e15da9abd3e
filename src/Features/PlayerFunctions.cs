/*
 * Moves the host to another player, brings a player to the host, heals and revives, and kicks or
 * bans clients. Both teleports use the server's teleport call to a spot one step from the anchor,
 * or the anchor itself if level geometry blocks that step. A kick marks the Steam id as leaving
 * for five seconds of unscaled time, and Tidy removes expired or departed marks. A ban adds the id
 * to a set that nothing here clears; SessionEnded clears only the leaving marks.
 */
using System.Collections.Generic;
using UnityEngine;
using FishNet.Managing.Logging;
using FishNet.Managing.Server;
using KingFishersIslandTools.Core;

namespace KingFishersIslandTools.Features
{
    // The host's own moves, kick and ban, each driven through the world's own message or object.
    internal static class PlayerFunctions
    {
        private static readonly HashSet<ulong> Banned = new HashSet<ulong>();
        private static readonly Dictionary<ulong, float> Leaving = new Dictionary<ulong, float>();
        private static readonly List<ulong> Gone = new List<ulong>();
        private const float Spacing = 1.2f;
        private const float LeaveGrace = 5f;

        internal static bool IsBanned(ulong steamId)
        {
            return steamId != 0 && Banned.Contains(steamId);
        }

        internal static bool IsLeaving(ulong steamId)
        {
            // True only before the stored deadline. An expired mark already reads false even
            // before Tidy removes it.
            return Leaving.TryGetValue(steamId, out float until) && Time.unscaledTime < until;
        }

        internal static bool CanReach(Player target)
        {
            // Needs the host, a target other than the host, and a server instance. It does not
            // check for all functions, so GoTo works without them while Fetch adds that check.
            return target != null && target != Session.Me && Session.Me != null && Server.Instance != null;
        }

        internal static void GoTo(Player target)
        {
            if (!CanReach(target)) return;
            Vector3 anchor = target.Transform.position;
            float turn = target.CurPlayerRot.eulerAngles.y;
            // A downed target is reached at its body instead of its player transform.
            if (Roster.IsDown(target) && target.Dying != null && target.Dying.DeadPlayer != null)
                anchor = target.Dying.DeadPlayer.transform.position;

            // Rotating back by the target's yaw puts the host behind the target, facing the same
            // way. For example, yaw 90 gives a direction of (-1, 0, 0).
            Vector3 direction = Quaternion.Euler(0f, turn, 0f) * Vector3.back;
            Server.Instance.TeleportPlayer(Session.Me, ClearSpot(anchor, direction), turn);
        }

        internal static void Fetch(Player target)
        {
            if (!Session.AllFunctions || !CanReach(target) || Roster.IsDown(target)) return;
            Transform mine = Session.Me.Transform;
            float turn = Session.Me.CurPlayerRot.eulerAngles.y;
            Vector3 direction = Quaternion.Euler(0f, turn, 0f) * Vector3.forward;
            // The fetched player lands in front of the host and turns to face it. For example,
            // host yaw 30 gives the target yaw 210.
            Server.Instance.TeleportPlayer(target, ClearSpot(mine.position, direction), turn + 180f);
        }

        internal static bool CanHeal { get { return Session.AllFunctions || Session.FunctionsOnline; } }

        // With all functions the host heals directly; otherwise the request goes over the link.
        internal static void Heal(Player target)
        {
            if (target == null || target.Vitals == null || Roster.IsDown(target)) return;
            if (Session.AllFunctions) target.Vitals.Heal(100);
            else if (Session.FunctionsOnline) Net.Link.AskHeal(target);
        }

        internal static void Revive(Player target)
        {
            if (target == null || target.IsDeinitializing || !Roster.IsDown(target)
                || Server.Instance == null) return;
            DeadPlayer body = target.Dying != null ? target.Dying.DeadPlayer : null;
            if (body == null || body.IsDeinitializing) return;

            // Without all functions the server's own resurrect call is used.
            if (!Session.AllFunctions)
            {
                Server.Instance.ResurrectPlayer(target, body);
                return;
            }

            target.Vitals.OnResurrect();
            body.DestroyItem(7);
        }

        // A kick alone does not ban, so rejoining is allowed.
        internal static void Kick(Player target)
        {
            if (!Session.AllFunctions || target == null || target == Session.Me
                || target.Owner == null || !target.Owner.IsActive) return;
            // The mark is set before the kick, so IsLeaving is already true when the disconnect
            // happens. For example, a kick at time 100 marks the id until 105.
            Leaving[target.SteamID] = Time.unscaledTime + LeaveGrace;
            target.Owner.Kick(KickReason.UnexpectedProblem, LoggingType.Common, "Removed from the server.");
            Session.Touch();
        }

        internal static void Ban(Player target)
        {
            if (!Session.AllFunctions || target == null || target == Session.Me) return;
            // The id is stored before Kick runs, so it stays banned even when Kick returns early,
            // for example for an inactive connection.
            Banned.Add(target.SteamID);
            Kick(target);
        }

        internal static void Tidy()
        {
            if (Leaving.Count == 0) return;
            Gone.Clear();
            float now = Time.unscaledTime;
            foreach (KeyValuePair<ulong, float> pair in Leaving)
                if (now >= pair.Value || Roster.Find(pair.Key) == null) Gone.Add(pair.Key);
            for (int i = 0; i < Gone.Count; i++) Leaving.Remove(Gone[i]);
        }

        internal static void SessionEnded()
        {
            Leaving.Clear();
        }

        // Steps off along the direction unless level geometry blocks the way.
        private static Vector3 ClearSpot(Vector3 anchor, Vector3 direction)
        {
            // The ray starts one unit above the anchor and reaches 0.4 past the step, 1.6 units in
            // all. A wall just beyond the landing spot therefore also keeps the anchor.
            return Physics.Raycast(anchor + Vector3.up, direction, Spacing + 0.4f,
                GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)
                ? anchor
                : anchor + direction * Spacing;
        }
    }
}
