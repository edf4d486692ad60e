// Stand-in for the game's authored dialogue trees and text tables: builds them from the scene files and loc.txt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Localizer;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Actions;
using NodeCanvas.Tasks.Conditions;
using UnityEngine;

namespace Host
{
    internal static class Trees
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        private static Graph _tree;
        private static DialogueActor _actor;
        /// <summary>The current tree's nodes by their id in the file, and the links still to make once all are read.</summary>
        private static readonly Dictionary<string, Node> Nodes = new Dictionary<string, Node>();
        private static readonly List<Action> Links = new List<Action>();

        /// <summary>One line of loc.txt: "line KEY [voice=AUDIO] | text" in the dialogue table, "name KEY | text" in the general one.</summary>
        internal static void Loc(string line)
        {
            string[] halves = line.Split(new[] { " | " }, 2, StringSplitOptions.None);
            string[] head = halves[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string text = halves.Length > 1 ? halves[1] : "";
            string field = head[0] == "name" ? "m_generalLocalization" : "m_dialogueLocalization";
            var table = (IDictionary)typeof(LocalizationManager).GetField(field, Private).GetValue(LocalizationManager.Instance);
            string voice = head.Skip(2).Select(w => w.Split('=')).Where(kv => kv[0] == "voice").Select(kv => kv[1]).FirstOrDefault() ?? "";
            table[head[1]] = head[0] == "name" ? (object)text : new DialogueLocalization(head[1], text, text, voice, "", "", new List<string>());
        }

        /// <summary>"tree PATH | actor=NAME [loc=KEY]": a dialogue tree owned by the object at PATH, spoken by its actor NAME; the node lines after it fill it.</summary>
        internal static void Start(GameObject owner, Dictionary<string, string> args)
        {
            Finish();
            string actorName = args.TryGetValue("actor", out string a) ? a : owner.name;
            _actor = owner.GetComponent<DialogueActor>() ?? owner.AddComponent<DialogueActor>();
            _actor.SetName(actorName);
            if (args.TryGetValue("loc", out string key)) (owner.GetComponent<DialogueActorLocalize>() ?? owner.AddComponent<DialogueActorLocalize>()).LocKey = key;
            var tree = new DialogueTreeExt { name = owner.name };
            tree.actorParameters.Add(new DialogueTree.ActorParameter(actorName, _actor));
            owner.AddComponent<DialogueTreeController>().graph = _tree = tree;
        }

        /// <summary>"behaviour PATH": a behaviour tree of checks and actions run by the object at PATH; the node lines after it fill it.</summary>
        internal static void Behaviour(GameObject owner)
        {
            Finish();
            _actor = null;
            _tree = owner.AddComponent<BehaviourTreeOwner>().graph = new BehaviourTree { name = owner.name };
        }

        /// <summary>
        /// A node line of the current tree: "say ID SPEAKER KEY > NEXT", "ask ID KEY>NEXT[?COND] ...",
        /// "if ID COND > YES NO", "do ID ACTION > NEXT", "goto ID > TARGET", "end ID". The first node is where the talk starts.
        /// </summary>
        internal static bool Node(string kind, string[] w)
        {
            if (_tree == null || !new[] { "say", "ask", "if", "do", "goto", "end" }.Contains(kind)) return false;
            string id = w[0];
            int arrow = Array.IndexOf(w, ">");
            string[] args = (arrow < 0 ? w : w.Take(arrow).ToArray()).Skip(1).ToArray();
            string[] next = arrow < 0 ? new string[0] : w.Skip(arrow + 1).ToArray();
            DTNode node;
            switch (kind)
            {
                case "say":
                    var line = _tree.AddNode<StatementNodeExt>();
                    line.SetActorName(args[0] == "player" ? DTNode.INSTIGATOR : args[0]);
                    // A key of several words is the line's own text, without a key (the game's unlocalized lines).
                    line.statement = args.Length > 2 ? new Statement(string.Join(" ", args.Skip(1))) : new Statement("") { meta = args[1] };
                    node = line;
                    break;
                case "ask":
                    var ask = _tree.AddNode<MultipleChoiceNodeExt>();
                    foreach (string choice in args)
                    {
                        string[] parts = choice.Split(new[] { '?' }, 2);
                        string[] keyTo = parts[0].Split('>');
                        ask.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement("") { meta = keyTo[0] }) { condition = parts.Length > 1 ? Condition(parts[1]) : null });
                        next = next.Append(keyTo[1]).ToArray();
                    }
                    node = ask;
                    break;
                case "if": node = _tree.AddNode<ConditionNode>(); ((ConditionNode)node).condition = Condition(args[0]); break;
                case "do": node = _tree.AddNode<ActionNode>(); ((ActionNode)node).action = Action(args[0]); break;
                case "goto":
                    var jump = _tree.AddNode<GoToNode>();
                    Links.Add(() => typeof(GoToNode).GetField("_targetNode", Private).SetValue(jump, Nodes[next[0]]));
                    next = new string[0];
                    node = jump;
                    break;
                default: node = _tree.AddNode<FinishNode>(); break;
            }
            if (kind != "say") node.SetActorName(_actor?.name);
            Nodes[id] = node;
            foreach (string to in next) Links.Add(() => _tree.ConnectNodes(node, Nodes[to]));
            return true;
        }

        /// <summary>Makes the links of the tree read last; called at the next tree and at the end of the scene file.</summary>
        internal static void Finish()
        {
            foreach (Action link in Links) link();
            Links.Clear();
            Nodes.Clear();
            _tree = null;
        }

        /// <summary>
        /// "event:UID" (occurred), "expiry:UID:HOURS", "all:A+B" (a ConditionList of all), "any:A+B".
        /// </summary>
        private static ConditionTask Condition(string text)
        {
            string[] w = text.Split(new[] { ':' }, 2);
            switch (w[0])
            {
                case "event": return new Condition_QuestEventOccured { QuestEventRef = new QuestEventReference { EventUID = w[1] } };
                case "expiry":
                    string[] uidHours = w[1].Split(':');
                    return new Condition_CheckQuestEventExpiry { QuestEventRef = new QuestEventReference { EventUID = uidHours[0] }, ExpiryHours = int.Parse(uidHours[1]) };
                case "all":
                case "any":
                    return new ConditionList
                    {
                        checkMode = w[0] == "all" ? ConditionList.ConditionsCheckMode.AllTrueRequired : ConditionList.ConditionsCheckMode.AnyTrueSuffice,
                        conditions = w[1].Split('+').Select(Condition).ToList(),
                    };
                default: throw new FormatException("Unknown condition: " + text);
            }
        }

        /// <summary>
        /// "send:UID", "reward:SILVER[:ID*N,...]", "active:PATH:on|off|toggle" (the object at PATH in the scene),
        /// "shop:PATH" (the Merchant at PATH), "list:A+B" (an ActionList).
        /// </summary>
        private static ActionTask Action(string text)
        {
            string[] w = text.Split(new[] { ':' }, 2);
            switch (w[0])
            {
                case "send": return new SendQuestEvent { QuestEventRef = new QuestEventReference { EventUID = w[1] } };
                case "reward":
                    string[] parts = w[1].Split(':');
                    var reward = new GiveReward { SilverAmount = new BBParameter<int>(int.Parse(parts[0])) };
                    if (parts.Length > 1)
                        foreach (string item in parts[1].Split(','))
                        {
                            string[] idCount = item.Split('*');
                            var reference = new ItemReference();
                            typeof(ItemReference).GetField("m_itemID", Private).SetValue(reference, int.Parse(idCount[0]));
                            reward.ItemReward.Add(new ItemQuantity
                            {
                                Item = new BBParameter<ItemReference>(reference),
                                Quantity = new BBParameter<int>(idCount.Length > 1 ? int.Parse(idCount[1]) : 1),
                                TryToEquip = new BBParameter<bool>(false),
                            });
                        }
                    return reward;
                case "active":
                    int colon = w[1].LastIndexOf(':');
                    string mode = w[1].Substring(colon + 1);
                    return new SetObjectActive
                    {
                        overrideAgent = World.Make(w[1].Substring(0, colon).Replace('~', ' ')),
                        setTo = mode == "on" ? SetObjectActive.SetActiveMode.Activate : mode == "off" ? SetObjectActive.SetActiveMode.Deactivate : SetObjectActive.SetActiveMode.Toggle,
                    };
                case "shop": return new ShopDialogueAction { Merchant = new BBParameter<Merchant>(World.Make(w[1].Replace('~', ' ')).GetComponent<Merchant>()) };
                case "list": return new ActionList { actions = w[1].Split('+').Select(Action).ToList() };
                default: throw new FormatException("Unknown action: " + text);
            }
        }
    }
}
