/*
 * Stages the trip with Burac and his ambush at the fortress gate, driven by story flags read and
 * set through VendavelEvents and by the plugin calling Tick, Frame, LateFrame, SearchableOnGuest
 * and OnSceneChanged. Init builds the SideLoader templates and drop tables once. On the host (the
 * master client, or a game with no room), Tick moves the party from Cierzo to the gate, places the
 * players and spawns hidden fighter copies, while standing figures carry Burac's dialogue. The
 * dialogue's last action sets the ambushstarted flag; Frame then fades each machine's screen, and
 * under the black the figures go, weapons are drawn and the copies are revealed. Watch settles the
 * fight when Burac's copy dies, and a Harmony prefix marks it lost when all players fall; the
 * static fields hold one gate visit's progress and are reset on every scene change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using SideLoader.Model;

namespace VendavelRising
{
    /// <summary>
    /// Burac's ambush. The party travels with Burac from Cierzo to the fortress gate, which
    /// takes two hours. There Burac, his guards (if the trip recruited them) and three bandits
    /// stand and talk. After Burac's lines the ambush starts. Each screen fades to black, the
    /// fighter copies are revealed on their spots and the local players draw their weapons.
    /// The fight ends when Burac falls, or it is lost when all players are defeated.
    /// </summary>
    internal static class BuracAmbush
    {
        const string GateScene = "ChersoneseNewTerrain";
        const string CierzoScene = "CierzoNewTerrain";
        /// <summary>
        /// Passed to RequestSwitchArea as the trip's length in hours and printed in the host's log
        /// line.
        /// </summary>
        const float TripHours = 2f;
        // The direction the players face on arrival.
        const float ArrivalFacing = 330f;

        // F1a
        const string V1 = "Those are Vendavel colors... and they're not running. What is the meaning of this, [PlayerName]?";
        // F1c
        const string AnswerOver = "Cierzo's time is over, Burac.";
        /// <summary>
        /// Second entry of the multiple-choice node; the choice's outgoing connections are added as
        /// V3 then V2, pairing this answer with V2 and AnswerOver with V3.
        /// </summary>
        const string AnswerPersonal = "Nothing personal.";
        const string V2 = "It always is, with traitors.";
        const string V3 = "Not while I still stand.";
        const string BuracName = "Burac";
        // The localization key for Burac's name; the speaker of the lines is shown through it.
        const string BuracNameKey = "name_unpc_buraccarillon_01";
        // The key drop put on Burac's body, unless he handed the key over in Cierzo.
        const string DropBurac = "prirabex.vendavel.drop.burac";
        /// <summary>
        /// A table of its own, apart from DropBurac, so the key is not in the drop list of Burac's
        /// template and KeyUnlessGiven can decide per spawn whether to put it on him.
        /// </summary>
        const string DropBuracKey = DropBurac + ".key";
        /// <summary>
        /// Kept after Init because KeyUnlessGiven generates from it each time Burac's copy spawns.
        /// </summary>
        static SL_DropTable _buracKey;
        const string DropGuard1 = "prirabex.vendavel.drop.guard1";
        const string DropGuard2 = "prirabex.vendavel.drop.guard2";
        /// <summary>
        /// Item ID of the guaranteed coin drop in every table built by GuardDrops.
        /// </summary>
        const int Silver = 9000010;

        /// <summary>
        /// One standing figure: the UID given to StandingNpc.Build, the look that is also the
        /// fighter copy's spot, and Guard, which makes BuildFigures skip it when the guards did not
        /// come along.
        /// </summary>
        class Figure { public string Uid; public StandingNpcLook Look; public bool Guard; }

        // Where the host and the guest arrive at the fortress gate.
        static readonly Vector3 ArrivalHost = new Vector3(639.2f, 5.438f, 264.063f);
        /// <summary>
        /// About one metre from ArrivalHost (0.87 m along x, 0.50 m along z), so the two machines'
        /// players do not land on each other.
        /// </summary>
        static readonly Vector3 ArrivalGuest = new Vector3(640.07f, 5.44f, 264.56f);

        // The standing figures at the gate: three bandits, Burac and, only if recruited on
        // the trip, two guards.
        static readonly Figure[] Figures = new Figure[]
        {
            new Figure { Uid = "prirabex.vendavel.gate.bandit0", Look = new StandingNpcLook { Name = "Bandit", Scene = GateScene,
                Position = new Vector3(635.471f, 5.438f, 265.224f), Facing = 97.2f, Pose = "idl_humanIdleAttitude_a",
                Skin = 1, Face = 1, Helmet = 3000039, Chest = 3000038, Boots = 3000034 } },
            new Figure { Uid = "prirabex.vendavel.gate.bandit1", Look = new StandingNpcLook { Name = "Bandit Defender", Scene = GateScene,
                Position = new Vector3(636.396f, 5.438f, 265.943f), Facing = 81.9f, Pose = "idl_humanIdleArmsCross_a",
                Skin = 1, Face = 1, Helmet = 3100004, Chest = 3100003, Boots = 3100005 } },
            new Figure { Uid = "prirabex.vendavel.gate.bandit2", Look = new StandingNpcLook { Name = "Bandit Archer", Scene = GateScene,
                Position = new Vector3(635.694f, 5.438f, 266.721f), Facing = 70.8f, Pose = "idl_humanIdleAttitude_a",
                Skin = 1, Face = 1, Helmet = 3000032, Chest = 3000280, Boots = 3000282 } },
            new Figure { Uid = "prirabex.vendavel.gate.burac", Look = new StandingNpcLook { Name = BuracName, Scene = GateScene,
                Position = new Vector3(639.31f, 5.438f, 266.992f), Facing = 196f, Pose = "idl_humanIdlePride_a",
                Skin = 1, Face = 1, Helmet = 3100001, Chest = 3100000, Boots = 3100002 } },
            new Figure { Uid = "prirabex.vendavel.gate.guard1", Guard = true, Look = new StandingNpcLook { Name = "Cierzo Guard", Scene = GateScene,
                Position = new Vector3(639.526f, 5.438f, 268.485f), Facing = 228.5f, Pose = "idl_humanIdleArmsCross_a",
                Skin = 1, Face = 1, Helmet = 3000011, Chest = 3000010, Boots = 3000012 } },
            new Figure { Uid = "prirabex.vendavel.gate.guard2", Guard = true, Look = new StandingNpcLook { Name = "Cierzo Guard", Scene = GateScene,
                Position = new Vector3(640.386f, 5.438f, 266.94f), Facing = 193.2f, Pose = "idl_humanIdleAttitude_a",
                Skin = 1, Face = 1, Helmet = 3000039, Chest = 3000010, Boots = 3000012 } },
        };

        /// <summary>
        /// Built in Init: Burac and the two guards are hostile to the players, the three bandits
        /// fight for them.
        /// </summary>
        static SL_Character _burac, _guard1, _guard2, _bandit0, _bandit1, _bandit2;
        /// <summary>
        /// The UID Burac's fighter copy spawns under; Tick, BuracSkills and Watch find him by it,
        /// apart from his figure's UID and his template's UID.
        /// </summary>
        const string BuracFighterUid = "prirabex.vendavel.fight.burac";

        /// <summary>
        /// Runs from the OnSpawn handler of Burac's template; only the host puts items on him.
        /// </summary>
        static void KeyUnlessGiven(Character burac)
        {
            // Guests return here, so the key is generated once, on the host.
            if (burac == null || PhotonNetwork.isNonMasterClientInRoom) return;
            if (Has("prirabex.vendavel.q2.buracconvinced")) { SceneLog.Info("Burac's ambush: Burac handed the key over in Cierzo; his body carries none."); return; }
            var pouch = burac.Inventory != null ? burac.Inventory.Pouch : null;
            if (pouch == null) { SceneLog.Warn("Burac's ambush: Burac has no pouch; the key could not be put on his body."); return; }
            // The key is generated into the pouch, so it is found when the body is searched.
            _buracKey.GenerateDrops(pouch.transform);
            SceneLog.Info("Burac's ambush: the Cierzo Town Key is on Burac's body (he never handed it over).");
        }

        /// <summary>
        /// Text for the log lines only; the flag it reads is the same one KeyUnlessGiven checks.
        /// </summary>
        static string KeyWhere() { return Has("prirabex.vendavel.q2.buracconvinced") ? "the key was handed over in Cierzo" : "the key is on his body"; }
        /// <summary>
        /// Registers a drop table under uid; Init uses it for Burac's table as well as for the two
        /// guards'.
        /// </summary>
        static void GuardDrops(string uid, int helmet)
        {
            // Silver always; each piece of the guard's gear in its own random table.
            var random = new List<SL_RandomDropGenerator>();
            // The helmet passed in, then the two fixed chest and boots IDs; each gets its own
            // table, so each piece is rolled apart from the others.
            foreach (var gear in new[] { helmet, 3000010, 3000012 })
            {
                // One roll per table between "nothing" at weight 60 and the item at weight 40:
                // with weights summing to 100, each piece drops in about 40 of 100 deaths.
                random.Add(new SL_RandomDropGenerator { MinNumberOfDrops = 1, MaxNumberOfDrops = 1, NoDrop_DiceValue = 60,
                    Drops = new List<SL_ItemDropChance> { new SL_ItemDropChance { DroppedItemID = gear, DiceValue = 40, MinQty = 1, MaxQty = 1 } } });
            }
            // ApplyTemplate registers the table under its UID, which is how the characters'
            // DropTableUIDs refer to it.
            new SL_DropTable
            {
                UID = uid,
                GuaranteedDrops = new List<SL_ItemDrop> { new SL_ItemDrop { DroppedItemID = Silver, MinQty = 10, MaxQty = 20 } },
                RandomTables = random
            }.ApplyTemplate();
        }

        /// <summary>
        /// Template for a hostile fighter: Mercs faction targeting only Players, so it fights the
        /// players and the Player-faction bandits. ShouldSpawn returns false, so the copies appear
        /// only through Spawn below; every call in this class passes null for resists.
        /// </summary>
        static SL_Character Guard(string uid, int helmet, string drops, float[] resists)
        {
            return new SL_Character
            {
                UID = uid, Name = "Cierzo Guard", SaveType = CharSaveType.Temporary, ShouldSpawn = () => false,
                Faction = Character.Factions.Mercs, TargetableFactions = new[] { Character.Factions.Player },
                Weapon_ID = 2140000, Helmet_ID = helmet, Chest_ID = 3000010, Boots_ID = 3000012,
                Health = 100,
                Damage_Resists = resists,
                LootableOnDeath = true, DropWeapons = true,
                DropTableUIDs = new[] { drops },
                AI = new SL_CharacterAIMelee { CanDodge = true, CanBlock = true }
            };
        }

        /// <summary>
        /// Template for an allied fighter: Player faction targeting Mercs, so it joins the players
        /// against Burac and the guards; shield and backpack may be null.
        /// </summary>
        static SL_Character Ally(string uid, string name, int health, int weapon, int? shield, int helmet, int chest, int boots, int? back)
        {
            return new SL_Character
            {
                UID = uid, Name = name, SaveType = CharSaveType.Temporary, ShouldSpawn = () => false,
                Faction = Character.Factions.Player, TargetableFactions = new[] { Character.Factions.Mercs },
                Weapon_ID = weapon, Shield_ID = shield, Helmet_ID = helmet, Chest_ID = chest, Boots_ID = boots, Backpack_ID = back,
                Health = health, LootableOnDeath = true, DropWeapons = true,
                AI = new SL_CharacterAIMelee { CanDodge = true, CanBlock = true }
            };
        }

        /// <summary>
        /// Calls CopyLoot at once from the OnSpawn handler.
        /// </summary>
        static void LootSoon(Character ally, string realName)
        {
            CopyLoot(ally, realName);
        }

        // Builds the ambush's templates: Burac's key and the guards' drops, Burac and his guards
        // against the players, and the three bandits who fight on the players' side.
        public static void Init()
        {
            // Burac's key table: exactly one town key, guaranteed.
            _buracKey = new SL_DropTable { UID = DropBuracKey, GuaranteedDrops = new List<SL_ItemDrop> { new SL_ItemDrop { DroppedItemID = VendavelEvents.CierzoTownKey, MinQty = 1, MaxQty = 1 } } };
            _buracKey.ApplyTemplate();
            // Figures' indexes are fixed: 0 to 2 are the bandits, 3 is Burac, 4 and 5 the guards;
            // Init, SpotOf and SpawnFighters all rely on this order, so reordering the array moves
            // gear, spots and drops to the wrong fighter.
            GuardDrops(DropBurac, Figures[3].Look.Helmet);
            GuardDrops(DropGuard1, Figures[4].Look.Helmet);
            GuardDrops(DropGuard2, Figures[5].Look.Helmet);
            // Burac starts as a guard and is then renamed and dressed in his own figure's chest
            // and boots; the rename must come before the loop below, whose handler tells him apart
            // by name.
            _burac = Guard("prirabex.vendavel.tpl.burac", Figures[3].Look.Helmet, DropBurac, null);
            _burac.Name = BuracName;
            _burac.Chest_ID = Figures[3].Look.Chest;
            _burac.Boots_ID = Figures[3].Look.Boots;
            _guard1 = Guard("prirabex.vendavel.tpl.guard1", Figures[4].Look.Helmet, DropGuard1, null);
            _guard2 = Guard("prirabex.vendavel.tpl.guard2", Figures[5].Look.Helmet, DropGuard2, null);
            _bandit0 = Ally("prirabex.vendavel.tpl.bandit0", Figures[0].Look.Name, 100, 2000010, null, Figures[0].Look.Helmet, Figures[0].Look.Chest, Figures[0].Look.Boots, null);
            _bandit1 = Ally("prirabex.vendavel.tpl.bandit1", Figures[1].Look.Name, 100, 2000010, 2300000, Figures[1].Look.Helmet, Figures[1].Look.Chest, Figures[1].Look.Boots, null);
            _bandit2 = Ally("prirabex.vendavel.tpl.bandit2", Figures[2].Look.Name, 100, 2020010, null, Figures[2].Look.Helmet, Figures[2].Look.Chest, Figures[2].Look.Boots, null);
            // Hostile templates: each spawned copy is settled, given its AI profile and scaled for
            // co-op.
            foreach (var t in new[] { _burac, _guard1, _guard2 })
            {
                // Read after the rename, so Burac's handler sees "Burac" and the guards see
                // "Cierzo Guard"; the closure keeps this iteration's value.
                var who = t.Name;
                t.ApplyTemplate();
                t.OnSpawn += (c, _) =>
                {
                    if (c == null) return;
                    SpawnedCharacters.Settle(c, Character.SpellCastType.NONE);
                    // Only Burac gets the key check and his own AI profile; the guards share the
                    // soldier profile.
                    if (who == BuracName) { KeyUnlessGiven(c); FighterAI.Apply(c, FighterAI.Burac, "Burac's ambush: Burac"); }
                    else FighterAI.Apply(c, FighterAI.Soldier, "Burac's ambush: " + who);
                    CoopScaling.Apply(c);
                };
            }
            foreach (var t in new[] { _bandit0, _bandit1, _bandit2 })
            {
                // The real gate bandit of the same kind; its object's name has no spaces.
                var realName = t.Name.Replace(" ", "");
                t.ApplyTemplate();
                t.OnSpawn += (c, _) =>
                {
                    if (c == null) return;
                    SpawnedCharacters.Settle(c, Character.SpellCastType.NONE);
                    FighterAI.Apply(c, FighterAI.Bandit, "Burac's ambush: " + c.Name);
                    // Allied copies are passed to FriendlyFire.Ally, then get the real gate
                    // bandit's loot.
                    FriendlyFire.Ally(c);
                    LootSoon(c, realName);
                };
            }
        }
        /// <summary>
        /// On every machine the ally's body is set to offer its pouch and weapons; only the host
        /// then finds the matching real gate bandit and copies its loot droppers onto the ally.
        /// Resources.FindObjectsOfTypeAll also returns inactive objects, so the real bandit is
        /// found even after KeepAreaClear has switched it off.
        /// </summary>
        static void CopyLoot(Character ally, string realName)
        {
            if (ally == null) return;
            var bodyLoot = ally.GetComponentInChildren<LootableOnDeath>(true);
            if (bodyLoot != null) { bodyLoot.EnabledPouch = true; bodyLoot.DropWeapons = true; }
            if (PhotonNetwork.isNonMasterClientInRoom) return;
            try
            {
                Character real = null;
                foreach (var c in Resources.FindObjectsOfTypeAll<Character>())
                    if (c != null && c.name.StartsWith(realName) && IsGateBandit(c)) { real = c; break; }
                var source = real != null ? real.GetComponentInChildren<LootableOnDeath>(true) : null;
                if (source == null || source.LootDrops == null)
                {
                    SceneLog.Warn("Burac's ambush: no loot found on the real " + realName + "; " + ally.Name + " drops only its weapon.");
                    return;
                }
                // A LootableOnDeath is added when the ally has none, so the copied loot has
                // something to drop it on death.
                var ourLoot = ally.GetComponentInChildren<LootableOnDeath>(true) ?? ally.gameObject.AddComponent<LootableOnDeath>();
                var pouch = ally.Inventory != null ? ally.Inventory.Pouch : null;
                if (pouch == null) { SceneLog.Warn("Burac's ambush: " + ally.Name + " has no pouch; it drops only its weapon."); return; }
                ourLoot.EnabledPouch = true; ourLoot.DropWeapons = true;
                int i = 0;
                foreach (var d in source.LootDrops)
                {
                    // Entries with no dropper are skipped without using a number.
                    if (d == null || d.Dropper == null) continue;
                    // Each copy gets its own UID, "<ally UID>_loot0", "_loot1" and so on, so it
                    // does not clash with the real dropper's UID.
                    var copy = UnityEngine.Object.Instantiate(d.Dropper, ally.transform);
                    copy.SetUID((string)ally.UID + "_loot" + (i++));
                    // A copy of a dropper under a switched-off bandit may be inactive itself, so
                    // it is activated.
                    copy.gameObject.SetActive(true);
                    // Filling waits in a coroutine for the copy's drop tables; with no plugin
                    // instance nothing is filled.
                    if (VendavelRisingPlugin.Instance != null) VendavelRisingPlugin.Instance.StartCoroutine(FillWhenReady(ally, copy, pouch));
                }
            }
            catch (Exception e) { VendavelRisingPlugin.Log.LogError("Burac's ambush: " + ally.Name + "'s loot could not be copied: " + e); }
        }
        /// <summary>
        /// Waits up to 5 s (from Time.time 12 until 17, say) for every DropTable under the copy to
        /// finish its init, then fills the pouch once even if the wait ran out.
        /// </summary>
        static IEnumerator FillWhenReady(Character ally, Dropable copy, ItemContainer pouch)
        {
            float giveUp = Time.time + 5f;
            while (copy != null && Time.time < giveUp)
            {
                bool ready = true;
                // A copy with no DropTable at all counts as ready at once.
                foreach (var t in copy.GetComponentsInChildren<DropTable>(true)) if (!t.InitDone) ready = false;
                if (ready) break;
                yield return null;
            }
            // Stops quietly if the copy, the ally or the pouch has been destroyed meanwhile.
            if (copy == null || ally == null || pouch == null) yield break;
            int before = pouch.ItemCount;
            copy.InitReferences();
            copy.GenerateContents(pouch);
            string tableName = copy.name;
            // The copy only serves this single generation, so it is destroyed and does not stay
            // under the ally.
            UnityEngine.Object.Destroy(copy.gameObject);
            yield return new WaitForSeconds(1f);
            // The count is taken 1 s later, and only if the ally and pouch still exist.
            if (ally == null || pouch == null) yield break;
            SceneLog.Info("Burac's ambush: " + ally.Name + " carries the real gate bandit's loot (" + tableName + ": " + (pouch.ItemCount - before) + " item stack(s) in the pouch, counted 1 s later).");
        }
        /// <summary>
        /// All story flags are read through VendavelEvents; Set and Clear go through it too.
        /// </summary>
        static bool Has(string uid) { return VendavelEvents.Has(uid); }

        // Whether the two guards came along on the trip.
        static bool Guards() { return Has("prirabex.vendavel.q2.tripguards"); }

        // Burac's trip: the party agrees to go.
        internal static void StartTrip(Character player)
        {
            // Tick takes it from here: once this flag is set, the host's next Tick in Cierzo
            // starts the trip.
            VendavelEvents.Set("prirabex.vendavel.q2.tripactive");
            SceneLog.Info("Burac: \"Let's go.\" - the party leaves for the fortress (" + (Guards() ? "with two guards" : "Burac alone") + ").");
        }

        // Burac is away from Cierzo while the trip runs and once he is dead.
        internal static bool BuracAway() { return Has("prirabex.vendavel.q2.tripactive") || Has("prirabex.vendavel.q2.buracdead"); }

        /// <summary>
        /// Set once the host has asked for the area switch, so the request is not repeated on each
        /// Tick while the load runs.
        /// </summary>
        static bool _loading;
        /// <summary>
        /// Players are teleported only once per gate visit.
        /// </summary>
        static bool _placed;
        /// <summary>
        /// True once Tick has run at the gate with the trip on; OnSceneChanged uses it to see that
        /// the gate was left.
        /// </summary>
        static bool _atGate;
        /// <summary>
        /// The fade starts once per visit on each machine.
        /// </summary>
        static bool _faded;
        /// <summary>
        /// Set under the first black; from then Tick keeps retrying to clear the figures.
        /// </summary>
        static bool _black;
        /// <summary>
        /// Gate for RevealArrived: nothing is revealed before the black.
        /// </summary>
        static bool _revealed;
        /// <summary>
        /// Counts the copies placed side by side on the hidden floor; reset at each SpawnFighters.
        /// </summary>
        static int _parkIndex;

        /// <summary>
        /// Must run on every scene change before the next Tick, since all visit state is dropped
        /// here.
        /// </summary>
        public static void OnSceneChanged(string newScene)
        {
            ClearFigures();
            _placed = false;
            _spawned = _drawnIn = _loading = _faded = _black = _revealed = false;
            RevealedFighters.Clear();
            BuracKit.Reset();
            SearchableTimes.Clear();
            // Leaving the gate before the ambush is settled resets the trip.
            if (_atGate && newScene != GateScene && !PhotonNetwork.isNonMasterClientInRoom
                && Has("prirabex.vendavel.q2.tripactive"))
            {
                // Clearing tripactive makes BuracAway false again, so Burac is back in Cierzo;
                // clearing ambushstarted makes the next trip start with the figures and lines.
                VendavelEvents.Clear("prirabex.vendavel.q2.tripactive");
                VendavelEvents.Clear("prirabex.vendavel.q2.ambushstarted");
                SceneLog.Info("Burac's ambush: the players left the area before it was settled; reset (Burac back in Cierzo).");
            }
            _atGate = false;
        }

        /// <summary>
        /// True once the host has spawned the fighter copies during this visit.
        /// </summary>
        static bool _spawned;
        /// <summary>
        /// Time of the last spawn; the 3 s and 6 s waits in Tick count from it.
        /// </summary>
        static float _spawnedAt;
        /// <summary>
        /// Frame waits 0.5 s after this before opening Burac's lines.
        /// </summary>
        static float _arrivedAt;
        /// <summary>
        /// Burac's lines are opened by the game only once per visit.
        /// </summary>
        static bool _drawnIn;
        /// <summary>
        /// Radius in metres around ArrivalHost in which hostile bandits are switched off.
        /// </summary>
        const float ClearRadius = 150f;
        /// <summary>
        /// Next time KeepAreaClear may log when it cleared nothing.
        /// </summary>
        static float _nextClearLog;

        /// <summary>
        /// The order matters: with no trip nothing is shown; in Cierzo the host starts the load; at
        /// the gate the area is cleared, players placed, fighters spawned hidden, and after the
        /// ambush starts the figures go and the host watches Burac.
        /// </summary>
        public static void Tick()
        {
            string scene = SceneManagerHelper.ActiveSceneName;
            bool host = !PhotonNetwork.isNonMasterClientInRoom;
            // Also how the ambush winds down: once Watch or the defeat prefix clears tripactive,
            // the next Tick removes the figures and does nothing else.
            if (!Has("prirabex.vendavel.q2.tripactive")) { ClearFigures(); return; }
            if (scene == CierzoScene && host && !_loading)
            {
                _loading = true;
                SceneLog.Info("Burac's ambush: the host takes the party to the fortress gate (" + TripHours + " hours).");
                NetworkLevelLoader.Instance.RequestSwitchArea(TripHours, GateScene, 0, 1.5f, false);
                return;
            }
            if (scene != GateScene) return;
            _atGate = true;
            KeepAreaClear();
            if (!_placed) { Place(); _placed = true; _arrivedAt = Time.time; }
            // Before the ambush the copies are spawned parked; if the ambush has already started
            // on arrival, OnBlack spawns them on their spots instead.
            if (host && !_spawned && !Has("prirabex.vendavel.q2.ambushstarted"))
            {
                _spawned = true; _spawnedAt = Time.time;
                SpawnFighters(true);
            }
            else if (host && _spawned && Time.time - _spawnedAt > 3f && CharacterManager.Instance != null && !Has("prirabex.vendavel.q2.buracdead")
                && CharacterManager.Instance.GetCharacter(BuracFighterUid) == null)
            {
                // The fighters were removed; they are spawned again.
                _spawnedAt = Time.time;
                // With the ambush on, the new copies go straight to their spots; the revealed set
                // is emptied so RevealArrived handles them under the same UIDs.
                bool armed = Has("prirabex.vendavel.q2.ambushstarted");
                if (armed) RevealedFighters.Clear();
                SpawnFighters(!armed);
                SceneLog.Mark("fighters respawned");
                SceneLog.Info("Burac's ambush: the fighters were removed (SideLoader's clean-up for a guest); spawned again" + (armed ? " on their spots." : ", hidden."));
            }
            if (!Has("prirabex.vendavel.q2.ambushstarted"))
            {
                // The figures are empty on first arrival and after each scene change; BuildFigures
                // also gives Burac his lines.
                if (_figures.Count == 0) BuildFigures();
                // Fighters that drifted away from their spots before the fight are put back; those
                // parked on the scene's hidden floor stay there until the reveal.
                if (host && _spawned && Time.time - _spawnedAt > 6f && CharacterManager.Instance != null && !LevantScenes.Parking().HasValue)
                    foreach (var uid in FighterUids)
                    {
                        var fighter = CharacterManager.Instance.GetCharacter(uid);
                        var spot = SpotOf(uid);
                        if (fighter != null && Vector3.Distance(fighter.transform.position, spot.Position) > 3f)
                            fighter.Teleport(spot.Position, Quaternion.Euler(0f, spot.Facing, 0f));
                    }
                return;
            }
            // Burac's figure may still be talking; each Tick after the black tries to remove it
            // again.
            if (_black) ClearFiguresAfterLines();
            if (host) Watch();
        }

        // Switches off the gate post's own bandits and the hostile bandits near the gate,
        // so that only the ambush's fighters are there.
        static void KeepAreaClear()
        {
            // The counts and names feed the log line only.
            int cleared = 0, hostileTotal = 0;
            var clearedNames = "";
            foreach (var c in Resources.FindObjectsOfTypeAll<Character>())
            {
                // Local players, non-AI characters and anything with a "prirabex." UID are
                // skipped, so the add-on's own figures and fighters are never switched off.
                if (c == null || c.IsLocalPlayer || !c.IsAI || c.UID.ToString().StartsWith("prirabex.")) continue;
                // Gate post bandits are switched off at any distance; they stay loaded, so
                // CopyLoot can still read their loot.
                if (IsGateBandit(c))
                {
                    if (c.gameObject.activeSelf) { clearedNames += c.Name + " (gate post); "; c.gameObject.SetActive(false); cleared++; }
                    continue;
                }
                // Characters of any other faction are left alone.
                if (c.Faction != Character.Factions.Bandits) continue;
                hostileTotal++;
                float dist = Vector3.Distance(c.transform.position, ArrivalHost);
                // A bandit 120 m from ArrivalHost is switched off, one at 151 m stays.
                if (c.gameObject.activeSelf && dist <= ClearRadius) { clearedNames += c.Name + " " + dist.ToString("0") + " m; "; c.gameObject.SetActive(false); cleared++; }
            }
            // Logs whenever something was cleared, otherwise at most once every 30 s.
            if (cleared > 0 || Time.time >= _nextClearLog)
            {
                _nextClearLog = Time.time + 30f;
                SceneLog.Info("Burac's ambush: " + cleared + " hostile bandit(s) switched off near the gate (" + hostileTotal + " hostile bandit(s) loaded)" + (clearedNames != "" ? ": " + clearedNames : "."));
            }
        }

        /// <summary>
        /// True when any ancestor is named BanditFortress and that ancestor's parent is
        /// StaticEnemies; for StaticEnemies/BanditFortress/Group/BanditArcher the walk finds
        /// BanditFortress two levels up.
        /// </summary>
        static bool IsGateBandit(Character c)
        {
            for (Transform p = c.transform.parent; p != null; p = p.parent)
                if (p.name == "BanditFortress" && p.parent != null && p.parent.name == "StaticEnemies") return true;
            return false;
        }

        /// <summary>
        /// Each machine places only its own local players: all of them go to ArrivalHost on the
        /// host, and to ArrivalGuest on a guest.
        /// </summary>
        static void Place()
        {
            var cm = CharacterManager.Instance;
            if (cm == null) return;
            foreach (var uid in cm.PlayerCharacters.Values)
            {
                var c = cm.GetCharacter(uid);
                if (c == null || !c.IsLocalPlayer) continue;
                Vector3 spot = PhotonNetwork.isNonMasterClientInRoom ? ArrivalGuest : ArrivalHost;
                c.Teleport(spot, Quaternion.Euler(0f, ArrivalFacing, 0f));
            }
            SceneLog.Info("Burac's ambush: players placed at the fortress gate.");
        }

        /// <summary>
        /// The standing figures shown on this screen; destroyed by ClearFigures or
        /// ClearFiguresAfterLines.
        /// </summary>
        static readonly List<GameObject> _figures = new List<GameObject>();

        /// <summary>
        /// Up to six figures, four when the guards stayed home; a figure Build returns null for is
        /// skipped.
        /// </summary>
        static void BuildFigures()
        {
            ClearFigures();
            foreach (var f in Figures)
            {
                if (f.Guard && !Guards()) continue;
                var npc = StandingNpc.Build(f.Uid, f.Look);
                if (npc == null) continue;
                _figures.Add(npc);
                // AttachLines also stores the figure as _buracFigure, which DrawIn and
                // ClearFiguresAfterLines look for.
                if (f.Look.Name == BuracName) AttachLines(npc);
            }
            // The status callback gives text once Burac is dead or the ambush is lost, and null
            // while it is still open.
            SceneLog.Begin("Burac's ambush", () => Has("prirabex.vendavel.q2.buracdead") ? "Burac dead (" + KeyWhere() + ")" : Has("prirabex.vendavel.q2.ambushlost") ? "lost (F1c), Burac goes home" : null,
                SceneLog.Watch("fight", () => Has("prirabex.vendavel.q2.ambushstarted")), SceneLog.Watch("Burac dead", () => Has("prirabex.vendavel.q2.buracdead")));
            SceneLog.Info("Burac's ambush: " + _figures.Count + " standing figures at the gate on this screen.");
        }

        // The figures go away; Burac's figure only once its lines have finished, until then
        // it is just made invisible.
        static void ClearFiguresAfterLines()
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _figures.Count - 1; i >= 0; i--)
            {
                var c = _figures[i];
                if (c == null) { _figures.RemoveAt(i); continue; }
                // The pattern always binds, so trees is checked for null; while Burac's dialogue
                // runs his figure is only hidden and kept in the list for a later try.
                if (c == _buracFigure && c.GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueTreeController>() is var trees
                    && trees != null && trees.isRunning)
                {
                    foreach (var r in c.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                    continue;
                }
                UnityEngine.Object.Destroy(c);
                _figures.RemoveAt(i);
            }
        }

        /// <summary>
        /// Destroys every figure at once, Burac's too, even mid-dialogue.
        /// </summary>
        static void ClearFigures()
        {
            foreach (var c in _figures) if (c != null) UnityEngine.Object.Destroy(c);
            _figures.Clear();
        }
        static readonly FieldInfo LootDroppers = AccessTools.Field(typeof(LootableOnDeath), "m_lootDroppers");
        static readonly FieldInfo Lootable     = AccessTools.Field(typeof(LootableOnDeath), "m_lootable");

        // Burac's lines: a copy of the game's trainer template under his standing figure,
        // its dialogue tree rebuilt with V1, the two answers, V3 or V2 and the ambush's start.
        static void AttachLines(GameObject npc)
        {
            try
            {
                // Stored first, so the figure is known even if building the lines fails below.
                _buracFigure = npc;
                var template = Resources.Load<GameObject>("editor/templates/TrainerTemplate");
                var root = UnityEngine.Object.Instantiate(template);
                TreeBuilder.LocalTalk(root, BuracNameKey);
                // As a child, the dialogue root follows the figure and is destroyed with it.
                root.transform.parent = npc.transform;
                root.transform.position = npc.transform.position;
                root.transform.rotation = npc.transform.rotation;
                var tree = root.GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueTreeController>();
                var graph = tree != null ? tree.graph as NodeCanvas.DialogueTrees.DialogueTreeExt : null;
                // Local helper over graph; it is only called after the null check below.
                NodeCanvas.DialogueTrees.StatementNodeExt Say(string key, string text)
                {
                    var n = graph.AddNode<NodeCanvas.DialogueTrees.StatementNodeExt>();
                    n.statement = DialogueText.Line(key, text);
                    n.SetActorName(BuracNameKey);
                    return n;
                }
                if (graph == null) { VendavelRisingPlugin.Log.LogError("Burac's ambush: the trainer template has no dialogue tree."); return; }
                var actor = root.GetComponentInChildren<NodeCanvas.DialogueTrees.DialogueActor>();
                if (actor != null)
                {
                    // Falls back to "Burac" when there is no localization manager, no text, or the
                    // key itself comes back as the text.
                    var locName = LocalizationManager.Instance != null ? LocalizationManager.Instance.GetLoc(BuracNameKey) : null;
                    actor.SetName(string.IsNullOrEmpty(locName) || locName == BuracNameKey ? BuracName : locName);
                    actor.SetActorRefKey(BuracNameKey);
                }
                // The tree's first actor parameter is pointed at this actor under BuracNameKey,
                // the name each statement node's actor is set to.
                var refs = ActorParameters.GetValue(graph) as List<NodeCanvas.DialogueTrees.DialogueTree.ActorParameter>;
                if (refs != null && refs.Count > 0) { refs[0].actor = actor; refs[0].name = BuracNameKey; }
                foreach (var loc in root.GetComponentsInChildren<DialogueActorLocalize>(true)) loc.LocKey = BuracNameKey;
                var snpc = npc.GetComponent<SNPC>();
                if (snpc != null) snpc.LocKey = BuracNameKey;
                // The template's own nodes are dropped before the new tree is built.
                graph.allNodes.Clear();
                var v1 = Say("prirabex.vendavel.burac.v1", V1);
                var choice = graph.AddNode<NodeCanvas.DialogueTrees.MultipleChoiceNodeExt>();
                choice.availableChoices.Add(new NodeCanvas.DialogueTrees.MultipleChoiceNodeExt.Choice(DialogueText.Line("prirabex.vendavel.burac.a_over", AnswerOver)));
                choice.availableChoices.Add(new NodeCanvas.DialogueTrees.MultipleChoiceNodeExt.Choice(DialogueText.Line("prirabex.vendavel.burac.a_personal", AnswerPersonal)));
                var v3 = Say("prirabex.vendavel.burac.v3", V3);
                var v2 = Say("prirabex.vendavel.burac.v2", V2);
                var start = graph.AddNode<NodeCanvas.DialogueTrees.ActionNode>();
                // Reaching this node runs StartAmbush, which sets the flag that starts the fade.
                start.action = new Run { Body = _ => StartAmbush() };
                var end = graph.AddNode<NodeCanvas.DialogueTrees.FinishNode>();
                // The flow is V1, then the choice, then V3 or V2, then the ambush's start and the
                // end.
                graph.primeNode = v1;
                graph.ConnectNodes(v1, choice);
                graph.ConnectNodes(choice, v3);
                graph.ConnectNodes(choice, v2);
                graph.ConnectNodes(v3, start);
                graph.ConnectNodes(v2, start);
                graph.ConnectNodes(start, end);
            }
            catch (Exception e) { VendavelRisingPlugin.Log.LogError("Burac's ambush lines could not be built: " + e); }
        }

        /// <summary>
        /// Burac's standing figure; DrawIn opens its lines and ClearFiguresAfterLines keeps it
        /// while they run.
        /// </summary>
        static GameObject _buracFigure;

        // Opens Burac's lines with the first local player.
        static void DrawIn()
        {
            // Called only from Frame on the host; if either part is absent the player has to talk
            // to Burac himself.
            var local = CharacterManager.Instance != null ? CharacterManager.Instance.GetFirstLocalCharacter() : null;
            var interaction = _buracFigure != null ? _buracFigure.GetComponentInChildren<NPCInteraction>() : null;
            if (local == null || interaction == null)
            {
                SceneLog.Warn("Burac's ambush: could not open Burac's lines by itself; talk to him.");
                return;
            }
            // Activating the figure's interaction for the first local player opens the dialogue as
            // if they had talked to him.
            interaction.Activate(local);
            SceneLog.Info("Burac's ambush: Burac speaks (V1).");
        }

        // Each machine fades its own local players' screens; under the first black the
        // scene changes and the weapons are drawn.
        static void FadeOwnScreen()
        {
            var cm = CharacterManager.Instance;
            // Every local player's screen fades, but only the first one's callback runs OnBlack
            // and draws weapons; with two players on one machine the second fade just goes back.
            bool any = false;
            if (cm != null)
            {
                foreach (var uid in cm.PlayerCharacters.Values)
                {
                    var c = cm.GetCharacter(uid);
                    var ui = c != null && c.IsLocalPlayer ? c.CharacterUI : null;
                    if (ui == null) continue;
                    bool first = !any;
                    any = true;
                    SceneBlack.ToBlack(ui, () =>
                    {
                        if (first) { OnBlack(); DrawLocalWeapons(); }
                        // Each screen returns from black after the black step, with 0.8 passed to
                        // Back.
                        SceneBlack.Back(ui, 0.8f);
                    });
                }
            }
            // A machine with no local player UI still runs the black step at once.
            if (!any) { OnBlack(); DrawLocalWeapons(); }
        }

        /// <summary>
        /// Each local player who is alive, sheathed and holding a weapon sends SendSheathe to all
        /// clients with false as the first argument; the rest are skipped.
        /// </summary>
        internal static void DrawLocalWeapons()
        {
            var cm = CharacterManager.Instance;
            if (cm == null) return;
            foreach (var uid in cm.PlayerCharacters.Values)
            {
                var c = cm.GetCharacter(uid);
                if (c == null || !c.IsLocalPlayer || !c.Alive || !c.Sheathed || c.CurrentWeapon == null || c.photonView == null) continue;
                c.photonView.RPC("SendSheathe", PhotonTargets.All, new object[] { false, true });
                SceneLog.Info(c.Name + " draws their weapon under the black.");
                SceneLog.Mark("weapons drawn");
            }
        }

        /// <summary>Under the fade: the figures go, the fighters spawn if they have not yet,
        /// and the reveal starts.</summary>
        static void OnBlack()
        {
            _black = true;
            ClearFiguresAfterLines();
            // Only the host spawns, and only if Tick did not spawn earlier this visit; these
            // copies go straight to their spots.
            if (!PhotonNetwork.isNonMasterClientInRoom && !_spawned && SceneManagerHelper.ActiveSceneName == GateScene)
            { _spawned = true; SpawnFighters(false); }
            // Copies spawned a moment ago may not be found yet; Frame calls RevealArrived again
            // every frame after this.
            Reveal();
        }

        // Until they are revealed the fighters are invisible, without health bar and, on
        // the host, without AI.
        static void HideFighters()
        {
            // Runs every frame at the gate; copies already revealed are skipped, so this only
            // holds back the rest.
            if (CharacterManager.Instance == null) return;
            bool master = !PhotonNetwork.isNonMasterClientInRoom;
            foreach (var uid in FighterUids)
            {
                var c = CharacterManager.Instance.GetCharacter(uid);
                if (c == null || RevealedFighters.Contains(uid)) continue;
                foreach (var r in c.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = true;
                var bar = c.GetComponent<CharacterBarManager>();
                if (bar != null && bar.enabled) bar.enabled = false;
                // Only the host switches the AI off, through the private m_disableAIRoot field.
                if (master)
                {
                    var ai = c.GetComponent<CharacterAI>();
                    if (ai != null && DisableAIRoot != null) DisableAIRoot.SetValue(ai, true);
                }
            }
        }

        /// <summary>
        /// Hides the copies again after the frame's updates, besides Frame's own call.
        /// </summary>
        public static void LateFrame()
        {
            if (_atGate && SceneManagerHelper.ActiveSceneName == GateScene)
                HideFighters();
        }

        /// <summary>
        /// From here RevealArrived no longer returns at once.
        /// </summary>
        static void Reveal() { _revealed = true; RevealArrived(); }

        /// <summary>
        /// UIDs revealed on this screen; emptied on scene change and when the copies are spawned
        /// again after the start.
        /// </summary>
        static readonly HashSet<string> RevealedFighters = new HashSet<string>();

        // Burac's two skills.
        static readonly FighterSkills BuracKit = new FighterSkills("Burac's ambush: Burac",
            new FighterSkills.Entry { Id = -88232, Name = "Burac's Truth", Range = 3.5f },
            new FighterSkills.Entry { Id = -88233, Name = "Burac's Brace", Range = 3f, Chance = 0.5f, Trigger = FighterSkills.When.EnemySwinging });

        // The bandits who fight on the players' side.
        static readonly string[] AllyUids = new[] { "prirabex.vendavel.fight.bandit0", "prirabex.vendavel.fight.bandit1", "prirabex.vendavel.fight.bandit2" };

        /// <summary>
        /// All six copies; without guards the two guard UIDs find nothing and every loop skips
        /// them.
        /// </summary>
        static readonly string[] FighterUids = { "prirabex.vendavel.fight.burac", "prirabex.vendavel.fight.guard1", "prirabex.vendavel.fight.guard2", "prirabex.vendavel.fight.bandit0", "prirabex.vendavel.fight.bandit1", "prirabex.vendavel.fight.bandit2" };

        /// <summary>
        /// How many times each UID's body was made searchable on this guest; used for the log only.
        /// </summary>
        static readonly Dictionary<string, int> SearchableTimes = new Dictionary<string, int>();

        // The standing spot of a fighter copy.
        static StandingNpcLook SpotOf(string uid)
        {
            switch (uid)
            {
                case BuracFighterUid: return Figures[3].Look;
                case "prirabex.vendavel.fight.guard1": return Figures[4].Look;
                case "prirabex.vendavel.fight.guard2": return Figures[5].Look;
                case "prirabex.vendavel.fight.bandit0": return Figures[0].Look;
                case "prirabex.vendavel.fight.bandit1": return Figures[1].Look;
                default: return Figures[2].Look;
            }
        }

        // Reveals the fighters that are on their spots; the host first moves parked ones there.
        static void RevealArrived()
        {
            if (!_revealed || CharacterManager.Instance == null) return;
            bool master = !PhotonNetwork.isNonMasterClientInRoom;
            int count = 0;
            foreach (var uid in FighterUids)
            {
                if (RevealedFighters.Contains(uid)) continue;
                var c = CharacterManager.Instance.GetCharacter(uid);
                if (c == null) continue;
                var spot = SpotOf(uid);
                if (Vector3.Distance(c.transform.position, spot.Position) > 3f)
                {
                    if (!master) continue;
                    c.Teleport(spot.Position, Quaternion.Euler(0f, spot.Facing, 0f));
                }
                RevealedFighters.Add(uid);
                count++;
                // Revealing undoes each step of HideFighters: rendering, health bar and, on the
                // host, the AI.
                foreach (var r in c.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = false;
                var bar = c.GetComponent<CharacterBarManager>();
                if (bar != null) bar.enabled = true;
                if (master)
                {
                    var ai = c.GetComponent<CharacterAI>();
                    if (ai != null && DisableAIRoot != null) DisableAIRoot.SetValue(ai, false);
                }
            }
            if (count > 0)
            {
                SceneLog.Mark("revealed");
                SceneLog.Info("Burac's ambush: " + count + " pre-built fighter(s) revealed on this screen.");
            }
        }

        /// <summary>
        /// Three stages per frame: the host opens Burac's lines once, the copies are hidden or
        /// revealed and Burac's skills ticked, and after the start each machine fades once.
        /// </summary>
        public static void Frame()
        {
            // Needs the figures built and players placed, and waits 0.5 s after arrival.
            if (!_drawnIn && _placed && _figures.Count > 0 && !PhotonNetwork.isNonMasterClientInRoom
                && !Has("prirabex.vendavel.q2.ambushstarted") && Time.time - _arrivedAt > 0.5f)
            {
                _drawnIn = true;
                DrawIn();
            }
            if (_atGate && SceneManagerHelper.ActiveSceneName == GateScene)
            { HideFighters(); RevealArrived(); BuracSkills(); }
            // Guests fade too, once the ambushstarted flag is set on their side.
            if (_faded || !_atGate || SceneManagerHelper.ActiveSceneName != GateScene || !Has("prirabex.vendavel.q2.ambushstarted")) return;
            _faded = true;
            FadeOwnScreen();
        }

        /// <summary>
        /// Host only, and only until Burac is dead; before the ambush starts or before Burac is
        /// revealed, fighting is false.
        /// </summary>
        static void BuracSkills()
        {
            if (PhotonNetwork.isNonMasterClientInRoom || CharacterManager.Instance == null || Has("prirabex.vendavel.q2.buracdead")) return;
            var burac = CharacterManager.Instance.GetCharacter(BuracFighterUid);
            if (burac == null) return;
            bool fighting = Has("prirabex.vendavel.q2.ambushstarted") && RevealedFighters.Contains(BuracFighterUid);
            BuracKit.Tick(burac, fighting, BuracEnemies());
        }

        // The players and the allied bandits.
        static IEnumerable<Character> BuracEnemies()
        {
            foreach (var p in FighterSkills.Players()) yield return p;
            foreach (var uid in AllyUids)
            {
                var c = CharacterManager.Instance.GetCharacter(uid);
                if (c != null) yield return c;
            }
        }

        /// <summary>
        /// Run by the dialogue's action node; Frame's fade and Tick's later stages follow from this
        /// flag.
        /// </summary>
        static void StartAmbush()
        {
            VendavelEvents.Set("prirabex.vendavel.q2.ambushstarted");
            SceneLog.Info("Burac's ambush starts: the figures give way to fighters.");
        }

        // Parked fighters wait on the scene's hidden floor, if it has one, until the reveal.
        static void SpawnFighters(bool parked)
        {
            // Null when not parked, or when the scene has no hidden floor, so the copies spawn on
            // their spots.
            Vector3? floor = null;
            if (parked) floor = LevantScenes.Parking();
            // Each batch lines up from the floor point: Burac at 0 m, the guards at 2 and 4 m, the
            // bandits at 6, 8 and 10 m along x; without guards the bandits take 2, 4 and 6 m.
            _parkIndex = 0;
            Spawn(_burac, Figures[3].Look, BuracFighterUid, floor);
            if (Guards())
            {
                Spawn(_guard1, Figures[4].Look, "prirabex.vendavel.fight.guard1", floor);
                Spawn(_guard2, Figures[5].Look, "prirabex.vendavel.fight.guard2", floor);
            }
            Spawn(_bandit0, Figures[0].Look, "prirabex.vendavel.fight.bandit0", floor);
            Spawn(_bandit1, Figures[1].Look, "prirabex.vendavel.fight.bandit1", floor);
            Spawn(_bandit2, Figures[2].Look, "prirabex.vendavel.fight.bandit2", floor);
            if (parked)
                SceneLog.Info("Burac's ambush: fighters wait hidden " + (floor.HasValue ? "on the scene's hidden floor at " + floor.Value.ToString("F1") : "on their spots (no hidden floor in this scene)") + ".");
            SceneLog.Info("Burac's ambush: fighters spawned (" + (Guards() ? "Burac and two guards" : "Burac alone") + " against the players and three bandits).");
        }

        /// <summary>
        /// A failure is logged per copy, so one failing spawn does not stop the others.
        /// </summary>
        static void Spawn(SL_Character template, StandingNpcLook spot, string uid, Vector3? floor)
        {
            try
            {
                Vector3 position = floor.HasValue ? floor.Value + Vector3.right * (2f * _parkIndex++) : spot.Position;
                template.Spawn(position, new Vector3(0f, spot.Facing, 0f), uid, null);
            }
            catch (Exception e) { VendavelRisingPlugin.Log.LogError("Burac's ambush: " + template.Name + " could not be spawned: " + e); }
        }

        // On a guest, the dead fighters' bodies are made searchable.
        public static void SearchableOnGuest()
        {
            // Guests only, and only at the gate; the host's bodies are left as they are.
            if (!PhotonNetwork.isNonMasterClientInRoom || CharacterManager.Instance == null || SceneManagerHelper.ActiveSceneName != GateScene) return;
            foreach (var uid in FighterUids)
            {
                var c = CharacterManager.Instance.GetCharacter(uid);
                if (c == null || c.Alive || c.Inventory == null) continue;
                var pouch = c.Inventory.Pouch;
                // A pouch already forced into the world is skipped.
                if (pouch == null || pouch.ForceInWorld) continue;
                c.Inventory.MakeLootable(false, true, false, false);
                pouch.CanReceiveCharacterItems = false;
                pouch.VisibleIfEmpty = false;
                int times;
                // TryGetValue leaves times at 0 for a new UID, so the first time logs as 1.
                SearchableTimes.TryGetValue(uid, out times);
                SearchableTimes[uid] = ++times;
                SceneLog.Info("Burac's ambush: " + c.Name + " (" + uid + ")'s body made searchable on this screen, time " + times + " (" + pouch.ItemCount + " item stack(s); pouch in the world after: " + pouch.ForceInWorld + ").");
            }
        }

        // Burac's death settles the ambush.
        static void Watch()
        {
            if (Has("prirabex.vendavel.q2.buracdead") || CharacterManager.Instance == null) return;
            var burac = CharacterManager.Instance.GetCharacter(BuracFighterUid);
            // Nothing happens while Burac's copy cannot be found or is alive.
            if (burac == null || burac.Alive) return;
            VendavelEvents.Set("prirabex.vendavel.q2.buracdead");
            // With tripactive cleared, the next Tick removes the figures and returns early, so
            // Watch is not called again.
            VendavelEvents.Clear("prirabex.vendavel.q2.tripactive");
            VendavelEvents.Clear("prirabex.vendavel.q2.ambushstarted");
            SceneLog.Info("Burac has fallen at the fortress: " + KeyWhere() + "; Cierzo will not see him again.");
        }

        /// <summary>
        /// Private flag of CharacterAI; HideFighters and RevealArrived skip it if it cannot be
        /// found.
        /// </summary>
        static readonly FieldInfo DisableAIRoot = AccessTools.Field(typeof(CharacterAI), "m_disableAIRoot");
        /// <summary>
        /// Private actor list of the dialogue tree, used by AttachLines to point the first actor at
        /// Burac.
        /// </summary>
        static readonly FieldInfo ActorParameters = AccessTools.Field(typeof(NodeCanvas.DialogueTrees.DialogueTree), "_actorParameters");

        // All players defeated while Burac still fights: the ambush is lost.
        [HarmonyPatch(typeof(DefeatScenariosManager), "OnAllPlayersDefeated")]
        internal static class Defeated
        {
            /// <summary>
            /// Runs before the game's own handling of the defeat.
            /// </summary>
            [HarmonyPrefix]
            static void Prefix()
            {
                // Host only, and only while the ambush is on and Burac is alive; a defeat at any
                // other time is left to the game.
                if (PhotonNetwork.isNonMasterClientInRoom || !Has("prirabex.vendavel.q2.ambushstarted") || Has("prirabex.vendavel.q2.buracdead")) return;
                VendavelEvents.Set("prirabex.vendavel.q2.ambushlost");
                // Clearing tripactive also makes BuracAway false, so Burac is back in Cierzo.
                VendavelEvents.Clear("prirabex.vendavel.q2.tripactive");
                VendavelEvents.Clear("prirabex.vendavel.q2.ambushstarted");
                SceneLog.Info("Burac's ambush lost: section 1 fails (F1c); Burac goes home alive.");
            }
        }
    }
}
