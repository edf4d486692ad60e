// Stand-in for the game's scene people and props: SNPC bodies and the character presets, props with meshes, armour looks, and items lying in the world kept across visits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    internal static class Bodies
    {
        /// <summary>The items lying in each scene when it was left: the game's scene save.</summary>
        private static readonly Dictionary<string, List<Kept>> KeptItems = new Dictionary<string, List<Kept>>();

        private sealed class Kept
        {
            public int ItemID, Amount;
            public string Parent;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool Stuck;
        }

        private static Material Material(string name) => new Material(Shader.Find("Standard")) { name = name };

        /// <summary>A mesh renderer of a small box named after the object, on it.</summary>
        private static void Draw(GameObject go)
        {
            var mesh = new Mesh { name = go.name.Split(' ')[0], bounds = new Bounds(Vector3.zero, new Vector3(0.5f, 0.5f, 0.5f)) };
            mesh.vertices = new[] { Vector3.zero, Vector3.right, Vector3.up };
            mesh.triangles = new[] { 0, 1, 2 };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Material(mesh.name + "_mat");
        }

        private static GameObject Skinned(string name, string mesh, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var renderer = go.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = new Mesh { name = mesh };
            renderer.sharedMaterials = new[] { Material(mesh + "_skin") };
            return go;
        }

        /// <summary>"prop PATH | ... [parts=NAME,...]": a prop's drawn child parts.</summary>
        internal static void Parts(GameObject go, Dictionary<string, string> args)
        {
            if (!args.TryGetValue("parts", out string parts)) return;
            foreach (string part in parts.Replace(' ', '_').Split(','))
            {
                var child = new GameObject(part);
                child.transform.SetParent(go.transform, false);
                Draw(child);
            }
        }

        /// <summary>
        /// "snpc PATH | pos= rot= [female] [poses=CLIP,...]": a scene's static person: an SNPC with its idle clips, its looks,
        /// its bones (Armature/hand_left, Armature/hand_right) and its underwear head skinned to them.
        /// </summary>
        internal static void Snpc(GameObject go, Dictionary<string, string> args)
        {
            var armature = new GameObject("Armature").transform;
            armature.SetParent(go.transform, false);
            foreach (string hand in new[] { "hand_left", "hand_right" }) new GameObject(hand).transform.SetParent(armature, false);
            go.AddComponent<CharacterVisuals>();
            var animation = go.AddComponent<Animation>();
            foreach (string pose in (args.TryGetValue("poses", out string poses) ? poses.Replace(' ', '_') : "idl_humanIdleNeutral_a").Split(','))
                animation.AddClip(new AnimationClip { name = pose, legacy = true }, pose);
            string sex = args.ContainsKey("female") ? "female" : "male";
            SkinnedMeshRenderer head = Skinned("mdl_cha_head", "mdl_cha_underwearhead_" + sex, go.transform).GetComponent<SkinnedMeshRenderer>();
            head.bones = new[] { armature };
            head.rootBone = armature;
            Skinned("mdl_cha_body", "mdl_cha_underwearbody_" + sex, go.transform);
            go.AddComponent<SNPC>();
        }

        /// <summary>The parts standing people are made of: one of each, kept outside any scene.</summary>
        internal static CharacterVisualsPresets Presets()
        {
            var holder = new GameObject("CharacterVisualsPresets");
            holder.SetActive(false);
            SceneManager.MoveGameObjectToScene(holder, default(Scene));
            GameObject Part(string name) => Skinned(name, name, holder.transform);
            GameObject[] Parts(string name, int count) => Enumerable.Range(1, count).Select(i => Part(name + i)).ToArray();
            Material[] Materials(string name) => Enumerable.Range(1, 3).Select(i => Material(name + i)).ToArray();
            return new CharacterVisualsPresets
            {
                Bodies = new[] { Part("mdl_cha_body_m"), Part("mdl_cha_body_f") },
                Feet = new[] { Part("mdl_cha_feet_m"), Part("mdl_cha_feet_f") },
                MHeadsWhite = Parts("mdl_cha_head_mw", 5), MHeadsBlack = Parts("mdl_cha_head_mb", 5), MHeadsAsian = Parts("mdl_cha_head_ma", 5),
                FHeadsWhite = Parts("mdl_cha_head_fw", 5), FHeadsBlack = Parts("mdl_cha_head_fb", 5), FHeadsAsian = Parts("mdl_cha_head_fa", 5),
                Hairs = Parts("mdl_cha_hair", 7),
                HairMaterials = Materials("mat_hair"), MSkins = Materials("mat_m_skin"), FSkins = Materials("mat_f_skin"),
            };
        }

        /// <summary>An item's look, a child named after it as the game's item visuals are: skinned armour visuals for armour, a drawn mesh otherwise.</summary>
        internal static void Look(Item item)
        {
            if (item is Armor) { Skinned(item.name + "_Visual", "mdl_itm_" + item.ItemID, item.transform).AddComponent<ArmorVisuals>(); return; }
            var visual = new GameObject(item.name + "_Visual");
            visual.transform.SetParent(item.transform, false);
            Draw(visual);
        }

        /// <summary>"item ID PARENT | pos= rot=": an item lying in the world under the object at PARENT ("-" for none); once the scene was left, what lay there then comes back instead.</summary>
        internal static void WorldItem(string scene, string id, string parent, Dictionary<string, string> args)
        {
            if (KeptItems.ContainsKey(scene)) { if (parent != "-") World.Make(parent); return; }
            Lay(new Kept { ItemID = int.Parse(id), Amount = 1, Parent = parent == "-" ? null : parent, Position = World.Vec(args, "pos"), Rotation = Quaternion.Euler(0f, args.TryGetValue("rot", out string rot) ? float.Parse(rot, CultureInfo.InvariantCulture) : 0f, 0f) });
        }

        private static void Lay(Kept kept)
        {
            Item item = ItemManager.Instance.GenerateItem(kept.ItemID);
            if (item == null) { Console.WriteLine("[Error:Host] No item " + kept.ItemID + "."); return; }
            item.ChangeParent(kept.Parent != null ? World.Make(kept.Parent).transform : null, kept.Position, kept.Rotation);
            item.RemainingAmount = kept.Amount;
            item.SetStuck(kept.Stuck);
        }

        /// <summary>Before a scene is left: the items lying in it are remembered.</summary>
        internal static void Keep()
        {
            Scene scene = SceneManager.GetActiveScene();
            if (scene.name == null) return;
            KeptItems[scene.name] = UnityEngine.Object.FindObjectsOfType<Item>()
                .Where(i => i.gameObject.scene.handle == scene.handle && i.IsInWorld && !(i is ItemContainer))
                .Select(i => new Kept { ItemID = i.ItemID, Amount = i.RemainingAmount, Parent = i.transform.parent != null ? Program.PathOf(i.transform.parent) : null, Position = i.transform.position, Rotation = i.transform.rotation, Stuck = i.IsStuck })
                .ToList();
        }

        /// <summary>After a scene's lines are built: what lay there when it was last left comes back.</summary>
        internal static void Restore(string scene)
        {
            if (KeptItems.TryGetValue(scene, out List<Kept> kept)) foreach (Kept k in kept) Lay(k);
        }
    }
}
