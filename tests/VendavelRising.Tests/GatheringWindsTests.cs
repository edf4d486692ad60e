/*
 * Checks Gathering Winds through host scripts: when Balira becomes ready to brief, how the
 * briefing starts the clock, how reports and the march end the quest, how time alone ends it, and
 * how the clue note and Harmattan's golem tree read its flags. Pledged and Briefed are layered
 * prefixes, the second adding two events to the first. Assertions often split the transcript at a
 * command's echo to compare what happened before and after it.
 */
using Xunit;

namespace VendavelRising.Tests
{
    /// <summary>Gathering Winds: readiness, Balira's briefing, her reports and the march, the clock, and the trees it reaches into.</summary>
    public class GatheringWindsTests
    {
        private const string Balira = "talk UNPC_BaliraWitch_Vendavel";
        private const string Pledged = "scene Chersonese_Dungeon1; event prirabex.vendavel.joined; event P2rqNERqN0O1RhkD1ff7_w; ";
        private const string Briefed = Pledged + "event 6ghZqSwPzU-ewQhngVT_1Q; event prirabex.vendavel.q2.clock; ";

        [Fact]
        public void Three_days_after_the_pledge_Balira_briefs_the_player_and_starts_the_clock()
        {
            // 71 hours and then 1 more put readiness just at the 72-hour mark. Balira is talked to
            // at both points, so her first talk must lack the briefing answer.
            string output = HostRun.Run(Pledged + "hours 71; " + Balira + "; hours 1; " + Balira + "; choose 1; choose 1; tick; journal; events q2");
            // The ready message must come after the echo of the last hour command, and the text
            // before it shows the early talk offered no briefing.
            int ready = output.IndexOf("General_ReadyQ1 sent");
            Assert.True(ready > output.IndexOf("> hours 1"), "ready only after 72 h");
            Assert.DoesNotContain("Crock said you wanted a word.", output.Substring(0, ready));
            Assert.Contains("  1. Crock said you wanted a word.", output);
            Assert.Contains("Gathering Winds: Balira's briefing given, the 40-day clock starts.", output);
            Assert.Contains("    [ ] In 40 days, the Vendavel marches on Cierzo.", output);
            Assert.Contains("prirabex.vendavel.q2.clock x1", output);
        }

        [Fact]
        public void Reports_are_offered_once_each_and_the_march_ends_the_quest()
        {
            // Both report flags are raised, so she offers reports. The Levant one is told, the
            // march is held with Not yet, and the third talk orders it.
            string output = HostRun.Run(Briefed + "event prirabex.vendavel.q2.schematicsgiven; event prirabex.vendavel.q2.lorddead; "
                + Balira + "; choose 1; choose Levant; " + Balira + "; choose Not yet; choose 1; " + Balira + "; choose Then we march; tick; journal; events q2");
            Assert.Contains("  1. Levant will arm us.\n  2. That is all.\n", output);
            Assert.Contains("This buys you time.", output);
            // Once told, the report is not offered again.
            Assert.Contains("> choose 1\nBalira: You have your orders, raider. The days are counted, so do not waste them.\n  1. That is all.\n", output);
            Assert.Contains("\"Not yet.\" Balira holds the march for the optional sections.", output);
            Assert.Contains("Gathering Winds completed with the march Balira ordered.", output);
            Assert.Contains("-88201 Gathering Winds: completed", output);
            Assert.Contains("prirabex.vendavel.q2.baliratold x1", output);
            Assert.Contains("prirabex.vendavel.q2.marched x1", output);
        }

        [Fact]
        public void Without_a_march_the_quest_ends_after_40_days_and_each_report_buys_ten_more()
        {
            // Only the infirmary report is told. 40 days plus the 10 it buys is 1200 hours, so the
            // quest is still open after 1190 hours and ends once 11 more make 1201.
            string output = HostRun.Run(Briefed + "event prirabex.vendavel.q2.infirmaryhealed; " + Balira + "; choose 1; choose wounded; "
                + "hours 1190; journal; hours 11; journal");
            // The split at the last hour command separates the still-open journal from the ended
            // one.
            int late = output.IndexOf("> hours 11");
            Assert.DoesNotContain("Gathering Winds ended", output.Substring(0, late));
            Assert.Contains("Gathering Winds ended with the 40 days.", output.Substring(late));
            Assert.Contains("-88201 Gathering Winds: failed", output.Substring(late));
            Assert.Contains("    [ ] The time is up. The Vendavel marches on Cierzo with what it has.", output);
            // An optional section never finished is ticked off at the end, like the main ones.
            Assert.Contains("    [x] The Montcalm Tribe was never won over.", output);
        }

        [Fact]
        public void The_clue_note_is_shown_to_a_briefed_member_who_read_the_timer_and_hidden_from_others()
        {
            // The two runs differ only by the extra event in the member run, and without it the
            // note stays switched off.
            string others = HostRun.Run("scene Berg; event prirabex.vendavel.joined; event prirabex.vendavel.q2.clock; talk InnNoticeBoard; objects FraticideNote");
            Assert.Contains("  Interactions/FraticideNote (off)", others);

            string member = HostRun.Run("scene Berg; event prirabex.vendavel.joined; event prirabex.vendavel.q2.clock; event kosJVi3DhU-qUk2s3_6C2Q; talk InnNoticeBoard; objects FraticideNote");
            Assert.Contains("Blood under the Sun: the clue is shown for a briefed member (scene Berg).", member);
            Assert.Contains("  Interactions/FraticideNote\n", member);
        }

        [Fact]
        public void The_golem_tree_reads_the_end_of_Gathering_Winds_as_the_first_quest_done_for_a_member()
        {
            // The keeper is asked three times: joined with the clock running, after the march
            // flag, and after two flags are cleared and the scene is reloaded.
            string output = HostRun.Run("scene Harmattan; event prirabex.vendavel.joined; event prirabex.vendavel.q2.clock; talk UNPC_GolemKeeper; "
                + "event prirabex.vendavel.q2.marched; talk UNPC_GolemKeeper; clear prirabex.vendavel.joined; scene Harmattan; clear dPxmTUXaSUK8K7ZFCDhBFQ; talk UNPC_GolemKeeper");
            // Both indexes point at command echoes, so the three substrings hold one keeper answer
            // each.
            int over = output.IndexOf("event prirabex.vendavel.q2.marched");
            int left = output.IndexOf("clear prirabex.vendavel.joined");
            Assert.Contains("Keeper: Come back when your own people trust you.", output.Substring(0, over));
            Assert.Contains("Harmattan's golem tree reads Gathering Winds' end as the first quest done", output);
            Assert.Contains("Keeper: You have proven yourself to your own people.", output.Substring(over, left - over));
            Assert.Contains("Keeper: Come back when your own people trust you.", output.Substring(left));
        }
    }
}
