// Stand-in for the game's character parts: stats, inventory, knowledge, targeting, movement and status effects.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class Character
{
    public CharacterStats Stats => GetComponent<CharacterStats>();
    public StatusEffectManager StatusEffectMngr => GetComponent<StatusEffectManager>();
    public CharacterInventory Inventory => GetComponent<CharacterInventory>();
    public TargetingSystem TargetingSystem => GetComponent<TargetingSystem>() ?? gameObject.AddComponent<TargetingSystem>();
    public Animator Animator => GetComponentInChildren<Animator>(true);
    public PhotonView photonView => GetComponent<PhotonView>();
    public bool Sheathed = true;
    public bool NoFall;
    /// <summary>True while the character moves or stands free, not in an attack, cast or hit.</summary>
    public bool InLocomotion = true;
    public bool NextIsLocomotion = true;
    public Weapon CurrentWeapon => Inventory?.Equipment?.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.RightHand) as Weapon;

    /// <summary>A character on a game object: stats, inventory with a pouch, targeting; known to the manager.</summary>
    public static Character Create(GameObject go, string uid, string name, Factions faction, float health)
    {
        var c = go.AddComponent<Character>();
        c.UID = uid;
        c.Name = name;
        c.Faction = faction;
        go.AddComponent<CharacterStats>().SetMaxHealth(health);
        go.AddComponent<CharacterInventory>().Build();
        go.AddComponent<TargetingSystem>();
        go.AddComponent<StatusEffectManager>();
        go.AddComponent<PhotonView>();
        CharacterManager.Instance.AddCharacter(c);
        return c;
    }

    public void Teleport(Vector3 _pos, Quaternion _rot) => transform.SetPositionAndRotation(_pos, _rot);

    private Vector3 _lastPosition;
    /// <summary>Footstep sounds played, for the host to read.</summary>
    public int FootSteps;

    public void Update()
    {
        if ((transform.position - _lastPosition).sqrMagnitude > 0.0001f) CheckFootStepSound();
        _lastPosition = transform.position;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CheckFootStepSound() => FootSteps++;
    public void Internal_SendTeleport(Vector3 _pos, Quaternion _rot) => Teleport(_pos, _rot);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SendPerformSpellCastTrivial(int _spellCastTypeID, string _spellCastModifier = "", int _spellCastSpeed = 1, int _sheatheRequired = 0, float _mobileCastMovementMult = -1f)
    {
        // Only records the type: no spell is cast and the other arguments are ignored, whereas the
        // game performs the cast.
        LastCast = (SpellCastType)_spellCastTypeID;
    }

    public SpellCastType LastCast = SpellCastType.NONE;

    /// <summary>
    /// The source, modifier and sheathe arguments are dropped here, unlike the game's forced cast,
    /// which uses them.
    /// </summary>
    public void ForceCastSpell(SpellCastType _type, GameObject _source, SpellCastModifier _modifier, int _sheatheRequired, float _mobileCastMovementMult = -1f) => SendPerformSpellCastTrivial((int)_type);
}

public partial class TargetingSystem : MonoBehaviour
{
    public Character.Factions[] TargetableFactions = new Character.Factions[0];
}

/// <summary>Health, burnt health and damage multipliers.</summary>
public partial class CharacterStats : MonoBehaviour
{
    public CoopStats CoopStats;
    private Character m_character;
    private float m_maxHealth = 100f;
    private float m_health = 100f;
    private float m_burntHealth;
    private Stat[] m_damageTypesModifier;
    private bool m_delayedApplyCoopStats;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_damageTypesModifier = new Stat[DamageType.Count];
        for (int i = 0; i < m_damageTypesModifier.Length; i++) m_damageTypesModifier[i] = new Stat(1f);
    }

    public float MaxHealth => m_maxHealth;
    /// <summary>The maximum less the burnt part, which only rest restores.</summary>
    public float ActiveMaxHealth => m_maxHealth - m_burntHealth;
    public float CurrentHealth => m_health;
    public float BurntHealth => m_burntHealth;

    internal void SetMaxHealth(float health) { m_maxHealth = health; m_health = health; }
    public void SetHealth(float _health) => m_health = Mathf.Clamp(_health, 0f, ActiveMaxHealth);
    public void FullHealth() => m_health = ActiveMaxHealth;
    public void RestoreBurntHealth(float _amount, bool _ratioBase) => m_burntHealth = Mathf.Max(0f, m_burntHealth - _amount);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReceiveDamage(float _damage) => SetHealth(m_health - _damage);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void AffectHealth(float _quantity) => SetHealth(m_health + _quantity);
}

