/*
 * Makes the Montcalm Clan Fort peaceful for briefed Vendavel members and adds the Montcalm
 * leader's section 3 talk to his dialogue. Peaceful() combines membership, briefing, the Montcalm
 * errand's outcome events and the quest state. One Harmony postfix uses it to override two quest
 * event checks on the fort's tree. Another postfix, on dialogue tree instancing, puts a closing
 * line and a conditional talk ahead of the tree that holds Rastarte's Ancestral Peacemaker line.
 * Each of the talk's three endings hands a variant number to MontcalmDuel.Choose.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Conditions;
using UnityEngine;

namespace VendavelRising
{
    // =====================================================================
    //  The Montcalm Clan Fort
    //  Section 3 of the Vendavel quest.
    // =====================================================================
    internal static class MontcalmFort
    {
        // The scene that holds the Montcalm Clan Fort.
        internal const string FortScene = "Chersonese_Dungeon9";

        // The GameObject name of the talking tree behavior in the fort.
        private const string TreeName = "Tree Behavior UNPC";

        /// <summary>
        /// Quest event UID that TreeAnswers forces to read as having occurred.
        /// </summary>
        private const string StartedRissa = "TgLS5hK3fE-pofU_R730ww";

        /// <summary>
        /// Quest event UID that TreeAnswers forces to read as not having occurred.
        /// </summary>
        private const string DoneQuest4 = "1nGk1TyMbUi3VmSdn32zCg";

        // The fort is peaceful for briefed Vendavel members, unless the
        // Montcalm errand failed outside a duel started here, and stays so
        // after the quest is over only when the Montcalm were won.
        internal static bool Peaceful()
        {
            // Without membership and the briefing, the fort is never peaceful, whatever the
            // outcome events say.
            if (!VendavelEvents.IsMember() || !GatheringWinds.BriefingGiven())
                return false;
            // A recorded failure makes the fort hostile, except while MontcalmDuel.StartedHere is
            // set.
            if (VendavelEvents.Has("prirabex.vendavel.q2.montcalmfailed") && !MontcalmDuel.StartedHere)
                return false;
            // While the quest runs, the fort is peaceful at this point. After QuestOver, only the
            // montcalmwon event keeps it so.
            return !GatheringWinds.QuestOver()
                   || VendavelEvents.Has("prirabex.vendavel.q2.montcalmwon");
        }

        /// <summary>
        /// Handle of the last scene that logged the peaceful message. -1 means no scene has logged
        /// yet.
        /// </summary>
        private static int _loggedScene = -1;

        /// <summary>
        /// Inside the fort, while it is peaceful, the tree's two quest event
        /// checks answer as if the first had happened and the second had not.
        /// </summary>
        [HarmonyPatch(typeof(Condition_QuestEventOccured), "OnCheck")]
        internal static class TreeAnswers
        {
            /// <summary>
            /// As a postfix it runs after the stock OnCheck, so assigning __result replaces the
            /// original answer.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(Condition_QuestEventOccured __instance, ref bool __result)
            {
                QuestEventReference eventRef = __instance.QuestEventRef;
                // Without an event reference, the stock result stands.
                if (eventRef == null)
                    return;
                string uid = eventRef.EventUID;
                // Every other quest event check keeps its stock answer.
                if (uid != StartedRissa && uid != DoneQuest4)
                    return;

                Component owner = __instance.agent;
                // Only the named tree in the fort scene, and only while Peaceful() holds, is
                // overridden. Everywhere else the stock result stands.
                if (owner == null
                    || owner.gameObject.name != TreeName
                    || owner.gameObject.scene.name != FortScene
                    || !Peaceful())
                    return;

                // StartedRissa answers true and DoneQuest4 answers false.
                __result = uid == StartedRissa;
                int scene = owner.gameObject.scene.handle;
                // OnCheck can run many times. Comparing handles logs the message only once per
                // scene handle.
                if (_loggedScene != scene)
                {
                    _loggedScene = scene;
                    SceneLog.Info("Montcalm: the fort is peaceful for the Vendavel (vanilla's tree shows Rastarte and the allied tribe).");
                }
            }
        }
    }

    /// <summary>
    /// Adds the Montcalm leader's section 3 conversation ahead of the
    /// dialogue tree that holds Rastarte's Ancestral Peacemaker line: the
    /// talk that ends in one of three duel variants, and his closing line
    /// once the Montcalm are won.
    /// </summary>
    [HarmonyPatch(typeof(DialogueTreeController), "GetInstance")]
    internal static class MontcalmTalk
    {
        /// <summary>
        /// Meta key of Rastarte's first line. It is compared after TrimEnd, so trailing whitespace
        /// in the meta still matches.
        /// </summary>
        private const string RastarteFirstKey = "Ramza_BC_ANC_PEACE_01";

        private const string Farewell =
            "Farewell.";

        private const string M0 =
            "Outsiders don't walk into Montcalm unless they want something. Say what it is, and be quick about it.";

        private const string AnswerJoin =
            "I come from the Vendavel. We march on Cierzo, and we want the Montcalm with us.";

        private const string M1 =
            "The Vendavel. Raiders who come to my door instead of my walls. That alone earns you a hearing. Cierzo, you said?";

        private const string M2 =
            "Cierzo let Estelle die and called it an accident. If the Vendavel mean to burn that town, the Montcalm will gladly watch it burn.";

        private const string AnswerFight =
            "Don't watch. Fight with us.";

        private const string M3 =
            "Fight... My heart says yes. But my heart is not what keeps this tribe alive. The ghosts do. Nothing we do, we do without their blessing.";

        private const string M4 =
            "I will ask them, and you will help me. The ghosts feed on the bodies we hang outside our walls. Beat me halfway into the grave, Vendavel, and they will come to me. Do it here and now. Hard and well.";

        private const string M5 =
            "But first, warm me up. A good blow, square in the face. The ghosts like a skull that rings.";

        private const string AnswerPunch = "(Punch him)";
        private const string AnswerNoPunch = "I won't hit a man who's just standing there.";

        private const string K1 =
            "Soft, are we? Then you'll face me with a clear head. Pray you hit harder than you talk.";

        private const string K2 =
            "Ha! Yes! Again, harder!";

        private const string AnswerPunchAgain = "(Punch him again)";
        private const string AnswerOnce = "Once is enough.";

        private const string K3 =
            "Hm. One will do.";

        private const string K4 =
            "...There. There it is. The ringing. Now, before it fades!";

        private const string T1 =
            "They are listening, Vendavel. Knock me down!";

        private const string Z5 =
            "The ghosts are restless. They're waiting for your march.";

        private static bool Has(string uid)
        {
            return VendavelEvents.Has(uid);
        }

        /// <summary>
        /// The talk opens only while the fort is peaceful, the quest is not over, and none of
        /// montcalmwon, montcalmfailed or duelvariant is recorded. For example, once duelvariant is
        /// recorded the talk stays closed.
        /// </summary>
        internal static bool Open()
        {
            return MontcalmFort.Peaceful()
                   && !Has("prirabex.vendavel.q2.montcalmwon")
                   && !Has("prirabex.vendavel.q2.montcalmfailed")
                   && !GatheringWinds.QuestOver()
                   && !Has("prirabex.vendavel.q2.duelvariant");
        }

        [HarmonyPostfix]
        private static void Postfix(Graph __result)
        {
            // Only DialogueTreeExt graphs are changed. Other graphs pass through untouched.
            if (!(__result is DialogueTreeExt tree))
                return;

            try
            {
                var statements = tree.allNodes.OfType<StatementNodeExt>().ToList();
                // Finding M1 means this graph already carries the injected talk, so it is not
                // added a second time.
                if (statements.Any(n => n.statement != null && n.statement.text == M1))
                    return; // already injected

                // Rastarte's first line both identifies his tree and is passed to TreeBuilder as
                // the voice for the added nodes.
                StatementNodeExt firstLine = statements.FirstOrDefault(n =>
                    n.statement != null && n.statement.meta != null
                    && n.statement.meta.TrimEnd() == RastarteFirstKey);
                if (firstLine == null)
                    return; // not the right character's tree

                Inject(tree, firstLine);
            }
            catch (Exception e)
            {
                // The exception is logged instead of leaving GetInstance.
                VendavelRisingPlugin.Log.LogError("Section 3 (Montcalm) dialogue could not be added: " + e);
            }
        }

        private static void Inject(DialogueTreeExt graph, StatementNodeExt voice)
        {
            var b = new TreeBuilder(graph, voice);

            // The two connections from this node are made at the end of Inject. The first goes to
            // M0 and the second goes to the original prime node.
            var conditionalOpen = b.If(Open);
            var m0 = b.Say(M0);
            // Choices pair with outgoing connections in connection order. AnswerJoin leads to M1
            // (first Connect) and Farewell leads to End (second).
            var m0reply = b.Answers(
                TreeBuilder.Choice(AnswerJoin),
                TreeBuilder.Choice(Farewell));
            b.Chain(m0, m0reply);

            var m1 = b.Say(M1);
            var m2 = b.Say(M2);
            var m3reply = b.Answers(
                TreeBuilder.Choice(AnswerFight));
            var m3 = b.Say(M3);
            var m4 = b.Say(M4);
            var m5 = b.Say(M5);
            var m5reply = b.Answers(
                TreeBuilder.Choice(AnswerPunch),
                TreeBuilder.Choice(AnswerNoPunch));

            b.Connect(m0reply, m1);
            b.Connect(m0reply, b.End());

            // The single-choice m3reply sits between M2 and M3, so the player must answer "Fight
            // with us" before M3.
            b.Chain(m1, m2, m3reply, m3, m4, m5, m5reply);

            var k2 = b.Say(K2);
            var k2reply = b.Answers(
                TreeBuilder.Choice(AnswerPunchAgain),
                TreeBuilder.Choice(AnswerOnce));
            b.Chain(k2, k2reply);

            // The first choice of m5reply, the punch, leads to K2.
            b.Connect(m5reply, k2);

            // The second choice, no punch, leads to K1 and duel variant 1.
            b.Connect(m5reply, Ending(b, K1, 1, "stronger (no punch)"));
            // Punching again leads to K4 and variant 3.
            b.Connect(k2reply, Ending(b, K4, 3, "normal, confused (two punches)"));
            // Stopping after one punch leads to K3 and variant 2.
            b.Connect(k2reply, Ending(b, K3, 2, "normal (one punch)"));

            // his closing line once the Montcalm are won
            var echo = b.If(() => VendavelEvents.IsMember() && Has("prirabex.vendavel.q2.montcalmwon"));
            // The closing line ends the conversation right after it is spoken.
            var z5 = b.Say(Z5);
            b.Chain(z5, b.End());

            // entry order: the closing line, then the talk, then the stock tree
            var prime = graph.primeNode;
            // The old prime node is saved first, because it becomes the false branch at the end
            // and the stock tree stays reachable.
            graph.primeNode = echo;
            // If echo passes, Z5 is spoken. Otherwise control moves to conditionalOpen.
            b.Connect(echo, z5);
            b.Connect(echo, conditionalOpen);
            b.Connect(conditionalOpen, m0);
            // If Open() fails, the original tree runs as before.
            b.Connect(conditionalOpen, prime);

            VendavelRisingPlugin.Log.LogMessage("Rastarte's section 3 lines added (before his Ancestral Peacemaker talk).");
        }

        /// <summary>
        /// Builds the outcome line, then T1, then the duel action, then End. It returns the outcome
        /// node so the caller can connect a choice to it.
        /// </summary>
        private static Node Ending(TreeBuilder b, string outcome, int variant, string name)
        {
            StatementNodeExt o = b.Say(outcome);
            var t1 = b.Say(T1);
            // The lambda captures variant and name, so each ending passes its own values to
            // Choose.
            ActionNode duel = b.Do(_ => MontcalmDuel.Choose(variant, name));
            b.Chain(o, t1, duel, b.End());
            return o;
        }
    }
}
