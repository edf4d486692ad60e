using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx.Logging;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Actions;
using UnityEngine;

namespace VendavelRising
{
    /// <summary>
    /// Crock's side of the Initiation, grafted onto his conversation when it is built.
    /// He owns the approach: the join answer → his introduction → his favour → the others are inside.
    /// He also owns a FAVOUR (fetch two bottles of Gaberry Wine and a meat stew), done as a
    /// greeting answer that only appears while it is still open, tells the player who is still left
    /// to say yes (Balira, Rospa), and once all three agreed asks for the pledge himself.
    /// </summary>
    [HarmonyPatch(typeof(DialogueTreeController), "GetInstance")]
    internal static class CrockJoin
    {
        /// <summary>
        /// Matched exactly against the name of the controller's own object or any of its parents.
        /// </summary>
        private const string OwnerName = "UNPC_CrockABourrin_Vendavel";

        // ---- Crock's favour item ids ----
        internal const int GaberryWine = 4100590; // Gaberry Wine
        internal const int MeatStew = 4100220;    // Meat Stew

        // ---- the Initiation's event keys ----
        private const string Started = "prirabex.vendavel.init.started";
        /// <summary>
        /// Set here by the introduction (crockmet, crockasked) and by the favour (crockdone).
        /// Rospa's and Balira's keys are only read in this file.
        /// </summary>
        private const string CrockMet = "prirabex.vendavel.init.crockmet";
        private const string CrockAsked = "prirabex.vendavel.init.crockasked";
        private const string CrockDone = "prirabex.vendavel.init.crockdone";
        private const string RospaDone = "prirabex.vendavel.init.rospadone";
        private const string BaliraDone = "prirabex.vendavel.init.baliradone";

        // ---- player lines ----
        private const string AnswerJoin = "I want to join the Vendavel.";
        private const string AnswerFavour = "About your wine and stew...";
        private const string AnswerGive = "(Give 2 Gaberry Wine and 1 Meat Stew)";
        private const string AnswerStillLooking = "I'm still looking.";
        private const string AnswerDecline = "I need to think this over.";
        private const string AnswerPledge = "I pledge myself to the Vendavel.";

        // ---- Crock's lines ----
        private const string C1 = "Join us? HAH! Most folk come through that gate in chains, and here you are askin' nicely!";
        private const string C2 = "Out here nobody cares about your bloodline or your Blood Price. You take what you need, you drink what you want, and you stand by your own. That's the only law in Vendavel.";
        private const string C3 = "But it ain't just up to me. Balira, Rospa and me, we all gotta say yes. Do each of us a favour, and we'll see what you're made of.";
        private const string C4 = "Me first! Bring me <color=#00CCFF><b>2 bottles of Gaberry Wine</b></color> and a <color=#00CCFF><b>Meat Stew</b></color>. Ain't nothin' better than a fight with a belly full of good wine!";
        private const string C5 = "The others are inside. Tell the keeper at the door you wanna join the crew, and he'll let ya in. Just don't go wanderin' into the prison!";
        private const string C6 = "Where's my wine? A man can't fight on an empty belly!";                       // a nag until he's paid
        private const string C8 = "*sniff* *sniff* HAH! That's the good stuff! ...You're alright, [PlayerName]. You got my vote!"; // the favour done
        private const string C9 = "Ya still need Balira and Rospa to say yes. Go on, get in there!";
        private const string C9a = "Just the witch left now. Go sweet-talk Balira, and mind she don't curse ya!";
        private const string C9b = "Just the pirate left now. Rospa's in the training room. Don't let him stick ya!";
        private const string C10 = "So the witch and the pirate both said yes, huh? HAH! Never thought I'd see the day.";

        // ---- his own final ask, now that both others agreed ----
        private const string CrockQuestion = "So, [PlayerName], will ya pledge yourself to the Vendavel, and fight with us 'til every tribe in Aurai has to reckon with us?";
        private const string CrockDecline  = "Bah! Suit yourself. If ya change your mind, the gate's open.";
        private const string Thought = "(This is a turning point in my life... <color=#00CCFF><b>Am I certain I wish to pledge my life to the Vendavel</b></color>?)";
        private const string CrockWelcome = "HAH! Then it's done! Welcome to the Vendavel, [PlayerName]. As of now you're one of us, a raider!";
        private const string C11 = "Go get yourself settled in, raider. In a few days Balira'll want a word with ya. She's the brains of this outfit... don't tell her I said so. HAH!";

