// Stand-in for the game's journal screen: the quests the player has learned and their log lines.
using System;
using System.Globalization;
using System.Linq;

namespace Host
{
    internal static class Journal
    {
        /// <summary>Each quest of the player's quest knowledge with its state, then its lines in the order written.</summary>
        internal static void Print()
        {
            Quest[] quests = World.Player.Inventory.QuestKnowledge.Learned.OfType<Quest>().ToArray();
            if (quests.Length == 0) { Console.WriteLine("  No quests."); return; }
            foreach (Quest quest in quests)
            {
                QuestProgress progress = quest.Progress;
                string state = progress == null ? "no progress" : progress.State == QuestProgress.ProgressState.Successful ? "completed"
                    : progress.State == QuestProgress.ProgressState.Failed ? "failed" : progress.IsProcessing ? "in progress" : "not started";
                Console.WriteLine("  " + quest.ItemID + " " + quest.Name + (quest.IsSideQuest ? " (side quest)" : "") + ": " + state);
                if (progress == null) continue;
                foreach (QuestLogEntry entry in progress.LogEntries.Where(e => e != null))
                    Console.WriteLine("    [" + (entry.IsCompleted ? "x" : " ") + "] " + entry.Text
                        + (entry.DisplayTime ? " (day " + ((int)(entry.GameTime / 24d) + 1) + ", " + (entry.GameTime % 24d).ToString("00.0", CultureInfo.InvariantCulture) + " h)" : ""));
            }
        }
    }
}
