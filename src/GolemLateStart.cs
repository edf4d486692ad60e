using HarmonyLib;
using UnityEngine.SceneManagement;

namespace VendavelRising
{
    // Condition_QuestEventOccured.OnCheck: inside a tree that also reads the golem quest's start
    // event, the check for the first quest being done passes for a member once Gathering Winds is over.
    [HarmonyPatch(typeof(NodeCanvas.Tasks.Conditions.Condition_QuestEventOccured), "OnCheck")]
    internal static class GolemLateStart
    {
        private const string DoneQuest1 = "HbTd6ustoU-VhQeidJcAEw";

        // The event that starts the golem quest; a tree reading it is the golem tree.
        private const string GolemStarts = "dPxmTUXaSUK8K7ZFCDhBFQ";

        // Result per graph, memoised weakly.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> GolemTrees =
            new System.Runtime.CompilerServices.ConditionalWeakTable<object, object>();
        /// <summary>
        /// The table needs reference-type values, so these two sentinels stand for true and false
        /// and are compared by reference.
        /// </summary>
        private static readonly object Yes = new object();
        private static readonly object No = new object();

        [HarmonyPostfix]
        private static void Postfix(NodeCanvas.Tasks.Conditions.Condition_QuestEventOccured __instance, ref bool __result)
        {
            // Only a failed check of the first-quest event is changed; a passing result, or a
            // check of any other event, keeps the game's own answer.
            if (__result || __instance.QuestEventRef == null || __instance.QuestEventRef.EventUID != DoneQuest1)
                return;

            // The tree that holds the check.
            var tree = __instance.ownerSystem;
            // The tree test comes before the quest-state test because IsGolemTree is memoised per
            // graph, so after its first scan it is a single lookup.
            if (tree == null || !IsGolemTree(tree))
                return;

            if (!VendavelEvents.IsMember() || !GatheringWinds.QuestOver())
                return;
            __result = true;

            // Logged once per scene.
            var scene = SceneManager.GetActiveScene();
            // Scene handles differ per load, so loading the same scene again logs again.
            if (_loggedScene != scene.handle)
            {
                _loggedScene = scene.handle;
                SceneLog.Info($"Rust and Vengeance: Harmattan's golem tree reads Gathering Winds' end as the first quest done (scene {scene.name}).");
            }
        }

        private static int _loggedScene = -1;

        // Whether any node of the tree checks the golem start, through nested condition lists.
        private static bool IsGolemTree(object system)
        {
            // Each graph is scanned once. The weak table drops an entry when its graph is
            // collected, so scene changes need no clearing here.
            if (GolemTrees.TryGetValue(system, out var cached))
                return cached == Yes;
            var qualifies = false;
            // Only nodes that hold a task count. An action task becomes null through the "as" cast
            // and is skipped.
            if (system is NodeCanvas.Framework.Graph graph && graph.allNodes != null)
                foreach (NodeCanvas.Framework.Node node in graph.allNodes)
                    if (node is NodeCanvas.Framework.ITaskAssignable holder && Reads(holder.task as NodeCanvas.Framework.ConditionTask, GolemStarts))
                    {
                        qualifies = true;
                        break;
                    }
            GolemTrees.Add(system, qualifies ? Yes : No);
            return qualifies;
        }

        private static bool Reads(NodeCanvas.Framework.ConditionTask condition, string uid)
        {
            if (condition == null)
                return false;
            if (condition is NodeCanvas.Tasks.Conditions.Condition_QuestEventOccured occurred)
                return occurred.QuestEventRef != null && occurred.QuestEventRef.EventUID == uid;
            if (condition is NodeCanvas.Framework.ConditionList list && list.conditions != null)
                foreach (NodeCanvas.Framework.ConditionTask nested in list.conditions)
                    if (Reads(nested, uid))
                        return true;
            return false;
        }
    }
}
