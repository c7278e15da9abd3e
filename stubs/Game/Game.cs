/*
 * Stand-in for the game's own start of a world: the host's network peer, server, money, boat and
 * player, and the players that join it. The game does this itself; the loader example and the
 * tests call it to stand where the game would.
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

    /// <summary>A player object owned by the given connection, added to the player list.</summary>
    public static Player Spawn(NetworkConnection owner, ulong steamId, string name)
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
