/*
 * Builds one quest item whose journal lines mirror a set of event flags, then keeps the world
 * host's copy of it in step with those flags. Build turns the static Lines table into log
 * signatures on a copy of a template item. Tick compares a flag snapshot from State with the last
 * one synced and calls Sync only when it differs, while OnSceneReady forces a silent sync after
 * loading. Sync runs on the host only: it stores a fail reason once, gives the quest if needed,
 * writes each visible line with its completed mark, and ends the quest on joining or failing. Hush
 * and CompleteSilently use reflection so a restore on load raises no notifications.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace VendavelRising
{
    /// <summary>
    /// Takes you into the faction. The quest's journal follows the event flags. It advances
    /// through the favours and completes when you join.
    ///
    /// State
    ///   state[0..14]  fifteen event flags, in order
    ///   state[15]     why it failed: 0 none, 1 a warlord died, 2 Balira's lie was caught,
    ///                 3 you pledged to another faction.
    /// </summary>
    internal static class InitiationQuest
    {
        /// <summary>
        /// The quest's own item ID: Build passes it as New_ItemID, and Sync uses it to find or
        /// create the host's learned copy.
        /// </summary>
        public const int ID = -88200;
        /// <summary>
        /// Existing item whose template ApplyTemplate copies to make the quest.
        /// </summary>
        private const int TemplateID = 7011620;
        private const string Name = "Initiation";

        /// <summary>
        /// Values stored as the stack of the failed event, with 0 meaning no failure. FailReasonNow
        /// returns them, and the journal lines f1 to f3 each compare against one of them.
        /// </summary>
        private const int FailWarlordDead = 1;
        private const int FailLieCaught = 2;
        private const int FailOtherFaction = 3;

        private static bool Has(string uid)
        {
            return VendavelEvents.Has(uid);
        }

        private static bool AllFavours()
        {
            // True only with all three favour flags. It is both the completion of j2 and the
            // visibility of j7, so the commit line appears exactly when the favours line is
            // ticked.
            return Has("prirabex.vendavel.init.crockdone") && Has("prirabex.vendavel.init.rospadone")
                && Has("prirabex.vendavel.init.baliradone");
        }

        private static int FailReason()
        {
            // The stored reason. Sync calls FailReasonNow only while this is 0, so once a reason
            // is set it is never recomputed.
            return VendavelEvents.Stack("prirabex.vendavel.init.failed");
        }

        private static int FailReasonNow()
        {
            // Checks run in priority order: joining overrides everything, then a caught lie, then
            // a dead warlord, then another faction. For example, a caught lie together with a dead
            // warlord gives 2.
            if (Has("prirabex.vendavel.joined"))
                return 0;

            if (Has("prirabex.vendavel.init.liecaught"))
                return FailLieCaught;

            // Any one of these three flags counts as a dead warlord.
            if (Has("_v46xbZBvkazYLDKHuGEDA") || Has("iBXvhnEkykqE6iiex4MOvw") || Has("fUvpH2pEGkiK_Vce0Qxutg"))
                return FailWarlordDead;

            if (Has("bjVloYMQxk6KXx0gph2A1Q"))
                return FailOtherFaction;

            return 0;
        }

        // --- the journal ---

        private class Line
        {
            public string UID;
            public string Text;
            /// <summary>
            /// Both delegates are evaluated on every Sync: Shown decides whether the line is
            /// written at all, and Completed decides its tick.
            /// </summary>
            public Func<bool> Shown;
            public Func<bool> Completed;
        }

        /// <summary>
        /// Build adds signatures in this order and Sync writes lines in the same order; Build
        /// expects all ten to reach the item. The failure lines only ever appear and never
        /// complete.
        /// </summary>
        private static readonly Line[] Lines = new[]
        {
            new Line
            {
                // Always shown, so a started quest always has at least this line. Note that j5
                // also counts as done on baliradone, so it ticks even without the hermitread flag.
                UID = "prirabex.vendavel.init.j1",
                Text = "To join the Vendavel, talk to Crock at the gate of the Fortress of " +
                       "Vendavel, in the south-west of the Chersonese.",
                Shown = () => true,
                Completed = () => Has("prirabex.vendavel.init.crockmet")
            },
            new Line
            {
                UID = "prirabex.vendavel.init.j2",
                Text = "Do a favour for Crock, Balira and Rospa, the Vendavel's warlords.",
                Shown = () => Has("prirabex.vendavel.init.crockmet"),
                Completed = AllFavours
            },
            new Line
            {
                UID = "prirabex.vendavel.init.j3",
                Text = "Bring Crock 2 Gaberry Wine and 1 Meat Stew.",
                Shown = () => Has("prirabex.vendavel.init.crockasked"),
                Completed = () => Has("prirabex.vendavel.init.crockdone")
            },
            new Line
            {
                UID = "prirabex.vendavel.init.j4",
                Text = "Bring Rospa the rusted sword of Brand, or 300 silver.",
                Shown = () => Has("prirabex.vendavel.init.rospaasked"),
                Completed = () => Has("prirabex.vendavel.init.rospadone")
            },
            new Line
            {
                UID = "prirabex.vendavel.init.j5",
                Text = "Deliver Balira's letter to the Cabal of Winds hermit, beyond Ghost Pass.",
                Shown = () => Has("prirabex.vendavel.init.baliraasked"),
                Completed = () => Has("prirabex.vendavel.init.hermitread") || Has("prirabex.vendavel.init.baliradone")
            },
            new Line
            {
                UID = "prirabex.vendavel.init.j6",
                Text = "Return to Balira with the hermit's words.",
                Shown = () => Has("prirabex.vendavel.init.hermitread"),
                Completed = () => Has("prirabex.vendavel.init.baliradone")
            },
            new Line
            {
                UID = "prirabex.vendavel.init.j7",
                Text = "Return to Crock and commit to the faction.",
                Shown = AllFavours,
                Completed = () => Has("prirabex.vendavel.joined")
            },
            new Line
            {
                UID = "prirabex.vendavel.init.f1",
                Text = "The Vendavel will not take you in, now that one of its warlords is dead.",
                Shown = () => FailReason() == FailWarlordDead,
                Completed = () => false
            },
            new Line
            {
                UID = "prirabex.vendavel.init.f2",
                Text = "Balira caught you lying. The Vendavel will not take you in.",
                Shown = () => FailReason() == FailLieCaught,
                Completed = () => false
            },
            new Line
            {
                UID = "prirabex.vendavel.init.f3",
                Text = "You have pledged yourself to another faction.",
                Shown = () => FailReason() == FailOtherFaction,
                Completed = () => false
            }
        };

        /// private notification flags, reached by reflection; Hush does nothing when either
        /// is missing
        private static readonly FieldInfo NotificationPending = AccessTools.Field(typeof(QuestProgress), "m_notificationPending");
        private static readonly FieldInfo NotificationRequired = AccessTools.Field(typeof(QuestProgress), "m_notificationRequired");

        /// the private DisableQuest overload that takes the final state
        private static readonly MethodInfo DisableQuestWithState = AccessTools.Method(
            typeof(QuestProgress), "DisableQuest", new Type[] { typeof(QuestProgress.ProgressState) });

        /// characters the game uses to pack quests for the network
        private static readonly char[] NetworkSeparators = new[] { '~', '|', ':', ';', '#', '\\', '$' };

        /// <summary>
        /// Reports only the first separator found and only logs it; the text is still used
        /// unchanged. For example, "a:b" logs ':'.
        /// </summary>
        internal static void CheckNetworkSafe(string uid, string text)
        {
            int at = text.IndexOfAny(NetworkSeparators);
            if (at >= 0)
                VendavelRisingPlugin.Log.LogError("Journal line " + uid + " contains '" + text[at]
                    + "', which the game uses to pack quests for the network: a guest will see "
                    + "the quest cut short. Text: " + text);
        }

        // --- building ---

        /// <summary>
        /// Builds the quest item from its template and checks that every journal line
        /// reached it.
        /// </summary>
        public static void Build()
        {
            // One Simple signature per table line, with UID and text copied as they stand.
            var signatures = new List<SideLoader.SL_QuestLogEntrySignature>();

            foreach (var line in Lines)
            {
                CheckNetworkSafe(line.UID, line.Text);
                signatures.Add(new SideLoader.SL_QuestLogEntrySignature
                {
                    UID = line.UID,
                    Text = line.Text,
                    Type = SideLoader.QuestLogEntrySignatureType.Simple
                });
            }

            // Copies TemplateID under ID, with a single QuestProgress extension carrying the
            // signatures.
            var quest = new SideLoader.SL_Quest
            {
                Target_ItemID = TemplateID,
                New_ItemID = ID,
                Name = Name,
                IsSideQuest = false,
                ItemExtensions = new SideLoader.SL_ItemExtension[]
                {
                    new SideLoader.SL_QuestProgress { LogSignatures = signatures.ToArray() }
                }
            };
            // Must run before the prefab lookup below, which finds the item by its new ID.
            quest.ApplyTemplate();

            var prefab = ResourcesPrefabManager.Instance.GetItemPrefab(ID);
            var progress = prefab != null ? prefab.GetComponent<QuestProgress>() : null;
            // Comes out as -1 when the prefab, its QuestProgress or its signature list is missing,
            // so the error then reads "-1 of 10".
            int count = progress != null && progress.EditorLogSignatures != null ? progress.EditorLogSignatures.Count : -1;

            if (count == Lines.Length)
                VendavelRisingPlugin.Log.LogMessage("Quest " + ID + " 'Initiation' built (" + count + " journal lines).");
            else
                VendavelRisingPlugin.Log.LogError("Quest " + ID + " 'Initiation' built wrong: "
                    + count + " of " + Lines.Length + " journal lines.");
        }

        // --- giving, writing and completing ---

        /// <summary>
        /// The journal's state: each flag in order as '1' or '0', then the fail reason.
        /// </summary>
        public static string State()
        {
            // The same fifteen flags, in the order the class summary gives; the last five are the
            // ones FailReasonNow reads.
            string[] flags = new[]
            {
                "prirabex.vendavel.init.started", "prirabex.vendavel.init.crockmet", "prirabex.vendavel.init.crockasked",
                "prirabex.vendavel.init.crockdone", "prirabex.vendavel.init.rospaasked", "prirabex.vendavel.init.rospadone",
                "prirabex.vendavel.init.baliraasked", "prirabex.vendavel.init.hermitread", "prirabex.vendavel.init.baliradone",
                "prirabex.vendavel.joined",
                "bjVloYMQxk6KXx0gph2A1Q", "_v46xbZBvkazYLDKHuGEDA", "iBXvhnEkykqE6iiex4MOvw", "fUvpH2pEGkiK_Vce0Qxutg",
                "prirabex.vendavel.init.liecaught"
            };

            var chars = new char[flags.Length];
            for (int i = 0; i < flags.Length; i++)
                chars[i] = Has(flags[i]) ? '1' : '0';

            // For example, with only started and crockmet set and no failure, this gives
            // "110000000000000" followed by "0".
            return new string(chars) + FailReason();
        }

        /// <summary>Syncs the journal whenever the state has changed since the last
        /// successful sync.</summary>
        public static void Tick()
        {
            string state = State();
            // _lastState advances only when Sync returns true. A sync refused because the host or
            // managers weren't ready is therefore retried on the next tick, and the first tick
            // always syncs because _lastState starts null.
            if (state != _lastState && Sync(false))
                _lastState = state;
        }

        private static string _lastState;

        /// <returns>whether the journal could be restored now</returns>
        public static bool OnSceneReady()
        {
            // On false _lastState is left as it was, so Tick will still sync once the host is
            // ready.
            if (!Sync(true))
                return false;

            _lastState = State();
            return true;
        }

        /// <summary>
        /// Gives the quest, writes the journal and completes or fails it. Runs on the host
        /// only.
        /// </summary>
        /// <param name="silent">restoring on load: the quest ends without its notification
        /// and the journal's pending notification is dropped</param>
        /// <returns>false when the host or the managers are not ready yet</returns>
        public static bool Sync(bool silent)
        {
            if (PhotonNetwork.isNonMasterClientInRoom || QuestEventManager.Instance == null
                || CharacterManager.Instance == null)
                return false;

            var host = CharacterManager.Instance.GetWorldHostCharacter();
            if (host == null || host.Inventory == null || host.Inventory.QuestKnowledge == null)
                return false;

            var knowledge = host.Inventory.QuestKnowledge;
            bool joined = Has("prirabex.vendavel.joined");
            bool started = Has("prirabex.vendavel.init.started");

            // Null when the host hasn't learned the quest, or when the learned item isn't a Quest.
            var learned = knowledge.IsItemLearned(ID)
                ? knowledge.GetItemFromItemID(ID) as Quest : null;

            int fail = FailReason();
            // A reason is computed only while the quest is started, not joined and without a
            // stored reason. After AddEvent the stored value is re-read, so the lines and the
            // ending below use it.
            if (fail == 0 && started && !joined)
            {
                int now = FailReasonNow();
                if (now != 0)
                {
                    QuestEventManager.Instance.AddEvent("prirabex.vendavel.init.failed", now, true);
                    fail = FailReason();
                    VendavelRisingPlugin.Log.LogMessage("Initiation failed: reason " + now + " (1 warlord dead, 2 lie caught, 3 other faction).");
                }
            }

            if (learned == null)
            {
                // No quest is given before the started flag or after joining; returning true
                // counts this as synced.
                if (!started || joined)
                    return true;

                // The new quest is parented under the knowledge's transform and then added to it.
                learned = ItemManager.Instance.GenerateItemNetwork(ID) as Quest;
                if (learned == null)
                {
                    VendavelRisingPlugin.Log.LogError("Initiation could not be created: item " + ID + " is not a quest.");
                    // Returns true, so Tick stores the state and tries again only after the flags
                    // change.
                    return true;
                }

                learned.transform.SetParent(knowledge.transform);
                knowledge.AddItem(learned);
                VendavelRisingPlugin.Log.LogMessage("Initiation given to " + host.Name + ".");
            }

            var progress = learned.GetComponent<QuestProgress>();
            if (progress == null)
            {
                VendavelRisingPlugin.Log.LogError("Initiation has no QuestProgress: its journal cannot be written.");
                return true;
            }

            // Enabled only while neither completed nor processing, so a finished quest is not
            // restarted.
            if (!progress.IsCompleted && !progress.IsProcessing)
                progress.EnableQuest();

            int shown = 0;
            foreach (var line in Lines)
            {
                if (!line.Shown())
                    continue;

                // Looked up by the line's UID; a null here means Build's signatures didn't reach
                // this item.
                var signature = progress.GetLogSignature(new UID(line.UID));
                if (signature == null)
                {
                    VendavelRisingPlugin.Log.LogError("Initiation line " + line.UID + " is missing from the quest item.");
                    continue;
                }

                bool done = line.Completed();
                // Written only when there is no entry yet or its completed mark differs, so
                // unchanged lines are left as they are.
                if (Existing(progress, signature.UID) == null || Existing(progress, signature.UID).IsCompleted != done)
                    progress.UpdateLogEntry(signature.UID, false, signature, done);

                shown++;
            }

            // The outcome is the joined flag: success whenever joined, even if a reason was stored
            // earlier, and failure otherwise.
            if (joined || fail != 0)
            {
                if (!progress.IsCompleted)
                {
                    // On load the quest ends through the reflective path without a notification;
                    // otherwise SetIsCompleted shows the normal one.
                    if (silent)
                        CompleteSilently(progress, learned, joined);
                    else
                        progress.SetIsCompleted(joined);

                    VendavelRisingPlugin.Log.LogMessage("Initiation " + (joined ? "completed" : "failed")
                        + (silent ? " (restored on load)." : "."));
                }
            }

            // Runs on every silent sync, including while the quest is still in progress, dropping
            // any notification the entry writes above queued.
            if (silent)
                Hush(progress);

            VendavelRisingPlugin.Log.LogMessage("Initiation journal " + (silent ? "restored" : "updated") + ": "
                + shown + " line(s), state " + State() + ".");
            return true;
        }

        /// <summary>The log entry for this signature, if there is one.</summary>
        private static QuestLogEntry Existing(QuestProgress progress, UID signatureUID)
        {
            // Linear scan that returns the first non-null entry with a matching signature, or null
            // when the list itself is null.
            var entries = progress.LogEntries;
            if (entries == null)
                return null;

            for (int i = 0; i < entries.Count; i++)
                if (entries[i] != null && entries[i].SignatureUID == signatureUID)
                    return entries[i];

            return null;
        }

        /// <summary>
        /// Drops the journal's pending notification and marks the log up to date.
        /// </summary>
        internal static void Hush(QuestProgress progress)
        {
            // Both fields are required, since clearing only one would leave the notification
            // half-pending.
            if (NotificationPending == null || NotificationRequired == null)
                return;

            // Unity's CancelInvoke stops a delayed call to that method still queued on this
            // component, so it cannot fire after the flags are cleared.
            progress.CancelInvoke("DelayedUpdateNotification");
            NotificationPending.SetValue(progress, false);
            NotificationRequired.SetValue(progress, false);
            progress.SetIsUpToDate();
        }

        /// <summary>
        /// Ends the quest with the given outcome through DisableQuest, without its
        /// notification, and falls back to SetIsCompleted when that method is missing.
        /// </summary>
        internal static void CompleteSilently(QuestProgress progress, Quest quest, bool success)
        {
            // The fallback ends the quest through the ordinary path, notification included.
            if (DisableQuestWithState == null)
            {
                progress.SetIsCompleted(success);
                return;
            }

            // Passes the private overload its final state: Success or Failed.
            DisableQuestWithState.Invoke(progress, new object[] {
                success ? QuestProgress.ProgressState.Success : QuestProgress.ProgressState.Failed });

            // When the invoke left the quest without a completion time, Quest.SetIsCompleted is
            // called as well.
            if (quest.CompletionGameTime == 0f)
                quest.SetIsCompleted();
        }
    }
}
