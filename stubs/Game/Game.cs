/*
 * Stand-in for the game's own start: its title (the localization manager), then a world: the
 * host's network peer, server, money, boat and player, and the clients that join it. The game does
 * this itself; the loader example and the tests call it to stand where the game would.
 */
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using Steamworks;
using UnityEngine;

public static class Game
{
    private static int _nextObject = 100;

    /// <summary>The game's start up to its title screen: its localization manager and font.</summary>
    public static void Title() => new GameObject("LocalizationManager").AddComponent<LocalizationManager>();

    /// <summary>Starts a hosted world with the given Steam user as the local player.</summary>
    public static Player Host(ulong steamId, string name)
    {
        NetworkManager net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        InstanceFinder.NetworkManager = net;
        net.StartHost(steamId.ToString());
        new GameObject("MoneyManager").AddComponent<MoneyManager>();

        Rigidbody hull = new GameObject("Boat").AddComponent<Rigidbody>();
        Boat boat = hull.gameObject.AddComponent<Boat>();
        boat.HiddenPhysicsRig = hull;
        boat.BoatTrigger = hull.gameObject.AddComponent<BoatTrigger>();
        BoatManager.Boat = boat;
        new GameObject("BoatManager").AddComponent<BoatManager>();

        Player me = Spawn(net.ClientManager.Connection, steamId, name);
        SteamManager.CurrentLobbyID = new CSteamID(steamId + 1);
        SteamMatchmaking.SetLobbyOwner(SteamManager.CurrentLobbyID, new CSteamID(steamId));
        new GameObject("Server").AddComponent<Server>().StartServer();
        return me;
    }

    /// <summary>
    /// A client's game joining the hosted world: a new peer connects to the host's, becomes this
    /// process's game, starts the world's Server object as the game does on entering the world,
    /// and spawns the client's player.
    /// </summary>
    public static Player Join(NetworkManager host, ulong steamId, string name, out NetworkManager peer)
    {
        peer = new GameObject("NetworkManager " + name).AddComponent<NetworkManager>();
        peer.ConnectTo(host, steamId.ToString());
        InstanceFinder.NetworkManager = peer;
        Player.LocalPlayer = null;
        new GameObject("Server").AddComponent<Server>().StartServer();
        return Spawn(peer.ClientManager.Connection, steamId, name);
    }

    /// <summary>A player from another machine arriving, as the host sees it: its peer connects and its player spawns.</summary>
    public static Player Arrive(NetworkManager host, ulong steamId, string name, out NetworkManager peer)
    {
        peer = new GameObject("NetworkManager " + name).AddComponent<NetworkManager>();
        peer.ConnectTo(host, steamId.ToString());
        return Spawn(peer.ClientManager.Connection, steamId, name);
    }

    /// <summary>A player object owned by the given connection, added to the player list.</summary>
    private static Player Spawn(NetworkConnection owner, ulong steamId, string name)
    {
        GameObject body = new GameObject(name);
        NetworkObject net = body.AddComponent<NetworkObject>();
        net.ObjectId = _nextObject++;
        net.Owner = owner;
        Player player = body.AddComponent<Player>();
        player.SteamID = steamId;
        body.AddComponent<PlayerVitals>();
        body.AddComponent<PlayerInventory>();
        body.AddComponent<PlayerHolding>();
        body.AddComponent<PlayerHands>();
        body.AddComponent<PlayerDying>();
        body.AddComponent<PlayerMovement>();
        SteamFriends.Names[steamId] = name;
        // The player of this process's own connection is its local player.
        if (owner != null && owner.IsLocalClient) Player.LocalPlayer = player;
        PlayerManager.Add(player);
        return player;
    }
}