        // ---- the speaker fields of a dialogue node, copied from Crock's own line onto the new ones ----
        private static readonly FieldInfo ActorName = AccessTools.Field(typeof(DTNode), "_actorName");
        private static readonly FieldInfo ActorParameterID = AccessTools.Field(typeof(DTNode), "_actorParameterID");

        /// <summary>
        /// Runs on every GetInstance call, so Inject must cope with a graph it has already
        /// extended. The check on the join answer below handles that.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(DialogueTreeController __instance, Graph __result)
        {
            // Only extended dialogue trees are handled. Any other graph is returned untouched.
            if (__instance == null || !(__result is DialogueTreeExt graph)) return;
            if (!IsCrock(__instance)) return;
            // Any failure is logged here, including a DTNode field that reflection did not find.
            // The game still gets its graph, just without the new answers.
            try { Inject(graph); }
            catch (Exception e) { VendavelRisingPlugin.Log.LogError("Crock's join answer could not be added: " + e); }
        }

        private static bool IsCrock(DialogueTreeController controller)
        {
            // Walking up the parents lets a controller on Crock's named object, or anywhere below
            // it, count.
            for (var t = controller.transform; t != null; t = t.parent)
                if (t.name == OwnerName) return true;
            return false;
        }

        private static void Inject(DialogueTreeExt graph)
        {
            // Ctx is a struct passed by ref so every helper sees the actor fields filled in below.
            // crockName and crockParam must be set before the first Line call, because Line copies
            // them onto each node.
            Ctx b = default;
            b.graph = graph;

            MultipleChoiceNodeExt greeting = FindGreeting(b.graph);
            if (greeting == null)
            {
                VendavelRisingPlugin.Log.LogWarning("Crock's greeting answers not found (no node after 'Crock met'); join answer not added.");
                return;
            }
            // A graph that already has the join answer was extended before. Leaving it alone keeps
            // the answers from doubling.
            if (greeting.availableChoices.Any(c => c.statement != null && c.statement.text == AnswerJoin)) return;

            // The speaker actor is recovered from Crock's own line that leads into the greeting answers,
            // so every new line is attributed to him.
            StatementNodeExt crock = greeting.inConnections.Select(c => c.sourceNode).OfType<StatementNodeExt>().FirstOrDefault();
            if (crock == null)
            {
                VendavelRisingPlugin.Log.LogWarning("Crock's own line before his greeting answers not found; join answer not added.");
                return;
            }
            // If either DTNode field was not found, reading it throws, and the Postfix catch logs
            // it.
            b.crockName = (string)ActorName.GetValue(crock);
            b.crockParam = (string)ActorParameterID.GetValue(crock);

            // A ConditionNode takes its true branch from its first ConnectNodes call and its false
            // branch from its second. The order of the connection calls below therefore decides
            // the routing.
            ConditionNode met = Check(() => VendavelEvents.Has(CrockMet), ref b);
            ConditionNode done = Check(() => VendavelEvents.Has(CrockDone), ref b);
            ConditionNode allDone = Check(() => VendavelEvents.Has(CrockDone) && VendavelEvents.Has(RospaDone) && VendavelEvents.Has(BaliraDone), ref b);

            // First meeting: his introduction and his favour, then he sends the player inside.
            StatementNodeExt title = Line(C1, ref b);
            StatementNodeExt greet = Line(C2, ref b);
            StatementNodeExt parole = Line(C3, ref b);
            StatementNodeExt intro = Line(C4, ref b);
            // This is recorded only after C4 is shown, so a player who leaves during the
            // introduction hears it again. Once set, CrockFavourWaiting turns true, and the
            // greeting offers the favour answer instead of the join answer.
            ActionNode markAsked = Run(_ => VendavelEvents.Set(Started, CrockMet, CrockAsked), ref b);
            StatementNodeExt direction = Line(C5, ref b);
            FinishNode leftEarly = b.graph.AddNode<FinishNode>();
            Chain(new Node[] { title, greet, parole, intro, markAsked, direction, leftEarly }, ref b);

            // He is still waiting for his favour. The give answer is only offered while the player
            // actually carries the wine and the stew.
            StatementNodeExt waiting = Line(C6, ref b);
            // Choice order fixes the branch. The first choice follows this node's first connection
            // (to take), the second follows the next one (to rewardDone).
            MultipleChoiceNodeExt choices = Choices(new[] { Choice(AnswerGive, new CarriesCrocksFavour()), Choice(AnswerStillLooking) }, ref b);
            ActionNode take = Run(GiveCrocksFavour, ref b);
            StatementNodeExt reward = Line(C8, ref b);
            FinishNode rewardDone = b.graph.AddNode<FinishNode>();

            Chain(new Node[] { waiting, choices }, ref b);
            b.graph.ConnectNodes(choices, take);
            // "Still looking" ends the conversation with nothing changed.
            b.graph.ConnectNodes(choices, rewardDone);
            // After paying, the conversation goes straight into the all-agreed check. A player who
            // already has Rospa's and Balira's yes hears the pledge at once.
            Chain(new Node[] { take, reward, allDone }, ref b);

            // Now that his favour is done, the other two are checked: while either still hasn't
            // answered, Crock tells the player who is left.
            ConditionNode needRospa = Check(() => VendavelEvents.Has(RospaDone), ref b);
            ConditionNode needBalira = Check(() => VendavelEvents.Has(BaliraDone), ref b);
            StatementNodeExt bothLeft = Line(C9, ref b);
            StatementNodeExt baliraLeft = Line(C9a, ref b);
            StatementNodeExt rospaLeft = Line(C9b, ref b);
            FinishNode carried = b.graph.AddNode<FinishNode>();
            b.graph.ConnectNodes(needRospa, baliraLeft); // Rospa done: only Balira left
            b.graph.ConnectNodes(needRospa, needBalira); // Rospa not done: check Balira
            b.graph.ConnectNodes(needBalira, rospaLeft); // Balira done: only Rospa left
            b.graph.ConnectNodes(needBalira, bothLeft);  // neither done

            Chain(new Node[] { bothLeft, carried }, ref b);
            b.graph.ConnectNodes(baliraLeft, carried);
            b.graph.ConnectNodes(rospaLeft, carried);

            // All three agreed: Crock asks for the pledge himself.
            StatementNodeExt allAgreed = Line(C10, ref b);

            StatementNodeExt ask = Line(CrockQuestion, ref b);
            // Decline comes first and pledge second; the two connections below follow that order.
            MultipleChoiceNodeExt pledge = Choices(new[] { Choice(AnswerDecline), Choice(AnswerPledge) }, ref b);
            StatementNodeExt goodbye = Line(CrockDecline, ref b);
            FinishNode aside = b.graph.AddNode<FinishNode>();

            // Built without Line so it carries no actor fields: this is the player's thought, not
            // Crock's line.
            StatementNodeExt turning = b.graph.AddNode<StatementNodeExt>();      // the player's own thought before the pledge
            turning.statement = DialogueText.Auto(Thought);
            // The same two answers again. Declining here also ends on CrockDecline.
            MultipleChoiceNodeExt afterThought = Choices(new[] { Choice(AnswerDecline), Choice(AnswerPledge) }, ref b);
            ActionNode join = b.graph.AddNode<ActionNode>();
            // JoinAction needs no player, so a Run node is not used here.
            join.action = new JoinAction();
            StatementNodeExt welcome = Line(CrockWelcome, ref b);
            StatementNodeExt settleIn = Line(C11, ref b);
            FinishNode leftQuiet = b.graph.AddNode<FinishNode>();
            Chain(new Node[] { allAgreed, ask, pledge }, ref b);
            b.graph.ConnectNodes(pledge, goodbye);
            b.graph.ConnectNodes(pledge, turning);
            Chain(new Node[] { goodbye, aside }, ref b);
            Chain(new Node[] { turning, afterThought }, ref b);
            b.graph.ConnectNodes(afterThought, goodbye);
            b.graph.ConnectNodes(afterThought, join);
            Chain(new Node[] { join, welcome, settleIn, leftQuiet }, ref b);

            // The entry checks: first connection when the condition holds, second when it does not.
            b.graph.ConnectNodes(met, done);
            // Not met yet: the introduction from the start.
            b.graph.ConnectNodes(met, title);

            b.graph.ConnectNodes(done, allDone);      // favour done: check the others' progress
            b.graph.ConnectNodes(done, waiting);      // favour not done: he's still waiting on his wine

            b.graph.ConnectNodes(allDone, allAgreed); // all have agreed: he asks for the pledge
            // Not all agreed: he says who is still left.
            b.graph.ConnectNodes(allDone, needRospa);

            // The new answers go after the first existing answer, or first when the menu is empty.
            // Each connection below is added at the same index as its answer, so the existing
            // answers keep their own targets.
            int at = greeting.availableChoices.Count > 0 ? 1 : 0;
            greeting.availableChoices.Insert(at, new MultipleChoiceNodeExt.Choice(DialogueText.Auto(AnswerJoin))
            {
                condition = new When { Test = () => VendavelEvents.CanJoin() && !CrockFavourWaiting() },
            });
            b.graph.ConnectNodes(greeting, met, at, -1);
            greeting.availableChoices.Insert(at + 1, new MultipleChoiceNodeExt.Choice(DialogueText.Auto(AnswerFavour))
            {
                condition = new When { Test = () => VendavelEvents.CanJoin() && CrockFavourWaiting() },
            });
            b.graph.ConnectNodes(greeting, met, at + 1, -1);

            // Printed 1-based: with at = 1 this reads "answers 2-3".
            VendavelRisingPlugin.Log.LogMessage("Crock's Initiation answers added (answers " + (at + 1) + "-" + (at + 2)
                + " of " + greeting.availableChoices.Count
                + ", " + greeting.outConnections.Count + " connections).");
        }

