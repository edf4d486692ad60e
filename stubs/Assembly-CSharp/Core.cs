// Stand-in for the game's core: quest events and game time, characters and their manager, scenes, loading and the network.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public class QuestEventSignature
{
    public QuestEventSignature(string uid) { EventUID = uid; }
    public string EventUID;
    public string EventName;
    public string Description;
    public bool IsTimedEvent;
    public bool IsStackable;
    public bool IsHideEvent;
    public string Section;
}

public static class QuestEventDictionary
{
    private static readonly Dictionary<string, QuestEventSignature> Events = new Dictionary<string, QuestEventSignature>();
    public static QuestEventSignature GetQuestEvent(string uid) => uid != null && Events.TryGetValue(uid, out QuestEventSignature s) ? s : null;
    public static void RegisterEvent(QuestEventSignature signature) => Events[signature.EventUID] = signature;
}

/// <summary>The world's clock: game time in hours since the start.</summary>
public class EnvironmentConditions : MonoBehaviour
{
    public static EnvironmentConditions Instance;
    /// <summary>Hours of game time a second of play moves the clock.</summary>
    public const float HoursPerSecond = 1f / 120f;
    public static double GameTime => Instance != null ? Instance.Hours : 0d;
    public double Hours = 8d;
    public float TimeOfDay => (float)(Hours % 24d);
    public void Awake() => Instance = this;
    public void Update() => Hours += Time.deltaTime * HoursPerSecond;
    public void AddHours(double hours) => Hours += hours;
    public void SetTimeOfDay(float hour) { double day = Math.Floor(Hours / 24d) * 24d; Hours = day + hour + (day + hour < Hours ? 24d : 0d); }
}

public class QuestEventData
{
    public string EventUID;
    public int StackCount;
    /// <summary>Game hours when the event was added.</summary>
    public double CreationTime;
}

public class QuestEventManager : MonoBehaviour
{
    public static QuestEventManager Instance;
    internal readonly Dictionary<string, QuestEventData> Current = new Dictionary<string, QuestEventData>();

    public void Awake() => Instance = this;

    public IEnumerable<QuestEventData> CurrentEvents => Current.Values;

    public bool AddEvent(string _eventUID, int _stackAmount = 1, bool _sendEvent = true)
    {
        QuestEventSignature sig = QuestEventDictionary.GetQuestEvent(_eventUID);
        if (sig == null) return false;
        if (Current.TryGetValue(_eventUID, out QuestEventData data))
        {
            if (sig.IsStackable) data.StackCount += _stackAmount;
            return true;
        }
        Current[_eventUID] = new QuestEventData { EventUID = _eventUID, StackCount = _stackAmount, CreationTime = EnvironmentConditions.GameTime };
        return true;
    }

    public bool SetQuestEventStack(string _eventUID, int _stack, bool _sendEvent = true)
    {
        if (QuestEventDictionary.GetQuestEvent(_eventUID) == null) return false;
        if (!Current.TryGetValue(_eventUID, out QuestEventData data)) return AddEvent(_eventUID, _stack, _sendEvent);
        data.StackCount = _stack;
        return true;
    }

    public bool RemoveEvent(string _eventUID, bool _sendEvent = true)
    {
        if (QuestEventDictionary.GetQuestEvent(_eventUID) == null) return false;
        Current.Remove(_eventUID);
        return true;
    }

    public int GetEventCurrentStack(string _eventUID) => Current.TryGetValue(_eventUID, out QuestEventData d) ? d.StackCount : 0;

    public bool HasQuestEvent(string _eventUID) => Current.ContainsKey(_eventUID);

    /// <summary>True once the event has been active for at least the given game hours; false while absent.</summary>
    public bool CheckEventExpire(string _eventUID, int _hours) => Current.ContainsKey(_eventUID) && GetEventActiveTimeDelta(_eventUID) >= _hours;

    /// <summary>Game hours since the event was added; 0 while absent.</summary>
    public float GetEventActiveTimeDelta(string _eventUID) => Current.TryGetValue(_eventUID, out QuestEventData d) ? (float)(EnvironmentConditions.GameTime - d.CreationTime) : 0f;
}

public class UID
{
    public readonly string Value;
    public UID(string value) { Value = value; }
    public static implicit operator string(UID uid) => uid?.Value;
    public static implicit operator UID(string value) => new UID(value);
    public static UID Generate() => new UID(Guid.NewGuid().ToString("N").Substring(0, 22));
    public override string ToString() => Value;
    public override bool Equals(object o) => o is UID u ? u.Value == Value : o is string s && s == Value;
    public override int GetHashCode() => Value?.GetHashCode() ?? 0;
    public static bool operator ==(UID a, UID b) => a?.Value == b?.Value;
    public static bool operator !=(UID a, UID b) => !(a == b);
}

public class PlayerSystem : MonoBehaviour
{
    public Character ControlledCharacter;
    /// <summary>
    /// Always true here, so every player system counts as this machine's; in the game only the
    /// locally owned player is.
    /// </summary>
    public bool IsLocalPlayer => true;
    public string UID;
}

