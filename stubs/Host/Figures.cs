// Stand-in for the game's character assets: the looks presets, the bodies of a scene's static NPCs and the trainer template prefab.
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    internal static class Figures
    {
        /// <summary>The presets the game loads at start, and the trainer template it keeps under its resources path.</summary>
        internal static void Boot()
        {
            CharacterManager.CharacterVisualsPresets = new CharacterVisualsPresets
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
                HairMaterials = new[] { Material("mat_cha_hair") },
                MSkins = new[] { Material("mat_cha_skin_white"), Material("mat_cha_skin_black"), Material("mat_cha_skin_asian") },
                FSkins = new[] { Material("mat_cha_skin_white"), Material("mat_cha_skin_black"), Material("mat_cha_skin_asian") },
            };
            Resources.Register("editor/templates/TrainerTemplate", TrainerTemplate());
        }

        /// <summary>A static NPC's body on the object: its script, legacy animation, looks and the underwear head every body is skinned on.</summary>
        internal static void Body(GameObject go)
        {
            go.AddComponent<SNPC>();
            go.AddComponent<Animation>();
            go.AddComponent<CharacterVisuals>();
            var head = new GameObject("mdl_cha_head");
            head.transform.SetParent(go.transform, false);
            head.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = "mdl_cha_underwearhead_male" };
        }

        /// <summary>A look part kept outside any scene, a skinned mesh of that name.</summary>
        private static GameObject Part(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            SceneManager.MoveGameObjectToScene(go, default(Scene));
            go.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = name };
            return go;
        }

        private static Material Material(string name) => new Material((Shader)null) { name = name };

        /// <summary>A trainer's talking parts: its tree with one speaker, the speaker, his name key, the interaction and its switch.</summary>
        private static GameObject TrainerTemplate()
        {
            var go = new GameObject("TrainerTemplate");
            SceneManager.MoveGameObjectToScene(go, default(Scene));
            DialogueActor actor = go.AddComponent<DialogueActor>();
            actor.SetName("Trainer");
            go.AddComponent<DialogueActorLocalize>().LocKey = "name_unpc_trainer";
            var tree = new DialogueTreeExt { name = "TrainerTemplate" };
            tree.actorParameters.Add(new DialogueTree.ActorParameter("Trainer", actor));
            go.AddComponent<DialogueTreeController>().graph = tree;
            go.AddComponent<NPCInteraction>();
            go.AddComponent<EventActivator>();
            return go;
        }
    }
}
