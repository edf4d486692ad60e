// Stand-in for the rest of the game's classes the plug-in uses: looks, AI states, UI, controls, areas, merchants and triggers.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public partial class EquipmentSlot : MonoBehaviour
{
    public enum EquipmentSlotIDs { Helmet, Chest, Legs, Foot, Hands, RightHand, LeftHand, Back, Quiver, Count }
}

public partial class Character
{
    public Gender Sex;
    /// <summary>The bed the character lies in, if any.</summary>
    public Sleepable Bed;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void EnterBed(Sleepable _sleepable)
    {
        Bed = _sleepable;
        Debug.Log(Name + " lies down in " + (_sleepable != null && _sleepable.Item != null ? _sleepable.Item.Name + " (" + _sleepable.Item.UID + ")" : "a bed") + ".");
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ExitBed(bool _skipAnim)
    {
        Bed = null;
        Debug.Log(Name + " gets up.");
    }

    public CharacterUI CharacterUI => GetComponent<CharacterUI>();
    public CharacterCamera CharacterCamera => GetComponent<CharacterCamera>();
    public CharAIDisable CharAIDisable => GetComponent<CharAIDisable>();
    public CharacterVisuals Visuals => GetComponentInChildren<CharacterVisuals>(true);
    public CharacterVisualData VisualData => Visuals != null ? Visuals.VisualData : null;
    public CharacterResting CharacterResting => GetComponent<CharacterResting>();
    public LockingPoint LockingPoint => GetComponentInChildren<LockingPoint>(true);
    public readonly List<Character> EngagedCharacters = new List<Character>();
    public bool IsPhotonPlayerLocal => IsLocalPlayer;
    /// <summary>Seconds until a spawned character goes by itself; negative never.</summary>
    public float Lifetime = -1f;
    public bool QuestNonTargetable;
    public bool Undying;
    /// <summary>The player's own stash.</summary>
    public ItemContainer Stash;

    /// <summary>Knocked down, pushed along the direction.</summary>
    public void AutoKnock(bool _down, Vector3 _dir, Character _dealer)
    {
        InLocomotion = false;
        Debug.Log(Name + " is knocked " + (_down ? "down." : "back."));
    }

    private void RemoveCombatEngagement(Character _character) => EngagedCharacters.Remove(_character);
}

public partial class CharacterVisualData
{
    public Character.Gender Gender;
    public int SkinIndex, HeadVariationIndex, HairStyleIndex, HairColorIndex;
}

/// <summary>What a character wears, as visuals under it.</summary>
public partial class CharacterVisuals : MonoBehaviour
{
    public CharacterVisualData VisualData = new CharacterVisualData();
    [System.NonSerialized] private readonly Dictionary<EquipmentSlot.EquipmentSlotIDs, ArmorVisuals> _equipped = new Dictionary<EquipmentSlot.EquipmentSlotIDs, ArmorVisuals>();

    public ArmorVisuals EquippedBodyVisuals => _equipped.TryGetValue(EquipmentSlot.EquipmentSlotIDs.Chest, out ArmorVisuals v) && v != null ? v : null;
    public Transform InstantiateVisuals(Transform _prefab, Transform _parent) => Instantiate(_prefab, _parent);
    public void EquipVisuals(EquipmentSlot.EquipmentSlotIDs _slot, ArmorVisuals _visuals) => _equipped[_slot] = _visuals;

