/*
 * Defines two FishNet broadcasts and the Link that sends and handles them between clients running
 * the tool and a host with all functions. Clients send a one-time Hello and later Perks notes
 * carrying their perk bits, plus boat and heal requests. The host masks those perks by its own
 * rules into the Ledger, replies with its rules and rate-limits requests per client. The host also
 * pushes its rules and item poses to clients. Wire must run for each NetworkManager before notes
 * flow, because it installs the serializers and handlers.
 */
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using KingFishersIslandTools.Core;
using KingFishersIslandTools.Features;
using UnityEngine;

namespace KingFishersIslandTools.Net
{
    /// <summary>
    /// Kind selects what Value means: perk bits, rule bits, an ObjectId, or 0 for a boat request.
    /// </summary>
    public struct IslandNote : IBroadcast
    {
        internal const byte Hello = 1;
        internal const byte Perks = 2;
        internal const byte Boat = 3;
        internal const byte Heal = 4;
        internal const byte Rules = 10;

        public byte Kind;
        public int Value;

        /// <summary>
        /// Installs hand-written serializers; Put and Take must keep the same field order, a byte
        /// Kind followed by an int Value.
        /// </summary>
        internal static void Teach()
        {
            GenericWriter<IslandNote>.SetWrite(Put);
            GenericReader<IslandNote>.SetRead(Take);
        }

        private static void Put(Writer writer, IslandNote note)
        {
            writer.WriteUInt8Unpacked(note.Kind);
            writer.WriteInt32Unpacked(note.Value);
        }

        private static IslandNote Take(Reader reader)
        {
            IslandNote note;
            note.Kind = reader.ReadUInt8Unpacked();
            note.Value = reader.ReadInt32Unpacked();
            return note;
        }
    }

    /// <summary>
    /// Pose of a networked item addressed by its NetworkObject ObjectId; OnBoat travels as one
    /// byte, 0 or 1.
    /// </summary>
    public struct IslandPlace : IBroadcast
    {
        public int Item;
        public Vector3 Position;
        public Quaternion Rotation;
        public bool OnBoat;

        internal static void Teach()
        {
            GenericWriter<IslandPlace>.SetWrite(Put);
            GenericReader<IslandPlace>.SetRead(Take);
        }

        private static void Put(Writer writer, IslandPlace place)
        {
            writer.WriteInt32Unpacked(place.Item);
            writer.WriteVector3Unpacked(place.Position);
            writer.WriteQuaternionUnpacked(place.Rotation);
            writer.WriteUInt8Unpacked(place.OnBoat ? (byte)1 : (byte)0);
        }

        private static IslandPlace Take(Reader reader)
        {
            IslandPlace place;
            place.Item = reader.ReadInt32Unpacked();
            place.Position = reader.ReadVector3Unpacked();
            place.Rotation = reader.ReadQuaternionUnpacked();
            place.OnBoat = reader.ReadUInt8Unpacked() != 0;
            return place;
        }
    }

    internal static class Link
    {
        /// <summary>
        /// Time of the last accepted request for each ClientId, in unscaled seconds, used to
        /// throttle boat calls to one per second and heals to one per quarter second.
        /// </summary>
        private static readonly Dictionary<int, float> LastBoatAsk = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> LastHealAsk = new Dictionary<int, float>();

        /// <summary>
        /// The manager already wired. A new manager instance gets wired again, while a repeat call
        /// on the same one does nothing.
        /// </summary>
        private static NetworkManager _wired;
        private static bool _helloSent;

        internal static void Wire()
        {
            NetworkManager manager = FishNet.InstanceFinder.NetworkManager;
            if (manager == null || manager == _wired)
            {
                return;
            }

            // If registration throws, _wired stays unset, so the next Wire call tries again.
            try
            {
                IslandNote.Teach();
                IslandPlace.Teach();
                manager.ServerManager.RegisterBroadcast<IslandNote>(OnServerNote);
                manager.ClientManager.RegisterBroadcast<IslandNote>(OnClientNote);
                manager.ClientManager.RegisterBroadcast<IslandPlace>(OnPlace);
                _wired = manager;
            }
            catch (System.Exception ex)
            {
                IslandPlugin.Log.LogWarning("Network link not ready: " + ex.Message);
            }
        }

        internal static void Reset()
        {
            _helloSent = false;
            LastBoatAsk.Clear();
            LastHealAsk.Clear();
        }

        /// <summary>
        /// Only a client with a local player sends a Hello. The flag is set only once Send actually
        /// broadcast, so calls made before the client starts keep retrying.
        /// </summary>
        internal static void GreetOnce()
        {
            if (_helloSent || Session.AllFunctions || Session.Me == null)
            {
                return;
            }
            if (Send(IslandNote.Hello, Session.OwnPerks))
            {
                _helloSent = true;
            }
        }

        internal static void SendPerks()
        {
            Send(IslandNote.Perks, Session.OwnPerks);
        }

        internal static void AskBoat()
        {
            Send(IslandNote.Boat, 0);
        }

