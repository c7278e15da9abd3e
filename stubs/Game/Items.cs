/*
 * Stand-in for the game's own item classes (Item and its creatures, fish and birds, weapons, rods
 * and bait, RigidbodySync, ItemManager, ItemSpawner, CreatureManager, KillScoreCalculator). Items
 * register themselves with ItemManager; each patched method does the game's ordinary thing and is
 * kept from inlining so Harmony can patch it.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

public enum BossType { None, Shark, Whale }

public class Item : NetworkBehaviour
{
    private Collider[] _worldColliders;
    public Player Holder;
    public Player SyncedHolder;
    public Bird BirdHolder;
    public bool IsDestroying;
    public bool IsDeinitializing;
    public bool IsInInventory;
    public bool IsInteractable = true;
    public bool CanPickUp = true;
    public float Cookness;
    public ItemExtraRigidbody[] ExtraRigs = new ItemExtraRigidbody[0];
    public FishingRod AttachedRod { get; private set; }
    public Rigidbody Rig => GetComponent<Rigidbody>();
    public RigidbodySync RigidbodySync => GetComponent<RigidbodySync>();
    public Creature Creature => GetComponent<Creature>();
    public Bird Bird => GetComponent<Bird>();
    public Fish Fish => GetComponent<Fish>();
    public Weapon Weapon => GetComponent<Weapon>();
    public Melee Melee => GetComponent<Melee>();

    protected virtual void Awake()
    {
        ItemManager.Items[transform] = this;
        _worldColliders = GetComponentInChildren<Collider>() is Collider c ? new[] { c } : new Collider[0];
    }

    private void OnDestroy() => ItemManager.Items.Remove(transform);

    public void CookItem(float amount) => Cookness += amount;
    public void PutInInventory() => IsInInventory = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAttachedRod(FishingRod rod)
    {
        FishingRod prev = AttachedRod;
        AttachedRod = rod;
        OnAttachedRodChange(prev, rod);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttachedRodChange(FishingRod prev, FishingRod next)
    {
        if (next != null) Holder = null;
    }
}

public class ItemExtraRigidbody : MonoBehaviour
{
    public Rigidbody Rig => GetComponent<Rigidbody>();
}

public class Creature : Item
{
    private bool _localIsDead;
    public int Hp = 10;
    public BossType BossType;
    public bool IsDrip { get; private set; }
    public bool IsDead => Hp <= 0;
    public void SetDrip() => IsDrip = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalHit(Player player, int damage)
    {
        if (_localIsDead) return;
        Hp -= damage;
        _localIsDead = Hp <= 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___ObserverExplosionHit_2166136261(Player attacker, Vector3 at, int damage)
    {
        Hp -= damage;
        _localIsDead = Hp <= 0;
    }
}

public class Fish : Creature { }

public class Bird : Creature
{
    public void ServerChangeHp(int damage) => Hp -= damage;
}

public class Weapon : MonoBehaviour { }
public class Melee : MonoBehaviour { }

public class FishingRod : Item { }

public class Bait : Item
{
    public FishingRod FishingRod;
    public float RandomizedCatchTime { get; private set; } = 8f;
    public float BiteAt = -1f;
}

public class RigidbodySync : NetworkBehaviour
{
    private Item _item;
    private bool _isFrozen;
    private bool _isPermaFrozen;
    private bool _receivedOnBoat;
    public bool IsSendingUpdates { get; private set; }
    public bool IsSimulatedLocal { get; private set; }
    public bool IsFloating;
    public bool OnBoat;
    public Vector3 FakeVelocity;
    public NetworkConnection SyncedSimulator { get; private set; }

    private void Awake() => _item = GetComponent<Item>();

    public void StartSimulateLocal(Vector3 velocity, Quaternion spin)
    {
        IsSimulatedLocal = true;
        SyncedSimulator = InstanceFinder.ClientManager?.Connection;
    }

    public void SetKinematic(bool on) => _item.Rig.isKinematic = on;

    public void TeleportToPosRot(Vector3 position, Quaternion rotation, Vector3? velocity, Vector3? angular)
    {
        transform.position = position;
        transform.rotation = rotation;
    }

    private void ZeroVelocity()
    {
        _item.Rig.linearVelocity = Vector3.zero;
        _item.Rig.angularVelocity = Vector3.zero;
    }

    private void ToggleSimulation(bool on) => _item.Rig.isKinematic = !on;
}

public static class ItemManager
{
    public static readonly Dictionary<Transform, Item> Items = new Dictionary<Transform, Item>();

    /// <summary>The first loose item a gull may carry off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Item AvailableItemForBird(Vector3 from)
    {
        foreach (Item item in Items.Values)
            if (item != null && !(item is Creature c && !c.IsDead) && !item.IsInInventory && item.Holder == null && item.BirdHolder == null)
                return item;
        return null;
    }
}

public class ItemSpawner : MonoBehaviour
{
    private Item _itemToSpawn;
    private int _maxItemsSpawned = 3;
    public int Spawned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Spawned = 0;

    private void Update()
    {
        if (Spawned < _maxItemsSpawned) Spawned++;
    }
}

public class CreatureManager : MonoBehaviour
{
    /// <summary>A fish bites once the bait's catch time has passed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindFishForBait(Bait bait) => bait.BiteAt = Time.time + bait.RandomizedCatchTime;
}

public sealed class Bonus
{
    public Bonus(string name, float worth) { Name = name; Worth = worth; }
    public string Name;
    public float Worth;
}

public class KillScoreCalculator : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Bonus> GetRangedBonuses(Creature target, bool headshot) => Bonuses(target, headshot, "Long shot");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Bonus> GetMeleeBonuses(Creature target, bool headshot) => Bonuses(target, headshot, "Close call");

    private static List<Bonus> Bonuses(Creature target, bool headshot, string kind)
    {
        List<Bonus> list = new List<Bonus> { new Bonus(kind, 1.1f) };
        if (headshot) list.Insert(0, new Bonus(LocalizationManager.HeadshotLocalized.GetLocalizedString(), 1.25f));
        return list;
    }
}
