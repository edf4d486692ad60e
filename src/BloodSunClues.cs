/*
 * The patch lets one clue object stay shown while every other use of the node task runs as usual.
 * The prefix swaps the mode for that single run, and the postfix puts it back.
 */
using HarmonyLib;
using NodeCanvas.Tasks.Actions;
using UnityEngine;

namespace VendavelRising
{
    // Blood under the Sun: where the scripts hide the clue note, a briefed member who has read
    // the timer sees it shown instead.
    [HarmonyPatch(typeof(SetObjectActive), "OnExecute")]
    internal static class BloodSunClues
    {
        private const string ClueName = "FraticideNote";
        private const string FraticideTimer = "kosJVi3DhU-qUk2s3_6C2Q";

        [HarmonyPrefix]
        private static void Prefix(SetObjectActive __instance, out bool __state)
        {
            // Left false on every early return, so the postfix only undoes a swap this prefix
            // made.
            __state = false;
            if (__instance.setTo != SetObjectActive.SetActiveMode.Deactivate) return;
            Transform t = __instance.agent;
            if (t == null || t.name != ClueName) return;
            // Shown only when all three hold: membership, the briefing and the timer event read.
            if (!VendavelEvents.IsMember() || !GatheringWinds.BriefingGiven() || !VendavelEvents.Has(FraticideTimer)) return;
            __instance.setTo = SetObjectActive.SetActiveMode.Activate;
            __state = true;
            // Keyed on the scene handle, so the message is logged once per loaded scene rather
            // than each time the task runs.
            int scene = t.gameObject.scene.handle;
            if (_loggedScene != scene)
            {
                _loggedScene = scene;
                SceneLog.Info("Blood under the Sun: the clue is shown for a briefed member (scene " + t.gameObject.scene.name + ").");
            }
        }

        [HarmonyPostfix]
        private static void Postfix(SetObjectActive __instance, bool __state)
        {
            if (!__state) return;
            // The task instance is shared by later runs, and each run must start from its original
            // Deactivate mode.
            __instance.setTo = SetObjectActive.SetActiveMode.Deactivate;
        }

        private static int _loggedScene = -1;
    }
}
