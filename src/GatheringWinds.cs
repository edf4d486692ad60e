/*
 * Runs a timed main quest whose journal is worked out from story event flags, not stored for
 * itself. A static table of journal lines pairs each text with a predicate for when it appears and
 * one for when it is ticked, and every predicate reads flags through VendavelEvents.Has. Build
 * turns that table into a cloned quest item at load. Tick and OnSceneReady call Sync, which gives
 * the host player the quest, writes the shown lines, and closes the quest once the clock runs out
 * or the march is ordered. The story hooks at the end let dialogue start the clock, order the
 * march and ask which sections are still open.
 */
using System;
using System.Collections.Generic;
using SideLoader;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using SideLoader.Model;

namespace VendavelRising
{
    /// <summary>
    /// Every member is static, so all journal and flag logic is shared process-wide, and the only
    /// cached state is the last fingerprint that Tick compares against.
    /// </summary>
    internal static class GatheringWinds
    {
        /// <summary>
        /// The new item ID that Build clones the template into, and that Sync looks up in, or
        /// creates for, the host's quest knowledge.
        /// </summary>
        public const int ID = -88201;
        /// <summary>
        /// The existing quest item that Build copies to make this quest.
        /// </summary>
        private const int TemplateID = 7011620;
        private const string Name = "Gathering Winds";

        // The whole window, and what each report to Balira buys back.
        public const int ClockHours = 960;     // 40 days, on the quest's clock
        /// <summary>
        /// The deadline is ClockHours + ExtensionHours × Extensions(), so it runs from 960 hours
        /// with no reports up to 960 + 240 × 4 = 1920 hours with all four.
        /// </summary>
        public const int ExtensionHours = 240; // each report buys ten days
        /// <summary>
        /// Compared in SendReadyWhenDue against the age of the event it checks there, and not
        /// against the quest clock.
        /// </summary>
        private const int WaitHours = 72;      // 3 days from joining for General_ReadyQ1
        /// <summary>
        /// Measured by LockoutOver from the lockout event, and it is independent of the 40-day
        /// clock.
        /// </summary>
        public const int BergLockoutHours = 168; // 1 week, after Whitcombe recognizes you

        /// <summary>
        /// One journal entry. Shown decides whether Sync writes it at all, Completed decides
        /// whether it is ticked, and Timed is passed through to UpdateLogEntry.
        /// </summary>
        private class Line
        {
            /// <summary>
            /// Must be unique within Lines, because Build makes a signature with this UID and Sync
            /// finds it again through GetLogSignature.
            /// </summary>
            public string UID;
            public string Text;
            /// <summary>
            /// Set only on the clock lines, and handed unchanged to QuestProgress.UpdateLogEntry as
            /// its timed argument.
            /// </summary>
            public bool Timed;
            /// <summary>
            /// Checked on every Sync, and a line whose predicate is false is skipped rather than
            /// removed.
            /// </summary>
            public Func<bool> Shown;
            /// <summary>
            /// Only checked for lines whose Shown is true.
            /// </summary>
            public Func<bool> Completed;
        }

