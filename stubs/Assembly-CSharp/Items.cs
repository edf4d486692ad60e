// Stand-in for the game's items: item prefabs by ID, containers and silver, equipment, skills, quests and their journal.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Item : MonoBehaviour
{
    public int ItemID;
    public string Name;
    public string Description;
    public int Value;
    public string UID;
    public int RemainingAmount = 1;
    /// <summary>Stuck items can't be picked up.</summary>
    public bool IsStuck;

    public ItemContainer ParentContainer => transform.parent != null ? transform.parent.GetComponent<ItemContainer>() : null;
    /// <summary>An item lying in the scene, not held by a container or a character.</summary>
    public bool IsInWorld => transform.parent == null || (ParentContainer == null && GetComponentInParent<Character>() == null);

    public void ChangeParent(Transform _newParent, Vector3 _position, Quaternion _rotation)
    {
        transform.SetParent(_newParent, false);
        transform.SetPositionAndRotation(_position, _rotation);
        gameObject.SetActive(true);
    }

    public void SetStuck(bool _stuck) => IsStuck = _stuck;

    /// <summary>A look of its own for female wearers, loaded by path.</summary>
    public bool HasSpecialVisualFemalePrefab => !string.IsNullOrEmpty(SpecialVisualPrefabFemalePath);
    public string SpecialVisualPrefabFemalePath;

    /// <summary>The item's look: its first child named as a visual, else the item itself.</summary>
    public Transform GetItemVisual(bool _special)
    {
        Transform visual = transform.Find(name + "_Visual") ?? transform.Find("Visual");
        return visual != null ? visual : transform;
    }
}

public partial class Equipment : Item
{
    public EquipmentSlot.EquipmentSlotIDs EquipSlot;
}

public partial class Armor : Equipment { }
public partial class Weapon : Equipment { }

public partial class Skill : Item
{
    public float Cooldown = 5f;
    private float _lastUse = -1000f;

    public bool InCooldown() => Time.time - _lastUse < Cooldown;

    /// <summary>Uses the skill for the character who knows it, as a quick slot would.</summary>
    public bool TryQuickSlotUse()
    {
        if (InCooldown()) return false;
        _lastUse = Time.time;
        Character owner = GetComponentInParent<Character>();
        Debug.Log((owner != null ? owner.Name : "?") + " uses " + Name + ".");
        return true;
    }

    public void ForceUpdateParentChange() { }
}

/// <summary>A bag, pouch or stash: items as children, plus silver.</summary>
public partial class ItemContainer : Item
{
    public const int SilverID = 9000010;
    public GlobalAudioManager.Sounds OpenSoundOverride;

    public void ShowContent(Character _character) => Debug.Log(Name + " opened for " + _character?.Name + ": " + ItemCount + " item(s), " + ContainedSilver + " silver.");
    public int ContainedSilver;
    public bool ForceInWorld;
    public bool CanReceiveCharacterItems = true;
    public bool VisibleIfEmpty = true;

    public int ItemCount => GetContainedItems().Count;
    public void AddSilver(int amount) => ContainedSilver += amount;
    public void AddItem(Item item) { item.transform.SetParent(transform, false); item.gameObject.SetActive(false); }
    public List<Item> GetContainedItems() => transform.Cast<Transform>().Select(t => t.GetComponent<Item>()).Where(i => i != null).ToList();
    public int ItemStackCount(int itemID) => GetContainedItems().Count(i => i.ItemID == itemID);
}

public partial class QuestLogEntrySignature
{
    public enum SignatureType { NormalText, AddOnQuestProgress }
    public UID UID;
    public string Text;
    public SignatureType Type;
}

public partial class QuestLogEntry
{
    public QuestLogEntrySignature Signature;
    public UID SignatureUID;
    public bool IsCompleted;
    public bool DisplayTime;
    public double GameTime;
    public string Text => Signature?.Text;
}