    /// <summary>An armour's visual on these looks: a chest piece on the body slot, the others under the looks.</summary>
    internal void PutOn(Equipment _item)
    {
        BodyVisualSlot body = _item.EquipSlot == EquipmentSlot.EquipmentSlotIDs.Chest ? GetComponentInChildren<BodyVisualSlot>(true) : null;
        if (body != null) { body.PutBackVisuals(); body.PositionVisuals(_item); return; }
        EquipVisuals(_item.EquipSlot, InstantiateVisuals(_item.GetItemVisual(false), transform).GetComponent<ArmorVisuals>());
    }
}

public partial class ArmorVisuals : ItemVisual
{
    public bool HideFace;
    public bool HideHair;
}

/// <summary>The body slot a chest piece's visual is put on.</summary>
public partial class BodyVisualSlot : MonoBehaviour
{
    private Transform _current;
    public void PutBackVisuals() { if (_current != null) Destroy(_current.gameObject); _current = null; }
    public void PositionVisuals(Item _item)
    {
        _current = Instantiate(_item.GetItemVisual(false), transform);
        // The looks the slot belongs to wear it as their body's visual.
        CharacterVisuals looks = GetComponentInParent<CharacterVisuals>();
        if (looks != null) looks.EquipVisuals(EquipmentSlot.EquipmentSlotIDs.Chest, _current.GetComponent<ArmorVisuals>());
    }
}

/// <summary>The parts standing figures are put together from: bodies, feet, heads, hairs and skins.</summary>
public partial class CharacterVisualsPresets : Object
{
    public GameObject[] Bodies = new GameObject[2], Feet = new GameObject[2];
    public GameObject[] MHeadsWhite = new GameObject[0], MHeadsBlack = new GameObject[0], MHeadsAsian = new GameObject[0];
    public GameObject[] FHeadsWhite = new GameObject[0], FHeadsBlack = new GameObject[0], FHeadsAsian = new GameObject[0];
    public GameObject[] Hairs = new GameObject[0];
    public Material[] HairMaterials = new Material[0], MSkins = new Material[0], FSkins = new Material[0];
}

public partial class CharacterManager
{
    public static CharacterVisualsPresets CharacterVisualsPresets;

    /// <summary>Makes a character from a character prefab (a Resources path) on every screen.</summary>
    public Character InstantiateNetworkCharacter(string _prefabName, Vector3 _pos, Quaternion _rot, int _viewID, string _extraData, string _uid, int _ownerID)
    {
        GameObject prefab = Resources.Load<GameObject>(_prefabName);
        GameObject go = prefab != null ? Instantiate(prefab, _pos, _rot) : new GameObject(_prefabName);
        go.name = _prefabName;
        go.SetActive(true);
        go.transform.SetPositionAndRotation(_pos, _rot);
        Character c = go.GetComponent<Character>() ?? Character.Create(go, _uid, _prefabName, Character.Factions.NONE, 100f);
        c.UID = _uid;
        AddCharacter(c);
        return c;
    }

    /// <summary>A player walks through a door: the area loads for everyone.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RequestAreaSwitch(Character _character, Area _areaToSwitchTo, int _longTravelTime, int _spawnPoint, float _delay, string _overrideLocKey)
    {
        NetworkLevelLoader.Instance.RequestSwitchArea(_areaToSwitchTo.SceneName, _spawnPoint, _delay);
    }

    /// <summary>The control maps follow what the screen shows, every frame.</summary>
    public void Update() => UpdateActiveMapCategories();

    /// <summary>Turns the local players' control maps on or off for what the screen shows.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateActiveMapCategories()
    {
        foreach (SplitPlayer p in SplitScreenManager.Instance != null ? SplitScreenManager.Instance.LocalPlayers : new List<SplitPlayer>())
            if (p.CharUI != null) ControlsInput.SetAll(p.CharUI.RewiredID, true);
    }
}

public partial class Area
{
    public string SceneName;
    public Area(string sceneName) { SceneName = sceneName; }
}

public partial class AISquadManager : MonoBehaviour
{
    public static AISquadManager Instance;
    public void Awake() => Instance = this;
}

public partial class AIState : MonoBehaviour { }

/// <summary>Wandering, or following a transform at a speed.</summary>
public partial class AISWander : AIState
{
    public Transform FollowTransform;
    public float FollowMaxRange = 10f;
    public Vector3 FollowOffset;
    public float SpeedModif = 1f;
    public Vector2[] SpeedAtRanges;

