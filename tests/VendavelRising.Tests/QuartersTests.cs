using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VendavelRising.Tests
{
    /// <summary>The officers' quarters, their beds and stash, and the guest's side.</summary>
    [Collection("plug-in state")]
    public class QuartersTests
    {
        private const string OverAndMember = "scene Chersonese_Dungeon1; event prirabex.vendavel.joined; event prirabex.vendavel.q2.marched; tick 3";

        static QuartersTests()
        {
            VendavelRisingPlugin.Log = new ManualLogSource("Vendavel Rising");
            new Harmony("tests.sceneblack").CreateClassProcessor(typeof(SceneBlack.LockMaps)).Patch();
        }

        [Fact]
        public void Quarters_are_built_once_Gathering_Winds_is_over_with_props_warps_stash_and_beds_kept_across_a_reload()
        {
            string output = HostRun.Run(OverAndMember + "; draws; interact Prirabex_Quarters_WarpEnter; interact Prirabex_Quarters_Stash; interact GateLever_YhHv-; scene Chersonese_Dungeon1; tick 3");
            Assert.Contains("[HOST] Fortress: the officers' quarters: 11 of 11 treasury pieces hidden, trapdoor was open, closed now; 28 props and 10 item models of 38 pieces (17 solid, 3 lights); door, two warps, stash;", output);
            Assert.Contains("mdl_env_propFurnitureBedSingleOrnateA_LOD0 | mdl_env_propFurnitureBedSingleOrnateA_LOD0_mat | at (-8.40, 0.00, -42.70)", output);
            Assert.Contains("Player now at (0.00, 0.05, -37.20).", output);
            Assert.Contains("Stash opened for Player: 0 item(s), 0 silver.", output);
            Assert.Contains("GateLever_YhHv- can't be used.", output);
            int reload = output.IndexOf("> scene Chersonese_Dungeon1", output.IndexOf("interact GateLever"));
            Assert.Contains("the quarters' beds on this screen: 0 found, 2 made (fixed UIDs).", output.Substring(0, reload));
            Assert.Contains("the quarters' beds on this screen: 2 found, 0 made (fixed UIDs).", output.Substring(reload));
        }

        [Fact]
        public void Quarters_stay_unbuilt_for_a_member_while_Gathering_Winds_goes_on()
        {
            string output = HostRun.Run("scene Chersonese_Dungeon1; event prirabex.vendavel.joined; tick 3; draws");
            Assert.Contains("Fortress: a safe place to rest for a member", output);
            Assert.DoesNotContain("officers' quarters", output);
            Assert.Contains("No draws.", output);
        }

        [Fact]
        public void Waking_in_a_quarters_bed_gives_the_rest_bonus_and_lying_down_elsewhere_first_gives_none()
        {
            string quarters = HostRun.Run(OverAndMember + "; bed prirabex.vendavel.quarters.bed2; wake");
            Assert.Contains("Player gains Officers' Quarters.", quarters);
            Assert.Contains("Statuses: VendavelQuarters.", quarters);
            Assert.DoesNotContain("Player gets up.", quarters);

            string elsewhere = HostRun.Run(OverAndMember + "; bed prirabex.vendavel.quarters.bed1; bed fortress.barracks.bed; wake");
            Assert.Contains("Player gets up.", elsewhere);
            Assert.Contains("Statuses: none.", elsewhere);
        }

        [Fact]
        public void A_guest_builds_the_quarters_on_his_screen_and_leaves_the_host_only_work_alone()
        {
            string output = HostRun.Run("guest on; " + OverAndMember + "; controls");
            Assert.Contains("[GUEST] Fortress: the officers' quarters: 11 of 11 treasury pieces hidden, trapdoor left to the host;", output);
            Assert.Contains("[GUEST] Fortress: the quarters' beds on this screen: 0 found, 2 made (fixed UIDs).", output);
            Assert.DoesNotContain("TrapCommutator is switched", output);
            Assert.DoesNotContain("Gathering Winds given", output);
            Assert.DoesNotContain("[HOST]", output);
            Assert.Contains("Player 0: Movement on, Camera on, Action on, QuickSlot on.", output);
        }

        [Fact]
        public void A_black_screen_holds_the_local_players_controls_until_it_has_faded_back()
        {
            var manager = new GameObject("Characters").AddComponent<CharacterManager>();
            var ui = new GameObject("Screen").AddComponent<CharacterUI>();
            ui.RewiredID = 3;
            new GameObject("Split").AddComponent<SplitScreenManager>().LocalPlayers.Add(new SplitPlayer { CharUI = ui });

            SceneBlack.ToBlack(ui, null);
            manager.UpdateActiveMapCategories();
            foreach (string map in new[] { "Movement", "Camera", "Action", "QuickSlot" }) Assert.False(ControlsInput.IsMapActive(3, map));

            SceneBlack.Back(ui, 1f);
            for (int i = 0; i < 20; i++) Engine.Frame();
            manager.UpdateActiveMapCategories();
            Assert.False(ControlsInput.IsMapActive(3, "Movement"));
            for (int i = 0; i < 20; i++) Engine.Frame();
            manager.UpdateActiveMapCategories();
            foreach (string map in new[] { "Movement", "Camera", "Action", "QuickSlot" }) Assert.True(ControlsInput.IsMapActive(3, map));
        }

        [Fact]
        public void On_a_guest_a_dead_ambush_fighter_is_made_searchable_and_a_living_one_is_not()
        {
            new GameObject("Characters").AddComponent<CharacterManager>();
            Engine.BeginScene("ChersoneseNewTerrain");
            Character dead = Character.Create(new GameObject("Guard"), "prirabex.vendavel.fight.guard1", "Guard", Character.Factions.Vendavel, 100f);
            Character alive = Character.Create(new GameObject("Bandit"), "prirabex.vendavel.fight.bandit0", "Bandit", Character.Factions.Bandits, 100f);
            dead.ReceiveHit(200f, null);
            try
            {
                BuracAmbush.SearchableOnGuest();
                Assert.False(dead.Inventory.Pouch.ForceInWorld);
                PhotonNetwork.isNonMasterClientInRoom = true;
                BuracAmbush.SearchableOnGuest();
                Assert.True(dead.Inventory.Pouch.ForceInWorld);
                Assert.False(alive.Inventory.Pouch.ForceInWorld);
            }
            finally { PhotonNetwork.isNonMasterClientInRoom = false; }
        }
    }
}
