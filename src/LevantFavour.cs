/*
 * Adds the Levant quest step to three conversations, Cyrene's, Queen Calixa's and a Berg guard's,
 * by post-processing every dialogue tree that DialogueTreeController.GetInstance returns. Each
 * tree is recognised by speaker keys in its statement meta. New nodes built with TreeBuilder are
 * spliced in ahead of the tree's prime node, or added as a new first answer. The branches read and
 * set quest flags through VendavelEvents, so each conversation picks up where the last one left
 * off. WatchReward and BloodSunRewardDue stop Calixa's lines from getting in the way of the Blood
 * under the Sun reward, and OnSceneChanged resets that watch. GuardIndex, GuardAsked and MarkGuard
 * let each guard be questioned only once.
 */
using System;
using System.Linq;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using UnityEngine;

namespace VendavelRising
{
    // Exact speaker keys keep each injection on its own tree.
    [HarmonyPatch(typeof(DialogueTreeController), "GetInstance")]
    internal static class LevantFavour
    {
        /// <summary>
        /// Meta keys compared after Key trims trailing whitespace; the greeting keys locate the
        /// node to copy or anchor on, and GuardAnswersKey locates the guard's choice node.
        /// </summary>
        private const string CyreneGreetingKey = "Cyrene_KL_prequest_07";
        private const string CyreneTreeKey = "Player_Cyrene_BloodSun_a_00";
        private const string CalixaGreetingKey = "Calixia_KL_prequest_08";
        private const string GuardGreetingKey = "Merchant_Berg_Guard_01";
        private const string GuardAnswersKey = "Merchant_Cierzo_Guard_03";
        private const string GuardSpeakerKey = "Merchant_Berg_Guard_02";

        /// <summary>
        /// Spoken lines; Y3, Q6 and G5 also act as markers that a tree has already been patched.
        /// </summary>
        private const string Farewell = "Farewell.";
        private const string AnswerCyrene = "I come from the Vendavel. We want to join forces with Levant.";
        private const string Y1 = "The Vendavel? Bandits from the Chersonese, asking Levant for an alliance. You've got nerve, I'll give you that.";
        private const string Y2 = "But a matter this delicate is above me. If you want to talk alliances, you talk to Queen Calixa herself. I'll tell the palace guards to let you through.";
        private const string Y3 = "I've said all I can. The queen is in the palace. Don't keep her waiting.";
        private const string AnswerCalixa = "I come on behalf of the Vendavel. We want to join forces against the Blue Chamber.";
        private const string Q1 = "Cyrene told me you'd come. I won't pretend I like the company, but the Blue Chamber has bled Levant long enough, and any enemy of theirs has my attention.";
        private const string Q2 = "We share a goal, then. But Levant does not arm strangers on their word. I want a token of the Vendavel's faith.";
        private const string AnswerNameIt = "Name it.";
        private const string Q3 = "There is a man in Berg, <color=#00CCFF><b>Lord Edmund Whitcombe</b></color>. At every council meeting, his is the loudest voice for this war. He has become... an inconvenience to the kingdom. I want him gone.";
        private const string Q4 = "And do not come back to me. Levant cannot be tied to this. When it is done, I will know. Word of such things travels quickly.";
        private const string AnswerDone = "It will be done.";
        private const string Q5 = "I told you not to come back. Whatever you meant to do for me, Levant wants no part in it now. Leave.";
        private const string Q6 = "You should not be here. I asked one thing of you, and it is not yet done.";
        private const string AnswerGuard = "I'm looking for Lord Edmund Whitcombe.";
        private const string G1 = "And who's asking after Lord Whitcombe?";
        private const string G2 = "Then try the <color=#00CCFF><b>Cabal of Wind Altar</b></color>. He and his wife walk there every evening at sunset.";
        private const string G3 = "His wife has no friends I haven't seen before. Move along.";
        private const string G4 = "Is that a threat? Move along, before I take you in for questioning.";
        private const string G5 = "Aren't you the one asking about Lord Whitcombe already? Get out of my sight.";

        /// <summary>
        /// Event uids read through Has: either one counts as the quest being done in
        /// BloodSunRewardDue, and the first also counts as the reward having landed.
        /// </summary>
        private const string FraticideEndReward = "dFHmqMB8fEuUB0qRW-aMyg";
        private const string FraticidePrinceKilled = "2WceKae4PEaCyh_s5sjuBQ";