public partial class Quest : Item
{
    public bool IsSideQuest;
    public float CompletionGameTime;
    public QuestProgress Progress => GetComponent<QuestProgress>();
    public bool IsCompleted => Progress != null && Progress.IsCompleted;

    public void SetIsCompleted() => CompletionGameTime = (float)EnvironmentConditions.GameTime;
}

/// <summary>A quest's state and its journal lines.</summary>
public partial class QuestProgress : MonoBehaviour
{
    public enum ProgressState { Inactive, InProgress, Successful, Failed, Success = Successful }

    public List<QuestLogEntrySignature> EditorLogSignatures = new List<QuestLogEntrySignature>();
    public ProgressState State;
    // The lines written while playing: each copy of a quest starts with none of its template's.
    [System.NonSerialized] private readonly List<QuestLogEntry> m_logEntries = new List<QuestLogEntry>();
    private bool m_notificationPending;
    private bool m_notificationRequired;

    public List<QuestLogEntry> LogEntries => m_logEntries;
    public bool IsCompleted => State == ProgressState.Successful || State == ProgressState.Failed;
    public bool IsProcessing => State == ProgressState.InProgress;

    public void EnableQuest() { State = ProgressState.InProgress; Notify(); }

    public QuestLogEntrySignature GetLogSignature(UID _uid) => EditorLogSignatures.FirstOrDefault(s => s.UID == _uid);

    public void UpdateLogEntry(UID _logUID, bool _displayTime, QuestLogEntrySignature _signature, bool _completed)
    {
        QuestLogEntry entry = m_logEntries.FirstOrDefault(e => e.SignatureUID == _logUID);
        if (entry == null) m_logEntries.Add(entry = new QuestLogEntry { SignatureUID = _logUID, GameTime = EnvironmentConditions.GameTime });
        entry.Signature = _signature;
        entry.DisplayTime = _displayTime;
        entry.IsCompleted = _completed;
        Notify();
    }

    public void SetIsCompleted(bool _success)
    {
        DisableQuest(_success ? ProgressState.Successful : ProgressState.Failed);
        Notify();
    }

    private void DisableQuest(ProgressState _state)
    {
        State = _state;
        GetComponent<Quest>()?.SetIsCompleted();
    }

    public void SetIsUpToDate() => m_notificationPending = false;

    private void Notify()
    {
        m_notificationRequired = true;
        m_notificationPending = true;
        Invoke("DelayedUpdateNotification", 0.5f);
    }

    private void DelayedUpdateNotification()
    {
        if (!m_notificationPending || !m_notificationRequired) return;
        m_notificationPending = false;
        string what = State == ProgressState.Successful ? " completed." : State == ProgressState.Failed ? " failed." : " updated.";
        Debug.Log("(journal) " + GetComponent<Quest>()?.Name + what);
    }
}

/// <summary>The game's item table: one inactive prefab an ID.</summary>
public partial class ResourcesPrefabManager : MonoBehaviour
{
    public static ResourcesPrefabManager Instance;
    private readonly Dictionary<int, Item> _items = new Dictionary<int, Item>();
    private readonly Dictionary<string, StatusEffect> _effects = new Dictionary<string, StatusEffect>();

    public void Awake() => Instance = this;
    public Item GetItemPrefab(int _itemID) => _items.TryGetValue(_itemID, out Item i) && i != null ? i : null;
    public void AddItemPrefab(Item item) => _items[item.ItemID] = item;
    public Transform GetItemVisualPrefab(string _path) => Resources.Load<Transform>(_path);
    public StatusEffect GetStatusEffectPrefab(string _statusIdentifier) => _statusIdentifier != null && _effects.TryGetValue(_statusIdentifier, out StatusEffect e) && e != null ? e : null;
    public void AddStatusEffectPrefab(StatusEffect effect) => _effects[effect.IdentifierName] = effect;
}

/// <summary>Makes items in the world from their prefabs, and removes them.</summary>
public partial class ItemManager : MonoBehaviour
{
    public static ItemManager Instance;
    private readonly List<Item> _world = new List<Item>();

