/*
 * Each test writes one script of fortress commands for HostRun.Run and checks the transcript it
 * returns. The scripts cover Crock's dialogue from the join answer, through his favour, to the
 * pledge; a pledge that is declined; and the gatekeeper's extra answer. Commands run in the order
 * written, so later talks see the events that earlier choices and event commands have set.
 */
using Xunit;

namespace VendavelRising.Tests
{
    /// <summary>Crock's initiation and the gatekeeper's door, talked through in the fortress.</summary>
    public class JoiningTests
    {
        /// <summary>
        /// Used again and again in one script: each new talk starts over, and the choose commands
        /// after it pick from whatever options the current events offer at that point.
        /// </summary>
        private const string Crock = "talk UNPC_CrockABourrin_Vendavel";

        [Fact]
        public void Crock_takes_the_player_from_the_join_answer_through_his_favour_to_the_pledge()
        {
            // The first two talks run before the give commands, so the favour shows as unfinished.
            // The two init events then mark the other officers' steps as done before the pledge
            // talk. The last events command lists every event whose name contains the prefix, with
            // its stack, such as x1.
            string output = HostRun.Run("scene Chersonese_Dungeon1; " + Crock + "; choose 2; " + Crock + "; choose 2; "
                + "give 4100590 2; give 4100220 1; " + Crock + "; choose 2; choose 1; inventory; "
                + "event prirabex.vendavel.init.rospadone; event prirabex.vendavel.init.baliradone; "
                + Crock + "; choose 2; choose 2; choose 2; " + Crock + "; events prirabex.vendavel.");
            Assert.Contains("  2. I want to join the Vendavel.", output);
            Assert.Contains("prirabex.vendavel.init.crockasked x1", output);
            // Without the goods only the way out is offered.
            Assert.Contains("Where's my wine? A man can't fight on an empty belly!\n  1. I'm still looking.\n", output);
            Assert.Contains("Crock's favour done: 2 Gaberry Wine and 1 Meat Stew taken from Player.", output);
            // Checked right after the favour, so the inventory shows what it holds once the goods
            // are gone.
            Assert.Contains("> inventory\n  Silver: 0\n>", output);
            Assert.Contains("[Message:Vendavel Rising] Joined the Vendavel: ", output);
            Assert.Contains("prirabex.vendavel.joined x1", output);
            // Answers are added once however often he is talked to.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "Crock's Initiation answers added"));
        }

        [Fact]
        public void Crock_declining_the_pledge_leaves_the_player_outside()
        {
            // Every step before the pledge is set by event commands, so a single talk reaches the
            // pledge and choose 1 declines it.
            string output = HostRun.Run("scene Chersonese_Dungeon1; event prirabex.vendavel.init.crockmet; event prirabex.vendavel.init.crockdone; "
                + "event prirabex.vendavel.init.rospadone; event prirabex.vendavel.init.baliradone; " + Crock + "; choose 2; choose 1; events joined");
            Assert.Contains("Bah! Suit yourself.", output);
            Assert.DoesNotContain("prirabex.vendavel.joined x1", output);
        }

        [Fact]
        public void The_gatekeeper_lets_a_recruit_in_and_not_a_stranger()
        {
            // With no init event set, the talk should not offer the join answer at all.
            string stranger = HostRun.Run("scene Chersonese_Dungeon1; talk UNPC_GateKeeper_Vendavel");
            Assert.DoesNotContain("I want to join your crew.", stranger);

            // Setting crockmet directly is the only difference from the stranger run, so that
            // event alone unlocks the answer. The events command then filters on part of an event
            // name.
            string recruit = HostRun.Run("scene Chersonese_Dungeon1; event prirabex.vendavel.init.crockmet; talk UNPC_GateKeeper_Vendavel; choose 2; events oXPcm");
            Assert.Contains("  2. I want to join your crew.", recruit);
            Assert.Contains("Captain Rospa will want a look at you too. He is in the training room, go left, then right, then up the stairs. Taspo! (voice OtherInns_BloodSun_07_voice)", recruit);
            Assert.Contains("oXPcm_C-TE-LyKsfCntXnw x1", recruit);
        }
    }
}