        internal static void AskHeal(Player target)
        {
            Send(IslandNote.Heal, target.ObjectId);
        }

        /// <summary>
        /// Client-to-host only: returns false on the host or when the client isn't started, and
        /// true once the note is handed to ClientManager.Broadcast.
        /// </summary>
        private static bool Send(byte kind, int value)
        {
            if (Session.AllFunctions)
            {
                return false;
            }
            FishNet.Managing.Client.ClientManager client = FishNet.InstanceFinder.ClientManager;
            if (client == null || !client.Started)
            {
                return false;
            }

            IslandNote note;
            note.Kind = kind;
            note.Value = value;
            client.Broadcast(note);
            return true;
        }

        /// <summary>
        /// Host only: sends the host's rule bits to every client.
        /// </summary>
        internal static void ShareRules()
        {
            if (!Session.AllFunctions)
            {
                return;
            }
            FishNet.Managing.Server.ServerManager server = FishNet.InstanceFinder.ServerManager;
            if (server == null || !server.Started)
            {
                return;
            }

            IslandNote note;
            note.Kind = IslandNote.Rules;
            note.Value = Session.OwnRules;
            server.Broadcast(note, true);
        }

        /// <summary>
        /// This Broadcast overload, which takes a NetworkObject, sends the pose to that object's
        /// observers.
        /// </summary>
        internal static void SharePlace(Item item, Transform shape, bool onBoat)
        {
            FishNet.Managing.Server.ServerManager server = FishNet.InstanceFinder.ServerManager;
            if (server == null || !server.Started || item.NetworkObject == null)
            {
                return;
            }

            IslandPlace place;
            place.Item = item.NetworkObject.ObjectId;
            place.Position = shape.position;
            place.Rotation = shape.rotation;
            place.OnBoat = onBoat;
            server.Broadcast(item.NetworkObject, place, true);
        }

        /// <summary>
        /// Runs on the host for each client note. Notes from connections without a player, or from
        /// the host's own player, are dropped.
        /// </summary>
        private static void OnServerNote(NetworkConnection sender, IslandNote note, Channel channel)
        {
            if (!Session.AllFunctions)
            {
                return;
            }
            Player player = Roster.Find(sender);
            if (player == null || player == Session.Me)
            {
                return;
            }

            switch (note.Kind)
            {
                case IslandNote.Hello:
                    // Perks are ANDed with the host's rules; perks 0b0111 against rules 0b0101
                    // store 0b0101. A Hello also gets a Rules reply sent straight to that sender.
                    Ledger.Set(player.SteamID, note.Value & Session.OwnRules);
                    FishNet.InstanceFinder.ServerManager.Broadcast(sender,
                        new IslandNote { Kind = IslandNote.Rules, Value = Session.OwnRules }, true);
                    Session.Touch();
                    break;

                case IslandNote.Perks:
                    Ledger.Set(player.SteamID, note.Value & Session.OwnRules);
                    break;

                case IslandNote.Boat:
                    // Requests within 1s of the last accepted one from the same ClientId are
                    // ignored; the timestamp updates only when a request is accepted.
                    float now = UnityEngine.Time.unscaledTime;
                    if (LastBoatAsk.TryGetValue(sender.ClientId, out float lastBoat) && now - lastBoat < 1f)
                    {
                        break;
                    }
                    LastBoatAsk[sender.ClientId] = now;
                    BoatCaller.Bring(player);
                    break;

                case IslandNote.Heal:
                    float when = UnityEngine.Time.unscaledTime;
                    if (LastHealAsk.TryGetValue(sender.ClientId, out float lastHeal) && when - lastHeal < 0.25f)
                    {
                        break;
                    }
                    LastHealAsk[sender.ClientId] = when;
                    // Value is the target's ObjectId as sent by AskHeal; the lookup result is
                    // passed to Heal as it is.
                    PlayerFunctions.Heal(Roster.FindObject(note.Value));
                    break;
            }
        }

        /// <summary>
        /// Only clients act, and only on Rules notes.
        /// </summary>
        private static void OnClientNote(IslandNote note, Channel channel)
        {
            if (Session.AllFunctions)
            {
                return;
            }
            if (note.Kind == IslandNote.Rules)
            {
                Session.RulesArrived(note.Value);
            }
        }

        /// <summary>
        /// Clients move the spawned item to the sent pose unless it is marked as on the boat. The
        /// Item component may sit on a child of the network object.
        /// </summary>
        private static void OnPlace(IslandPlace place, Channel channel)
        {
            if (Session.AllFunctions || place.OnBoat)
            {
                return;
            }
            FishNet.Managing.Client.ClientManager client = FishNet.InstanceFinder.ClientManager;
            if (client == null || !client.Objects.Spawned.TryGetValue(place.Item, out NetworkObject netObj)
                || netObj == null)
            {
                return;
            }
            Item item = netObj.GetComponent<Item>();
            if (item == null)
            {
                item = netObj.GetComponentInChildren<Item>(true);
            }
            WorldFunctions.Arrive(item, place.Position, place.Rotation);
        }
    }
}
