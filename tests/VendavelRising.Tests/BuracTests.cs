/*
 * Drives Burac's part of Gathering Winds through the host's command script and checks the printed
 * transcript. Each test joins commands with "; " into one string, passes it to HostRun.Run and
 * matches lines in the output. The constants build on each other: Briefed sets the Cierzo scene
 * with the joined and q2 clock events, Burac opens his talk through the guard, and ToTheGate
 * reaches the fortress fight. A change to any of these strings therefore shifts every test that
 * uses it.
 */
using Xunit;

namespace VendavelRising.Tests
{
    /// <summary>Section 1 of Gathering Winds: Burac's questions, the ambush at the fortress gate and Cierzo's defense schematics.</summary>
    public class BuracTests
    {
        /// <summary>
        /// Every script in this class starts from here, so the member-only dialogue and the q2
        /// flags are in place before anyone is talked to.
        /// </summary>
        private const string Briefed = "scene CierzoNewTerrain; event prirabex.vendavel.joined; event prirabex.vendavel.q2.clock; ";
        // The town hall's door guard shows Burac at his desk.
        private const string Burac = "talk UNPC_TownHallGuard; talk UNPC_BuracCarillonA; ";
        // The answers are shuffled: each is picked by its words.
        private const string Right1 = "choose Gaberry; ", Wrong1 = "choose Holy Mission; ";
        /// <summary>
        /// Each Right/Wrong pair holds one question's two answers, and a test row takes one of each
        /// in question order.
        /// </summary>
        private const string Right2 = "choose Her husband; ", Wrong2 = "choose Cabal of Winds; ";
        /// <summary>
        /// The third question is the one that splits the middle outcomes: a right third answer
        /// after one or two wrong ones still earns a trip, while three wrong answers end in
        /// buracfailed.
        /// </summary>
        private const string Right3 = "choose with Eto; ", Wrong3 = "choose seaworthy ship; ";

        /// <summary>
        /// Rows trace the outcome by right answers: three right gives buracconvinced,
        /// right-wrong-right gives tripalone, and only the third right gives tripguards. None right
        /// gives buracfailed.
        /// </summary>
        [Theory]
        [InlineData(Right1 + Right2 + Right3, "prirabex.vendavel.q2.buracconvinced x1", "Take the key to Cierzo.")]
        [InlineData(Right1 + Wrong2 + Right3, "prirabex.vendavel.q2.tripalone x1", "Most of that rings true.")]
        [InlineData(Wrong1 + Wrong2 + Right3, "prirabex.vendavel.q2.tripguards x1", "You're either a fool or a liar.")]
        [InlineData(Wrong1 + Wrong2 + Wrong3, "prirabex.vendavel.q2.buracfailed x1", "Get out of my sight, before")]
        public void Buracs_questions_decide_how_he_goes_to_the_fortress(string answers, string outcome, string line)
        {
            // The first talk ends with Farewell, so his worry line is heard before the second talk
            // asks about the Vendavel and lies before the answers. The events q2 and inventory
            // commands then print the flags and items the assertions read.
            string output = HostRun.Run(Briefed + Burac + "choose Farewell; " + Burac + "choose Vendavel; choose Lie; " + answers + "events q2; inventory");
            Assert.Contains("Burac: Those bandits in the old fortress grow bolder every week.", output);
            // Once his worry is heard, his prompt line leads to the answers.
            Assert.Contains("> choose Vendavel\nBurac: The Vendavel again? Speak, then.\n  1. ", output);
            Assert.Contains(line, output);
            Assert.Contains(outcome, output);
            // Ties the key to the outcome both ways: the town key is in the inventory exactly when
            // the outcome is the convinced one, and absent for the other three rows.
            Assert.Equal(outcome.Contains("convinced"), output.Contains("5600029 Cierzo Town Key x1"));
        }

        /// <summary>
        /// Sets tripalone directly instead of answering the questions, then walks Burac out with
        /// Let's go. The ticks let his travel and the gate talk play out before a test strikes him.
        /// </summary>
        private const string ToTheGate = Briefed + "event prirabex.vendavel.q2.tripalone; " + Burac + "choose Vendavel; choose Let's go; tick 30; choose Nothing personal; tick 60; ";

        [Fact]
        public void The_ambush_won_leaves_Burac_dead_with_the_key_on_his_body_and_gone_from_Cierzo()
        {
            // A 500 hit and five ticks let him fall before his body is looted. The return to
            // Cierzo then checks that he is gone from his own talk and also from the guard's talk.
            string output = HostRun.Run(ToTheGate + "hit prirabex.vendavel.fight.burac 500; tick 5; loot prirabex.vendavel.fight.burac; events q2; "
                + "travel CierzoNewTerrain; tick 2; talk UNPC_BuracCarillonA; talk UNPC_TownHallGuard; objects UNPC_BuracCarillonA");
            // The fight takes place on the ChersoneseNewTerrain screen, which is loaded during the
            // walk from Cierzo.
            Assert.Contains("Scene ChersoneseNewTerrain loaded.", output);
            Assert.Contains("Burac: It always is, with traitors.", output);
            Assert.Contains("(screen) fades to black", output);
            Assert.Contains("Burac's ambush: 4 pre-built fighter(s) revealed on this screen.", output);
            Assert.Contains("Burac has fallen at the fortress: the key is on his body;", output);
            Assert.Matches("You search Burac: .*Cierzo Town Key", output);
            Assert.Contains("prirabex.vendavel.q2.buracdead x1", output);
            // After his death, the events listing holds no tripactive flag.
            Assert.DoesNotContain("prirabex.vendavel.q2.tripactive", output);
            // Burac's Cierzo NPC is not there, and stays hidden when the guard's talk switches him on.
            Assert.Contains("No one named UNPC_BuracCarillonA to talk to.", output);
            Assert.Contains("  UNPC_BuracCarillonA (off)", output);
        }