    public void Update()
    {
        CharacterAI ai = GetComponentInParent<CharacterAI>();
        if (ai != null && ai.CurrentAiState == this && !ai.Disabled && ai.Character.Alive && FollowTransform != null) ai.SetDestination(FollowTransform.position + FollowOffset, false);
    }
}

public partial class CharacterAI
{
    public AIState[] AiStates => GetComponentsInChildren<AIState>(true);
    public AIState CurrentAiState { get; private set; }
    public NavMeshAgent NavMeshAgent => GetComponent<NavMeshAgent>();

    public void SwitchAiState(int _index) => CurrentAiState = AiStates[_index];
    public void ResetUniqueDestTime() { }
    public void SetDestination(Vector3 _pos, bool _force) { if (NavMeshAgent != null) NavMeshAgent.SetDestination(_pos); }
    public void StopMovement() { if (NavMeshAgent != null) NavMeshAgent.ResetPath(); }
}

/// <summary>Switches a character's AI off while it is far from every player.</summary>
public partial class CharAIDisable : MonoBehaviour
{
    public const float FarDistance = 100f;
    public bool VeryFar;
    public float AiLastCloseCheck;

    public void AICloseToPlayerCheck()
    {
        AiLastCloseCheck = Time.time;
        VeryFar = !CharacterManager.Instance.Characters.Any(c => c.IsLocalPlayer && Vector3.Distance(c.transform.position, transform.position) < FarDistance);
    }

    public void Update() { if (Time.time - AiLastCloseCheck > 1f) AICloseToPlayerCheck(); }
}

public partial class CharacterResting : MonoBehaviour
{
    /// <summary>The tent or bedroll the character rests in, if any.</summary>
    public Item RestContainer;
}

public partial class LockingPoint : MonoBehaviour
{
    public Character OwnerChar => GetComponentInParent<Character>();
}

public partial class TargetingSystem
{
    public LockingPoint LockingPoint;
    public bool Locked => LockingPoint != null;
    public void ReleaseTarget() => LockingPoint = null;
}

public partial class LocalCharacterControl : MonoBehaviour
{
    private void ReleaseTarget() { Character c = GetComponent<Character>(); if (c != null) c.TargetingSystem.ReleaseTarget(); }
}

public partial class CharacterCamera : MonoBehaviour
{
    public void SetCameraBehindPlayer()
    {
        Character c = GetComponentInParent<Character>();
        if (c != null) transform.rotation = c.transform.rotation;
    }
}

/// <summary>A local player's screen: fades, notifications and panels.</summary>
public partial class CharacterUI : MonoBehaviour
{
    public int RewiredID;
    public StashPanel StashPanel = new StashPanel();
    private float _fadeEnd = -1f;

    public bool IsInFade => Time.realtimeSinceStartup < _fadeEnd;

    public void ShowInfoNotification(string _text) => Debug.Log("(notification) " + _text);

    /// <summary>Fades the screen to black (true) or back; the call runs once the fade is done.</summary>
    public void StartFade(bool _fadeOut, UnityAction _onDone, float _delay = 0f)
    {
        const float Length = 0.5f;
        _fadeEnd = Time.realtimeSinceStartup + _delay + Length;
        Debug.Log("(screen) fades " + (_fadeOut ? "to black" : "back in"));
        if (_onDone != null) StartCoroutine(AfterFade(_onDone));
    }

