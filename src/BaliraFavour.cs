/*
 * Extends two existing dialogue trees as DialogueTreeController.GetInstance hands them out:
 * Harmony postfixes find Balira's graph and the hermit's graph by the meta keys of known lines,
 * then use TreeBuilder to splice in new statement, choice, condition and action nodes. All
 * progress lives in VendavelEvents flags, which the choice conditions read and the action nodes
 * set, so the two graphs affect each other only through those flags. The favour must run in this
 * order: Balira asks (baliraasked), the hermit reads the letter (hermitread), then Balira either
 * votes (baliradone) or catches a lie (liecaught). Her graph also gains the Gathering Winds
 * briefing, an orders menu whose reports can buy more days, and a march check placed ahead of her
 * usual start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;

namespace VendavelRising
{
    // Balira's favour for Initiation: she sends the player with a letter to the
    // hermit and gives her vote for his exact words. Her Gathering Winds briefing,
    // orders, reports and march greeting are built onto the same dialogue.
    internal static class BaliraFavour
    {
        /// <summary>
        /// Both keys are compared with a statement's meta after trailing whitespace is trimmed.
        /// GreetingKey identifies Balira's graph, and her answer menu must be that line's first
        /// target; PassingByKey only decides where her new answers are inserted.
        /// </summary>
        private const string GreetingKey = "BaliraWitch_Vendavel_01";
        private const string PassingByKey = "Player_Crock_Vendavel_a_01";

        /// <summary>
        /// Besides being shown to the player, this text is what the postfix looks for to tell that
        /// a graph already holds the injected nodes, so it must stay unique among her answers.
        /// </summary>
        private const string AnswerJoin = "Crock sent me. I want to join the Vendavel.";
        private const string AnswerLetter = "About your letter.";
        private const string AnswerVote = "Do I have your vote, then?";

        private const string L1 = "Crock would let anyone in who brought him a drink. I am not Crock.";
        private const string L2 = "If you want my trust, you will carry a letter for me. To the old <color=#00CCFF><b>Cabal of Winds hermit</b></color>, in his treehouse hut in the <color=#00CCFF><b>valley beyond Ghost Pass</b></color>.";
        private const string L3 = "I am no longer welcome there. He will not see me, but he may read what I have to say. Bring me back his words, his exact words, and I will know you went.";
        private const string AnswerTake = "I'll take it to him.";
        private const string AnswerRefuse = "I am not having this conversation.";
        private const string L5 = "Well? What did he say?";
        /// <summary>
        /// Inject compares this text to route the choice to her acceptance. LieRight differs from
        /// it by one word and is routed the same way.
        /// </summary>
        private const string Truth = "He said that what was twisted can still be set straight, and that the Inside Wind remembers who she was.";
        private const string LieRight = "(Lie) He said that what was twisted can still be set straight, and that the Inside Wind remembers who you were.";
        private const string LieW1 = "(Lie) He said the Winds judged you long ago, and so did he. Whatever you were, the Inside Wind has forgotten it.";
        private const string LieW2 = "(Lie) He said the Fury Wind finds everyone in the end. Him too. You no longer have to carry it alone.";
        private const string AnswerNotYet = "I have not been there yet.";
        private const string L7 = "...Those are his words. I can hear him in them. You have my vote, [PlayerName].";
        private const string L8 = "Those are not his words. You never went, did you? I do not deal with liars. Get out of my sight, before I have you thrown in the cells with the others.";
        private const string L10 = "You have my vote. Do not make me regret it.";

        // The Gathering Winds briefing, orders and progress reports.
        private const string AnswerBriefing = "Crock said you wanted a word.";
        private const string Q2L1 = "Crock talks too much. But yes, I wanted a word. Listen well, because I will not say this twice.";
        private const string Q2L2 = "Cierzo squeezes its own families for their Blood Price and sleeps soundly behind its walls, trusting its guards and its neighbours. The Vendavel will take it. But not yet.";
        private const string Q2L3 = "Crock would storm the gates tomorrow with a bottle in each hand, and Rospa would follow him for the glory. That is how armies die.";
        private const string Q2L4 = "We will need to know Cierzo better than its own guards do: every wall, every gate, every watch. A town that proud keeps its <color=#00CCFF><b>defense schematics</b></color> close: below its town hall, I would wager, behind a door only that brute <color=#00CCFF><b>Burac</b></color> can open. Bring them to me, and I will find us a way in.";
        private const string Q2L5 = "And we need steel. The <color=#00CCFF><b>Kingdom of Levant</b></color> has no love for the Blue Chamber, and the enemy of my enemy can be persuaded. Seek out <color=#00CCFF><b>Cyrene</b></color>, by the entrance to their palace. Nobody reaches their queen without her say.";
        private const string AnswerLevant = "Levant will arm us.";
        private const string AnswerMontcalm = "The Montcalm Tribe will march with us.";
        private const string AnswerInfirmary = "The wounded are back on their feet.";
        private const string Q2L16 = "Good. A raider in a bed is a raider I cannot use.";
        private const string Q2L15 = "Rastarte? That madman and his ghosts... Good. Let Cierzo see its own dead come for it.";
        private const string Q2L13 = "...Levant's steel, for the Vendavel. I will not ask what you promised them. Well done, raider.";
        private const string Q2L14 = "Levant sent word. No steel is coming, and the queen will not hear our name again. Whatever you promised her, you broke it. When we march, it will be with the steel we have.";
        private const string Q2L6 = "Without the Collective holding them back, the <color=#00CCFF><b>Montcalm Tribe</b></color> grows more powerful and restless by the day. They would make valuable allies. And our wounded in the <color=#00CCFF><b>infirmary</b></color> are no use to me lying down. See to them.";
        private const string Q2L7 = "Forty days, raider. Show me progress and I can hold the warlords longer. Then we march, and what you leave undone, our blood will pay for.";
        private const string AnswerDone = "It will be done.";
        private const string AnswerWhyMe = "Why trust me with this?";
        private const string Q2L9 = "I do not. But you brought me the hermit's words, and that is more than Crock or Rospa ever did for me. Do not make me regret it.";
        private const string AnswerOrders = "About my orders.";
        private const string Q2L10 = "You have your orders, raider. The days are counted, so do not waste them.";
        private const string AnswerSchematics = "I have Cierzo's defense schematics.";
        private const string Q2L11 = "...The north wall's drain. Fools. That is our way in. Well done, raider.";
        private const string Q2L12 = "And Burac is dead. Cierzo has lost its head before we even march.";
        private const string AnswerThatIsAll = "That is all.";

        // The reports of failed sections, and the march greeting.
        private const string AnswerS1Failed = "The defense schematics are out of reach.";
        private const string AnswerS2Failed = "Levant will not arm us.";
        private const string AnswerS3Failed = "The Montcalm Tribe will not march with us.";
        private const string Q2F1b = "Then Burac knows what we want, and Cierzo will guard its secrets twice as hard. We will find our own way in.";
        private const string Q2F1c = "Burac walked away from our own gate? Then Cierzo knows we are coming. We will find our own way in.";
        private const string Q2F2b = "You had him and let him live. Mercy will not arm the Vendavel. When we march, it will be with the steel we have.";
        private const string Q2F2c = "You killed him and went back to the queen? Then she will not hear our name again. When we march, it will be with the steel we have.";
        private const string Q2F2d = "He got away? Then Levant keeps its weapons. When we march, it will be with the steel we have.";
        private const string Q2F3b = "Rastarte put you down? Then his ghosts stay in their tunnels. We will march without that madman.";
        private const string G1 = "We have done what we could, raider. The Vendavel is ready to march.";
        private const string G1Full = "You did all I asked of you, raider. The Vendavel is ready to march.";
        private const string AnswerMarch = "Then we march.";
        private const string AnswerNotYetMarch = "Not yet. There is more I can do.";
        private const string R1 = "Then gather your strength. Cierzo will not see the storm until it breaks.";
        private const string R2 = "Then be quick about it. Crock and Rospa will not wait forever, and neither will I.";

        /// <summary>
        /// All three of Balira's new Initiation answers and the hermit's letter answer require
        /// this: the Crock meeting flag must be set and GatekeeperDoor.Recruiting must return true.
        /// </summary>
        internal static bool Offered() => VendavelEvents.Has("prirabex.vendavel.init.crockmet") && GatekeeperDoor.Recruiting();

        // What she says when a report buys more days, one line per extension granted so far.
        private static readonly string[] Q2Extension =
        {
            "Crock is restless, but this will quiet him. I can hold the march another ten days.",
            "This buys you time. I will keep Crock and Rospa off the road another ten days.",
            "With this much done, the warlords can wait. You have ten more days, raider. Use them.",
            "Work like this is worth waiting for. Ten more days, raider. Do not make me regret them.",
        };

        // Orders the lies among the answers to her question.
        private static readonly Random Shuffle = new Random();

        /// <summary>
        /// Both nested classes patch GetInstance, and each changes only the graph that contains its
        /// own key line.
        /// </summary>
        [HarmonyPatch(typeof(DialogueTreeController), "GetInstance")]
        internal static class Balira
        {
            [HarmonyPostfix]
            private static void Postfix(Graph __result)
            {
                // Graphs that are not DialogueTreeExt are returned untouched.
                if (!(__result is DialogueTreeExt graph)) return;
                try
                {
                    var greeting = graph.allNodes.OfType<StatementNodeExt>().FirstOrDefault(n =>
                        n.statement != null && n.statement.meta != null
                            && n.statement.meta.TrimEnd() == GreetingKey);
                    // If the greeting is missing, or its first target is not a multiple-choice
                    // node, there is nowhere to hang the answers and the graph is left as it is.
                    if (greeting == null || greeting.outConnections.Count == 0
                        || !(greeting.outConnections[0].targetNode is MultipleChoiceNodeExt answers)) return;
                    // If AnswerJoin is already present, this graph was injected on an earlier
                    // call, and injecting again would duplicate every node.
                    if (answers.availableChoices.Any(c => c.statement != null && c.statement.text == AnswerJoin)) return;
                    Inject(graph, greeting, answers);
                }
                catch (Exception e)
                {
                    // The exception is logged and not rethrown, so GetInstance still returns its
                    // graph to the game.
                    VendavelRisingPlugin.Log.LogError("Balira's Initiation answers could not be added: " + e);
                }
            }

            /// <summary>
            /// Every If node here is connected true branch first, then false branch, and every
            /// answer node gets its connections in choice order. All three new answers enter at
            /// role: if Done, she gives thanks; otherwise, if Asked, she asks for his words;
            /// otherwise she makes the request starting at brief.
            /// </summary>
            private static void Inject(DialogueTreeExt graph, StatementNodeExt greeting, MultipleChoiceNodeExt answers)
            {
                var b = new TreeBuilder(graph, greeting);
                var role = b.If(Done);
                var again = b.If(Asked);
                var thanks = b.Say(L10);
                b.Chain(thanks, b.End());

                // The request: taking the letter marks her as having asked.
                var brief = b.Say(L1);
                var place = b.Say(L2);
                var carry = b.Say(L3);
                var chosen = b.Answers(TreeBuilder.Choice(AnswerTake, null), TreeBuilder.Choice(AnswerRefuse, null));
                var taken = b.Do(_ =>
                {
                    VendavelEvents.Set("prirabex.vendavel.init.baliraasked");
                });
                b.Chain(brief, place, carry, chosen);
                // Take is the first choice, so it leads to taken, which sets baliraasked. Refuse
                // leads to End with no flag set, so she makes the request again next time.
                b.Connect(chosen, taken);
                b.Connect(chosen, b.End());
                b.Chain(taken, b.End());

                // She asks for his words. The truth is offered only once the hermit
                // has read the letter; the lies only before.
                var ask = b.Say(L5);
                var reply = b.Answers();
                // Before the hermit has read the letter, the menu shows the three lies and
                // AnswerNotYet. Afterwards it shows only Truth and AnswerNotYet.
                var choices = new[]
                {
                    TreeBuilder.Choice(LieRight, new When { Test = () => !HermitRead() }),
                    TreeBuilder.Choice(LieW1, new When { Test = () => !HermitRead() }),
                    TreeBuilder.Choice(LieW2, new When { Test = () => !HermitRead() }),
                };
                // Shuffle is one static Random, so the lie order is drawn once, when this graph is
                // injected, and then stays fixed. Truth is placed first and AnswerNotYet last.
                var choiceList = choices.OrderBy(_ => Shuffle.Next()).ToList();
                choiceList.Insert(0, TreeBuilder.Choice(Truth, new When { Test = HermitRead }));
                choiceList.Add(TreeBuilder.Choice(AnswerNotYet, null));
                reply.availableChoices.AddRange(choiceList);
                b.Chain(ask, reply);
                var accepted = b.Say(L7);
                var accept = b.Do(_ => Vote());
                b.Chain(accepted, accept, b.End());
                var rejected = b.Say(L8);
                var reject = b.Do(_ => Caught());
                b.Chain(rejected, reject, b.End());
                // Connections are added in choiceList order, so connection i belongs to choice i.
                // LieRight (choices[0], compared by reference) goes to accepted like the truth, so
                // Vote finds hermitread unset and logs a lucky lie. The other two lies lead to
                // rejected and Caught.
                foreach (var choice in choiceList)
                {
                    if (choice.statement.text == Truth || choice == choices[0]) b.Connect(reply, accepted);
                    else if (choice.statement.text == AnswerNotYet) b.Connect(reply, b.End());
                    else b.Connect(reply, rejected);
                }

                b.Connect(role, thanks);
                b.Connect(role, again);
                b.Connect(again, ask);
                b.Connect(again, brief);

                // Her three answers go right after the passing-by answer, or at the end.
                var passingBy = answers.availableChoices.FindIndex(c =>
                    c.statement != null && c.statement.meta != null
                        && c.statement.meta.TrimEnd() == PassingByKey);
                // FindIndex returns -1 when no answer carries the key, which puts index at the
                // end. Example: passing-by at position 2 gives index 3, and the new answers fill
                // positions 3 to 5.
                var index = passingBy >= 0 ? passingBy + 1 : answers.availableChoices.Count;
                // The three conditions never hold together, so at most one shows: Join before she
                // asks, Letter after she asks, Vote once she is done.
                var fresh = new[]
                {
                    new MultipleChoiceNodeExt.Choice(DialogueText.Auto(AnswerJoin))
                        { condition = new When { Test = () => Offered() && !Asked() && !Done() } },
                    new MultipleChoiceNodeExt.Choice(DialogueText.Auto(AnswerLetter))
                        { condition = new When { Test = () => Offered() && Asked() && !Done() } },
                    new MultipleChoiceNodeExt.Choice(DialogueText.Auto(AnswerVote))
                        { condition = new When { Test = () => Offered() && Done() } },
                };
                // Each new choice is inserted at index+k, and its connection is created at the
                // same index. Without that, the existing answers after it would lose their
                // targets. All three answers lead to role, which picks the branch.
                for (var k = 0; k < fresh.Length; k++)
                {
                    answers.availableChoices.Insert(index + k, fresh[k]);
                    graph.ConnectNodes(answers, role, index + k, -1);
                }
                // The log prints 1-based positions; index 3 prints answers 4-6.
                VendavelRisingPlugin.Log.LogMessage("Balira's Initiation answers added (answers "
                    + (index + 1) + "-" + (index + fresh.Length) + " of " + answers.availableChoices.Count + ").");

                // The briefing answers go directly after the three just inserted.
                InjectBriefing(graph, b, answers, index + fresh.Length);
            }

            // The Gathering Winds briefing, the orders with their reports, and the
            // greeting that opens the dialogue once the march is due.
            private static void InjectBriefing(DialogueTreeExt graph, TreeBuilder b,
                MultipleChoiceNodeExt answers, int index)
            {
                var b1 = b.Say(Q2L1);
                var b2 = b.Say(Q2L2);
                var b3 = b.Say(Q2L3);
                var b4 = b.Say(Q2L4);
                var b5 = b.Say(Q2L5);
                var b6 = b.Say(Q2L6);
                var b7 = b.Say(Q2L7);
                // The seven briefing lines run straight into this two-answer choice. It is
                // connected to shown and then ready, so It will be done calls Brief at once, and
                // Why trust me hears Q2L9 first and then calls Brief.
                var ask = b.Answers(TreeBuilder.Choice(AnswerDone, null), TreeBuilder.Choice(AnswerWhyMe, null));
                b.Chain(b1, b2, b3, b4, b5, b6, b7, ask);

                var shown = b.Do(_ => GatheringWinds.Brief());
                b.Chain(shown, b.End());
                var ready = b.Say(Q2L9);
                var now = b.Do(_ => GatheringWinds.Brief());
                b.Chain(ready, now, b.End());
                b.Connect(ask, shown);
                b.Connect(ask, ready);

                // As in Inject, the choice and its connection share one index so the answers after
                // it keep their targets. It shows while GatheringWinds.BriefingDue holds.
                answers.availableChoices.Insert(index, new MultipleChoiceNodeExt.Choice(DialogueText.Auto(AnswerBriefing))
                    { condition = new When { Test = GatheringWinds.BriefingDue } });
                graph.ConnectNodes(answers, b1, index, -1);

                // The orders menu starts empty. Each report below adds its choice and then
                // connects it right away, so choice i and connection i line up. Every report leads
                // back here, and only That is all leaves.
                var orders = b.Say(Q2L10);
                var more = b.Answers();
                b.Chain(orders, more);
                // Shown once the briefing has been given, and hidden again when the quest is over.
                answers.availableChoices.Insert(index + 1, new MultipleChoiceNodeExt.Choice(DialogueText.Auto(AnswerOrders))
                    { condition = new When { Test = () => GatheringWinds.BriefingGiven() && !GatheringWinds.QuestOver() } });
                graph.ConnectNodes(answers, orders, index + 1, -1);

                // The schematics.
                var hand = b.Say(Q2L11);
                var handIn = b.Do(TownHall.HandIn);
                b.Chain(handIn, more);
                var buracDead = b.If(GatheringWinds.BuracIsDead);
                var dead = b.Say(Q2L12);
                // Each call builds its own set of extension lines, all leading to the node passed
                // in, here the hand-in action.
                var extended = Extension(b, handIn);
                // The schematics path runs Q2L11, then Q2L12 only if Burac is dead, then an
                // extension line, then TownHall.HandIn, then back to the menu.
                b.Chain(hand, buracDead);
                b.Connect(buracDead, dead);
                b.Connect(buracDead, extended);
                b.Connect(dead, extended);
                more.availableChoices.Add(TreeBuilder.Choice(AnswerSchematics, new CarriesSchematics()));
                b.Connect(more, hand);

                // Levant.
                var steel = b.Say(Q2L13);
                // Setting baliratold hides both the Levant report and the Levant failure report,
                // and is one condition of the broken-promise line at the start.
                var steelTold = b.Do(_ => VendavelEvents.Set("prirabex.vendavel.q2.baliratold"));
                b.Chain(steel, Extension(b, steelTold));
                b.Chain(steelTold, more);
                more.availableChoices.Add(TreeBuilder.Choice(AnswerLevant, new When
                {
                    Test = () => VendavelEvents.IsMember() && GatheringWinds.LevantDone()
                        && !VendavelEvents.Has("prirabex.vendavel.q2.baliratold")
                }));
                b.Connect(more, steel);

                // The Montcalm Tribe.
                var tribe = b.Say(Q2L15);
                var tribeTold = b.Do(_ => VendavelEvents.Set("prirabex.vendavel.q2.montcalmtold"));
                b.Chain(tribe, Extension(b, tribeTold));
                b.Chain(tribeTold, more);
                more.availableChoices.Add(TreeBuilder.Choice(AnswerMontcalm, new When
                {
                    Test = () => VendavelEvents.IsMember() && GatheringWinds.MontcalmDone()
                        && !VendavelEvents.Has("prirabex.vendavel.q2.montcalmtold")
                }));
                b.Connect(more, tribe);

                // The infirmary.
                var wounded = b.Say(Q2L16);
                // The infirmary report works like the Montcalm one, plus a scene log line.
                var woundedTold = b.Do(_ =>
                {
                    VendavelEvents.Set("prirabex.vendavel.q2.infirmarytold");
                    SceneLog.Info("Gathering Winds: Balira told the wounded are back on their feet (section 4's report; an extension).");
                });
                b.Chain(wounded, Extension(b, woundedTold));
                b.Chain(woundedTold, more);
                more.availableChoices.Add(TreeBuilder.Choice(AnswerInfirmary, new When
                {
                    Test = () => VendavelEvents.IsMember() && GatheringWinds.InfirmaryDone()
                        && !VendavelEvents.Has("prirabex.vendavel.q2.infirmarytold")
                }));
                b.Connect(more, wounded);

                // Section 1 failed.
                var buracFailed = b.If(() => VendavelEvents.Has("prirabex.vendavel.q2.buracfailed"));
                var f1b = b.Say(Q2F1b);
                var f1c = b.Say(Q2F1c);
                // FailureTold does nothing when the flag is already set, so each failure is logged
                // only once.
                var s1Told = b.Do(_ => FailureTold("prirabex.vendavel.q2.s1failtold", "section 1, the defense schematics"));
                // If buracfailed is set she says Q2F1b; otherwise Q2F1c. Both lead to s1Told.
                b.Connect(buracFailed, f1b);
                b.Connect(buracFailed, f1c);
                b.Chain(f1b, s1Told);
                b.Connect(f1c, s1Told);
                b.Chain(s1Told, more);
                more.availableChoices.Add(TreeBuilder.Choice(AnswerS1Failed, new When
                {
                    Test = () => VendavelEvents.IsMember() && GatheringWinds.SchematicsFailedEarly()
                        && !VendavelEvents.Has("prirabex.vendavel.q2.s1failtold")
                }));
                b.Connect(more, buracFailed);

                // Section 2 failed.
                var spared = b.If(() => VendavelEvents.Has("prirabex.vendavel.q2.spared"));
                var returned = b.If(() => VendavelEvents.Has("prirabex.vendavel.q2.returned"));
                var f2b = b.Say(Q2F2b);
                var f2c = b.Say(Q2F2c);
                var f2d = b.Say(Q2F2d);
                var s2Told = b.Do(_ => FailureTold("prirabex.vendavel.q2.s2failtold", "section 2, Levant"));
                // Three outcomes: if spared is set, Q2F2b; otherwise, if returned is set, Q2F2c;
                // otherwise Q2F2d.
                b.Connect(spared, f2b);
                b.Connect(spared, returned);
                b.Connect(returned, f2c);
                b.Connect(returned, f2d);
                b.Chain(f2b, s2Told);
                b.Connect(f2c, s2Told);
                b.Connect(f2d, s2Told);
                b.Chain(s2Told, more);
                // Once Levant has been reported as a success (baliratold), this failure answer
                // stays hidden even while LevantFailedEarly holds.
                more.availableChoices.Add(TreeBuilder.Choice(AnswerS2Failed, new When
                {
                    Test = () => VendavelEvents.IsMember() && GatheringWinds.LevantFailedEarly()
                        && !VendavelEvents.Has("prirabex.vendavel.q2.baliratold")
                        && !VendavelEvents.Has("prirabex.vendavel.q2.s2failtold")
                }));
                b.Connect(more, spared);

                // Section 3 failed.
                var f3b = b.Say(Q2F3b);
                // Section 3 has one failure line, chained straight to its flag and back to the
                // menu.
                var s3Told = b.Do(_ => FailureTold("prirabex.vendavel.q2.s3failtold", "section 3, the Montcalm Tribe"));
                b.Chain(f3b, s3Told, more);
                more.availableChoices.Add(TreeBuilder.Choice(AnswerS3Failed, new When
                {
                    Test = () => VendavelEvents.IsMember() && GatheringWinds.MontcalmLost()
                        && !VendavelEvents.Has("prirabex.vendavel.q2.s3failtold")
                }));
                b.Connect(more, f3b);

                // Added last so it stays at the bottom, with End as the final connection.
                more.availableChoices.Add(TreeBuilder.Choice(AnswerThatIsAll, null));
                b.Connect(more, b.End());

                // The march greeting, ahead of her usual start.
                var prime = graph.primeNode;
                // When the march is due, AllDone picks G1Full or G1 before the march choice.
                // Otherwise control passes to prime and the dialogue starts as before.
                var marchDue = b.If(GatheringWinds.MarchDue);
                var allDone = b.If(GatheringWinds.AllDone);
                var full = b.Say(G1Full);
                var partial = b.Say(G1);
                // Then we march leads to R1 and GatheringWinds.March. Not yet, offered only while
                // OptionalOpen holds, leads to R2 and then into her answer menu directly, skipping
                // her greeting.
                var march = b.Answers(TreeBuilder.Choice(AnswerMarch, null),
                    TreeBuilder.Choice(AnswerNotYetMarch, new When { Test = GatheringWinds.OptionalOpen }));
                var gather = b.Say(R1);
                var marching = b.Do(_ => GatheringWinds.March());
                var quick = b.Say(R2);
                var hold = b.Do(_ => SceneLog.Info("Gathering Winds: \"Not yet.\" Balira holds the march for the optional sections."));
                b.Connect(marchDue, allDone);
                b.Connect(marchDue, prime);
                b.Connect(allDone, full);
                b.Connect(allDone, partial);
                b.Chain(full, march);
                b.Chain(partial, march);
                b.Connect(march, gather);
                b.Connect(march, quick);
                b.Chain(gather, marching, b.End());
                b.Chain(quick, hold, answers);

                // Levant's broken promise, told once before anything else.
                var broken = b.If(() => VendavelEvents.IsMember()
                    && VendavelEvents.Has("prirabex.vendavel.q2.returned")
                    && VendavelEvents.Has("prirabex.vendavel.q2.baliratold")
                    && !VendavelEvents.Has("prirabex.vendavel.q2.balirabroken"));
                var noSteel = b.Say(Q2L14);
                var breaks = b.Do(_ => VendavelEvents.Set("prirabex.vendavel.q2.balirabroken"));
                // prime was read above, before this replacement. Read afterwards, it would be the
                // broken check itself, and marchDue's false branch would loop back into it.
                graph.primeNode = broken;
                // If she was told of Levant's steel and returned is set, she says Q2L14 and sets
                // balirabroken, so it is said only once. Both branches then reach the march check.
                b.Connect(broken, noSteel);
                b.Connect(broken, marchDue);
                b.Chain(noSteel, breaks, marchDue);

                // Reports the two answers inserted here (index+1 and index+2) and the size of the
                // orders menu.
                VendavelRisingPlugin.Log.LogMessage("Balira's Gathering Winds answers added (answers "
                    + (index + 1) + "-" + (index + 2) + " of " + answers.availableChoices.Count
                    + "; " + more.availableChoices.Count + " under \"About my orders.\"; the march greeting).");
            }

            // Marks a failed section as reported to Balira, once.
            private static void FailureTold(string uid, string section)
            {
                // Makes repeat calls a no-op, so the flag and the log line are written once.
                if (VendavelEvents.Has(uid)) return;
                VendavelEvents.Set(uid);
                SceneLog.Info("Gathering Winds: Balira told " + section + " failed (a report, no extension).");
            }

            // Her extension line for the number of extensions granted so far, each
            // leading on to next. Returns the first node of the choice.
            private static Node Extension(TreeBuilder b, Node next)
            {
                // Builds a ladder in which check k tests Extensions() <= k, goes to line k when
                // true and to the next check when false; the last line has no check. With 2
                // extensions, checks 0 and 1 fail and check 2 shows the third line. With 4 or
                // more, all three fail and the fourth shows. Returns the first check.
                Node first = null;
                ConditionNode previous = null;
                for (var k = 0; k < Q2Extension.Length; k++)
                {
                    var line = b.Say(Q2Extension[k]);
                    b.Chain(line, next);
                    if (k == Q2Extension.Length - 1)
                    {
                        if (previous == null) first = line;
                        else b.Connect(previous, line);
                        break;
                    }
                    // count copies k so each lambda keeps its own value; capturing k itself would
                    // give every check the loop's final value.
                    var count = k;
                    var check = b.If(() => GatheringWinds.Extensions() <= count);
                    b.Connect(check, line);
                    if (previous == null) first = check;
                    else b.Connect(previous, check);
                    previous = check;
                }
                return first;
            }

            private static void Vote()
            {
                // Read before any flag is set. True means the vote came through the routed lie,
                // without the hermit having read the letter.
                var luckyLie = !VendavelEvents.Has("prirabex.vendavel.init.hermitread");
                // baliradone hides Join and Letter, shows Vote, and ends the hermit's Carrying
                // condition.
                VendavelEvents.Set("prirabex.vendavel.init.baliradone");
                VendavelRisingPlugin.Log.LogMessage("Balira's favour done"
                    + (luckyLie ? " by a lucky lie: the hermit's thread is closed." : " with the hermit's words."));
            }

            private static void Caught()
            {
                // Sets liecaught; the log marks Initiation as failed.
                VendavelEvents.Set("prirabex.vendavel.init.liecaught");
                VendavelRisingPlugin.Log.LogMessage("Balira caught a lie: Initiation fails (F2).");
            }

            /// <summary>
            /// These flag readers serve both the choice conditions and the role and again checks in
            /// Inject.
            /// </summary>
            internal static bool Asked() => VendavelEvents.Has("prirabex.vendavel.init.baliraasked");
            internal static bool Done() => VendavelEvents.Has("prirabex.vendavel.init.baliradone");
            internal static bool HermitRead() => VendavelEvents.Has("prirabex.vendavel.init.hermitread");
        }

        // The hermit's side of the favour: the player hands him Balira's letter,
        // and he gives the words she asks for.
        [HarmonyPatch(typeof(DialogueTreeController), "GetInstance")]
        internal static class Hermit
        {
            /// <summary>
            /// Keys are matched after TrimEnd. BaliraAnswerKey marks the player answer the new one
            /// follows, and GreetingKey marks the hermit line given to TreeBuilder.
            /// </summary>
            private const string BaliraAnswerKey = "Player_Hermit_Vendavel_a_00";
            private const string GreetingKey = "Trainer_Cierzo_Hermit_01";
            private const string AnswerGive = "Balira asked me to bring you a letter.";
            private const string H1 = "Balira? After all these years, she sends a letter instead of coming herself. ...Give it here.";
            private const string H2 = "(The hermit reads in silence for a long time.)";
            private const string H3 = "She was my apprentice, the best I ever had. She twisted another's Inside Wind, and I banished her for it. I never asked why.";
            private const string H4 = "Her own mother bound her to that man, and he was cruel when no one was looking. She was a child, and frightened, and I was not there.";
            private const string H5 = "Tell her that what was twisted can still be set straight, and that the Inside Wind remembers who she was.";
            private const string H6 = "Go. And walk carefully, in that fortress of hers.";

            [HarmonyPostfix]
            private static void Postfix(Graph __result)
            {
                if (!(__result is DialogueTreeExt graph)) return;
                try
                {
                    // The hermit's answer menu is taken to be the first multiple-choice node that
                    // holds the Balira answer.
                    var answers = graph.allNodes.OfType<MultipleChoiceNodeExt>().FirstOrDefault(n =>
                        n.availableChoices.Any(c => c.statement != null && c.statement.meta != null
                            && c.statement.meta.TrimEnd() == BaliraAnswerKey));
                    // If AnswerGive is already present, this graph was injected before and is left
                    // alone.
                    if (answers == null || answers.availableChoices.Any(c => c.statement != null && c.statement.text == AnswerGive)) return;
                    var greeting = graph.allNodes.OfType<StatementNodeExt>().FirstOrDefault(n =>
                        n.statement != null && n.statement.meta != null
                            && n.statement.meta.TrimEnd() == GreetingKey);
                    // Without the greeting, the letter answer is skipped with a warning rather
                    // than an error.
                    if (greeting == null) { VendavelRisingPlugin.Log.LogWarning("The hermit's greeting not found; Balira's letter answer not added."); return; }
                    Inject(graph, greeting, answers);
                }
                catch (Exception e)
                {
                    VendavelRisingPlugin.Log.LogError("The hermit's letter answer could not be added: " + e);
                }
            }

            /// <summary>
            /// Shown only in the middle of the favour: asked, not yet read, not yet voted. Once
            /// read, it disappears, so the letter is delivered only once.
            /// </summary>
            private static bool Carrying() => BaliraFavour.Offered()
                && VendavelEvents.Has("prirabex.vendavel.init.baliraasked")
                && !VendavelEvents.Has("prirabex.vendavel.init.hermitread")
                && !VendavelEvents.Has("prirabex.vendavel.init.baliradone");

            /// <summary>
            /// Builds the reading as one straight chain from H1 to End, with the flag set just
            /// before End, and hangs it on a single new answer.
            /// </summary>
            private static void Inject(DialogueTreeExt graph, StatementNodeExt speaker, MultipleChoiceNodeExt answers)
            {
                var b = new TreeBuilder(graph, speaker);
                var b1 = b.Say(H1);
                // The narration line is made as a plain statement node on the graph rather than
                // through b.Say, then chained like the others.
                var b2 = graph.AddNode<StatementNodeExt>();
                b2.statement = DialogueText.Auto(H2);
                var b3 = b.Say(H3);
                var b4 = b.Say(H4);
                var b5 = b.Say(H5);
                var b6 = b.Say(H6);
                // Setting hermitread here switches Balira's menu from the lies to the truth and
                // hides this answer.
                var read = b.Do(_ =>
                {
                    VendavelEvents.Set("prirabex.vendavel.init.hermitread");
                    VendavelRisingPlugin.Log.LogMessage("The hermit has read Balira's letter.");
                });
                b.Chain(b1, b2, b3, b4, b5, b6, read, b.End());
                // The node was found by this key, so FindIndex is at least 0 and index at least 1,
                // one past the key answer. The insert and the connection share that index.
                var index = answers.availableChoices.FindIndex(c => c.statement != null
                    && c.statement.meta != null && c.statement.meta.TrimEnd() == BaliraAnswerKey) + 1;
                answers.availableChoices.Insert(index, new MultipleChoiceNodeExt.Choice(DialogueText.Auto(AnswerGive))
                { condition = new When { Test = Carrying } });
                graph.ConnectNodes(answers, b1, index, -1);
                VendavelRisingPlugin.Log.LogMessage("The hermit's letter answer added (answer " + (index + 1) + " of " + answers.availableChoices.Count + ").");
            }
        }
    }
}
