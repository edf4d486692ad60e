using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VendavelRising
{
    /// <summary>
    /// The start: binds the config, applies the Harmony patches and calls each part's entry points
    /// when packs are loaded, on each scene change, once a scene is ready, and every frame.
    /// </summary>
    [BepInPlugin(GUID, Name, Version)]
    public class VendavelRisingPlugin : BaseUnityPlugin
    {
        public const string GUID = "prirabex.vendavelrising";
        public const string Name = "Vendavel Rising";
        public const string Version = "0.1.2";

        public static VendavelRisingPlugin Instance;
        public static ManualLogSource Log;

        /// <summary>Set on each scene change, cleared once the scene's ready work has all run.</summary>
        private static bool _sceneReadyDue;

        internal void Awake()
        {
            Instance = this;
            Log = Logger;
            SceneLog.Bind(Config);
            new Harmony(GUID).PatchAll(typeof(VendavelRisingPlugin).Assembly);
            SL.OnPacksLoaded += OnPacksLoaded;
            SceneManager.activeSceneChanged += (from, to) => OnSceneChanged(to.name);
            Log.LogMessage(Name + " " + Version + " loaded.");
        }

        private static void OnPacksLoaded()
        {
            VendavelEvents.Register();
        }

        private static void OnSceneChanged(string newSceneName)
        {
            FortArmory.OnSceneChanged();
            VendavelAllies.OnSceneChanged();
            _sceneReadyDue = true;
        }

        private static void OnSceneReady()
        {
            _sceneReadyDue = false;
        }

        internal void Update()
        {
            if (_sceneReadyDue && NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone)
            {
                OnSceneReady();
            }
            SceneLog.Tick();
            VendavelAllies.Tick();
            FortArmory.Tick();
        }
    }
}