public partial class Character : MonoBehaviour
{
    public enum Factions { NONE, Player, Bandits, Deer, Mercs, Tribe, Vendavel, Golden, Hunt, EliteBandits, Monster, Animal }
    public enum Gender { Male, Female }
    public enum SpellCastType { NONE = -1, SLEEP = 20 }
    public enum SpellCastModifier { NONE = 0 }

    public string Name;
    public Factions Faction;
    public UID UID;
    public PlayerSystem OwnerPlayerSys;

    public bool IsAI => GetComponent<CharacterAI>() != null;
    public bool IsLocalPlayer => OwnerPlayerSys != null && OwnerPlayerSys.IsLocalPlayer;
    public float Health => Stats != null ? Stats.CurrentHealth : 0f;
    public bool Alive => Health > 0f;

    public void ChangeFaction(Factions _faction, bool _forceEvent = true) => Faction = _faction;

    /// <summary>A hit: the stats take the damage and the victim's AI hears of the dealer.</summary>
    public void ReceiveHit(float _damage, Character _dealerChar)
    {
        if (!Alive) return;
        Stats.ReceiveDamage(_damage);
        CharacterAI ai = GetComponent<CharacterAI>();
        if (ai != null && !ai.Disabled) ai.CharHurt(_dealerChar, _damage);
        if (!Alive) Die();
    }

    public void Die()
    {
        Debug.Log(Name + " is down.");
        // The fallen stop where they are.
        if (GetComponent<UnityEngine.AI.NavMeshAgent>() is UnityEngine.AI.NavMeshAgent agent) agent.enabled = false;
        GetComponent<LootableOnDeath>()?.OnDeath(this);
        if (IsLocalPlayer && CharacterManager.Instance.Characters.Where(c => c.IsLocalPlayer).All(c => !c.Alive) && DefeatScenariosManager.Instance != null)
            DefeatScenariosManager.Instance.OnAllPlayersDefeated();
    }
}

public partial class CharacterAI : MonoBehaviour
{
    public Character Character => GetComponent<Character>();
    /// <summary>The character that hurt this one last: the AI turns on it.</summary>
    public Character Target;
    private bool m_disableAIRoot;
    public bool Disabled => m_disableAIRoot;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CharHurt(Character _dealerChar, float _damage)
    {
        Target = _dealerChar;
        Debug.Log(Character.Name + " turns on " + _dealerChar.Name + ".");
    }
}

public partial class CharacterManager : MonoBehaviour
{
    public static CharacterManager Instance;
    private readonly List<Character> _characters = new List<Character>();
    /// <summary>The players, by their player system's UID: each value is the character's UID.</summary>
    public readonly Dictionary<string, string> PlayerCharacters = new Dictionary<string, string>();

    public void Awake() => Instance = this;

    public void AddCharacter(Character c) { if (!_characters.Contains(c)) _characters.Add(c); }

    public Character GetCharacter(string _charUID)
    {
        _characters.RemoveAll(c => c == null);
        return _characters.FirstOrDefault(c => c.UID == _charUID);
    }

    public Character GetFirstLocalCharacter() => PlayerCharacters.Values.Select(GetCharacter).FirstOrDefault(c => c != null && c.IsLocalPlayer);
    public Character GetWorldHostCharacter() => PlayerCharacters.Count > 0 ? GetCharacter(PlayerCharacters.Values.First()) : null;
    public IEnumerable<Character> Characters { get { _characters.RemoveAll(c => c == null); return _characters.ToList(); } }
}

public static class SceneManagerHelper
{
    public static string ActiveSceneName => SceneManager.GetActiveScene().name;
}

public class NetworkLevelLoader : MonoBehaviour
{
    public static NetworkLevelLoader Instance;
    public bool IsOverallLoadingDone = true;
    public bool IsGameplayLoading;
    /// <summary>The area the game was asked to switch to; the host loads it.</summary>
    public string RequestedArea;
    public float RequestedHours;
    public void Awake() => Instance = this;

    /// <summary>
    /// Only records the area: nothing loads, and the spawn point, delay and save arguments are
    /// ignored, unlike the game, which switches scene.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RequestSwitchArea(string _areaToSwitchTo, int _spawnPoint, float _delay, bool _save = false) => RequestedArea = _areaToSwitchTo;

    public void RequestSwitchArea(float _timeSkipHours, string _areaToSwitchTo, int _spawnPoint, float _delay, bool _save = false)
    {
        RequestedHours = _timeSkipHours;
        RequestSwitchArea(_areaToSwitchTo, _spawnPoint, _delay, _save);
    }
}

public static class PhotonNetwork
{
    /// <summary>
    /// Settable and false by default here; in Photon it is read-only and true only for a client in
    /// a room that is not the master.
    /// </summary>
    public static bool isNonMasterClientInRoom { get; set; }
}
