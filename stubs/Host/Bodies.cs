// Stand-in for the game's character art and loaded assets: scene SNPC bodies, the visual presets, item visuals, legacy pose clips, the trainer template, the co-op stats, the bar layout and props' drawn parts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    internal static class Bodies
    {
        /// <summary>The game's assets made at boot: the presets standing figures are dressed from, the trainer template, the co-op stats, the bar layout and a pose.</summary>
        internal static void Boot()
        {
            CharacterManager.CharacterVisualsPresets = Presets();
            Resources.Register("editor/templates/TrainerTemplate", TrainerTemplate());
            new CoopStats { name = "DefaultCoopStats" };
            Prefab("CharacterBar");
            new AnimationClip { name = "idl_humanIdlePride_a", legacy = true };
        }

        /// <summary>
        /// "snpc PATH | pos=x,y,z [rot=Y] [name=KEY] [female] [clips=A,B]": a static villager of the scene at PATH:
        /// an SNPC with its legacy idle clips (the first one playing), its looks, a skeleton with both hands,
        /// an underwear head ("mdl_cha_head") and body skinned to it.
        /// </summary>
        internal static void Snpc(GameObject go, Dictionary<string, string> args)
        {
            bool female = args.ContainsKey("female");
            string sex = female ? "female" : "male";
            go.AddComponent<SNPC>().LocKey = args.TryGetValue("name", out string key) ? key.Replace(' ', '_') : go.name;
            go.AddComponent<CharacterVisuals>().VisualData.Gender = female ? Character.Gender.Female : Character.Gender.Male;
            go.AddComponent<EditorLoadSceneUID>();

            Animation anim = go.AddComponent<Animation>();
            // The scene file's values read '_' as a space; clip names keep theirs.
            string clips = args.TryGetValue("clips", out string c) ? c.Replace(' ', '_') : "idl_humanIdleNeutral_a";
            foreach (string clip in clips.Split(','))
                anim.AddClip(new AnimationClip { name = clip, legacy = true }, clip);
            anim.clip = anim.GetClip(clips.Split(',')[0]);
            anim.Play(anim.clip.name);

            Transform skeleton = Child(go.transform, "mdl_cha_skeleton");
            Transform[] bones = { skeleton, Child(skeleton, "hand_left"), Child(skeleton, "hand_right") };
            Skin(Child(go.transform, "mdl_cha_head").gameObject, "mdl_cha_underwearhead_" + sex, "mat_cha_skin_white", bones, skeleton);
            Skin(Child(go.transform, "mdl_cha_body").gameObject, "mdl_cha_underwearbody_" + sex, "mat_cha_skin_white", bones, skeleton);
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

        /// <summary>A mesh renderer of a small box named after the object, on it.</summary>
        private static void Draw(GameObject go)
        {
            var mesh = new Mesh { name = go.name.Split(' ')[0], bounds = new Bounds(Vector3.zero, new Vector3(0.5f, 0.5f, 0.5f)) };
            mesh.vertices = new[] { Vector3.zero, Vector3.right, Vector3.up };
            mesh.triangles = new[] { 0, 1, 2 };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Mat(mesh.name + "_mat");
        }

        /// <summary>An item's look, a child named after it as the game's item visuals are: skinned armour visuals for armour, a drawn mesh otherwise.</summary>
        internal static void Look(Item item)
        {
            if (item is Armor) { ArmorVisual(item); return; }
            var visual = new GameObject(item.name + "_Visual");
            visual.transform.SetParent(item.transform, false);
            Draw(visual);
        }

        /// <summary>An armour's look: a child named after it with its ArmorVisuals and skinned mesh, as GetItemVisual finds it.</summary>
        internal static void ArmorVisual(Item item)
        {
            GameObject visual = Child(item.transform, item.name + "_Visual").gameObject;
            visual.AddComponent<ArmorVisuals>();
            Skin(visual, "mdl_itm_" + item.ItemID, "mat_itm_" + item.ItemID, new Transform[0], null);
        }

        /// <summary>The parts a figure is put together from: 2 bodies and feet, 5 faces a skin a sex, 16 hairs, 6 hair colours, 3 skins.</summary>
        private static CharacterVisualsPresets Presets()
        {
            string[] sets = { "white", "black", "asian" };
            GameObject[] Heads(string sex, string set) => Enumerable.Range(1, 5).Select(i => Part("mdl_cha_head_" + sex + "_" + set + "_" + i, "mat_cha_head_" + set)).ToArray();
            Material[] Skins(string sex) => sets.Select(s => Mat("mat_cha_skin_" + sex + "_" + s)).ToArray();
            return new CharacterVisualsPresets
            {
                Bodies = new[] { Part("mdl_cha_body_male", "mat_cha_body_skin"), Part("mdl_cha_body_female", "mat_cha_body_skin") },
                Feet = new[] { Part("mdl_cha_feet_male", "mat_cha_feet_skin"), Part("mdl_cha_feet_female", "mat_cha_feet_skin") },
                MHeadsWhite = Heads("m", sets[0]), MHeadsBlack = Heads("m", sets[1]), MHeadsAsian = Heads("m", sets[2]),
                FHeadsWhite = Heads("f", sets[0]), FHeadsBlack = Heads("f", sets[1]), FHeadsAsian = Heads("f", sets[2]),
                Hairs = Enumerable.Range(0, 16).Select(i => Part("mdl_cha_hair_" + i, "mat_cha_hair")).ToArray(),
                HairMaterials = Enumerable.Range(1, 6).Select(i => Mat("mat_cha_hair_colour_" + i)).ToArray(),
                MSkins = Skins("m"), FSkins = Skins("f"),
            };
        }

        /// <summary>
        /// The trainer template: a talking person's pieces on one object (its dialogue tree, whose actor slot holds
        /// the template's actor, the actor and its name key, the talk interaction, a synced event activator) and
        /// the trigger a player stands in to talk, with its collider.
        /// </summary>
        private static GameObject TrainerTemplate()
        {
            GameObject go = Prefab("TrainerTemplate");
            DialogueActor actor = go.AddComponent<DialogueActor>();
            actor.SetName("Trainer");
            go.AddComponent<DialogueActorLocalize>().LocKey = "Name_Trainer";
            go.AddComponent<NPCInteraction>();
            go.AddComponent<EventActivator>();
            var tree = new DialogueTreeExt { name = "TrainerTemplate" };
            tree.actorParameters.Add(new DialogueTree.ActorParameter("Trainer", actor));
            var hello = tree.AddNode<StatementNodeExt>();
            hello.SetActorName("Trainer");
            hello.statement = new Statement("") { meta = "Trainer_Template_01" };
            tree.ConnectNodes(hello, tree.AddNode<FinishNode>());
            go.AddComponent<DialogueTreeController>().graph = tree;
            Transform trigger = Child(go.transform, "InteractionTrigger");
            trigger.gameObject.AddComponent<InteractionTriggerBase>().AddCollider(trigger.gameObject.AddComponent<SphereCollider>());
            return go;
        }

        /// <summary>A prefab: an object kept out of every scene.</summary>
        internal static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            SceneManager.MoveGameObjectToScene(go, default(Scene));
            return go;
        }

        private static GameObject Part(string mesh, string material)
        {
            GameObject go = Prefab(mesh);
            go.SetActive(false);
            Skin(go, mesh, material, new Transform[0], null);
            return go;
        }

        private static void Skin(GameObject go, string mesh, string material, Transform[] bones, Transform rootBone)
        {
            SkinnedMeshRenderer smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = new Mesh { name = mesh, bounds = new Bounds(Vector3.zero, Vector3.one) };
            smr.sharedMaterial = Mat(material);
            smr.bones = bones;
            smr.rootBone = rootBone;
        }

        private static Material Mat(string name) => new Material(Shader.Find("Standard")) { name = name };

        private static Transform Child(Transform parent, string name)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            return t;
        }
    }
}
