/*
 * Stand-in for the game's world, money, server, Steam, chat, pause, save and island classes that
 * the plug-in reads, calls or patches. Each patched method does the game's ordinary thing and is
 * kept from inlining so Harmony can patch it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Steamworks;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;

public static class GameInfo
{
    public static int LevelLayer = 1 << 6;
    public static int BoatLayer = 1 << 7;
    public static PlayerInput Input;
}

public static class WaterManager
{
    public static float WaterHeight;
    public static float GetWaterHeight(Vector3 at) => WaterHeight;
}

public class Boat : NetworkBehaviour
{
    private half2 _localDriveInput;
    public Rigidbody HiddenPhysicsRig;
    public BoatTrigger BoatTrigger;
    public Player Driver;
    public float VelocityMag;
    public bool BoatUnlocked = true;
    public Vector2 AppliedDrive;

    public void Drive(float turn, float ahead) => _localDriveInput = new half2((half)turn, (half)ahead);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (HiddenPhysicsRig != null) HiddenPhysicsRig.position += HiddenPhysicsRig.linearVelocity * Time.fixedDeltaTime;
    }

    /// <summary>Each network tick the local driver's input steers the hull.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TickUpdate() => AppliedDrive = new Vector2(_localDriveInput.x, _localDriveInput.y);
}

public class BoatTrigger : MonoBehaviour
{
    public readonly List<RigidbodySync> ItemsOnBoat = new List<RigidbodySync>();
}

public class BoatManager : MonoBehaviour
{
    public static Boat Boat;
    public static BoatManager Instance;
    public static readonly Dictionary<Collider, Boat> ColToBoat = new Dictionary<Collider, Boat>();

    private void Awake() => Instance = this;

    public void TryMoveBoat(Vector3 at, Quaternion turn)
    {
        Boat.HiddenPhysicsRig.position = at;
        Boat.HiddenPhysicsRig.rotation = turn;
    }
}

public enum Currency { Dollar, Euro }

public class MoneyManager : NetworkBehaviour
{
    public static MoneyManager Instance;
    public SyncVar<int> _money = new SyncVar<int>();
    public SyncVar<int> _euro = new SyncVar<int>();
    public static int Money => Instance != null ? Instance._money.Value : 0;
    public static int Euro => Instance != null ? Instance._euro.Value : 0;

    private void Awake() => Instance = this;

    public static void AddMoney(int amount, Player player, Currency currency) => Book(amount, currency);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RemoveMoney(int amount, Player player, Currency currency) => Book(-amount, currency);

    private static void Book(int amount, Currency currency)
    {
        SyncVar<int> purse = currency == Currency.Euro ? Instance._euro : Instance._money;
        purse.Value += amount;
    }
}

public class MoneyUI : MonoBehaviour
{
    private RectTransform _moneyTextHolder;
    private RectTransform _euroTextHolder;
    private CanvasGroup _euroTextGroup;
}

public class Server : NetworkBehaviour
{
    public static Server Instance;
    public static event Action OnServerStarted;
    public static event Action OnServerStopped;

    public void StartServer()
    {
        Instance = this;
        OnServerStarted?.Invoke();
    }

    public void StopServer()
    {
        Instance = null;
        OnServerStopped?.Invoke();
    }

    public void TeleportPlayer(Player player, Vector3 at, float yaw)
    {
        player.transform.position = at;
        player.CurPlayerRot = Quaternion.Euler(0f, yaw, 0f);
    }

    public void GrillItemInLava(Item item) => item.Cookness = 1f;

    public void ResurrectPlayer(Player player, DeadPlayer body)
    {
        player.Vitals.OnResurrect();
        Destroy(body.gameObject);
    }
}

public class SteamLobbyAuthenticator : MonoBehaviour
{
    public readonly List<NetworkConnection> Accepted = new List<NetworkConnection>();
    public readonly Dictionary<NetworkConnection, string> Rejected = new Dictionary<NetworkConnection, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRemoteConnection(NetworkConnection connection) => Accepted.Add(connection);

    private void Reject(NetworkConnection connection, string reason)
    {
        Rejected[connection] = reason;
        connection.Kick(KickReason.Unset);
    }
}

public class SteamManager : MonoBehaviour
{
    public static CSteamID CurrentLobbyID = CSteamID.Nil;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyCreated(ulong lobby) => CurrentLobbyID = new CSteamID(lobby);
}

public static class ConnectionManager
{
    public static bool IsUsingSteam = true;
}

public class ChatManager : MonoBehaviour
{
    private static ChatManager _instance;
    public static bool IsTyping { get; private set; }
    private void Awake() => _instance = this;
}

public class DecalManager : MonoBehaviour { }

public class PauseManager : MonoBehaviour
{
    public static bool IsPaused;

    /// <summary>Escape opens or closes the pause menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PauseInput(InputAction.CallbackContext context) => IsPaused = !IsPaused;
}

public static class SaveManager
{
    public sealed class ServerSaveObject
    {
        public string Name;
        public DateTime LastSave;
    }

    public static string SaveFolder = "Saves";
    public const string Extension = ".sav";
    public static ServerSaveObject CurServerSave;
    public static readonly List<ServerSaveObject> ServerSaves = new List<ServerSaveObject>();
    public static string FileOf(string name) => Path.Combine(SaveFolder, name + Extension);
}

public sealed class LocalizedString
{
    private readonly string _text;
    public LocalizedString(string text) { _text = text; }
    /// <summary>
    /// Returns the fixed text it was built with, where Unity's Localization LocalizedString looks
    /// its entry up in a string table for the selected locale.
    /// </summary>
    public string GetLocalizedString() => _text;
}

public class LocalizationManager : MonoBehaviour
{
    private static LocalizationManager _instance;
    private TMP_FontAsset _defaultFontAsset = new TMP_FontAsset { name = "Game font" };
    public static LocalizedString HeadshotLocalized = new LocalizedString("Headshot");
    private void Awake() => _instance = this;
}

public class OnlineIslandManager : MonoBehaviour
{
    public static OnlineIslandManager Instance;
    public static int CurIsland;
    public static byte CurMini = 255;
    private void Awake() => Instance = this;
}

public static class Island
{
    public static bool MiniIsland;
    public static Vector3 MiniPos;
}

public sealed class IslandInfo
{
    public Vector3 IslandPosition;
}

public static class IslandManager
{
    public static bool IsInitialized;
    public static readonly List<IslandInfo> Islands = new List<IslandInfo>();
    public static IslandInfo GetIslandInfo(int index) => Islands[index];
}
