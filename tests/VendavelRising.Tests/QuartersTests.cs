/*
 * Checks the officers' quarters that are built in the fortress once Gathering Winds is over, both
 * on the host's screen and on a guest's. The checks cover its props, warps, stash and beds, which
 * are kept through a reload, and the rest bonus from its beds. The last two tests play Burac's
 * ambush as far as its start and check the black screen's hold on the controls and the host/guest
 * split of the work. The guest tests switch the screen with guest on, and lines tagged [HOST] or
 * [GUEST] show which side did what.
 */
using Xunit;

namespace VendavelRising.Tests
{
    /// <summary>The officers' quarters, their beds and stash, and the guest's side.</summary>
    public class QuartersTests
    {
        /// <summary>
        /// The joined and q2.marched events stand for a member after Gathering Winds; the three
        /// ticks let the fortress build before anything is checked.
        /// </summary>
        private const string OverAndMember = "scene Chersonese_Dungeon1; event prirabex.vendavel.joined; event prirabex.vendavel.q2.marched; tick 3";

        [Fact]
        public void Quarters_are_built_once_Gathering_Winds_is_over_with_props_warps_stash_and_beds_kept_across_a_reload()
        {
            // Walks through a warp, opens the stash and tries a lever that must stay unusable,
            // then loads the scene again so the beds can be checked a second time.
            string output = HostRun.Run(OverAndMember + "; draws; interact Prirabex_Quarters_WarpEnter; interact Prirabex_Quarters_Stash; interact GateLever_YhHv-; scene Chersonese_Dungeon1; tick 3");
            Assert.Contains("[HOST] Fortress: the officers' quarters: 11 of 11 treasury pieces hidden, trapdoor was open, closed now; 28 props and 10 item models of 38 pieces (17 solid, 3 lights); door, two warps, stash;", output);
            Assert.Contains("; the Adventurer Armor on the stand (1 part(s) shown, 3 hidden).", output);
            Assert.DoesNotContain("[Error", output);
            Assert.Contains("mdl_env_propFurnitureBedSingleOrnateA_LOD0 | mdl_env_propFurnitureBedSingleOrnateA_LOD0_mat | at (-8.40, 0.00, -42.70)", output);
            Assert.Contains("Player now at (0.00, 0.05, -37.20).", output);
            Assert.Contains("Stash opened for Player: 0 item(s), 0 silver.", output);
            Assert.Contains("GateLever_YhHv- can't be used.", output);
            // Splits the transcript at the scene command after the lever. Before it the beds are
            // made (0 found, 2 made); after it the same two are found (2 found, 0 made).
            int reload = output.IndexOf("> scene Chersonese_Dungeon1", output.IndexOf("interact GateLever"));
            Assert.Contains("the quarters' beds on this screen: 0 found, 2 made (fixed UIDs).", output.Substring(0, reload));
            Assert.Contains("the quarters' beds on this screen: 2 found, 0 made (fixed UIDs).", output.Substring(reload));
        }

        [Fact]
        public void Quarters_stay_unbuilt_for_a_member_while_Gathering_Winds_goes_on()
        {
            // Joined but without q2.marched: no quarters and no draws.
            string output = HostRun.Run("scene Chersonese_Dungeon1; event prirabex.vendavel.joined; tick 3; draws");
            Assert.Contains("Fortress: a safe place to rest for a member", output);
            Assert.DoesNotContain("officers' quarters", output);
            Assert.Contains("No draws.", output);
        }

        [Fact]
        public void Waking_in_a_quarters_bed_gives_the_rest_bonus_and_lying_down_elsewhere_first_gives_none()
        {
            // Lying down in a quarters bed and waking gives the status, and no plain get-up line
            // is printed.
            string quarters = HostRun.Run(OverAndMember + "; bed prirabex.vendavel.quarters.bed2; wake");
            Assert.Contains("Player gains Officers' Quarters.", quarters);
            Assert.Contains("Statuses: VendavelQuarters.", quarters);
            Assert.DoesNotContain("Player gets up.", quarters);

            // The barracks bed is lain in after bed1, and waking from it gives no status.
            string elsewhere = HostRun.Run(OverAndMember + "; bed prirabex.vendavel.quarters.bed1; bed fortress.barracks.bed; wake");
            Assert.Contains("Player gets up.", elsewhere);
            Assert.Contains("Statuses: none.", elsewhere);
        }

