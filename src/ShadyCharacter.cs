/*
 * Puts a quest-giving character in one scene and keeps three things in step: a flag saying he
 * belongs, his body on the current screen, and his entry in the host's journal. Tick runs only on
 * the host or offline. It works out whether he belongs from the host's quest and two other flags,
 * copies that into the shadyhere flag, and then rewrites the journal entry. Show only reads that
 * flag, so it works on any client, and it spawns or removes the body, attaching a rebuilt dialogue
 * tree. Init must run first, because Tick does nothing while the journal signature is null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;


namespace VendavelRising
{
    // A stranger on the beach by Cierzo who points us to the Vendavel fortress while
    // Looking to the Future is open.

    internal static class ShadyCharacter
    {
        public const string UID = "prirabex.vendavel.shady";

        // The quest he belongs to.
        private const int LookingToTheFuture = 7011002;

        // The conversation.
        private const string B1 = "Psst. You. Yeah, you — the one with Cierzo's Blood Price hanging round your neck.";
        private const string B2 = "Word travels fast on the beach. They squeezed you for silver you'll never finish paying, and you still thank them for it.";
        private const string B3 = "Out at Vendavel, nobody asks what your family owes. We don't pay Blood Prices. We collect them.";
        private const string AnswerWho = "Who's 'we'?";
        private const string AnswerWhere = "Where is this Vendavel?";
        private const string AnswerNo = "I'm not interested in bandits.";
        private const string B5 = "The Vendavel. Three warlords, one fortress, and more blades every week. Soon every tribe in Aurai will have to reckon with us.";
        private const string B6 = "Suit yourself. Go back to your Chamberlady and your debts. But the offer stands, if you ever tire of paying.";
        private const string B7 = "The fortress sits on the beach in the <color=#00CCFF><b>south-west of the Chersonese</b></color>. Ask for <color=#00CCFF><b>Crock at the gate</b></color>, and tell him you want to join. He won't throw you in a cell... probably.";
        private const string B8 = "And if Burac's men ask, you never saw me.";
        private const string B9 = "Still here? The fortress won't come to you. South-west, on the beach. Ask for Crock.";

        // His journal entry.
        private const string J10UID = "prirabex.vendavel.lttf.shady";
        private const string J10 = "Talk to the Shady Character by Cierzo's gate.";

        /// <summary>
        /// Reflection handle on DialogueTree's private actor-parameter list, which AttachDialogue
        /// reads to bind the first actor slot to his body.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ActorParameters
            = HarmonyLib.AccessTools.Field(typeof(NodeCanvas.DialogueTrees.DialogueTree), "_actorParameters");

        /// <summary>
        /// The body on the current screen, or null; Show is the only place that sets or clears it.
        /// </summary>
        private static GameObject _npc;
        private const string Name = "Shady Character";

        /// <summary>
        /// Created once by Init; while it is null, Init has not run and Tick returns at once.
        /// </summary>
        private static QuestLogEntrySignature _j10;

        // These hold his journal entry to exactly what is true, however often the book is redrawn.
        private static bool _journalRestored;
        /// <summary>
        /// The started flag as 0 or 1 followed by the entry count, e.g. "13" when started with
        /// three entries; SyncJournal skips its work while this still matches.
        /// </summary>
        private static string _lastJournalState;

        // How he looks and where he stands.
        private static readonly StandingNpcLook Look = new StandingNpcLook
        {
            Name = "Shady Character", Female = false,
            Scene = "ChersoneseNewTerrain", Position = new Vector3(129.501f, 33.394f, 1449.198f), Facing = 126.9f,
            Pose = "idl_humanIdleArmsCross_a",
            Skin = 3, Face = 5, HairStyle = 10, HairColour = 2,
            Helmet = 3000033, Chest = 3000030, Boots = 3000034
        };


        public static void Init()
        {
            // The signature doubles as the marker that Init has already run, so a second call does
            // nothing.
            if (_j10 != null) return;

            InitiationQuest.CheckNetworkSafe(J10UID, J10);

            _j10 = new QuestLogEntrySignature();
            new SL_QuestLogEntrySignature
            {
                UID    = J10UID,
                Text   = J10,
                Type   = QuestLogEntrySignatureType.AddOnQuestProgress
            }.Apply(_j10);

            VendavelRisingPlugin.Log.LogMessage("Shady Character ready (" + Look.Scene + ").");
        }

        // He is there only while Looking to the Future is open, we may still join, and Crock
        // has not been met yet.
        private static bool Belongs()
        {
            // A missing host, missing knowledge or an unlearned quest all give null here, and so
            // false.
            Quest lttf = HostQuest(LookingToTheFuture);
            return lttf != null && !lttf.IsCompleted && VendavelEvents.CanJoin()
                && !VendavelEvents.Has("prirabex.vendavel.init.crockmet");
        }

        // The host's quest: only the host's progress counts.
        private static Quest HostQuest(int id)
        {
            // Each null link in the chain ends in a null quest rather than an exception.
            Character host = CharacterManager.Instance != null ? CharacterManager.Instance.GetWorldHostCharacter() : null;
            CharacterQuestKnowledge knowledge = host != null && host.Inventory != null ? host.Inventory.QuestKnowledge : null;
            // The quest must be learned and the item found must really be a Quest; otherwise the
            // result is null.
            return knowledge != null && knowledge.IsItemLearned(id) ? knowledge.GetItemFromItemID(id) as Quest : null;
        }

        public static void OnSceneReady()
        {
            // A fresh screen means the journal may have been redrawn without us in it.
            _journalRestored = false;
            // Clearing the cache gets SyncJournal past its skip check, and the next write counts
            // as the first, so it is hushed.
            _lastJournalState = null;
            Tick();
        }

        public static void Tick()
        {
            // Guests never write the flag or the journal; they only read shadyhere in Show.
            if (_j10 == null || PhotonNetwork.isNonMasterClientInRoom) return;

            bool belongs = Belongs();

            // The flag is written only when it disagrees with Belongs, so repeated ticks cause no
            // writes.
            if (belongs != VendavelEvents.Has("prirabex.vendavel.init.shadyhere"))
            {
                if (belongs) VendavelEvents.Set("prirabex.vendavel.init.shadyhere");
                else VendavelEvents.Clear("prirabex.vendavel.init.shadyhere");
            }

            // Runs even when he no longer belongs, because once he has been heard his entry must
            // still be kept completed.
            SyncJournal(belongs);
        }

        public static void Show()
        {
            // Needs both the right scene and the host-set flag; if either fails, a body already
            // standing is removed.
            bool wanted = SceneManagerHelper.ActiveSceneName == Look.Scene
                          && VendavelEvents.Has("prirabex.vendavel.init.shadyhere");

            if (wanted && _npc == null)
            {
                // Build may return null; then nothing is attached, and the next call tries again
                // because the body is still null.
                _npc = StandingNpc.Build(UID, Look);
                if (_npc != null)
                {
                    AttachDialogue(_npc);
                    VendavelRisingPlugin.Log.LogMessage("Shady Character stands by Cierzo's gate on this screen.");
                }
            }
            else if (!wanted && _npc != null)
            {
                // Drops the voice registered by AttachDialogue before the object goes.
                Voices.Unspeak(_npc);
                UnityEngine.Object.Destroy(_npc);
                _npc = null;
                VendavelRisingPlugin.Log.LogMessage("Shady Character removed from this screen (no longer needed).");
            }
        }

        // His entry in Looking to the Future: open while he is to be found, completed once he
        // has been heard.
        private static void SyncJournal(bool belongs)
        {
            Quest lttf = HostQuest(LookingToTheFuture);
            QuestProgress progress = lttf != null ? lttf.GetComponent<QuestProgress>() : null;
            // Nothing is written unless the quest exists and is still in progress.
            if (progress == null || !progress.IsProcessing) return;

            bool started = VendavelEvents.Has("prirabex.vendavel.init.started");

            // With neither flag set, the entry is left alone; once started is set, it is kept even
            // after he stops belonging.
            if (!belongs && !started) return;

            // Example: started with four log entries gives "14"; an entry added from elsewhere
            // changes the count and forces a recheck.
            string state = (started ? "1" : "0") + progress.LogEntries.Count;

            // Nothing has changed since we last wrote.
            if (_journalRestored && state == _lastJournalState) return;

            bool firstWrite = !_journalRestored;

            QuestLogEntry mine = null;
            // If several entries share the UID, the last one found is the one checked.
            foreach (QuestLogEntry entry in progress.LogEntries)
                if (entry != null && entry.SignatureUID == _j10.UID) mine = entry;

            // Writes only when the entry is missing or its completed state disagrees with started,
            // e.g. an open entry once started is true gets marked completed.
            if (mine == null || mine.IsCompleted != started)
                progress.UpdateLogEntry(_j10.UID, false, _j10, started);

            // Only the very first write on a screen is hushed.
            if (firstWrite) InitiationQuest.Hush(progress);

            _journalRestored = true;
            // Worked out again after the write, because UpdateLogEntry may have added an entry and
            // changed the count; storing the earlier string would force one more pass.
            _lastJournalState = (started ? "1" : "0") + progress.LogEntries.Count;
        }

        // He gets a dialogue tree of his own, taken from the game's trainer template.
        private static void AttachDialogue(GameObject npc)
        {
            // Any failure is logged and leaves him standing but silent; Show does not retry,
            // because the body is already set.
            try
            {
                // The trainer template carries a dialogue tree we can rebuild.
                GameObject tree = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("editor/templates/TrainerTemplate"));
                TreeBuilder.LocalTalk(tree, DialogueText.Name(Name));
                // Parenting the tree to the body means destroying the body also destroys the tree.
                tree.transform.parent   = npc.transform;
                tree.transform.position = npc.transform.position;
                tree.transform.rotation = npc.transform.rotation;

                var dialogueController = tree.GetComponentInChildren<DialogueTreeController>();
                // The graph must be the extended tree type, because Build adds extended statement
                // and choice nodes to it.
                var graph              = dialogueController != null ? dialogueController.graph as DialogueTreeExt : null;
                if (graph == null)
                {
                    VendavelRisingPlugin.Log.LogError("Shady Character: the trainer template has no dialogue tree; he cannot talk.");
                    return;
                }

                // Whose name the lines are spoken under.
                foreach (DialogueActorLocalize localize in tree.GetComponentsInChildren<DialogueActorLocalize>(true))
                    localize.LocKey = DialogueText.Name(Name);

                // His voice.
                Voices.Speak(npc, DialogueText.Name(Name), "HostileMan");

                // The first DialogueActor found in the copied template is taken as his body's
                // actor.
                var bodyDialogueActor = tree.GetComponentInChildren<DialogueActor>();
                if (bodyDialogueActor != null)
                {
                    bodyDialogueActor.SetName(Name);
                    bodyDialogueActor.SetActorRefKey(DialogueText.Name(Name));
                }

                // Only slot zero is rebound to him; an empty list leaves the template's binding as
                // it was.
                if (ActorParameters.GetValue(graph) is List<DialogueTree.ActorParameter> actorParameters && actorParameters.Count > 0)
                {
                    actorParameters[0].actor = bodyDialogueActor;
                    actorParameters[0].name  = DialogueText.Name(Name);
                }

                Build(graph);
                VendavelRisingPlugin.Log.LogMessage("Shady Character's dialogue built.");
            }
            catch (Exception ex)
            {
                VendavelRisingPlugin.Log.LogError("Shady Character's dialogue could not be built: " + ex);
            }
        }

        // The story itself. We build the whole conversation and drop the template's own nodes.
        private static void Build(DialogueTreeExt graph)
        {
            // Each line becomes a new statement node spoken under his name key.
            StatementNodeExt Say(string text)
            {
                var node = graph.AddNode<StatementNodeExt>();
                node.statement = DialogueText.Auto(text);
                node.SetActorName(DialogueText.Name(Name));
                return node;
            }

            // The template's nodes are dropped first, so the new condition node is the only way
            // in.
            graph.allNodes.Clear();
            ConditionNode entry = graph.AddNode<ConditionNode>();
            // A NodeCanvas ConditionNode takes its first connection when the test passes and its
            // second when it fails, so the order of the two connections from entry below decides
            // idle versus hook.
            entry.condition = new Check { Test = () => VendavelEvents.Has("prirabex.vendavel.init.started") };
            graph.primeNode = entry;

            StatementNodeExt idle  = Say(B9);
            StatementNodeExt hook  = Say(B1);
            Node proof = Say(B2);
            StatementNodeExt who   = Say(B3);

            // Voice lines borrowed from vanilla ones.
            DialogueText.VoiceLike(hook.statement, "OtherInns_BloodSun_07");
            DialogueText.VoiceLike(who.statement, "OtherInns_BloodSun_05");
            DialogueText.VoiceLike(idle.statement, "OtherInns_BloodSun_01");

            // Each choice follows the outgoing connection at the same position, so the connections
            // from ask must stay in the order Who, Where, No.
            var ask = graph.AddNode<MultipleChoiceNodeExt>();
            ask.availableChoices.Add(TreeBuilder.Choice(AnswerWho, null));
            ask.availableChoices.Add(TreeBuilder.Choice(AnswerWhere, null));
            ask.availableChoices.Add(TreeBuilder.Choice(AnswerNo, null));

            Node whoAreThey = Say(B5);
            Node refuse     = Say(B6);
            Node whereTo    = Say(B7);
            Node farewell   = Say(B8);

            // The flag is set only at the end of the full route, so walking away partway through
            // leaves him unheard.
            ActionNode heard = graph.AddNode<ActionNode>();
            heard.action = new Run { Body = _ => Heard() };

            // The long and short routes each get their own finish node.
            Node end = graph.AddNode<FinishNode>();
            Node idleEnd = graph.AddNode<FinishNode>();


            // Already heard: he only repeats the way to the fortress.
            graph.ConnectNodes(entry, idle);

            // Not heard yet: the whole pitch, then the choices, each ending at the directions.
            graph.ConnectNodes(entry, hook);
            graph.ConnectNodes(idle, idleEnd);
            graph.ConnectNodes(hook, proof);
            graph.ConnectNodes(proof, who);
            graph.ConnectNodes(who, ask);
            graph.ConnectNodes(ask, whoAreThey);
            graph.ConnectNodes(ask, whereTo);
            graph.ConnectNodes(ask, refuse);
            // Where leads straight to the directions, while who and no get one more line before
            // them.
            graph.ConnectNodes(whoAreThey, whereTo);
            graph.ConnectNodes(refuse, whereTo);
            graph.ConnectNodes(whereTo, farewell);
            // The action follows the farewell, so Heard runs only after the last line.
            graph.ConnectNodes(farewell, heard);
            graph.ConnectNodes(heard, end);
        }

        // Hearing him in full is what sends us to the fortress, whichever road we gave before.
        private static void Heard()
        {
            // If joining is no longer possible, hearing him changes nothing, and he opens with the
            // full pitch next time.
            if (!VendavelEvents.CanJoin()) return;

            // Switches his entry condition to the short repeat line and, at the next host sync,
            // marks his journal entry completed.
            VendavelEvents.Set("prirabex.vendavel.init.started");
            VendavelRisingPlugin.Log.LogMessage("The Shady Character has been heard: Initiation starts.");
        }
    }
}
