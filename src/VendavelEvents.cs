/*
 * Names every quest event uid the mod writes, all prefixed "prirabex.vendavel.", and the vanilla
 * uids it reads or sets. It then wraps QuestEventManager.Instance in small helpers. Register
 * creates the mod's own events through SideLoader's CustomQuests when the game does not already
 * know them. Has, Stack, Set, SetStack and Clear treat an event as present only when its stack is
 * above zero, and they read as absent or do nothing when no manager exists. IsMember, CanJoin and
 * Join build the membership rules on those helpers, and IsMember is what the Harmony patches and
 * VendavelAllies test.
 */
using System;
using System.Collections.Generic;
using SideLoader;
using SideLoader.Managers;

namespace VendavelRising {
    // the quest events the Vendavel Rising writes itself, and the vanilla
    // ones it reads
    static class VendavelEvents {
        // joined the Vendavel through Crock
        public const string Joined = "prirabex.vendavel.joined";

        // the initiation
        public const string InitStarted = "prirabex.vendavel.init.started";
        /// <summary>
        /// Each of these strings is a saved key and is also listed in OwnEvents; a constant added
        /// here but not to OwnEvents is never registered.
        /// </summary>
        public const string InitCrockMet = "prirabex.vendavel.init.crockmet";
        public const string InitCrockAsked = "prirabex.vendavel.init.crockasked";
        public const string InitCrockDone = "prirabex.vendavel.init.crockdone";
        public const string InitRospaAsked = "prirabex.vendavel.init.rospaasked";
        public const string InitRospaDone = "prirabex.vendavel.init.rospadone";
        public const string InitBaliraAsked = "prirabex.vendavel.init.baliraasked";
        public const string InitHermitRead = "prirabex.vendavel.init.hermitread";
        public const string InitBaliraDone = "prirabex.vendavel.init.baliradone";
        public const string InitLieCaught = "prirabex.vendavel.init.liecaught";
        public const string InitFailed = "prirabex.vendavel.init.failed";
        public const string InitRospaGift = "prirabex.vendavel.init.rospagift";
        public const string InitShadyHere = "prirabex.vendavel.init.shadyhere";

