/*
 * Checks the fortress infirmary and armory from a briefed start. Revisit leaves the fortress and
 * comes back, because the healed raiders and the armory's steel are laid only when the scene loads
 * again.
 */
using Xunit;

namespace VendavelRising.Tests
{
    /// <summary>Section 4 in the fortress: the nurse's errand, the healed raiders, and the armory's steel.</summary>
    public class InfirmaryTests
    {
        /// <summary>
        /// The tick after the clock event lets the fortress scene's setup run before the first
        /// command that follows.
        /// </summary>
        private const string Briefed = "scene Chersonese_Dungeon1; event prirabex.vendavel.joined; event prirabex.vendavel.q2.clock; tick; ";
        private const string Revisit = "travel ChersoneseNewTerrain; travel Chersonese_Dungeon1; tick 2; ";

        [Fact]
        public void The_nurse_asks_for_supplies_gives_her_recipe_once_and_the_healed_are_back_on_the_next_visit()
        {
            // The first choose 1 takes her errand, the two items are then given three each, and
            // the second talk's choose 1 hands them in for the recipe.
            string output = HostRun.Run(Briefed + "talk UNPC_Nurse_Vendavel; choose 1; give 4400010 3; give 4300010 3; "
                + "talk UNPC_Nurse_Vendavel; choose 1; inventory; events q2; " + Revisit + "objects Sleeping");
            Assert.Contains("I need <b>3 Bandages</b> and <b>3 Life Potions</b>", output);
            Assert.Contains("Nurse: There. Brew your own and stop bothering me.\n(notification) Received Life Potion recipe.", output);
            // Right after she asks, the hand-in is not offered without the supplies.
            Assert.Contains("(section 4).\n  1. I'm still looking.\n>", output);
            Assert.Contains("> inventory\n  Silver: 0\n  5700110 Life Potion recipe x1\n>", output);
            Assert.Contains("prirabex.vendavel.q2.infirmaryhealed x1", output);
            Assert.Contains("the healed are back on duty on this screen (5 of 5 figures; 3 of 3 props at Crock's table (2 chairs, healed2's bowl); healed4's cup in her hand)", output);
            Assert.Contains("the infirmary's beds are empty (3 patient(s) gone", output);
            Assert.Contains("  AISquadManagerStructure/SNPC/UNPC_SleepingGuy_Vendavel (2)\n", output);

            // A second run starts with the event of that id already raised, and the recipe is then
            // neither spoken of nor given.
            string again = HostRun.Run(Briefed + "event h2SqdY-t3kW5coDMNsCJaQ; talk UNPC_Nurse_Vendavel; choose 1");
            Assert.DoesNotContain("Brew your own", again);
            Assert.DoesNotContain("Received Life Potion recipe", again);
        }

        [Fact]
        public void The_armory_trades_its_iron_for_steel_once_due_and_keeps_it()
        {
            // Both flags are raised, then the fortress is left and entered twice: the first return
            // swaps iron for steel and the second checks that it stays.
            string output = HostRun.Run(Briefed + "event prirabex.vendavel.q2.lorddead; event prirabex.vendavel.q2.marched; "
                + Revisit + "objects Armory-Mercy-Items/; objects _CannonPistol; " + Revisit);
            Assert.Contains("Levant's steel in the armory (first time): 5 iron piece(s) removed, 8 of 8 takeable pieces laid.", output);
            Assert.Contains("the armory's display: 12 of 12 pieces, the Master Desert Tunic on the armour stand (1 part(s) shown", output);
            // Nothing is listed under the first objects command, while the pistol piece is still
            // listed under the second.
            Assert.Contains("> objects Armory-Mercy-Items/\n> objects _CannonPistol\n  5110110_CannonPistol\n", output);
            Assert.Contains("the armory keeps its steel (8 of 8 takeable pieces still in place).", output);
        }
    }
}