        /// <summary>
        /// The array order is both the signature order Build registers and the order Sync writes
        /// entries in, and its length is what Build checks the result against. The four j4 lines
        /// appear one per success report, as Extensions reaches 1 to 4. Lines whose Completed is
        /// always false stay open for good, and failure notes whose Completed is always true show
        /// already ticked. Each section's parent line and its steps also tick when the section
        /// fails, so a failed chain reads as closed rather than pending.
        /// </summary>
        private static readonly Line[] Lines = new[]
        {
            new Line{ UID="prirabex.vendavel.q2.j1", Timed=true, Text="Balira, in the Fortress of Vendavel, will have a task for you in at least 3 days.", Shown=()=>true, Completed=Ready},
            new Line{ UID="prirabex.vendavel.q2.j2", Text="Speak to Balira, in the Fortress of Vendavel.", Shown=Ready, Completed=Briefed},
            new Line{ UID="prirabex.vendavel.q2.j3", Timed=true, Text="In 40 days, the Vendavel marches on Cierzo.", Shown=Briefed, Completed=()=>false},
            new Line{ UID="prirabex.vendavel.q2.j4a", Timed=true, Text="Ten more days before the Vendavel marches on Cierzo.", Shown=()=>Extensions()>=1, Completed=()=>false},
            new Line{ UID="prirabex.vendavel.q2.j4b", Timed=true, Text="Ten more days before the Vendavel marches on Cierzo.", Shown=()=>Extensions()>=2, Completed=()=>false},
            new Line{ UID="prirabex.vendavel.q2.j4c", Timed=true, Text="Ten more days before the Vendavel marches on Cierzo.", Shown=()=>Extensions()>=3, Completed=()=>false},
            new Line{ UID="prirabex.vendavel.q2.j4d", Timed=true, Text="Ten more days before the Vendavel marches on Cierzo.", Shown=()=>Extensions()>=4, Completed=()=>false},
            new Line{ UID="prirabex.vendavel.q2.s1", Text="Recover Cierzo's defense schematics for Balira.", Shown=Briefed, Completed=()=>SchematicsDone()||S1Failed()},
            new Line{ UID="prirabex.vendavel.q2.s1k", Text="Get the Cierzo Town Key from Burac.", Shown=Briefed, Completed=()=>KeyHeld()||S1Failed()},
            new Line{ UID="prirabex.vendavel.q2.s1t", Text="Take Burac to the Fortress of Vendavel.", Shown=()=>TripPromised()||BuracDead(), Completed=()=>BuracDead()||AmbushLost()||S1Failed()},
            new Line{ UID="prirabex.vendavel.q2.s1d", Text="Take the Cierzo Town Key from Burac's body.", Shown=BuracDead, Completed=()=>KeyHeld()||S1Failed()},
            new Line{ UID="prirabex.vendavel.q2.s1v", Text="Search the vault below Cierzo's town hall for the defense schematics.", Shown=()=>Briefed()&&KeyHeld(), Completed=()=>SchematicsTaken()||S1Failed()},
            new Line{ UID="prirabex.vendavel.q2.s1b", Text="Bring the defense schematics to Balira.", Shown=SchematicsTaken, Completed=()=>SchematicsDone()||S1Failed()},
            new Line{ UID="prirabex.vendavel.q2.f1b", Text="Burac saw through your story. The defense schematics are out of reach.", Shown=BuracFailed, Completed=()=>true},
            new Line{ UID="prirabex.vendavel.q2.f1c", Text="Burac survived your ambush. The defense schematics are out of reach.", Shown=()=>SchematicsFailedEarly()&&!BuracFailed(), Completed=()=>true},
            new Line{ UID="prirabex.vendavel.q2.s1x", Text="Tell Balira the defense schematics are out of reach.", Shown=SchematicsFailedEarly, Completed=()=>Has("prirabex.vendavel.q2.s1failtold")||Ended()},
            new Line{ UID="prirabex.vendavel.q2.s2", Text="Convince the Kingdom of Levant to arm the Vendavel.", Shown=Briefed, Completed=()=>LevantDone()||S2Failed()},
            new Line{ UID="prirabex.vendavel.q2.s2c", Text="Speak to Cyrene, by the entrance to the palace in Levant.", Shown=Briefed, Completed=()=>CyreneSent()||S2Failed()},
            new Line{ UID="prirabex.vendavel.q2.s2q", Text="Speak to Queen Calixa in her palace.", Shown=CyreneSent, Completed=()=>QueenTask()||S2Failed()},
            new Line{ UID="prirabex.vendavel.q2.s2k", Text="Find Lord Edmund Whitcombe in Berg and kill him. Do not go back to the queen.", Shown=QueenTask, Completed=()=>LordDead()||S2Failed()},
            new Line{ UID="prirabex.vendavel.q2.s2l", Text="Lord Whitcombe and his wife walk by the Cabal of Wind Altar in Berg every evening at sunset.", Shown=Located, Completed=()=>LordDead()||S2Failed()},
            new Line{ UID="prirabex.vendavel.q2.s2d", Text="Lord Whitcombe is dead. Queen Calixa will hear of it.", Shown=LevantDone, Completed=()=>true},
            new Line{ UID="prirabex.vendavel.q2.s2t", Text="Tell Balira that Levant will arm the Vendavel.", Shown=LordDead, Completed=()=>Has("prirabex.vendavel.q2.baliratold")||S2Failed()||Ended()},
            new Line{ UID="prirabex.vendavel.q2.s2r", Text="You were caught and had to flee Berg. Let things settle for a week or so before going back.", Shown=()=>Has("prirabex.vendavel.q2.recognized"), Completed=LockoutOver},
            new Line{ UID="prirabex.vendavel.q2.f2b", Text="You spared Lord Whitcombe. Levant's weapons will not come.", Shown=()=>Has("prirabex.vendavel.q2.spared"), Completed=()=>true},
            new Line{ UID="prirabex.vendavel.q2.f2c", Text="You went back to Queen Calixa. Levant wants nothing to do with the Vendavel.", Shown=()=>Has("prirabex.vendavel.q2.returned")&&!Has("prirabex.vendavel.q2.spared"), Completed=()=>true},
            new Line{ UID="prirabex.vendavel.q2.f2d", Text="Lord Whitcombe got away. Levant's weapons will not come.", Shown=()=>Has("prirabex.vendavel.q2.lordescaped"), Completed=()=>true},
            new Line{ UID="prirabex.vendavel.q2.s2x", Text="Tell Balira that Levant will not arm the Vendavel.", Shown=()=>LevantFailedEarly()&&!Has("prirabex.vendavel.q2.baliratold"), Completed=()=>Has("prirabex.vendavel.q2.s2failtold")||Ended()},
            // Sections 3 and 4 are optional.
            new Line{ UID="prirabex.vendavel.q2.s3", Text="[Optional] Convince the Montcalm Tribe to join forces with the Vendavel.", Shown=Briefed, Completed=()=>MontcalmDone()||S3Failed()},
            new Line{ UID="prirabex.vendavel.q2.s3a", Text="Speak to Rastarte, Chamberlord of the Montcalm Tribe, inside the wooden fort in the Chersonese's north.", Shown=Briefed, Completed=()=>DuelChosen()||S3Failed()},
            new Line{ UID="prirabex.vendavel.q2.s3b", Text="Rastarte must consult the ghosts of the tunnels. Knock him down, so he can hear them.", Shown=DuelChosen, Completed=()=>MontcalmDone()||S3Failed()},
            new Line{ UID="prirabex.vendavel.q2.s3c", Text="The Montcalm Tribe and its ghosts will join the march on Cierzo.", Shown=MontcalmDone, Completed=()=>true},
            new Line{ UID="prirabex.vendavel.q2.s3t", Text="Tell Balira the Montcalm Tribe will march with the Vendavel.", Shown=MontcalmDone, Completed=()=>Has("prirabex.vendavel.q2.montcalmtold")||Ended()},
            new Line{ UID="prirabex.vendavel.q2.f3b", Text="Rastarte bested you. The Montcalm Tribe will not join the Vendavel.", Shown=MontcalmLost, Completed=()=>true},
            new Line{ UID="prirabex.vendavel.q2.s3x", Text="Tell Balira the Montcalm Tribe will not march with the Vendavel.", Shown=MontcalmLost, Completed=()=>Has("prirabex.vendavel.q2.s3failtold")||Ended()},
            new Line{ UID="prirabex.vendavel.q2.s4", Text="[Optional] Help the nurse heal the wounded in the Fortress of Vendavel's infirmary.", Shown=Briefed, Completed=()=>InfirmaryDone()||S4Failed()},
            new Line{ UID="prirabex.vendavel.q2.s4a", Text="Bring the nurse 3 Bandages and 3 Life Potions.", Shown=NurseAsked, Completed=()=>InfirmaryDone()||S4Failed()},
            new Line{ UID="prirabex.vendavel.q2.s4b", Text="Tell Balira the wounded are back on their feet.", Shown=InfirmaryDone, Completed=()=>Has("prirabex.vendavel.q2.infirmarytold")||Ended()},
            new Line{ UID="prirabex.vendavel.q2.f1", Text="Cierzo's defense schematics were never recovered.", Shown=()=>Ended()&&!SchematicsDone()&&!SchematicsFailedEarly(), Completed=()=>true},
            new Line{ UID="prirabex.vendavel.q2.f2", Text="Levant's weapons never came.", Shown=()=>Ended()&&!LevantDone()&&!LevantFailedEarly(), Completed=()=>true},
            new Line{ UID="prirabex.vendavel.q2.f3", Text="The Montcalm Tribe was never won over.", Shown=()=>Ended()&&!MontcalmDone()&&!MontcalmLost(), Completed=()=>true},
            new Line{ UID="prirabex.vendavel.q2.f4", Text="The wounded in the infirmary were left to fend for themselves.", Shown=()=>Ended()&&!InfirmaryDone(), Completed=()=>true},
            new Line{ UID="prirabex.vendavel.q2.f0", Text="The time is up. The Vendavel marches on Cierzo with what it has.", Shown=()=>Expired()&&!Marched(), Completed=()=>false},
            new Line{ UID="prirabex.vendavel.q2.j5", Text="Balira gave the order. The Vendavel marches on Cierzo.", Shown=()=>Marched(), Completed=()=>false}
        };