        /// <summary>
        /// Quest id passed to the host character's quest knowledge when the second uid is not set.
        /// </summary>
        private const int BloodUnderTheSun = 7011005;

        /// <summary>
        /// _watching says whether WatchReward has taken its baseline in this scene; _rewardBefore
        /// holds the reward uid's value at the previous call.
        /// </summary>
        private static bool _watching;
        private static bool _rewardBefore;

        private static bool Has(string uid) => VendavelEvents.Has(uid);

        [HarmonyPostfix]
        private static void Postfix(Graph __result)
        {
            // Other graph types pass through untouched.
            if (__result is not DialogueTreeExt graph)
                return;
            try
            {
                // Taken once, so every test below scans the same node lists.
                var statements = graph.allNodes.OfType<StatementNodeExt>().ToList();
                var choices = graph.allNodes.OfType<MultipleChoiceNodeExt>().ToList();

                // Never re-run on a tree that already holds our lines.
                if (statements.Any(n => n.statement != null &&
                    (n.statement.text == Y3 || n.statement.text == Q6 || n.statement.text == G5)))
                    return;

                // Tested in the order Cyrene, Calixa, guard, and each match returns, so a tree
                // gets at most one injection; Cyrene's tree needs both her greeting and a choice
                // keyed CyreneTreeKey.
                var cyreneGreeting = statements.FirstOrDefault(n => Key(n.statement) == CyreneGreetingKey);
                if (cyreneGreeting != null && choices.Any(n => n.availableChoices.Any(c => Key(c.statement) == CyreneTreeKey)))
                {
                    InjectCyrene(graph, cyreneGreeting);
                    return;
                }

                var calixaGreeting = statements.FirstOrDefault(n => Key(n.statement) == CalixaGreetingKey);
                if (calixaGreeting != null)
                {
                    InjectCalixa(graph, calixaGreeting);
                    return;
                }

                // The guard's tree needs a choice node holding GuardAnswersKey and a statement
                // with GuardGreetingKey; the new branch is then anchored on the GuardSpeakerKey
                // line.
                var guardAnswers = choices.FirstOrDefault(n => n.availableChoices.Any(c => Key(c.statement) == GuardAnswersKey));
                if (guardAnswers != null && statements.Any(n => Key(n.statement) == GuardGreetingKey))
                {
                    var guardSpeaker = statements.FirstOrDefault(n => Key(n.statement) == GuardSpeakerKey);
                    if (guardSpeaker == null)
                    {
                        VendavelRisingPlugin.Log.LogWarning(
                            $"Berg guard's tree has no line {GuardSpeakerKey}; section 2 answer not added.");
                        return;
                    }
                    InjectGuard(graph, guardSpeaker, guardAnswers);
                }
            }
            catch (Exception e)
            {
                // Only logs, so GetInstance still hands its tree back; nodes added before the
                // failure stay in it.
                VendavelRisingPlugin.Log.LogError("Section 2 (Levant) dialogue could not be added: " + e);
            }
        }

        /// <summary>
        /// Null when the statement or its meta is missing, so it never equals a key constant.
        /// </summary>
        private static string Key(Statement statement) =>
            statement?.meta == null ? null : statement.meta.TrimEnd();

        // When the greeting answers back, a fresh copy of it, so the answer cannot lead
        // straight on into the quest line.
        private static StatementNodeExt Again(TreeBuilder b, StatementNodeExt vanilla)
        {
            // Say builds a node from the text alone; the statement is then replaced by one that
            // also carries the original meta, so the copy keeps the same speaker key.
            var node = b.Say(vanilla.statement.text);
            node.statement = new Statement(vanilla.statement.text) { meta = vanilla.statement.meta };
            return node;
        }

        // Our node before the coded prime nodes: it holds those back until our lines have
        // played, and hands them back afterwards when it falls through.
        private static void BeforeStart(DialogueTreeExt graph, TreeBuilder b, ConditionNode ours, Node branch)
        {
            // A condition node follows its first connection when true and its second when false,
            // so the saved prime node, wired second, is where a failed check lands.
            Node greeting = graph.primeNode;
            graph.primeNode = ours;
            b.Connect(ours, branch);
            b.Connect(ours, greeting);
        }

