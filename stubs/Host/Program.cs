// Stand-in for the game's executable: runs frames and takes the player's actions as typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Host
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            World.Boot();
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                if (line == "quit") break;
                try { Run(line); }
                catch (Exception e) { Console.WriteLine("[Error:Host] " + e); }
            }
            return 0;
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static void Run(string line)
        {
            int space = line.IndexOf(' ');
            string cmd = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] words = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            QuestEventManager quests = QuestEventManager.Instance;
            switch (cmd)
            {
                case "scene": World.LoadScene(arg); Frames(1); break;
                case "travel": CharacterManager.Instance.RequestAreaSwitch(World.Player, new Area(arg), 0, 0, 1.5f, null); Frames(1); break;
                case "tick": Frames(words.Length > 0 ? int.Parse(words[0]) : 1); break;
                case "wait": Frames(Mathf.CeilToInt(F(words[0]) / Engine.Step)); break;
                case "hours": EnvironmentConditions.Instance.AddHours(F(words[0])); Frames(1); break;
                case "time": EnvironmentConditions.Instance.SetTimeOfDay(F(words[0])); Frames(1); break;
                case "event":
                    {
                        bool ok = words.Length > 1 ? quests.SetQuestEventStack(words[0], int.Parse(words[1])) : quests.AddEvent(words[0]);
                        Console.WriteLine(ok ? "Event " + words[0] + " now at " + quests.GetEventCurrentStack(words[0]) + "." : "No event " + words[0] + ".");
                        break;
                    }
                case "clear": Console.WriteLine(quests.RemoveEvent(arg) ? "Event " + arg + " cleared." : "No event " + arg + "."); break;
                case "events":
                    foreach (QuestEventData e in quests.CurrentEvents.Where(e => e.EventUID.Contains(arg)).OrderBy(e => e.EventUID))
                        Console.WriteLine("  " + e.EventUID + " x" + e.StackCount + " (" + (EnvironmentConditions.GameTime - e.CreationTime).ToString("0.0", CultureInfo.InvariantCulture) + " h)");
                    break;
                case "characters":
                    foreach (Character c in Resources.FindObjectsOfTypeAll<Character>())
                        Console.WriteLine("  " + c.Name + " [" + c.UID + "] " + c.Faction + (c.IsAI ? " AI" : "") + " health " + c.Health + " at " + c.transform.position + (c.gameObject.activeInHierarchy ? "" : " (inactive)"));
                    break;
                case "objects":
                    foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.scene.isLoaded))
                    {
                        string path = PathOf(go.transform);
                        if (path.Contains(arg)) Console.WriteLine("  " + path + (go.activeSelf ? "" : " (off)"));
                    }
                    break;
                case "hit":
                    {
                        string who = string.Join(" ", words.Take(words.Length - 1));
                        Character target = Find(who);
                        if (target == null) { Console.WriteLine("No character " + who + "."); break; }
                        target.ReceiveHit(F(words[words.Length - 1]), World.Player);
                        Console.WriteLine("You hit " + target.Name + ": health " + target.Health + ".");
                        Frames(1);
                        break;
                    }
                case "defeat":
                    // Every player falls, as a lost fight ends.
                    World.Player.ReceiveHit(World.Player.Health, null);
                    Frames(1);
                    break;
                case "loot": Figures.Search(arg); break;
                case "hurt":
                    {
                        string who = string.Join(" ", words.Take(words.Length - 1));
                        Character dealer = Find(who);
                        if (dealer == null) { Console.WriteLine("No character " + who + "."); break; }
                        World.Player.ReceiveHit(F(words[words.Length - 1]), dealer);
                        Console.WriteLine(dealer.Name + " hits you: health " + World.Player.Health + ".");
                        Frames(1);
                        break;
                    }
                case "draws":
                    foreach (MeshDraw d in Graphics.Draws)
                        Console.WriteLine("  " + d.Mesh.name + " | " + (d.Material != null ? d.Material.name : "no material") + " | at " + d.Position.ToString("F2"));
                    if (Graphics.Draws.Count == 0) Console.WriteLine("  No draws.");
                    break;
                case "give": World.Player.Inventory.ReceiveItemReward(int.Parse(words[0]), words.Length > 1 ? int.Parse(words[1]) : 1, false); break;
                case "take": World.Player.Inventory.RemoveItem(int.Parse(words[0]), words.Length > 1 ? int.Parse(words[1]) : 1); Inventory(); break;
                case "money":
                    {
                        int amount = int.Parse(words[0]);
                        if (amount >= 0) World.Player.Inventory.ReceiveMoneyReward(amount);
                        else World.Player.Inventory.RemoveMoney(-amount, true);
                        break;
                    }
                case "inventory": Inventory(); break;
                case "quest": World.Player.Inventory.QuestKnowledge.ReceiveQuest(int.Parse(words[0])); break;
                case "goto": World.Player.transform.position = new Vector3(F(words[0]), F(words[1]), F(words[2])); Frames(1); break;
                case "journal": Journal.Print(); break;
                case "talk": Talk.Start(arg); break;
                case "choose": Talk.Choose(arg); break;
                case "interact": Rest.Interact(arg); break;
                case "bed": Rest.Bed(arg); break;
                case "wake": Rest.Wake(); break;
                case "controls": Rest.Controls(); break;
                // The flag is set directly here, while in Photon PUN isNonMasterClientInRoom is a
                // read-only property derived from the room connection.
                case "guest": PhotonNetwork.isNonMasterClientInRoom = arg == "on"; break;
                case "save": Goods.Save(); break;
                case "load": Goods.Load(); Frames(1); break;
                default: Console.WriteLine("Unknown command: " + cmd); break;
            }
        }

        private static void Inventory()
        {
            CharacterInventory inventory = World.Player.Inventory;
            Console.WriteLine("  Silver: " + inventory.AvailableMoney);
            foreach (IGrouping<int, Item> stack in inventory.Pouch.GetContainedItems().GroupBy(i => i.ItemID))
                Console.WriteLine("  " + stack.Key + " " + stack.First().Name + " x" + stack.Count());
        }

        internal static Character Find(string who) =>
            Resources.FindObjectsOfTypeAll<Character>().FirstOrDefault(c => c.UID == who || c.Name == who || c.name == who);

        internal static string PathOf(Transform t)
        {
            string path = t.name;
            for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
            return path;
        }

        /// <summary>Runs frames; an area the game was asked to switch to is loaded between them.</summary>
        internal static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.Frame();
                NetworkLevelLoader loader = NetworkLevelLoader.Instance;
                if (loader.RequestedArea != null)
                {
                    string area = loader.RequestedArea;
                    EnvironmentConditions.Instance.AddHours(loader.RequestedHours);
                    loader.RequestedHours = 0f;
                    World.LoadScene(area);
                }
            }
        }
    }
}