        // Each of the four success reports to Balira pushes the window
        // another ten days.
        internal static int Extensions()
        {
            // Counts the four report flags, giving a result from 0 to 4. The schematics flag is
            // the same one SchematicsDone reads, so handing over the schematics counts as its
            // report. For example, two reports give 2, and the deadline becomes 960 + 480 = 1440
            // hours.
            int n = 0;
            if (Has("prirabex.vendavel.q2.schematicsgiven")) n++;
            if (Has("prirabex.vendavel.q2.baliratold")) n++;
            if (Has("prirabex.vendavel.q2.montcalmtold")) n++;
            if (Has("prirabex.vendavel.q2.infirmarytold")) n++;
            return n;
        }

        // ---- State helpers ---------------------------------------------

        private static bool Has(string uid) { return VendavelEvents.Has(uid); }
        /// <summary>
        /// Set by SendReadyWhenDue once the wait has passed, and it gates the briefing line and
        /// BriefingDue.
        /// </summary>
        private static bool Ready() { return Has("6ghZqSwPzU-ewQhngVT_1Q"); }
        /// <summary>
        /// The clock flag that Brief sets. Its event age is also what Expired measures.
        /// </summary>
        private static bool Briefed() { return Has("prirabex.vendavel.q2.clock"); }
        /// <summary>
        /// The deadline is recomputed on each call, so every report made in time pushes expiry back
        /// by a further 240 hours. The result is false when there is no QuestEventManager or the
        /// briefing has not happened.
        /// </summary>
        internal static bool Expired()
        {
            var manager = QuestEventManager.Instance;
            return manager != null && Briefed() && manager.CheckEventExpire(
                "prirabex.vendavel.q2.clock", ClockHours + ExtensionHours * Extensions());
        }
        /// <summary>
        /// Set only by March.
        /// </summary>
        private static bool Marched() { return Has("prirabex.vendavel.q2.marched"); }
        /// <summary>
        /// The quest ends either way: the time ran out or Balira ordered the march. Every section's
        /// failure test and the final-summary lines depend on this.
        /// </summary>
        internal static bool Ended() { return Expired() || Marched(); }