public static class DamageType
{
    public enum Types { Physical, Ethereal, Decay, Electric, Frost, Fire, DarkOLD, LightOLD, Raw, Count }
    public const int Count = (int)Types.Count;
}

/// <summary>A value with stacks added on top of its base.</summary>
public partial class Stat
{
    private readonly float m_baseValue;
    private readonly List<StatStack> m_stacks = new List<StatStack>();
    public Stat(float baseValue) { m_baseValue = baseValue; CurrentValue = baseValue; }
    public float CurrentValue { get; private set; }
    public void AddStack(StatStack _stack, bool _update) { m_stacks.Add(_stack); if (_update) Update(); }
    public void Update() => CurrentValue = m_baseValue + m_stacks.Sum(s => s.Value);
}

public partial class StatStack
{
    public readonly string SourceID;
    public readonly float Value;
    public StatStack(string _sourceID, float _value, Tag[] _tags) { SourceID = _sourceID; Value = _value; }
}

public partial class Tag { }

public partial class CharacterInventory : MonoBehaviour
{
    public ItemContainer Pouch;
    public CharacterEquipment Equipment => GetComponent<CharacterEquipment>();
    public CharacterQuestKnowledge QuestKnowledge => GetComponent<CharacterQuestKnowledge>();
    public CharacterSkillKnowledge SkillKnowledge => GetComponent<CharacterSkillKnowledge>();

    internal void Build()
    {
        var pouch = new GameObject("Pouch");
        pouch.transform.SetParent(transform, false);
        Pouch = pouch.AddComponent<ItemContainer>();
        Pouch.Name = "Pouch";
        gameObject.AddComponent<CharacterEquipment>();
        gameObject.AddComponent<CharacterQuestKnowledge>();
        gameObject.AddComponent<CharacterSkillKnowledge>();
    }

    public void Equip(Equipment item)
    {
        Equipment.Equip(item);
        PlayEquipUnequipSFX(item);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PlayEquipUnequipSFX(Item _item) => EquipSounds++;

    /// <summary>Equip and unequip sounds played, for the host to read.</summary>
    public int EquipSounds;

    public int AvailableMoney => Pouch.ContainedSilver;
    public int ItemCount(int _itemID) => Pouch.ItemStackCount(_itemID) + (Equipment.Worn.Count(e => e.ItemID == _itemID));
    public bool OwnsItem(int _itemID, int _minAmount = 1) => ItemCount(_itemID) >= _minAmount;

    /// <summary>
    /// _tryToEquip is ignored: items always go to the pouch and are never put on, unlike the game
    /// when the flag is set.
    /// </summary>
    public void ReceiveItemReward(int _itemID, int _quantity, bool _tryToEquip)
    {
        // A quest item is not carried: the character learns the quest.
        if (ResourcesPrefabManager.Instance.GetItemPrefab(_itemID) is Quest) { QuestKnowledge.ReceiveQuest(_itemID); return; }
        for (int i = 0; i < _quantity; i++)
        {
            Item item = ItemManager.Instance.GenerateItem(_itemID);
            if (item == null) return;
            Pouch.AddItem(item);
            Debug.Log("(notification) Received " + item.Name + ".");
        }
    }

    public void ReceiveMoneyReward(int _amount)
    {
        Pouch.AddSilver(_amount);
        Debug.Log("(notification) Received " + _amount + " silver.");
    }

    public void RemoveMoney(int _amount, bool _inventoryOnly) => Pouch.ContainedSilver = Mathf.Max(0, Pouch.ContainedSilver - _amount);

    public void RemoveItem(int _itemID, int _quantity)
    {
        // Taken out of the pouch at once; the object itself goes at the end of the frame.
        foreach (Item item in Pouch.GetContainedItems().Where(i => i.ItemID == _itemID).Take(_quantity).ToList())
        {
            item.transform.SetParent(null, false);
            Destroy(item.gameObject);
        }
    }

    /// <summary>A dead character's pouch becomes a searchable container in the world.</summary>
    public void MakeLootable(bool _enableEquipment, bool _enablePouch, bool _enableBag, bool _dropWeapons)
    {
        // Only the pouch flag has an effect here; the equipment, bag and weapon flags are ignored,
        // unlike the game, where each one acts.
        if (_enablePouch && Pouch != null) Pouch.ForceInWorld = true;
    }
}

public partial class CharacterEquipment : MonoBehaviour
{
    private readonly Dictionary<EquipmentSlot.EquipmentSlotIDs, Equipment> _slots = new Dictionary<EquipmentSlot.EquipmentSlotIDs, Equipment>();
    public void Equip(Equipment item)
    {
        _slots[item.EquipSlot] = item;
        item.transform.SetParent(transform, false);
        // Worn armour shows on the wearer's looks.
        CharacterVisuals looks = GetComponentInChildren<CharacterVisuals>(true);
        if (looks != null && item is Armor) looks.PutOn(item);
    }
    public Equipment GetEquippedItem(EquipmentSlot.EquipmentSlotIDs _slot) => _slots.TryGetValue(_slot, out Equipment e) && e != null ? e : null;
    public List<Equipment> Worn => _slots.Values.Where(e => e != null).ToList();
}

/// <summary>Items a character has learned (quests, skills), kept as children.</summary>
public partial class CharacterKnowledge : MonoBehaviour
{
    public IEnumerable<Item> Learned => GetComponentsInChildren<Item>(true).Where(i => i.transform.parent == transform);
    public bool IsItemLearned(int _itemID) => Learned.Any(i => i.ItemID == _itemID);
    public Item GetItemFromItemID(int _itemID) => Learned.FirstOrDefault(i => i.ItemID == _itemID);
    public void AddItem(Item _item) => _item.transform.SetParent(transform, false);
}

public partial class CharacterQuestKnowledge : CharacterKnowledge
{
    /// <summary>The character learns the quest: a new quest item in his knowledge.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReceiveQuest(int _questID)
    {
        if (IsItemLearned(_questID) || !(ItemManager.Instance.GenerateItem(_questID) is Quest quest)) return;
        AddItem(quest);
        quest.GetComponent<QuestProgress>()?.EnableQuest();
        Debug.Log("(notification) New quest: " + quest.Name + ".");
    }

