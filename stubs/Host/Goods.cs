// Stand-in for the game's authored shops and saves: merchants from the scene files, and the save the `save`/`load` commands write and read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    internal static class Goods
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>"merchant PATH | uid=UID stock=ID*MIN-MAX,...": a Merchant at PATH whose inventory table always drops that stock.</summary>
        internal static void Merchant(GameObject owner, Dictionary<string, string> args)
        {
            var table = new GameObject("InventoryTable");
            table.transform.SetParent(owner.transform, false);
            table.AddComponent<Dropable>();
            var drop = table.AddComponent<GuaranteedDrop>();
            var items = new List<BasicItemDrop>();
            foreach (string entry in (args.TryGetValue("stock", out string stock) ? stock : "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] idCount = entry.Split('*');
                string[] range = (idCount.Length > 1 ? idCount[1] : "1").Split('-');
                items.Add(new BasicItemDrop { ItemID = int.Parse(idCount[0]), MinDropCount = int.Parse(range[0]), MaxDropCount = int.Parse(range[range.Length - 1]) });
            }
            typeof(GuaranteedDrop).GetField("m_itemDrops", Private).SetValue(drop, items);
            var merchant = owner.AddComponent<global::Merchant>();
            typeof(global::Merchant).GetField("m_uid", Private).SetValue(merchant, new UID(args.TryGetValue("uid", out string uid) ? uid : owner.name));
            typeof(global::Merchant).GetField("m_merchantInventoryTablePrefab", Private).SetValue(merchant, table.transform);
            merchant.RefreshInventory();
        }

        private static string SaveFile => Path.Combine(Environment.CurrentDirectory, "Saves", "save.txt");

        /// <summary>The game's save: the scene, the game time and the quest events, then SideLoader's player save extensions.</summary>
        internal static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SaveFile));
            var lines = new List<string> { "scene " + SceneManagerHelper.ActiveSceneName, "time " + EnvironmentConditions.Instance.Hours.ToString("R", CultureInfo.InvariantCulture) };
            foreach (QuestEventData e in QuestEventManager.Instance.CurrentEvents)
                lines.Add("event " + e.EventUID + " " + e.StackCount + " " + e.CreationTime.ToString("R", CultureInfo.InvariantCulture));
            File.WriteAllLines(SaveFile, lines);
            SideLoader.SaveData.PlayerSaves.Save(Path.GetDirectoryName(SaveFile), World.Player, true);
            Console.WriteLine("Game saved.");
        }

        /// <summary>Loads the save: its game time and quest events, its scene, then the player save extensions are applied.</summary>
        internal static void Load()
        {
            if (!File.Exists(SaveFile)) { Console.WriteLine("No save."); return; }
            string scene = null;
            QuestEventManager quests = QuestEventManager.Instance;
            foreach (QuestEventData e in quests.CurrentEvents.ToList()) quests.RemoveEvent(e.EventUID);
            foreach (string[] w in File.ReadAllLines(SaveFile).Select(l => l.Split(' ')))
            {
                if (w[0] == "scene") scene = w[1];
                else if (w[0] == "time") EnvironmentConditions.Instance.Hours = double.Parse(w[1], CultureInfo.InvariantCulture);
                else if (quests.SetQuestEventStack(w[1], int.Parse(w[2])))
                    quests.CurrentEvents.First(e => e.EventUID == w[1]).CreationTime = double.Parse(w[3], CultureInfo.InvariantCulture);
            }
            if (scene != null) World.LoadScene(scene);
            SideLoader.SaveData.PlayerSaves.Load(Path.GetDirectoryName(SaveFile), World.Player, true);
            Console.WriteLine("Game loaded.");
        }
    }
}