        private static void InjectCyrene(DialogueTreeExt graph, StatementNodeExt greeting)
        {
            var b = new TreeBuilder(graph, greeting);

            // Entry gate: a member, Levant open and the queen flag not yet set; anything else runs
            // the vanilla greeting.
            var first = b.If(() => VendavelEvents.IsMember() && GatheringWinds.LevantOpen() && !Has("prirabex.vendavel.q2.queen"));
            // Already sent gives Y3 and ends; not yet sent gives the greeting copy and the offer.
            var sent = b.If(() => Has("prirabex.vendavel.q2.cyrene"));

            var done = b.Say(Y3);
            b.Chain(done, b.End());

            var again = Again(b, greeting);
            var choice = b.Answers(TreeBuilder.Choice(AnswerCyrene), TreeBuilder.Choice(Farewell));
            var intro1 = b.Say(Y1);
            var intro2 = b.Say(Y2);
            // The cyrene flag is set only once Y2 has played.
            var send = b.Do(_ => Sent());

            b.Chain(again, choice);
            b.Chain(intro1, intro2, send, b.End());
            // Connection order matches choice order: the offer leads to Y1, Farewell ends.
            b.Connect(choice, intro1);
            b.Connect(choice, b.End());

            b.Connect(sent, done);
            b.Connect(sent, again);

            BeforeStart(graph, b, first, sent);
            VendavelRisingPlugin.Log.LogMessage("Cyrene's section 2 lines added (before her greeting).");
        }

        private static void InjectCalixa(DialogueTreeExt graph, StatementNodeExt greeting)
        {
            var b = new TreeBuilder(graph, greeting);

            // True once the queen flag is set and the quest is not over, not forgotten and not
            // waiting on the reward; true goes to returned, false to first.
            var request = b.If(() => VendavelEvents.IsMember() && Has("prirabex.vendavel.q2.queen")
                && !GatheringWinds.QuestOver() && !Has("prirabex.vendavel.q2.calixaforgets") && !BloodSunRewardDue());
            // After the kill, Q5 plays and Returned runs; before it, Q6 sends the player away.
            var returned = b.If(() => Has("prirabex.vendavel.q2.lorddead"));
            var rebuke = b.Say(Q5);
            var drop = b.Do(_ => Returned());
            b.Chain(rebuke, drop, b.End());

            var turned = b.Say(Q6);
            b.Chain(turned, b.End());
            b.Connect(returned, rebuke);
            b.Connect(returned, turned);

            // Does not test the queen flag; when the queen flag is set, the offer is reached only
            // when request fails, for example once calixaforgets is set.
            var first = b.If(() => VendavelEvents.IsMember() && Has("prirabex.vendavel.q2.cyrene")
                && GatheringWinds.LevantOpen() && !BloodSunRewardDue());
            var again = Again(b, greeting);
            var choice = b.Answers(TreeBuilder.Choice(AnswerCalixa), TreeBuilder.Choice(Farewell));
            var q1 = b.Say(Q1);
            var q2 = b.Say(Q2);
            var nameIt = b.Answers(TreeBuilder.Choice(AnswerNameIt));
            var q3 = b.Say(Q3);
            var q4 = b.Say(Q4);
            var task = b.Answers(TreeBuilder.Choice(AnswerDone));
            var tasked = b.Do(_ => Tasked());

            b.Chain(again, choice);
            // Tasked sets the queen flag only after the player picks AnswerDone.
            b.Chain(q1, q2, nameIt, q3, q4, task, tasked, b.End());

            // Farewell walks away; the tree's coded tail is not forced back on.
            b.Connect(choice, q1);
            b.Connect(choice, b.End());

            // Same splice as BeforeStart, but with two gates in a row: request first, then first,
            // with the saved opener as first's false branch.
            var opener = graph.primeNode;
            graph.primeNode = request;
            b.Connect(request, returned);
            b.Connect(request, first);
            b.Connect(first, again);
            // A non-member falls through to the vanilla opener as before.
            b.Connect(first, opener);
            VendavelRisingPlugin.Log.LogMessage("Queen Calixa's section 2 lines added (before her greeting).");
        }