        [Fact]
        public void A_convinced_Burac_carries_no_key_to_the_fortress()
        {
            // Swaps the trip flag for tripguards and adds buracconvinced, which reads the key as
            // already handed over, so his body is searched without it.
            string output = HostRun.Run(ToTheGate.Replace("q2.tripalone", "q2.tripguards; event prirabex.vendavel.q2.buracconvinced")
                + "hit prirabex.vendavel.fight.burac 500; tick 5; loot prirabex.vendavel.fight.burac");
            Assert.Contains("Burac's ambush: Burac handed the key over in Cierzo; his body carries none.", output);
            Assert.Contains("Burac has fallen at the fortress: the key was handed over in Cierzo;", output);
            Assert.DoesNotMatch("You search Burac: .*Cierzo Town Key", output);
        }

        [Fact]
        public void The_ambush_lost_sends_Burac_home_angry()
        {
            // defeat loses the ambush instead of winning it. Back in Cierzo, Burac is alive and
            // hostile, and no buracdead flag is set.
            string output = HostRun.Run(ToTheGate + "defeat; events q2; travel CierzoNewTerrain; tick; " + Burac);
            Assert.Contains("Burac's ambush lost: section 1 fails (F1c); Burac goes home alive.", output);
            Assert.Contains("prirabex.vendavel.q2.ambushlost x1", output);
            Assert.DoesNotContain("prirabex.vendavel.q2.buracdead", output);
            Assert.Contains("Burac: You. You led me into a Vendavel trap", output);
        }

        [Fact]
        public void With_the_key_the_town_halls_schematics_are_taken_and_handed_to_Balira_who_lays_her_map()
        {
            // Giving the key item alone opens the vault. draws runs before and after the reader's
            // talk, so the map prop can be seen to vanish. The second load of the fortress scene,
            // after the hand-in, is what lays Balira's map.
            string output = HostRun.Run(Briefed + "give 5600029; tick 2; draws; talk VendavelSchematicsReader; tick; inventory; events q2; draws; "
                + "scene Chersonese_Dungeon1; tick; talk UNPC_BaliraWitch_Vendavel; choose About my orders; choose defense schematics; choose That is all; "
                + "inventory; events q2; scene Chersonese_Dungeon1; tick");
            Assert.Contains("Gathering Winds: the Cierzo Town Key is held; the vault can be searched.", output);
            Assert.Contains("  mdl_env_propMapAuraiA | mat_env_propMapAurai (schematics) | at (-390.86, -1510.19, 749.76)", output);
            Assert.Contains("  mdl_env_propFurnitureTableFancyA_LOD0 | mat_env_furnitureFancy | at (-390.86, -1511.09, 749.76)", output);
            Assert.Contains("Cierzo Defense Schematics: (You roll up the schematics and take them with you.)", output);
            Assert.Contains("prirabex.vendavel.q2.schematics x1", output);
            // Once taken, the map is no longer drawn on the desk.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "mdl_env_propMapAuraiA \\|"));
            // Balira takes them; her map is laid on the next visit to the fortress, not before.
            int handIn = output.IndexOf("> choose defense schematics");
            // The substring up to the hand-in's echo is everything before it: the schematics are
            // still held there, and her map is not yet laid.
            Assert.Contains("  -88210 Cierzo Defense Schematics x1", output.Substring(0, handIn));
            Assert.DoesNotContain("Balira's map of Cierzo", output.Substring(0, handIn));
            string after = output.Substring(handIn);
            Assert.Contains("Balira: ...The north wall's drain. Fools. That is our way in.", after);
            Assert.Contains("Schematics given to Balira: section 1 of Gathering Winds is done.", after);
            // After the hand-in, no inventory listing holds the item id.
            Assert.DoesNotContain("-88210", after);
            Assert.Contains("prirabex.vendavel.q2.schematicsgiven x1", after);
            Assert.Contains("Fortress: Balira's map of Cierzo lies on her table at (-10.96, 22.49, -8.59)", after);
        }

        [Fact]
        public void The_schematics_cannot_be_read_before_the_briefing()
        {
            // Without the q2 clock event, the reader is not present in the scene at all.
            string output = HostRun.Run("scene CierzoNewTerrain; event prirabex.vendavel.joined; tick 2; talk VendavelSchematicsReader");
            Assert.Contains("No one named VendavelSchematicsReader to talk to.", output);
        }

        [Fact]
        public void The_game_s_own_Vendavel_answer_is_hidden_from_members_only()
        {
            const string Answer = "I'll deal with the Vendavel for you.";
            // The same gate talk is run twice: once as an outsider, where the answer is offered,
            // and once as a joined member, where it is removed.
            Assert.Contains(Answer, HostRun.Run("scene CierzoNewTerrain; talk UNPC_BuracCarillonA_Gate"));
            Assert.DoesNotContain(Answer, HostRun.Run("scene CierzoNewTerrain; event prirabex.vendavel.joined; talk UNPC_BuracCarillonA_Gate"));
        }
    }
}
