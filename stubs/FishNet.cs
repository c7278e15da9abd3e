/*
 * Stand-in for FishNet, the game's network library, inside one process: a NetworkManager per peer
 * with a ServerManager and a ClientManager. A broadcast is written through its GenericWriter into
 * bytes, queued at the receiving peer and read back through its GenericReader when that peer
 * delivers; a peer delivers its inbox on its frame while it is the process's own
 * (InstanceFinder.NetworkManager), or when Deliver is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Logging;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager { get; set; }
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
    }
}

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable, Unreliable }
}

namespace FishNet.Managing.Logging
{
    public enum LoggingType { Off, Error, Warning, Common }
}

namespace FishNet.Serializing
{
    public sealed class Writer
    {
        internal readonly MemoryStream Stream = new MemoryStream();
        private readonly BinaryWriter _out;
        public Writer() { _out = new BinaryWriter(Stream); }
        public void WriteUInt8Unpacked(byte value) => _out.Write(value);
        public void WriteInt32Unpacked(int value) => _out.Write(value);
        public void WriteSingleUnpacked(float value) => _out.Write(value);
        public void WriteVector3Unpacked(Vector3 v) { _out.Write(v.x); _out.Write(v.y); _out.Write(v.z); }
        public void WriteQuaternionUnpacked(Quaternion q) { _out.Write(q.x); _out.Write(q.y); _out.Write(q.z); _out.Write(q.w); }
    }

    public sealed class Reader
    {
        private readonly BinaryReader _in;
        public Reader(byte[] data) { _in = new BinaryReader(new MemoryStream(data)); }
        public byte ReadUInt8Unpacked() => _in.ReadByte();
        public int ReadInt32Unpacked() => _in.ReadInt32();
        public Vector3 ReadVector3Unpacked() => new Vector3(_in.ReadSingle(), _in.ReadSingle(), _in.ReadSingle());
        public Quaternion ReadQuaternionUnpacked() => new Quaternion(_in.ReadSingle(), _in.ReadSingle(), _in.ReadSingle(), _in.ReadSingle());
    }

    public static class GenericWriter<T>
    {
        internal static Action<Writer, T> Write;
        public static void SetWrite(Action<Writer, T> write) => Write = write;
    }

    public static class GenericReader<T>
    {
        internal static Func<Reader, T> Read;
        public static void SetRead(Func<Reader, T> read) => Read = read;
    }

    internal static class Wire
    {
        internal static byte[] Pack<T>(T message)
        {
            // With no writer set through SetWrite this throws, and with no reader set through
            // SetRead, Unpack fails. FishNet's code generation makes broadcast serializers itself.
            if (GenericWriter<T>.Write == null) throw new InvalidOperationException("No writer for " + typeof(T).Name);
            Writer writer = new Writer();
            GenericWriter<T>.Write(writer, message);
            return writer.Stream.ToArray();
        }

        internal static T Unpack<T>(byte[] data) => GenericReader<T>.Read(new Reader(data));
    }
}

namespace FishNet.Connection
{
    public sealed class NetworkConnection
    {
        internal NetworkConnection(int clientId, string address, ClientManager client, ServerManager server)
        {
            ClientId = clientId; _address = address; Client = client; Server = server;
        }

        private readonly string _address;
        internal readonly ClientManager Client;
        internal readonly ServerManager Server;
        public int ClientId { get; }
        public bool IsActive { get; internal set; } = true;
        public bool IsLocalClient => InstanceFinder.ClientManager?.Connection == this;
        public string GetAddress() => _address;

        /// <summary>
        /// The kick reason, logging type and log text go unused here, while FishNet writes the log
        /// at the given logging level.
        /// </summary>
        public void Kick(KickReason reason, LoggingType loggingType = LoggingType.Common, string log = "")
        {
            if (!IsActive) return;
            IsActive = false;
            Client.Started = false;
            Server.Clients.Remove(ClientId);
        }
    }
}

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        public int ObjectId { get; set; }
        public NetworkConnection Owner { get; set; }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public int ObjectId => NetworkObject != null ? NetworkObject.ObjectId : -1;
        public NetworkConnection Owner => NetworkObject?.Owner;
        /// <summary>
        /// True whenever this process's server is started, for any object; FishNet's flag tells
        /// whether this object is initialized on the server.
        /// </summary>
        public bool IsServerInitialized => InstanceFinder.ServerManager?.Started ?? false;
    }
}

namespace FishNet.Object.Synchronizing
{
    public sealed class SyncVar<T>
    {
        /// <summary>
        /// Holds a plain value only: setting it sends nothing to clients and raises no change
        /// event, unlike FishNet's SyncVar.
        /// </summary>
        public SyncVar(T value = default) { Value = value; }
        public T Value { get; set; }
    }
}

namespace FishNet.Managing
{
    /// <summary>One peer: StartHost serves and joins itself; ConnectTo joins another peer's server.</summary>
    public sealed class NetworkManager : MonoBehaviour
    {
        public ServerManager ServerManager { get; } = new ServerManager();
        public ClientManager ClientManager { get; } = new ClientManager();

        public void StartHost(string address)
        {
            ServerManager.Started = true;
            ConnectTo(this, address);
        }

        public void ConnectTo(NetworkManager host, string address)
        {
            ClientManager.Started = true;
            ClientManager.Connection = host.ServerManager.Accept(ClientManager, address);
        }

        private void Update()
        {
            if (InstanceFinder.NetworkManager == this) Deliver();
        }

        public void Deliver()
        {
            ServerManager.Deliver();
            ClientManager.Deliver();
        }
    }

    internal sealed class Inbox
    {
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        private readonly Queue<Action> _waiting = new Queue<Action>();

        internal void Add(Type type, Delegate handler)
        {
            if (!_handlers.TryGetValue(type, out List<Delegate> list)) _handlers[type] = list = new List<Delegate>();
            list.Add(handler);
        }

        internal List<Delegate> Of(Type type) => _handlers.TryGetValue(type, out List<Delegate> list) ? list : new List<Delegate>();
        internal void Post(Action delivery) => _waiting.Enqueue(delivery);

        internal void Deliver()
        {
            int count = _waiting.Count;
            for (int i = 0; i < count; i++) _waiting.Dequeue()();
        }
    }
}

namespace FishNet.Managing.Server
{
    public enum KickReason { Unset, ExploitAttempt, UnexpectedProblem }

    public sealed class ServerManager
    {
        internal readonly Dictionary<int, NetworkConnection> Clients = new Dictionary<int, NetworkConnection>();
        private readonly Inbox _inbox = new Inbox();
        private int _nextId;
        public bool Started { get; internal set; }

        internal NetworkConnection Accept(ClientManager client, string address)
        {
            NetworkConnection connection = new NetworkConnection(_nextId++, address, client, this);
            Clients[connection.ClientId] = connection;
            return connection;
        }

        /// <summary>
        /// The requireAuthentication flag is ignored, so a message from any connection reaches the
        /// handlers; FishNet turns away such broadcasts from connections not yet authenticated.
        /// </summary>
        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true)
            where T : struct, IBroadcast => _inbox.Add(typeof(T), handler);

        internal void Receive<T>(NetworkConnection sender, byte[] data)
        {
            _inbox.Post(() =>
            {
                // Handlers are always told Channel.Reliable, whatever channel the sender chose,
                // while FishNet passes the channel the message arrived on.
                foreach (Delegate handler in _inbox.Of(typeof(T)))
                    ((Action<NetworkConnection, T, Channel>)handler)(sender, Serializing.Wire.Unpack<T>(data), Channel.Reliable);
            });
        }

        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable)
            where T : struct, IBroadcast
        {
            // requireAuthenticated and channel are ignored here; FishNet skips a connection that
            // has not authenticated when the flag is set.
            if (Started && connection != null && connection.IsActive) connection.Client.Receive<T>(Serializing.Wire.Pack(message));
        }

        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable)
            where T : struct, IBroadcast
        {
            foreach (NetworkConnection connection in new List<NetworkConnection>(Clients.Values)) Broadcast(connection, message, requireAuthenticated, channel);
        }

        /// <summary>
        /// Goes to every client, not only to the object's observers as in FishNet.
        /// </summary>
        public void Broadcast<T>(NetworkObject networkObject, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable)
            where T : struct, IBroadcast => Broadcast(message, requireAuthenticated, channel);

        internal void Deliver() => _inbox.Deliver();
    }
}

namespace FishNet.Managing.Client
{
    public sealed class ClientObjects
    {
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();
    }

    public sealed class ClientManager
    {
        private readonly Inbox _inbox = new Inbox();
        public bool Started { get; internal set; }
        public NetworkConnection Connection { get; internal set; }
        public ClientObjects Objects { get; } = new ClientObjects();

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => _inbox.Add(typeof(T), handler);

        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (Started && Connection != null && Connection.IsActive)
                Connection.Server.Receive<T>(Connection, Serializing.Wire.Pack(message));
        }

        internal void Receive<T>(byte[] data)
        {
            _inbox.Post(() =>
            {
                foreach (Delegate handler in _inbox.Of(typeof(T)))
                    ((Action<T, Channel>)handler)(Serializing.Wire.Unpack<T>(data), Channel.Reliable);
            });
        }

        internal void Deliver() => _inbox.Deliver();
    }
}
