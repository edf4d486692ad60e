// Stand-in for the game's loaded assets and static NPC bodies the plug-in looks up: the trainer template, the bar layout, the co-op stats, a pose, the character presets and the bodies of a scene's SNPCs.
using System.Collections.Generic;
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    internal static class Assets
    {
        internal static void Boot()
        {
            NPCInteraction.StartTalk = Talk.Open;
            new CoopStats { name = "DefaultCoopStats" };
            Asset("CharacterBar");
            new AnimationClip { name = "idl_humanIdlePride_a", legacy = true };
            Resources.Register("editor/templates/TrainerTemplate", TrainerTemplate());
            if (CharacterManager.CharacterVisualsPresets == null) CharacterManager.CharacterVisualsPresets = Presets();
        }

        /// <summary>An object loaded by the game but in no scene.</summary>
        private static GameObject Asset(string name)
        {
            var go = new GameObject(name);
            SceneManager.MoveGameObjectToScene(go, default(Scene));
            return go;
        }

        /// <summary>The holder trainers talk from: a tree with one speaker and one line, the speaker, its name key, the interaction and its trigger.</summary>
        private static GameObject TrainerTemplate()
        {
            GameObject go = Asset("TrainerTemplate");
            DialogueActor actor = go.AddComponent<DialogueActor>();
            actor.SetName("Trainer");
            go.AddComponent<DialogueActorLocalize>().LocKey = "Name_Trainer";
            var tree = new DialogueTreeExt { name = "TrainerTemplate" };
            tree.actorParameters.Add(new DialogueTree.ActorParameter("Trainer", actor));
            tree.AddNode<StatementNodeExt>().statement = new Statement("What do you want to learn?");
            go.AddComponent<DialogueTreeController>().graph = tree;
            go.AddComponent<NPCInteraction>();
            go.AddComponent<EventActivator>();
            go.AddComponent<InteractionTriggerBase>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>Blank parts for each preset a standing figure is put together from.</summary>
        private static CharacterVisualsPresets Presets()
        {
            return new CharacterVisualsPresets
            {
                Bodies = new[] { Part("mdl_cha_body_male"), Part("mdl_cha_body_female") },
                Feet = new[] { Part("mdl_cha_feet_male"), Part("mdl_cha_feet_female") },
                MHeadsWhite = new[] { Part("mdl_cha_head_male_white") },
                MHeadsBlack = new[] { Part("mdl_cha_head_male_black") },
                MHeadsAsian = new[] { Part("mdl_cha_head_male_asian") },
                FHeadsWhite = new[] { Part("mdl_cha_head_female_white") },
                FHeadsBlack = new[] { Part("mdl_cha_head_female_black") },
                FHeadsAsian = new[] { Part("mdl_cha_head_female_asian") },
                Hairs = new[] { Part("mdl_cha_hair_none"), Part("mdl_cha_hair_short") },
                HairMaterials = new[] { Skin("mat_cha_hair_black") },
                MSkins = new[] { Skin("mat_cha_male_skin_white"), Skin("mat_cha_male_skin_black"), Skin("mat_cha_male_skin_asian") },
                FSkins = new[] { Skin("mat_cha_female_skin_white"), Skin("mat_cha_female_skin_black"), Skin("mat_cha_female_skin_asian") },
            };
        }

        private static GameObject Part(string name)
        {
            GameObject go = Asset(name);
            go.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = name };
            return go;
        }

        private static Material Skin(string name) => new Material(Shader.Find("Standard")) { name = name };

        /// <summary>
        /// "snpc PATH | pos= rot= [loc=KEY]": a scene's static NPC standing at PATH: its idle animation, visuals, head
        /// (an underwear head the clothes are put on) and collider, and the interaction its talk sits on (PATH/Interaction).
        /// </summary>
        internal static void Snpc(GameObject go, Dictionary<string, string> args)
        {
            go.AddComponent<SNPC>().LocKey = args.TryGetValue("loc", out string key) ? key : "";
            go.AddComponent<Animation>();
            go.AddComponent<CharacterVisuals>();
            go.AddComponent<BoxCollider>();
            var head = new GameObject("mdl_cha_head");
            head.transform.SetParent(go.transform, false);
            head.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = "mdl_cha_head_underwearhead_male" };
            var talk = new GameObject("Interaction");
            talk.transform.SetParent(go.transform, false);
            talk.AddComponent<InteractionActivator>();
        }
    }
}
