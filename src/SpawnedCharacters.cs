using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;


namespace VendavelRising
{
    // What a spawned character is owed on top of the spawn itself: he must not be left
    // falling, and a guest must see the pose he was given.

    internal static class SpawnedCharacters
    {
        private static readonly FieldInfo Falling = HarmonyLib.AccessTools.Field(typeof(Character), "m_falling");

        // The pose we gave, by character, so a repeated cast of it can be shown again on a guest.
        private static readonly Dictionary<string, int> Posed = new Dictionary<string, int>();

        public static void Settle(Character character, Character.SpellCastType pose)
        {
            if (character == null) return;

            try
            {
                // NoFall is set even when the character is not falling at the moment.
                character.NoFall = true;
                if (Falling != null && Falling.GetValue(character) is bool falling && falling)
                {
                    Falling.SetValue(character, false);
                    if (character.Animator != null) character.Animator.SetBool("Falling", false);
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged; the pose below still goes ahead.
                VendavelRisingPlugin.Log.LogWarning(character.Name + ": could not stop the falling state: " + ex.Message);
            }

            // A guest casts the pose on his own side.
            if (pose != Character.SpellCastType.NONE && PhotonNetwork.isNonMasterClientInRoom)
                VendavelRisingPlugin.Instance.StartCoroutine(PoseOnGuest(character, pose));
        }

        private static IEnumerator PoseOnGuest(Character character, Character.SpellCastType pose)
        {
            // Real time, unaffected by time scale; after 60 seconds of loading the pose is
            // dropped.
            float giveUp = Time.realtimeSinceStartup + 60f;

            // If there is no level loader, the wait is skipped.
            while (NetworkLevelLoader.Instance != null
                   && (!NetworkLevelLoader.Instance.IsOverallLoadingDone || NetworkLevelLoader.Instance.IsGameplayLoading))
            {
                if (Time.realtimeSinceStartup > giveUp) yield break;
                yield return null;
            }

            // One extra frame after loading ends before touching the character.
            yield return null;

            // Unity's null check also catches a character destroyed while we waited.
            if (character == null) yield break;

            // Always animate, and start from a clean rebind.
            Animator animator = character.Animator;
            if (animator != null)
            {
                // So he keeps animating even when off camera.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.Rebind();
            }

            // Marks the call as our own so the postfix below ignores it; finally clears the mark
            // even if the cast throws.
            _ownCast = true;
            try
            {
                character.SendPerformSpellCastTrivial((int)pose);
            }
            finally
            {
                _ownCast = false;
            }

            // One step so the pose shows at once.
            if (animator != null) animator.Update(1f);

            // Keyed by UID text and overwritten by a later pose; entries are never removed.
            Posed[character.UID.ToString()] = (int)pose;

            VendavelRisingPlugin.Log.LogMessage(character.Name + " posed on this guest's screen (" + pose + ").");
        }

        private static bool _ownCast;

        // A cast of the pose this guest already gave the character is stepped on at once too.
        [HarmonyPatch(typeof(Character), "SendPerformSpellCastTrivial", new Type[] { typeof(int), typeof(string), typeof(int), typeof(int), typeof(float) })]
        internal static class SnapRepeatedPose
        {
            [HarmonyPostfix]
            private static void Postfix(Character __instance, int _spellCastTypeID)
            {
                // Only guests react, and never to the cast made in PoseOnGuest.
                if (_ownCast || __instance == null || !PhotonNetwork.isNonMasterClientInRoom) return;

                // Only a cast of the same pose this guest recorded for that character is snapped.
                if (!Posed.TryGetValue(__instance.UID.ToString(), out int pose) || pose != _spellCastTypeID) return;

                if (__instance.Animator != null) __instance.Animator.Update(1f);

                VendavelRisingPlugin.Log.LogMessage(__instance.Name + ": the host's pose cast snapped into place on this guest's screen.");
            }
        }
    }
}
