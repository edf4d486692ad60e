/*
 * Scripts in Levant, Berg and at the Cabal of Wind Altar check the queen's task and the clues to
 * where the lord walks. They also check the choice to spare him, the fight and his flight, and
 * what follows: an arrest, a week's lockout, or guards who forget. Shared prefixes set the quest
 * events with event commands so that each test starts at its own step. Times and hours in the
 * scripts drive the sunset window and the lockout.
 */
using Xunit;

namespace VendavelRising.Tests
{
    /// <summary>Section 2: Levant's palace, Berg's guards and inn, the Whitcombes at the altar, the flight and the arrest.</summary>
    public class LevantTests
    {
        /// <summary>
        /// Joined plus the quest's clock event: enough for Cyrene and the guards to treat the
        /// player as briefed.
        /// </summary>
        private const string Briefed = "event prirabex.vendavel.joined; event prirabex.vendavel.q2.clock; ";
        /// <summary>
        /// Builds on Briefed with the queen's task and the lord's location already set, so the
        /// altar tests skip every talk before it.
        /// </summary>
        private const string Tasked = Briefed + "event prirabex.vendavel.q2.queen; event prirabex.vendavel.q2.located; ";
        // By the altar at sunset, until the pair stands and their fighters wait hidden.
        private const string AtTheAltar = "scene Berg; " + Tasked + "goto 1160 5 1370; time 17.6; wait 7; ";
        /// <summary>
        /// Choices can name an option by its text, as in the parentheses here, rather than by
        /// number. The wait passes game time before the hits that follow.
        /// </summary>
        private const string Draw = "talk Lord Edmund Whitcombe; choose 1; choose 1; choose (Draw your weapon); wait 3; ";

        [Fact]
        public void Cyrene_sends_the_player_to_the_queen_who_gives_the_task()
        {
            // The queen is talked to three times: before Cyrene, to show she has no offer; after
            // Cyrene, to take the task; and after the task, to show her refusal.
            string output = HostRun.Run("scene Levant; " + Briefed + "talk UNPC_Calixa; talk UNPC_Cyrene; choose 1; "
                + "talk UNPC_Calixa; choose 1; choose 1; choose 1; talk UNPC_Calixa; events q2");
            // Before Cyrene has sent the player the queen has no offer.
            Assert.Contains("Calixa: You stand before the Queen of Levant. Speak.\n  1. I'll take my leave.", output);
            Assert.Contains("Gathering Winds: Cyrene sends the player to Queen Calixa.", output);
            Assert.Contains("Gathering Winds: Queen Calixa wants Lord Edmund Whitcombe dead.", output);
            Assert.Contains("Calixa: You should not be here. I asked one thing of you, and it is not yet done.", output);
            Assert.Contains("prirabex.vendavel.q2.cyrene x1", output);
            Assert.Contains("prirabex.vendavel.q2.queen x1", output);
        }

        [Fact]
        public void The_guards_courier_lie_and_the_inn_gossip_tell_where_the_lord_walks()
        {
            // The guard is talked to again after the courier lie, which shows that the answer is
            // no longer offered.
            string guard = HostRun.Run("scene Berg; " + Briefed + "event prirabex.vendavel.q2.queen; goto 1152 0 1300; "
                + "talk HumanSNPC_BergGuard (1); choose 1; choose A courier; talk HumanSNPC_BergGuard (1); choose 1; events q2");
            Assert.Contains("Guard: Then try the <color=#00CCFF><b>Cabal of Wind Altar</b></color>.", guard);
            Assert.Contains("prirabex.vendavel.q2.guard1 x1", guard);
            Assert.Contains("prirabex.vendavel.q2.located x1", guard);
            // Once told, the answer is no longer offered.
            Assert.Contains("> choose 1\nGuard: Quiet enough, for now.", guard);

            // The innkeeper is talked to twice, but Single asserts the gossip appears only once;
            // the second talk gives his plain greeting.
            string inn = HostRun.Run("scene Berg; " + Briefed + "event prirabex.vendavel.q2.queen; talk UNPC_InnKeeper; talk UNPC_InnKeeper; events q2");
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(inn, "Innkeeper: Did you hear\\? Lord Whitcombe"));
            Assert.Contains("Innkeeper: You look tired, friend. Sit a while.", inn);
            Assert.Contains("prirabex.vendavel.q2.overheard x1", inn);
            Assert.Contains("prirabex.vendavel.q2.located x1", inn);
        }

        [Fact]
        public void A_lie_other_than_the_couriers_tells_nothing()
        {
            // Same path as the courier test but with a different lie: guard1 is still recorded
            // while located never is.
            string output = HostRun.Run("scene Berg; " + Briefed + "event prirabex.vendavel.q2.queen; goto 1152 0 1300; "
                + "talk HumanSNPC_BergGuard (1); choose 1; choose owes money; events q2");
            Assert.Contains("Guard: Is that a threat? Move along", output);
            Assert.Contains("prirabex.vendavel.q2.guard1 x1", output);
            Assert.DoesNotContain("q2.located", output);
        }

