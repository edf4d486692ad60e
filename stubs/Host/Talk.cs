// Stand-in for the game's dialogue screen: walks an NPC's dialogue tree, prints its lines and takes the player's answers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Localizer;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using UnityEngine;

namespace Host
{
    internal static class Talk
    {
        /// <summary>The most frames an action may run before the talk gives up on it.</summary>
        private const int MaxActionFrames = 600;
        /// <summary>The most nodes passed without a stop for the player, so a loop of checks ends.</summary>
        private const int MaxSteps = 1000;

        private static readonly FieldInfo VoiceField = typeof(DialogueLocalization).GetField("m_uniqueAudioName", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly VicinityDialoguePanel Panel = new VicinityDialoguePanel();
        private static DialogueTree _tree;
        private static MultipleChoiceNodeExt _asking;
        /// <summary>The indices of the answers on offer, in the order they were printed.</summary>
        private static readonly List<int> Offered = new List<int>();

        /// <summary>Starts the talk of the dialogue tree whose object, or one of its parents, has the name.</summary>
        internal static void Start(string name)
        {
            DialogueTreeController controller = UnityEngine.Object.FindObjectsOfType<DialogueTreeController>().FirstOrDefault(c => Named(c.transform, name) || c.GetComponent<DialogueActor>()?.name == name);
            if (controller == null) { Console.WriteLine("No one named " + name + " to talk to."); return; }
            // A person whose talk trigger is locked can't be talked to.
            InteractionTriggerBase trigger = controller.GetComponentInChildren<InteractionTriggerBase>(true);
            if (trigger != null && !trigger.enabled) { Console.WriteLine(name + " is busy talking."); return; }
            Run(controller, World.Player);
        }

        /// <summary>Runs the talk of a tree's owner with a character, as the game's dialogue screen does when an NPC is activated.</summary>
        internal static void Run(DialogueTreeController controller, Character instigator)
        {
            End();
            // The game runs the tree's instance, so the plug-in's postfixes graft onto the copy that is walked.
            if (!(controller.GetInstance() is DialogueTree tree)) { Console.WriteLine(controller.name + " has nothing to say."); return; }
            controller.blackboard.SetVariableValue("gInstigator", instigator ?? World.Player);
            tree.StartGraph(controller, controller.blackboard);
            _tree = tree;
            Panel.ShowDialogue(NpcKey(controller));
            Walk(tree.primeNode);
        }

        internal static void Choose(string arg)
        {
            if (_asking == null) { Console.WriteLine("Nothing to choose."); return; }
            // An answer is picked by its number, or by words of its text.
            if (!int.TryParse(arg, out int n))
                n = Offered.FindIndex(i => Text(_asking.availableChoices[i].statement).Contains(arg)) + 1;
            if (n < 1 || n > Offered.Count) { Console.WriteLine("Choose 1 to " + Offered.Count + ", or words of an answer."); return; }
            MultipleChoiceNodeExt asked = _asking;
            _asking = null;
            Walk(Next(asked, Offered[n - 1]));
        }

        private static void Walk(Node node)
        {
            for (int step = 0; step < MaxSteps; step++)
            {
                switch (node)
                {
                    case StatementNodeExt line:
                        Console.WriteLine(Speaker(line) + ": " + Text(line.statement));
                        node = Next(line, 0);
                        break;
                    case MultipleChoiceNodeExt choices:
                        Ask(choices);
                        return;
                    case ConditionNode check:
                        node = Next(check, check.condition == null || Check(check.condition) ? 0 : 1);
                        break;
                    case ActionNode act:
                        if (act.action != null && !Execute(act.action)) { End(); return; }
                        node = Next(act, 0);
                        break;
                    case GoToNode jump:
                        node = jump.targetNode;
                        break;
                    default:
                        // A finish node, or no way on.
                        End();
                        return;
                }
            }
            End();
        }

        private static void Ask(MultipleChoiceNodeExt node)
        {
            Offered.Clear();
            for (int i = 0; i < node.availableChoices.Count; i++)
            {
                ConditionTask condition = node.availableChoices[i].condition;
                if (condition == null || Check(condition)) Offered.Add(i);
            }
            if (Offered.Count == 0) { End(); return; }
            _asking = node;
            for (int n = 0; n < Offered.Count; n++) Console.WriteLine("  " + (n + 1) + ". " + Text(node.availableChoices[Offered[n]].statement));
        }

        private static bool Check(ConditionTask condition)
        {
            condition.SetOwnerSystem(_tree);
            return condition.CheckCondition(_tree.agent, _tree.blackboard);
        }

        /// <summary>Runs an action to its end, frame by frame while it runs; true when it succeeded.</summary>
        private static bool Execute(ActionTask action)
        {
            action.SetOwnerSystem(_tree);
            Status status = action.ExecuteAction(_tree.agent, _tree.blackboard);
            for (int i = 0; status == Status.Running && i < MaxActionFrames; i++)
            {
                Program.Frames(1);
                status = action.ExecuteAction(_tree.agent, _tree.blackboard);
            }
            return status == Status.Success;
        }

        private static void End()
        {
            _asking = null;
            if (_tree == null) return;
            _tree.Stop();
            _tree = null;
            Panel.StopDialogue();
            Console.WriteLine("(The talk ends.)");
        }

        private static Node Next(Node node, int output) => output < node.outConnections.Count ? node.outConnections[output].targetNode : null;

        private static bool Named(Transform t, string name)
        {
            for (; t != null; t = t.parent) if (t.name == name) return true;
            return false;
        }

        /// <summary>The key of the speaker's name: the nearest actor localization around the tree.</summary>
        private static string NpcKey(Component controller)
        {
            for (Transform t = controller.transform; t != null; t = t.parent)
            {
                DialogueActorLocalize localize = t.GetComponentInChildren<DialogueActorLocalize>(true);
                if (localize != null) return localize.LocKey;
            }
            return null;
        }

        private static string Speaker(DTNode node)
        {
            string name = node.actorName;
            if (name == DTNode.INSTIGATOR) return World.Player.Name;
            DialogueActor actor = _tree.actorParameters.FirstOrDefault(p => p.name == name)?.actor;
            return actor != null ? actor.name : LocalizationManager.Instance.GetLoc(name) ?? "?";
        }

        /// <summary>A line as the game's localization gives it: its key's text, else its own words.</summary>
        private static string Text(Statement statement)
        {
            if (statement == null) return "";
            string text = statement.text ?? "";
            if (!string.IsNullOrEmpty(statement.meta))
            {
                string loc = LocalizationManager.Instance.GetDialogue(statement.meta);
                if (loc != statement.meta) text = loc;
                // The voice the game plays with the line, when its entry names one.
                DialogueLocalization entry = LocalizationManager.Instance.GetDialogueData(statement.meta);
                if (entry != null && VoiceField.GetValue(entry) is string voice && voice.Length > 0) text += " (voice " + voice + ")";
            }
            return text.Replace("[[PlayerName]]", World.Player.Name).Replace("[PlayerName]", World.Player.Name);
        }
    }
}
