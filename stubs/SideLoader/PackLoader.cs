// Stand-in for SideLoader's pack loading: reads each plug-in folder's SideLoader pack.
using System.IO;

namespace SideLoader.Managers
{
    public static class PackLoader
    {
        /// <summary>Every folder named SideLoader under the plugins folder is a pack.</summary>
        public static void LoadAll(string pluginPath)
        {
            if (!Directory.Exists(pluginPath)) return;
            foreach (string pack in Directory.GetDirectories(pluginPath, "SideLoader", SearchOption.AllDirectories))
            {
                Load(pack);
            }
        }

        private static void Load(string pack)
        {
        }
    }
}
