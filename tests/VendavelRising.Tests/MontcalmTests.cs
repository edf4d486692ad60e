/*
 * Scripts in Montcalm's fort check Rastarte's duel for a member who has joined and been briefed.
 * The two choices in the talk pick the duel variant, and damage commands push either side to its
 * threshold. Being at the throne spot decides whether a player at 10% health is held and loses.
 * The checks also cover leaving mid-duel, which cancels the duel, and a member without the
 * briefing, who finds the fort hostile.
 */
using Xunit;

namespace VendavelRising.Tests
{
    /// <summary>Section 3 in Montcalm's fort: the peace, Rastarte's talk and his duel, played by a briefed member.</summary>
    public class MontcalmTests
    {
        /// <summary>
        /// The q2.clock event is what makes the fort peaceful; the unbriefed test leaves it out and
        /// finds no Rastarte.
        /// </summary>
        private const string Briefed = "scene Chersonese_Dungeon9; event prirabex.vendavel.joined; event prirabex.vendavel.q2.clock; tick; ";
        /// <summary>
        /// Places the player at the throne spot. Only there is a player held at 10% and made to
        /// lose, as the test that leaves this out shows.
        /// </summary>
        private const string AtTheThrone = "goto 857.7 43.35 1842.1; ";
        /// <summary>
        /// Opens Rastarte's talk as far as the choices that pick the duel variant.
        /// </summary>
        private const string Talk = "talk UNPC_RamzaA; choose 1; choose 1; ";

        [Fact]
        public void Beating_Rastarte_to_ten_percent_wins_the_duel_and_the_council_hears_his_last_words()
        {
            // Two choices of 1 pick the normal, confused variant with two punches. Hits of 60 and
            // then 130 leave him at health 20, which ends the duel; the wait of 8 lets the council
            // and his last words play out.
            string output = HostRun.Run(Briefed + AtTheThrone + Talk + "choose 1; choose 1; wait 3; "
                + "hit Rastarte 60; wait 1; hit Rastarte 130; wait 8; characters; events q2");
            Assert.Contains("Montcalm: the fort is peaceful for the Vendavel", output);
            Assert.Contains("Montcalm: Rastarte's duel chosen: normal, confused (two punches).", output);
            Assert.Contains("Montcalm: the throne room is shut (grate at (853.1, 43.3, 1826.2)).", output);
            Assert.Contains("Montcalm: Rastarte's combat AI set on 1 combat state(s)", output);
            Assert.Contains("Montcalm: Rastarte's fighter knows Rastarte's Thrust.", output);
            Assert.Contains("Montcalm: Rastarte is disoriented for the duel (600 s).", output);
            Assert.Contains("Montcalm: Rastarte uses Rastarte's Thrust on Player (", output);
            Assert.Contains("Montcalm: at 75% health a ghost rises beside Rastarte", output);
            Assert.Contains("You hit Rastarte: health 20.", output);
            Assert.Contains("Montcalm: the council of three rises around Rastarte (the first ghost and two more).", output);
            Assert.Contains("Montcalm: Rastarte sits where he fell among the council", output);
            Assert.Contains("Rastarte: ...They're here. I hear them. They're laughing, Vendavel.\n", output);
            Assert.Contains("Rastarte: One of them will march with you.", output);
            Assert.Contains("NewGhostOneHandedAlly [prirabex.vendavel.ghost.c] Player", output);
            Assert.Contains("prirabex.vendavel.q2.montcalmwon x1", output);
        }

        [Fact]
        public void Held_at_ten_percent_the_player_loses_and_a_standing_Rastarte_sends_him_off()
        {
            // Choice 2 picks the stronger variant. At the throne his blow stops the player at
            // health 10 and he wins, after which a standing Rastarte is built and the throne
            // figure can no longer be talked to.
            string output = HostRun.Run(Briefed + AtTheThrone + Talk + "choose 2; wait 3; hurt Rastarte 95; wait 8; talk UNPC_RamzaA; characters; events q2");
            Assert.Contains("Montcalm: Rastarte's duel chosen: stronger (no punch).", output);
            Assert.Contains("Rastarte hits you: health 10.", output);
            Assert.Contains("Montcalm: Player is down to 10% health; Rastarte wins the duel", output);
            Assert.Contains("Rastarte built from UNPC_RamzaA", output);
            Assert.Contains("Rastarte: You hit like a merchant.", output);
            // The throne figure's talk is off while the standing Rastarte is there.
            Assert.Contains("No one named UNPC_RamzaA to talk to.", output);
            // Only the text after the last characters listing is searched, so a fighter listed
            // earlier in the script does not count.
            Assert.DoesNotContain("[prirabex.vendavel.fight.rastarte]", output.Substring(output.LastIndexOf("> characters")));
            Assert.Contains("prirabex.vendavel.q2.montcalmfailed x1", output);
        }

        [Fact]
        public void One_punch_chooses_the_second_variant_and_leaving_mid_duel_offers_the_talk_again()
        {
            // Choices 1 then 2 pick the one-punch variant, and duelvariant's stack of 2 records
            // it. The trip away and back cancels the duel, so the script has to end on the talk's
            // opening offer. The carriage returns are stripped before EndsWith.
            string output = HostRun.Run(Briefed + Talk + "choose 1; choose 2; events duel; wait 3; "
                + "travel ChersoneseNewTerrain; tick; travel Chersonese_Dungeon9; tick; talk UNPC_RamzaA");
            Assert.Contains("Montcalm: Rastarte's duel chosen: normal (one punch).", output);
            Assert.Contains("prirabex.vendavel.q2.duelvariant x2", output);
            Assert.Contains("Montcalm: the players left during Rastarte's duel; cancelled (talk to him again).", output);
            Assert.EndsWith("  1. I come from the Vendavel. We march on Cierzo, and we want the Montcalm with us.\n  2. Farewell.\n> quit\n", output.Replace("\r", ""));
        }

        [Fact]
        public void A_member_not_yet_briefed_finds_the_fort_hostile_and_no_Rastarte_to_talk_to()
        {
            // Joined but without q2.clock: the fort stays hostile and UNPC_RamzaA cannot be talked
            // to.
            string output = HostRun.Run("scene Chersonese_Dungeon9; event prirabex.vendavel.joined; tick; talk UNPC_RamzaA");
            Assert.DoesNotContain("the fort is peaceful", output);
            Assert.Contains("No one named UNPC_RamzaA to talk to.", output);
        }

        [Fact]
        public void A_player_away_from_the_spot_is_not_held_and_does_not_lose()
        {
            // Same blow as the losing test but away from the throne spot: health goes on down to 5
            // and montcalmfailed is never set.
            string output = HostRun.Run(Briefed + Talk + "choose 2; wait 3; hurt Rastarte 95; events q2");
            Assert.Contains("Rastarte hits you: health 5.", output);
            Assert.DoesNotContain("montcalmfailed", output);
        }
    }
}
