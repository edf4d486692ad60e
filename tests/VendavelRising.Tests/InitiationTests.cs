/*
 * Checks the Shady Character by Cierzo's gate and the Initiation journal. AtTheGate gives the
 * Looking to the Future quest, loads the gate screen and ticks so that he can appear. The theory
 * shows that each failure cause maps to a reason number that is also the failed event's count. The
 * last two tests contrast joining before and after a scene load: a live join notifies once, and a
 * join found at load restores the journal silently.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace VendavelRising.Tests
{
    /// <summary>The Shady Character by Cierzo's gate and the Initiation's journal.</summary>
    public class InitiationTests
    {
        /// <summary>
        /// He is placed only when this quest is held, so every test that needs him starts here.
        /// </summary>
        private const string AtTheGate = "give 7011002; scene ChersoneseNewTerrain; tick 3; ";
        private const string Shady = "talk Shady Character";

        [Fact]
        public void The_stranger_at_Cierzo_s_gate_starts_the_Initiation()
        {
            // choose 3 refuses. The thirty ticks let the directions finish before he counts as
            // heard and the journal is printed.
            string output = HostRun.Run(AtTheGate + Shady + "; choose 3; tick 30; events init.started; journal");
            Assert.Contains("[Message:Vendavel Rising] Shady Character stands by Cierzo's gate on this screen.", output);
            Assert.Contains("  1. Who's 'we'?\n  2. Where is this Vendavel?\n  3. I'm not interested in bandits.\n", output);
            // The refusal still leads to the directions before he counts as heard.
            Assert.Contains("Shady Character: Suit yourself.", output);
            Assert.Contains("Shady Character: The fortress sits on the beach", output);
            Assert.Contains("[Message:Vendavel Rising] The Shady Character has been heard: Initiation starts.", output);
            Assert.Contains("prirabex.vendavel.init.started x1", output);
            Assert.Contains("  7011002 Looking to the Future: in progress\n    [x] Talk to the Shady Character by Cierzo's gate.\n", output);
            Assert.Contains("  -88200 Initiation: in progress\n    [ ] To join the Vendavel, talk to Crock", output);
        }

        [Fact]
        public void He_cannot_be_talked_to_again_while_he_talks_and_can_once_he_is_done()
        {
            // The second talk comes one tick after the first, while he is still speaking. Choice 2
            // asks the way, and one tick later he answers with his closing line.
            string output = HostRun.Run(AtTheGate + Shady + "; tick; " + Shady + "; choose 2; tick; " + Shady);
            Assert.Contains("Shady Character is busy talking.", output);
            Assert.Contains("Shady Character: Still here? The fortress won't come to you.", output);
        }

        [Fact]
        public void He_is_not_there_without_the_quest_and_leaves_once_Crock_is_met()
        {
            string without = HostRun.Run("scene ChersoneseNewTerrain; tick 3; " + Shady);
            Assert.Contains("No one named Shady Character to talk to.", without);

            // With crockmet raised, two ticks are enough for him to be removed from the screen.
            string met = HostRun.Run(AtTheGate + "event prirabex.vendavel.init.crockmet; tick 2; " + Shady);
            Assert.Contains("Shady Character removed from this screen (no longer needed).", met);
            Assert.Contains("No one named Shady Character to talk to.", met);
        }

        [Theory]
        [InlineData("prirabex.vendavel.init.liecaught", 2, "Balira caught you lying. The Vendavel will not take you in.")]
        [InlineData("_v46xbZBvkazYLDKHuGEDA", 1, "The Vendavel will not take you in, now that one of its warlords is dead.")]
        public void The_Initiation_fails_with_its_reason(string cause, int reason, string line)
        {
            // Ticks after each event let the started and failed states be handled before the
            // journal is printed.
            string output = HostRun.Run("event prirabex.vendavel.init.started; tick 20; event " + cause + "; tick 20; journal; events init.failed");
            Assert.Contains("Initiation failed: reason " + reason, output);
            Assert.Contains("(journal) Initiation failed.", output);
            Assert.Contains("  -88200 Initiation: failed\n", output);
            Assert.Contains("    [ ] " + line + "\n", output);
            Assert.Contains("prirabex.vendavel.init.failed x" + reason, output);
        }

        [Fact]
        public void Joining_completes_the_Initiation_once_and_a_reload_keeps_it_quiet()
        {
            // Ticks between joined and the reload let the live completion notify once. The reload
            // then restores the journal without a second notice.
            string output = HostRun.Run("event prirabex.vendavel.init.started; tick 20; event prirabex.vendavel.joined; tick 20; "
                + "scene ChersoneseNewTerrain; tick 30; journal");
            Assert.Contains("  -88200 Initiation: completed\n", output);
            Assert.Single(Regex.Matches(output, @"\(journal\) Initiation completed\."));
            Assert.Contains("Initiation journal restored", output);
        }

        [Fact]
        public void Joined_before_a_load_completes_the_Initiation_without_a_notification()
        {
            // No tick separates joined from the scene load, so completion is found only at load
            // and no notification prints.
            string output = HostRun.Run("event prirabex.vendavel.init.started; tick 20; event prirabex.vendavel.joined; "
                + "scene ChersoneseNewTerrain; tick 30; journal");
            Assert.Contains("Initiation completed (restored on load).", output);
            Assert.Contains("  -88200 Initiation: completed\n", output);
            Assert.DoesNotContain("(journal) Initiation completed.", output);
        }
    }
}
