/*
 * Harmony patches that act for players holding the mod's joined event: they refuse vanilla quest
 * 7011004 when it is received, keep the Cierzo warning event from reading as expired, and wrap
 * listed vanilla dialogue answers in HiddenForMembers. None of the patches stores membership. Each
 * one reads it through VendavelEvents.IsMember when it runs. The answer wrapper runs its test only
 * when the choice is evaluated, so an answer can appear or disappear as membership changes after
 * the tree instance was built.
 */
using System;
using System.Linq;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Conditions;

namespace VendavelRising {
    // keeps vanilla Vendavel content away from players who joined
    // through the mod
    static class VanillaQuestLock {
        // line keys of the vanilla answers hidden from members.
        // TrimEnd because the keys may carry trailing whitespace
        static readonly string[] HiddenChoiceKeys = {
            "Player_Burac_Vendavel_a_10"
        };

        [HarmonyPatch(typeof(CharacterQuestKnowledge), "ReceiveQuest")]
        internal static class RefuseQuest {
            /// <summary>
            /// Returning false from a Harmony prefix skips ReceiveQuest, so the original method
            /// never gets the quest; returning true lets it run unchanged.
            /// </summary>
            [HarmonyPrefix]
            static bool Prefix(int _questID) {
                if (_questID != VendavelEvents.VanillaVendavelQuest
                        || !VendavelEvents.IsMember()) {
                    return true;
                }
                VendavelRisingPlugin.Log.LogMessage(
                    "Vanilla's Vendavel quest (7011004) refused: the player "
                    + "is a Vendavel member.");
                return false;
            }
        }

        // for members, Rissa's Cierzo warning never counts as expired
        [HarmonyPatch(typeof(Condition_CheckQuestEventExpiry), "OnCheck")]
        internal static class RissaWarnNeverExpires {
            [HarmonyPostfix]
            static void Postfix(
                    Condition_CheckQuestEventExpiry __instance,
                    ref bool __result) {
                // Only a true result is turned to false. A condition that is already false stays
                // false, and checks for other events pass through untouched.
                if (__result
                        && __instance.QuestEventRef != null
                        && __instance.QuestEventRef.EventUID
                            == VendavelEvents.RissaWarnCierzo
                        && VendavelEvents.IsMember()) {
                    __result = false;
                }
            }
        }

        // wraps the condition of every hidden answer in each dialogue tree
        // instance, keeping whatever condition the answer already had
        [HarmonyPatch(typeof(DialogueTreeController), "GetInstance")]
        internal static class HideChoices {
            [HarmonyPostfix]
            static void Postfix(Graph __result) {
                var tree = __result as DialogueTreeExt;
                if (tree == null) { return; }

                try {
                    foreach (var choice in tree.allNodes
                            .OfType<MultipleChoiceNodeExt>()
                            .SelectMany(n => n.availableChoices)) {
                        var key = choice.statement?.meta?.TrimEnd();
                        // The HiddenForMembers test keeps a choice from being wrapped twice if a
                        // later run of this postfix sees the same choice again.
                        if (string.IsNullOrEmpty(key)
                                || choice.condition is HiddenForMembers
                                || !HiddenChoiceKeys.Contains(key)) {
                            continue;
                        }
                        choice.condition =
                            new HiddenForMembers { Inner = choice.condition };
                        VendavelRisingPlugin.Log.LogMessage(
                            $"Answer '{key}' hidden for Vendavel members.");
                    }
                } catch (Exception ex) {
                    // An exception here is logged and swallowed, so GetInstance still returns its
                    // tree.
                    VendavelRisingPlugin.Log.LogError(
                        "Hiding vanilla Vendavel answers failed: " + ex);
                }
            }
        }
    }

    // false for members, otherwise the wrapped condition decides
    internal class HiddenForMembers : ConditionTask {
        public ConditionTask Inner;
        protected override bool OnCheck() {
            if (VendavelEvents.IsMember()) {
                return false;
            }
            // When there is no wrapped condition, the answer is shown to non-members.
            return Inner == null
                || Inner.CheckCondition(agent, blackboard);
        }
    }
}
