/*
 * Checks that SceneLog.Info stays silent when the scene-diagnostics setting is off while
 * SceneLog.Warn still writes, tagged [HOST]. Logger.Listener collects the lines in a list.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Xunit;

namespace VendavelRising.Tests
{
    /// <summary>
    /// Shares the plug-in state collection with the events tests, so the two classes never run at
    /// the same time.
    /// </summary>
    [Collection("plug-in state")]
    public class SceneLogTests
    {
        [Fact]
        public void Switched_off_it_still_writes_warnings()
        {
            var lines = new List<string>();
            Logger.Listener = lines.Add;
            VendavelRisingPlugin.Log = new ManualLogSource("Vendavel Rising");
            // Bound with a default of false in a fresh temporary config file, so the setting is
            // off.
            SceneLog.Enabled = new ConfigFile(System.IO.Path.GetTempFileName(), false).Bind("Diagnostics", "Scene diagnostics", false);

            SceneLog.Info("an info line");
            SceneLog.Warn("a warning");

            // The info line is dropped and only the warning arrives.
            Assert.Equal(new[] { "[Warning:Vendavel Rising] [HOST] a warning" }, lines);
        }
    }
}