        internal static bool SchematicsDone() { return Has("prirabex.vendavel.q2.schematicsgiven"); }
        /// <summary>
        /// Also true once the schematics have been taken, so the key steps stay ticked after the
        /// vault even if the key flag itself is not set.
        /// </summary>
        private static bool KeyHeld() { return Has("prirabex.vendavel.q2.key") || Has("prirabex.vendavel.q2.schematics"); }
        private static bool SchematicsTaken() { return Has("prirabex.vendavel.q2.schematics"); }
        /// <summary>
        /// Either promise about the trip, alone or with guards, counts.
        /// </summary>
        private static bool TripPromised() { return Has("prirabex.vendavel.q2.tripalone") || Has("prirabex.vendavel.q2.tripguards"); }
        private static bool BuracDead() { return Has("prirabex.vendavel.q2.buracdead"); }
        private static bool BuracFailed() { return Has("prirabex.vendavel.q2.buracfailed"); }
        private static bool AmbushLost() { return Has("prirabex.vendavel.q2.ambushlost"); }
        // Failure is full and final once the chapter cannot be completed.
        internal static bool SchematicsFailedEarly() { return BuracFailed() || (AmbushLost() && !Has("prirabex.vendavel.q2.buracconvinced")); }
        /// <summary>
        /// A section 1 line ticks on failure when the failure is early, or when the quest ends
        /// without the schematics being delivered. For example, if time runs out while the key is
        /// held, s1v and s1b both tick.
        /// </summary>
        private static bool S1Failed() { return SchematicsFailedEarly() || (Ended() && !SchematicsDone()); }