    private System.Collections.IEnumerator AfterFade(UnityAction done)
    {
        while (IsInFade) yield return null;
        done();
    }
}

public partial class StashPanel
{
    public ItemContainer Stash { get; private set; }
    public void SetStash(ItemContainer _stash) => Stash = _stash;
}

public partial class SplitPlayer
{
    public CharacterUI CharUI;
}

public partial class SplitScreenManager : MonoBehaviour
{
    public static SplitScreenManager Instance;
    public readonly List<SplitPlayer> LocalPlayers = new List<SplitPlayer>();
    public void Awake() => Instance = this;
}

/// <summary>Which control maps each local player has on.</summary>
public static partial class ControlsInput
{
    private static readonly Dictionary<(int, string), bool> Maps = new Dictionary<(int, string), bool>();
    public static bool IsInputReady => true;
    public static void SetMovementActive(int _playerID, bool _active) => Maps[(_playerID, "Movement")] = _active;
    public static void SetCameraActive(int _playerID, bool _active) => Maps[(_playerID, "Camera")] = _active;
    public static void SetActionActive(int _playerID, bool _active) => Maps[(_playerID, "Action")] = _active;
    public static void SetQuickSlotActive(int _playerID, bool _active) => Maps[(_playerID, "QuickSlot")] = _active;
    /// <summary>Whether a player's map (Movement, Camera, Action, QuickSlot) is on; a map never set is on.</summary>
    public static bool IsMapActive(int _playerID, string _map) => !Maps.TryGetValue((_playerID, _map), out bool on) || on;
    internal static void SetAll(int _playerID, bool _active)
    {
        SetMovementActive(_playerID, _active);
        SetCameraActive(_playerID, _active);
        SetActionActive(_playerID, _active);
        SetQuickSlotActive(_playerID, _active);
    }
}

public partial class DefeatScenariosManager : MonoBehaviour
{
    public static DefeatScenariosManager Instance;
    public void Awake() => Instance = this;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnAllPlayersDefeated()
    {
        Debug.Log("(defeat) every player is down.");
        foreach (Character c in CharacterManager.Instance.Characters.Where(c => c.IsLocalPlayer)) c.Stats.SetHealth(c.Stats.ActiveMaxHealth * 0.25f);
    }
}

/// <summary>Puts a scene object back to its saved state on load.</summary>
public partial class EditorLoadSceneUID : MonoBehaviour { }

/// <summary>Fades a character's materials in or out.</summary>
public partial class MaterialFades : MonoBehaviour
{
    public bool Faded { get; private set; }
    public void InitMaterials() { }
    public void ForceFade(bool _fadeOut) => Faded = _fadeOut;
    public void DelayedSetFade(bool _fadeOut, float _delay, float _duration) => Invoke(_fadeOut ? "FadeOut" : "FadeIn", _delay + _duration);
    private void FadeOut() => Faded = true;
    private void FadeIn() => Faded = false;
}

/// <summary>One application of a status: how long it lasts from when it was (re)started.</summary>
public partial class StatusData
{
    public float LifeSpan;
    internal float StartTime;
    public StatusData(float lifeSpan) { LifeSpan = lifeSpan; StartTime = Time.time; }
    public void ResetLifeSpan() => StartTime = Time.time;
    public float Remaining => LifeSpan < 0f ? float.PositiveInfinity : LifeSpan - (Time.time - StartTime);
}

public partial class Sleepable : InteractionBase
{
    /// <summary>The bed item slept in.</summary>
    public Item Item => GetComponentInParent<Item>();

    /// <summary>Using a bed lays the character down in it.</summary>
    protected override void OnActivate() { if (LastCharacter != null) LastCharacter.EnterBed(this); }
}

/// <summary>A trigger a player stands in to activate its interactions.</summary>
public partial class InteractionTriggerBase : MonoBehaviour
{
    private UID m_UID;
    private Object m_defaultTriggerManager;
    private float m_detectionColliderRadius = 1f;
    private bool m_generateColliderIfNone = true;
    public bool CanBeTriggered = true;
    public bool SendActivationOverNetwork = true;
    private readonly List<Collider> _colliders = new List<Collider>();

    public void AddCollider(Collider _collider) => _colliders.Add(_collider);

    /// <summary>A character uses the trigger: its activator runs its interaction, or a plain switch flips. False when it can't be used.</summary>
    public bool TryActivate(Character _character)
    {
        if (!CanBeTriggered || !isActiveAndEnabled) return false;
        EventActivator manager = m_defaultTriggerManager as EventActivator ?? GetComponent<EventActivator>();
        if (manager is InteractionActivator interaction) return interaction.Activate(_character);
        if (manager == null) return false;
        manager.ActivateBasicInteraction(_character, 0);
        return true;
    }
}

/// <summary>Activates the scene interaction it holds.</summary>
public partial class InteractionActivator : EventActivator
{
    private InteractionBase m_sceneBasicInteraction;

