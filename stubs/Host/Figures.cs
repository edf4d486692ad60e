// Stand-in for the game's scene props and loot: drawn props, what a body carries and searching it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    internal static class Figures
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// "prop PATH | pos= rot= size=X,Y,Z [material=NAME] [light]": a drawn prop, a box of that size standing on its position,
        /// with its material and, with light, a lamp in it.
        /// </summary>
        internal static void Prop(GameObject go, Dictionary<string, string> args)
        {
            Vector3 size = args.ContainsKey("size") ? World.Vec(args, "size") : Vector3.one;
            float x = size.x / 2f, z = size.z / 2f;
            var mesh = new Mesh { name = go.name };
            mesh.SetVertices(new List<Vector3>
            {
                new Vector3(-x, 0f, -z), new Vector3(x, 0f, -z), new Vector3(x, 0f, z), new Vector3(-x, 0f, z),
                new Vector3(-x, size.y, -z), new Vector3(x, size.y, -z), new Vector3(x, size.y, z), new Vector3(-x, size.y, z),
            });
            mesh.SetTriangles(new List<int> { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 }, 0);
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The scene file's values read '_' as a space; a material's name keeps its underscores.
            string material = args.TryGetValue("material", out string m) ? m.Replace(' ', '_') : go.name + "_mat";
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = material };
            go.AddComponent<BoxCollider>().size = size;
            if (args.ContainsKey("light")) go.AddComponent<Light>();
        }

        /// <summary>"character ... loot=ID*N+ID*N": what the character carries for the one who searches his body once he is dead.</summary>
        internal static void Loot(Character c, string drops)
        {
            c.gameObject.AddComponent<LootableOnDeath>();
            var table = new GameObject("Loot_" + c.name);
            table.transform.SetParent(c.transform, false);
            table.AddComponent<Dropable>();
            var guaranteed = table.AddComponent<GuaranteedDrop>();
            var list = (List<BasicItemDrop>)typeof(GuaranteedDrop).GetField("m_itemDrops", Private).GetValue(guaranteed);
            foreach (string drop in drops.Split('+'))
            {
                string[] idCount = drop.Split('*');
                int count = idCount.Length > 1 ? int.Parse(idCount[1], CultureInfo.InvariantCulture) : 1;
                list.Add(new BasicItemDrop { ItemID = int.Parse(idCount[0], CultureInfo.InvariantCulture), MinDropCount = count, MaxDropCount = count });
            }
        }

        /// <summary>The player searches a dead character's body and takes what it holds.</summary>
        internal static void Search(string who)
        {
            Character body = Program.Find(who);
            if (body == null) { Console.WriteLine("No character " + who + "."); return; }
            ItemContainer pouch = body.Inventory != null ? body.Inventory.Pouch : null;
            if (body.Alive || pouch == null || !pouch.ForceInWorld) { Console.WriteLine(body.Name + " has nothing to search."); return; }
            List<Item> items = pouch.GetContainedItems();
            Console.WriteLine("You search " + body.Name + ": " + (items.Count == 0 && pouch.ContainedSilver == 0 ? "nothing." : string.Join(", ", items.Select(i => i.Name).Concat(pouch.ContainedSilver > 0 ? new[] { pouch.ContainedSilver + " silver" } : new string[0])) + "."));
            foreach (Item item in items) World.Player.Inventory.Pouch.AddItem(item);
            World.Player.Inventory.Pouch.AddSilver(pouch.ContainedSilver);
            pouch.ContainedSilver = 0;
        }
    }
}
