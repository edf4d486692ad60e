// Stand-in for SideLoader's save data: every PlayerSaveExtension type is saved beside the game's save, one XML file a character and type, and applied on load.
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace SideLoader.SaveData
{
    public static class PlayerSaves
    {
        /// <summary>The non-abstract PlayerSaveExtension types of every loaded assembly, the plug-ins' included.</summary>
        private static Type[] Types() => AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
            .Where(t => typeof(PlayerSaveExtension).IsAssignableFrom(t) && !t.IsAbstract)
            .ToArray();

        private static string File(string folder, Character character, Type type) => Path.Combine(folder, "SideLoader", character.UID, type.FullName + ".xml");

        public static void Save(string folder, Character character, bool isWorldHost)
        {
            foreach (Type type in Types())
            {
                var extension = (PlayerSaveExtension)Activator.CreateInstance(type);
                extension.Save(character, isWorldHost);
                string file = File(folder, character, type);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var stream = System.IO.File.Create(file)) new XmlSerializer(type).Serialize(stream, extension);
            }
        }

        public static void Load(string folder, Character character, bool isWorldHost)
        {
            foreach (Type type in Types())
            {
                string file = File(folder, character, type);
                if (!System.IO.File.Exists(file)) continue;
                PlayerSaveExtension extension;
                using (var stream = System.IO.File.OpenRead(file)) extension = (PlayerSaveExtension)new XmlSerializer(type).Deserialize(stream);
                extension.ApplyLoadedSave(character, isWorldHost);
            }
        }
    }
}
