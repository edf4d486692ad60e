// Stand-in for the game's art in its item prefabs, switches and items lying in a scene.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    internal static class Props
    {
        private static readonly List<string[]> Visuals = new List<string[]>();

        /// <summary>"switch PATH | pos= [state=N] [parent=PATH]": a switch the player uses through its trigger, part of the switch at parent.</summary>
        internal static void Switch(GameObject go, Dictionary<string, string> args)
        {
            var activator = go.AddComponent<EventActivator>();
            if (args.TryGetValue("state", out string state)) activator.BasicState = int.Parse(state);
            if (args.TryGetValue("parent", out string parent)) activator.ParentActivator = World.Make(parent).GetComponent<EventActivator>();
            go.AddComponent<InteractionTriggerBase>();
        }

        /// <summary>"item ID [PARENT] | [uid=] pos= [rot=]": an item lying in the scene, under the object at PARENT when given.</summary>
        internal static void Item(string idParent, Dictionary<string, string> args)
        {
            string[] w = idParent.Split(new[] { ' ' }, 2);
            global::Item item = ItemManager.Instance.GenerateItem(int.Parse(w[0]));
            if (args.TryGetValue("uid", out string uid)) item.UID = uid;
            float yaw = args.TryGetValue("rot", out string rot) ? float.Parse(rot, CultureInfo.InvariantCulture) : 0f;
            item.ChangeParent(w.Length > 1 ? World.Make(w[1]).transform : null, World.Vec(args, "pos"), Quaternion.Euler(0f, yaw, 0f));
        }

        /// <summary>"visual ID MESH" in the item table: the item's look, a mesh under its "Visual" child; put on once every item is read.</summary>
        internal static void Visual(string[] words) => Visuals.Add(words);

        internal static void PutVisuals()
        {
            foreach (string[] w in Visuals)
            {
                global::Item item = ResourcesPrefabManager.Instance.GetItemPrefab(int.Parse(w[1]));
                if (item == null) continue;
                var visual = new GameObject("Visual");
                visual.transform.SetParent(item.transform, false);
                var part = new GameObject(w[2]);
                part.transform.SetParent(visual.transform, false);
                Mesh(part, w[2], Vector3.one * 0.5f);
            }
        }

        private static void Mesh(GameObject go, string name, Vector3 size)
        {
            var mesh = new Mesh { name = name, bounds = new Bounds(new Vector3(0f, size.y / 2f, 0f), size) };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name + "_mat" };
        }
    }
}
