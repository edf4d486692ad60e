// Stand-in for SideLoader's pack loading: reads each plug-in folder's SideLoader pack of items, status effects and drop tables.
using System.IO;
using System.Linq;
using System.Xml.Linq;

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

        /// <summary>A pack holds Items/NAME/*.xml, StatusEffects/NAME/*.xml and DropTables/*.xml, one template a file.</summary>
        private static void Load(string pack)
        {
            int items = 0, effects = 0, tables = 0;
            foreach (XElement x in Files(pack, "Items"))
            {
                // Only the IDs, name and description are read here, so a pack's item extensions
                // are left out, where SideLoader deserializes the whole template.
                var item = new SL_Item
                {
                    Target_ItemID = (int)x.Element("Target_ItemID"),
                    New_ItemID = (int)x.Element("New_ItemID"),
                    Name = (string)x.Element("Name"),
                    Description = (string)x.Element("Description"),
                };
                item.ApplyTemplate();
                items++;
            }
            foreach (XElement x in Files(pack, "StatusEffects"))
            {
                var effect = new SL_StatusEffect
                {
                    TargetStatusIdentifier = (string)x.Element("TargetStatusIdentifier"),
                    StatusIdentifier = (string)x.Element("StatusIdentifier"),
                    Name = (string)x.Element("Name"),
                    Description = (string)x.Element("Description"),
                    Lifespan = (float?)x.Element("Lifespan") ?? 0f,
                };
                effect.ApplyTemplate();
                effects++;
            }
            // A drop table's file is an SL_DropTable (its guaranteed drops) or an SL_DropTableAddition (its targets and tables).
            foreach (XElement x in Files(pack, "DropTables"))
            {
                if (x.Name == "SL_DropTableAddition")
                    new SL_DropTableAddition
                    {
                        SelectorTargets = Strings(x, "SelectorTargets"),
                        DropTableUIDsToAdd = Strings(x, "DropTableUIDsToAdd"),
                    }.ApplyTemplate();
                else
                    new SL_DropTable
                    {
                        // Only the UID and guaranteed drops are read, so random tables in the file
                        // give no drops in this stub, unlike SideLoader, which reads them too.
                        UID = (string)x.Element("UID"),
                        GuaranteedDrops = x.Elements("GuaranteedDrops").Elements("SL_ItemDrop").Select(d => new SL_ItemDrop
                        {
                            DroppedItemID = (int)d.Element("DroppedItemID"),
                            MinQty = (int?)d.Element("MinQty") ?? 1,
                            MaxQty = (int?)d.Element("MaxQty") ?? 1,
                        }).ToList(),
                    }.ApplyTemplate();
                tables++;
            }
            SL.Log.LogMessage("Pack " + Path.GetFileName(Path.GetDirectoryName(pack)) + ": " + items + " item(s), " + effects + " status effect(s)"
                + (tables > 0 ? ", " + tables + " drop table(s) and addition(s)." : "."));
        }

        private static System.Collections.Generic.List<string> Strings(XElement x, string list) => x.Elements(list).Elements("string").Select(e => (string)e).ToList();

        private static XElement[] Files(string pack, string kind)
        {
            string dir = Path.Combine(pack, kind);
            if (!Directory.Exists(dir)) return new XElement[0];
            return Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f).Select(f => XDocument.Load(f).Root).ToArray();
        }
    }
}