        // the second quest
        public const string Q2Clock = "prirabex.vendavel.q2.clock";
        /// <summary>
        /// Like the initiation events, each Q2 uid is created only through OwnEvents. Q2AwayHours,
        /// Q2ArrestGuard and Q2DuelVariant become stackable, and Q2Clock, Q2Lockout and Q2LeftBerg
        /// become timed, through the two lists below.
        /// </summary>
        public const string Q2Key = "prirabex.vendavel.q2.key";
        public const string Q2SchematicsTaken = "prirabex.vendavel.q2.schematics";
        public const string Q2SchematicsGiven = "prirabex.vendavel.q2.schematicsgiven";
        public const string Q2BuracAsked = "prirabex.vendavel.q2.buracasked";
        public const string Q2BuracWorried = "prirabex.vendavel.q2.buracworried";
        public const string Q2BuracConvinced = "prirabex.vendavel.q2.buracconvinced";
        public const string Q2BuracFailed = "prirabex.vendavel.q2.buracfailed";
        public const string Q2TripAlone = "prirabex.vendavel.q2.tripalone";
        public const string Q2TripGuards = "prirabex.vendavel.q2.tripguards";
        public const string Q2BuracDead = "prirabex.vendavel.q2.buracdead";
        public const string Q2AmbushLost = "prirabex.vendavel.q2.ambushlost";
        public const string Q2TripActive = "prirabex.vendavel.q2.tripactive";
        public const string Q2AmbushStarted = "prirabex.vendavel.q2.ambushstarted";
        public const string Q2ReplyOver = "prirabex.vendavel.q2.replyover";
        public const string Q2ReplyPersonal = "prirabex.vendavel.q2.replypersonal";
        public const string Q2CyreneSent = "prirabex.vendavel.q2.cyrene";
        public const string Q2QueenTask = "prirabex.vendavel.q2.queen";
        public const string Q2Located = "prirabex.vendavel.q2.located";
        public const string Q2Overheard = "prirabex.vendavel.q2.overheard";
        public const string Q2LordDead = "prirabex.vendavel.q2.lorddead";
        public const string Q2WifeDead = "prirabex.vendavel.q2.wifedead";
        public const string Q2Bribed = "prirabex.vendavel.q2.bribed";
        public const string Q2Spared = "prirabex.vendavel.q2.spared";
        public const string Q2Returned = "prirabex.vendavel.q2.returned";
        public const string Q2CalixaForgets = "prirabex.vendavel.q2.calixaforgets";
        public const string Q2Recognized = "prirabex.vendavel.q2.recognized";
        public const string Q2Lockout = "prirabex.vendavel.q2.lockout";
        public const string Q2BaliraTold = "prirabex.vendavel.q2.baliratold";
        public const string Q2BaliraBroken = "prirabex.vendavel.q2.balirabroken";
        public const string Q2Attacked = "prirabex.vendavel.q2.attacked";
        public const string Q2LordEscaped = "prirabex.vendavel.q2.lordescaped";
        public const string Q2WifeEscaped = "prirabex.vendavel.q2.wifeescaped";
        public const string Q2FightOver = "prirabex.vendavel.q2.fightover";
        public const string Q2Fleeing = "prirabex.vendavel.q2.fleeing";
        public const string Q2LeftBerg = "prirabex.vendavel.q2.leftberg";
        public const string Q2AwayHours = "prirabex.vendavel.q2.awayhours";
        public const string Q2Forgotten = "prirabex.vendavel.q2.forgotten";
        public const string Q2ArrestGuard = "prirabex.vendavel.q2.arrestguard";
        public const string Q2MontcalmWon = "prirabex.vendavel.q2.montcalmwon";
        public const string Q2MontcalmFailed = "prirabex.vendavel.q2.montcalmfailed";
        public const string Q2DuelVariant = "prirabex.vendavel.q2.duelvariant";
        public const string Q2MontcalmTold = "prirabex.vendavel.q2.montcalmtold";
        public const string Q2NurseAsked = "prirabex.vendavel.q2.nurseasked";
        public const string Q2InfirmaryHealed = "prirabex.vendavel.q2.infirmaryhealed";
        public const string Q2InfirmaryTold = "prirabex.vendavel.q2.infirmarytold";
        public const string Q2S1FailTold = "prirabex.vendavel.q2.s1failtold";
        public const string Q2S2FailTold = "prirabex.vendavel.q2.s2failtold";
        public const string Q2S3FailTold = "prirabex.vendavel.q2.s3failtold";
        public const string Q2Marched = "prirabex.vendavel.q2.marched";
        public const string Q2ArmoryUpgraded = "prirabex.vendavel.q2.armoryupgraded";
        /// <summary>
        /// OwnEvents does not reference Q2Guards; it lists the same ten strings literally. Changing
        /// an entry here without changing it there leaves the new uid unregistered.
        /// </summary>
        public static readonly string[] Q2Guards = {
            "prirabex.vendavel.q2.guard0", "prirabex.vendavel.q2.guard1",
            "prirabex.vendavel.q2.guard2", "prirabex.vendavel.q2.guard3",
            "prirabex.vendavel.q2.guard4", "prirabex.vendavel.q2.guard5",
            "prirabex.vendavel.q2.guard6", "prirabex.vendavel.q2.guard7",
            "prirabex.vendavel.q2.guard8", "prirabex.vendavel.q2.guard9"
        };

        // vanilla events the mod reads or turns on
        public const string FactionChosen = "bjVloYMQxk6KXx0gph2A1Q";
        /// <summary>
        /// The vanilla uids are opaque ids of events the game already defines. Register never
        /// creates them, and Join adds several of them at once.
        /// </summary>
        public const string DoneQuest0 = "P2rqNERqN0O1RhkD1ff7_w";
        public const string ReadyQ1 = "6ghZqSwPzU-ewQhngVT_1Q";
        public const string AutoBurac = "FMDrbqBVikCN8r9xf10Vhw";
        public const string RissaBerg = "1a6Zs9A_gEmScBetAraQaw";
        public const string OlieleMonsoon = "3_soGcNagk-KcYSeqpEgMg";
        public const string YzanLevant = "BgpOoGQF10O7IQyiB9HODw";

        // the death events of Crock, Balira and Rospa
        public const string CrockDeath = "_v46xbZBvkazYLDKHuGEDA";
        public const string BaliraDeath = "iBXvhnEkykqE6iiex4MOvw";
        public const string RospaDeath = "fUvpH2pEGkiK_Vce0Qxutg";

        public const string CrockMet = "UNoSRJHwIkKT0ZIrirMzsw";

        // Rissa's warning in Cierzo
        public const string RissaWarnCierzo = "-vFSY-MNoUuLH1XXBkcqvQ";

        public const string InnWarning = "OM1HWvsGCES60Z9qeYs_uQ";

        // the game's own ids
        public const int VanillaVendavelQuest = 7011004;
        public const int CierzoTownKey = 5600029;

