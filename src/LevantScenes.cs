/*
 * Stages a sunset encounter in Berg and everything that follows from it, driven by persistent
 * event flags checked through Has and a set of per-scene static fields. During the time window,
 * Pair shows two standing figures with a branching talk at the altar, while two dressed fighter
 * characters wait hidden and silent nearby. Once a weapon is drawn, the screen goes black and the
 * fighters are revealed in the figures' place and sent running to a guard. Fight, on the host
 * only, settles each fighter as dead or escaped, and CaughtElsewhere then stages an arrest whose
 * answer starts a lockout that a Harmony patch enforces on area switches. OnSceneChanged must run
 * on every scene change, because all the static state here describes the current scene and is
 * reset there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Actions;
using SideLoader;
using SideLoader.Model;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace VendavelRising
{
    // Gathering Winds, section 2 in Berg: Lord Whitcombe and Mirela stand by the Cabal of Wind Altar at sunset.
    // The player can take his silver and spare them, take the silver and then draw, or draw at once; whoever
    // lives runs to the guard down the slope, and a later arrest keeps the players out of Berg for a week.
    internal static class LevantScenes
    {
        /// <summary>
        /// Compared against SceneManagerHelper.ActiveSceneName by every entry point; the forest
        /// scene is only the destination Flee sends the players to.
        /// </summary>
        private const string BergScene = "Berg";
        private const string ForestScene = "Emercar";

        /// <summary>
        /// Yaw angles in degrees, shared by the standing figures, the fighters' spawn rotation and
        /// every teleport back onto the spots.
        /// </summary>
        private const float LordFacing = 256.6f;
        private const float MirelaFacing = 16.8f;

        /// <summary>
        /// PairWanted uses a half-open window: 17.5 is shown, 18.5 is not, so the pair stands from
        /// 17:30 up to but not including 18:30.
        /// </summary>
        private const float FromHour = 17.5f, ToHour = 18.5f;

        /// <summary>
        /// The display names also go through DialogueText.Name to make the talk keys, and become
        /// the fighter templates' names.
        /// </summary>
        private const string LordName = "Lord Edmund Whitcombe";
        private const string MirelaName = "Mirela Whitcombe";
        private const string NosyKey = "name_unpc_nosycustomer_01";
        private const string ShockedKey = "name_unpc_shockedcustomer_01";
        /// <summary>
        /// Set as the arrest guard copy's LocKey and used as the arrest talk's actor key; Shown
        /// falls back to a literal name when it has no translation.
        /// </summary>
        private const string GuardKey = "name_unpc_bergguard_01";

        /// <summary>
        /// Voice names handed to Voices.Speak through SetTalkKey for the figures and witnesses.
        /// </summary>
        private const string VoiceOfMirela = "QuietWoman";
        private const string VoiceOfLord = "ToughMan";

        /// <summary>
        /// Inn gossip injected by InjectWhitcombeTalk; I1 and I3 go to one patron and I2 and I4 to
        /// the other, so the exchange alternates.
        /// </summary>
        private const string I1 = "Did you hear? Lord Whitcombe spoke against Levant again at the council meeting. Wants the war carried to their very gates.";
        private const string I2 = "That man will be the death of us all. And still he walks about like it's peacetime.";
        private const string I3 = "Him and his wife, every evening at sunset, up by the <color=#00CCFF><b>Cabal of Wind Altar</b></color>. It'd be almost romantic, if these weren't such grim times.";
        private const string I4 = "Every evening, same place, same hour... A man with his enemies should change his habits.";

        /// <summary>
        /// Altar talk; AttachPairLines wires these lines and answers into the branches, and the
        /// order of each answer pair matches the order its outgoing connections are made.
        /// </summary>
        private const string P0 = "Hm? This is a private moment, friend. Can I help you?";
        private const string AnswerName = "Lord Whitcombe?";
        private const string AnswerLeave = "(Leave them be)";

        private const string P1 = "Yes? Do I know you?";
        private const string AnswerThreat = "Someone very powerful finds you an inconvenience. I've come to take you out.";

        /// <summary>
        /// The sum in P2 is plain text and is not tied to Bribe, so the two must be changed
        /// together.
        /// </summary>
        private const string P2 = "No... no, please. Whoever sent you, I can pay. 200 silver, all I have on me. Spare me, spare my wife, and we'll leave Berg tonight. You'll never hear of us again.";
        private const string P3 = "Please... we've done nothing to you.";

        private const string AnswerDeal = "(Take the silver) Deal.";
        private const string AnswerDraw = "(Draw your weapon)";

        private const string P4 = "Thank you... thank you. Here, take it.";
        private const string AnswerKeep = "(Keep your word) Go. Leave Berg tonight.";

        private const string P5 = "You won't regret this. We'll be gone by morning.";

        // what the lord pays for his life
        private const int Bribe = 200;

        /// <summary>
        /// BuildArrest picks a pair by who got away: both escaped gives R3LordBoth and R2Attempt,
        /// only the lord gives R3Lord and R2Lady, only Mirela gives R3 and R2, and neither (a guard
        /// was asked) gives R1Both and R2Both.
        /// </summary>
        private const string R1 = "You. You're the one who was asking after Lord Whitcombe. And now he lies dead at your feet.";
        private const string R3 = "That's them! They killed my husband!";
        private const string R2 = "In the name of the Chamberlords, you're under arrest for the murder of Lord Whitcombe! Don't move!";
        private const string R1Both = "You. You're the one who was asking after Lord Whitcombe. And now he and his wife are dead. Did you think we wouldn't remember your face?";
        private const string R2Both = "In the name of the Chamberlords, you're under arrest for the murder of Lord and Lady Whitcombe! Don't move!";
        private const string R3Lord = "That's them! They murdered my wife!";
        private const string R3LordBoth = "That's them! They tried to kill us!";
        private const string R2Lady = "In the name of the Chamberlords, you're under arrest for the murder of Lady Whitcombe! Don't move!";
        private const string R2Attempt = "In the name of the Chamberlords, you're under arrest for the attempted murder of Lord Whitcombe! Don't move!";
        /// <summary>
        /// Horizontal distance to FleeSpot at which Settle counts a runaway as having reached the
        /// guard.
        /// </summary>
        private const float GuardReach = 2.5f;
        /// <summary>
        /// SpeedModif given to the wander state the runaways follow.
        /// </summary>
        private const float FleeSpeed = 1.0f;
        /// <summary>
        /// The stuck fallback in Settle only lets a runaway escape when the nearest living player
        /// is farther than this.
        /// </summary>
        private const float EscapeDistance = 35f;
        /// <summary>
        /// How long a runaway must stay within 1 m of one place before the stuck fallback may
        /// apply.
        /// </summary>
        private const float StuckSeconds = 10f;

        /// <summary>
        /// The only answer in the arrest talk; choosing it leads to the guard's reply and then to
        /// Flee.
        /// </summary>
        private const string AnswerRun = "(Run away)";
        private const string R2n = "(You shove past the guards and flee Berg before the alarm spreads.)";

        // shown when the lockout turns the players away from Berg
        private const string N1 = "Berg's guards turn you away. Let things settle for a week or so.";

        /// <summary>
        /// The altar figures exist only while the pair is shown; Pair treats _lord being non-null
        /// as "the pair is there".
        /// </summary>
        private static GameObject _lord, _mirela;
        /// <summary>
        /// Built by BuildArrest and cleared on scene change; none of these is destroyed here.
        /// </summary>
        private static GameObject _guard;
        private static GameObject _mirelaWitness;
        private static GameObject _lordWitness;
        /// <summary>
        /// The lord's talk controller; Pair refuses to swap while it runs, and ClearPair hands it
        /// to DestroyWhenDone so figures outlive their talk.
        /// </summary>
        private static NodeCanvas.DialogueTrees.DialogueTreeController _lordTalk;
        /// <summary>
        /// True while FadeOwn waits for the black, so Pair does not start a second swap on top of
        /// it.
        /// </summary>
        private static bool _changing;

        /// <summary>
        /// Set when Berg is entered with the fight already over; Frame then never starts the swap
        /// fade or reveals anything.
        /// </summary>
        private static bool _settledAtLoad;
        /// <summary>
        /// False until the first Tick in Berg; OnSceneChanged marks the absence for an arrest only
        /// if Berg was really entered.
        /// </summary>
        private static bool _sceneSeen;
        /// <summary>
        /// Means a spawn was requested, not that it succeeded; FightersGone and Fight compare
        /// against _fightersSpawnedAt to retry.
        /// </summary>
        private static bool _fightersSpawned;
        /// <summary>
        /// Set when a fighter is revealed, so OnSceneChanged can settle a fight the players walked
        /// away from.
        /// </summary>
        private static bool _fightInBerg;
        /// <summary>
        /// Time.time of the first Tick in Berg; hidden fighters wait 5 s after it and the arrest 3
        /// s.
        /// </summary>
        private static float _bergSince;

        /// <summary>
        /// Templates built once by Init; their fixed UIDs below let CharacterManager.GetCharacter
        /// find the spawned fighters on every screen and let the patches recognise them.
        /// </summary>
        private static SL_Character _lordFighter;
        private static SL_Character _mirelaFighter;
        private const string LordFighterUid = "prirabex.vendavel.q2.lordfighter";
        private const string MirelaFighterUid = "prirabex.vendavel.q2.mirelafighter";

        /// <summary>
        /// Name of the status effect prefab Reveal adds; when it is missing, Reveal logs an error
        /// instead.
        /// </summary>
        private const string PanicStatus = "VendavelPanic";
        /// <summary>
        /// Counts completed pairs of spawn callbacks; a second round is marked in the scene log.
        /// </summary>
        private static int _spawnRounds;

        /// <summary>
        /// MoveHiddenToSpots waits DressedAfter seconds after a spawn request before teleporting,
        /// so the fighters are dressed before they are moved.
        /// </summary>
        private static float _fightersSpawnedAt;
        private const float DressedAfter = 6f;

        /// <summary>
        /// Lazily created object at FleeSpot that the runaways' wander state follows; it lives in
        /// the scene, so OnSceneChanged just forgets it.
        /// </summary>
        private static Transform _fleeMarker;
        /// <summary>
        /// _swapFadeStarted makes StartSwapFade run once; _swapBlack lets Frame reveal;
        /// _releaseWithoutFade means no local player, so Reveal releases at once.
        /// </summary>
        private static bool _swapFadeStarted, _swapBlack;
        private static bool _releaseWithoutFade;

        private const float SwapNear = 30f;   // a swap only darkens for players this close
        /// <summary>
        /// Minimum seconds FadeBackWhenSeen keeps the screen black; SwapFadeBack is the fade-back
        /// length handed to SceneBlack.Back.
        /// </summary>
        private const float SwapHold = 1.2f;
        private const float SwapFadeBack = 0f;

        private static bool _released;           // one release per section
        /// <summary>
        /// Aim point FaceTheRunaways turned the players to; LogFacing reads it and clears it.
        /// </summary>
        private static Vector3? _turnTarget;

        /// <summary>
        /// Shared by Mirela's standing look, her fighter template and EnsureFemaleCut, which
        /// reloads this item's female visual.
        /// </summary>
        private const int MirelaChest = 3000121;

        /// <summary>
        /// One arrest per visit; the warning about a missing guard is also logged once. GuardNear
        /// is the largest distance at which a named guard counts as near a player.
        /// </summary>
        private static bool _caughtShown;
        private static bool _guardMissingWarned;
        private const float GuardNear = 6f;
        private const string WitnessPose = "idl_humanIdleAttitude_a";
        /// <summary>
        /// Name under which CompulsoryTalk.Build and CompulsoryTalk.Opened refer to the same arrest
        /// talk.
        /// </summary>
        private const string ArrestTalk = "Gathering Winds: the arrest";

        // where they stand
        private static readonly Vector3 LordSpot = new Vector3(1168.543f, 5.058f, 1379.096f);
        /// <summary>
        /// MirelaSpot stands about 1.4 m from LordSpot, so the two stand side by side facing
        /// roughly opposite ways.
        /// </summary>
        private static readonly Vector3 MirelaSpot = new Vector3(1168.052f, 5.042f, 1377.785f);
        // the guard down the slope the runaways make for
        private static readonly Vector3 FleeSpot = new Vector3(1196.338f, 0.147f, 1461.577f);
        /// <summary>
        /// Point the arrest guard faces when he is the one standing by FleeSpot, rather than
        /// turning toward a player.
        /// </summary>
        private static readonly Vector3 FleeApproach = new Vector3(1189.87f, 0.2f, 1457.33f);

        /// <summary>
        /// Private fields reached through reflection: the tree's actor parameter list, a node's
        /// actor ID and the AI root switch that freezes a fighter while hidden.
        /// </summary>
        private static readonly FieldInfo ActorParameters = AccessTools.Field(typeof(DialogueTree), "_actorParameters");
        private static readonly FieldInfo ActorParameterID = AccessTools.Field(typeof(DTNode), "_actorParameterID");
        private static readonly FieldInfo DisableAIRoot = AccessTools.Field(typeof(CharacterAI), "m_disableAIRoot");

        /// <summary>
        /// Revealed is also read by the footstep patch; Waiting holds escaped fighters already
        /// switched to the player side; Reached holds fighters that got to the guard.
        /// </summary>
        private static readonly HashSet<string> Revealed = new HashSet<string>();
        private static readonly HashSet<string> Waiting = new HashSet<string>();
        private static readonly HashSet<string> Reached = new HashSet<string>();
        /// <summary>
        /// Names of fighters whose spawn callback fired in the current round; cleared once both
        /// have.
        /// </summary>
        private static readonly List<string> SpawnedNow = new List<string>();
        /// <summary>
        /// Per fighter, where it last moved more than 1 m and when; Settle uses it to spot a
        /// runaway that is stuck.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<Vector3, float>> LastMove = new Dictionary<string, KeyValuePair<Vector3, float>>();
        /// <summary>
        /// Time of the first reveal on the host, or -1; Frame forces the release 3 s after it.
        /// </summary>
        private static float _revealedAt = -1f;
        /// <summary>
        /// Start points PlaceOnRoute chose per fighter; FaceTheRunaways aims at them and
        /// CheckStartPoints compares against them.
        /// </summary>
        private static readonly Dictionary<string, Vector3> Placed = new Dictionary<string, Vector3>();
        /// <summary>
        /// Fighter UID to the marker its wander state follows, filled by Reveal and read by
        /// RunToGuard.
        /// </summary>
        private static readonly Dictionary<string, Transform> Fleeing = new Dictionary<string, Transform>();

        /// <summary>
        /// Shortcut for checking whether a quest event flag is set.
        /// </summary>
        private static bool Has(string uid) { return VendavelEvents.Has(uid); }

        /// <summary>
        /// Resets all per-scene state; before that, the host closes a fight abandoned by leaving
        /// Berg and starts the away clock when an arrest is still pending.
        /// </summary>
        public static void OnSceneChanged()
        {
            // Host only: players who leave Berg mid-fight count every still-living Whitcombe as
            // escaped, and the fight is closed.
            if (_fightInBerg && !PhotonNetwork.isNonMasterClientInRoom && Has("prirabex.vendavel.q2.attacked") && !Has("prirabex.vendavel.q2.fightover"))
            {
                if (!Has("prirabex.vendavel.q2.lorddead")) VendavelEvents.Set("prirabex.vendavel.q2.lordescaped");
                if (!Has("prirabex.vendavel.q2.wifedead")) VendavelEvents.Set("prirabex.vendavel.q2.wifeescaped");
                VendavelEvents.Set("prirabex.vendavel.q2.fightover");
                SceneLog.Info("Gathering Winds: the players left Berg during the fight; whoever lived got away.");
            }
            // Zero means no guard is named; guests read the value as index plus one.
            if (!PhotonNetwork.isNonMasterClientInRoom && Has("prirabex.vendavel.q2.arrestguard")) VendavelEvents.SetStack("prirabex.vendavel.q2.arrestguard", 0);
            // Clearing before setting makes the leftberg event start fresh, so CountTimeAway
            // measures from this exit.
            if (_sceneSeen && !PhotonNetwork.isNonMasterClientInRoom && CaughtDue())
            {
                VendavelEvents.Clear("prirabex.vendavel.q2.leftberg");
                VendavelEvents.Set("prirabex.vendavel.q2.leftberg");
                SceneLog.Info("Gathering Winds: left Berg with an arrest pending (" + VendavelEvents.Stack("prirabex.vendavel.q2.awayhours") + " h away so far).");
            }
            _fightInBerg = false;
            _lordWitness = _mirelaWitness = _guard = _mirela = _lord = null;
            _lordTalk = null;
            _changing = _sceneSeen = false;
            _caughtShown = false;
            _guardMissingWarned = false;
            SpawnedNow.Clear();
            _spawnRounds = 0;
            Placed.Clear();
            _fightersSpawned = false;
            Revealed.Clear();
            Waiting.Clear();
            _swapFadeStarted = _swapBlack = _released = _releaseWithoutFade = false;
            _revealedAt = -1f;
            Reached.Clear();
            Fleeing.Clear();
            LastMove.Clear();
            _fleeMarker = null;
        }

        /// <summary>
        /// Per-tick entry point, idle outside Berg; the first Tick in a Berg visit records arrival
        /// time and whether the fight was already over.
        /// </summary>
        public static void Tick()
        {
            if (SceneManagerHelper.ActiveSceneName != BergScene || CharacterManager.Instance == null) return;
            if (!_sceneSeen)
            {
                _sceneSeen = true;
                _bergSince = Time.time;
                _settledAtLoad = Has("prirabex.vendavel.q2.fightover");
                // Runs once per visit, so the hours away are added a single time on arrival.
                CountTimeAway();
            }
            // Pair runs before Fight and CaughtElsewhere so the pair and hidden fighters are in
            // place before the fight or arrest logic looks for them.
            Pair();
            Fight();
            CaughtElsewhere();
        }

        // the hours away from Berg add up; after a week the guards have forgotten the players
        private static void CountTimeAway()
        {
            // Host only, and only after leaving Berg with an arrest pending; whole hours away are
            // added to a stored stack, for instance 30 stored plus 20.7 since leaving gives 50.
            if (PhotonNetwork.isNonMasterClientInRoom || QuestEventManager.Instance == null || !Has("prirabex.vendavel.q2.leftberg")) return;
            float hours = QuestEventManager.Instance.GetEventActiveTimeDelta("prirabex.vendavel.q2.leftberg");
            // The Max keeps a negative time delta from shrinking the stack.
            int stack = VendavelEvents.Stack("prirabex.vendavel.q2.awayhours") + Mathf.Max(0, Mathf.FloorToInt(hours));
            // Cleared so the next absence is measured from the next exit rather than counted
            // again.
            VendavelEvents.Clear("prirabex.vendavel.q2.leftberg");
            // Once the total reaches the lockout hours, the guards forget the players and
            // CaughtDue stays false from then on.
            if (stack >= GatheringWinds.BergLockoutHours)
            {
                VendavelEvents.SetStack("prirabex.vendavel.q2.awayhours", 0);
                VendavelEvents.Set("prirabex.vendavel.q2.forgotten");
                SceneLog.Info("Gathering Winds: back in Berg after " + stack + " h away in all: the guards have forgotten you.");
            }
            else
            {
                VendavelEvents.SetStack("prirabex.vendavel.q2.awayhours", stack);
                SceneLog.Info("Gathering Winds: back in Berg after " + stack + " h away in all (forgotten at " + GatheringWinds.BergLockoutHours + "): still wanted.");
            }
        }

        /// <summary>
        /// Summary line for the scene log: null before any outcome, "spared" after the deal was
        /// kept, or each Whitcombe's fate with "?" when neither flag is set.
        /// </summary>
        private static string WhitcombesOutcome()
        {
            if (Has("prirabex.vendavel.q2.fightover")) return "lord " + (Has("prirabex.vendavel.q2.lorddead") ? "dead" : Has("prirabex.vendavel.q2.lordescaped") ? "escaped" : "?")
                + ", Mirela " + (Has("prirabex.vendavel.q2.wifedead") ? "dead" : Has("prirabex.vendavel.q2.wifeescaped") ? "escaped" : "?") + (AskedGuard() ? " (a guard was asked)" : "");
            if (!Has("prirabex.vendavel.q2.spared")) return null;
            return "spared (F2b)";
        }

        /// <summary>
        /// The first local character on this screen, which may be null.
        /// </summary>
        private static Character LocalPlayer() { return CharacterManager.Instance.GetFirstLocalCharacter(); }

        // the gossip at Old Coin's Inn
        internal static bool WhitcombeTalkDue()
        {
            // True in Berg for members who have reached the queen's step, while Levant is open and
            // the gossip has not yet been heard.
            return SceneManagerHelper.ActiveSceneName == BergScene && VendavelEvents.IsMember() && Has("prirabex.vendavel.q2.queen") && !Has("prirabex.vendavel.q2.located") && !Has("prirabex.vendavel.q2.overheard") && GatheringWinds.LevantOpen();
        }

        /// <summary>
        /// Finds two patrons' statement nodes by their text keys, then puts a condition node in
        /// front of the tree's start. When the gossip is due, it plays and then records it;
        /// otherwise the tree runs as before. Returns false and leaves the tree untouched when
        /// either node or the start node is missing.
        /// </summary>
        internal static bool InjectWhitcombeTalk(NodeCanvas.DialogueTrees.DialogueTreeExt graph)
        {
            NodeCanvas.DialogueTrees.StatementNodeExt access = null, tired = null;
            foreach (Node node in graph.allNodes)
            {
                NodeCanvas.DialogueTrees.StatementNodeExt statement = node as NodeCanvas.DialogueTrees.StatementNodeExt;
                // Keys are compared after trimming trailing whitespace from the statement's meta
                // text.
                string key = statement != null && statement.statement != null && statement.statement.meta != null ? statement.statement.meta.TrimEnd() : null;
                if (key == "OtherInns_BloodSun_02") access = statement;
                else if (key == "OtherInns_BloodSun_01") tired = statement;
            }
            if (access == null || tired == null || graph.primeNode == null) return false;
            // Each builder is tied to one found patron node, so lines made through b and t
            // alternate between the two speakers.
            TreeBuilder b = new TreeBuilder(graph, access), t = new TreeBuilder(graph, tired);
            // The condition re-checks WhitcombeTalkDue whenever the tree starts, so the gossip
            // stops after Overheard sets its flags.
            NodeCanvas.DialogueTrees.ConditionNode check = b.If(WhitcombeTalkDue);
            NodeCanvas.DialogueTrees.StatementNodeExt heard = b.Say(I1), heardReply = t.Say(I2), meet = b.Say(I3), meetReply = t.Say(I4);
            DialogueText.VoiceLike(heard.statement, "OtherInns_BloodSun_07");
            DialogueText.VoiceLike(heardReply.statement, "OtherInns_BloodSun_04");
            DialogueText.VoiceLike(meet.statement, "OtherInns_BloodSun_06");
            DialogueText.VoiceLike(meetReply.statement, "OtherInns_BloodSun_06");
            NodeCanvas.DialogueTrees.ActionNode overheard = b.Do(player => Overheard());
            Node priorPrime = graph.primeNode;
            // The condition node takes its first connection when true and its second when false,
            // so the gossip comes first and the old start comes second.
            graph.primeNode = check;
            b.Chain(check, heard);
            b.Connect(check, priorPrime);
            b.Chain(heard, heardReply, meet, meetReply, overheard, b.End());
            return true;
        }

        /// <summary>
        /// Sets both flags; "located" alone is enough to make the gossip no longer due.
        /// </summary>
        private static void Overheard()
        {
            VendavelEvents.Set("prirabex.vendavel.q2.overheard", "prirabex.vendavel.q2.located");
            SceneLog.Info("Gathering Winds: overheard at Old Coin's inn where Lord Whitcombe walks at sunset.");
        }

        // the two stand by the altar between 17:30 and 18:30 until a weapon is drawn on them
        private static bool PairWanted()
        {
            // No pair once a weapon has been drawn, outside the hour window, or when time of day
            // is unavailable.
            if (!VendavelEvents.IsMember() || !Has("prirabex.vendavel.q2.queen") || !GatheringWinds.LevantOpen() || Has("prirabex.vendavel.q2.attacked")) return false;
            EnvironmentConditions env = EnvironmentConditions.Instance;
            return env != null && env.TimeOfDay >= FromHour && env.TimeOfDay < ToHour;
        }

        /// <summary>
        /// Each tick, brings the altar pair in line with PairWanted and keeps the hidden fighters
        /// ready. Building or removing the pair is darkened for a local player within SwapNear of
        /// the spot.
        /// </summary>
        private static void Pair()
        {
            // After the attack, the figures are removed only once a fighter has been revealed in
            // their place, so nothing disappears before the swap.
            if (Has("prirabex.vendavel.q2.attacked"))
            {
                if (_lord != null || _mirela != null) { if (Revealed.Count > 0) ClearPair(); }
                return;
            }
            bool want = PairWanted();
            bool have = _lord != null;
            // Hidden fighters spawn 5 s after arrival, or again when FightersGone sees one
            // missing; otherwise they are kept on their spots.
            if (want && have && Time.time - _bergSince > 5f && (!_fightersSpawned || FightersGone())) SpawnHiddenFighters();
            else if (want && have && _fightersSpawned) MoveHiddenToSpots();
            // Nothing to do when the pair already matches the wish or a darkened change is under
            // way.
            if (want == have || _changing) return;
            // never swap the pair out while its line is still playing
            if (have && _lordTalk != null && _lordTalk.isRunning) return;
            // a swap in view of this player would pop the pair in or out: darken their own view first
            Character local = LocalPlayer();
            if (local != null && Vector3.Distance(local.transform.position, LordSpot) < SwapNear)
            {
                // Removing the pair also removes the hidden fighters; building it does not spawn
                // them, which the spawn branch above does on later ticks.
                FadeOwn(delegate { if (want) BuildPair(); else { ClearPair(); RemoveFighters(); } }, 0.6f);
                return;
            }
            if (want) BuildPair(); else { ClearPair(); RemoveFighters(); }
        }

        /// <summary>
        /// One look for the lord serves both the altar figure and the arrest witness; only the
        /// spot, facing and pose differ.
        /// </summary>
        private static StandingNpcLook LordLook(Vector3 spot, float facing, string pose)
        {
            return new StandingNpcLook { Name = LordName, Female = false, Scene = BergScene, Position = spot, Facing = facing, Pose = pose,
                Skin = 1, Face = 2, HairStyle = 1, HairColour = 6, Helmet = 3300110, Chest = 3000009, Boots = 3000004 };
        }

        private static StandingNpcLook MirelaLook(Vector3 spot, float facing, string pose)
        {
            return new StandingNpcLook { Name = MirelaName, Female = true, Scene = BergScene, Position = spot, Facing = facing, Pose = pose,
                Skin = 2, Face = 5, HairStyle = 14, HairColour = 6, Helmet = 0, Chest = MirelaChest, Boots = 3100432 };
        }

        /// <summary>
        /// Clears first, so a rebuild never leaves a second pair standing; then attaches the talk
        /// and starts a scene log with watches on each outcome flag.
        /// </summary>
        private static void BuildPair()
        {
            ClearPair();
            _lord = StandingNpc.Build("prirabex.vendavel.q2.lord", LordLook(LordSpot, LordFacing, "idl_humanIdleThinkingHigh_a"));
            _mirela = StandingNpc.Build("prirabex.vendavel.q2.mirela", MirelaLook(MirelaSpot, MirelaFacing, "HumanLegacyIdleTalkingNeutral_a"));
            if (_lord != null) AttachPairLines();
            SceneLog.Begin("Whitcombes", WhitcombesOutcome,
                SceneLog.Watch("bribe paid", () => Has("prirabex.vendavel.q2.bribed")),
                SceneLog.Watch("weapon drawn", () => Has("prirabex.vendavel.q2.attacked")),
                SceneLog.Watch("lord dead", () => Has("prirabex.vendavel.q2.lorddead")),
                SceneLog.Watch("Mirela dead", () => Has("prirabex.vendavel.q2.wifedead")),
                SceneLog.Watch("lord escaped", () => Has("prirabex.vendavel.q2.lordescaped")),
                SceneLog.Watch("Mirela escaped", () => Has("prirabex.vendavel.q2.wifeescaped")));
            SceneLog.Info("Gathering Winds: Lord Whitcombe and Mirela stand by the Cabal of Wind Altar on this screen.");
        }

        /// <summary>
        /// Reads the talk before nulling it so DestroyWhenDone can still wait on it; the figures
        /// vanish at once but are destroyed later.
        /// </summary>
        private static void ClearPair()
        {
            NodeCanvas.DialogueTrees.DialogueTreeController talk = _lordTalk;
            if (_lord != null) VendavelRisingPlugin.Instance.StartCoroutine(DestroyWhenDone(_lord, talk));
            if (_mirela != null) VendavelRisingPlugin.Instance.StartCoroutine(DestroyWhenDone(_mirela, talk));
            _mirela = null;
            _lord = null;
            _lordTalk = null;
        }

        // hidden at once, destroyed once its talk has ended
        private static IEnumerator DestroyWhenDone(GameObject go, NodeCanvas.DialogueTrees.DialogueTreeController talk)
        {
            // Renderers go off at once so the figure disappears, but the object and its voice stay
            // until the talk has ended.
            if (go == null) yield break;
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            while (talk != null && talk.isRunning) yield return null;
            if (go != null)
            {
                Unspeak(go);
                UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>
        /// Builds the altar talk on a holder parented to the lord. Leaving ends it; asking leads
        /// through the threat and both pleas to the offer. Drawing at once attacks. Taking the deal
        /// leads to a second choice: keeping your word pays, promises and spares them; drawing
        /// still pays and then attacks.
        /// </summary>
        private static void AttachPairLines()
        {
            string lordKey = DialogueText.Name(LordName);
            string mirelaKey = DialogueText.Name(MirelaName);
            DialogueTreeExt graph;
            string lordId;
            GameObject holder = Talk(_lord.transform.position, _lord.transform.rotation, _lord.transform, LordName, lordKey, out graph, out lordId);
            // Without a talk holder the figures stand silent; the pair is still shown.
            if (holder == null) return;
            _lordTalk = holder.GetComponentInChildren<DialogueTreeController>();
            SetTalkKey(_lord, lordKey, VoiceOfLord);
            string mirelaId = null;
            if (_mirela != null)
            {
                SetTalkKey(_mirela, mirelaKey, VoiceOfMirela);
                // Mirela gets her own actor on the same tree; without her, her plea falls back to
                // the lord's actor.
                mirelaId = SecondActor(graph, _mirela, MirelaName, mirelaKey);
            }
            StatementNodeExt greeting = Line(graph, P0, lordId);
            DialogueText.VoiceLike(greeting.statement, "OtherInns_BloodSun_01");
            MultipleChoiceNodeExt ask = Answers(graph, AnswerName, AnswerLeave);
            StatementNodeExt who = Line(graph, P1, lordId);
            MultipleChoiceNodeExt threat = Answers(graph, AnswerThreat);
            StatementNodeExt plea = Line(graph, P2, lordId);
            StatementNodeExt wifePlea = Line(graph, P3, mirelaId ?? lordId);
            DialogueText.VoiceLike(plea.statement, "OtherInns_BloodSun_04");
            DialogueText.VoiceLike(wifePlea.statement, "OtherInns_BloodSun_04");
            MultipleChoiceNodeExt offer = Answers(graph, AnswerDeal, AnswerDraw);
            StatementNodeExt thanks = Line(graph, P4, lordId);
            MultipleChoiceNodeExt word = Answers(graph, AnswerKeep, AnswerDraw);
            // Each paying branch has its own reward and flag nodes, because a node cannot sit in
            // two chains with different successors.
            ActionNode silverKept = Silver(graph);
            ActionNode paidKept = Do(graph, p => Paid(p));
            ActionNode silverBroken = Silver(graph);
            ActionNode paidBroken = Do(graph, p => Paid(p));
            StatementNodeExt promise = Line(graph, P5, lordId);
            ActionNode kept = Do(graph, _ => Kept());
            ActionNode drawn = Do(graph, _ => Attack());
            ActionNode drawnAfterPay = Do(graph, _ => Attack());
            // A single finish node closes every branch.
            FinishNode end = graph.AddNode<FinishNode>();
            // Talk replaced all of the template's nodes, so the start node must be set here.
            graph.primeNode = greeting;
            graph.ConnectNodes(greeting, ask, -1, -1);
            graph.ConnectNodes(ask, who, -1, -1);
            graph.ConnectNodes(ask, end, -1, -1);
            Chain(graph, who, threat, plea, wifePlea, offer);
            graph.ConnectNodes(offer, thanks, -1, -1);
            graph.ConnectNodes(offer, drawn, -1, -1);
            graph.ConnectNodes(thanks, word, -1, -1);
            graph.ConnectNodes(word, silverKept, -1, -1);
            graph.ConnectNodes(word, silverBroken, -1, -1);
            Chain(graph, silverKept, paidKept, promise, kept, end);
            Chain(graph, silverBroken, paidBroken, drawnAfterPay, end);
            graph.ConnectNodes(drawn, end, -1, -1);
        }

        /// <summary>
        /// Gives the player who started the talk the bribe in silver, with no experience and no
        /// items.
        /// </summary>
        private static ActionNode Silver(DialogueTreeExt graph)
        {
            ActionNode node = graph.AddNode<ActionNode>();
            node.action = new GiveReward
            {
                RewardReceiver = GiveReward.Receiver.Instigator,
                SilverAmount = new BBParameter<int>(Bribe),
                XpAmount = new BBParameter<int>(0),
                ItemReward = new List<ItemQuantity>()
            };
            return node;
        }

        /// <summary>
        /// Plays the merchant sound and sets the bribed flag; the silver itself comes from the
        /// Silver node placed before this one.
        /// </summary>
        private static void Paid(Character player)
        {
            if (Global.AudioManager != null) Global.AudioManager.PlaySound(GlobalAudioManager.Sounds.UI_MERCHANT_CompleteTransaction, 0f, 1f, 1f, 1f, 1f);
            VendavelEvents.Set("prirabex.vendavel.q2.bribed");
            SceneLog.Info("Gathering Winds: Lord Whitcombe paid " + Bribe + " silver for his life.");
        }

        /// <summary>
        /// Under a 1 s fade, sets spared and removes both the pair and the hidden fighters;
        /// WhitcombesOutcome then reports the spare.
        /// </summary>
        private static void Kept()
        {
            FadeOwn(() =>
            {
                VendavelEvents.Set("prirabex.vendavel.q2.spared");
                ClearPair();
                RemoveFighters();
                SceneLog.Info("Gathering Winds: the Whitcombes were spared and leave Berg; section 2 fails (F2b).");
            }, 1f);
        }

        /// <summary>
        /// Only sets the flag; Frame sees it and starts the swap, and Pair stops showing the
        /// figures.
        /// </summary>
        private static void Attack()
        {
            VendavelEvents.Set("prirabex.vendavel.q2.attacked");
            SceneLog.Info("Gathering Winds: weapon drawn on the Whitcombes; they run.");
        }

        /// <summary>
        /// Must run before the first Berg tick, so both fighter templates exist when Pair and Fight
        /// spawn them.
        /// </summary>
        public static void Init()
        {
            // Arguments are helmet, chest and boots item IDs, then skin, head, hair and hair
            // colour indexes, then health.
            _lordFighter = Fighter("prirabex.vendavel.tpl.lordfighter", LordName, Character.Gender.Male, 3300110, 3000009, 3000004, 0, 1, 0, 5, 1);
            _mirelaFighter = Fighter("prirabex.vendavel.tpl.mirelafighter", MirelaName, Character.Gender.Female, 0, MirelaChest, 3100432, 1, 4, 13, 5, 1);
        }

        /// <summary>
        /// Builds a temporary fighter template that never spawns on its own and is only spawned by
        /// this class. It starts on the player side with no targets, so a hidden fighter harms no
        /// one, and it drops neither loot nor weapons. On spawn it reports in, is settled and
        /// scaled for co-op, and a female fighter gets her dress fixed later.
        /// </summary>
        private static SL_Character Fighter(string uid, string name, Character.Gender gender, int helmet, int chest, int boots, int skin, int head, int hair, int colour, int health)
        {
            SL_Character template = new SL_Character { UID = uid, Name = name, SaveType = CharSaveType.Temporary };
            template.ShouldSpawn = () => false;
            template.Faction = Character.Factions.Player;
            template.TargetableFactions = new Character.Factions[0];
            template.Helmet_ID = helmet;
            template.Chest_ID = chest;
            template.Boots_ID = boots;
            template.Health = health;
            template.LootableOnDeath = false;
            template.DropWeapons = false;
            template.CharacterVisualsData = new SL_Character.VisualData { Gender = gender, SkinIndex = skin, HeadVariationIndex = head, HairStyleIndex = hair, HairColorIndex = colour };
            template.AI = new SL_CharacterAIMelee { CanDodge = true, CanBlock = false };
            template.ApplyTemplate();
            template.OnSpawn += (c, _) =>
            {
                if (c == null) SceneLog.Warn("Gathering Winds: " + name + "'s fighter spawned without a character on this screen.");
                else FighterSpawned(name);
                SpawnedCharacters.Settle(c, Character.SpellCastType.NONE);
                CoopScaling.Apply(c);
                if (c != null && gender == Character.Gender.Female) VendavelRisingPlugin.Instance.StartCoroutine(FemaleCut(c, chest));
            };
            return template;
        }

        /// <summary>
        /// Counts a round only when both names have reported; for instance the lord and then Mirela
        /// give round 1, and a later respawn of both gives round 2, which is marked.
        /// </summary>
        private static void FighterSpawned(string name)
        {
            if (!SpawnedNow.Contains(name)) SpawnedNow.Add(name);
            if (SpawnedNow.Count < 2) return;
            SpawnedNow.Clear();
            _spawnRounds++;
            SceneLog.Info("Gathering Winds: the Whitcombes' fighters spawned on this screen" + (_spawnRounds > 1 ? " again (round " + _spawnRounds + ")." : "."));
            if (_spawnRounds > 1) SceneLog.Mark("fighters respawned");
        }

        /// <summary>
        /// Host only, 6 s after the spawn request: teleports each fighter more than 3 m from its
        /// spot onto it with its facing. It runs every tick while the pair stands, so parked
        /// fighters end up hidden on the spots.
        /// </summary>
        private static void MoveHiddenToSpots()
        {
            if (PhotonNetwork.isNonMasterClientInRoom || Time.time - _fightersSpawnedAt < DressedAfter || CharacterManager.Instance == null) return;
            foreach (string uid in new[] { LordFighterUid, MirelaFighterUid })
            {
                Character fighter = CharacterManager.Instance.GetCharacter(uid);
                Vector3 spot = uid == LordFighterUid ? LordSpot : MirelaSpot;
                if (fighter == null || Vector3.Distance(fighter.transform.position, spot) <= 3f) continue;
                fighter.Teleport(spot, Quaternion.Euler(0f, uid == LordFighterUid ? LordFacing : MirelaFacing, 0f));
                SceneLog.Info("Gathering Winds: " + fighter.Name + "'s fighter, dressed, moved unseen onto its spot.");
            }
        }

        /// <summary>
        /// Host only, after a 3 s grace period: true when either fighter is missing, which makes
        /// Pair request a spawn again; only missing fighters are then spawned.
        /// </summary>
        private static bool FightersGone()
        {
            if (PhotonNetwork.isNonMasterClientInRoom || Time.time - _fightersSpawnedAt < 3f || CharacterManager.Instance == null) return false;
            bool gone = CharacterManager.Instance.GetCharacter(LordFighterUid) == null || CharacterManager.Instance.GetCharacter(MirelaFighterUid) == null;
            if (gone) SceneLog.Info("Gathering Winds: the Whitcombes' fighters were removed (SideLoader's clean-up for a guest); spawned again.");
            return gone;
        }

        /// <summary>
        /// The flags are set even on guests, so a guest does not retry every tick. The host spawns
        /// each missing fighter on the hidden floor, with Mirela 2 m to the side, or directly on
        /// the spots when the scene has no floor.
        /// </summary>
        private static void SpawnHiddenFighters()
        {
            _fightersSpawned = true;
            _fightersSpawnedAt = Time.time;
            if (PhotonNetwork.isNonMasterClientInRoom || CharacterManager.Instance == null) return;
            Vector3? parking = Parking();
            Vector3 lordAt = parking.HasValue ? parking.Value : LordSpot;
            Vector3 mirelaAt = parking.HasValue ? parking.Value + Vector3.right * 2f : MirelaSpot;
            if (CharacterManager.Instance.GetCharacter(LordFighterUid) == null && _lordFighter != null) SafeSpawn(_lordFighter, lordAt, LordFacing, LordFighterUid);
            if (CharacterManager.Instance.GetCharacter(MirelaFighterUid) == null && _mirelaFighter != null) SafeSpawn(_mirelaFighter, mirelaAt, MirelaFacing, MirelaFighterUid);
            SceneLog.Info("Gathering Winds: the Whitcombes' fighters wait hidden " + (parking.HasValue ? "on the scene's hidden floor at " + parking.Value.ToString("F1") : "on their spots (no hidden floor in this scene)") + ".");
        }

        // the scene's hidden floor under the squad manager, if it has one
        internal static Vector3? Parking()
        {
            // Finds a child named "Floor" under the squad manager and casts 20 m down from 5 m
            // above it; with no hit, the raised point itself is used.
            AISquadManager squads = AISquadManager.Instance;
            Transform floor = squads != null ? squads.transform.Find("Floor") : null;
            if (floor == null) return null;
            Vector3 above = floor.TransformPoint(Vector3.up * 5f);
            RaycastHit hit;
            if (Physics.Raycast(above, Vector3.down, out hit, 20f)) return hit.point;
            return above;
        }

        /// <summary>
        /// A failed spawn is logged, not thrown; _fightersSpawnedAt has already been set, so
        /// FightersGone or Fight retries after 3 s.
        /// </summary>
        private static void SafeSpawn(SL_Character template, Vector3 at, float facing, string uid)
        {
            try
            {
                template.Spawn(at, new Vector3(0f, facing, 0f), uid, null);
            }
            catch (Exception e)
            {
                SceneLog.Warn("Gathering Winds: " + template.Name + "'s fighter could not be spawned yet (" + e.GetType().Name + "); retried shortly.");
            }
        }

        /// <summary>
        /// Resets the spawn flag on every screen, but only the host destroys the fighters, and
        /// never once the attack has begun.
        /// </summary>
        private static void RemoveFighters()
        {
            _fightersSpawned = false;
            if (PhotonNetwork.isNonMasterClientInRoom || Has("prirabex.vendavel.q2.attacked") || CharacterManager.Instance == null) return;
            foreach (string uid in new[] { LordFighterUid, MirelaFighterUid })
            {
                if (CharacterManager.Instance.GetCharacter(uid) != null) CustomCharacters.DestroyCharacterRPC(uid);
            }
        }

        /// <summary>
        /// Per-frame entry point in Berg. It keeps unrevealed fighters invisible, starts the swap
        /// fade after the attack and reveals the fighters once the screen is black. The host
        /// reveals on the attacked flag and guests on the fleeing flag, which Reveal sets, so a
        /// guest reveals only after the host has.
        /// </summary>
        public static void Frame()
        {
            if (SceneManagerHelper.ActiveSceneName != BergScene || CharacterManager.Instance == null) return;
            bool host = !PhotonNetwork.isNonMasterClientInRoom;
            if (!host && !_caughtShown && Has("prirabex.vendavel.q2.arrestguard")) CaughtElsewhere();
            if (Has("prirabex.vendavel.q2.attacked") && !_settledAtLoad && !_swapFadeStarted) StartSwapFade();
            // Safety net: if no fade back has released the runaways 3 s after the first reveal,
            // the host releases them here.
            if (host && !_released && _revealedAt >= 0f && Time.time > _revealedAt + 3f)
            {
                SceneLog.Warn("Gathering Winds: release forced 3 s after the reveal (this screen's fade back never began).");
                ReleaseFighters();
            }
            bool reveal = _swapBlack && (host ? Has("prirabex.vendavel.q2.attacked") : Has("prirabex.vendavel.q2.fleeing")) && !_settledAtLoad;
            foreach (string uid in new[] { LordFighterUid, MirelaFighterUid })
            {
                Character fighter = CharacterManager.Instance.GetCharacter(uid);
                if (fighter == null) continue;
                // A revealed fighter that escaped is switched to the player side and allied once;
                // the host also keeps its AI frozen once it has reached the guard, so it stays
                // put.
                if (Revealed.Contains(uid))
                {
                    if (Has(uid == LordFighterUid ? "prirabex.vendavel.q2.lordescaped" : "prirabex.vendavel.q2.wifeescaped"))
                    {
                        if (Waiting.Add(uid))
                        {
                            fighter.ChangeFaction(Character.Factions.Player, false);
                            FriendlyFire.Ally(fighter);
                        }
                        CharacterAI ai = host && Reached.Contains(uid) ? fighter.GetComponent<CharacterAI>() : null;
                        if (ai != null && DisableAIRoot != null) DisableAIRoot.SetValue(ai, true);
                    }
                }
                else if (!reveal)
                {
                    // Runs every frame while hidden, so renderers and bars that appear after
                    // spawning are still kept off.
                    foreach (Renderer renderer in fighter.GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff = true;
                    CharacterBarManager bars = fighter.GetComponent<CharacterBarManager>();
                    if (bars != null && bars.enabled) bars.enabled = false;
                    // Only the host drives AI, so guests leave the AI root alone.
                    CharacterAI ai = host ? fighter.GetComponent<CharacterAI>() : null;
                    if (ai != null && DisableAIRoot != null) DisableAIRoot.SetValue(ai, true);
                }
                else
                {
                    Reveal(fighter, uid, host);
                }
            }
        }

        /// <summary>
        /// Shows a fighter in the pair's place and sets it running. The host teleports a fighter
        /// more than 3 m off its spot back onto it. A guest skips any fighter more than 10 m away
        /// until the host's position arrives.
        /// </summary>
        private static void Reveal(Character c, string uid, bool host)
        {
            Vector3 spot = uid == LordFighterUid ? LordSpot : MirelaSpot;
            float facing = uid == LordFighterUid ? LordFacing : MirelaFacing;
            if (Vector3.Distance(c.transform.position, spot) > (host ? 3f : 10f))
            {
                if (!host) return;
                c.Internal_SendTeleport(spot, Quaternion.Euler(0f, facing, 0f));
            }
            // Wakes the AI's far-from-players sleep before the fighter is moved and released.
            Wake(c);
            Revealed.Add(uid);
            SceneLog.Mark("revealed");
            _fightInBerg = true;
            // The altar figures are no longer needed once a fighter stands in their place.
            if (_lord != null || _mirela != null) ClearPair();
            foreach (Renderer renderer in c.GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff = false;
            CharacterBarManager bars = c.GetComponent<CharacterBarManager>();
            if (bars != null) bars.enabled = true;
            // The fighter joins the Mercs faction with an empty target list, so it can be fought
            // but picks no targets of its own.
            c.ChangeFaction(Character.Factions.Mercs, false);
            if (c.TargetingSystem != null) c.TargetingSystem.TargetableFactions = new Character.Factions[0];
            if (uid == MirelaFighterUid) EnsureFemaleCut(c, MirelaChest, "reveal");
            CharacterVisualData looks = c.VisualData;
            SceneLog.Info("Gathering Winds: " + c.Name + " revealed (looks: " + (looks != null ? looks.Gender + ", skin " + looks.SkinIndex + ", head " + looks.HeadVariationIndex + ", hair " + looks.HairStyleIndex : "none") + ").");
            // A guest only places its own copy along the route; the panic, the flag and the
            // release are the host's.
            if (!host)
            {
                PlaceOnRoute(c, null, spot);
                return;
            }
            CharacterAI ai = c.GetComponent<CharacterAI>();
            PlaceOnRoute(c, ai, spot);
            // Every runaway follows the same marker at FleeSpot.
            Fleeing[uid] = FleeMarker();
            if (_revealedAt < 0f) _revealedAt = Time.time;
            // This flag is what lets guests reveal their copies.
            if (!Has("prirabex.vendavel.q2.fleeing")) VendavelEvents.Set("prirabex.vendavel.q2.fleeing");
            // With no local player to fade, the host releases at once rather than waiting for a
            // fade back.
            if (_releaseWithoutFade) ReleaseFighters();
            StatusEffect panic = ResourcesPrefabManager.Instance != null ? ResourcesPrefabManager.Instance.GetStatusEffectPrefab(PanicStatus) : null;
            if (panic != null && c.StatusEffectMngr != null) c.StatusEffectMngr.AddStatusEffect(panic, null);
            else VendavelRisingPlugin.Log.LogError("Gathering Winds: the VendavelPanic status is missing (Custom Effects?); " + c.Name + " will not run.");
            SceneLog.Info("Gathering Winds: " + c.Name + " runs to the guard down the slope (" + Vector3.Distance(c.transform.position, FleeSpot).ToString("0") + " m).");
        }

        /// <summary>
        /// Creates the marker on first use; OnSceneChanged sets the field back to null, so the next
        /// scene gets a new one.
        /// </summary>
        private static Transform FleeMarker()
        {
            if (_fleeMarker == null)
            {
                GameObject marker = new GameObject("Prirabex_VendavelFleeSpot");
                marker.transform.position = FleeSpot;
                _fleeMarker = marker.transform;
            }
            return _fleeMarker;
        }

        /// <summary>
        /// Runs once after the attack. With no local player, it marks black and asks for a release
        /// without fade. A player 30 m or more away, or one without UI, gets no black and a short
        /// timeline instead. A nearer player is faded to black, draws their weapons and waits for
        /// the fade back.
        /// </summary>
        private static void StartSwapFade()
        {
            _swapFadeStarted = true;
            Character local = LocalPlayer();
            if (local == null)
            {
                _swapBlack = true;
                _releaseWithoutFade = true;
                return;
            }
            float distance = Vector3.Distance(local.transform.position, LordSpot);
            CharacterUI ui = distance < SwapNear ? local.CharacterUI : null;
            if (ui == null)
            {
                _swapBlack = true;
                SceneLog.Info("Gathering Winds: this screen's player is " + distance.ToString("0") + " m from the Whitcombes: no black here.");
                VendavelRisingPlugin.Instance.StartCoroutine(FarTimeline());
                return;
            }
            SceneBlack.ToBlack(ui, () =>
            {
                _swapBlack = true;
                BuracAmbush.DrawLocalWeapons();
                VendavelRisingPlugin.Instance.StartCoroutine(FadeBackWhenSeen(ui));
            });
        }

        /// <summary>
        /// Waits a third of a second, then follows the same reveal-and-release timeline without any
        /// UI.
        /// </summary>
        private static IEnumerator FarTimeline()
        {
            yield return new WaitForSeconds(1f / 3f);
            yield return VendavelRisingPlugin.Instance.StartCoroutine(FadeBackWhenSeen(null));
        }

        /// <summary>
        /// Holds black for up to 3 s. It leaves once SwapHold has passed and a reveal has been
        /// seen, the host at once and a guest 1 s later. A host reveal 0.5 s into the black leaves
        /// at 1.2 s; a guest reveal at 0.5 s leaves at 1.5 s. Players are turned once both fighters
        /// show, or 0.3 s after the first.
        /// </summary>
        private static IEnumerator FadeBackWhenSeen(CharacterUI ui)
        {
            float black = Time.time;
            float revealedAt = -1f;
            bool turned = false;
            while (Time.time < black + 3f)
            {
                if (revealedAt < 0f && Revealed.Count > 0) revealedAt = Time.time;
                if (ui != null && !turned && revealedAt >= 0f && (Revealed.Count >= 2 || Time.time >= revealedAt + 0.3f))
                {
                    FaceTheRunaways();
                    turned = true;
                }
                bool held = Time.time >= black + SwapHold;
                bool seen = revealedAt >= 0f && Time.time >= revealedAt + (PhotonNetwork.isNonMasterClientInRoom ? 1f : 0f);
                if (held && seen) break;
                yield return null;
            }
            // If the loop ran out before any reveal, the players are still turned before the
            // picture returns.
            if (ui != null && !turned) FaceTheRunaways();
            // ReleaseFighters does nothing on guests, so only the host's screen actually lets them
            // go.
            ReleaseFighters();
            SceneLog.Mark("fade back");
            CheckStartPoints();
            LogChaseDistances("as they bolt (fade back begins)");
            if (ui != null) SceneBlack.Back(ui, SwapFadeBack);
            // A second log a third of a second later shows how far the chase has moved while the
            // picture returns.
            yield return new WaitForSeconds(1f / 3f);
            LogChaseDistances("picture fully back");
            if (ui != null) LogFacing();
        }

        /// <summary>
        /// Logs each fighter's distance from its spot and from every player, labelled host or
        /// guest, for diagnosing the chase.
        /// </summary>
        private static void LogChaseDistances(string when)
        {
            CharacterManager manager = CharacterManager.Instance;
            if (manager == null) return;
            Character host = manager.GetWorldHostCharacter();
            StringBuilder line = new StringBuilder("Gathering Winds: chase distances, " + when + ":");
            foreach (string uid in new[] { LordFighterUid, MirelaFighterUid })
            {
                Character fighter = manager.GetCharacter(uid);
                if (fighter == null) continue;
                line.Append(" " + fighter.Name + " " + Vector3.Distance(fighter.transform.position, uid == LordFighterUid ? LordSpot : MirelaSpot).ToString("0.0") + " m from its spot");
                foreach (string playerUid in manager.PlayerCharacters.Values)
                {
                    Character player = manager.GetCharacter(playerUid);
                    if (player != null) line.Append(", " + (player == host ? "host " : "guest ") + Vector3.Distance(fighter.transform.position, player.transform.position).ToString("0.0") + " m");
                }
                line.Append(";");
            }
            SceneLog.Info(line.ToString());
        }

        /// <summary>
        /// Host only, once per section: for each revealed fighter with an AI, unfreezes the AI,
        /// points its wander state at the marker and gives it a computed path to FleeSpot.
        /// </summary>
        private static void ReleaseFighters()
        {
            if (_released || PhotonNetwork.isNonMasterClientInRoom || CharacterManager.Instance == null) return;
            _released = true;
            foreach (string uid in new[] { LordFighterUid, MirelaFighterUid })
            {
                if (!Revealed.Contains(uid)) continue;
                Character fighter = CharacterManager.Instance.GetCharacter(uid);
                CharacterAI ai = fighter != null ? fighter.GetComponent<CharacterAI>() : null;
                if (ai == null) continue;
                if (DisableAIRoot != null) DisableAIRoot.SetValue(ai, false);
                // The wander state is set first, then the destination, then a full computed path
                // replaces whatever the destination produced.
                RunToGuard(fighter, uid);
                ai.SetDestination(FleeSpot, false);
                HandRoute(ai);
            }
            SceneLog.Mark("released");
            SceneLog.Info("Gathering Winds: the Whitcombes bolt (released as the screen comes back).");
        }

        /// <summary>
        /// Zeroes the time of the last closeness check and runs the check now, so a sleeping AI is
        /// re-evaluated at once instead of at its next interval.
        /// </summary>
        private static void Wake(Character c)
        {
            CharAIDisable sleep = c != null ? c.CharAIDisable : null;
            if (sleep == null) return;
            sleep.AiLastCloseCheck = 0f;
            sleep.AICloseToPlayerCheck();
        }

        // start the runaway a little way along its escape route, clear of any player
        private static void PlaceOnRoute(Character c, CharacterAI ai, Vector3 from)
        {
            // A null AI marks a guest's copy, which is placed with its own agent if it has one and
            // logged as such. On the host, a missing, disabled or off-mesh agent leaves the
            // fighter where it stands.
            bool guestCopy = ai == null;
            NavMeshAgent agent = !guestCopy ? ai.NavMeshAgent : c != null ? c.GetComponent<NavMeshAgent>() : null;
            if (c == null) return;
            if (!guestCopy && (agent == null || !agent.enabled || !agent.isOnNavMesh))
            {
                SceneLog.Warn("Gathering Winds: " + c.Name + " NOT placed on its route (pathfinding " + (agent == null ? "missing" : !agent.enabled ? "off" : "off the mesh") + "); it starts where it stands.");
                return;
            }
            NavMeshHit hit;
            // The start is snapped to the navmesh within 2 m before the path is computed.
            if (NavMesh.SamplePosition(from, out hit, 2f, -1)) from = hit.position;
            NavMeshPath path = new NavMeshPath();
            // No path, or a path of a single corner, leaves the fighter on its spot.
            if (!NavMesh.CalculatePath(from, FleeSpot, -1, path) || path.corners.Length < 2) return;
            List<Character> players = new List<Character>();
            CharacterManager manager = CharacterManager.Instance;
            foreach (string playerUid in manager.PlayerCharacters.Values)
            {
                Character player = manager.GetCharacter(playerUid);
                if (player != null) players.Add(player);
            }
            List<string> blockers = new List<string>();
            float blockedTo = -1f;
            // Tries points from 2.5 m to 10 m along the path in 0.5 m steps and takes the first
            // with no player within 1.5 m. A player on the path at 3 m blocks 2.5 to 4.0, so the
            // fighter starts at 4.5.
            for (float along = 2.5f; along <= 10f; along += 0.5f)
            {
                Vector3 point, heading;
                if (!PointAlong(path.corners, along, out point, out heading)) break;
                bool clear = true;
                foreach (Character player in players)
                {
                    if (Vector3.Distance(player.transform.position, point) < 1.5f)
                    {
                        clear = false;
                        string who = (player == manager.GetWorldHostCharacter() ? "host " : "guest ") + player.Name;
                        if (!blockers.Contains(who)) blockers.Add(who);
                    }
                }
                if (!clear)
                {
                    blockedTo = along;
                    continue;
                }
                Placed[c.UID] = point;
                // The fighter faces along the route unless the leg direction is too short to use,
                // and the agent is warped too, so the AI does not pull it back.
                c.Internal_SendTeleport(point, heading.sqrMagnitude > 0.01f ? Quaternion.LookRotation(heading) : c.transform.rotation);
                if (agent != null && agent.enabled && agent.isOnNavMesh) agent.Warp(point);
                SceneLog.Info("Gathering Winds: " + (guestCopy ? "[guest copy] " : "") + c.Name + " starts " + along.ToString("0.0") + " m along the escape route"
                    + (blockedTo >= 0f ? " (MOVED past " + string.Join(", ", blockers.ToArray()) + ": 2.5-" + blockedTo.ToString("0.0") + " m blocked)." : "."));
                return;
            }
            SceneLog.Info("Gathering Winds: " + c.Name + " starts on its spot (no clear point along the route; blocked by " + (blockers.Count > 0 ? string.Join(", ", blockers.ToArray()) : "nobody") + ").");
        }

        // turn the local players towards the runaways while the screen is black
        private static void FaceTheRunaways()
        {
            // Aims at the mean of the living fighters' start points, or their positions when none
            // were placed, and turns each living local player toward it with the camera behind
            // them. Start points (0,0,0) and (2,0,4) give an aim of (1,0,2).
            CharacterManager manager = CharacterManager.Instance;
            if (manager == null) return;
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (string uid in new[] { LordFighterUid, MirelaFighterUid })
            {
                Character fighter = manager.GetCharacter(uid);
                if (fighter == null || !fighter.Alive) continue;
                Vector3 placed;
                sum += Placed.TryGetValue(uid, out placed) ? placed : fighter.transform.position;
                count++;
            }
            if (count == 0) return;
            Vector3 aim = sum / count;
            _turnTarget = aim;
            string source = Placed.Count > 0 ? "placed start points" : "where they stand";
            foreach (string playerUid in manager.PlayerCharacters.Values)
            {
                Character player = manager.GetCharacter(playerUid);
                if (player == null || !player.IsLocalPlayer || !player.Alive) continue;
                Vector3 toward = aim - player.transform.position;
                toward.y = 0f;
                // A player standing on the aim point is not turned.
                if (toward.sqrMagnitude < 0.01f) continue;
                float before = OffBy(player.transform.forward, aim, player.transform.position);
                player.Internal_SendTeleport(player.transform.position, Quaternion.LookRotation(toward));
                if (player.CharacterCamera != null) player.CharacterCamera.SetCameraBehindPlayer();
                SceneLog.Info("Gathering Winds: " + player.Name + " turned towards the Whitcombes under the black: at " + Pos(player.transform.position) + ", aim " + Pos(aim)
                    + " (" + source + ", " + toward.magnitude.ToString("0.0") + " m), facing was " + before.ToString("0") + " deg off, now "
                    + OffBy(player.transform.forward, aim, player.transform.position).ToString("0") + ", camera "
                    + (player.CharacterCamera != null ? OffBy(player.CharacterCamera.transform.forward, aim, player.transform.position).ToString("0") : "?") + " deg off.");
            }
        }

        /// <summary>
        /// Logs, for each local player once the picture is back, how far body and camera are turned
        /// from the aim and from each fighter, then clears the aim.
        /// </summary>
        private static void LogFacing()
        {
            CharacterManager manager = CharacterManager.Instance;
            if (manager == null || !_turnTarget.HasValue) return;
            foreach (string playerUid in manager.PlayerCharacters.Values)
            {
                Character player = manager.GetCharacter(playerUid);
                if (player == null || !player.IsLocalPlayer) continue;
                StringBuilder line = new StringBuilder("Gathering Winds: " + player.Name + " at picture back: at " + Pos(player.transform.position) + ", facing "
                    + OffBy(player.transform.forward, _turnTarget.Value, player.transform.position).ToString("0") + " deg off the aim, camera "
                    + (player.CharacterCamera != null ? OffBy(player.CharacterCamera.transform.forward, _turnTarget.Value, player.transform.position).ToString("0") : "?") + " deg off");
                foreach (string uid in new[] { LordFighterUid, MirelaFighterUid })
                {
                    Character fighter = manager.GetCharacter(uid);
                    if (fighter != null && player.CharacterCamera != null)
                    {
                        line.Append("; camera " + OffBy(player.CharacterCamera.transform.forward, fighter.transform.position, player.transform.position).ToString("0") + " deg off " + fighter.Name
                            + " (" + Vector3.Distance(fighter.transform.position, player.transform.position).ToString("0.0") + " m)");
                    }
                }
                SceneLog.Info(line.Append(".").ToString());
            }
            _turnTarget = null;
        }

        /// <summary>
        /// Signed yaw angle in degrees between a flattened forward and the flattened direction to
        /// the point, positive when the point lies to the right; 0 when either vector is nearly
        /// zero.
        /// </summary>
        private static float OffBy(Vector3 forward, Vector3 point, Vector3 from)
        {
            forward.y = 0f;
            Vector3 toward = point - from;
            toward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f || toward.sqrMagnitude < 0.0001f) return 0f;
            return Vector3.SignedAngle(forward, toward, Vector3.up);
        }

        private static string Pos(Vector3 p)
        {
            return "(" + p.x.ToString("0.0") + ", " + p.y.ToString("0.0") + ", " + p.z.ToString("0.0") + ")";
        }

        /// <summary>
        /// Warns about a fighter more than 1 m off its placed start, or one that still looks asleep
        /// (very far flag, hidden visuals, or a disabled AI on the host) as the fade back begins.
        /// </summary>
        private static void CheckStartPoints()
        {
            CharacterManager manager = CharacterManager.Instance;
            if (manager == null) return;
            foreach (string uid in new[] { LordFighterUid, MirelaFighterUid })
            {
                Character fighter = manager.GetCharacter(uid);
                if (fighter == null || !fighter.Alive) continue;
                Vector3 start;
                if (Placed.TryGetValue(uid, out start))
                {
                    float off = Vector3.Distance(fighter.transform.position, start);
                    if (off > 1f) SceneLog.Warn("Gathering Winds: " + fighter.Name + " is " + off.ToString("0.0") + " m off its start point as the fade back begins (pulled back?).");
                }
                CharacterAI ai = fighter.GetComponent<CharacterAI>();
                bool asleep = (fighter.CharAIDisable != null && fighter.CharAIDisable.VeryFar)
                    || (fighter.Visuals != null && !fighter.Visuals.gameObject.activeInHierarchy)
                    || (!PhotonNetwork.isNonMasterClientInRoom && ai != null && !ai.enabled);
                if (asleep) SceneLog.Warn("Gathering Winds: " + fighter.Name + " is still asleep as the fade back begins (far-from-players sleep; may slide in a T pose).");
            }
        }

        /// <summary>
        /// Walks a distance along the path corners, skipping legs shorter than 1 mm. Corners
        /// (0,0,0), (4,0,0), (4,0,10) at 6 m give point (4,0,2) with heading (0,0,10). Returns
        /// false when the path is shorter than the distance.
        /// </summary>
        private static bool PointAlong(Vector3[] corners, float distance, out Vector3 point, out Vector3 heading)
        {
            point = corners[0];
            heading = Vector3.zero;
            float left = distance;
            for (int i = 0; i + 1 < corners.Length; i++)
            {
                Vector3 leg = corners[i + 1] - corners[i];
                float length = leg.magnitude;
                if (length < 0.001f) continue;
                heading = new Vector3(leg.x, 0f, leg.z);
                if (left <= length)
                {
                    point = corners[i] + leg * (left / length);
                    return true;
                }
                left -= length;
            }
            return false;
        }

        /// <summary>
        /// Computes a path from the agent's next position to FleeSpot and applies it unless
        /// invalid, so a partial path is still used.
        /// </summary>
        private static void HandRoute(CharacterAI ai)
        {
            NavMeshAgent agent = ai != null ? ai.NavMeshAgent : null;
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
            NavMeshPath path = new NavMeshPath();
            if (NavMesh.CalculatePath(agent.nextPosition, FleeSpot, -1, path) && path.status != NavMeshPathStatus.PathInvalid) agent.SetPath(path);
        }

        /// <summary>
        /// Puts the first wander state in charge, switching only if another state is current, and
        /// makes it follow the given fighter's marker at any range, with no offset and a fixed
        /// speed. An AI with no wander state is left as it is.
        /// </summary>
        private static void RunToGuard(Character c, string uid)
        {
            CharacterAI ai = c != null ? c.GetComponent<CharacterAI>() : null;
            if (ai == null || ai.AiStates == null) return;
            Transform marker;
            Fleeing.TryGetValue(uid, out marker);
            for (int i = 0; i < ai.AiStates.Length; i++)
            {
                AISWander wander = ai.AiStates[i] as AISWander;
                if (wander == null) continue;
                if (!(ai.CurrentAiState is AISWander)) ai.SwitchAiState(i);
                wander.FollowTransform = marker;
                wander.FollowMaxRange = -1f;
                wander.FollowOffset = Vector3.zero;
                wander.SpeedModif = FleeSpeed;
                wander.SpeedAtRanges = null;
                ai.ResetUniqueDestTime();
                return;
            }
        }

        /// <summary>
        /// Nearest living player to a point; with none, returns null and float.MaxValue.
        /// </summary>
        private static Character NearestPlayer(Vector3 from, out float distance)
        {
            Character nearest = null;
            distance = float.MaxValue;
            CharacterManager manager = CharacterManager.Instance;
            if (manager == null) return null;
            foreach (string playerUid in manager.PlayerCharacters.Values)
            {
                Character player = manager.GetCharacter(playerUid);
                if (player == null || !player.Alive) continue;
                float d = Vector3.Distance(player.transform.position, from);
                if (d < distance)
                {
                    distance = d;
                    nearest = player;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Host only, from the attack until the fight is over. The first call spawns any unsettled
        /// fighter on its spot. After 3 s, an unsettled fighter that has vanished is spawned again
        /// and dropped from Revealed, so Frame reveals it again.
        /// </summary>
        private static void Fight()
        {
            if (PhotonNetwork.isNonMasterClientInRoom || !Has("prirabex.vendavel.q2.attacked") || Has("prirabex.vendavel.q2.fightover")) return;
            CharacterManager manager = CharacterManager.Instance;
            if (!_fightersSpawned)
            {
                _fightersSpawned = true;
                _fightersSpawnedAt = Time.time;
                if (!Has("prirabex.vendavel.q2.lorddead") && !Has("prirabex.vendavel.q2.lordescaped") && manager.GetCharacter(LordFighterUid) == null) SafeSpawn(_lordFighter, LordSpot, LordFacing, LordFighterUid);
                if (!Has("prirabex.vendavel.q2.wifedead") && !Has("prirabex.vendavel.q2.wifeescaped") && manager.GetCharacter(MirelaFighterUid) == null) SafeSpawn(_mirelaFighter, MirelaSpot, MirelaFacing, MirelaFighterUid);
                return;
            }
            if (Time.time - _fightersSpawnedAt > 3f)
            {
                if (!Has("prirabex.vendavel.q2.lorddead") && !Has("prirabex.vendavel.q2.lordescaped") && manager.GetCharacter(LordFighterUid) == null)
                {
                    _fightersSpawnedAt = Time.time;
                    Revealed.Remove(LordFighterUid);
                    SafeSpawn(_lordFighter, LordSpot, LordFacing, LordFighterUid);
                    SceneLog.Warn("Gathering Winds: the lord's fighter was removed mid-fight; spawned again on his spot.");
                }
                if (!Has("prirabex.vendavel.q2.wifedead") && !Has("prirabex.vendavel.q2.wifeescaped") && manager.GetCharacter(MirelaFighterUid) == null)
                {
                    _fightersSpawnedAt = Time.time;
                    Revealed.Remove(MirelaFighterUid);
                    SafeSpawn(_mirelaFighter, MirelaSpot, MirelaFacing, MirelaFighterUid);
                    SceneLog.Warn("Gathering Winds: Mirela's fighter was removed mid-fight; spawned again on her spot.");
                }
            }
            // Both must settle for the fight to end, unless one has already reached the guard.
            bool lordSettled = Settle(LordFighterUid, "prirabex.vendavel.q2.lorddead", "prirabex.vendavel.q2.lordescaped");
            bool wifeSettled = Settle(MirelaFighterUid, "prirabex.vendavel.q2.wifedead", "prirabex.vendavel.q2.wifeescaped");
            if (!lordSettled || !wifeSettled)
            {
                // once one has reached the guard, the other gets away in the alarm
                if (Reached.Count == 0) return;
                foreach (string[] entry in new[]
                {
                    new[] { LordFighterUid, "prirabex.vendavel.q2.lorddead", "prirabex.vendavel.q2.lordescaped" },
                    new[] { MirelaFighterUid, "prirabex.vendavel.q2.wifedead", "prirabex.vendavel.q2.wifeescaped" }
                })
                {
                    if (!Has(entry[1]) && !Has(entry[2]))
                    {
                        VendavelEvents.Set(entry[2]);
                        SceneLog.Info("Gathering Winds: " + entry[0] + " got away in the alarm.");
                    }
                }
            }
            VendavelEvents.Set("prirabex.vendavel.q2.fightover");
            SceneLog.Info("Gathering Winds: the fight is over (lord " + (Has("prirabex.vendavel.q2.lorddead") ? "dead" : "escaped") + ", Mirela " + (Has("prirabex.vendavel.q2.wifedead") ? "dead" : "escaped") + ").");
        }

        /// <summary>
        /// Decides one fighter's fate. A flagged fighter is settled, a missing one is not, and a
        /// dead one is flagged dead. A living runaway within GuardReach has reached the guard and
        /// stops there. Otherwise, one that has stayed within 1 m for 10 s with no player within 35
        /// m escapes and is removed. Any move beyond 1 m restarts the clock.
        /// </summary>
        private static bool Settle(string uid, string dead, string escaped)
        {
            if (Has(dead) || Has(escaped)) return true;
            Character fighter = CharacterManager.Instance.GetCharacter(uid);
            if (fighter == null) return false;
            if (!fighter.Alive)
            {
                VendavelEvents.Set(dead);
                SceneLog.Info("Gathering Winds: " + fighter.Name + " is dead.");
                return true;
            }
            // The wander setup is reapplied every tick, so a runaway whose AI changed state keeps
            // heading for the guard.
            if (Revealed.Contains(uid)) RunToGuard(fighter, uid);
            Vector3 position = fighter.transform.position;
            Vector3 toGuard = FleeSpot - position;
            toGuard.y = 0f;
            string how;
            if (toGuard.magnitude <= GuardReach)
            {
                how = "reached the guard down the slope";
            }
            else
            {
                KeyValuePair<Vector3, float> last;
                if (!LastMove.TryGetValue(uid, out last) || Vector3.Distance(last.Key, position) > 1f)
                {
                    LastMove[uid] = new KeyValuePair<Vector3, float>(position, Time.time);
                    return false;
                }
                float nearest;
                NearestPlayer(position, out nearest);
                // With no living player, the nearest distance is float.MaxValue, so a stuck
                // runaway may escape once the 10 s have passed.
                if (Time.time - last.Value < StuckSeconds || nearest <= EscapeDistance) return false;
                how = "stuck " + toGuard.magnitude.ToString("0") + " m short of the guard, " + nearest.ToString("0") + " m from the nearest player";
            }
            VendavelEvents.Set(escaped);
            if (how.StartsWith("stuck")) SceneLog.Warn("Gathering Winds: " + fighter.Name + " got away by the stuck fallback (" + how + ").");
            else SceneLog.Info("Gathering Winds: " + fighter.Name + " got away (" + how + ").");
            // A runaway at the guard stays in the scene for the arrest; one that escaped by the
            // fallback is destroyed.
            if (toGuard.magnitude <= GuardReach)
            {
                CharacterAI ai = fighter.GetComponent<CharacterAI>();
                if (ai != null) ai.StopMovement();
                Reached.Add(uid);
            }
            else
            {
                CustomCharacters.DestroyCharacterRPC(uid);
            }
            return true;
        }

        /// <summary>
        /// Waits up to 5 s, in 0.1 s steps, for the visuals to report a female gender, then 2 s
        /// more before the dress visual is checked.
        /// </summary>
        private static IEnumerator FemaleCut(Character c, int chest)
        {
            SceneLog.Info("Gathering Winds: waiting for Mirela's looks to put on the female cut.");
            CharacterVisuals visuals = c != null ? c.GetComponentInChildren<CharacterVisuals>(true) : null;
            for (float waited = 0f; waited < 5f && c != null && (visuals == null || visuals.VisualData == null || visuals.VisualData.Gender != Character.Gender.Female); waited += 0.1f)
            {
                yield return new WaitForSeconds(0.1f);
                if (visuals == null && c != null) visuals = c.GetComponentInChildren<CharacterVisuals>(true);
            }
            yield return new WaitForSeconds(2f);
            EnsureFemaleCut(c, chest, "spawn");
        }

        /// <summary>
        /// Makes sure Mirela's chest item shows its female visual. It does nothing if she is not
        /// female yet, or if the current body visual's name already starts with the female prefab's
        /// name. Otherwise it puts the body slot back and positions the equipped item again. Any
        /// exception is logged with the step it failed at.
        /// </summary>
        private static void EnsureFemaleCut(Character c, int chest, string when)
        {
            string step = "start";
            try
            {
                if (c == null) return;
                step = "looks";
                if (c.Sex != Character.Gender.Female)
                {
                    SceneLog.Warn("Gathering Winds: Mirela is not a woman yet on this screen (" + when + "); her dress waits.");
                    return;
                }
                step = "prefab";
                CharacterVisuals visuals = c.GetComponentInChildren<CharacterVisuals>(true);
                Item dress = ResourcesPrefabManager.Instance.GetItemPrefab(chest);
                Transform femaleVisual = dress != null && dress.HasSpecialVisualFemalePrefab ? ResourcesPrefabManager.Instance.GetItemVisualPrefab(dress.SpecialVisualPrefabFemalePath) : null;
                step = "current";
                // The body visuals property is read through reflection; a missing property gives
                // null through the null-conditional.
                ArmorVisuals current = visuals != null ? AccessTools.Property(typeof(CharacterVisuals), "EquippedBodyVisuals")?.GetValue(visuals, null) as ArmorVisuals : null;
                if (femaleVisual != null && current != null && current.gameObject.activeInHierarchy && current.name.StartsWith(femaleVisual.name))
                {
                    SceneLog.Info("Gathering Winds: Mirela already wears the women's dress on this screen (" + when + ").");
                    return;
                }
                step = "equipped";
                Equipment equipped = c.Inventory != null && c.Inventory.Equipment != null ? c.Inventory.Equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.Chest) as Equipment : null;
                BodyVisualSlot slot = c.GetComponentInChildren<BodyVisualSlot>(true);
                if (equipped == null || slot == null)
                {
                    SceneLog.Warn("Gathering Winds: Mirela's dress or body slot not found on this screen (" + when + ").");
                    return;
                }
                step = "reload";
                slot.PutBackVisuals();
                slot.PositionVisuals(equipped);
                SceneLog.Info("Gathering Winds: Mirela's dress visual reloaded on this screen (" + when + "; was " + (current != null ? current.name : "none") + ").");
            }
            catch (Exception e)
            {
                VendavelRisingPlugin.Log.LogError("Gathering Winds: Mirela's dress failed at '" + step + "' (" + when + "): " + e);
            }
        }

        /// <summary>
        /// True if the players asked any of the quest's guards about the Whitcombes.
        /// </summary>
        private static bool AskedGuard()
        {
            foreach (string uid in VendavelEvents.Q2Guards)
            {
                if (Has(uid)) return true;
            }
            return false;
        }

        /// <summary>
        /// An arrest is due after the fight unless it already happened or the guards have
        /// forgotten; it needs a guard to have been asked or a Whitcombe to have escaped. Both dead
        /// with no guard asked means no arrest.
        /// </summary>
        private static bool CaughtDue()
        {
            if (!Has("prirabex.vendavel.q2.fightover") || Has("prirabex.vendavel.q2.recognized") || Has("prirabex.vendavel.q2.forgotten")) return false;
            return AskedGuard() || Has("prirabex.vendavel.q2.lordescaped") || Has("prirabex.vendavel.q2.wifeescaped");
        }

        // the host names the guard who makes the arrest; guests show the one the host named
        private static void CaughtElsewhere()
        {
            // Once per visit, at least 3 s after arrival. A guest shows the guard the host named,
            // by position in its own sorted guard list, and warns once when that position is out
            // of range.
            if (_caughtShown || Time.time < _bergSince + 3f || !CaughtDue()) return;
            if (PhotonNetwork.isNonMasterClientInRoom)
            {
                if (!Has("prirabex.vendavel.q2.arrestguard")) return;
                List<GameObject> named = ArrestGuards();
                int index = VendavelEvents.Stack("prirabex.vendavel.q2.arrestguard") - 1;
                if (index >= 0 && index < named.Count)
                {
                    ShowCaught(named[index]);
                    return;
                }
                if (!_guardMissingWarned)
                {
                    _guardMissingWarned = true;
                    SceneLog.Warn("Gathering Winds: the host named arrest guard " + (index + 1) + ", but this screen finds " + named.Count + " guard(s); no arrest here.");
                }
                return;
            }
            // The host prefers the guard at FleeSpot when a living runaway is within 4 m of it,
            // and otherwise the guard nearest any player. The index is stored plus one.
            List<GameObject> guards = ArrestGuards();
            foreach (string uid in new[] { LordFighterUid, MirelaFighterUid })
            {
                Character fighter = CharacterManager.Instance.GetCharacter(uid);
                if (fighter != null && fighter.Alive && Vector3.Distance(fighter.transform.position, FleeSpot) < 4f)
                {
                    GameObject fleeGuard = FleeGuard();
                    if (fleeGuard != null && guards.Contains(fleeGuard))
                    {
                        VendavelEvents.SetStack("prirabex.vendavel.q2.arrestguard", guards.IndexOf(fleeGuard) + 1);
                        ShowCaught(fleeGuard);
                        return;
                    }
                }
            }
            GameObject best = null;
            float bestDistance = float.MaxValue;
            CharacterManager manager = CharacterManager.Instance;
            foreach (string playerUid in manager.PlayerCharacters.Values)
            {
                Character player = manager.GetCharacter(playerUid);
                if (player == null) continue;
                GameObject guard = GuardNearPlayer(player.transform.position, guards);
                float d = guard != null ? Vector3.Distance(guard.transform.position, player.transform.position) : float.MaxValue;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = guard;
                }
            }
            // No guard near any player: nothing is stored and the next tick tries again.
            if (best == null) return;
            VendavelEvents.SetStack("prirabex.vendavel.q2.arrestguard", guards.IndexOf(best) + 1);
            ShowCaught(best);
        }

        // the scene's guards in an order every screen agrees on
        private static List<GameObject> ArrestGuards()
        {
            // Gathers active guards by name, or anything standing within 8 m of FleeSpot. Sorting
            // by x and then z, rounded to 0.1 m, gives host and guests the same order for the
            // shared index. Guards at x 10.04 and 10.01 both round to 100 and are ordered by z.
            List<GameObject> found = new List<GameObject>();
            foreach (SNPC npc in UnityEngine.Object.FindObjectsOfType<SNPC>())
            {
                // Figures this mod builds carry the Prirabex_ prefix and are left out, so the
                // silent guard copy is never counted among the guards.
                if (npc == null || !npc.gameObject.activeInHierarchy || npc.name.StartsWith("Prirabex_")) continue;
                if (npc.name.IndexOf("guard", StringComparison.OrdinalIgnoreCase) >= 0 || Vector3.Distance(npc.transform.position, FleeSpot) < 8f) found.Add(npc.gameObject);
            }
            found.Sort((a, b) =>
            {
                Vector3 pa = a.transform.position;
                Vector3 pb = b.transform.position;
                int byX = Mathf.RoundToInt(pa.x * 10f).CompareTo(Mathf.RoundToInt(pb.x * 10f));
                if (byX == 0) return Mathf.RoundToInt(pa.z * 10f).CompareTo(Mathf.RoundToInt(pb.z * 10f));
                return byX;
            });
            return found;
        }

        /// <summary>
        /// Nearest active figure within 8 m of FleeSpot, excluding the mod's own figures, or null.
        /// </summary>
        private static GameObject FleeGuard()
        {
            GameObject nearest = null;
            float best = 8f;
            foreach (SNPC npc in UnityEngine.Object.FindObjectsOfType<SNPC>())
            {
                if (npc == null || !npc.gameObject.activeInHierarchy || npc.name.StartsWith("Prirabex_")) continue;
                float d = Vector3.Distance(npc.transform.position, FleeSpot);
                if (d < best)
                {
                    best = d;
                    nearest = npc.gameObject;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Returns the guard-named figure nearest the player within GuardNear. The list's figure
        /// nearest FleeSpot wins instead when it is closer to the player than the larger of that
        /// distance and 8 m. With no named guard within 6 m and the flee guard 7 m away, the flee
        /// guard is chosen.
        /// </summary>
        private static GameObject GuardNearPlayer(Vector3 playerPosition, List<GameObject> guards)
        {
            GameObject nearPlayer = null;
            GameObject atFlee = null;
            float playerBest = GuardNear;
            float fleeBest = 8f;
            foreach (GameObject guard in guards)
            {
                Transform t = guard.transform;
                float toFlee = Vector3.Distance(t.position, FleeSpot);
                if (toFlee < fleeBest)
                {
                    fleeBest = toFlee;
                    atFlee = guard;
                }
                if (t.name.IndexOf("guard", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    float toPlayer = Vector3.Distance(t.position, playerPosition);
                    if (toPlayer < playerBest)
                    {
                        playerBest = toPlayer;
                        nearPlayer = guard;
                    }
                }
            }
            if (atFlee != null && Vector3.Distance(atFlee.transform.position, playerPosition) < Mathf.Max(playerBest, 8f)) nearPlayer = atFlee;
            return nearPlayer;
        }

        /// <summary>
        /// Needs a world host character; the arrest is built while this screen is black, after 0.3
        /// s of black, holding 0.4 s and fading back over 1 s.
        /// </summary>
        private static void ShowCaught(GameObject atGuard)
        {
            if (CharacterManager.Instance.GetWorldHostCharacter() == null) return;
            _caughtShown = true;
            FadeOwn(() => BuildArrest(atGuard), 1f, 0.4f, 0.3f);
        }

        /// <summary>
        /// Stages the arrest on every screen. The chosen guard is hidden and a silent copy stands
        /// in his place, flanked by whichever Whitcombes escaped, with the players 2.6 m in front.
        /// The remaining fighters are hidden and removed by the host. Only the host's screen then
        /// builds and opens the arrest talk.
        /// </summary>
        private static void BuildArrest(GameObject atGuard)
        {
            Character host = CharacterManager.Instance.GetWorldHostCharacter();
            if (host == null) return;
            bool lordAway = Has("prirabex.vendavel.q2.lordescaped");
            bool wifeAway = Has("prirabex.vendavel.q2.wifeescaped");
            Vector3 spot, toward;
            if (atGuard != null)
            {
                spot = atGuard.transform.position;
                float distance;
                Character nearest = NearestPlayer(spot, out distance);
                // A guard by FleeSpot faces the approach point; any other faces the nearest
                // player, or the host when no player is alive.
                toward = (Vector3.Distance(spot, FleeSpot) < 8f ? FleeApproach : (nearest != null ? nearest : host).transform.position) - spot;
                atGuard.SetActive(false);
            }
            else
            {
                // Without a guard, the scene is set 3 m ahead of the host, facing back toward
                // them.
                Vector3 ahead = host.transform.forward;
                ahead.y = 0f;
                ahead = ahead.sqrMagnitude > 0.01f ? ahead.normalized : Vector3.forward;
                spot = Ground(host.transform.position + ahead * 3f);
                toward = -ahead;
            }
            toward.y = 0f;
            toward = toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward;
            // Witnesses stand 1.2 m to either side: the lord to the right and Mirela to the left
            // when both are there, otherwise the one witness stands to the right.
            Vector3 right = Vector3.Cross(Vector3.up, toward);
            Quaternion facing = Quaternion.LookRotation(toward);
            float yaw = facing.eulerAngles.y;
            _guard = CopyGuard(spot, facing);
            if (lordAway) _lordWitness = StandingNpc.Build("prirabex.vendavel.q2.lordwitness", LordLook(Ground(spot + right * 1.2f), yaw, WitnessPose));
            if (wifeAway) _mirelaWitness = StandingNpc.Build("prirabex.vendavel.q2.mirelawitness", MirelaLook(Ground(spot + right * (lordAway ? -1.2f : 1.2f)), yaw, WitnessPose));
            PlacePlayers(spot + toward * 2.6f, right, Quaternion.LookRotation(-toward));
            foreach (string uid in new[] { LordFighterUid, MirelaFighterUid })
            {
                Character fighter = CharacterManager.Instance.GetCharacter(uid);
                if (fighter == null || !fighter.Alive) continue;
                foreach (Renderer renderer in fighter.GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff = true;
                if (!PhotonNetwork.isNonMasterClientInRoom && fighter.Alive) CustomCharacters.DestroyCharacterRPC(uid);
            }
            if (_guard != null)
            {
                SNPC guardNpc = _guard.GetComponent<SNPC>();
                if (guardNpc != null) guardNpc.LocKey = GuardKey;
            }
            string lordKey = DialogueText.Name(LordName);
            string mirelaKey = DialogueText.Name(MirelaName);
            if (_lordWitness != null) SetTalkKey(_lordWitness, lordKey, VoiceOfLord);
            if (_mirelaWitness != null) SetTalkKey(_mirelaWitness, mirelaKey, VoiceOfMirela);
            // The lines are registered with their voices on every screen, before the host-only
            // return below.
            string accusationText = lordAway ? (wifeAway ? R3LordBoth : R3Lord) : (wifeAway ? R3 : R1Both);
            string chargeText = lordAway ? (wifeAway ? R2Attempt : R2Lady) : (wifeAway ? R2 : R2Both);
            string accusationVoice = lordAway ? "OtherInns_BloodSun_05" : wifeAway ? "OtherInns_BloodSun_02" : "OtherInns_BloodSun_01";
            DialogueText.VoiceLike(DialogueText.Auto(accusationText), accusationVoice);
            DialogueText.VoiceLike(DialogueText.Auto(chargeText), "ExilerGuard_HK_TendFlame_03");
            Character local = PhotonNetwork.isNonMasterClientInRoom ? null : LocalPlayer();
            SceneLog.Info("Gathering Winds: caught (a guard" + (lordAway ? ", the lord" : "") + (wifeAway ? ", Mirela" : "") + ")"
                + (local != null ? ", the arrest opens on this (the host's) screen." : ", seen on this screen."));
            if (local == null) return;
            // The guard copy speaks when it exists; otherwise a witness holds the talk.
            GameObject speaker = _guard ?? _lordWitness ?? _mirelaWitness;
            DialogueTreeExt graph;
            string guardId;
            GameObject holder = Talk(speaker != null ? speaker.transform.position : spot, facing, speaker != null ? speaker.transform : null, Shown(GuardKey, "Berg's Guard"), GuardKey, out graph, out guardId);
            if (holder == null) return;
            string lordId = _lordWitness != null ? SecondActor(graph, _lordWitness, LordName, lordKey) : null;
            string mirelaId = _mirelaWitness != null ? SecondActor(graph, _mirelaWitness, MirelaName, mirelaKey) : null;
            string accusation, accuser, charge, voice;
            // The accuser falls back to the guard's actor when the matching witness has no actor.
            if (lordAway)
            {
                accusation = wifeAway ? R3LordBoth : R3Lord;
                accuser = lordId ?? guardId;
                charge = wifeAway ? R2Attempt : R2Lady;
                voice = "OtherInns_BloodSun_05";
            }
            else if (wifeAway)
            {
                accusation = R3;
                accuser = mirelaId ?? guardId;
                charge = R2;
                voice = "OtherInns_BloodSun_02";
            }
            else
            {
                accusation = R1Both;
                accuser = guardId;
                charge = R2Both;
                voice = "OtherInns_BloodSun_01";
            }
            StatementNodeExt accusationLine = Line(graph, accusation, accuser);
            StatementNodeExt chargeLine = Line(graph, charge, guardId);
            DialogueText.VoiceLike(accusationLine.statement, voice);
            DialogueText.VoiceLike(chargeLine.statement, "ExilerGuard_HK_TendFlame_03");
            MultipleChoiceNodeExt answer = Answers(graph, AnswerRun);
            StatementNodeExt reply = Line(graph, R2n, guardId);
            // The four lines lead to the Flee action and a finish node under the arrest talk's
            // name, which OpenArrest reports as opened.
            CompulsoryTalk.Build(graph, true, ArrestTalk,
                new[] { "the accusation", "the charge (R2)", "the answer", "the guard's reply (R2n)" },
                new Node[] { accusationLine, chargeLine, answer, reply },
                new Node[] { Do(graph, _ => Flee()), graph.AddNode<FinishNode>() });
            VendavelRisingPlugin.Instance.StartCoroutine(OpenArrest(holder, local, 1.6f, graph));
        }

        /// <summary>
        /// Lines the local players up to the right of the spot in 1.2 m steps, the host's from slot
        /// 0 and a guest's from slot 1, and moves them after 0.6 s.
        /// </summary>
        private static void PlacePlayers(Vector3 spot, Vector3 right, Quaternion facing)
        {
            CharacterManager manager = CharacterManager.Instance;
            if (manager == null) return;
            int index = PhotonNetwork.isNonMasterClientInRoom ? 1 : 0;
            List<KeyValuePair<Character, Vector3>> places = new List<KeyValuePair<Character, Vector3>>();
            foreach (string playerUid in manager.PlayerCharacters.Values)
            {
                Character player = manager.GetCharacter(playerUid);
                if (player == null || !player.IsLocalPlayer) continue;
                places.Add(new KeyValuePair<Character, Vector3>(player, Ground(spot + right * (1.2f * index))));
                index++;
            }
            VendavelRisingPlugin.Instance.StartCoroutine(PlaceLater(places, facing, 0.6f));
        }

        /// <summary>
        /// Teleports each player after the delay and logs how far they were moved.
        /// </summary>
        private static IEnumerator PlaceLater(List<KeyValuePair<Character, Vector3>> places, Quaternion facing, float delay)
        {
            yield return new WaitForSeconds(delay);
            foreach (KeyValuePair<Character, Vector3> place in places)
            {
                Character player = place.Key;
                if (player == null) continue;
                float was = Vector3.Distance(player.transform.position, place.Value);
                player.Teleport(place.Value, facing);
                SceneLog.Info("Gathering Winds: " + player.Name + " placed for the arrest (was " + was.ToString("0.0") + " m away).");
            }
        }

        /// <summary>
        /// Runs Frame a second time late in the frame.
        /// </summary>
        public static void LateFrame()
        {
            Frame();
        }

        private static float WitnessFacing(string uid, Vector3 front, float otherwise)
        {
            Character fighter = CharacterManager.Instance != null ? CharacterManager.Instance.GetCharacter(uid) : null;
            if (fighter != null && fighter.Alive && Vector3.Distance(fighter.transform.position, front) < 8f) return fighter.transform.eulerAngles.y;
            return otherwise;
        }

        private static IEnumerator TurnTo(Transform t, Quaternion target)
        {
            target = Quaternion.Euler(0f, target.eulerAngles.y, 0f);
            while (t != null && Quaternion.Angle(t.rotation, target) > 0.5f)
            {
                t.rotation = Quaternion.RotateTowards(t.rotation, target, 180f * Time.deltaTime);
                yield return null;
            }
            if (t != null) t.rotation = target;
        }

        private static Vector3 WitnessSpot(string uid, Vector3 front, Vector3 offset)
        {
            Character fighter = CharacterManager.Instance != null ? CharacterManager.Instance.GetCharacter(uid) : null;
            if (fighter != null && fighter.Alive && Vector3.Distance(fighter.transform.position, front) < 8f) return fighter.transform.position;
            return Ground(front + offset);
        }

        /// <summary>
        /// Casts from 2 m above down 6 m against the environment mask, finding ground between 2 m
        /// above and 4 m below; with no hit, the point is used as it is.
        /// </summary>
        private static Vector3 Ground(Vector3 at)
        {
            RaycastHit hit;
            if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out hit, 6f, Global.LargeEnvironmentMask)) return hit.point;
            return at;
        }

        // a silent copy of a standing Berg guard, without his own talk
        private static GameObject CopyGuard(Vector3 position, Quaternion rotation)
        {
            // Copies the first standing (not moving) Berg guard. The source is briefly deactivated
            // so the copy is created inactive. The copy loses its scene UID component and every
            // child with its own talk or interaction, then gets a fixed UID and is placed and
            // activated.
            SNPC source = null;
            foreach (SNPC npc in UnityEngine.Object.FindObjectsOfType<SNPC>())
            {
                if (npc != null && !(npc is SNPCMoving) && npc.name.StartsWith("HumanSNPC_BergGuard"))
                {
                    source = npc;
                    break;
                }
            }
            if (source == null)
            {
                SceneLog.Warn("Gathering Winds: no Berg guard to copy for the arrest; the lines play without him.");
                return null;
            }
            bool wasActive = source.gameObject.activeSelf;
            source.gameObject.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(source.gameObject);
            source.gameObject.SetActive(wasActive);
            copy.name = "Prirabex_prirabex.vendavel.q2.guard";
            EditorLoadSceneUID sceneUid = copy.GetComponent<EditorLoadSceneUID>();
            if (sceneUid != null) UnityEngine.Object.DestroyImmediate(sceneUid);
            for (int i = copy.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = copy.transform.GetChild(i);
                if (child.GetComponentInChildren<DialogueTreeController>(true) != null || child.GetComponentInChildren<InteractionTriggerBase>(true) != null)
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            SNPC copied = copy.GetComponent<SNPC>();
            if (copied != null) copied.SetUID(new UID("prirabex.vendavel.q2.guard"));
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.SetActive(true);
            return copy;
        }

        /// <summary>
        /// Records the arrest and unnames the guard, and restarts the lockout so its expiry counts
        /// from now. Then it sends the players to the forest scene.
        /// </summary>
        private static void Flee()
        {
            VendavelEvents.Set("prirabex.vendavel.q2.recognized");
            VendavelEvents.SetStack("prirabex.vendavel.q2.arrestguard", 0);
            if (QuestEventManager.Instance != null && Has("prirabex.vendavel.q2.lockout")) VendavelEvents.Clear("prirabex.vendavel.q2.lockout");
            VendavelEvents.Set("prirabex.vendavel.q2.lockout");
            SceneLog.Info("Gathering Winds: caught and fled Berg; Berg refuses the players for a week.");
            if (NetworkLevelLoader.Instance != null) NetworkLevelLoader.Instance.RequestSwitchArea(ForestScene, 0, 1.5f, false);
        }

        /// <summary>
        /// Uses the localized text unless it is empty or just echoes the key.
        /// </summary>
        private static string Shown(string key, string fallback)
        {
            string text = LocalizationManager.Instance != null ? LocalizationManager.Instance.GetLoc(key) : null;
            if (!string.IsNullOrEmpty(text) && text != key) return text;
            return fallback;
        }

        /// <summary>
        /// Gives a figure its talk key and voice through the shared voice helper.
        /// </summary>
        private static void SetTalkKey(GameObject figure, string key, string voice = null)
        {
            Voices.Speak(figure, key, voice);
        }

        private static void Unspeak(GameObject figure)
        {
            Voices.Unspeak(figure);
        }

        // a talk holder from the trainer template, emptied for our own lines
        private static GameObject Talk(Vector3 position, Quaternion rotation, Transform parent, string name, string key, out DialogueTreeExt graph, out string actorID)
        {
            // Instantiates the trainer template and names its actor and first actor parameter with
            // the given key. All its nodes are cleared so callers build their own tree, and
            // actorID returns that parameter's ID. Returns null, destroying the copy, when it has
            // no dialogue tree.
            graph = null;
            actorID = null;
            GameObject holder = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("editor/templates/TrainerTemplate"));
            TreeBuilder.LocalTalk(holder, key);
            if (parent != null) holder.transform.parent = parent;
            holder.transform.position = position;
            holder.transform.rotation = rotation;
            DialogueTreeController controller = holder.GetComponentInChildren<DialogueTreeController>();
            graph = controller != null ? controller.graph as DialogueTreeExt : null;
            if (graph == null)
            {
                VendavelRisingPlugin.Log.LogError("Gathering Winds: the trainer template has no dialogue tree.");
                UnityEngine.Object.Destroy(holder);
                return null;
            }
            DialogueActor actor = holder.GetComponentInChildren<DialogueActor>();
            if (actor != null)
            {
                actor.SetName(name);
                actor.SetActorRefKey(key);
            }
            foreach (DialogueActorLocalize localize in holder.GetComponentsInChildren<DialogueActorLocalize>(true)) localize.LocKey = key;
            List<DialogueTree.ActorParameter> parameters = ActorParameters.GetValue(graph) as List<DialogueTree.ActorParameter>;
            if (parameters != null && parameters.Count > 0)
            {
                parameters[0].actor = actor;
                parameters[0].name = key;
                actorID = parameters[0].ID;
            }
            graph.allNodes.Clear();
            return holder;
        }

        /// <summary>
        /// Adds a dialogue actor 1.7 m above the figure and registers it as a new actor parameter
        /// on the tree; returns its ID, or null when the list cannot be read.
        /// </summary>
        private static string SecondActor(DialogueTreeExt graph, GameObject on, string name, string key)
        {
            GameObject holder = new GameObject("PrirabexActor_" + name);
            holder.transform.SetParent(on.transform, false);
            holder.transform.localPosition = Vector3.up * 1.7f;
            DialogueActor actor = holder.AddComponent<DialogueActor>();
            actor.SetName(name);
            actor.SetActorRefKey(key);
            List<DialogueTree.ActorParameter> parameters = ActorParameters.GetValue(graph) as List<DialogueTree.ActorParameter>;
            if (parameters == null) return null;
            DialogueTree.ActorParameter parameter = new DialogueTree.ActorParameter(key, actor);
            parameters.Add(parameter);
            return parameter.ID;
        }

        /// <summary>
        /// Makes a statement node spoken by the given actor ID, copying that actor's parameter name
        /// onto the node; a null ID leaves the node without an actor.
        /// </summary>
        private static StatementNodeExt Line(DialogueTreeExt graph, string text, string actorID)
        {
            StatementNodeExt node = graph.AddNode<StatementNodeExt>();
            node.statement = DialogueText.Auto(text);
            if (actorID != null) ActorParameterID.SetValue(node, actorID);
            List<DialogueTree.ActorParameter> parameters = ActorParameters.GetValue(graph) as List<DialogueTree.ActorParameter>;
            if (parameters != null)
            {
                foreach (DialogueTree.ActorParameter parameter in parameters)
                {
                    if (parameter.ID == actorID) node.SetActorName(parameter.name);
                }
            }
            return node;
        }

        /// <summary>
        /// One choice per text, in order; the caller's connections must follow the same order.
        /// </summary>
        private static MultipleChoiceNodeExt Answers(DialogueTreeExt graph, params string[] texts)
        {
            MultipleChoiceNodeExt node = graph.AddNode<MultipleChoiceNodeExt>();
            foreach (string text in texts) node.availableChoices.Add(TreeBuilder.Choice(text, null));
            return node;
        }

        /// <summary>
        /// An action node that calls the body with a character when the node is reached.
        /// </summary>
        private static ActionNode Do(DialogueTreeExt graph, Action<Character> body)
        {
            ActionNode node = graph.AddNode<ActionNode>();
            node.action = new Run { Body = body };
            return node;
        }

        /// <summary>
        /// Connects each node to the next, in the order given.
        /// </summary>
        private static void Chain(DialogueTreeExt graph, params Node[] nodes)
        {
            for (int i = 0; i + 1 < nodes.Length; i++) graph.ConnectNodes(nodes[i], nodes[i + 1], -1, -1);
        }

        /// <summary>
        /// Starts the holder's NPC interaction for the player, which opens its talk.
        /// </summary>
        private static void Open(GameObject holder, Character player)
        {
            NPCInteraction interaction = holder != null ? holder.GetComponentInChildren<NPCInteraction>() : null;
            if (interaction != null && player != null) interaction.Activate(player);
        }

        private static IEnumerator OpenSoon(GameObject holder, Character player, float delay)
        {
            yield return new WaitForSeconds(delay);
            Open(holder, player);
        }

        /// <summary>
        /// Opens the arrest talk after the delay and tells CompulsoryTalk it is open.
        /// </summary>
        private static IEnumerator OpenArrest(GameObject holder, Character player, float delay, DialogueTreeExt graph)
        {
            yield return new WaitForSeconds(delay);
            Open(holder, player);
            CompulsoryTalk.Opened(ArrestTalk, player, graph);
        }

        /// <summary>
        /// Fades this screen back after the hold.
        /// </summary>
        private static IEnumerator FadeBackAfter(CharacterUI ui, float hold, float back)
        {
            yield return new WaitForSeconds(hold);
            if (ui != null) SceneBlack.Back(ui, back);
        }

        /// <summary>
        /// Runs the change after the given time in black, logging rather than throwing on failure.
        /// It clears _changing, then holds and fades back.
        /// </summary>
        private static IEnumerator ChangeInTheDark(CharacterUI ui, Action change, float before, float hold, float back)
        {
            yield return new WaitForSeconds(before);
            try
            {
                change();
            }
            catch (Exception e)
            {
                VendavelRisingPlugin.Log.LogError("Gathering Winds: Berg scene change failed: " + e);
            }
            _changing = false;
            if (hold > 0f) yield return new WaitForSeconds(hold);
            if (ui != null) SceneBlack.Back(ui, back);
        }

        // runs the change while this screen is black, or at once when there is no screen to darken
        private static void FadeOwn(Action atBlack, float back = 1f, float hold = 0f, float before = 0f)
        {
            // With a wait before the change, this screen darkens and ChangeInTheDark takes over.
            // Without one, the change runs inside the black callback and the fade back follows
            // after any hold. A screen with no local UI runs the change at once, without fading.
            if (before > 0f)
            {
                Character player = LocalPlayer();
                CharacterUI darkUi = player != null ? player.CharacterUI : null;
                if (darkUi != null)
                {
                    _changing = true;
                    SceneBlack.ToBlack(darkUi, () => VendavelRisingPlugin.Instance.StartCoroutine(ChangeInTheDark(darkUi, atBlack, before, hold, back)));
                    return;
                }
                atBlack();
                return;
            }
            Character local = LocalPlayer();
            CharacterUI ui = local != null ? local.CharacterUI : null;
            if (ui == null)
            {
                atBlack();
                return;
            }
            _changing = true;
            SceneBlack.ToBlack(ui, () =>
            {
                try
                {
                    atBlack();
                }
                catch (Exception e)
                {
                    VendavelRisingPlugin.Log.LogError("Gathering Winds: Berg scene change failed: " + e);
                }
                _changing = false;
                if (hold > 0f)
                {
                    VendavelRisingPlugin.Instance.StartCoroutine(FadeBackAfter(ui, hold, back));
                    return;
                }
                SceneBlack.Back(ui, back);
            });
        }

        // the fighters change gear unheard
        [HarmonyPatch(typeof(CharacterInventory), "PlayEquipUnequipSFX")]
        internal static class SilentFighters
        {
            /// <summary>
            /// Skips the equip and unequip sound for the two fighters, so dressing hidden fighters
            /// is not heard.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(CharacterInventory __instance)
            {
                Character owner = __instance != null ? __instance.GetComponent<Character>() : null;
                if (owner == null) return true;
                string uid = owner.UID;
                return uid != LordFighterUid && uid != MirelaFighterUid;
            }
        }

        // no footsteps from the fighters until they are revealed
        [HarmonyPatch(typeof(Character), "CheckFootStepSound")]
        internal static class SilentWhileHidden
        {
            /// <summary>
            /// Fighters make no footstep sound until Reveal adds them to Revealed.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(Character __instance)
            {
                if (__instance == null) return true;
                string uid = __instance.UID;
                if (uid != LordFighterUid && uid != MirelaFighterUid) return true;
                return LevantScenes.Revealed.Contains(uid);
            }
        }

        // after the arrest Berg refuses the players for a week
        [HarmonyPatch(typeof(CharacterManager), "RequestAreaSwitch")]
        internal static class Lockout
        {
            /// <summary>
            /// Blocks switching to Berg while the lockout flag is set and has not yet run for the
            /// lockout hours, showing the notice to that character; any other switch goes ahead.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(Character _character, Area _areaToSwitchTo)
            {
                if (_areaToSwitchTo == null || _areaToSwitchTo.SceneName != BergScene || !LevantScenes.Has("prirabex.vendavel.q2.lockout")) return true;
                QuestEventManager events = QuestEventManager.Instance;
                if (events == null || events.CheckEventExpire("prirabex.vendavel.q2.lockout", GatheringWinds.BergLockoutHours)) return true;
                if (_character != null && _character.CharacterUI != null) _character.CharacterUI.ShowInfoNotification(N1);
                return false;
            }
        }
    }
}
