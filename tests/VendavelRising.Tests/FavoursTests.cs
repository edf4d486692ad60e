/*
 * Checks the two Initiation favours, Balira's letter for the hermit and Rospa's demand for goods
 * or silver, and the lockout of the game's own Vendavel quest for joined members. Most tests pass
 * one script to HostRun.Run and match the transcript. The lie test needs an answer whose position
 * varies, so it uses RunChoosing instead. RunChoosing runs the host itself, reads output up to a
 * marker line, picks the number of the wanted answer and then finishes the script.
 */
using System.Diagnostics;
using System.Linq;
using System.Text;
using Xunit;

namespace VendavelRising.Tests
{
    /// <summary>Balira's and Rospa's favours, the hermit's letter, and the game's own faction quest locked out.</summary>
    public class FavoursTests
    {
        private const string Balira = "talk UNPC_BaliraWitch_Vendavel";
        private const string Rospa = "talk UNPC_Rospa_Vendavel";
        private const string Hermit = "talk UNPC_Hermit_Cierzo";
        private const string Rissa = "talk UNPC_Rissa_Cierzo";
        /// <summary>
        /// Raising crockmet directly skips the earlier steps, so Balira and Rospa offer their
        /// favours from the first talk.
        /// </summary>
        private const string Recruit = "scene Chersonese_Dungeon1; event prirabex.vendavel.init.crockmet";

        [Fact]
        public void Balira_votes_for_the_hermits_words()
        {
            // The hermit is talked to three times: before her favour is asked, when his choice 2
            // takes the letter, and after he has read it. Only the middle talk may offer the
            // letter line.
            string output = HostRun.Run(Recruit + "; scene ChersoneseNewTerrain; " + Hermit + "; scene Chersonese_Dungeon1; "
                + Balira + "; choose 2; choose 1; scene ChersoneseNewTerrain; " + Hermit + "; choose 2; " + Hermit + "; "
                + "scene Chersonese_Dungeon1; " + Balira + "; choose 2; choose 1; events prirabex.vendavel.init.");
            // The letter answer shows once, while her favour is asked and the letter not yet read.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "Balira asked me to bring you a letter."));
            Assert.Contains("  2. Crock sent me. I want to join the Vendavel.", output);
            Assert.Contains("[Message:Vendavel Rising] The hermit has read Balira's letter.", output);
            // Once the letter is read, her list offers the hermit's words as 1 and a way out as 2,
            // and the final choose 1 picks his words.
            Assert.Contains("  1. He said that what was twisted can still be set straight, and that the Inside Wind remembers who she was.\n  2. I have not been there yet.\n", output);
            Assert.Contains("Balira's favour done with the hermit's words.", output);
            Assert.Contains("prirabex.vendavel.init.baliraasked x1", output);
            Assert.Contains("prirabex.vendavel.init.hermitread x1", output);
            Assert.Contains("prirabex.vendavel.init.baliradone x1", output);
        }

        [Fact]
        public void Balira_catches_a_wrong_lie()
        {
            // The lies are shuffled, so the wrong one is picked by its printed number.
            string output = RunChoosing(Recruit + "; " + Balira + "; choose 2; choose 1; " + Balira + "; choose 2",
                "(Lie) He said the Winds judged you long ago", "events prirabex.vendavel.init.");
            Assert.Contains("[Message:Vendavel Rising] Balira caught a lie: Initiation fails (F2).", output);
            Assert.Contains("prirabex.vendavel.init.liecaught x1", output);
            Assert.DoesNotContain("baliradone", output);
        }

        [Fact]
        public void Rospa_buys_Brand_for_600_silver()
        {
            // The first talk has empty hands and shows only the way out. The item is given next,
            // so the second talk offers the sale.
            string output = HostRun.Run(Recruit + "; " + Rospa + "; choose 2; give 2000150; " + Rospa + "; choose 2; choose 1; "
                + "inventory; events prirabex.vendavel.init.rospa");
            // Without goods only the way out is offered.
            Assert.Contains("Good steel can be bought, when a sword cannot be found.\n  1. I will be back.\n", output);
            Assert.Contains("  1. (Sell him Brand for 600 silver)\n  2. I will be back.\n", output);
            Assert.Contains("Rospa's favour done by Player: Brand sold for 600 silver.", output);
            Assert.Contains("> inventory\n  Silver: 600\n>", output);
            Assert.Contains("prirabex.vendavel.init.rospaasked x1", output);
            Assert.Contains("prirabex.vendavel.init.rospadone x1", output);
            // The rospagift count records which gift paid the favour: 3 for the sale here, 2 for
            // silver and 1 for the sword, as the tests below check.
            Assert.Contains("prirabex.vendavel.init.rospagift x3", output);
        }

