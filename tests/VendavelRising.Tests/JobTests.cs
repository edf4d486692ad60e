/*
 * Runs single jobs of the plugin through the host as a player would. These cover start-up across
 * every scene, the armory door, fortress bandits turned into allies and the config switch for
 * scene diagnostics. The last test reuses one folder across two runs, so the config written by the
 * first run is edited before the second reads it.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace VendavelRising.Tests
{
    /// <summary>Each job, driven through the host as a player would.</summary>
    public class JobTests
    {
        [Fact]
        public void Start_loads_the_plugin_its_pack_and_quests_and_every_scene_runs()
        {
            // Loads each scene in turn with fifty ticks, then checks the registration counts and
            // that no exception or error line printed.
            string output = HostRun.Run("scene ChersoneseNewTerrain; tick 50; scene Chersonese_Dungeon1; tick 50; scene Chersonese_Dungeon9; tick 50; scene CierzoNewTerrain; tick 50; scene Berg; tick 50");
            Assert.Contains("[Message:Vendavel Rising] Registered 75 quest events", output);
            Assert.Contains("[Message:Vendavel Rising] Item -88210 'Cierzo Defense Schematics' loaded from the pack.", output);
            Assert.Contains("[Message:Vendavel Rising] Quest -88200 'Initiation' built (10 journal lines).", output);
            Assert.Contains("[Message:Vendavel Rising] Quest -88201 'Gathering Winds' built (44 journal lines).", output);
            Assert.Contains("Scene Berg loaded.", output);
            Assert.DoesNotContain("Exception", output);
            Assert.DoesNotContain("[Error:", output);
        }

        [Fact]
        public void Armory_door_opens_for_members_only()
        {
            string outsider = HostRun.Run("scene Chersonese_Dungeon1; tick 3; objects ArmoryDoor/");
            Assert.DoesNotContain("armory is open", outsider);
            Assert.DoesNotContain("(off)", outsider);

            // A joined member switches off the door's two parts, which the outsider run shows are
            // otherwise on.
            string member = HostRun.Run("scene Chersonese_Dungeon1; event prirabex.vendavel.joined; tick; objects ArmoryDoor/");
            Assert.Contains("Fortress: the armory is open to members (its door and the door's talk switched off, 2 part(s)).", member);
            Assert.Contains("ArmoryDoor/mdl_env_dungeonCastleDoorD_c (2) (off)", member);
            Assert.Contains("ArmoryDoor/UNPC_DefEd_VendavelArmoryDoor (off)", member);
        }

        [Fact]
        public void Fortress_bandits_become_allies_that_ignore_players_hits()
        {
            // bandit.fort.a is hit twice, yet friendly fire is logged once. bandit.camp.c is not a
            // fortress bandit and turns on the player.
            string output = HostRun.Run("scene ChersoneseNewTerrain; event prirabex.vendavel.joined; tick 2; hit bandit.fort.a 5; hit bandit.fort.a 5; hit bandit.camp.c 5; characters");
            Assert.Contains("Vendavel ally: Bandit (bandit.fort.a) now fights on the players' side.", output);
            Assert.DoesNotContain("(bandit.camp.c) now fights", output);
            Assert.Single(Regex.Matches(output, "Friendly fire: Bandit \\(bandit.fort.a\\)"));
            // The transcript up to the camp hit shows that no fortress bandit turned on the
            // player.
            Assert.DoesNotContain("Bandit turns on Player", output.Substring(0, output.IndexOf("hit bandit.camp.c")));
            Assert.Contains("Bandit turns on Player", output);
        }

        [Fact]
        public void Scene_diagnostics_switched_off_in_the_config_hides_info_lines()
        {
            // An empty script in a fresh folder makes the host write its config, which is edited
            // before the second run in the same folder.
            string folder = HostRun.NewFolder();
            HostRun.Run("", folder);
            string config = Path.Combine(folder, "BepInEx", "config", "prirabex.vendavelrising.cfg");
            Assert.Contains("Scene diagnostics = true", File.ReadAllText(config));
            File.WriteAllText(config, File.ReadAllText(config).Replace("Scene diagnostics = true", "Scene diagnostics = false"));

            // The same script that shows the armory line as a member now prints nothing of it, and
            // the edited setting is still false afterwards.
            string output = HostRun.Run("scene Chersonese_Dungeon1; event prirabex.vendavel.joined; tick", folder);
            Assert.DoesNotContain("armory is open", output);
            Assert.Contains("Scene diagnostics = false", File.ReadAllText(config));
        }
    }
}
