using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VendavelRising
{
    /// <summary>
    /// A standing figure's voice: the name key his lines are spoken under and, if given, the game
    /// voice he borrows. While the dialogue panel is up with that name key, he speaks: he turns to
    /// the one he talks to, in the borrowed voice.
    /// </summary>
    internal static class Voices
    {
        private sealed class Voice { public GameObject Figure; public string Key; public string Borrowed; }

        private static readonly List<Voice> All = new List<Voice>();

        public static void Speak(GameObject figure, string nameKey, string voice)
        {
            if (figure == null || string.IsNullOrEmpty(nameKey)) return;
            Unspeak(figure);
            // Trimmed, as the panel's name key is.
            All.Add(new Voice { Figure = figure, Key = nameKey.Trim(), Borrowed = voice });
            foreach (DialogueActorLocalize localize in figure.GetComponentsInChildren<DialogueActorLocalize>(true)) localize.LocKey = nameKey;
        }

        public static void Unspeak(GameObject figure)
        {
            // Figures already gone are dropped too.
            All.RemoveAll(v => v.Figure == null || v.Figure == figure);
        }

        [HarmonyPatch(typeof(VicinityDialoguePanel), "ShowDialogue")]
        internal static class OnShow
        {
            [HarmonyPostfix]
            private static void Postfix(string _npcLocKey)
            {
                if (string.IsNullOrEmpty(_npcLocKey)) return;
                Character listener = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
                foreach (Voice v in All)
                {
                    if (v.Figure == null || v.Key != _npcLocKey.Trim()) continue;
                    if (listener != null)
                    {
                        Vector3 to = listener.transform.position - v.Figure.transform.position;
                        to.y = 0f;
                        if (to.sqrMagnitude > 0.01f) v.Figure.transform.rotation = Quaternion.LookRotation(to);
                    }
                    SceneLog.Detail(v.Figure.name + " speaks as " + v.Key + (v.Borrowed != null ? " in the voice of " + v.Borrowed : "") + ".");
                }
            }
        }
    }
}
