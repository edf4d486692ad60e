using System;
using System.Linq;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Conditions;
using UnityEngine;

namespace VendavelRising
{
    /// <summary>
    /// "Blood under the Sun" (the game's own quest): in the inn keepers'
    /// trees, the condition that waits for the quest's path to open also
    /// passes for briefed Vendavel members, and the Whitcombe talk is added.
    /// </summary>
    [HarmonyPatch(typeof(DialogueTreeController), "GetInstance")]
    internal static class ParallelQuests
    {
        private const string BloodSunLineKey = "OtherInns_BloodSun_01";
        private const string LevantLineKey = "LevantInn_BloodSun_01";
        private const string PathOpen = "bUCPtMJfwEeO6rc3khS3Gw";
        private const string LttF = "7011002";

        [HarmonyPostfix]
        private static void Postfix(Graph __result)
        {
            if (!(__result is DialogueTreeExt tree))
                return;

            try
            {
                // Either key marks an inn keeper's tree. TrimEnd tolerates trailing whitespace.
                bool bloodSun = tree.allNodes.OfType<StatementNodeExt>().Any(n =>
                    n.statement != null && n.statement.meta != null
                    && (n.statement.meta.TrimEnd() == BloodSunLineKey
                        || n.statement.meta.TrimEnd() == LevantLineKey));
                if (!bloodSun)
                    return;   // not an inn keeper's Blood under the Sun tree

                bool conditionAdded = false;
                bool talkAdded = false;
                foreach (ConditionNode node in tree.allNodes.OfType<ConditionNode>())
                {
                    if (!(node.condition is ConditionList list) || list.conditions == null)
                        continue;
                    // a node that already knows the Vendavel needs nothing
                    if (list.conditions.Any(c => c is When))
                        return;
                    // Only the first list checking PathOpen gets the new condition, because conditionAdded
                    // stops the rest.
                    if (conditionAdded || !list.conditions.Any(
                        c => c is Condition_QuestEventOccured q
                             && q.QuestEventRef != null
                             && q.QuestEventRef.EventUID == PathOpen))
                        continue;
                    Add(list, new When { Test = () => VendavelEvents.IsMember() && GatheringWinds.BriefingGiven() });
                    conditionAdded = true;
                }
                // The Whitcombe talk is tried even when the condition was not found.
                talkAdded = LevantScenes.InjectWhitcombeTalk(tree);
                VendavelRisingPlugin.Log.LogMessage("Blood under the Sun's inn talk: open to briefed Vendavel members "
                    + (conditionAdded ? "(added)" : "(NOT added: condition not found)") + ", the Whitcombe talk first while due in Berg "
                    + (talkAdded ? "(added)" : "(NOT added)") + ".");
            }
            catch (Exception e)
            {
                VendavelRisingPlugin.Log.LogError("Blood under the Sun's inn talk could not be changed: " + e);
            }
        }

        private static void Add(ConditionList list, ConditionTask condition)
        {
            list.conditions.Add(condition);

            // once initialActiveConditions has been filled, it gets the new
            // condition too
            if (HarmonyLib.AccessTools.Field(typeof(ConditionList), "initialActiveConditions")?.GetValue(list)
                is System.Collections.IList initial && initial.Count > 0)
                initial.Add(condition);
        }
    }
}