        /// <summary>
        /// Register creates only the uids listed here. Each must start with "prirabex.vendavel.":
        /// Register cuts that prefix for the display name, and a shorter uid makes Substring throw.
        /// These strings are the saved keys, so renaming one loses its progress in existing saves.
        /// </summary>
        static readonly string[] OwnEvents = {
            Joined,
            InitStarted,
            InitCrockMet,
            InitCrockAsked,
            InitCrockDone,
            InitRospaAsked,
            InitRospaDone,
            InitBaliraAsked,
            InitHermitRead,
            InitBaliraDone,
            InitLieCaught,
            InitFailed,
            InitRospaGift,
            InitShadyHere,
            Q2Clock,
            Q2Key,
            Q2SchematicsTaken,
            Q2SchematicsGiven,
            Q2BuracAsked,
            Q2BuracWorried,
            Q2BuracConvinced,
            Q2BuracFailed,
            Q2TripAlone,
            Q2TripGuards,
            Q2BuracDead,
            Q2AmbushLost,
            Q2TripActive,
            Q2AmbushStarted,
            Q2ReplyOver,
            Q2ReplyPersonal,
            Q2CyreneSent,
            Q2QueenTask,
            Q2Located,
            Q2Overheard,
            Q2LordDead,
            Q2WifeDead,
            Q2Bribed,
            Q2Spared,
            Q2Returned,
            Q2CalixaForgets,
            Q2Recognized,
            Q2Lockout,
            Q2BaliraTold,
            Q2BaliraBroken,
            Q2Attacked,
            Q2LordEscaped,
            Q2WifeEscaped,
            Q2FightOver,
            Q2Fleeing,
            Q2LeftBerg,
            Q2AwayHours,
            Q2Forgotten,
            Q2ArrestGuard,
            Q2MontcalmWon,
            Q2MontcalmFailed,
            Q2DuelVariant,
            Q2MontcalmTold,
            Q2NurseAsked,
            Q2InfirmaryHealed,
            Q2InfirmaryTold,
            Q2Marched,
            Q2ArmoryUpgraded,
            Q2S1FailTold,
            Q2S2FailTold,
            Q2S3FailTold,
            "prirabex.vendavel.q2.guard0",
            "prirabex.vendavel.q2.guard1",
            "prirabex.vendavel.q2.guard2",
            "prirabex.vendavel.q2.guard3",
            "prirabex.vendavel.q2.guard4",
            "prirabex.vendavel.q2.guard5",
            "prirabex.vendavel.q2.guard6",
            "prirabex.vendavel.q2.guard7",
            "prirabex.vendavel.q2.guard8",
            "prirabex.vendavel.q2.guard9"
        };

        // the stacked events
        static readonly string[] StackableEvents = {
            InitFailed,
            InitRospaGift,
            Q2AwayHours,
            Q2ArrestGuard,
            Q2DuelVariant
        };

        // the timed events
        static readonly string[] TimedEvents = {
            Q2Clock,
            Q2Lockout,
            Q2LeftBerg
        };

        // registers every event of the mod the game doesn't know yet
        public static void Register() {
            // Counts only events created by this call, so a second Register after every uid exists
            // adds 0 and logs nothing.
            var added = 0;
            foreach (var uid in OwnEvents) {
                // An existing event is left untouched, whether an earlier call registered it or
                // the game already knew it.
                if (QuestEventDictionary.GetQuestEvent(uid) != null) { continue; }
                // Timed and stackable come from membership in TimedEvents and StackableEvents,
                // which only matters for uids also in OwnEvents. Example:
                // "prirabex.vendavel.q2.awayhours" is stackable, not timed, and is shown as
                // "Vendavel - q2.awayhours".
                if (CustomQuests.CreateQuestEvent(
                        uid,
                        Array.IndexOf(TimedEvents, uid) >= 0,
                        Array.IndexOf(StackableEvents, uid) >= 0,
                        true,
                        "Prirabex_Vendavel",
                        "Vendavel - " + uid.Substring(
                            "prirabex.vendavel.".Length),
                        "Vendavel Rising") == null) {
                    // A null result from CreateQuestEvent counts as failure; that uid stays
                    // unregistered and the loop moves on to the next one.
                    VendavelRisingPlugin.Log.LogError(
                        $"Could not register {uid}: it will not be saved.");
                } else {
                    added++;
                }
            }
            if (added > 0) {
                VendavelRisingPlugin.Log.LogMessage(
                    $"Registered {added} quest events (prirabex.vendavel.joined "
                    + "and Initiation's).");
            }
        }

        // present for any stack, not just 1
        public static bool Has(string uid) => Stack(uid) > 0;