        /// <summary>
        /// Going back to the queen cancels the kill. With both lorddead and returned set, this is
        /// false and the f2c failure applies instead.
        /// </summary>
        internal static bool LevantDone() { return Has("prirabex.vendavel.q2.lorddead") && !Has("prirabex.vendavel.q2.returned"); }
        /// <summary>
        /// Any of these three flags fails the Levant section at once, even before the quest ends.
        /// </summary>
        internal static bool LevantFailedEarly() { return Has("prirabex.vendavel.q2.spared") || Has("prirabex.vendavel.q2.returned") || Has("prirabex.vendavel.q2.lordescaped"); }
        private static bool S2Failed() { return LevantFailedEarly() || (Ended() && !LevantDone()); }
        private static bool CyreneSent() { return Has("prirabex.vendavel.q2.cyrene"); }
        private static bool QueenTask() { return Has("prirabex.vendavel.q2.queen"); }
        private static bool Located() { return Has("prirabex.vendavel.q2.located"); }
        private static bool LordDead() { return Has("prirabex.vendavel.q2.lorddead"); }
        /// <summary>
        /// False until the lockout flag exists. After that it turns true once that event is 168
        /// hours old, which ticks the s2r line.
        /// </summary>
        private static bool LockoutOver()
        {
            var manager = QuestEventManager.Instance;
            return manager != null && Has("prirabex.vendavel.q2.lockout")
                && manager.CheckEventExpire("prirabex.vendavel.q2.lockout", BergLockoutHours);
        }

        internal static bool MontcalmDone() { return Has("prirabex.vendavel.q2.montcalmwon"); }
        internal static bool MontcalmLost() { return Has("prirabex.vendavel.q2.montcalmfailed"); }
        /// <summary>
        /// The Montcalm section fails early only on a lost duel. Otherwise it fails when the quest
        /// ends without a win.
        /// </summary>
        private static bool S3Failed() { return MontcalmLost() || (Ended() && !MontcalmDone()); }
        /// <summary>
        /// Also true once a result is known, so the knock-down step shows and ticks even without
        /// the duel flag.
        /// </summary>
        private static bool DuelChosen() { return Has("prirabex.vendavel.q2.duelvariant") || MontcalmDone() || MontcalmLost(); }

        internal static bool InfirmaryDone() { return Has("prirabex.vendavel.q2.infirmaryhealed"); }
        /// <summary>
        /// The infirmary section has no early failure, and it fails only when the quest ends
        /// unhealed.
        /// </summary>
        private static bool S4Failed() { return Ended() && !InfirmaryDone(); }
        private static bool NurseAsked() { return Has("prirabex.vendavel.q2.nurseasked"); }

        // ---- Build: the quest bundle -----------------------------------

        public static void Build()
        {
            // One plain-text signature is made per table entry, with the same UID and text, so
            // that Sync can match entries back to the table later.
            var lines = new List<SL_QuestLogEntrySignature>();
            foreach (var l in Lines)
            {
                InitiationQuest.CheckNetworkSafe(l.UID, l.Text);
                lines.Add(new SL_QuestLogEntrySignature
                {
                    UID = l.UID,
                    Text = l.Text,
                    Type = QuestLogEntrySignatureType.NormalText
                });
            }

            // Clones the template item into ID as a main quest, with one QuestProgress extension
            // that carries every signature.
            var sl = new SL_Quest
            {
                Target_ItemID = TemplateID,
                New_ItemID = ID,
                Name = Name,
                IsSideQuest = false,
                ItemExtensions = new[] 
                {
                    new SL_QuestProgress
                    {
                        LogSignatures = lines.ToArray()
                    }
                }
            };
            // Registers the clone, so that the prefab lookup just below can find it.
            sl.ApplyTemplate();


            // Is the bundle live, and what did it build?
            var item = ResourcesPrefabManager.Instance.GetItemPrefab(ID);
            // A missing prefab and a missing component both lead to null here.
            var qp = item != null ? item.GetComponent<QuestProgress>() : null;
            // The value is -1 when the prefab, the component or its signature list is missing,
            // which keeps "not built" apart from a wrong count.
            int built = (qp != null && qp.EditorLogSignatures != null) ? qp.EditorLogSignatures.Count : -1;
            if (built == Lines.Length)
                VendavelRisingPlugin.Log.LogMessage(
                    "Quest " + ID + " 'Gathering Winds' built (" + built + " journal lines).");
            else
                VendavelRisingPlugin.Log.LogError(
                    "Quest " + ID + " 'Gathering Winds' built wrong: " + built + " of "
                    + Lines.Length + " journal lines.");
        }

