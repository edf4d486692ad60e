/*
 * Checks a member's life in the fortress: the greetings that change once the player joins, the
 * nurse's paid healing and the cook's shop and daily ration. The Fortress and Member prefixes set
 * the scene and the membership before each script. The cook test runs two scripts in one temporary
 * folder so that a save from the first is loaded by the second.
 */
using System.IO;
using Xunit;

namespace VendavelRising.Tests
{
    /// <summary>A member in the fortress: the greetings, the nurse's healing and the cook's ration.</summary>
    public class MemberServicesTests
    {
        /// <summary>
        /// Sets the fortress scene and raises one event before any other command.
        /// </summary>
        private const string Fortress = "scene Chersonese_Dungeon1; event UNoSRJHwIkKT0ZIrirMzsw; ";
        /// <summary>
        /// The tick after joining lets the fortress react to membership before anything is talked
        /// to.
        /// </summary>
        private const string Member = Fortress + "event prirabex.vendavel.joined; tick; ";
        /// <summary>
        /// Five talks in one string, so the same greetings can be compared for a stranger and for a
        /// member.
        /// </summary>
        private const string Talks = "talk UNPC_CrockABourrin_Vendavel; talk UNPC_GateKeeper_Vendavel; talk UNPC_PrisonerC_Vendavel; talk UNPC_BaliraWitch_Vendavel; talk UNPC_Rospa_Vendavel";

        [Fact]
        public void Members_are_greeted_as_raiders_and_strangers_as_before()
        {
            string stranger = HostRun.Run(Fortress + Talks);
            Assert.Contains("Crock: What now?\n  1. Your raids end here. Surrender.\n", stranger);
            Assert.Contains("Gatekeeper: Halt. State your business.", stranger);
            Assert.Contains("PrisonerC: Psst.", stranger);
            Assert.Contains("Balira: Speak, and be brief.\n  1. Your raids end here. Surrender.\n", stranger);
            Assert.Contains("Rospa: Aho! Who are you, to walk into Rospa's training room?\n  1. I'm here to put an end to your crew, pirate.\n", stranger);
            Assert.DoesNotContain("Nothing for now.", stranger);

            // After the talks membership is cleared and a tick passes, which must bring back the
            // warning that resting is dangerous.
            string member = HostRun.Run(Member + Talks + "; clear prirabex.vendavel.joined; tick");
            Assert.Contains("Crock: HAH! If it ain't our new raider! What can ol' Crock do for ya?", member);
            Assert.Contains("  3. Nothing for now.", member);
            Assert.DoesNotContain("Your raids end here.", member);
            Assert.Contains("Gatekeeper: Ah, the new raider! Taspo, go on through. (voice OtherInns_BloodSun_06_voice)\n(The talk ends.)", member);
            Assert.Contains("PrisonerC: (The prisoner turns away from you.)", member);
            Assert.Contains("Balira: Player. Make it quick, raider. I have little patience for idle talk.\n  1. Nothing for now.\n", member);
            Assert.Contains("Rospa: Aho, Player! No Kazite, but one of ours now. What do you want from Rospa Akiyuki?\n  1. Nothing for now.\n", member);
            Assert.Contains("Fortress: a safe place to rest for a member", member);
            Assert.Contains("Fortress: no longer a member; resting here is dangerous again.", member);
        }

        [Fact]
        public void The_nurse_heals_a_hurt_member_for_ten_silver_and_refuses_one_without()
        {
            const string Patch = "talk UNPC_Nurse_Vendavel; choose 1; ";
            // Three tries at the nurse. The first finds the player unhurt. The second comes after
            // 30 damage with no silver and is refused. The third comes after money 15 and costs
            // 10, which leaves 5 silver.
            string output = HostRun.Run(Member + Patch + "hit Player 30; " + Patch + "choose 1; money 15; " + Patch + "choose 1; inventory; characters");
            Assert.Contains("Nurse: Nothing to stitch. Next.", output);
            Assert.Contains("Nurse: No silver, no stitches.", output);
            Assert.Contains("(screen) fades to black", output);
            Assert.Contains("the nurse patched up Player for 10 silver (burnt health 0.0 -> 0.0, health 100.0 of 100.0)", output);
            Assert.Contains("> inventory\n  Silver: 5\n", output);
        }

        [Fact]
        public void The_cook_sells_his_stock_and_gives_one_ration_a_day_from_half_past_six_which_a_save_keeps()
        {
            const string Ration = "talk UNPC_Cook_Vendavel; choose 2; ";
            string folder = HostRun.NewFolder();
            // The first run opens the shop, then at 19 asks for the ration twice: the first gets
            // stew, the second is refused. The save at the end goes to the folder.
            string first = HostRun.Run(Member + "talk UNPC_Cook_Vendavel; choose 1; time 19; " + Ration + Ration + "save", folder);
            Assert.Contains("(shop)   5700075 Cooking recipe K x1", first);
            // The host's other mod adds fish stew to Cierzo's chef: mirrored onto the cook.
            Assert.Contains("(shop)   4100380 Fish Stew x", first);
            Assert.Contains("Cook: Stew. Eat it while it's hot.", first);
            Assert.Contains("Cook: You've had yours. Next pot's at sundown.", first);

            // After load the ration is still refused, so the save kept it. Then 23.6 hours pass
            // from 19, reaching 42.6, which is 18.6 the next day and just past half past six, so a
            // new ration is given.
            string later = HostRun.Run("load; " + Ration + "hours 23.6; " + Ration + "inventory", folder);
            Assert.Contains("Cook: You've had yours.", later);
            Assert.Contains("the day's ration (1 Meat Stew) at 18.", later);
            Assert.Contains("  4100220 Meat Stew x1", later);
            // Removes the folder that NewFolder made for this test's save.
            Directory.Delete(folder, true);
        }
    }
}