        [Fact]
        public void A_guest_builds_the_quarters_on_his_screen_and_leaves_the_host_only_work_alone()
        {
            // With guest on, the build reports that the trapdoor is left to the host, and no
            // [HOST] line may appear.
            string output = HostRun.Run("guest on; " + OverAndMember + "; controls");
            Assert.Contains("[GUEST] Fortress: the officers' quarters: 11 of 11 treasury pieces hidden, trapdoor left to the host;", output);
            Assert.Contains("[GUEST] Fortress: the quarters' beds on this screen: 0 found, 2 made (fixed UIDs).", output);
            Assert.DoesNotContain("TrapCommutator is switched", output);
            Assert.DoesNotContain("Gathering Winds given", output);
            Assert.DoesNotContain("[HOST]", output);
            Assert.Contains("Player 0: Movement on, Camera on, Action on, QuickSlot on.", output);
        }

        // Burac's ambush as far as his last line: the host takes the party to the gate, spawns the fighters and starts the fight.
        private const string AmbushStarted = "scene CierzoNewTerrain; event prirabex.vendavel.joined; event prirabex.vendavel.q2.clock; event prirabex.vendavel.q2.tripalone; "
            + "talk UNPC_TownHallGuard; talk UNPC_BuracCarillonA; choose Vendavel; choose Let's go; tick 75; choose Nothing personal; ";

        [Fact]
        public void The_ambushs_black_screen_holds_the_local_players_controls_until_it_has_faded_back()
        {
            // Controls are listed 3 ticks in, during the fade, and again 60 ticks later, after it.
            string output = HostRun.Run(AmbushStarted + "tick 3; controls; tick 60; controls");
            // Both fade markers must be present and in order before the transcript is cut between
            // them.
            int black = output.IndexOf("(screen) fades to black"), back = output.IndexOf("(screen) fades back in");
            Assert.True(black > 0 && back > black);
            Assert.Contains("Player 0: Movement off, Camera off, Action off, QuickSlot off.", output.Substring(black, back - black));
            Assert.Contains("Player 0: Movement on, Camera on, Action on, QuickSlot on.", output.Substring(back));
        }

        [Fact]
        public void On_a_guests_screen_the_fighters_are_revealed_and_a_dead_one_made_searchable_while_Buracs_death_is_left_to_the_host()
        {
            // From the fade on, the screen is a guest's: the room's host has spawned the fighters and started the fight.
            string output = HostRun.Run(AmbushStarted + "guest on; tick 60; hit prirabex.vendavel.fight.burac 500; tick 5; loot prirabex.vendavel.fight.burac; events q2");
            // Only the transcript after the switch to the guest is checked, so the host's part of
            // the setup is ignored.
            string guest = output.Substring(output.IndexOf("> guest on"));
            Assert.Contains("[GUEST] Burac's ambush: 4 pre-built fighter(s) revealed on this screen.", guest);
            Assert.Contains("[GUEST] Burac's ambush: Burac (prirabex.vendavel.fight.burac)'s body made searchable on this screen, time 1", guest);
            // Only Burac was hit, so no bandit's body is made searchable.
            Assert.DoesNotContain("Bandit (prirabex.vendavel.fight.bandit0)'s body", guest);
            // The search must list the Cierzo Town Key somewhere after Burac's name.
            Assert.Matches("You search Burac: .*Cierzo Town Key", guest);
            Assert.DoesNotContain("[HOST]", guest);
            Assert.DoesNotContain("prirabex.vendavel.q2.buracdead", guest);
        }
    }
}
