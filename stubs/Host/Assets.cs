// Stand-in for the game's loaded assets the plug-in looks up: the bar layout, the co-op stats and a pose.
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    internal static class Assets
    {
        internal static void Boot()
        {
            new CoopStats { name = "DefaultCoopStats" };
            Asset("CharacterBar");
            new AnimationClip { name = "idl_humanIdlePride_a", legacy = true };
        }

        /// <summary>An object loaded by the game but in no scene.</summary>
        private static GameObject Asset(string name)
        {
            var go = new GameObject(name);
            SceneManager.MoveGameObjectToScene(go, default(Scene));
            return go;
        }
    }
}