        // Crock's favour done: the wine and the stew leave the player's inventory, and the favour is recorded.
        private static void GiveCrocksFavour(Character player)
        {
            // Without a player nothing is taken and CrockDone stays unset, so the favour answer
            // keeps showing.
            if (player == null || player.Inventory == null)
            {
                VendavelRisingPlugin.Log.LogError("Crock's favour: no player found to take the items from; favour not done.");
                return;
            }
            // The items are removed before the favour is recorded.
            player.Inventory.RemoveItem(GaberryWine, 2);
            player.Inventory.RemoveItem(MeatStew, 1);
            VendavelEvents.Set(CrockDone);
            VendavelRisingPlugin.Log.LogMessage("Crock's favour done: 2 Gaberry Wine and 1 Meat Stew taken from " + player.Name + ".");
        }

        /// <summary>Escapes the <c>[PlayerName]</c> tag as <c>[[PlayerName]]</c>.</summary>
        private static string Tags(string text) { return text.Replace("[PlayerName]", "[[PlayerName]]"); }

        /// <summary>
        /// The greeting node: the multiple-choice node right after the action node that sends the "Crock met" quest event.
        /// </summary>
        private static MultipleChoiceNodeExt FindGreeting(DialogueTreeExt graph)
        {
            foreach (var action in graph.allNodes.OfType<ActionNode>())
            {
                // The greeting is found by this quest event UID. Only the action node's first
                // out-connection is looked at, and it must lead to a multiple-choice node.
                if (!(action.action is SendQuestEvent e) || e.QuestEventRef == null || e.QuestEventRef.EventUID != "UNoSRJHwIkKT0ZIrirMzsw") continue;
                if (action.outConnections.Count > 0 && action.outConnections[0].targetNode is MultipleChoiceNodeExt menu) return menu;
            }
            return null;
        }

