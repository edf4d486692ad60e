/*
 * Passes the game's lifecycle on to the mod's feature classes. Awake subscribes to SideLoader's
 * pack load and to Unity's scene events. Pack load builds the content, and each active-scene
 * change resets every part and raises two flags. Update holds those flags until NetworkLevelLoader
 * reports that loading is done, then runs the scene-ready hooks. Every frame it also ticks each
 * part in a fixed order, and LateUpdate then runs the late-frame hooks.
 */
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
    /// when the packs are loaded, on each scene change, once a scene is ready, and every frame.
    /// </summary>
    [BepInPlugin(GUID, Name, Version)]
    public class VendavelRisingPlugin : BaseUnityPlugin
    {
        public const string GUID = "prirabex.vendavelrising";
        public const string Name = "Vendavel Rising";
        public const string Version = "0.1.2";

        public static VendavelRisingPlugin Instance;
        public static ManualLogSource Log;

        /// <summary>Set on each scene change; InitiationQuest keeps it set until the host is ready.</summary>
        private static bool _sceneReadyDue;
        /// <summary>
        /// Kept apart from _sceneReadyDue so the initiation hook can be retried on later frames
        /// without running the other scene-ready hooks again.
        /// </summary>
        private static bool _initiationDue;

        internal void Awake()
        {
            Instance = this;
            Log = Logger;
            SceneLog.Bind(Config);
            new Harmony(GUID).PatchAll(typeof(VendavelRisingPlugin).Assembly);
            SL.OnPacksLoaded += OnPacksLoaded;
            // Unity raises sceneLoaded for every loaded scene, additive ones included, while
            // activeSceneChanged below fires only when the active scene switches; only
            // CookMerchant uses the former.
            SceneManager.sceneLoaded += (scene, mode) => CookMerchant.OnSceneLoaded(scene);
            SceneManager.activeSceneChanged += (from, to) => OnSceneChanged(to.name);
            Log.LogMessage(Name + " " + Version + " loaded.");
        }

        private static void OnPacksLoaded()
        {
            VendavelEvents.Register();
            TownHall.BuildItem();
            InitiationQuest.Build();
            GatheringWinds.Build();
            LevantScenes.Init();
            MontcalmDuel.Init();
            ShadyCharacter.Init();
            BuracAmbush.Init();
        }

        private static void OnSceneChanged(string newSceneName)
        {
            ArmoryUpgrade.OnSceneChanged();
            BaliraMap.OnSceneChanged();
            FortArmory.OnSceneChanged();
            HealedRaiders.OnSceneChanged();
            InfirmaryFavour.OnSceneChanged();
            LevantFavour.OnSceneChanged();
            LevantScenes.OnSceneChanged();
            MontcalmDuel.OnSceneChanged();
            QuartersRoom.OnSceneChanged();
            TownHall.OnSceneChanged();
            VendavelAllies.OnSceneChanged();
            BuracAmbush.OnSceneChanged(newSceneName);
            SceneBlack.Reset();
            // Raised after all the resets; Update runs the scene-ready hooks on the first frame
            // that loading is reported done.
            _sceneReadyDue = true;
            _initiationDue = true;
        }

        private static void OnSceneReady()
        {
            if (_sceneReadyDue)
            {
                _sceneReadyDue = false;
                ShadyCharacter.OnSceneReady();
                GatheringWinds.OnSceneReady();
            }
            // False while the host is not ready: tried again on a later frame.
            if (_initiationDue) _initiationDue = !InitiationQuest.OnSceneReady();
        }

        internal void Update()
        {
            // Example: a scene change raises both flags and nothing runs while loading goes on. On
            // the first frame that loading is done, both hooks run. If InitiationQuest reports
            // false, only _initiationDue stays raised, so only it is retried on each later frame.
            if ((_sceneReadyDue || _initiationDue) && NetworkLevelLoader.Instance != null && NetworkLevelLoader.Instance.IsOverallLoadingDone)
            {
                OnSceneReady();
            }
            SceneLog.Tick();
            TalkLock.Tick();
            VendavelAllies.Tick();
            FortArmory.Tick();
            ArmoryUpgrade.Tick();
            BaliraMap.Tick();
            QuartersRoom.Tick();
            TownHall.Tick();
            HealedRaiders.Tick();
            InfirmaryFavour.Tick();
            InitiationQuest.Tick();
            GatheringWinds.Tick();
            LevantFavour.WatchReward();
            ShadyCharacter.Tick();
            ShadyCharacter.Show();
            BuracAmbush.Tick();
            BuracAmbush.Frame();
            BuracAmbush.SearchableOnGuest();
            // Tick first: it resets the visit's clock that Frame reads.
            LevantScenes.Tick();
            LevantScenes.Frame();
            MontcalmDuel.Frame();
        }

        /// <summary>
        /// Unity calls this after every Update of the frame, so these hooks see what the Frame
        /// calls set.
        /// </summary>
        internal void LateUpdate()
        {
            BuracAmbush.LateFrame();
            LevantScenes.LateFrame();
            MontcalmDuel.LateFrame();
        }
    }
}
