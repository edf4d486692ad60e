using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Localizer;
using NodeCanvas.DialogueTrees;

namespace VendavelRising
{
    /// <summary>
    /// Lines and names the mod wrote itself, registered in the game's own localization tables
    /// under keys of the mod's own, so the game's lookup finds them. A Statement carries its key in its meta.
    /// </summary>
    internal static class DialogueText
    {
        /// <summary>The key prefixes of an auto-keyed line and of a name.</summary>
        private const string LinePrefix = "prirabex.vendavel.dlg.";
        private const string NamePrefix = "prirabex.vendavel.name.";

        /// <summary>
        /// Every key given text through Key, auto lines included, so Ensure can put it back
        /// whenever the table lacks it.
        /// </summary>
        private static readonly Dictionary<string, string> Ours = new Dictionary<string, string>();

        // The game's localization tables, which are not public.
        private static readonly FieldInfo DialogueTable = AccessTools.Field(typeof(LocalizationManager), "m_dialogueLocalization");
        private static readonly FieldInfo GeneralTable = AccessTools.Field(typeof(LocalizationManager), "m_generalLocalization");
        private static ConstructorInfo _entryConstructor;
        /// <summary>
        /// Maps one of our keys to the game key whose voice data it borrows.
        /// </summary>
        private static readonly Dictionary<string, string> Voices = new Dictionary<string, string>();

        // ---- the game's lookups: each first makes sure one of our keys is registered ----

        [HarmonyPatch(typeof(LocalizationManager), "GetDialogue")]
        internal static class OnGetDialogue { [HarmonyPrefix] private static void Prefix(string _locKey) { DialogueText.Ensure(_locKey); } }

        /// <summary>
        /// Each prefix runs before the game reads its table, so a missing entry of ours is back in
        /// place when the original lookup runs.
        /// </summary>
        [HarmonyPatch(typeof(LocalizationManager), "GetDialogueData")]
        internal static class OnGetDialogueData { [HarmonyPrefix] private static void Prefix(string _locKey) { DialogueText.Ensure(_locKey); } }

        [HarmonyPatch(typeof(LocalizationManager), "GetLoc", new[] { typeof(string) })]
        internal static class OnGetLoc { [HarmonyPrefix] private static void Prefix(string _locKey) { DialogueText.Ensure(_locKey); } }

        [HarmonyPatch(typeof(LocalizationManager), "TryGetLoc")]
        internal static class OnTryGetLoc { [HarmonyPrefix] private static void Prefix(string _locKey) { DialogueText.Ensure(_locKey); } }

        /// <summary>
        /// Lets a line borrow the voice of a game line: its audio, emote and animation data are copied
        /// from <paramref name="vanillaKey"/>'s entry when the line is registered.
        /// </summary>
        public static void VoiceLike(Statement statement, string vanillaKey)
        {
            if (statement == null || string.IsNullOrEmpty(statement.meta)) return;
            Voices[statement.meta] = vanillaKey;
            // A line already registered is rebuilt at once so the borrowed voice applies.
            // Otherwise the voice applies when the line is first registered.
            if (Ours.TryGetValue(statement.meta, out string text)) PutLine(statement.meta, text);
        }

        /// <summary>
        /// A line keyed by its own text, so <see cref="Ensure"/> can register it again whenever the game asks for it.
        /// </summary>
        public static Statement Auto(string text) => Line(LinePrefix + Encode(text), text);

        /// <summary>A line registered under <paramref name="key"/> with the given words.</summary>
        public static Statement Line(string key, string text)
        {
            // meta holds the key. The table entry gets the raw text, while the statement gets the
            // text passed through TreeBuilder.Tags.
            return new Statement(TreeBuilder.Tags(text)) { meta = Key(key, text) };
        }

        /// <summary>A name registered in the general table, keyed by its own text.</summary>
        public static string Name(string name)
        {
            // Same encoding as Auto: "Hi" becomes the key prirabex.vendavel.name.SGk=. Equal text
            // always gives an equal key.
            string key = NamePrefix + Encode(name);
            PutName(key, name);
            return key;
        }

