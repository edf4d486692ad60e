/*
 * Runs VendavelEvents against a real QuestEventManager to check the event rules it relies on. The
 * static constructor sets up the log, the manager, the registered events and one more vanilla
 * event once for the class, before any test. Both tests then share that state.
 */
using BepInEx.Logging;
using SideLoader;
using UnityEngine;
using Xunit;

namespace VendavelRising.Tests
{
    /// <summary>The quest-event rules every job rests on, against the game's event manager.</summary>
    [Collection("plug-in state")]
    public class VendavelEventsTests
    {
        /// <summary>
        /// The manager must exist before Register is called.
        /// </summary>
        static VendavelEventsTests()
        {
            VendavelRisingPlugin.Log = new ManualLogSource("Vendavel Rising");
            new GameObject("Global").AddComponent<QuestEventManager>();
            VendavelEvents.Register();
            // Creates one more quest event marked vanilla before the tests run.
            CustomQuests.CreateQuestEvent("bjVloYMQxk6KXx0gph2A1Q", false, false, false, "vanilla", "Faction chosen", "");
        }

        [Fact]
        public void Set_leaves_a_stacked_event_alone_and_a_stack_of_zero_clears_it()
        {
            // Set must not overwrite the stack of 5 already there.
            VendavelEvents.SetStack("prirabex.vendavel.q2.awayhours", 5);
            VendavelEvents.Set("prirabex.vendavel.q2.awayhours");
            Assert.Equal(5, VendavelEvents.Stack("prirabex.vendavel.q2.awayhours"));

            // A stack of 0 removes the event, so Has returns false.
            VendavelEvents.SetStack("prirabex.vendavel.q2.awayhours", 0);
            Assert.False(VendavelEvents.Has("prirabex.vendavel.q2.awayhours"));
        }

        [Fact]
        public void Joining_makes_a_member_who_can_no_longer_join()
        {
            // Passes only while no test has joined first, since the state is shared.
            Assert.True(VendavelEvents.CanJoin());
            VendavelEvents.Join();
            Assert.True(VendavelEvents.IsMember());
            Assert.False(VendavelEvents.CanJoin());
        }
    }
}