        [Fact]
        public void The_lord_keeps_his_life_for_200_silver()
        {
            // Choosing the deal and keeping his word ends at 200 silver in the inventory and the
            // spared event.
            string output = HostRun.Run(AtTheAltar + "talk Lord Edmund Whitcombe; choose 1; choose 1; choose Deal; choose Keep your word; wait 2; inventory; events q2");
            Assert.Contains("Gathering Winds: Lord Whitcombe and Mirela stand by the Cabal of Wind Altar on this screen.", output);
            Assert.Contains("Mirela Whitcombe: Please... we've done nothing to you.", output);
            Assert.Contains("  Silver: 200", output);
            Assert.Contains("prirabex.vendavel.q2.spared x1", output);
        }

        [Fact]
        public void Outside_the_sunset_hour_nobody_stands_at_the_altar()
        {
            // Same as AtTheAltar except the time is 19 instead of 17.6, so after the same wait
            // nobody is there to talk to.
            string output = HostRun.Run("scene Berg; " + Tasked + "goto 1160 5 1370; time 19; wait 7; talk Lord Edmund Whitcombe");
            Assert.Contains("No one named Lord Edmund Whitcombe to talk to.", output);
        }

        [Fact]
        public void The_flight_is_won_by_killing_both_and_the_queen_forgets_after_the_reward()
        {
            // Both are hit for 50 before the lord can reach the guard. Afterwards one more event
            // is raised and two ticks pass before the events listing, where calixaforgets must
            // appear.
            string output = HostRun.Run(AtTheAltar + Draw + "hit Lord Edmund Whitcombe 50; hit Mirela Whitcombe 50; wait 4; "
                + "event dFHmqMB8fEuUB0qRW-aMyg; tick 2; events q2");
            Assert.Contains("Lord Edmund Whitcombe gains Panic.", output);
            // The pair stands in Berg's own poses; the fighters wear their templates' looks, Mirela her dress on the body slot.
            Assert.DoesNotContain("not loaded here", output);
            Assert.Contains("Gathering Winds: Mirela Whitcombe revealed (looks: Female, skin 1, head 4, hair 13).", output);
            Assert.Contains("Gathering Winds: Mirela's dress visual reloaded on this screen (reveal;", output);
            Assert.Contains("Gathering Winds: Lord Edmund Whitcombe runs to the guard down the slope", output);
            Assert.Contains("Gathering Winds: the fight is over (lord dead, Mirela dead).", output);
            Assert.Contains("prirabex.vendavel.q2.attacked x1", output);
            Assert.Contains("prirabex.vendavel.q2.lorddead x1", output);
            Assert.Contains("prirabex.vendavel.q2.fightover x1", output);
            // No witness lived and no guard was asked: nobody comes to arrest.
            Assert.DoesNotContain("caught", output);
            Assert.Contains("prirabex.vendavel.q2.calixaforgets x1", output);
        }

        [Fact]
        public void The_lord_who_reaches_the_guard_has_the_player_arrested_and_kept_out_of_Berg_for_a_week()
        {
            // Only Mirela is hit, and the 30 wait lets the lord reach the guard. The travel
            // attempts then fall at 0 h and 167 h after the arrest, both refused, and at 168 h,
            // the first one inside Berg.
            string output = HostRun.Run(AtTheAltar + Draw + "hit Mirela Whitcombe 50; wait 30; choose (Run away); wait 3; events q2; "
                + "travel Berg; hours 167; travel Berg; hours 1; travel Berg");
            Assert.Contains("Gathering Winds: Lord Edmund Whitcombe got away (reached the guard down the slope).", output);
            Assert.Contains("Lord Edmund Whitcombe: That's them! They murdered my wife!", output);
            Assert.Contains("Berg's Guard: In the name of the Chamberlords, you're under arrest for the murder of Lady Whitcombe!", output);
            Assert.Contains("Scene Emercar loaded.", output);
            // The lord stands as a witness in a pose Berg has loaded.
            Assert.DoesNotContain("not loaded here", output);
            Assert.Contains("prirabex.vendavel.q2.lordescaped x1", output);
            Assert.Contains("prirabex.vendavel.q2.recognized x1", output);
            Assert.Contains("prirabex.vendavel.q2.lockout x1", output);
            // Turned away twice within the week, let in after it.
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(output, "\\(notification\\) Berg's guards turn you away").Count);
            // The two loads are the opening scene command and the final travel at 168 h. The two
            // refused travels load nothing.
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(output, "Scene Berg loaded").Count);
        }

        [Fact]
        public void Time_away_after_leaving_mid_fight_adds_up_until_the_guards_forget()
        {
            // The first trip away lasts 100 h, which awayhours records as x100 without the guards
            // forgetting. The second trip adds 70, and back in Berg the total of 100 + 70 = 170 h
            // is reported and forgotten is set.
            string output = HostRun.Run(AtTheAltar + Draw + "hit Lord Edmund Whitcombe 50; travel Emercar; hours 100; travel Berg; wait 1; "
                + "events awayhours; travel Emercar; hours 70; travel Berg; wait 4; events q2");
            Assert.Contains("Gathering Winds: the players left Berg during the fight; whoever lived got away.", output);
            Assert.Contains("prirabex.vendavel.q2.awayhours x100", output);
            Assert.Contains("Gathering Winds: back in Berg after 170 h away in all: the guards have forgotten you.", output);
            Assert.Contains("prirabex.vendavel.q2.forgotten x1", output);
            Assert.DoesNotContain("caught", output);
        }
    }
}
