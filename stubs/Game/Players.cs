/*
 * Stand-in for the game's own player classes (Player, PlayerManager, PlayerVitals,
 * PlayerInventory, PlayerDying, PlayerCamera, PlayerMovement, PlayerHolding, PlayerHands,
 * DeadPlayer). Each method the plug-in patches does the game's ordinary thing on this state and is
 * kept from inlining so Harmony can patch it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class Player : NetworkBehaviour
{
    public static Player LocalPlayer { get; set; }
    public ulong SteamID;
    public Quaternion CurPlayerRot = Quaternion.identity;
    public bool BlockInputs;
    public bool IsAfk;
    public bool IsDeinitializing;
    public Transform CamObject;
    public Transform Transform => transform;
    public PlayerVitals Vitals => GetComponent<PlayerVitals>();
    public PlayerInventory Inventory => GetComponent<PlayerInventory>();
    public PlayerHolding Holding => GetComponent<PlayerHolding>();
    public PlayerHands Hands => GetComponent<PlayerHands>();
    public PlayerDying Dying => GetComponent<PlayerDying>();
    public PlayerMovement Movement => GetComponent<PlayerMovement>();
}

public static class PlayerManager
{
    public static readonly List<Player> Players = new List<Player>();
    public static event Action OnPlayerAmountChange;

    public static void Add(Player player)
    {
        Players.Add(player);
        OnPlayerAmountChange?.Invoke();
    }

    public static void Remove(Player player)
    {
        Players.Remove(player);
        OnPlayerAmountChange?.Invoke();
    }
}

public class PlayerVitals : NetworkBehaviour
{
    private Player _player;
    private void Awake() => _player = GetComponent<Player>();
    public float Health = 100f;
    public float Fullness = 100f;
    public SyncVar<float> _syncedPoison = new SyncVar<float>();
    public SyncVar<float> _syncedFire = new SyncVar<float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(float amount) => Health = Math.Max(0f, Health - amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LowerFullness(float amount) => Fullness = Math.Max(0f, Fullness - amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyNewPoison(float amount) => _syncedPoison.Value += amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyNewFire(float amount) => _syncedFire.Value += amount;

    public void RestoreFullness(float amount) => Fullness = Math.Min(100f, Fullness + amount);
    public void Heal(float amount) => Health = Math.Min(100f, Health + amount);

    public void OnResurrect()
    {
        Health = 100f;
        _player.Dying.DeadPlayer = null;
    }
}

public class PlayerInventory : NetworkBehaviour
{
    private Player _player;
    private void Awake() => _player = GetComponent<Player>();
    public readonly List<Item> Items = new List<Item>();
    public SyncVar<int> _syncedCurSlot = new SyncVar<int>(-1);
    public int Baits = 5;

    public bool HasItemInInventory(Item item) => Items.Contains(item);
    public void ServerSetSyncedCurSlot(int slot) => _syncedCurSlot.Value = slot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerDropAll()
    {
        foreach (Item item in Items) item.IsInInventory = false;
        Items.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerOnBaitUsed() => Baits--;
}

public class PlayerDying : NetworkBehaviour
{
    private Player _player;
    private void Awake() => _player = GetComponent<Player>();
    public DeadPlayer DeadPlayer;

    /// <summary>On the server: the body is left and everything carried falls.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerDie()
    {
        _player.Vitals.Health = 0f;
        DeadPlayer = new GameObject("Body").AddComponent<DeadPlayer>();
        DeadPlayer.transform.position = _player.transform.position;
        _player.Inventory.ServerDropAll();
    }

    /// <summary>On the dying player's own machine: the held item drops from the hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalDie() => _player.Hands.DropItem(false, null);
}

public class DeadPlayer : Item
{
    public void DestroyItem(int reason) => Destroy(gameObject);
}

public class PlayerHolding : NetworkBehaviour
{
    public Item HeldItem { get; private set; }
    public void SetHeldItem(Item item) => HeldItem = item;
}

public class PlayerHands : NetworkBehaviour
{
    /// <summary>Lets go of the held item; one still in the inventory stays there.</summary>
    public void DropItem(bool intoInventory, Vector3? throwForce)
    {
        PlayerHolding holding = GetComponent<PlayerHolding>();
        Item held = holding.HeldItem;
        if (held == null) return;
        holding.SetHeldItem(null);
        if (!held.IsInInventory) GetComponent<PlayerInventory>().Items.Remove(held);
    }
}

public class PlayerMovement : NetworkBehaviour
{
    public Vector3 CurFeetWorldPos;
}

public class PlayerCamera : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ToggleMouse(bool unlock) => Cursor.lockState = unlock ? CursorLockMode.None : CursorLockMode.Locked;
}