        // Prepended as the first of the guard's answers; each guard is asked only once.
        private static void InjectGuard(DialogueTreeExt graph, StatementNodeExt speaker, MultipleChoiceNodeExt answers)
        {
            var b = new TreeBuilder(graph, speaker);

            // Gate and mark are built from task classes because their checks depend on which guard
            // is speaking, read at run time through GuardIndex.
            var asked = graph.AddNode<ConditionNode>();
            asked.condition = new GuardAsked();
            var stop = b.Say(G5);
            b.Chain(stop, b.End());

            var mark = graph.AddNode<ActionNode>();
            mark.action = new MarkGuard();
            var question = b.Say(G1);
            b.Chain(mark, question);

            // The lies are offered in a shuffled order; only the courier's gets the answer.
            var shuffled = GuardAnswers.Select((text, i) => new { text, i })
                .OrderBy(_ => Shuffle.Next()).ToList();
            // Answers are added in shuffled order and the loop connects the replies in that same
            // order, so each answer's position matches its reply.
            var lines = b.Answers(shuffled.Select(o => TreeBuilder.Choice(o.text)).ToArray());
            b.Connect(question, lines);

            // option.i is the index in GuardAnswers: 0, the courier lie, reveals the altar and
            // sets located; 1 gets G3; 2 gets G4.
            foreach (var option in shuffled)
            {
                if (option.i == 0)
                {
                    var tell = b.Say(G2);
                    var found = b.Do(_ => Located());
                    b.Chain(tell, found, b.End());
                    b.Connect(lines, tell);
                }
                else
                {
                    var refuse = b.Say(option.i == 1 ? G3 : G4);
                    b.Chain(refuse, b.End());
                    b.Connect(lines, refuse);
                }
            }

            // An already-asked guard gives G5; any other is marked before G1, so the mark holds
            // even if the player picks a refused lie.
            b.Connect(asked, stop);
            b.Connect(asked, mark);

            // Inserted at the front and shown only to a member who holds the queen's task but not
            // the location, while Levant is open.
            answers.availableChoices.Insert(0, new MultipleChoiceNodeExt.Choice(DialogueText.Auto(AnswerGuard))
            {
                condition = new When { Test = () => VendavelEvents.IsMember()
                    && Has("prirabex.vendavel.q2.queen") && !Has("prirabex.vendavel.q2.located")
                    && GatheringWinds.LevantOpen() }
            });
            // The connection is placed at index 0 to sit beside the choice inserted at index 0, so
            // the original answers stay paired with their own connections.
            graph.ConnectNodes(answers, asked, 0, -1);
            VendavelRisingPlugin.Log.LogMessage("Berg guard's section 2 answer added (first of the guard's answers).");
        }

        private static readonly string[] GuardAnswers = new[]
        {
            "(Lie) A courier, with a letter for his hands only.",
            "(Lie) An old friend of his wife's, passing through.",
            "(Lie) Someone he owes money. A great deal of it."
        };
        /// <summary>
        /// One shared generator; the answer order is drawn once per injected tree, not once per
        /// conversation.
        /// </summary>
        private static readonly System.Random Shuffle = new();

        // A new scene starts the reward watch over.
        internal static void OnSceneChanged()
        {
            // The next WatchReward call takes a fresh baseline instead of comparing with the
            // previous scene.
            _watching = false;
        }

        // Watches whether Blood under the Sun hands out its reward after the kill; if so,
        // Calixa forgets the task.
        internal static void WatchReward()
        {
            bool rewarded = Has(FraticideEndReward);
            // The first call after a reset only records the value, so a reward already present
            // when the scene loads never counts as new.
            if (!_watching)
            {
                _watching = true;
                _rewardBefore = rewarded;
                return;
            }
            // Acts only on a false-to-true change: false at the last call and true now, with the
            // lord dead and no calixaforgets yet, sets calixaforgets.
            if (rewarded && !_rewardBefore && VendavelEvents.IsMember()
                && Has("prirabex.vendavel.q2.lorddead") && !Has("prirabex.vendavel.q2.calixaforgets"))
            {
                VendavelEvents.Set("prirabex.vendavel.q2.calixaforgets");
                SceneLog.Info("Queen Calixa: Blood under the Sun's reward after the kill, she forgets it (our lines dropped, no F2c).");
            }
            _rewardBefore = rewarded;
        }

        private static bool _rewardFirstLogged;

