using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using SideLoader;
using NodeCanvas.Framework;
using NodeCanvas.DialogueTrees;

namespace VendavelRising {
    // makes building a dialogue tree less of a pain: no repeated
    // "graph.AddNode<...>()", no inspector setup, and the speaker lines
    // don't need to repeat who is speaking
    class TreeBuilder {
        // the reflected fields on DTNode, to copy the speaker of a line
        static readonly FieldInfo ActorName
            = AccessTools.Field(typeof(DTNode), "_actorName");
        /// <summary>
        /// Both fields must exist on DTNode: AccessTools.Field gives null for a missing name, and
        /// the constructor and Say use them without a check.
        /// </summary>
        static readonly FieldInfo ActorParameterID
            = AccessTools.Field(typeof(DTNode), "_actorParameterID");

        public readonly DialogueTreeExt Graph;

        readonly string _actorName;
        readonly string _actorParameterID;

        /// <summary>
        /// The speaker is read once here, so Say copies what speakerLine held at construction, not
        /// any later change to it.
        /// </summary>
        public TreeBuilder(DialogueTreeExt graph, DTNode speakerLine) {
            Graph = graph;
            // every line of the NPC speaks like its entry node
            _actorName = (string)ActorName.GetValue(speakerLine);
            _actorParameterID = (string)ActorParameterID.GetValue(speakerLine);
        }

        // NPC line
        public StatementNodeExt Say(string text) {
            var node = Graph.AddNode<StatementNodeExt>();
            node.statement = DialogueText.Auto(text);
            ActorName.SetValue(node, _actorName);
            ActorParameterID.SetValue(node, _actorParameterID);
            return node;
        }

        // player answers
        public MultipleChoiceNodeExt Answers(
                params MultipleChoiceNodeExt.Choice[] choices) {
            var node = Graph.AddNode<MultipleChoiceNodeExt>();
            node.availableChoices.AddRange(choices);
            return node;
        }

        public static MultipleChoiceNodeExt.Choice Choice(
                string text, ConditionTask condition = null) {
            // A null condition leaves the answer always offered.
            return new MultipleChoiceNodeExt.Choice(DialogueText.Auto(text)) {
                condition = condition
            };
        }

        // evaluates the condition and jumps to the yes or no output
        public ConditionNode If(Func<bool> test) {
            var node = Graph.AddNode<ConditionNode>();
            node.condition = new Check { Test = test };
            return node;
        }

        // runs a callback with the character
        public ActionNode Do(Action<Character> body) {
            var node = Graph.AddNode<ActionNode>();
            node.action = new Run { Body = body };
            return node;
        }

        public FinishNode End() {
            return Graph.AddNode<FinishNode>();
        }

        public void Connect(Node from, Node to) {
            // With -1 the link is appended after the source's existing outputs, so for Answers and
            // If nodes the order of Connect calls decides which choice or branch leads where.
            Graph.ConnectNodes(from, to, -1, -1);
        }

        // links a row of nodes through their first outputs
        public void Chain(params Node[] nodes) {
            // Fewer than two nodes connect nothing.
            for (int i = 0; i + 1 < nodes.Length; i++) {
                Graph.ConnectNodes(nodes[i], nodes[i + 1], -1, -1);
            }
        }

        // makes the talk local: every event activator under the holder
        // stops being network synced, then the holder is locked for the
        // speaker
        public static void LocalTalk(GameObject holder, string speakerKey) {
            // A null holder returns before TalkLock, so nothing is locked.
            if (holder == null) { return; }

            // true includes inactive children, so activators on disabled objects are changed too.
            foreach (var activator in holder.GetComponentsInChildren<
                    EventActivator>(true)) {
                for (
                        var type = activator.GetType();
                        type != null;
                        type = type.BaseType) {
                    // AccessTools.Field also finds inherited fields; the DeclaringType test waits
                    // for the class that declares the flag, sets it once and stops. An activator
                    // whose types lack the flag is left as it is.
                    var networkFlag = AccessTools.Field(
                        type, "m_isNetworkSynced");
                    if (networkFlag == null
                            || networkFlag.DeclaringType != type) {
                        continue;
                    }
                    networkFlag.SetValue(activator, false);
                    break;
                }
            }

            TalkLock.Add(holder, speakerKey);
        }

        // escapes the player's name tag
        public static string Tags(string text) {
            // Not idempotent: "Hi [PlayerName]" becomes "Hi [[PlayerName]]", and a second call
            // gives "Hi [[[PlayerName]]]".
            return text.Replace("[PlayerName]", "[[PlayerName]]");
        }
    }

    // the player carries an item in quantity
    class Carries : ConditionTask {
        public int ItemID;
        public int Count = 1;

        protected override bool OnCheck() {
            var player = CrockJoin.Instigator(this);
            return player != null
                && player.Inventory != null
                && player.Inventory.OwnsItem(ItemID, Count);
        }
    }

    class HasSilver : ConditionTask {
        /// <summary>
        /// Amount defaults to 0, so an unset Amount passes for any player with an inventory.
        /// </summary>
        public int Amount;

        protected override bool OnCheck() {
            var player = CrockJoin.Instigator(this);
            return player != null
                && player.Inventory != null
                && player.Inventory.AvailableMoney >= Amount;
        }
    }

    // true when the test passes
    class When : ConditionTask {
        public Func<bool> Test;

        protected override bool OnCheck() {
            // A missing Test counts as false.
            return Test != null && Test.Invoke();
        }
    }
}