        // ---- Character side --------------------------------------------

        // The state last written to the journal; Tick re-syncs on any change.
        private static string _lastState;

        // A fingerprint of every flag the journal depends on.
        private static string State()
        {
            // Produces one "1"/"0" digit per flag or predicate, with "-" between sections and "-x"
            // plus the report count at the end. For example, "...-0-x2" means no march yet and two
            // reports. Expired and LockoutOver change with time alone, so the fingerprint changes
            // when a deadline passes even if no flag was set.
            return (Has("prirabex.vendavel.joined") ? "1" : "0")
                + (Ready() ? "1" : "0")
                + (Briefed() ? "1" : "0") + (Expired() ? "1" : "0") + (KeyHeld() ? "1" : "0") + (SchematicsTaken() ? "1" : "0")
                + (SchematicsDone() ? "1" : "0") + (TripPromised() ? "1" : "0") + (BuracDead() ? "1" : "0") + (BuracFailed() ? "1" : "0")
                + (AmbushLost() ? "1" : "0") + (Has("prirabex.vendavel.q2.buracconvinced") ? "1" : "0") + (Has("prirabex.vendavel.q2.s1failtold") ? "1" : "0") + "-"
                + (CyreneSent() ? "1" : "0") + (QueenTask() ? "1" : "0") + (Located() ? "1" : "0") + (LordDead() ? "1" : "0")
                + (Has("prirabex.vendavel.q2.spared") ? "1" : "0") + (Has("prirabex.vendavel.q2.returned") ? "1" : "0")
                + (Has("prirabex.vendavel.q2.recognized") ? "1" : "0") + (LockoutOver() ? "1" : "0") + (Has("prirabex.vendavel.q2.lordescaped") ? "1" : "0")
                + (Has("prirabex.vendavel.q2.fightover") ? "1" : "0") + (Has("prirabex.vendavel.q2.baliratold") ? "1" : "0")
                + (Has("prirabex.vendavel.q2.s2failtold") ? "1" : "0") + "-"
                + (DuelChosen() ? "1" : "0") + (MontcalmDone() ? "1" : "0") + (MontcalmLost() ? "1" : "0")
                + (Has("prirabex.vendavel.q2.montcalmtold") ? "1" : "0") + (Has("prirabex.vendavel.q2.s3failtold") ? "1" : "0") + "-"
                + (NurseAsked() ? "1" : "0") + (InfirmaryDone() ? "1" : "0")
                + (Has("prirabex.vendavel.q2.infirmarytold") ? "1" : "0") + "-"
                + (Marched() ? "1" : "0") + "-x" + Extensions();
        }

        /// <summary>
        /// Runs the ready check first, so that a ready flag set on this tick is already part of the
        /// fingerprint and the journal.
        /// </summary>
        public static void Tick()
        {
            SendReadyWhenDue();
            var state = State();
            // When nothing the journal depends on has changed, Sync is skipped entirely.
            if (state == _lastState) return;
            // The fingerprint is recorded only when Sync reports that it ran. After a false
            // result, the same state differs from _lastState again and Sync is retried on the next
            // tick.
            if (Sync(false)) _lastState = state;
        }

        /// <summary>
        /// Syncs whatever the cached fingerprint says, in silent mode, so that a loaded save gets
        /// its journal rebuilt without notifications.
        /// </summary>
        public static void OnSceneReady()
        {
            SendReadyWhenDue();
            if (Sync(true)) _lastState = State();
        }

        // Three days after the pledge, sends General_ReadyQ1, which opens
        // Balira's briefing.
        private static void SendReadyWhenDue()
        {
            var manager = QuestEventManager.Instance;
            // Only the host acts, only after joining, and only until the ready flag exists, so the
            // flag is set at most once.
            if (manager == null || PhotonNetwork.isNonMasterClientInRoom || !Has("prirabex.vendavel.joined") || Ready()) return;
            // Waits until the event checked here is 72 hours old.
            if (!manager.CheckEventExpire("P2rqNERqN0O1RhkD1ff7_w", WaitHours)) return;
            VendavelEvents.Set("6ghZqSwPzU-ewQhngVT_1Q");
            VendavelRisingPlugin.Log.LogMessage("Gathering Winds: 3 days since the pledge, General_ReadyQ1 sent; Balira will brief the player.");
        }

