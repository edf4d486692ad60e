// Stand-in for the game's localization tables and its vicinity dialogue panel.
using System.Collections.Generic;
using Localizer;

/// <summary>The game's text tables: dialogue lines and general texts (names, prompts) by key; a missing key reads as itself.</summary>
public class LocalizationManager
{
    public static LocalizationManager Instance { get; } = new LocalizationManager();

    private readonly Dictionary<string, DialogueLocalization> m_dialogueLocalization = new Dictionary<string, DialogueLocalization>();
    private readonly Dictionary<string, string> m_generalLocalization = new Dictionary<string, string>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetDialogue(string _locKey) => GetDialogueData(_locKey)?.Text ?? _locKey;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public DialogueLocalization GetDialogueData(string _locKey) =>
        _locKey != null && m_dialogueLocalization.TryGetValue(_locKey, out DialogueLocalization d) ? d : null;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetLoc(string _locKey) => TryGetLoc(_locKey, out string loc) ? loc : _locKey;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool TryGetLoc(string _locKey, out string _loc)
    {
        _loc = null;
        return _locKey != null && m_generalLocalization.TryGetValue(_locKey, out _loc);
    }
}

/// <summary>The panel over a talking person: which person's talk it shows.</summary>
public class VicinityDialoguePanel
{
    public string ShownNpcLocKey { get; private set; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ShowDialogue(string _npcLocKey) => ShownNpcLocKey = _npcLocKey;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void StopDialogue() => ShownNpcLocKey = null;
}

namespace Localizer
{
    /// <summary>A dialogue line's entry: its text and the voice, emotes and animations played with it.</summary>
    public class DialogueLocalization
    {
        private string m_key;
        private string m_text;
        private string m_uniqueAudioName;
        private string m_emoteTags;
        private List<string> m_animTags;

        /// <summary>The female variant and the translator's comment are not kept.</summary>
        public DialogueLocalization(string _key, string _text, string _femaleText, string _uniqueAudioName, string _emoteTags, string _comment, List<string> _animTags)
        {
            m_key = _key;
            m_text = _text;
            m_uniqueAudioName = _uniqueAudioName;
            m_emoteTags = _emoteTags;
            m_animTags = _animTags;
        }

        public string Text => m_text;
    }
}