    public bool IsQuestCompleted(int _itemID) => GetItemFromItemID(_itemID) is Quest q && q.IsCompleted;
}
public partial class CharacterSkillKnowledge : CharacterKnowledge { }
/// <summary>A status on a character: its identifier, how long it lasts and its stack.</summary>
public partial class StatusEffect : MonoBehaviour
{
    public string IdentifierName;
    public string StatusName;
    public string Description;
    public float Lifespan = 60f;
    private List<StatusData> m_statusStack = new List<StatusData>();
    internal void Restart() { if (m_statusStack.Count == 0) m_statusStack.Add(new StatusData(Lifespan)); else m_statusStack[0].ResetLifeSpan(); }
    public float RemainingLifespan => m_statusStack.Count > 0 ? m_statusStack.Max(d => d.Remaining) : 0f;
}

/// <summary>The statuses on a character: copies of the status prefabs, dropped when their time is up.</summary>
public partial class StatusEffectManager : MonoBehaviour
{
    private readonly List<StatusEffect> _statuses = new List<StatusEffect>();

    public List<StatusEffect> Statuses { get { _statuses.RemoveAll(s => s == null); return _statuses; } }

    public StatusEffect AddStatusEffect(StatusEffect _statusEffect, Character _source)
    {
        StatusEffect existing = GetStatusEffectOfName(_statusEffect.IdentifierName);
        if (existing != null) { existing.Restart(); return existing; }
        StatusEffect copy = Instantiate(_statusEffect, transform);
        copy.name = _statusEffect.IdentifierName;
        copy.Restart();
        copy.gameObject.SetActive(true);
        _statuses.Add(copy);
        Debug.Log(GetComponent<Character>()?.Name + " gains " + (copy.StatusName ?? copy.IdentifierName) + ".");
        return copy;
    }

    public bool HasStatusEffect(string _statusIdentifier) => GetStatusEffectOfName(_statusIdentifier) != null;
    public StatusEffect GetStatusEffectOfName(string _statusIdentifier) => Statuses.FirstOrDefault(s => s.IdentifierName == _statusIdentifier);

    public void RemoveStatusWithIdentifierName(string _statusIdentifier)
    {
        foreach (StatusEffect s in Statuses.Where(s => s.IdentifierName == _statusIdentifier).ToList()) { _statuses.Remove(s); Destroy(s.gameObject); }
    }

    public void Update()
    {
        foreach (StatusEffect s in Statuses.Where(s => s.RemainingLifespan <= 0f).ToList()) RemoveStatusWithIdentifierName(s.IdentifierName);
    }
}

/// <summary>The co-op scaling of a character's stats.</summary>
public partial class CoopStats : Object { }

public enum PhotonTargets { All, Others, MasterClient, AllBuffered }

public partial class PhotonView : MonoBehaviour
{
    /// <summary>Calls the named method of the object's components; every screen here is this one.</summary>
    public void RPC(string methodName, PhotonTargets target, params object[] parameters)
    {
        // The target is ignored, and only the first component with the method runs, locally and at
        // once. Photon instead sends the call over the network to the chosen targets.
        foreach (Component c in GetComponents<Component>())
        {
            var m = c.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (m != null) { m.Invoke(c, parameters); return; }
        }
    }
}