        // the event's stack, never below 0
        public static int Stack(string uid) {
            // With no QuestEventManager instance every event reads as stack 0, so Has, IsMember
            // and the checks in CanJoin all see it as absent.
            var quests = QuestEventManager.Instance;
            if (quests == null) {
                return 0;
            }
            // Has, Set and Clear all read the stack through this single call.
            int stack = quests.GetEventCurrentStack(uid);
            // A negative stack from the manager is clamped to 0, so Has treats it as absent, the
            // same as a zero stack.
            return stack > 0 ? stack : 0;
        }

        // events already set are left as they are
        public static void Set(params string[] uids) {
            // Without a manager nothing is set, and the whole uid list goes into one logged error.
            var quests = QuestEventManager.Instance;
            if (quests == null) {
                VendavelRisingPlugin.Log.LogError(
                    "Set: no QuestEventManager, events not set: "
                    + string.Join(", ", uids));
                return;
            }
            // Each uid is added with a stack of 1 only when it is absent, so an event already at
            // stack 3 stays at 3. A failed add is logged and does not stop the remaining uids.
            foreach (var uid in uids) {
                if (Has(uid)) { continue; }
                if (!quests.AddEvent(uid, 1, true)) {
                    VendavelRisingPlugin.Log.LogError(
                        $"Set: could not add event {uid}.");
                }
            }
        }

        // sets a stacked event; a stack of zero or less clears it
        public static void SetStack(string uid, int stack) {
            var quests = QuestEventManager.Instance;
            // Unlike Set, this ignores a missing manager without logging.
            if (quests == null) { return; }
            // SetStack writes an absolute value rather than adding to it: SetStack(Q2AwayHours, 5)
            // leaves the stack at 5 whatever it was before. A stack of 0 or -2 goes through Clear
            // instead of the manager.
            if (stack <= 0) {
                Clear(uid);
                return;
            }
            // A false return from SetQuestEventStack is logged, and nothing is retried.
            if (!quests.SetQuestEventStack(uid, stack, true)) {
                VendavelRisingPlugin.Log.LogError(
                    $"SetStack: could not set {uid} to {stack}.");
            }
        }

        public static void Clear(string uid) {
            var quests = QuestEventManager.Instance;
            // RemoveEvent runs only for a present event, so clearing an absent uid does nothing
            // and logs no failure.
            if (quests != null && Has(uid) && !quests.RemoveEvent(uid, true)) {
                VendavelRisingPlugin.Log.LogError(
                    $"Clear: could not remove event {uid}.");
            }
        }

        /// <summary>
        /// Membership is simply the presence of the Joined event, at any stack.
        /// </summary>
        public static bool IsMember() => Has(Joined);

        /// <summary>
        /// Joining is refused once a faction was chosen, once any of Crock, Balira or Rospa has
        /// died, or once the initiation ended with a caught lie or a failure. InitFailed blocks at
        /// any stack.
        /// </summary>
        public static bool CanJoin() =>
            !Has(FactionChosen)
            && !Has(CrockDeath)
            && !Has(BaliraDeath)
            && !Has(RospaDeath)
            && !Has(InitLieCaught)
            && !Has(InitFailed);

        // sets every event of joining in one move and plays the event music
        public static void Join() {
            // A missing manager stops Join before any event is set, so music and the success
            // message are skipped too.
            var quests = QuestEventManager.Instance;
            if (quests == null) {
                VendavelRisingPlugin.Log.LogError(
                    "Join: no QuestEventManager, nothing set.");
                return;
            }
            // Unlike Set, these adds skip the Has check, so AddEvent is called even for events
            // that are already present. A failed add is logged, and the remaining adds still go
            // through.
            foreach (var uid in new[] {
                FactionChosen, DoneQuest0, Joined,
                AutoBurac, RissaBerg, OlieleMonsoon,
                YzanLevant, RissaWarnCierzo, InnWarning
            }) {
                if (!quests.AddEvent(uid, 1, true)) {
                    VendavelRisingPlugin.Log.LogError(
                        $"Join: could not add event {uid}.");
                }
            }
            // Without an AudioManager the events are still set; only the music is skipped.
            if (Global.AudioManager != null) {
                Global.AudioManager.PlayEventMusic(
                    GlobalAudioManager.Sounds.Hostile_2);
            }
            // This message is logged even when some of the adds above failed.
            VendavelRisingPlugin.Log.LogMessage(
                "Joined the Vendavel: Faction_Chosen, General_DoneQuest0, "
                + "prirabex.vendavel.joined, Vendavel_AutoBurac, Rissa_Berg, "
                + "Oliele_Monsoon, Yzan_Levant, Vendavel_RissaWarnCierzo, "
                + "_Vendavel_InnWarning set.");
        }
    }
}
