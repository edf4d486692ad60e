/*
 * Adds Burac's Vendavel quest dialogue to his dialogue tree each time a tree instance is obtained,
 * by editing the returned graph in place. The Postfix finds vanilla nodes by their trimmed
 * statement meta. It inserts a Vendavel choice at the front of his general answers. It then puts
 * an ambush-loss check and a one-time worry scene in front of his greeting. Quest progress lives
 * in VendavelEvents flags that node conditions read on each talk, while the static _right counter
 * carries the score across one round of three questions. A nested patch keeps his Carillon copy
 * hidden while he is away.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using NodeCanvas.Framework;
using NodeCanvas.DialogueTrees;

namespace VendavelRising
{
    /// <summary>
    /// Burac, section 1 of the quest. His general answers gain a
    /// Vendavel choice; the lie about the Vendavel leads to three
    /// questions with one right answer each: three right and he is
    /// convinced and the town key goes to the host; two right and he
    /// goes to the fortress alone; one right and he brings his men;
    /// none and section 1 fails.
    /// </summary>
    [HarmonyPatch(typeof(DialogueTreeController), nameof(DialogueTreeController.GetInstance))]
    internal static class BuracTalks
    {
        /// <summary>
        /// Meta keys locate the vanilla nodes the new branches hang from and are compared after
        /// trailing whitespace is trimmed; the other strings are new lines that Burac and the
        /// player speak.
        /// </summary>
        const string VendavelAnswerKey = "Player_Burac_Vendavel_a_10";
        const string GeneralAnswerKey = "Player_Burac_TutorialGate_a_12";
        const string AboutVendavel = "I want to talk about Vendavel.";
        const string GreetingKey = "Needs_tutorial_08";
        const string SpeakerKey = "Burac_Vendavel_10";
        // His worry lines and his prompt.
        const string WorryKey = "Burac_Vendavel_00";
        const string WorryMoreKey = "Burac_Vendavel_01";
        const string ReminderKey = "Burac_Vendavel_00-b";
        const string AskPrompt = "Vendavel? Go on. I'm listening.";
        /// <summary>
        /// A1's text also marks a tree as already patched in Postfix, so editing it changes that
        /// check too.
        /// </summary>
        const string A1 = "(Lie) The Vendavel is finished. Its warlords won't trouble Cierzo again.";
        const string A2 = "Vendavel raiders are gathering by their fortress. I need your help to drive them off.";
        const string A2Convinced = "(Lie) A few stragglers are still holed up by the old fortress. Help me finish what I started.";
        const string U9Convinced = "Stragglers, eh? Best to stamp them out before they regroup. I'll bring two of my best. Lead the way.";
        const string Farewell = "Farewell.";
        const string U1 = "Is that so? My scouts have watched that fortress for months, so you won't mind answering a few questions.";
        const string U2 = "Crock. I exiled him myself, after he murdered two of my men in a drunken brawl. What made him lose his taste for Cierzo's blood?";
        const string U3 = "And the mage who used to be part of one of Harmattan's tribes. What did she want badly enough to leave Cierzo be?";
        const string U4 = "And that Kazite pirate captain, the one even Eto is wary about. What made him back down?";
        const string U5 = "...That's more than my scouts ever learned. Then the threat is truly gone. I don't want to think about the disaster that would have hit us. On behalf of all of Cierzo, I thank you. Take the key to Cierzo. The town owes you that much.";
        const string U6 = "Most of that rings true. Most. I'll see that fortress with my own eyes before I believe a word of it.";
        const string U7 = "You're either a fool or a liar. I'll see that fortress for myself, and I'm bringing my men.";
        const string U8 = "You know nothing about them. Who sent you, I wonder? Get out of my sight, before I have you thrown out of Cierzo.";
        const string U9 = "Gathering at our doorstep, are they? Then it's as I feared. I'll bring two of my best. Lead the way.";
        const string LetsGo = "Let's go.";
        const string NotNow = "Not now.";
        const string U10 = "Well? Are we going to that fortress or not?";
        const string U12 = "Don't take too long. Whatever is out there won't wait for us.";
        const string U13 = "I've heard enough from you about Vendavel.";
        const string U14 = "You. You led me into a Vendavel trap, and you still dare show your face here? Get out of my sight.";

        /// <summary>
        /// In each answer set the first entry is the right one; Question records this by index
        /// before it shuffles, so the in-game order varies but index 0 is still the one counted.
        /// </summary>
        static readonly string[] U2Answers = { "Gaberry Wine, and the promise of a better fight than Cierzo's.", "Silver, and enough stew to feed his men through the winter.", "He found faith, and left the fortress to join the Holy Mission." };
        static readonly string[] U3Answers = { "Her husband became a monster. I put him down, and her quarrel ended.", "Her old place among the Cabal of Winds, and a word from the hermit.", "A seat on Cierzo's council, and a voice in the Chamberlady's ear." };
        static readonly string[] U4Answers = { "His quarrel was never with Cierzo. It's with Eto, his nephew.", "The rusted sword of Brand, to restore and carry into battle.", "A seaworthy ship, to sail his whole crew back out to sea." };
        /// <summary>
        /// One shared generator, so each patched tree gets its own order for the three answer sets.
        /// </summary>
        static readonly System.Random Shuffle = new System.Random();
        /// <summary>
        /// Right answers in the current round, shared by every patched tree; it is reset when the
        /// lie is chosen and read by the If nodes after the third question.
        /// </summary>
        static int _right;

        static bool Has(string uid) => VendavelEvents.Has(uid);
        /// <summary>
        /// Burac's section 1 is open only to a member once the schematics are open.
        /// </summary>
        static bool Ours() => VendavelEvents.IsMember() && GatheringWinds.SchematicsOpen();
        // Troop or solo, he is already going.
        static bool TripPromised()
            => Has("prirabex.vendavel.q2.tripalone") || Has("prirabex.vendavel.q2.tripguards");

        /// <summary>
        /// Runs after every GetInstance, so the edits must not stack: the early returns below skip
        /// trees that carry their own Vendavel answer or were already patched.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(Graph __result)
        {
            // Only extended dialogue trees are edited; any other graph is returned unchanged.
            if (!(__result is DialogueTreeExt tree)) return;
            try
            {
                if (tree.allNodes.OfType<MultipleChoiceNodeExt>()
                    .Any(n => n.availableChoices.Any(c => Key(c.statement) == VendavelAnswerKey)))
                    return;   // the tree already has its own Vendavel answer

                // The node holding the general answer key is where the Vendavel choice is
                // inserted.
                var answers = tree.allNodes.OfType<MultipleChoiceNodeExt>()
                    .FirstOrDefault(n => n.availableChoices.Any(c => Key(c.statement) == GeneralAnswerKey));
                if (answers == null)
                {
                    VendavelRisingPlugin.Log.LogWarning(
                        "Burac's tree has no general answers (" + GeneralAnswerKey +
                        "); section 1 answers not added.");
                    return;
                }
                if (tree.allNodes.OfType<MultipleChoiceNodeExt>().Any(n =>
                    n.availableChoices.Any(c => c.statement != null && c.statement.text == A1)))
                    return;   // answers already added to this tree

                // The speaker node seeds the TreeBuilder; the greeting is optional, and without it
                // only the Vendavel branch is added.
                var burac = tree.allNodes.OfType<StatementNodeExt>().FirstOrDefault(n => Key(n.statement) == SpeakerKey);
                var greeting = tree.allNodes.OfType<StatementNodeExt>().FirstOrDefault(n => Key(n.statement) == GreetingKey);
                if (burac == null)
                {
                    VendavelRisingPlugin.Log.LogWarning(
                        "Burac's tree has no line " + SpeakerKey + "; section 1 answers not added.");
                    return;
                }

                var b = new TreeBuilder(tree, burac);
                // The returned prompt node is where the worry lines lead.
                var routes = InjectVendavel(tree, b, answers);
                if (greeting != null)
                {
                    // Order matters: the angry check takes over every link into the greeting and
                    // points its false branch at the greeting, then InjectWorry moves that link to
                    // its fresh check, giving angry, then fresh, then greeting.
                    InjectAngryGreeting(tree, b, greeting);
                    InjectWorry(tree, b, greeting, routes);    // relinks the greeting to his worry
                }
                else VendavelRisingPlugin.Log.LogWarning(
                    "Burac's tree has no greeting " + GreetingKey + "; U14 and his worry not added.");
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, so the tree is still returned, possibly
                // with only some edits made.
                VendavelRisingPlugin.Log.LogError("Burac's section 1 dialogue could not be added: " + e);
            }
        }

        /// <summary>
        /// Null-safe: a missing statement or meta yields null, which matches no key.
        /// </summary>
        static string Key(Statement statement)
            => statement?.meta?.TrimEnd();

        /// <summary>
        /// The Vendavel prompt and answer set: the quest starts here.
        /// </summary>
        static MultipleChoiceNodeExt InjectVendavel(DialogueTreeExt graph, TreeBuilder b, MultipleChoiceNodeExt answers)
        {
            // Shared end for talks that are not ours; the other branches get their own End nodes.
            var end = b.End();

            //   Failed -> his dry line.
            var failed = b.If(() => VendavelEvents.IsMember() && Has("prirabex.vendavel.q2.buracfailed"));
            // An If node's first connection is its true branch and its second its false branch;
            // the wiring near the end of this method sets both.
            var ours = b.If(Ours);
            var dry = b.Say(U13);    // "I've heard enough from you about Vendavel."
            b.Chain(dry, b.End());
            //   A trip already promised -> he asks when.
            var promised = b.If(TripPromised);
            var readyToGo = b.Say(U10);
            // Each TripChoice call builds its own choice set, so every invitation below gets a
            // separate copy.
            var trip = TripChoice(b);
            b.Chain(readyToGo, trip);
            //   Otherwise his prompt and the answer set.
            var reminder = Find(graph, ReminderKey);
            if (reminder == null)
                VendavelRisingPlugin.Log.LogWarning(
                    "Burac's tree has no line " + ReminderKey + "; his prompt is our own line.");
            // A copy of the vanilla reminder line is his prompt when it exists; otherwise
            // AskPrompt is spoken.
            var repeat = reminder != null ? Again(b, reminder) : b.Say(AskPrompt);
            // Choice order must match the four prompt connections below: questions, help, help
            // once convinced, end. A1 shows only until he has been asked; the two help choices
            // exclude each other by the convinced flag and vanish once a trip is promised or he is
            // dead.
            var prompt = b.Answers(
                TreeBuilder.Choice(A1, new When { Test = () => !Has("prirabex.vendavel.q2.buracasked") }),
                TreeBuilder.Choice(A2, new When { Test = () =>
                    !TripPromised() && !Has("prirabex.vendavel.q2.buracdead")
                    && !Has("prirabex.vendavel.q2.buracconvinced") }),
                TreeBuilder.Choice(A2Convinced, new When { Test = () =>
                    !TripPromised() && !Has("prirabex.vendavel.q2.buracdead")
                    && Has("prirabex.vendavel.q2.buracconvinced") }),
                TreeBuilder.Choice(Farewell));
            b.Chain(repeat, prompt);

            // ask 1 (U1..U5)
            var mark1 = b.Do(_ => { _right = 0; VendavelEvents.Set("prirabex.vendavel.q2.buracasked"); });
            var addressed = b.Say(U1);
            var q1 = b.Say(U2);
            var q2 = b.Say(U3);
            var q3 = b.Say(U4);
            // Empty action node, a single join point where all three answers to the last question
            // meet before the count is tested.
            var answered = b.Do(_ => { });
            b.Chain(mark1, addressed, q1);
            Question(b, q1, U2Answers, q2);
            Question(b, q2, U3Answers, q3);
            Question(b, q3, U4Answers, answered);
            // The tests cascade through their false branches, so a count of 0 falls through all
            // three to U8. Example: two right answers fail the first test, pass the second, and
            // lead to U6 and a solo trip.
            var three = b.If(() => _right >= 3);
            var two = b.If(() => _right == 2);
            var one = b.If(() => _right == 1);
            b.Connect(answered, three);

            //   3 right: convinced, the town key goes to the host.
            var convinced = b.Say(U5);
            // Raw action node chained between U5 and the Convinced mark, so the key reward runs
            // before the convinced flag is set.
            var keyAct = graph.AddNode<ActionNode>();
            keyAct.action = TownHall.HostReward(VendavelEvents.CierzoTownKey);
            var mark3 = b.Do(_ => Convinced());
            b.Chain(convinced, keyAct, mark3, b.End());
            //   2 right: he goes alone.
            var skeptical = b.Say(U6);
            // Any trip flag makes TripPromised true, so on the next talk he asks U10 instead of
            // giving the prompt.
            var mark2 = b.Do(_ => Promise("prirabex.vendavel.q2.tripalone"));
            b.Chain(skeptical, mark2, TripChoice(b));
            //   1 right: he brings his men.
            var mistrust = b.Say(U7);
            var mark1Right = b.Do(_ => Promise("prirabex.vendavel.q2.tripguards"));
            b.Chain(mistrust, mark1Right, TripChoice(b));
            //   0 right: he sees through the story.
            var throwOut = b.Say(U8);
            // The failed flag routes later talks to U13 and keeps the Vendavel choice visible
            // through its own clause.
            var mark0Right = b.Do(_ => Failed());
            b.Chain(throwOut, mark0Right, b.End());
            //   3 -> U5; 2 -> U6; 1 -> U7; else U8
            b.Connect(three, convinced);
            b.Connect(three, two);
            b.Connect(two, skeptical);
            b.Connect(two, one);
            b.Connect(one, mistrust);
            b.Connect(one, throwOut);

            // ask 2 (U9)
            var help = b.Say(U9);
            // Asking for help without the questions promises the guarded trip.
            var mark2Guards = b.Do(_ => Promise("prirabex.vendavel.q2.tripguards"));
            b.Chain(help, mark2Guards, TripChoice(b));
            // his own trip, once convinced
            var helpConvinced = b.Say(U9Convinced);
            var mark2Tripped = b.Do(_ => Promise("prirabex.vendavel.q2.tripguards"));
            b.Chain(helpConvinced, mark2Tripped, TripChoice(b));

            // The prompt's answers: the questions, asking for help,
            // asking for help once convinced, or farewell.
            b.Connect(prompt, mark1);
            b.Connect(prompt, help);
            b.Connect(prompt, helpConvinced);
            b.Connect(prompt, b.End());

            // Entry: failed, not ours, a trip promised, or the prompt
            b.Connect(failed, dry);
            b.Connect(failed, ours);
            b.Connect(ours, promised);
            b.Connect(ours, end);
            b.Connect(promised, readyToGo);
            b.Connect(promised, repeat);

            // Burac's general answers lead to his section 1 dialogue
            answers.availableChoices.Insert(0, new MultipleChoiceNodeExt.Choice(DialogueText.Auto(AboutVendavel)) {
                condition = new When { Test = () => VendavelEvents.IsMember()
                    // once his worry is heard, or after a failed talk
                    && ((GatheringWinds.SchematicsOpen() && WorryHeard()) || Has("prirabex.vendavel.q2.buracfailed"))
                }
            });
            // Source index 0 keeps this connection aligned with the choice just inserted at the
            // front, since choices and connections pair up by position.
            graph.ConnectNodes(answers, failed, 0, -1);
            VendavelRisingPlugin.Log.LogMessage(
                "Burac's section 1 answers added (\"" + AboutVendavel + "\", first of his general answers).");
            return prompt;
        }

        /// <summary>Burac has voiced his worry, been asked, or promised
        /// a trip.</summary>
        static bool WorryHeard()
            => Has("prirabex.vendavel.q2.buracworried") || Has("prirabex.vendavel.q2.buracasked") || TripPromised();

        /// <summary>
        /// First statement node whose trimmed meta equals the key, or null.
        /// </summary>
        static StatementNodeExt Find(DialogueTreeExt graph, string key)
            => graph.allNodes.OfType<StatementNodeExt>().FirstOrDefault(n => Key(n.statement) == key);

        /// <summary>A new node speaking a vanilla line, keeping its
        /// statement's meta.</summary>
        static StatementNodeExt Again(TreeBuilder b, StatementNodeExt vanilla)
        {
            // Say sets only the text, so the statement is replaced to carry the vanilla meta; the
            // copy then matches the same key as the original.
            var said = b.Say(vanilla.statement.text);
            said.statement = new Statement(vanilla.statement.text) { meta = vanilla.statement.meta };
            return said;
        }

        /// <summary>
        /// Burac's worry, before his greeting: while it is fresh, his
        /// two worry lines, then his prompt (routes). Otherwise he
        /// greets as before.
        /// </summary>
        static void InjectWorry(DialogueTreeExt graph, TreeBuilder b, StatementNodeExt greeting, MultipleChoiceNodeExt routes)
        {
            var worried = Find(graph, WorryKey);
            var more = Find(graph, WorryMoreKey);
            if (worried == null || more == null)
            {
                VendavelRisingPlugin.Log.LogWarning("Burac's tree has no line "
                    + (worried == null ? WorryKey : WorryMoreKey) + "; his worry not added.");
                return;
            }
            // True only on the first fresh talk; once his worry is voiced, he is asked, a trip is
            // promised or the talk has failed, it falls through to the greeting.
            var fresh = b.If(() => VendavelEvents.IsMember() && GatheringWinds.SchematicsOpen()
                && !WorryHeard() && !Has("prirabex.vendavel.q2.buracfailed"));
            var worry = Again(b, worried);
            var worryMore = Again(b, more);
            var mark = b.Do(_ => Worried());
            // After both worry lines the talk goes straight to the Vendavel prompt, not the
            // greeting.
            b.Chain(worry, worryMore, mark, routes);
            // Relink runs before fresh gets its own links, so its link to the greeting is left
            // alone; it also takes over the angry check's false branch.
            int moved = Relink(graph, greeting, fresh);
            b.Connect(fresh, worry);
            b.Connect(fresh, greeting);
            VendavelRisingPlugin.Log.LogMessage(
                "Burac's worry (" + WorryKey + ", " + WorryMoreKey + ") added before his greeting (" + moved + " link(s) moved).");
        }

        static void Worried()
        {
            // This flag closes the fresh check in InjectWorry and, through WorryHeard, opens the
            // Vendavel choice.
            VendavelEvents.Set("prirabex.vendavel.q2.buracworried");
            SceneLog.Info("Burac voiced his worry about the Vendavel (section 1, first talk).");
        }

        /// <summary>
        /// Points every link, go-to and the prime node at the old
        /// target to the new node instead.
        /// Returns how many links were rewired.
        /// </summary>
        static int Relink(DialogueTreeExt graph, Node target, Node replacement)
        {
            int rewired = 0;
            // ToList snapshots the nodes before any connection changes.
            foreach (var node in graph.allNodes.ToList())
            {
                if (node == replacement) continue;
                for (int i = 0; i < node.outConnections.Count; i++)
                {
                    var link = node.outConnections[i];
                    if (link.targetNode != target) continue;
                    // The old link is removed and a new one is made at index i, so a choice or
                    // branch keeps its slot. Example: if the target was a node's second out-link,
                    // the replacement becomes its second.
                    graph.RemoveConnection(link, true);
                    graph.ConnectNodes(node, replacement, i, -1);
                    rewired++;
                }
            }
            // Go-to nodes keep their target in a private field rather than in outConnections, so
            // it is set by reflection; if the field is not found, go-tos are left unchanged.
            var field = AccessTools.Field(typeof(GoToNode), "_targetNode");
            foreach (var go in graph.allNodes.OfType<GoToNode>())
                if (field != null && field.GetValue(go) == target)
                {
                    field.SetValue(go, replacement);
                    rewired++;
                }
            // If the target started the tree, the replacement becomes the start.
            if (graph.primeNode == target)
            {
                graph.primeNode = replacement;
                rewired++;
            }
            return rewired;
        }

        /// <summary>
        /// One of Burac's questions: his line on a shuffled answer set
        /// with one right answer, which marks the count and goes on.
        /// </summary>
        static void Question(TreeBuilder b, StatementNodeExt question, string[] lines, Node next)
        {
            // Each text is tagged with whether it was index 0 before ordering by a random key per
            // element, which shuffles the list.
            var pairs = lines
                .Select((text, i) => new { text, right = i == 0 })
                .OrderBy(_ => Shuffle.Next())
                .ToList();
            // Choices and their connections are made in the same shuffled order, so the k-th
            // connection belongs to the k-th choice.
            var answers = b.Answers(pairs.Select(o => TreeBuilder.Choice(o.text)).ToArray());
            b.Connect(question, answers);
            foreach (var o in pairs)
            {
                if (o.right)
                {
                    // Only the right answer passes through an increment node; wrong ones go
                    // straight on. Example: right answers to the first and third questions leave
                    // _right at 2.
                    var ok = b.Do(_ => _right++);
                    b.Connect(answers, ok);
                    b.Connect(ok, next);
                }
                else b.Connect(answers, next);
            }
        }

        /// <summary>The "let's go" / "not now" choice, shared by
        /// every node that invites Burac to the fortress.</summary>
        static MultipleChoiceNodeExt TripChoice(TreeBuilder b)
        {
            // Let's go starts the trip and ends the talk; Not now speaks U12 and ends, leaving the
            // trip flag set so he asks U10 next time.
            var answers = b.Answers(TreeBuilder.Choice(LetsGo), TreeBuilder.Choice(NotNow));
            var trip = b.Do(StartTrip);
            b.Chain(trip, b.End());
            var wait = b.Say(U12);
            b.Chain(wait, b.End());
            b.Connect(answers, trip);
            b.Connect(answers, wait);
            return answers;
        }

        /// <summary>
        /// The ambush-loss preface: once Burac has been ambushed,
        /// a new node speaks his U14 and ends the talk; otherwise the
        /// greeting goes on. Every link into the greeting is redirected.
        /// </summary>
        static void InjectAngryGreeting(DialogueTreeExt graph, TreeBuilder b, StatementNodeExt greeting)
        {
            // Once the ambush was lost, this check comes before the worry check and the greeting.
            var angry = b.If(() => Has("prirabex.vendavel.q2.ambushlost"));
            var line = b.Say(U14);   // "...still dare show your face here?"
            b.Chain(line, b.End());
            int moved = 0;
            // Same rewiring as Relink, with the angry check as the new target.
            foreach (var node in graph.allNodes.ToList())
            {
                if (node == angry) continue;
                for (int i = 0; i < node.outConnections.Count; i++)
                {
                    var link = node.outConnections[i];
                    if (link.targetNode != greeting) continue;
                    graph.RemoveConnection(link, true);
                    graph.ConnectNodes(node, angry, i, -1);
                    moved++;
                }
            }
            var field = AccessTools.Field(typeof(GoToNode), "_targetNode");
            foreach (var go in graph.allNodes.OfType<GoToNode>())
                if (field != null && field.GetValue(go) == greeting)
                {
                    field.SetValue(go, angry);
                    moved++;
                }
            if (graph.primeNode == greeting)
            {
                graph.primeNode = angry;
                moved++;
            }
            // The true branch speaks U14 and ends; the false branch goes on to the greeting.
            b.Connect(angry, line);
            b.Connect(angry, greeting);
            VendavelRisingPlugin.Log.LogMessage(
                "Burac's angry greeting (U14) added before his greeting (" + moved + " link(s) moved).");
        }

        /// <summary>Burac convinced: marks it.</summary>
        static void Convinced()
        {
            // Setting this flag swaps A2 for A2Convinced at his prompt.
            VendavelEvents.Set("prirabex.vendavel.q2.buracconvinced");
            VendavelRisingPlugin.Log.LogMessage("Burac convinced (3 right): the Cierzo Town Key goes to the host.");
        }

        static void Promise(string trip)
        {
            VendavelEvents.Set(trip);
            // When the trip came from asking for help, the count logged is whatever remains from
            // the last round of questions.
            VendavelRisingPlugin.Log.LogMessage("Burac will go to the fortress " + (trip == "prirabex.vendavel.q2.tripalone" ? "alone" : "with two guards") + " (" + _right + " right, or asked for help).");
        }

        static void Failed()
        {
            VendavelEvents.Set("prirabex.vendavel.q2.buracfailed");
            VendavelRisingPlugin.Log.LogMessage("Burac saw through the story (0 right): section 1 fails (F1b).");
        }

        /// <summary>
        /// Wrapper that fits b.Do, which passes the player character on to the trip.
        /// </summary>
        static void StartTrip(Character player) => BuracAmbush.StartTrip(player);

        /// <summary>
        /// While Burac is away, his Carillon copy stays hidden even
        /// when a dialogue action turns it back on.
        /// </summary>
        [HarmonyPatch(typeof(NodeCanvas.Tasks.Actions.SetObjectActive), "OnExecute")]
        internal static class KeepGone
        {
            [HarmonyPostfix]
            static void Postfix(NodeCanvas.Tasks.Actions.SetObjectActive __instance)
            {
                // Does nothing unless Burac is away.
                if (!BuracAmbush.BuracAway()) return;
                var t = __instance.agent;
                // Only objects whose name starts with the Carillon copy's prefix, and only if the
                // action left them active.
                if (t != null && t.name.StartsWith("UNPC_BuracCarillonA") && t.gameObject.activeSelf)
                    t.gameObject.SetActive(false);
            }
        }
    }
}