        /// <summary>
        /// Returns false only when it could not run: a non-host client, missing managers, or no
        /// host character or inventory. Every other path, including the logged errors, returns
        /// true, so the caller records the state and does not retry until a flag changes.
        /// </summary>
        public static bool Sync(bool silent)
        {
            // Host-authoritative: a client never mints quest items for itself.
            if (PhotonNetwork.isNonMasterClientInRoom) return false;
            if (QuestEventManager.Instance == null || CharacterManager.Instance == null) return false;
            // The journal lives on the world host's character, and other players' journals are not
            // written here.
            var player = CharacterManager.Instance.GetWorldHostCharacter();
            if (player == null || player.Inventory == null || player.Inventory.QuestKnowledge == null) return false;
            // Nothing to do before the player has joined.
            if (!Has("prirabex.vendavel.joined")) return true;

            var knowledge = player.Inventory.QuestKnowledge;

            // Give the quest item if the player does not have it yet.
            var quest = knowledge.IsItemLearned(ID)
                ? knowledge.GetItemFromItemID(ID) as Quest : null;
            if (quest == null)
            {
                quest = ItemManager.Instance.GenerateItemNetwork(ID) as Quest;
                if (quest == null)
                {
                    VendavelRisingPlugin.Log.LogError(
                        "Gathering Winds could not be created: item " + ID + " is not a quest.");
                    return true;
                }
                // Parents the new quest under the knowledge object before adding it, so it sits
                // with the rest of the player's quests.
                quest.transform.SetParent(knowledge.transform);
                knowledge.AddItem(quest);
                VendavelRisingPlugin.Log.LogMessage("Gathering Winds given to " + player.Name + ".");
            }

            var qp = quest.GetComponent<QuestProgress>();
            if (qp == null)
            {
                VendavelRisingPlugin.Log.LogError("Gathering Winds has no QuestProgress: its journal cannot be written.");
                return true;
            }
            // Enable the quest if it is neither completed nor running.
            if (!qp.IsCompleted && !qp.IsProcessing) qp.EnableQuest();

            // The journal is written only as far as the story has reached,
            // and a line is rewritten only when its state changes.
            int shown = 0;
            foreach (var l in Lines)
            {
                // Lines that are not yet shown are skipped. Entries written earlier are left as
                // they are, even if their line is hidden now.
                if (!l.Shown()) continue;
                // The entry must come from the quest's own signature, so a table UID that Build
                // did not register is logged and skipped.
                var signature = qp.GetLogSignature(new UID(l.UID));
                if (signature == null)
                {
                    VendavelRisingPlugin.Log.LogError("Gathering Winds line " + l.UID + " is missing from the quest item.");
                    continue;
                }
                bool completed = l.Completed();
                QuestLogEntry existing = Existing(qp, signature.UID);
                // Only presence and the ticked state are compared, not the text. A line that is
                // already written with the right state costs nothing.
                if (existing == null || existing.IsCompleted != completed)
                    qp.UpdateLogEntry(signature.UID, l.Timed, signature, completed);
                // Counts lines that are shown, whether or not they were rewritten, and leaves out
                // those with a missing signature. The count is used only for the log.
                shown++;
            }

            // Once the quest has ended, it succeeds if every section is done,
            // or if the march was ordered with the first two sections done.
            bool succeeded = AllDone();
            // The quest completes only once, because after IsCompleted is set this block is
            // skipped.
            if (Ended() && !qp.IsCompleted)
            {
                // For example, a march ordered with sections 1 and 2 done but 3 and 4 open gives
                // true. Expiry with only 1 and 2 done gives false, because the first-two rule
                // needs Marched. Expiry with all four done gives true.
                bool done = succeeded || (Marched() && SchematicsDone() && LevantDone());
                // On load, completion goes through InitiationQuest.CompleteSilently instead of
                // SetIsCompleted.
                if (silent) InitiationQuest.CompleteSilently(qp, quest, done);
                else qp.SetIsCompleted(done);
                VendavelRisingPlugin.Log.LogMessage("Gathering Winds " + (done ? "completed" : "ended")
                    + (Marched() ? " with the march Balira ordered" : " with the 40 days") + (silent ? " (restored on load)." : "."));
            }

            // Only the silent path calls Hush, after all entries and any completion have been
            // written.
            if (silent) InitiationQuest.Hush(qp);
            VendavelRisingPlugin.Log.LogMessage("Gathering Winds journal " + (silent ? "restored" : "updated")
                + ": " + shown + " line(s), state " + State() + ".");
            return true;
        }