        /// <summary>
        /// The player a task is running for: the blackboard's "gInstigator" variable, else the Character above the task's agent.
        /// </summary>
        internal static Character Instigator(Task task)
        {
            try
            {
                // Any exception from the blackboard lookup falls through to the agent fallback.
                var v = task.blackboard?.GetVariable<Character>("gInstigator");
                if (v != null && v.value != null) return v.value;
            }
            catch (Exception) { /* no instigator wired up: fall back to the agent's nearest Character */ }
            // Returns null when neither source has a Character, so callers must handle null.
            return task.agent != null ? task.agent.GetComponentInParent<Character>() : null;
        }

        // ---- node-building helpers ----

        private struct Ctx
        {
            public DialogueTreeExt graph;
            public string crockName;
            public string crockParam;
        }

        /// <summary>A statement Crock speaks, attributed to him.</summary>
        private static StatementNodeExt Line(string text, ref Ctx b)
        {
            StatementNodeExt n = b.graph.AddNode<StatementNodeExt>();
            n.statement = DialogueText.Auto(text);
            // Copies Crock's speaker fields so the line plays as his.
            ActorName.SetValue(n, b.crockName);
            ActorParameterID.SetValue(n, b.crockParam);
            return n;
        }

        private static MultipleChoiceNodeExt Choices(MultipleChoiceNodeExt.Choice[] all, ref Ctx b)
        {
            MultipleChoiceNodeExt n = b.graph.AddNode<MultipleChoiceNodeExt>();
            // The choices keep the given order, which the caller's connections rely on.
            n.availableChoices.AddRange(all);
            return n;
        }