        // Calixa's section 2 gates wait for the reward, so the vanilla reward lands first.
        private static bool BloodSunRewardDue()
        {
            // Once the reward uid is set, nothing is due and the log latch is cleared.
            if (Has(FraticideEndReward))
            { _rewardFirstLogged = false; return false; }
            // Done by the prince uid or, failing that, by the world host's quest knowledge; any
            // missing link in the host chain counts as not done.
            bool done = Has(FraticidePrinceKilled);
            if (!done)
            {
                var host = CharacterManager.Instance != null ? CharacterManager.Instance.GetWorldHostCharacter() : null;
                done = host != null && host.Inventory != null && host.Inventory.QuestKnowledge != null
                    && host.Inventory.QuestKnowledge.IsQuestCompleted(BloodUnderTheSun);
            }
            // Logs once per stretch of waiting rather than on every gate check.
            if (done && !_rewardFirstLogged)
            {
                _rewardFirstLogged = true;
                SceneLog.Info("Queen Calixa: Blood under the Sun's reward first, our lines wait.");
            }
            // True means done but not yet rewarded, which closes both of Calixa's gates.
            return done;
        }

        /// <summary>
        /// Each helper sets one quest flag and logs it; they run as action nodes inside the
        /// injected branches.
        /// </summary>
        private static void Sent() { VendavelEvents.Set("prirabex.vendavel.q2.cyrene"); VendavelRisingPlugin.Log.LogMessage("Gathering Winds: Cyrene sends the player to Queen Calixa."); }
        private static void Tasked() { VendavelEvents.Set("prirabex.vendavel.q2.queen"); VendavelRisingPlugin.Log.LogMessage("Gathering Winds: Queen Calixa wants Lord Edmund Whitcombe dead."); }
        private static void Returned()
        {
            // Only the first return sets the flag and logs; later passes through the rebuke do
            // nothing.
            if (Has("prirabex.vendavel.q2.returned"))
                return;
            VendavelEvents.Set("prirabex.vendavel.q2.returned");
            VendavelRisingPlugin.Log.LogMessage("Gathering Winds: back to Queen Calixa after the kill, section 2 fails (F2c).");
        }
        private static void Located() { VendavelEvents.Set("prirabex.vendavel.q2.located"); VendavelRisingPlugin.Log.LogMessage("Gathering Winds: a Berg guard told where Lord Whitcombe walks at sunset."); }

        // Which Berg guard is answering, by the slot number in the nearest guard's name.
        internal static int GuardIndex(NodeCanvas.Framework.Task task)
        {
            // Returns 9 when nothing fits: no speaker, no active Berg guard closer than 8 units,
            // or a slot outside 0 to 8.
            var speaker = CrockJoin.Instigator(task);
            if (speaker == null)
                return 9;
            Transform best = null; float dist = 8f;
            // Scans every Transform in the scene on each call and keeps the strictly nearest
            // match.
            foreach (var tr in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (tr.name.StartsWith("HumanSNPC_BergGuard") && tr.gameObject.activeInHierarchy)
                {
                    float d = Vector3.Distance(tr.position, speaker.transform.position);
                    if (d < dist) { dist = d; best = tr; }
                }
            if (best == null) return 9;
            // The slot is the text between the first brackets, so a name ending in (3) gives 3; a
            // name with no brackets gives 0.
            int open = best.name.IndexOf('(');
            int close = best.name.IndexOf(')');
            if (open < 0 || close <= open) return 0;
            return int.TryParse(best.name.Substring(open + 1, close - open - 1), out var slot) && slot >= 0 && slot < 9 ? slot : 9;
        }
    }

    internal class GuardAsked : NodeCanvas.Framework.ConditionTask
    {
        /// <summary>
        /// True when the flag for the speaking guard's slot is set.
        /// </summary>
        protected override bool OnCheck() => VendavelEvents.Has(VendavelEvents.Q2Guards[LevantFavour.GuardIndex(this)]);
    }

    internal class MarkGuard : NodeCanvas.Framework.ActionTask
    {
        /// <summary>
        /// Sets the flag for the guard's slot and ends at once with success, so the dialogue moves
        /// on to G1.
        /// </summary>
        protected override void OnExecute()
        {
            int i = LevantFavour.GuardIndex(this);
            VendavelEvents.Set(VendavelEvents.Q2Guards[i]);
            VendavelRisingPlugin.Log.LogMessage($"Gathering Winds: Berg guard {i} asked about Lord Whitcombe.");
            EndAction(true);
        }
    }
}
