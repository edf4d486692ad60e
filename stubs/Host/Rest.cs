// Stand-in for the game's player screen and rest: the local player's UI and stash, beds, using what a scene offers, and a scene's items kept between visits.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    internal static class Rest
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>Items lying in a scene when it was left, by scene name: the game keeps them for the next visit.</summary>
        private static readonly Dictionary<string, List<KeyValuePair<Item, string>>> Kept = new Dictionary<string, List<KeyValuePair<Item, string>>>();

        /// <summary>The local player's screen (one split-screen player), his resting and his stash.</summary>
        internal static void Boot(Character player)
        {
            var split = new GameObject("SplitScreenManager");
            UnityEngine.Object.DontDestroyOnLoad(split);
            split.AddComponent<SplitScreenManager>().LocalPlayers.Add(new SplitPlayer { CharUI = player.CharacterUI });
            player.gameObject.AddComponent<CharacterResting>();
            var stash = new GameObject("Stash_" + player.UID);
            UnityEngine.Object.DontDestroyOnLoad(stash);
            player.Stash = stash.AddComponent<ItemContainer>();
            player.Stash.Name = "Stash";
            player.Stash.UID = player.UID + ".stash";
        }

        /// <summary>"bed ID NAME" in the item table: an item one sleeps in, through a trigger.</summary>
        internal static Item Bed(GameObject go)
        {
            Item item = go.AddComponent<Item>();
            var use = new GameObject("Interaction");
            use.transform.SetParent(go.transform, false);
            var trigger = use.AddComponent<InteractionTriggerBase>();
            var activator = use.AddComponent<InteractionActivator>();
            var sleepable = use.AddComponent<Sleepable>();
            typeof(InteractionTriggerBase).GetField("m_defaultTriggerManager", Private).SetValue(trigger, activator);
            typeof(InteractionActivator).GetField("m_sceneBasicInteraction", Private).SetValue(activator, sleepable);
            return item;
        }

        /// <summary>Before a scene is left: the items lying in it are put aside for its next visit, with the path they lay under.</summary>
        internal static void KeepItems()
        {
            Scene scene = SceneManager.GetActiveScene();
            if (!scene.IsValid()) return;
            List<Item> lying = ItemManager.Instance.Items.Where(i => i != null && i.gameObject.scene == scene && i.IsInWorld && !(i is ItemContainer)).ToList();
            Kept[scene.name] = lying.Select(i => new KeyValuePair<Item, string>(i, i.transform.parent != null ? Program.PathOf(i.transform.parent) : null)).ToList();
            foreach (Item item in lying)
            {
                item.transform.SetParent(null, true);
                SceneManager.MoveGameObjectToScene(item.gameObject, default(Scene));
            }
        }

        /// <summary>A scene just begun: the items kept from its last visit lie in it again; true when it was visited before.</summary>
        internal static bool RestoreItems(string name)
        {
            if (!Kept.TryGetValue(name, out List<KeyValuePair<Item, string>> lying)) return false;
            foreach (KeyValuePair<Item, string> kept in lying.Where(k => k.Key != null))
            {
                SceneManager.MoveGameObjectToScene(kept.Key.gameObject, SceneManager.GetActiveScene());
                if (kept.Value != null) kept.Key.transform.SetParent(World.Make(kept.Value).transform, true);
            }
            Kept.Remove(name);
            return true;
        }

        /// <summary>The player uses the object of that name (or path end) through its trigger.</summary>
        internal static void Interact(string name)
        {
            InteractionTriggerBase trigger = UnityEngine.Object.FindObjectsOfType<InteractionTriggerBase>()
                .FirstOrDefault(t => Program.PathOf(t.transform) == name || Program.PathOf(t.transform).EndsWith("/" + name) || t.name == name);
            if (trigger == null) { Console.WriteLine("Nothing named " + name + " to use here."); return; }
            Vector3 before = World.Player.transform.position;
            if (!trigger.TryActivate(World.Player)) { Console.WriteLine(name + " can't be used."); return; }
            if (World.Player.transform.position != before) Console.WriteLine("Player now at " + World.Player.transform.position.ToString("F2") + ".");
            Program.Frames(1);
        }

        /// <summary>The player lies down in the bed item with that UID.</summary>
        internal static void Bed(string uid)
        {
            Item item = ItemManager.Instance.GetItem(uid);
            InteractionTriggerBase trigger = item != null && item.gameObject.activeInHierarchy && item.gameObject.scene.isLoaded ? item.GetComponentInChildren<InteractionTriggerBase>() : null;
            if (trigger == null || item.GetComponentInChildren<Sleepable>() == null) { Console.WriteLine("No bed " + uid + " here."); return; }
            if (!trigger.TryActivate(World.Player)) Console.WriteLine(uid + " can't be used.");
            Program.Frames(1);
        }

        /// <summary>The player wakes up and gets out of bed; his statuses are listed.</summary>
        internal static void Wake()
        {
            if (World.Player.Bed == null) { Console.WriteLine("You are not in a bed."); return; }
            World.Player.ExitBed(false);
            Program.Frames(1);
            List<StatusEffect> statuses = World.Player.StatusEffectMngr.Statuses;
            Console.WriteLine("Statuses: " + (statuses.Count == 0 ? "none" : string.Join(", ", statuses.Select(s => s.IdentifierName))) + ".");
        }

        /// <summary>Which control maps each local player has on.</summary>
        internal static void Controls()
        {
            foreach (SplitPlayer p in SplitScreenManager.Instance.LocalPlayers)
            {
                int id = p.CharUI.RewiredID;
                Console.WriteLine("  Player " + id + ": " + string.Join(", ", new[] { "Movement", "Camera", "Action", "QuickSlot" }
                    .Select(map => map + (ControlsInput.IsMapActive(id, map) ? " on" : " off"))) + ".");
            }
        }
    }
}