    public void Awake() => Instance = this;

    public Item GenerateItem(int _itemID)
    {
        Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(_itemID);
        if (prefab == null) return null;
        Item item = Instantiate(prefab);
        item.name = prefab.name;
        item.UID = UID.Generate();
        item.gameObject.SetActive(true);
        _world.Add(item);
        return item;
    }

    /// <summary>Makes the item on every screen.</summary>
    public Item GenerateItemNetwork(int _itemID) => GenerateItem(_itemID);

    /// <summary>The item made here whose own UID that is now.</summary>
    public Item GetItem(string _uid) => _uid == null ? null : _world.FirstOrDefault(i => i != null && i.UID == _uid);

    /// <summary>Every item made and not destroyed, wherever it is.</summary>
    public IEnumerable<Item> Items => _world.Where(i => i != null).ToList();

    public void DestroyItem(string _itemUID)
    {
        Item item = GetItem(_itemUID);
        if (item == null) return;
        _world.Remove(item);
        Destroy(item.gameObject);
    }
}

public partial class ItemReference { private int m_itemID; }

/// <summary>A component that generates items from its drop tables into a container.</summary>
public partial class Dropable : MonoBehaviour
{
    private string m_uid;
    /// <summary>Drops its contents by itself on start when set; otherwise only GenerateContents does.</summary>
    public bool AutoDrop = true;
    private DropTable[] m_tables;

    public void SetUID(string _uid) => m_uid = _uid;

    public void InitReferences() => m_tables = GetComponentsInChildren<DropTable>(true);

    public void GenerateContents(ItemContainer _container)
    {
        if (m_tables == null) InitReferences();
        foreach (DropTable table in m_tables) table.GenerateInto(_container);
    }
}

public abstract partial class DropTable : MonoBehaviour
{
    public bool InitDone = true;
    internal abstract void GenerateInto(ItemContainer container);
}

public partial class ItemQuantity
{
    public NodeCanvas.Framework.BBParameter<ItemReference> Item;
    public NodeCanvas.Framework.BBParameter<int> Quantity;
    public NodeCanvas.Framework.BBParameter<bool> TryToEquip;
}

public abstract partial class ItemDropper : DropTable
{
    public string ItemGenatorName;
}

/// <summary>Always gives its items, and silver between the range's two ends.</summary>
public partial class GuaranteedDrop : ItemDropper
{
    private List<BasicItemDrop> m_itemDrops = new List<BasicItemDrop>();
    private Vector2 m_silverDrop;

    internal override void GenerateInto(ItemContainer container)
    {
        foreach (BasicItemDrop drop in m_itemDrops)
        {
            int qty = Random.Range(drop.MinDropCount, drop.MaxDropCount + 1);
            for (int i = 0; i < qty; i++)
            {
                Item item = ItemManager.Instance.GenerateItem(drop.ItemID);
                if (item != null) container.AddItem(item);
            }
        }
        container.AddSilver(Mathf.RoundToInt(Random.Range(m_silverDrop.x, m_silverDrop.y)));
    }
}

public partial class BasicItemDrop
{
    public int ItemID;
    public int MinDropCount = 1, MaxDropCount = 1;
}

/// <summary>On death, a character's pouch and its drop tables become searchable loot.</summary>
public partial class LootableOnDeath : MonoBehaviour
{
    public bool EnabledPouch = true;
    public bool DropWeapons;
    private LootDrop[] m_lootDroppers;
    private bool m_lootable;

    public LootDrop[] LootDrops => m_lootDroppers ?? (m_lootDroppers = GetComponentsInChildren<Dropable>(true).Select(d => new LootDrop { Dropper = d }).ToArray());
}

public partial class TreasureChest : ItemContainer { }

/// <summary>One drop source of a lootable body.</summary>
public partial class LootDrop
{
    public Dropable Dropper;
}

public partial class ItemVisual : MonoBehaviour { }
public partial class Merchant : MonoBehaviour { }
