// Stand-in for SideLoader's entry: hooks the game's merchants, loads the packs once the plug-ins have started and tells its listeners.
using System;
using BepInEx.Logging;

namespace SideLoader
{
    public static class SL
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("SideLoader");
        public static event Action OnPacksLoaded;
        public static bool PacksLoaded { get; private set; }

        /// <summary>Loads the packs of every plug-in folder, then raises OnPacksLoaded.</summary>
        public static void LoadPacks(string pluginPath)
        {
            MerchantRestock.Patch();
            Managers.PackLoader.LoadAll(pluginPath);
            PacksLoaded = true;
            OnPacksLoaded?.Invoke();
        }
    }
}