    public bool Activate(Character _character)
    {
        if (m_sceneBasicInteraction == null) return false;
        m_sceneBasicInteraction.Activate(_character);
        return true;
    }
}

/// <summary>A switch of the scene with a state, such as a trapdoor's lever, synced and saved.</summary>
public partial class EventActivator : MonoBehaviour
{
    private bool m_isNetworkSynced = true;
    private bool m_savable = true;
    private UID m_uid;
    public int BasicState;
    /// <summary>The switch this one belongs to, such as a trapdoor's commutator.</summary>
    public EventActivator ParentActivator { get; set; }

    /// <summary>Flips the state, as using it does.</summary>
    public void ActivateBasicInteraction(Character _character, int _toState)
    {
        BasicState = BasicState == 0 ? 1 : 0;
        Debug.Log(name + " is switched " + (BasicState == 0 ? "closed." : "open."));
    }
}

/// <summary>A door a player uses to go to another spot of the scene.</summary>
public partial class InteractionWarp : InteractionBase
{
    public string WarpName;
    public Transform SpawnPoint;
    public float SpawnOffset;
    public bool MarkerDetectable = true;

    protected override void OnActivate()
    {
        if (LastCharacter != null && SpawnPoint != null) LastCharacter.Teleport(SpawnPoint.position + SpawnPoint.forward * SpawnOffset, SpawnPoint.rotation);
    }
}

/// <summary>A shop: its pouch is restocked from the drop tables under its inventory table.</summary>
public partial class Merchant : MonoBehaviour
{
    private UID m_uid;
    private bool m_isSeller = true;
    private bool m_isBuyer = true;
    private Transform m_merchantInventoryTablePrefab;
    private float m_inventoryRefreshRate = 24f;
    public bool NonSavableInventory = true;
    public int AverageGoldOnRefresh, GoldRandomMarginOnRefresh, AverageSilverOnRefresh, SilverRandomMarginOnRefresh;
    private ItemContainer _pouch;

    public ItemContainer MerchantPouch
    {
        get
        {
            if (_pouch == null)
            {
                var go = new GameObject("MerchantPouch");
                go.transform.SetParent(transform, false);
                _pouch = go.AddComponent<ItemContainer>();
                _pouch.Name = "Merchant's stock";
            }
            return _pouch;
        }
    }

    public Dropable DropableInventory => m_merchantInventoryTablePrefab != null ? m_merchantInventoryTablePrefab.GetComponent<Dropable>() : null;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RefreshInventory()
    {
        // Taken out of the pouch at once; the objects themselves go at the end of the frame.
        foreach (Item i in MerchantPouch.GetContainedItems()) { i.transform.SetParent(null, false); Destroy(i.gameObject); }
        MerchantPouch.ContainedSilver = 0;
        if (DropableInventory != null) DropableInventory.GenerateContents(MerchantPouch);
    }

    public bool StartShopping(Character _character, object _source)
    {
        if (_character == null) return false;
        Debug.Log("(shop) " + _character.Name + " shops: " + MerchantPouch.ItemCount + " item(s) for sale.");
        foreach (IGrouping<int, Item> stack in MerchantPouch.GetContainedItems().GroupBy(i => i.ItemID))
            Debug.Log("(shop)   " + stack.Key + " " + stack.First().Name + " x" + stack.Count());
        return true;
    }
}

public partial class SNPC
{
    public AnimationClip[] IdleAnimations = new AnimationClip[0];
    public AnimationClip[] IdleBreaks = new AnimationClip[0];
}

public static partial class Global
{
    public static int LargeEnvironmentMask = ~0;
    public static Color HIGHLIGHT = new Color(1f, 0.8f, 0.3f);
    public static string SetTextColor(string _text, Color _color) => _text;
}