        internal static MultipleChoiceNodeExt.Choice Choice(string text, ConditionTask condition = null)
            => new MultipleChoiceNodeExt.Choice(DialogueText.Auto(text)) { condition = condition };

        /// <summary>A ConditionNode whose only exit is whether <paramref name="test"/> holds.</summary>
        private static ConditionNode Check(Func<bool> test, ref Ctx b)
        {
            ConditionNode n = b.graph.AddNode<ConditionNode>();
            // A null test counts as false and takes the second connection.
            n.condition = new Check { Test = test };
            return n;
        }

        /// <summary>An ActionNode that runs <paramref name="run"/> for the player.</summary>
        private static ActionNode Run(Action<Character> run, ref Ctx b)
        {
            ActionNode n = b.graph.AddNode<ActionNode>();
            n.action = new Run { Body = run };
            return n;
        }

        // Connects a run of nodes one after the other.
        private static void Chain(Node[] nodes, ref Ctx b)
        {
            // With fewer than two nodes nothing is connected. Each neighbouring pair is connected
            // once, in array order.
            for (int i = 0; i + 1 < nodes.Length; i++) b.graph.ConnectNodes(nodes[i], nodes[i + 1]);
        }

        // Whether the player has met Crock but not yet done his favour.
        internal static bool CrockFavourWaiting() => VendavelEvents.Has(CrockMet) && !VendavelEvents.Has(CrockDone);
    }

    /// <summary>A condition that is true while the player can still join.</summary>
    internal class JoinOffered : ConditionTask
    {
        protected override bool OnCheck() => VendavelEvents.CanJoin();
    }

    /// <summary>A condition that runs a test given in code.</summary>
    internal class Check : ConditionTask
    {
        public Func<bool> Test;
        /// <summary>
        /// A missing test reads as false rather than throwing.
        /// </summary>
        protected override bool OnCheck() => Test != null && Test();
    }

    /// <summary>True while the player is carrying everything Crock has asked for, the only thing that adds his give-the-favour answer.</summary>
    internal class CarriesCrocksFavour : ConditionTask
    {
        protected override bool OnCheck()
        {
            var player = CrockJoin.Instigator(this);
            // These counts must match the ones GiveCrocksFavour removes; change them together.
            return player != null && player.Inventory != null
                   && player.Inventory.ItemCount(CrockJoin.GaberryWine) >= 2
                   && player.Inventory.ItemCount(CrockJoin.MeatStew) >= 1;
        }
    }

    /// <summary>A runs-once-and-says-so node: do <see cref="Body"/> with the player the graph was started for, then hand control straight back.</summary>
    internal class Run : ActionTask
    {
        public Action<Character> Body;
        /// <summary>
        /// EndAction(true) runs at once so the graph moves on. Body is called even when no player
        /// was found.
        /// </summary>
        protected override void OnExecute() { Body?.Invoke(CrockJoin.Instigator(this)); EndAction(true); }
    }

    /// <summary>The vendavel's own join action; <see cref="VendavelEvents.Join"/> does the whole job.</summary>
    internal class JoinAction : ActionTask
    {
        protected override void OnExecute() { VendavelEvents.Join(); EndAction(true); }
    }
}