        private static QuestLogEntry Existing(QuestProgress progress, UID signatureUID)
        {
            // Finds the entry by a linear search on SignatureUID, and returns null when the quest
            // has no entries yet.
            IList<QuestLogEntry> entries = progress.LogEntries;
            if (entries == null) return null;
            for (int i = 0; i < entries.Count; i++)
                if (entries[i] != null && entries[i].SignatureUID == signatureUID) return entries[i];
            return null;
        }

        // ---- Story hooks -----------------------------------------------

        // Stamp Balira's briefing with the deadline, once.
        internal static void Brief()
        {
            // Returns early once briefed, so this method sets the clock flag at most once.
            if (Briefed()) return;
            VendavelEvents.Set("prirabex.vendavel.q2.clock");
            VendavelRisingPlugin.Log.LogMessage("Gathering Winds: Balira's briefing given, the 40-day clock starts.");
        }

        internal static bool BriefingDue() { return Has("prirabex.vendavel.joined") && Ready() && !Briefed(); }
        internal static bool BriefingGiven() { return Has("prirabex.vendavel.joined") && Briefed(); }
        /// <summary>
        /// The briefing must be given, time must not have expired, and the section must not be
        /// delivered or failed early.
        /// </summary>
        internal static bool SchematicsOpen() { return Has("prirabex.vendavel.joined") && Briefed() && !Expired() && !SchematicsDone() && !SchematicsFailedEarly(); }
        internal static bool BuracIsDead() { return BuracDead(); }
        internal static bool QuestOver() { return Ended(); }
        /// <summary>
        /// Needs all four sections done, including the two optional ones. Sync treats this as
        /// success regardless of how the quest ended.
        /// </summary>
        internal static bool AllDone() { return SchematicsDone() && LevantDone() && MontcalmDone() && InfirmaryDone(); }

        // The march is due once both main sections have been reported to
        // Balira, done or failed, and any finished optional section too.
        internal static bool MarchDue()
        {
            // Uses VendavelEvents.IsMember instead of the joined flag. For example, section 1
            // failed and told, Levant done and told, Montcalm untried and infirmary unhealed gives
            // true. A lost Montcalm duel does not need its report, because only a won section
            // requires one.
            return VendavelEvents.IsMember() && Briefed() && !QuestOver()
                && (SchematicsDone() || Has("prirabex.vendavel.q2.s1failtold"))
                && (Has("prirabex.vendavel.q2.baliratold") || Has("prirabex.vendavel.q2.s2failtold"))
                && (!MontcalmDone() || Has("prirabex.vendavel.q2.montcalmtold"))
                && (!InfirmaryDone() || Has("prirabex.vendavel.q2.infirmarytold"));
        }

        // Whether an optional section is still open.
        internal static bool OptionalOpen() { return (!MontcalmDone() && !MontcalmLost()) || !InfirmaryDone(); }

        internal static void March()
        {
            // Guarded, so the march flag and the summary log are written once.
            if (Marched()) return;
            VendavelEvents.Set("prirabex.vendavel.q2.marched");
            // Once the march flag is set, Ended is true and any open optional section counts as
            // failed, which is why the summary calls it "open, now failed".
            SceneLog.Info("Gathering Winds: Balira gave the order, the Vendavel marches on Cierzo (sections 1 "
                + (SchematicsDone() ? "done" : "failed") + ", 2 " + (LevantDone() ? "done" : "failed")
                + ", 3 " + (MontcalmDone() ? "done" : (MontcalmLost() ? "failed" : "open, now failed"))
                + ", 4 " + (InfirmaryDone() ? "done" : "open, now failed") + ").");
        }

        // Whether the Levant section can still be pursued.
        internal static bool LevantOpen()
        {
            // True only after joining and the briefing, before the quest ends, and while Levant is
            // neither done nor failed early.
            return Has("prirabex.vendavel.joined") && Briefed() && !QuestOver()
                && !LevantDone() && !LevantFailedEarly();
        }
    }
}