        /// <summary>Registers <paramref name="key"/> as carrying <paramref name="text"/>.</summary>
        public static string Key(string key, string text)
        {
            // Later text for the same key replaces the earlier text.
            Ours[key] = text;
            PutLine(key, text);
            return key;
        }

        /// <summary>Carries the text through the game's own lookup as the key itself.</summary>
        private static string Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        /// <summary>
        /// Returns null on malformed Base64, so Ensure registers nothing for such a key.
        /// </summary>
        private static string Decode(string encoded)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(encoded)); }
            catch { return null; }
        }

        /// <summary>Registers an auto-carried line or name the first time the game asks for it, else does nothing.</summary>
        private static void Ensure(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            // Prefixed keys carry their own text, so they can be rebuilt from the key alone even
            // without an entry in Ours.
            if (key.StartsWith(LinePrefix))
            {
                IDictionary table = Table(DialogueTable);
                // Registered only when missing, so an existing entry is not rebuilt on every
                // lookup.
                if (table != null && !table.Contains(key))
                {
                    string text = Decode(key.Substring(LinePrefix.Length));
                    if (text != null) PutLine(key, text);
                }
            }
            else if (key.StartsWith(NamePrefix))
            {
                IDictionary table = Table(GeneralTable);
                if (table != null && !table.Contains(key))
                {
                    string name = Decode(key.Substring(NamePrefix.Length));
                    if (name != null) PutName(key, name);
                }
            }
            else if (Ours.TryGetValue(key, out string text))
            {
                IDictionary table = Table(DialogueTable);
                if (table != null && !table.Contains(key)) PutLine(key, text);
            }
        }

        /// <summary>
        /// Null before LocalizationManager exists or when the field is missing; callers then store
        /// nothing.
        /// </summary>
        private static IDictionary Table(FieldInfo field) => LocalizationManager.Instance == null || field == null ? null : field.GetValue(LocalizationManager.Instance) as IDictionary;

        private static void PutLine(string key, string text)
        {
            try
            {
                IDictionary table = Table(DialogueTable);
                // With no table yet nothing is stored here; Ensure adds the line on its first
                // lookup.
                if (table == null) return;
                // Cached after the first search, and chosen by its parameter count alone.
                if (_entryConstructor == null) _entryConstructor = typeof(DialogueLocalization).GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(c => c.GetParameters().Length == 7);
                if (_entryConstructor == null)
                {
                    VendavelRisingPlugin.Log.LogError("Dialogue text: the game's dialogue entry could not be built; guests will not see our lines.");
                    return;
                }
                // The entry is built from its seven-argument constructor; a line with a borrowed voice
                // gets the game line's audio, emote and animation data copied across.
                Type animTags = _entryConstructor.GetParameters()[6].ParameterType;
                // Arguments are the key, the text twice, three empty strings, and a fresh instance
                // of the seventh parameter's type.
                object entry = _entryConstructor.Invoke(new object[] { key, text, text, "", "", "", Activator.CreateInstance(animTags) });
                // The voice is copied only if the game key is already in the table at this moment.
                if (Voices.TryGetValue(key, out string voiceKey) && table.Contains(voiceKey))
                {
                    object vanilla = table[voiceKey];
                    foreach (string f in new[] { "m_uniqueAudioName", "m_emoteTags", "m_animTags" })
                    {
                        FieldInfo field = AccessTools.Field(typeof(DialogueLocalization), f);
                        if (field != null) field.SetValue(entry, field.GetValue(vanilla));
                    }
                }
                // Overwrites any earlier entry under this key.
                table[key] = entry;
            }
            catch (Exception e) { VendavelRisingPlugin.Log.LogError("Dialogue text: a line could not be registered: " + e.Message); }
        }

        private static void PutName(string key, string name)
        {
            try
            {
                IDictionary table = Table(GeneralTable);
                if (table != null) table[key] = name;
            }
            catch (Exception e) { VendavelRisingPlugin.Log.LogError("Dialogue text: a name could not be registered: " + e.Message); }
        }
    }
}
