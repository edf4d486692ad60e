using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;

namespace VendavelRising
{
    /// The gatekeeper, for recruits: after his answer to 'join your crew', a recruit hears where
    /// Captain Rospa is and the way to him is opened.
    ///
    /// The answer is found by its key when the dialogue tree is instanced. Everyone else goes on as
    /// before.
    [HarmonyPatch(typeof(DialogueTreeController), nameof(DialogueTreeController.GetInstance))]
    internal static class GatekeeperDoor
    {
        private const string JoinCrewKey = "Player_GateKeeper_Vendavel_b_01";

        /// The event set for a recruit who has been told the way to Captain Rospa.
        private const string RospaDoor = "oXPcm_C-TE-LyKsfCntXnw";

        /// The gatekeeper's extra line for a recruit.
        private const string RecruitLine = "And Captain Rospa will want a look at you too. He is in the training room, go left, then right, then up the stairs. Taspo!";
        /// <summary>
        /// Private fields copied by reflection. If a field is missing, the use in Inject throws,
        /// and Postfix catches and logs it.
        /// </summary>
        private static readonly FieldInfo ActorName = AccessTools.Field(typeof(DTNode), "_actorName");
        private static readonly FieldInfo ActorParameterID = AccessTools.Field(typeof(DTNode), "_actorParameterID");

        /// Whether the player is a recruit who may join.
        internal static bool Recruiting() { return VendavelEvents.Has("prirabex.vendavel.init.crockmet") && VendavelEvents.CanJoin(); }

        [HarmonyPostfix]
        private static void Postfix(Graph __result)
        {
            // Every dialogue tree that is instanced passes through here; anything that is not a
            // DialogueTreeExt is left alone.
            if (!(__result is DialogueTreeExt graph)) return;
            try
            {
                foreach (MultipleChoiceNodeExt mc in graph.allNodes.OfType<MultipleChoiceNodeExt>())
                {
                    for (int i = 0; i < mc.availableChoices.Count; i++)
                    {
                        MultipleChoiceNodeExt.Choice c = mc.availableChoices[i];
                        // Matched by the statement's meta key with trailing whitespace removed,
                        // not by its text.
                        if (c.statement == null || c.statement.meta == null || c.statement.meta.TrimEnd() != JoinCrewKey) continue;
                        // Stops a second wrapper on an already patched tree. Only the first
                        // matching choice is ever used.
                        if (c.condition is ShownForRecruits) return; // already patched
                        Inject(graph, mc, i, c);
                        return;
                    }
                }
            }
            catch (Exception e) { VendavelRisingPlugin.Log.LogError("The gatekeeper's door for recruits could not be added: " + e); }
        }

        private static void Inject(DialogueTreeExt graph, MultipleChoiceNodeExt answers, int index, MultipleChoiceNodeExt.Choice choice)
        {
            // A choice's index is also the index of its out connection. The chain must run reply,
            // action, next node, or nothing is changed.
            StatementNodeExt speaker = index < answers.outConnections.Count ? answers.outConnections[index].targetNode as StatementNodeExt : null;
            ActionNode open = speaker != null && speaker.outConnections.Count > 0 ? speaker.outConnections[0].targetNode as ActionNode : null;
            Node done = open != null && open.outConnections.Count > 0 ? open.outConnections[0].targetNode : null;
            if (speaker == null || open == null || done == null)
            {
                VendavelRisingPlugin.Log.LogWarning("The gatekeeper's 'join your crew' answer does not lead to reply, unlock, end as read in vanilla; recruits' door not added.");
                return;
            }

            // The answer's own check still applies to everyone else.
            choice.condition = new ShownForRecruits { Inner = choice.condition };

            // A ConditionNode follows its first connection when the check is true and its second
            // when false, so the order of the two ConnectNodes calls from split matters.
            ConditionNode split = graph.AddNode<ConditionNode>();
            split.condition = new Check { Test = Recruiting };

            StatementNodeExt door = graph.AddNode<StatementNodeExt>();
            door.statement = DialogueText.Auto(RecruitLine);
            DialogueText.VoiceLike(door.statement, "OtherInns_BloodSun_07");
            // The line takes the actor of the gatekeeper's reply, so he is the one who speaks it.
            ActorName.SetValue(door, ActorName.GetValue(speaker));
            ActorParameterID.SetValue(door, ActorParameterID.GetValue(speaker));

            ActionNode unlock = graph.AddNode<ActionNode>();
            unlock.action = new Run { Body = _ => VendavelEvents.Set(RospaDoor) };

            // The old link from the action to the next node goes first, so the action leads only
            // to the split.
            graph.RemoveConnection(open.outConnections[0], true);
            graph.ConnectNodes(open, split);   // after the gatekeeper's reply and its action
            graph.ConnectNodes(split, door);        // a recruit: the extra line, then the unlock
            graph.ConnectNodes(split, done);   // anyone else: as before
            graph.ConnectNodes(door, unlock);
            graph.ConnectNodes(unlock, done);

            // The answer's number is counted from 1.
            VendavelRisingPlugin.Log.LogMessage("Gatekeeper's 'join your crew' answer opened to recruits (answer " + (index + 1) + ").");
        }
    }

    /// Shown to recruits; everyone else gets what the condition was before.
    internal class ShownForRecruits : ConditionTask
    {
        public ConditionTask Inner;
        protected override bool OnCheck()
        {
            // A recruit always sees the choice, whatever its original condition.
            if (GatekeeperDoor.Recruiting()) return true;
            // Anyone else sees the choice only if its original condition passes or it had none.
            return Inner == null || Inner.CheckCondition(agent, blackboard);
        }
    }
}