        [Fact]
        public void Rospa_takes_300_silver_and_not_less()
        {
            // 299 silver is one short, so the second talk offers only the way out. One more silver
            // makes exactly 300, which is taken whole and leaves 0.
            string output = HostRun.Run(Recruit + "; " + Rospa + "; choose 2; money 299; " + Rospa + "; choose 2; choose 1; "
                + "money 1; " + Rospa + "; choose 2; choose 1; inventory; events prirabex.vendavel.init.rospagift");
            Assert.Contains("Rospa does not wait forever.\n  1. I will be back.\n", output);
            Assert.Contains("Rospa's favour done by Player: 300 silver given.", output);
            Assert.Contains("> inventory\n  Silver: 0\n>", output);
            Assert.Contains("prirabex.vendavel.init.rospagift x2", output);
        }

        [Fact]
        public void Rospa_takes_the_rusted_sword()
        {
            // The sword earns nothing, so the silver stays at 0 after the favour.
            string output = HostRun.Run(Recruit + "; " + Rospa + "; choose 2; give 2000151; " + Rospa + "; choose 2; choose 1; "
                + "inventory; events prirabex.vendavel.init.rospagift");
            Assert.Contains("Rospa's favour done by Player: the Strange Rusted Sword given.", output);
            Assert.Contains("> inventory\n  Silver: 0\n>", output);
            Assert.Contains("prirabex.vendavel.init.rospagift x1", output);
        }

        [Fact]
        public void The_games_own_faction_quest_and_Rissas_warning_stay_for_outsiders_only()
        {
            // The event with that id, thirty hours passing and the quest command set up the quest
            // and Rissa's warning in the same order for both runs.
            const string Warned = "event -vFSY-MNoUuLH1XXBkcqvQ; hours 30; quest 7011004; " + Rissa;
            string outsider = HostRun.Run("scene CierzoNewTerrain; " + Warned);
            Assert.Contains("(notification) New quest: The Vendavel's own quest.", outsider);
            Assert.Contains("Rissa: The Vendavel have had their time.", outsider);

            // The member run differs only by the joined event: the quest is refused by its id and
            // Rissa speaks her later line.
            string member = HostRun.Run("scene CierzoNewTerrain; event prirabex.vendavel.joined; " + Warned);
            Assert.Contains("[Message:Vendavel Rising] Vanilla's Vendavel quest (7011004) refused: the player is a Vendavel member.", member);
            Assert.DoesNotContain("New quest", member);
            Assert.Contains("Rissa: Remember what I told you about the Vendavel.", member);
        }

        /// <summary>
        /// Types the commands, then chooses the printed answer that starts with the text, then the last command;
        /// returns what the host printed.
        /// </summary>
        private static string RunChoosing(string commands, string answer, string last)
        {
            // Runs the host directly in a fresh folder with both streams redirected, because the
            // choice number is known only after reading the output.
            var start = new ProcessStartInfo("dotnet", "\"" + HostRun.HostDll + "\"")
            {
                WorkingDirectory = HostRun.NewFolder(),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            var output = new StringBuilder();
            using (Process p = Process.Start(start))
            {
                // A tick after the commands marks where their output ends.
                p.StandardInput.Write(commands.Replace("; ", "\n") + "\ntick\n");
                p.StandardInput.Flush();
                string line;
                string choice = null;
                // Reading stops at the echoed marker. A line holding ". " and the answer gives the
                // text before its first dot, so "  3. (Lie) He said..." yields "3". With no match,
                // choice stays null.
                while ((line = p.StandardOutput.ReadLine()) != null && line != "> tick")
                {
                    output.Append(line).Append('\n');
                    if (line.Contains(". " + answer)) choice = line.Trim().Split('.').First();
                }
                // Closing input after quit ends the script. ReadToEnd then collects everything
                // printed after the marker, including the chosen answer's result and the last
                // command's output.
                p.StandardInput.Write("choose " + choice + "\n" + last + "\nquit\n");
                p.StandardInput.Close();
                output.Append(p.StandardOutput.ReadToEnd());
                p.WaitForExit();
            }
            return output.ToString();
        }
    }
}
