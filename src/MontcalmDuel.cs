/*
 * Runs a scripted duel against Rastarte in the Chersonese_Dungeon9 scene, driven by quest event
 * flags: a duel-variant stack marks the fight as running until a won or failed flag is set. Each
 * time Frame runs in that scene, it starts the fight once the variant is set, hides the scene's
 * throne figure, keeps the tribe neutral and ticks the ghosts; on the host only, HostTick spawns,
 * freezes, releases and respawns the fighter and raises the first ghost. Harmony postfixes on
 * health changes call Clamp, which holds the fighter and nearby local players at 10% health and
 * sets the won or failed flag; a prefix on the all-players-defeated handler also sets failed. Once
 * an outcome flag is set, EndTick fades to black, Restage moves everyone back, raises the council
 * on a win, and StandUp opens a compulsory dialogue of Rastarte's lines. All per-run state lives
 * in static fields that OnSceneChanged resets.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;
using UnityEngine.AI;

namespace VendavelRising
{
    // The duel with Rastarte: won when he falls to 10% health (F3), lost when a player does (F3b).
    internal static partial class MontcalmDuel
    {
        /// <summary>
        /// The fighter's spawn point and the centre for every "near" check: players within Near of
        /// it are placed, clamped and shown the black screen, and Restage teleports the fighter
        /// back here.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(858.644f, 43.35f, 1845.464f);

        /// <summary>
        /// The UID given to the spawned fighter; it is how every method looks him up, how Clamp
        /// tells him apart from other characters, and what PacifyTribe skips.
        /// </summary>
        private const string FighterUid = "prirabex.vendavel.fight.rastarte";
        private const string RastarteName = "Rastarte";
        /// <summary>
        /// Yaw in degrees for the fighter at Spot; players are turned to the opposite direction so
        /// that they face him.
        /// </summary>
        private const float SpotFacing = 196.1f;
        private const float Near = 30f;           // metres a player must be to count "with him"
        private const float PlayersAhead = 3.5f;  // where the lifted players stand, ahead of him
        private const float PlayersApart = 1.2f;  // and side by side
        private const float Floor = 0.1f;         // the 10% from the quest
        /// <summary>
        /// Minimum time, in seconds, that FadeBackWhenSeen keeps the screen black, even when the
        /// fighter is already seen.
        /// </summary>
        private const float SwapHold = 1.2f;

        // Variant 3 only: he is kept Disoriented for the whole fight.
        private const string Disoriented = "Disoriented";
        /// <summary>
        /// LifeSpan, in seconds, that LongDisoriented gives each timed Disoriented stack on the
        /// fighter.
        /// </summary>
        private const float DisorientedTime = 600f;

        /// <summary>
        /// Z1 to Z3 are spoken in this order after a win and Z4 alone after a loss; StandUp turns
        /// each into a statement node.
        /// </summary>
        private const string Z1 = "...They're here. I hear them. They're laughing, Vendavel.";
        private const string Z2 = "Cierzo... all those lives behind one wall. They want it as much as you do. They will feast on its dead.";
        private const string Z3 = "One of them will march with you. Tell your warlords the Montcalm keep their word, and so do our guardians.";
        private const string Z4 = "You hit like a merchant. The ghosts won't follow a weakling's banner, and neither will I. Get out of my fort, while you still can.";

        /// <summary>
        /// Health fraction at or below which HostTick raises the first ghost; with 400 max health,
        /// the ghost rises once he is at 300 or less.
        /// </summary>
        private const float GhostAt = 0.75f;
        private const float CouncilRise = 2f;

        // What Rastarte says, as a dialogue the players sit through.
        private const string Words = "Montcalm: Rastarte's words";

        /// <summary>
        /// Prefab name that Rise passes to InstantiateNetworkCharacter for each ghost.
        /// </summary>
        private const string GhostPrefab = "NewGhostOneHandedAlly";

        /// <summary>
        /// Used twice: as the NavMesh sample distance in FreeSpots, and as the lead time, in
        /// seconds, by which StandUpInTheDark places the players before the screen clears.
        /// </summary>
        private const float PlaceMargin = 0.8f;

        /// <summary>
        /// Cast type that SitDown forces on the fighter after a won duel.
        /// </summary>
        private const Character.SpellCastType SitDownCast = (Character.SpellCastType)41;
        private const Character.SpellCastModifier SitDownModifier = Character.SpellCastModifier.NONE;
        /// <summary>
        /// Played once per ghost, when GhostTick first finds it on this client.
        /// </summary>
        private const GlobalAudioManager.Sounds GhostRiseSound = (GlobalAudioManager.Sounds)13090;

        /// <summary>
        /// All quest-state checks in this class go through this wrapper.
        /// </summary>
        private static bool Has(string uid)
        {
            return VendavelEvents.Has(uid);
        }

        // The host owns the quest events and the fighter's AI.
        private static bool Host
        {
            // True unless this client is a non-master client in a room, so an offline game also
            // counts as host.
            get
            {
                return !PhotonNetwork.isNonMasterClientInRoom;
            }
        }

        /// <summary>
        /// Latch that lets the first ghost rise only once per run; OnSceneChanged clears it.
        /// </summary>
        private static bool _ghostRisen;

        private static bool Running()
        {
            // Running needs a chosen variant and neither outcome flag. Once Fall sets won or Clamp
            // sets failed, it turns false, which stops HostTick, PacifyTribe and the Disoriented
            // refresh, and lets the end handling take over.
            return Has("prirabex.vendavel.q2.duelvariant")
                && !Has("prirabex.vendavel.q2.montcalmwon") && !Has("prirabex.vendavel.q2.montcalmfailed");
        }

        // Whether the fight this screen sits in began here.
        internal static bool StartedHere
        {
            // True once Start has run on this client since the last scene change, so only a screen
            // that saw the fight begin takes part in the player floor and the end scene.
            get
            {
                return _started;
            }
        }

        /// <summary>
        /// Builds both fighter templates; Spawn reads them, so this has to run before any duel
        /// spawns. Only the second template gets Floor as its last argument.
        /// </summary>
        public static void Init()
        {
            _normal = Fighter("prirabex.vendavel.tpl.rastarte", 200, 0f);
            _strong = Fighter("prirabex.vendavel.tpl.rastarte.strong", 200, Floor);
        }

        /// <summary>
        /// Applies the Rastarte AI profile, then makes sure his Raw damage multiplier reaches the
        /// given value.
        /// </summary>
        private static void CarefulDuelist(Character c, float rawMultiplier)
        {
            FighterAI.Apply(c, FighterAI.Rastarte, "Montcalm: Rastarte");
            RawDamage(c, rawMultiplier);
        }

        // Raw is merely raised on multipliers that stop short of the target.
        private static void RawDamage(Character c, float target)
        {
            // Reads the private damage-type multiplier array by reflection, indexed by
            // DamageType.Types. If the Raw entry is below the target, it adds a named stack worth
            // the difference (current 0.5 and target 1.5 give a stack of 1.0); a value already at
            // or above the target is left alone. Every multiplier is then logged for checking.
            CharacterStats stats = c.Stats;

            Stat[] multipliers = stats != null && DamageTypeMultipliers != null ? DamageTypeMultipliers.GetValue(stats) as Stat[] : null;

            // A missing field, an array too short to hold Raw, or a null Raw entry only logs a
            // warning and leaves his damage as it is.
            if (multipliers == null || multipliers.Length <= (int)DamageType.Types.Raw || multipliers[(int)DamageType.Types.Raw] == null)
            {
                SceneLog.Warn("Montcalm: Rastarte's damage multipliers were not found; his Thrust may deal no damage.");
                return;
            }

            Stat m = multipliers[(int)DamageType.Types.Raw];
            // Updated first so that CurrentValue includes every stack already applied.
            m.Update();
            float before = m.CurrentValue;

            if (before < target)
            {
                m.AddStack(new StatStack("Vendavel_Raw", target - before, null), false);
                m.Update();
            }

            // The full list goes only into the log, so the effect of the new stack can be checked
            // against the other damage types.
            List<string> all = new List<string>();

            for (int t = 0; t < multipliers.Length; t++)
            {
                if (multipliers[t] != null)
                {
                    multipliers[t].Update();
                    all.Add(((DamageType.Types)t).ToString() + " " + multipliers[t].CurrentValue.ToString("0.##"));
                }
            }

            SceneLog.Info("Montcalm: Rastarte's Raw damage multiplier " + before.ToString("0.##") + " -> " + m.CurrentValue.ToString("0.##")
                + "; all: " + string.Join(", ", all.ToArray()) + ".");
        }

        /// <summary>
        /// Setting the variant stack makes Running true, so the next Frame in the duel scene calls
        /// Start. HostTick and Spawn read the number: 1 uses the strong template and 3 keeps him
        /// Disoriented.
        /// </summary>
        internal static void Choose(int variant, string name)
        {
            VendavelEvents.SetStack("prirabex.vendavel.q2.duelvariant", variant);
            SceneLog.Info("Montcalm: Rastarte's duel chosen: " + name + ".");
        }

        // Leaving for another region cancels the fight: the next talk starts over.
        public static void OnSceneChanged()
        {
            // Only the host cancels, and only when this client had started the fight and it is
            // still running. Zeroing the variant stack, which Running reads through Has, ends the
            // run so that it can be chosen again.
            if (_started && Host && Running())
            {
                VendavelEvents.SetStack("prirabex.vendavel.q2.duelvariant", 0);
                SceneLog.Info("Montcalm: the players left during Rastarte's duel; cancelled (talk to him again).");
            }

            // Every per-run flag, timer, cached object and set is cleared, so a later visit starts
            // from nothing.
            _ghostRisen = _black = _endShown = _fallen = _released = _started = false;
            Kit.Reset();
            GhostsSeen.Clear();
            _floorUntil = _missingSince = _fellAt = _startedAt = -1f;
            _gate = _talk = _figure = null;
            _throne = null;
            _throneRenderers = null;
            _throneColliders = null;
            _throneTalks = null;
            _throneHidden = false;
            _nextThroneSearch = 0f;
            DisengagedLogged.Clear();
        }

        public static void Frame()
        {
            // Nothing happens outside the duel scene or before the character manager exists.
            if (SceneManagerHelper.ActiveSceneName != "Chersonese_Dungeon9" || CharacterManager.Instance == null)
            {
                return;
            }

            // The throne figure is hidden while the duel runs, after a win this client started, or
            // while the standing figure exists. HideThrone is only called when the wanted state
            // changes; LateFrame reapplies the hiding every late frame.
            bool hide = Running() || (_started && Has("prirabex.vendavel.q2.montcalmwon")) || _figure != null;

            if (hide != _throneHidden)
            {
                _throneHidden = hide;
                HideThrone(hide);
            }

            // Start runs once per run, because it sets _started.
            if (Running() && !_started)
            {
                Start();
            }

            if (!_started)
            {
                return;
            }

            // The tribe is re-pacified every 2 s while the duel runs, so that characters which
            // reappear are caught too.
            if (Running() && Time.time >= _nextPacify)
            {
                _nextPacify = Time.time + 2f;
                PacifyTribe();
            }

            Character fighter = CharacterManager.Instance.GetCharacter(FighterUid);
            // GhostTick runs on every client, not only the host, once this client has started the
            // duel.
            GhostTick();

            // Refreshed once a second while the duel runs; LongDisoriented only acts when he
            // carries a Disoriented stack.
            if (fighter != null && Running() && Time.time >= _nextLongDisoriented)
            {
                _nextLongDisoriented = Time.time + 1f;
                LongDisoriented(fighter);
            }

            // After a win, each client turns the fighter into a Player-faction ally that targets
            // nobody; the faction check keeps this from repeating every frame.
            if (Has("prirabex.vendavel.q2.montcalmwon") && fighter != null && fighter.Faction != Character.Factions.Player)
            {
                fighter.ChangeFaction(Character.Factions.Player, false);
                FriendlyFire.Ally(fighter);

                if (fighter.TargetingSystem != null)
                {
                    fighter.TargetingSystem.TargetableFactions = new Character.Factions[0];
                }
            }

            // After either outcome, the fighter and every ghost are made untargetable and taken
            // out of combat on each frame; both helpers return at once for a character that is
            // absent.
            if (Has("prirabex.vendavel.q2.montcalmwon") || Has("prirabex.vendavel.q2.montcalmfailed"))
            {
                Untargetable(fighter);
                Disengage(fighter);

                foreach (string uid in GhostUids)
                {
                    Character ghost = CharacterManager.Instance.GetCharacter(uid);
                    Untargetable(ghost);
                    Disengage(ghost);
                }
            }

            // Spawning, AI control, skills and the ghost's rise are driven from the host alone.
            if (Host && Running())
            {
                HostTick(fighter);
            }

            // EndTick keeps being called until it has shown the end; its first call only records
            // the time of the fall.
            if ((Has("prirabex.vendavel.q2.montcalmwon") || Has("prirabex.vendavel.q2.montcalmfailed")) && !_endShown)
            {
                EndTick(fighter);
            }
        }

        public static void LateFrame()
        {
            // Reapplies the hiding after the frame's other updates, under the same conditions as
            // Frame, so the throne figure stays hidden even if something re-enables its parts. It
            // also gives FindThrone another try, at most once a second, when the throne was not
            // yet found.
            if (SceneManagerHelper.ActiveSceneName == "Chersonese_Dungeon9"
                && (Running() || _figure != null || (_started && Has("prirabex.vendavel.q2.montcalmwon"))))
            {
                HideThrone(true);
            }
        }

        /// <summary>
        /// Used by HostTick to hold off respawning during the first 3 s after the start.
        /// </summary>
        private static float _startedAt = -1f;
        private static float _fellAt = -1f;      // when the duel ended, this run
        /// <summary>
        /// Time at which the host first saw the fighter missing; -1 while he is present.
        /// </summary>
        private static float _missingSince = -1f;

        // The ghosts: the first rises at 75%, the rest form the council when he falls.
        private static readonly string[] GhostUids = {
            "prirabex.vendavel.ghost.a",
            "prirabex.vendavel.ghost.b", "prirabex.vendavel.ghost.c", "prirabex.vendavel.ghost.d" };
        /// <summary>
        /// Ghost UIDs whose first-seen setup (sound, fade-in, scaling) has already run on this
        /// client. GhostUids index 0 is the ghost that rises at 75%; Council uses indexes 1 to 3
        /// when it needs new ghosts, so it never goes past the array.
        /// </summary>
        private static readonly HashSet<string> GhostsSeen = new HashSet<string>();
        /// <summary>
        /// EndTick sets this to 5 s past the end, so Clamp still keeps a nearby local player at the
        /// floor during the end scene, without setting failed.
        /// </summary>
        private static float _floorUntil = -1f;
        private static readonly FieldInfo StatusStack = AccessTools.Field(typeof(StatusEffect), "m_statusStack");
        /// <summary>
        /// Setting this private CharacterAI flag to true freezes the AI; HostTick keeps it set
        /// until Release clears it.
        /// </summary>
        private static readonly FieldInfo DisableAIRoot = AccessTools.Field(typeof(CharacterAI), "m_disableAIRoot");
        private static readonly FieldInfo DamageTypeMultipliers = AccessTools.Field(typeof(CharacterStats), "m_damageTypesModifier");
        private static readonly FieldInfo StatsOwner = AccessTools.Field(typeof(CharacterStats), "m_character");
        private static readonly FieldInfo ActorParameters = AccessTools.Field(typeof(DialogueTree), "_actorParameters");
        private static readonly FieldInfo ActorParameterID = AccessTools.Field(typeof(DTNode), "_actorParameterID");
        private static readonly MethodInfo ReleaseLock = AccessTools.Method(typeof(LocalCharacterControl), "ReleaseTarget");
        private static readonly MethodInfo RemoveEngagement = AccessTools.Method(typeof(Character), "RemoveCombatEngagement");
        private static readonly HashSet<string> DisengagedLogged = new HashSet<string>();
        private static SL_Character _normal;
        private static SL_Character _strong;
        private static bool _started;
        /// <summary>
        /// Set once per run by Release; it turns on the skill ticks and the 75% ghost, and stops
        /// HostTick from re-freezing the AI.
        /// </summary>
        private static bool _released;          // his AI let go
        /// <summary>
        /// Set by Fall, only on the host; it stops his skills, the Disoriented top-up and the first
        /// ghost's rise.
        /// </summary>
        private static bool _fallen;
        /// <summary>
        /// Set once EndTick has started the end scene, so that Frame stops calling it.
        /// </summary>
        private static bool _endShown;
        private static bool _black;
        /// <summary>
        /// The standing NPC built by StandUp when the fighter is not used for the end scene; while
        /// it exists, the throne figure stays hidden.
        /// </summary>
        private static GameObject _figure;
        private static GameObject _talk;
        /// <summary>
        /// The cloned grate that shuts the throne room; OpenGate destroys it.
        /// </summary>
        private static GameObject _gate;
        /// <summary>
        /// Where the end scene is centred: the fighter's last position until Restage sets it back
        /// to Spot.
        /// </summary>
        private static Vector3 _fallPoint;
        /// <summary>
        /// Cached throne figure and its parts, filled by FindThrone; _nextThroneSearch throttles
        /// the search to once a second.
        /// </summary>
        private static SNPC _throne;
        private static Renderer[] _throneRenderers;
        private static Collider[] _throneColliders;
        private static InteractionActivator[] _throneTalks;
        private static bool _throneHidden;
        private static float _nextThroneSearch;

        // His kit: a close Area Slash (Rastarte's Cycle) and a spear thrust (Rastarte's Thrust).
        private static readonly FighterSkills Kit = new FighterSkills("Montcalm: Rastarte",
            new FighterSkills.Entry { Id = -88231, Name = "Rastarte's Cycle", Range = 3f },
            new FighterSkills.Entry { Id = -88230, Name = "Rastarte's Thrust", Range = 4f });

        /// <summary>
        /// Spots chosen for the players in Restage; FreeSpots keeps ghosts at least 1.2 m away from
        /// them.
        /// </summary>
        private static readonly List<Vector3> PlaceTargets = new List<Vector3>();   // where the players stood

        /// <summary>
        /// Next time LongDisoriented may run, at 1 s intervals.
        /// </summary>
        private static float _nextLongDisoriented = 0f;

        /// <summary>
        /// Throttles the missing-status warning to one every 10 s.
        /// </summary>
        private static float _nextDisorientedWarning;

        /// <summary>
        /// Next time PacifyTribe may run, at 2 s intervals.
        /// </summary>
        private static float _nextPacify = 0f;

        /// <summary>
        /// Next time GhostTick updates factions; EndTick zeroes it so the ghosts turn into allies
        /// at once.
        /// </summary>
        private static float _nextGhostCheck;

        private static void Start()
        {
            // _started is set first, so Frame never calls Start twice in a run.
            _started = true;
            _startedAt = Time.time;
            int variant = VendavelEvents.Stack("prirabex.vendavel.q2.duelvariant");
            // SceneLog tracks the duel with Outcome as its result and watches for the fighter's
            // arrival and each outcome flag.
            SceneLog.Begin("Rastarte's duel",
                Outcome,
                SceneLog.Watch("fighter seen", () => CharacterManager.Instance.GetCharacter(FighterUid) != null),
                SceneLog.Watch("won", () => Has("prirabex.vendavel.q2.montcalmwon")),
                SceneLog.Watch("lost", () => Has("prirabex.vendavel.q2.montcalmfailed")));
            SceneLog.Info("Montcalm: Rastarte's duel starts (variant " + variant + ").");

            // A screen standing near the spot goes black while the players are placed and the fighter arrives.
            Character first = CharacterManager.Instance.GetFirstLocalCharacter();
            // Only a first local character within 30 m of Spot gets the black screen and the
            // placing; a screen farther away just follows the timed spawn and release.
            CharacterUI ui = first != null && Vector3.Distance(first.transform.position, Spot) < Near ? first.CharacterUI : null;

            if (ui == null)
            {
                if (Host)
                {
                    // Only the host spawns the fighter; with no black screen he appears after 0.63
                    // s and is released after 1.53 s.
                    VendavelRisingPlugin.Instance.StartCoroutine(SpawnLater(variant, 0.6333333f));
                }

                VendavelRisingPlugin.Instance.StartCoroutine(ReleaseLater(1.5333334f));
                CloseGate();
                return;
            }

            // Runs once the screen is black: the gate closes, nearby local players are placed
            // before him with their weapons drawn, the host spawns him, and the fade back waits
            // for him to be seen.
            SceneBlack.ToBlack(ui, () =>
            {
                _black = true;
                CloseGate();
                PlacePlayers();
                BuracAmbush.DrawLocalWeapons();

                if (Host)
                {
                    Spawn(variant);
                }

                VendavelRisingPlugin.Instance.StartCoroutine(FadeBackWhenSeen(ui));
            });
        }

        /// <summary>
        /// Result string for SceneLog; null while the duel is still running.
        /// </summary>
        private static string Outcome()
        {
            if (Has("prirabex.vendavel.q2.montcalmwon"))
            {
                return "won (Rastarte at 10%)";
            }

            if (Has("prirabex.vendavel.q2.montcalmfailed"))
            {
                return "lost (a player down to 10%, or defeated)";
            }

            if (!Has("prirabex.vendavel.q2.duelvariant"))
            {
                return "cancelled";
            }

            return null;
        }

        /// <summary>
        /// Variant 1 spawns the strong template, every other variant the normal one. An exception
        /// is only logged: HostTick then finds him missing and spawns him again after 2 s.
        /// </summary>
        private static void Spawn(int variant)
        {
            try
            {
                (variant == 1 ? _strong : _normal).Spawn(Spot, new Vector3(0f, SpotFacing, 0f), FighterUid, null);
            }
            catch (System.Exception e)
            {
                // The host's tick spawns him again while he is missing.
                SceneLog.Warn("Montcalm: Rastarte's fighter could not be spawned yet (" + e.GetType().Name + "); retried shortly.");
            }
        }

        // The local players lifted in front of him.
        private static void PlacePlayers()
        {
            // Teleports each nearby local player to the place PlayerPlaces gives them.
            foreach (KeyValuePair<Character, Vector3> place in PlayerPlaces())
            {
                Place(place.Key, place.Value);
            }
        }

        private static List<KeyValuePair<Character, Vector3>> PlayerPlaces()
        {
            // Places the nearby local players 3.5 m ahead of him, side by side. The host's slots
            // start at 0 and a guest's at 1; the offset is 1.2 × (slot − 0.5), so the host's first
            // player stands at −0.6 m and a guest's first player at +0.6 m, without the clients
            // needing to agree. A second local player on the host would take +0.6 m. Each place is
            // dropped to the ground below it.
            List<KeyValuePair<Character, Vector3>> places = new List<KeyValuePair<Character, Vector3>>();
            Vector3 forward = Quaternion.Euler(0f, SpotFacing, 0f) * Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, -forward);
            Vector3 ahead = Spot + forward * PlayersAhead;
            int slot = !Host ? 1 : 0;

            foreach (string uid in CharacterManager.Instance.PlayerCharacters.Values)
            {
                Character player = CharacterManager.Instance.GetCharacter(uid);

                // Absent players, remote players and anyone 30 m or more from Spot are left where
                // they are.
                if (player == null || !player.IsLocalPlayer || Vector3.Distance(player.transform.position, Spot) >= Near)
                {
                    continue;
                }

                places.Add(new KeyValuePair<Character, Vector3>(player, Ground(ahead + side * (PlayersApart * (slot - 0.5f)))));
                slot++;
            }

            return places;
        }

        private static void Place(Character c, Vector3 at)
        {
            Vector3 forward = Quaternion.Euler(0f, SpotFacing, 0f) * Vector3.forward;
            // Players stand on his forward side and face the other way, so they look back toward
            // Spot; the camera is then moved behind them.
            c.Teleport(at, Quaternion.LookRotation(-forward));

            if (c.CharacterCamera != null)
            {
                c.CharacterCamera.SetCameraBehindPlayer();
            }
        }

        /// <summary>
        /// Characters gone since the places were worked out are skipped; the log records how far
        /// each one was moved.
        /// </summary>
        private static void PlaceAll(List<KeyValuePair<Character, Vector3>> places)
        {
            foreach (KeyValuePair<Character, Vector3> place in places)
            {
                Character c = place.Key;

                if (c == null)
                {
                    continue;
                }

                float was = Vector3.Distance(c.transform.position, place.Value);
                Place(c, place.Value);
                SceneLog.Info("Montcalm: " + c.Name + " placed in front of Rastarte (was " + was.ToString("0.0") + " m away).");
            }
        }

        // The fade back waits for him to be seen, at most 4 s.
        private static IEnumerator FadeBackWhenSeen(CharacterUI ui)
        {
            // Waits at most 4 s. It stops early once the fighter has been seen, SwapHold has
            // passed since the black, and, on a guest, 1 s has passed since he was seen. Example:
            // a host that sees him at 0.3 s fades back at 1.2 s; a guest that sees him at 0.8 s
            // fades back at 1.8 s; if he is never seen, at 4 s.
            float black = Time.time;
            float seen = -1f;

            while (Time.time < black + 4f)
            {
                if (seen < 0f && CharacterManager.Instance.GetCharacter(FighterUid) != null)
                {
                    seen = Time.time;
                }

                if (seen >= 0f && Time.time >= black + SwapHold && Time.time >= seen + (Host ? 0f : 1f))
                {
                    break;
                }

                yield return null;
            }

            // The AI is released in any case, also when he was not seen in time.
            Release();
            SceneLog.Mark("fade back");

            if (ui != null)
            {
                SceneBlack.Back(ui, 0f);
            }
        }

        private static IEnumerator SpawnLater(int variant, float delay)
        {
            yield return new WaitForSeconds(delay);
            Spawn(variant);
        }

        private static IEnumerator ReleaseLater(float delay)
        {
            yield return new WaitForSeconds(delay);
            Release();
        }

        /// <summary>
        /// Runs once per run, whichever caller comes first. Every client marks the release; only
        /// the host unfreezes his AI, which HostTick had held frozen until now.
        /// </summary>
        private static void Release()
        {
            if (_released)
            {
                return;
            }

            _released = true;
            SceneLog.Mark("released");

            if (!Host)
            {
                return;
            }

            Character fighter = CharacterManager.Instance.GetCharacter(FighterUid);
            CharacterAI ai = fighter != null ? fighter.GetComponent<CharacterAI>() : null;

            if (ai != null && DisableAIRoot != null)
            {
                DisableAIRoot.SetValue(ai, false);
            }
        }

        /// <summary>
        /// Only the host calls this, while the duel runs. A missing fighter is respawned once he
        /// has been gone for more than 2 s and the duel is more than 3 s old. Example: start at
        /// 10.0 s and missing from 10.5 s gives a respawn after 12.5 s. The timer is then cleared,
        /// so a respawn that fails starts the wait again.
        /// </summary>
        private static void HostTick(Character fighter)
        {
            if (fighter == null)
            {
                if (_missingSince < 0f)
                {
                    _missingSince = Time.time;
                    return;
                }

                if (Time.time > _missingSince + 2f && Time.time > _startedAt + 3f)
                {
                    _missingSince = -1f;
                    SceneLog.Warn("Montcalm: Rastarte's fighter was removed mid-duel; spawned again on his spot.");
                    Spawn(VendavelEvents.Stack("prirabex.vendavel.q2.duelvariant"));
                }

                return;
            }

            _missingSince = -1f;
            CharacterAI ai = fighter.GetComponent<CharacterAI>();

            // Re-applied on every tick before the release, so a respawned fighter is frozen as
            // well.
            if (!_released && ai != null && DisableAIRoot != null)
            {
                DisableAIRoot.SetValue(ai, true);
            }

            // His skills only fire between the release and his fall.
            Kit.Tick(fighter, _released && !_fallen, FighterSkills.Players());

            // In variant 3 a missing Disoriented is added again and stretched at once to the full
            // duel length; a missing status prefab only produces a warning.
            if (VendavelEvents.Stack("prirabex.vendavel.q2.duelvariant") == 3 && !_fallen && fighter.StatusEffectMngr != null
                && !fighter.StatusEffectMngr.HasStatusEffect(Disoriented))
            {
                StatusEffect prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(Disoriented);

                if (prefab != null)
                {
                    fighter.StatusEffectMngr.AddStatusEffect(prefab, null);
                    LongDisoriented(fighter);
                    SceneLog.Info("Montcalm: Rastarte is disoriented for the duel (" + DisorientedTime.ToString("0") + " s).");
                }
                else if (Time.time >= _nextDisorientedWarning)
                {
                    _nextDisorientedWarning = Time.time + 10f;
                    SceneLog.Warn("Montcalm: the Disoriented status is missing (Extra Statuses?); Rastarte is not confused.");
                }
            }

            // Once per run, between the release and his fall, the first ghost rises when his
            // health reaches GhostAt. It takes one free spot 2 to 3 m away, or else a grounded
            // point 1.5 m to his right, and faces the world host when that direction is not zero.
            if (!_ghostRisen && _released && !_fallen && fighter.Stats != null
                && fighter.Stats.CurrentHealth <= fighter.Stats.ActiveMaxHealth * GhostAt)
            {
                _ghostRisen = true;
                List<Vector3> spots = FreeSpots(fighter.transform.position, 1, 2f);
                Vector3 at = spots.Count > 0 ? spots[0] : Ground(fighter.transform.position + fighter.transform.right * 1.5f);
                Character worldHost = CharacterManager.Instance.GetWorldHostCharacter();
                Vector3 look = (worldHost != null ? worldHost.transform.position : fighter.transform.position) - at;
                look.y = 0f;
                Rise(GhostUids[0], at, look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : fighter.transform.rotation);
                SceneLog.Mark("ghost rises");
                SceneLog.Info("Montcalm: at " + (GhostAt * 100f).ToString("0") + "% health a ghost rises beside Rastarte at " + at.ToString("F1") + " and fights for him.");
            }
        }

        /// <summary>
        /// Host only, once per run. It freezes his AI, turns him into a Player-faction ally that
        /// targets nobody, removes Disoriented and knocks him down backward. Setting the won flag
        /// makes Running false, so Frame moves on to the end handling.
        /// </summary>
        private static void Fall(Character c)
        {
            if (_fallen || !Host)
            {
                return;
            }

            _fallen = true;
            CharacterAI ai = c.GetComponent<CharacterAI>();

            if (ai != null && DisableAIRoot != null)
            {
                DisableAIRoot.SetValue(ai, true);
            }

            c.ChangeFaction(Character.Factions.Player, false);
            FriendlyFire.Ally(c);

            if (c.TargetingSystem != null)
            {
                c.TargetingSystem.TargetableFactions = new Character.Factions[0];
            }

            if (c.StatusEffectMngr != null)
            {
                c.StatusEffectMngr.RemoveStatusWithIdentifierName(Disoriented);
            }

            c.AutoKnock(true, -c.transform.forward, null);
            VendavelEvents.Set("prirabex.vendavel.q2.montcalmwon");
            SceneLog.Info("Montcalm: Rastarte falls at 10% health; the Montcalm Tribe will march (section 3 won).");
        }

        /// <summary>
        /// The first call only records the end: the fall time, the 5 s player floor, an immediate
        /// ghost check and his position. On a loss, the host also freezes him and gives him no
        /// faction and no targets. Later calls follow his position, wait 0.6 s after a win or 0.2 s
        /// after a loss, and then start the end scene once.
        /// </summary>
        private static void EndTick(Character fighter)
        {
            if (_fellAt < 0f)
            {
                _fellAt = Time.time;
                _floorUntil = Time.time + 5f;
                _nextGhostCheck = 0f;
                _fallPoint = fighter != null ? fighter.transform.position : Spot;

                if (Has("prirabex.vendavel.q2.montcalmfailed") && Host && fighter != null)
                {
                    CharacterAI ai = fighter.GetComponent<CharacterAI>();

                    if (ai != null && DisableAIRoot != null)
                    {
                        DisableAIRoot.SetValue(ai, true);
                    }

                    fighter.ChangeFaction(Character.Factions.NONE, false);

                    if (fighter.TargetingSystem != null)
                    {
                        fighter.TargetingSystem.TargetableFactions = new Character.Factions[0];
                    }
                }

                return;
            }

            if (fighter != null)
            {
                _fallPoint = fighter.transform.position;
            }

            bool won = Has("prirabex.vendavel.q2.montcalmwon");

            if (Time.time < _fellAt + (won ? 0.6f : 0.2f))
            {
                return;
            }

            _endShown = true;
            float dark = won ? 2f : 1.8f;
            Character first = CharacterManager.Instance.GetFirstLocalCharacter();
            // With no nearby screen to darken, the restage and the dialogue happen at once; the
            // talk opens after dark + 1.2 s, which is 3.2 s after a win.
            CharacterUI ui = first != null && Vector3.Distance(first.transform.position, _fallPoint) < Near ? first.CharacterUI : null;

            if (ui == null)
            {
                Restage(won);
                StandUp(dark + 1.2f);
                return;
            }

            SceneBlack.ToBlack(ui, () =>
            {
                VendavelRisingPlugin.Instance.StartCoroutine(StandUpInTheDark(ui, won, dark));
            });
        }

        private static IEnumerator StandUpInTheDark(CharacterUI ui, bool won, float dark)
        {
            // Timeline from the black, for a win (dark 2) and a loss (dark 1.8): restage at 0;
            // StandUp at 0.4 s with a delay of 2.8 or 2.2 s, so the talk opens at 3.2 or 2.6 s;
            // players placed at 1.2 or 1.0 s; fade back at 2.0 or 1.8 s. The talk therefore opens
            // 1.2 s after a winning fade and 0.8 s after a losing one.
            List<KeyValuePair<Character, Vector3>> places = Restage(won);
            yield return new WaitForSeconds(0.4f);
            StandUp(dark - 0.4f + (won ? 1.2f : PlaceMargin));
            float placeAt = dark - PlaceMargin;
            yield return new WaitForSeconds(placeAt - 0.4f);
            PlaceAll(places);
            yield return new WaitForSeconds(dark - placeAt);

            if (ui != null)
            {
                SceneBlack.Back(ui, 0f);
            }
        }

        // Won: he sits among the council and says Z1-Z3; lost: he stands over the beaten players and says Z4.
        private static void StandUp(float openAfter)
        {
            // Opens the gate on every client. After a win with the fighter present, the host
            // builds the talk on the fighter himself. Otherwise he is hidden and destroyed, and a
            // standing figure built at the grounded fall point speaks instead. Only the host
            // builds and opens the dialogue.
            OpenGate();
            bool won = Has("prirabex.vendavel.q2.montcalmwon");
            CharacterManager manager = CharacterManager.Instance;
            Character fighter = manager.GetCharacter(FighterUid);
            string key = DialogueText.Name(RastarteName);
            DialogueTreeExt graph;
            string actorID;

            if (won && fighter != null)
            {
                SceneLog.Mark("sits");
                SceneLog.Info("Montcalm: Rastarte sits where he fell among the council" + (Host ? "; his words open on this (the host's) screen." : "."));

                if (!Host)
                {
                    return;
                }

                _talk = Talk(fighter.gameObject, key, out graph, out actorID);

                if (_talk == null || graph == null)
                {
                    return;
                }

                // The three lines are chained through CompulsoryTalk under the keys Z1 to Z3 and
                // end on a finish node.
                StatementNodeExt z1 = Line(graph, Z1, actorID);
                StatementNodeExt z2 = Line(graph, Z2, actorID);
                StatementNodeExt z3 = Line(graph, Z3, actorID);
                CompulsoryTalk.Build(graph, false, Words, new[] { "Z1", "Z2", "Z3" }, new Node[] { z1, z2, z3 },
                    new Node[] { graph.AddNode<FinishNode>() });
                VendavelRisingPlugin.Instance.StartCoroutine(OpenSoon(_talk, manager.GetFirstLocalCharacter(), openAfter, graph));
                return;
            }

            if (fighter != null)
            {
                // His renderers are turned off locally at once, since the networked destroy is
                // sent only by the host.
                foreach (Renderer r in fighter.GetComponentsInChildren<Renderer>(true))
                {
                    r.forceRenderingOff = true;
                }

                if (Host)
                {
                    CustomCharacters.DestroyCharacterRPC(FighterUid);
                }
            }

            // After Restage, the fall point is Spot, so the figure stands on the spot where the
            // duel began.
            _figure = StandingNpc.Build("prirabex.vendavel.q2.rastarte", new StandingNpcLook
            {
                Name = RastarteName,
                Scene = "Chersonese_Dungeon9",
                Position = Ground(_fallPoint),
                Facing = SpotFacing,
                Pose = "idl_humanIdlePride_a",
                Skin = 3,
                Face = 2,
                HairStyle = 1,
                HairColour = 1,
                Helmet = 3000141,
                Chest = 3100080,
                Boots = 3000034
            });

            if (_figure != null)
            {
                Voices.Speak(_figure, key, null);
            }

            SceneLog.Mark("stands");
            SceneLog.Info("Montcalm: Rastarte stands " + (won ? "where he fell" : "over the beaten players") + (Host ? "; his words open on this (the host's) screen." : "."));

            if (!Host || _figure == null)
            {
                return;
            }

            Character player = manager.GetFirstLocalCharacter();
            _talk = Talk(_figure, key, out graph, out actorID);

            if (_talk == null || graph == null)
            {
                return;
            }

            if (won)
            {
                CompulsoryTalk.Build(graph, false, Words, new[] { "Z1", "Z2", "Z3" },
                    new Node[] { Line(graph, Z1, actorID), Line(graph, Z2, actorID), Line(graph, Z3, actorID) },
                    new Node[] { graph.AddNode<FinishNode>() });
            }
            else
            {
                CompulsoryTalk.Build(graph, false, Words, new[] { "Z4" },
                    new Node[] { Line(graph, Z4, actorID) },
                    new Node[] { graph.AddNode<FinishNode>() });
            }

            VendavelRisingPlugin.Instance.StartCoroutine(OpenSoon(_talk, player, openAfter, graph));
        }

        /// <summary>
        /// Marks the character non-targetable for quests and releases any local player's lock on
        /// it: through the private control method when it resolves, otherwise through the targeting
        /// system. It then hides the lock point and disables the health bars. The activeSelf and
        /// enabled checks keep the repeated per-frame calls from redoing this work.
        /// </summary>
        private static void Untargetable(Character c)
        {
            if (c == null)
            {
                return;
            }

            c.QuestNonTargetable = true;

            foreach (string uid in CharacterManager.Instance.PlayerCharacters.Values)
            {
                Character player = CharacterManager.Instance.GetCharacter(uid);
                TargetingSystem targeting = player != null && player.IsLocalPlayer ? player.TargetingSystem : null;

                if (targeting == null || !targeting.Locked || targeting.LockingPoint == null || targeting.LockingPoint.OwnerChar != c)
                {
                    continue;
                }

                LocalCharacterControl control = player.GetComponent<LocalCharacterControl>();

                if (control != null && ReleaseLock != null)
                {
                    ReleaseLock.Invoke(control, null);
                }
                else
                {
                    targeting.ReleaseTarget();
                }
            }

            if (c.LockingPoint != null && c.LockingPoint.gameObject.activeSelf)
            {
                c.LockingPoint.gameObject.SetActive(false);
            }

            CharacterBarManager bars = c.GetComponent<CharacterBarManager>();

            if (bars != null && bars.enabled)
            {
                bars.enabled = false;
            }
        }

        // Takes him out of the players' combat, so the battle music can end.
        private static void Disengage(Character c)
        {
            // The host removes the character from every player's engagement list, guests'
            // included; a guest only touches its own local players. Each pair of player and
            // character is logged once, through DisengagedLogged.
            if (c == null || RemoveEngagement == null)
            {
                return;
            }

            foreach (string uid in CharacterManager.Instance.PlayerCharacters.Values)
            {
                Character player = CharacterManager.Instance.GetCharacter(uid);

                if (player == null || (!player.IsLocalPlayer && !Host))
                {
                    continue;
                }

                if (player.EngagedCharacters != null && player.EngagedCharacters.Contains(c))
                {
                    RemoveEngagement.Invoke(player, new object[] { c });

                    if (DisengagedLogged.Add((string)player.UID + "|" + (string)c.UID))
                    {
                        SceneLog.Info("Montcalm: " + c.Name + " out of " + player.Name + "'s combat ("
                            + (player.IsLocalPlayer ? "this screen's player" : "a guest's, ended from the host") + "), the battle music can end.");
                    }
                }
            }
        }

        // The throne room is shut by a copy of the dungeon's own grate.
        private static void CloseGate()
        {
            // Only one grate is made per run. The search includes inactive objects and matches
            // GateVisual under GateSelfTemplate under Ennemies in the duel scene; without it, the
            // room stays open.
            if (_gate != null)
            {
                return;
            }

            Transform grate = null;

            foreach (Transform t in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (t != null && t.name == "GateVisual" && t.gameObject.scene.name == "Chersonese_Dungeon9"
                    && t.parent != null && t.parent.parent != null && t.parent.parent.name == "GateSelfTemplate"
                    && t.parent.parent.parent != null && t.parent.parent.parent.name == "Ennemies")
                {
                    grate = t;
                    break;
                }
            }

            if (grate == null)
            {
                SceneLog.Warn("Montcalm: the throne room's grate was not found; the duel's room stays open.");
                return;
            }

            bool wasActive = grate.gameObject.activeSelf;
            // The source is deactivated while it is copied, so the clone is created inactive and
            // is only switched on after it has been named and scaled; the source then gets its
            // former state back.
            grate.gameObject.SetActive(false);
            _gate = Object.Instantiate(grate.gameObject, grate.position, grate.rotation);
            grate.gameObject.SetActive(wasActive);
            _gate.name = "Prirabex_ThroneGate";
            // lossyScale is copied because the clone has no parent and would otherwise lose the
            // scale it inherited.
            _gate.transform.localScale = grate.lossyScale;
            _gate.SetActive(true);
            SceneLog.Info("Montcalm: the throne room is shut (grate at " + grate.position.ToString("F1") + ").");
        }

        private static void OpenGate()
        {
            if (_gate == null)
            {
                return;
            }

            // The gate is destroyed only when this client made one.
            Object.Destroy(_gate);
            _gate = null;
            SceneLog.Info("Montcalm: the throne room's grate is gone again.");
        }

        private static List<KeyValuePair<Character, Vector3>> Restage(bool won)
        {
            // Every end scene is staged at Spot: the host teleports the fighter there, and the
            // players' places are worked out around it.
            _fallPoint = Spot;
            Character fighter = CharacterManager.Instance.GetCharacter(FighterUid);

            if (Host && fighter != null)
            {
                fighter.Teleport(Spot, Quaternion.Euler(0f, SpotFacing, 0f));
            }

            // The places are returned for the caller to apply and also kept in PlaceTargets, so
            // the council's FreeSpots keeps clear of where the players will stand.
            List<KeyValuePair<Character, Vector3>> places = PlayerPlaces();
            PlaceTargets.Clear();

            foreach (KeyValuePair<Character, Vector3> place in places)
            {
                PlaceTargets.Add(place.Value);
            }

            // A win raises the council and seats him, on the host only; a loss sends the first
            // ghost away on every client.
            if (Host && won)
            {
                Council();
                SitDown();
            }

            if (!won)
            {
                GhostLeaves();
            }

            return places;
        }

        /// <summary>
        /// Hides the first ghost locally at once; only the host sends the networked destroy.
        /// </summary>
        private static void GhostLeaves()
        {
            Character ghost = CharacterManager.Instance.GetCharacter(GhostUids[0]);

            if (ghost == null)
            {
                return;
            }

            foreach (Renderer r in ghost.GetComponentsInChildren<Renderer>(true))
            {
                r.forceRenderingOff = true;
            }

            if (Host)
            {
                CustomCharacters.DestroyCharacterRPC(GhostUids[0]);
            }

            SceneLog.Info("Montcalm: the ghost goes back to the tunnels in the black (lost: no council).");
        }

        private static void SitDown()
        {
            Character fighter = CharacterManager.Instance.GetCharacter(FighterUid);

            if (fighter == null)
            {
                return;
            }

            // Forces the sitting cast on the fighter, targeting himself.
            fighter.ForceCastSpell(SitDownCast, fighter.gameObject, SitDownModifier, 1, -1f);
        }

        // Keeps every timed Disoriented stack at the full duel length.
        private static void LongDisoriented(Character c)
        {
            // Reads the private stack list of his Disoriented effect. Each timed stack (LifeSpan
            // of 0 or more) shorter than DisorientedTime is set to it and restarted. A stack
            // already at DisorientedTime is left alone, so the once-a-second calls do not keep
            // restarting it.
            StatusEffect effect = c.StatusEffectMngr != null ? c.StatusEffectMngr.GetStatusEffectOfName(Disoriented) : null;
            List<StatusData> stack = effect != null && StatusStack != null ? StatusStack.GetValue(effect) as List<StatusData> : null;

            if (stack == null)
            {
                return;
            }

            foreach (StatusData data in stack)
            {
                if (data != null && data.LifeSpan >= 0f && data.LifeSpan < DisorientedTime)
                {
                    data.LifeSpan = DisorientedTime;
                    data.ResetLifeSpan();
                }
            }
        }

        private static void Rise(string uid, Vector3 at, Quaternion rotation)
        {
            try
            {
                // A ghost whose UID already exists is not created again, so repeated calls cannot
                // make duplicates; a failure is only logged.
                if (CharacterManager.Instance.GetCharacter(uid) == null)
                {
                    CharacterManager.Instance.InstantiateNetworkCharacter(GhostPrefab, at, rotation, 3, "none", uid, -1);
                }
            }
            catch (System.Exception e)
            {
                SceneLog.Warn("Montcalm: a ghost could not rise (" + e.GetType().Name + ": " + e.Message + ").");
            }
        }

        // Three ghosts around the fall point; the first one joins them when it still lives.
        private static void Council()
        {
            // Takes three free spots 2.5 to 3.5 m around the fall point, each facing the centre.
            // Any slot without a free spot goes 1.5 m out at 0°, 120° or 240°. A living first
            // ghost is moved into slot 0 and ghosts b and c rise in slots 1 and 2; if the first
            // ghost is gone or dead, b, c and d rise in all three slots.
            Character first = CharacterManager.Instance.GetCharacter(GhostUids[0]);
            bool firstAlive = first != null && first.Alive;
            List<Vector3> spots = FreeSpots(_fallPoint, 3, 2.5f);

            if (spots.Count < 3)
            {
                SceneLog.Warn("Montcalm: only " + spots.Count + " free place(s) for the council around (" + _fallPoint.ToString("F1") + "); the rest stand nearer.");
            }

            int next = 1;

            for (int i = 0; i < 3; i++)
            {
                Vector3 at = i < spots.Count ? spots[i] : Ground(_fallPoint + Quaternion.Euler(0f, 120f * i, 0f) * Vector3.forward * 1.5f);
                Vector3 look = _fallPoint - at;
                look.y = 0f;
                Quaternion rotation = look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : Quaternion.identity;

                if (i == 0 && firstAlive)
                {
                    first.Teleport(at, rotation);
                }
                else
                {
                    Rise(GhostUids[next++], at, rotation);
                }
            }

            SceneLog.Mark("council");
            SceneLog.Info("Montcalm: the council of three rises around Rastarte (" + (firstAlive ? "the first ghost and two more" : "the first was destroyed: three anew") + ").");
        }

        // The first ghost fights for him while the duel runs; afterwards every ghost is an untouchable ally.
        private static void GhostTick()
        {
            // Runs on every client, and does the faction work at most once a second, or at once
            // for a ghost seen for the first time. A ghost's first sighting plays the rise sound,
            // makes it permanent, scales it for co-op and fades it in from invisible.
            bool check = Time.time >= _nextGhostCheck;

            if (check)
            {
                _nextGhostCheck = Time.time + 1f;
            }

            bool won = Has("prirabex.vendavel.q2.montcalmwon");

            foreach (string uid in GhostUids)
            {
                Character ghost = CharacterManager.Instance.GetCharacter(uid);

                if (ghost == null)
                {
                    continue;
                }

                if (GhostsSeen.Add(uid))
                {
                    if (Global.AudioManager != null)
                    {
                        Global.AudioManager.PlaySoundAtPosition(GhostRiseSound, ghost.transform.position, 0f, 1f, 1f, 1f, 1f);
                    }

                    ghost.Lifetime = -1f;
                    CoopScaling.Apply(ghost);
                    MaterialFades fades = ghost.GetComponent<MaterialFades>();

                    if (fades != null)
                    {
                        fades.InitMaterials();
                        fades.ForceFade(true);
                        fades.DelayedSetFade(false, 1f, 1f);
                    }

                    check = true;
                }

                if (!check || !ghost.Alive)
                {
                    continue;
                }

                // The first ghost fights for him while the duel runs and it is not won: it joins
                // the Mercs faction and targets only players.
                if (uid == GhostUids[0] && !won && Running())
                {
                    if (ghost.Faction != Character.Factions.Mercs)
                    {
                        ghost.ChangeFaction(Character.Factions.Mercs, false);
                    }

                    if (ghost.TargetingSystem != null)
                    {
                        ghost.TargetingSystem.TargetableFactions = new[] { Character.Factions.Player };
                    }
                }
                else
                {
                    if (ghost.Faction != Character.Factions.Player)
                    {
                        ghost.ChangeFaction(Character.Factions.Player, false);
                        FriendlyFire.Ally(ghost);
                    }

                    if (ghost.TargetingSystem != null)
                    {
                        ghost.TargetingSystem.TargetableFactions = new Character.Factions[0];
                    }

                    ghost.Undying = true;
                    CharacterAI ai = ghost.GetComponent<CharacterAI>();

                    if (Host && ai != null && DisableAIRoot != null)
                    {
                        DisableAIRoot.SetValue(ai, true);
                    }
                }
            }
        }

        // Free places on the navmesh around a centre, in sight of it and clear of the players and each other.
        private static List<Vector3> FreeSpots(Vector3 centre, int count, float radius)
        {
            // Cells already taken are PlaceTargets plus every player's position. The search starts
            // 60° past the direction to the world host and walks 12 angles on each of two rings,
            // radius and radius + 1. Angle = start + 120°·(step % 3) + 30°·(step / 3), with
            // integer division, so the first three candidates are spread evenly; with a start of
            // 90°, the steps give 90°, 210°, 330°, then 120°, 240°, 0°, and so on.
            List<Vector3> spots = new List<Vector3>();
            List<Vector3> taken = new List<Vector3>(PlaceTargets);

            foreach (string uid in CharacterManager.Instance.PlayerCharacters.Values)
            {
                Character player = CharacterManager.Instance.GetCharacter(uid);

                if (player != null)
                {
                    taken.Add(player.transform.position);
                }
            }

            Character worldHost = CharacterManager.Instance.GetWorldHostCharacter();
            Vector3 toHost = worldHost != null ? worldHost.transform.position - centre : Vector3.forward;
            toHost.y = 0f;
            float start = toHost.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toHost).eulerAngles.y + 60f : 0f;

            foreach (float ring in new[] { radius, radius + 1f })
            {
                for (int step = 0; step < 12 && spots.Count < count; step++)
                {
                    Vector3 at = centre + Quaternion.Euler(0f, start + 120f * (step % 3) + 30f * (step / 3), 0f) * Vector3.forward * ring;
                    NavMeshHit hit;

                    // Each candidate is moved onto the NavMesh within PlaceMargin and dropped when
                    // there is none, or when the environment blocks the line from the centre at 1
                    // m height.
                    if (!NavMesh.SamplePosition(at, out hit, PlaceMargin, NavMesh.AllAreas))
                    {
                        continue;
                    }

                    at = hit.position;

                    if (Physics.Linecast(centre + Vector3.up, at + Vector3.up, Global.LargeEnvironmentMask))
                    {
                        continue;
                    }

                    // A spot is kept only when it is at least 1.6 m from the spots already chosen
                    // and 1.2 m from the taken cells. The list may hold fewer than count spots,
                    // and callers handle that.
                    bool free = true;

                    foreach (Vector3 spot in spots)
                    {
                        if (Vector3.Distance(spot, at) < 1.6f)
                        {
                            free = false;
                        }
                    }

                    foreach (Vector3 other in taken)
                    {
                        if (Vector3.Distance(other, at) < 1.2f)
                        {
                            free = false;
                        }
                    }

                    if (free)
                    {
                        spots.Add(at);
                    }
                }

                if (spots.Count >= count)
                {
                    break;
                }
            }

            return spots;
        }

        // Montcalm's tribe (the scene's "Ally" group) must not take part in the duel.
        private static void PacifyTribe()
        {
            // Every non-local character whose parent object is named "Ally", apart from the
            // fighter, is given no faction and no targets. Only faction changes are counted, so
            // the log stays quiet once the tribe is pacified.
            int count = 0;

            foreach (Character c in Object.FindObjectsOfType<Character>())
            {
                if (c == null || c.IsLocalPlayer || c.UID == (UID)FighterUid || c.transform.parent == null || c.transform.parent.name != "Ally")
                {
                    continue;
                }

                if (c.Faction != Character.Factions.NONE)
                {
                    c.ChangeFaction(Character.Factions.NONE, false);
                    count++;
                }

                if (c.TargetingSystem != null)
                {
                    c.TargetingSystem.TargetableFactions = new Character.Factions[0];
                }
            }

            if (count > 0)
            {
                SceneLog.Info("Montcalm: " + count + " of the tribe kept out of the duel (faction none, no targets).");
            }
        }

        // The scene's own Rastarte on the throne is hidden while the duel's fighter or figure stands in for him.
        private static void HideThrone(bool hide)
        {
            // Searches for the throne only when hiding it; a request to show it before it was ever
            // found does nothing. Renderers, colliders and talk triggers are switched together, so
            // the hidden figure can neither be seen, bumped into nor talked to.
            if (!FindThrone(hide))
            {
                return;
            }

            foreach (Renderer r in _throneRenderers)
            {
                if (r != null)
                {
                    r.forceRenderingOff = hide;
                }
            }

            foreach (Collider col in _throneColliders)
            {
                if (col != null)
                {
                    col.enabled = !hide;
                }
            }

            foreach (InteractionActivator talk in _throneTalks)
            {
                if (talk != null && talk.gameObject.activeSelf == hide)
                {
                    talk.gameObject.SetActive(!hide);
                }
            }
        }

        private static bool FindThrone(bool search)
        {
            // The throne stays cached once found; otherwise the search by its object name runs at
            // most once a second.
            if (_throne != null)
            {
                return true;
            }

            if (!search || Time.time < _nextThroneSearch)
            {
                return false;
            }

            _nextThroneSearch = Time.time + 1f;

            foreach (SNPC npc in Object.FindObjectsOfType<SNPC>())
            {
                if (npc == null || npc.name != "UNPC_RamzaA")
                {
                    continue;
                }

                _throne = npc;
                _throneRenderers = npc.GetComponentsInChildren<Renderer>(true);
                _throneColliders = npc.GetComponentsInChildren<Collider>(true);
                _throneTalks = npc.GetComponentsInChildren<InteractionActivator>(true);
                SceneLog.Info("Montcalm: the throne figure found (" + _throneRenderers.Length + " renderer(s), "
                    + _throneColliders.Length + " collider(s), " + _throneTalks.Length + " talk(s)).");
                return true;
            }

            return false;
        }

        private static Vector3 Ground(Vector3 at)
        {
            // Casts from 2 m above the point down 6 m against the environment, so the ground is
            // found anywhere from 2 m above to 4 m below; with no hit, the point is returned
            // unchanged.
            RaycastHit hit;

            if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out hit, 6f, Global.LargeEnvironmentMask))
            {
                return hit.point;
            }

            return at;
        }

        // A dialogue holder cloned from the trainer template, emptied and set up to speak as Rastarte.
        private static GameObject Talk(GameObject figure, string key, out DialogueTreeExt graph, out string actorID)
        {
            // Clones the trainer template as a dialogue holder attached to the figure. Its
            // colliders are switched off until OpenSoon opens the talk. The actor name and key are
            // set to Rastarte's, the graph's first actor parameter is rebound to this actor and
            // its ID is returned, and the graph's nodes are cleared so that callers build the
            // whole talk themselves. A template with no dialogue tree is destroyed, and null is
            // returned.
            graph = null;
            actorID = null;
            GameObject holder = Object.Instantiate(Resources.Load<GameObject>("editor/templates/TrainerTemplate"));
            TreeBuilder.LocalTalk(holder, key);
            holder.transform.parent = figure.transform;
            holder.transform.position = figure.transform.position;
            holder.transform.rotation = figure.transform.rotation;

            foreach (Collider col in holder.GetComponentsInChildren<Collider>(true))
            {
                col.enabled = false;
            }

            DialogueTreeController controller = holder.GetComponentInChildren<DialogueTreeController>();
            graph = controller != null ? controller.graph as DialogueTreeExt : null;

            if (graph == null)
            {
                SceneLog.Warn("Montcalm: the trainer template has no dialogue tree; Rastarte's words are skipped.");
                Object.Destroy(holder);
                return null;
            }

            DialogueActor dialogueActor = holder.GetComponentInChildren<DialogueActor>();

            if (dialogueActor != null)
            {
                dialogueActor.SetName(RastarteName);
                dialogueActor.SetActorRefKey(key);
            }

            foreach (DialogueActorLocalize localize in holder.GetComponentsInChildren<DialogueActorLocalize>(true))
            {
                localize.LocKey = key;
            }

            List<DialogueTree.ActorParameter> parameters = ActorParameters.GetValue(graph) as List<DialogueTree.ActorParameter>;

            if (parameters != null && parameters.Count > 0)
            {
                parameters[0].actor = dialogueActor;
                parameters[0].name = key;
                actorID = parameters[0].ID;
            }

            graph.allNodes.Clear();
            return holder;
        }

        private static StatementNodeExt Line(DialogueTreeExt graph, string text, string actorID)
        {
            // The actor ID is written into the node's private field, then the matching actor
            // parameter's name is given to the node, so the line is spoken as Rastarte.
            StatementNodeExt node = graph.AddNode<StatementNodeExt>();
            node.statement = DialogueText.Auto(text);

            if (actorID != null)
            {
                ActorParameterID.SetValue(node, actorID);
            }

            List<DialogueTree.ActorParameter> parameters = ActorParameters.GetValue(graph) as List<DialogueTree.ActorParameter>;

            if (parameters != null)
            {
                foreach (DialogueTree.ActorParameter parameter in parameters)
                {
                    if (parameter.ID == actorID)
                    {
                        node.SetActorName(parameter.name);
                    }
                }
            }

            return node;
        }

        private static IEnumerator OpenSoon(GameObject holder, Character player, float delay, DialogueTreeExt graph)
        {
            // After the delay, the holder's interaction is activated for the given local player
            // and CompulsoryTalk is told that the talk has opened. The colliders switched off in
            // Talk are then enabled again.
            yield return new WaitForSeconds(delay);
            NPCInteraction interaction = holder != null ? holder.GetComponentInChildren<NPCInteraction>() : null;

            if (interaction == null || player == null)
            {
                SceneLog.Warn("Montcalm: Rastarte's words could not open (" + (interaction == null ? "no talk on the holder" : "no local player") + ").");
                yield break;
            }

            interaction.Activate(player);
            CompulsoryTalk.Opened(Words, player, graph);

            foreach (Collider col in holder.GetComponentsInChildren<Collider>(true))
            {
                col.enabled = true;
            }
        }

        // Nobody in the duel drops below 10%: a local player reaching it loses the duel, Rastarte reaching it falls.
        private static void Clamp(CharacterStats stats)
        {
            // Runs after every damage and health change. The owner comes from a private field. A
            // local player within 30 m of Spot, while the duel runs or during the 5 s after it,
            // cannot go below 10%: with 300 max health, a hit down to 25 is set back to 30, and
            // while the duel still runs that sets the failed flag. The fighter is held at 10% at
            // any time, and Fall is called only while the duel runs.
            Character owner = StatsOwner != null ? StatsOwner.GetValue(stats) as Character : null;

            if (owner == null)
            {
                return;
            }

            if (owner.IsLocalPlayer && _started && (Running() || Time.time < _floorUntil)
                && Vector3.Distance(owner.transform.position, Spot) < Near)
            {
                float playerFloor = stats.ActiveMaxHealth * Floor;

                if (stats.CurrentHealth > playerFloor)
                {
                    return;
                }

                stats.SetHealth(playerFloor);

                if (!Running())
                {
                    return;
                }

                VendavelEvents.Set("prirabex.vendavel.q2.montcalmfailed");
                SceneLog.Info("Montcalm: " + owner.Name + " is down to 10% health; Rastarte wins the duel (section 3 fails, F3b).");
                return;
            }

            // A local player out of range, or any other character that is not the fighter, is left
            // untouched.
            if (owner.UID != (UID)FighterUid)
            {
                return;
            }

            float floor = stats.ActiveMaxHealth * Floor;

            if (stats.CurrentHealth > floor)
            {
                return;
            }

            stats.SetHealth(floor);

            if (Running())
            {
                Fall(owner);
            }
        }

        /// <summary>
        /// Both health paths are patched, so that direct damage and other health changes alike go
        /// through the floor.
        /// </summary>
        [HarmonyPatch(typeof(CharacterStats), "ReceiveDamage")]
        internal static class FloorOnDamage
        {
            [HarmonyPostfix]
            private static void Postfix(CharacterStats __instance)
            {
                Clamp(__instance);
            }
        }

        [HarmonyPatch(typeof(CharacterStats), "AffectHealth")]
        internal static class FloorOnHealth
        {
            [HarmonyPostfix]
            private static void Postfix(CharacterStats __instance)
            {
                Clamp(__instance);
            }
        }

        /// <summary>
        /// Runs before the game's own defeat handling and does not replace it; on the host, during
        /// the duel, it marks the duel as lost.
        /// </summary>
        [HarmonyPatch(typeof(DefeatScenariosManager), "OnAllPlayersDefeated")]
        internal static class Defeated
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                if (!Host || !Running())
                {
                    return;
                }

                VendavelEvents.Set("prirabex.vendavel.q2.montcalmfailed");
                SceneLog.Info("Montcalm: Rastarte bested the players; section 3 fails (F3b), the fort turns hostile.");
            }
        }
    }
}
