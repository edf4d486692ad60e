// Stand-in for the game's executable: boots the engine and the game's managers, loads the plug-in, makes the player and loads scenes from their files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    internal static class World
    {
        internal static string Data => Path.Combine(AppContext.BaseDirectory, "Scenes");
        internal static Character Player;
        /// <summary>The item prefabs that are seen in the world, to be given a look once the table is read.</summary>
        private static readonly List<Item> Looked = new List<Item>();
        /// <summary>Whether the scene being loaded was visited before.</summary>
        private static bool _revisit;

        internal static void Boot()
        {
            Debug.Sink = (type, line) => Console.WriteLine(type == LogType.Log ? line : "[" + (type == LogType.Warning ? "Warning" : "Error") + ":Unity Log] " + line);
            BepInEx.Logging.Logger.Listener = Console.WriteLine;

            var global = new GameObject("Global");
            UnityEngine.Object.DontDestroyOnLoad(global);
            global.AddComponent<EnvironmentConditions>();
            global.AddComponent<QuestEventManager>();
            global.AddComponent<CharacterManager>();
            global.AddComponent<NetworkLevelLoader>();
            global.AddComponent<GlobalAudioManager>();
            global.AddComponent<ResourcesPrefabManager>();
            global.AddComponent<ItemManager>();
            global.AddComponent<DefeatScenariosManager>();
            foreach (string uid in Lines(Path.Combine(Data, "events.txt"))) QuestEventDictionary.RegisterEvent(new QuestEventSignature(uid));
            foreach (string line in Lines(Path.Combine(Data, "items.txt"))) Prefab(line);
            Props.PutVisuals();
            // Items without a look of their own in the table get a plain one.
            foreach (Item item in Looked) if (item.transform.Find("Visual") == null) Bodies.Look(item);
            foreach (string line in Lines(Path.Combine(Data, "loc.txt"))) Trees.Loc(line);
            Bodies.Boot();
            // Unity has no call to name a layer at run time, because its layer names come from the
            // project settings; this stub-only call stands in for them.
            LayerMask.NameLayer(20, "LargeEnvironment");
            NPCInteraction.DialogueScreen = Talk.Run;
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            UnityEngine.Object.DontDestroyOnLoad(camera);

            Player = MakePlayer();
            Rest.Boot(Player);

            string root = Path.Combine(Environment.CurrentDirectory, "BepInEx");
            string plugins = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
            Chainloader.Start(root, plugins);
            SL.LoadPacks(plugins);
        }

        /// <summary>One line of the item table: "KIND ID|IDENTIFIER [SLOT] NAME", kept as an inactive prefab outside any scene.</summary>
        private static void Prefab(string line)
        {
            string[] w = line.Split(new[] { ' ' }, 3);
            if (w[0] == "visual") { Props.Visual(w); return; }
            var go = new GameObject(w[1]);
            go.SetActive(false);
            // Unity throws when asked to move an object into an invalid scene such as
            // default(Scene). This stub accepts the move and leaves the prefab outside every
            // scene.
            SceneManager.MoveGameObjectToScene(go, default(Scene));
            if (w[0] == "status")
            {
                var effect = go.AddComponent<StatusEffect>();
                effect.IdentifierName = w[1];
                effect.StatusName = w[2];
                ResourcesPrefabManager.Instance.AddStatusEffectPrefab(effect);
                return;
            }
            Item item;
            string name = w[2];
            switch (w[0])
            {
                case "quest": item = go.AddComponent<Quest>(); go.AddComponent<QuestProgress>(); break;
                case "skill": item = go.AddComponent<Skill>(); break;
                case "bed": item = Rest.Bed(go); break;
                case "weapon": item = go.AddComponent<Weapon>(); ((Weapon)item).EquipSlot = EquipmentSlot.EquipmentSlotIDs.RightHand; break;
                case "armor":
                    string[] slotName = name.Split(new[] { ' ' }, 2);
                    item = go.AddComponent<Armor>();
                    ((Armor)item).EquipSlot = (EquipmentSlot.EquipmentSlotIDs)Enum.Parse(typeof(EquipmentSlot.EquipmentSlotIDs), slotName[0]);
                    name = slotName[1];
                    break;
                default: item = go.AddComponent<Item>(); break;
            }
            item.ItemID = int.Parse(w[1]);
            item.Name = name;
            go.name = item.ItemID + "_" + name.Replace(" ", "");
            if (w[0] != "quest" && w[0] != "skill") Looked.Add(item);
            ResourcesPrefabManager.Instance.AddItemPrefab(item);
        }

        private static Character MakePlayer()
        {
            var go = new GameObject("PlayerChar");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var sys = go.AddComponent<PlayerSystem>();
            go.AddComponent<CharacterUI>();
            Character c = Character.Create(go, "player0", "Player", Character.Factions.Player, 100f);
            c.OwnerPlayerSys = sys;
            sys.ControlledCharacter = c;
            sys.UID = "playersystem0";
            CharacterManager.Instance.PlayerCharacters[sys.UID] = c.UID;
            return c;
        }

        /// <summary>A scene file's lines, without comments and blank lines.</summary>
        internal static IEnumerable<string> Lines(string file)
        {
            if (!File.Exists(file)) yield break;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length > 0 && !line.StartsWith("#")) yield return line;
            }
        }

        internal static bool LoadScene(string name)
        {
            string file = Path.Combine(Data, name + ".txt");
            if (!File.Exists(file)) { Console.WriteLine("No scene named " + name + "."); return false; }
            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            loader.IsOverallLoadingDone = false;
            loader.RequestedArea = null;
            Rest.KeepItems();
            Scene old = Engine.BeginScene(name);
            _revisit = Rest.RestoreItems(name);
            foreach (string line in Lines(file)) Build(line);
            Trees.Finish();
            Console.WriteLine("Scene " + name + " loaded.");
            Engine.EndScene(old, SceneManager.GetActiveScene());
            loader.IsOverallLoadingDone = true;
            return true;
        }

        /// <summary>One line of a scene file: "kind path | key=value ...", or a node of the tree above it.</summary>
        private static void Build(string line)
        {
            int space = line.IndexOf(' ');
            string kind = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1);
            if (Trees.Node(kind, rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))) return;
            // A line with no path ("player | pos=...") has its bar right after the kind.
            string[] halves = (" " + rest).Split(new[] { " | " }, 2, StringSplitOptions.None);
            string path = halves[0].Trim();
            Dictionary<string, string> args = Args(halves.Length > 1 ? halves[1] : "");
            switch (kind)
            {
                case "player":
                    Player.transform.position = Vec(args, "pos");
                    return;
                case "object":
                    {
                        GameObject go = Make(path);
                        Place(go, args);
                        if (args.TryGetValue("add", out string types))
                            foreach (string type in types.Split(',')) go.AddComponent(Type.GetType(type + ", Assembly-CSharp") ?? Type.GetType("UnityEngine." + type + ", UnityEngine", true));
                        return;
                    }
                case "character":
                    MakeCharacter(path, args);
                    return;
                case "merchant":
                    Goods.Merchant(Make(path), args);
                    return;
                case "snpc":
                    {
                        GameObject body = Make(path);
                        Bodies.Snpc(body, args);
                        Place(body, args);
                        return;
                    }
                case "prop":
                    {
                        GameObject prop = Make(path);
                        Figures.Prop(prop, args);
                        Bodies.Parts(prop, args);
                        Place(prop, args);
                        return;
                    }
                case "switch":
                    {
                        GameObject go = Make(path);
                        Place(go, args);
                        Props.Switch(go, args);
                        return;
                    }
                case "item":
                    // Items are laid on a scene's first visit; later visits get back what lay there when it was left.
                    if (!_revisit) Props.Item(path, args);
                    return;
                case "tree":
                    {
                        GameObject owner = Make(path);
                        if (args.ContainsKey("pos")) Place(owner, args);
                        Trees.Start(owner, args);
                        return;
                    }
                case "behaviour":
                    Trees.Behaviour(Make(path));
                    return;
                default:
                    Console.WriteLine("[Error:Host] Unknown scene line: " + line);
                    return;
            }
        }

        internal static Dictionary<string, string> Args(string text)
        {
            var args = new Dictionary<string, string>();
            foreach (string part in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                args[eq < 0 ? part : part.Substring(0, eq)] = eq < 0 ? "" : part.Substring(eq + 1).Replace('_', ' ');
            }
            return args;
        }

        internal static Vector3 Vec(Dictionary<string, string> args, string key)
        {
            if (!args.TryGetValue(key, out string text)) return Vector3.zero;
            float[] v = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        /// <summary>The object at a path of the active scene, made with its parents where missing.</summary>
        internal static GameObject Make(string path)
        {
            Transform parent = null;
            foreach (string part in path.Split('/'))
            {
                Transform next = parent != null
                    ? parent.Find(part)
                    : SceneManager.GetActiveScene().GetRootGameObjects().FirstOrDefault(g => g.name == part)?.transform;
                if (next == null)
                {
                    next = new GameObject(part).transform;
                    next.SetParent(parent, false);
                }
                parent = next;
            }
            return parent.gameObject;
        }

        private static void Place(GameObject go, Dictionary<string, string> args)
        {
            go.transform.position = Vec(args, "pos");
            if (args.TryGetValue("rot", out string rot)) go.transform.rotation = Quaternion.Euler(0f, float.Parse(rot, CultureInfo.InvariantCulture), 0f);
            if (args.ContainsKey("inactive")) go.SetActive(false);
        }

        private static Character MakeCharacter(string path, Dictionary<string, string> args)
        {
            GameObject go = Make(path);
            Place(go, args);
            var faction = args.TryGetValue("faction", out string f) ? (Character.Factions)Enum.Parse(typeof(Character.Factions), f) : Character.Factions.NONE;
            float health = args.TryGetValue("health", out string h) ? float.Parse(h, CultureInfo.InvariantCulture) : 100f;
            Character c = Character.Create(go, args.TryGetValue("uid", out string uid) ? uid : go.name, args.TryGetValue("name", out string name) ? name : go.name, faction, health);
            if (args.ContainsKey("ai")) go.AddComponent<CharacterAI>();
            if (args.TryGetValue("loot", out string loot)) Figures.Loot(c, loot);
            return c;
        }
    }
}
