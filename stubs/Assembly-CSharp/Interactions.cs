// Stand-in for the game's interactions and scene characters: what a player activates, static NPCs and health bars.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Something a player activates: Activate runs the interaction and ends with OnActivationDone.</summary>
public partial class InteractionBase : MonoBehaviour
{
    public Character LastCharacter;
    private string m_overridePressLocKey;
    private string m_overridePressText;
    private string m_overrideHoldText;
    private bool m_refreshLoc;

    protected virtual string DefaultPressLocKey => "";
    protected virtual string ProcessText(string _text) => _text;
    protected virtual GlobalAudioManager.Sounds GetActivationSound() => GlobalAudioManager.Sounds.None;
    protected virtual void OnActivate() { }
    protected virtual void OnActivationDone() { }

    public void Activate(Character _character)
    {
        LastCharacter = _character;
        GlobalAudioManager.Sounds sound = GetActivationSound();
        if (sound != GlobalAudioManager.Sounds.None && Global.AudioManager != null) Global.AudioManager.PlaySound(sound);
        OnActivate();
        OnActivationDone();
    }
}

/// <summary>A scene's static NPC: its name key and idle poses.</summary>
public partial class SNPC : MonoBehaviour
{
    public string LocKey;
    private string m_uid;
    public void SetUID(string _uid) => m_uid = _uid;
}

public partial class SNPCMoving : SNPC { }

/// <summary>The combat state of a melee AI: how often it attacks, blocks and dodges.</summary>
public partial class AISCombatMelee : MonoBehaviour
{
    public float ChanceToAttack, ChanceToDefend, ChanceToRandDefend, TimeForDefAfterAtk, BlockMult, DodgeCooldown;
    public bool CanBlock, CanDodge;
}

/// <summary>Which bar layout a character's health bar is drawn with, and the bars drawn.</summary>
public partial class CharacterBarManager : MonoBehaviour
{
    public Transform BarDisplayPrefab;
    private Dictionary<int, CharacterBarListener> m_playerBar = new Dictionary<int, CharacterBarListener>();
}

public partial class CharacterBarListener : MonoBehaviour
{
    public void Free() => Destroy(gameObject);
}

/// <summary>Talking to an NPC.</summary>
public partial class NPCInteraction : InteractionBase
{
    /// <summary>The game's dialogue screen, which an activated NPC opens on the tree beside it: set by the host.</summary>
    public static System.Action<NodeCanvas.DialogueTrees.DialogueTreeController, Character> OpenDialogue;

    protected override void OnActivate()
    {
        var controller = GetComponentInParent<NodeCanvas.DialogueTrees.DialogueTreeController>() ?? GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueTreeController>();
        if (controller != null) OpenDialogue?.Invoke(controller, LastCharacter);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected override string ProcessText(string _text) => base.ProcessText(_text);
}
