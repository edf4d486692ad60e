// Stand-in for SideLoader's templates: characters, quests, items and drop tables described in code and applied to the game.
using System;
using System.Collections.Generic;
using System.Linq;
using SideLoader.Model;
using UnityEngine;

namespace SideLoader.Model
{
    /// <summary>
    /// The save type is stored on SL_Character, but Spawn and CustomCharacters.Make here never read
    /// it; in SideLoader, Scene and Follower characters are kept across saves, while Temporary ones
    /// are not.
    /// </summary>
    public enum CharSaveType { Temporary, Scene, Follower }
}

namespace SideLoader.SaveData
{
    /// <summary>Data kept in each player's save; the game's save calls Save and, on load, ApplyLoadedSave.</summary>
    public abstract class PlayerSaveExtension
    {
        public abstract void Save(Character character, bool isWorldHost);
        public abstract void ApplyLoadedSave(Character character, bool isWorldHost);
    }
}

namespace SideLoader
{
    public enum QuestLogEntrySignatureType { NormalText, Simple = NormalText, AddOnQuestProgress }

    public class SL_CharacterAI { }

    public class SL_CharacterAIMelee : SL_CharacterAI
    {
        public bool CanDodge;
        public bool CanBlock;
    }

    /// <summary>A character described in code: ApplyTemplate registers it, Spawn makes one in the scene.</summary>
    public class SL_Character
    {
        public class VisualData
        {
            public Character.Gender Gender;
            public int SkinIndex, HeadVariationIndex, HairStyleIndex, HairColorIndex;
        }

        public string UID;
        public string Name;
        public CharSaveType SaveType;
        public Func<bool> ShouldSpawn;
        public Character.Factions Faction;
        public Character.Factions[] TargetableFactions;
        public int? Weapon_ID, Shield_ID, Helmet_ID, Chest_ID, Boots_ID, Backpack_ID;
        public float Health = 100f;
        /// <summary>
        /// Spawning in this stub never reads Damage_Resists or DropWeapons, so the character keeps
        /// the defaults of Character.Create; SideLoader sets the character's damage resistances
        /// from this array.
        /// </summary>
        public float[] Damage_Resists;
        public bool LootableOnDeath;
        public bool DropWeapons;
        public string[] DropTableUIDs;
        public SL_CharacterAI AI;
        public VisualData CharacterVisualsData;

        /// <summary>Raised with the new character and the spawn's extra data.</summary>
        public event Action<Character, string> OnSpawn;

        public void ApplyTemplate() => CustomCharacters.Templates[UID] = this;

        /// <summary>
        /// This stub builds the character at once on this machine only; in an online game,
        /// SideLoader sends the spawn to every client, so each of them makes the same character.
        /// </summary>
        public Character Spawn(Vector3 position, Vector3 rotation, string characterUID, string extraRpcData)
        {
            Character c = CustomCharacters.Make(this, position, Quaternion.Euler(rotation), characterUID ?? UID);
            OnSpawn?.Invoke(c, extraRpcData);
            return c;
        }
    }

    public class SL_ItemDrop
    {
        public int DroppedItemID;
        public int MinQty = 1, MaxQty = 1;
    }

    public class SL_ItemDropChance : SL_ItemDrop
    {
        public int DiceValue;
    }

    /// <summary>Rolls a number of drops, each one item picked by dice weight against a no-drop weight.</summary>
    public class SL_RandomDropGenerator
    {
        public int MinNumberOfDrops = 1, MaxNumberOfDrops = 1;
        public int NoDrop_DiceValue;
        public List<SL_ItemDropChance> Drops = new List<SL_ItemDropChance>();
    }

    /// <summary>A drop table: ApplyTemplate registers it by UID; GenerateDrops puts its items into a container.</summary>
    public class SL_DropTable
    {
        internal static readonly Dictionary<string, SL_DropTable> Tables = new Dictionary<string, SL_DropTable>();

        public string UID;
        public List<SL_ItemDrop> GuaranteedDrops = new List<SL_ItemDrop>();
        public List<SL_RandomDropGenerator> RandomTables = new List<SL_RandomDropGenerator>();

        public void ApplyTemplate() => Tables[UID] = this;

        public void GenerateDrops(Transform container)
        {
            var target = container.GetComponent<ItemContainer>();
            foreach (SL_ItemDrop drop in GuaranteedDrops) Give(target, container, drop);
            foreach (SL_RandomDropGenerator table in RandomTables)
            {
                int rolls = UnityEngine.Random.Range(table.MinNumberOfDrops, table.MaxNumberOfDrops + 1);
                for (int i = 0; i < rolls; i++)
                {
                    int dice = UnityEngine.Random.Range(0, table.NoDrop_DiceValue + table.Drops.Sum(d => d.DiceValue));
                    foreach (SL_ItemDropChance d in table.Drops)
                    {
                        dice -= d.DiceValue;
                        if (dice < 0) { Give(target, container, d); break; }
                    }
                }
            }
        }

        private static void Give(ItemContainer target, Transform container, SL_ItemDrop drop)
        {
            int qty = UnityEngine.Random.Range(drop.MinQty, drop.MaxQty + 1);
            if (qty <= 0) return;
            if (drop.DroppedItemID == ItemContainer.SilverID && target != null) { target.AddSilver(qty); return; }
            for (int i = 0; i < qty; i++)
            {
                Item item = ItemManager.Instance.GenerateItem(drop.DroppedItemID);
                if (item == null) return;
                if (target != null) target.AddItem(item);
                else item.transform.SetParent(container, false);
            }
        }
    }

    /// <summary>Extra drops for existing merchants or containers, by their UIDs.</summary>
    public class SL_DropTableAddition
    {
        private static readonly List<SL_DropTableAddition> s_registeredDropTableSources = new List<SL_DropTableAddition>();

        public List<string> SelectorTargets = new List<string>();
        /// <summary>The registered drop tables (SL_DropTable UIDs) each target also generates from.</summary>
        public List<string> DropTableUIDsToAdd = new List<string>();

        public void ApplyTemplate() { if (!s_registeredDropTableSources.Contains(this)) s_registeredDropTableSources.Add(this); }

        /// <summary>Generates every addition that targets the merchant into its restocked pouch.</summary>
        internal static void ApplyTo(string merchantUID, ItemContainer pouch)
        {
            foreach (SL_DropTableAddition addition in s_registeredDropTableSources)
            {
                if (!addition.SelectorTargets.Contains(merchantUID)) continue;
                foreach (string uid in addition.DropTableUIDsToAdd)
                    if (SL_DropTable.Tables.TryGetValue(uid, out SL_DropTable table)) table.GenerateDrops(pouch.transform);
            }
        }
    }

    public abstract class SL_ItemExtension
    {
        internal abstract void Apply(Item item);
    }

    public class SL_QuestLogEntrySignature
    {
        public string UID;
        public string Text;
        public QuestLogEntrySignatureType Type;

        public void Apply(QuestLogEntrySignature signature)
        {
            signature.UID = UID;
            signature.Text = Text;
            signature.Type = (QuestLogEntrySignature.SignatureType)Type;
        }
    }

    public class SL_QuestProgress : SL_ItemExtension
    {
        public SL_QuestLogEntrySignature[] LogSignatures;

        internal override void Apply(Item item)
        {
            QuestProgress progress = item.GetComponent<QuestProgress>() ?? item.gameObject.AddComponent<QuestProgress>();
            progress.EditorLogSignatures = new List<QuestLogEntrySignature>();
            foreach (SL_QuestLogEntrySignature s in LogSignatures ?? new SL_QuestLogEntrySignature[0])
            {
                var signature = new QuestLogEntrySignature();
                s.Apply(signature);
                progress.EditorLogSignatures.Add(signature);
            }
        }
    }

    /// <summary>An item made from a copy of an existing one (Target_ItemID) under a new ID.</summary>
    public class SL_Item
    {
        public int Target_ItemID;
        public int New_ItemID;
        public string Name;
        public string Description;
        public SL_ItemExtension[] ItemExtensions;

        public virtual void ApplyTemplate()
        {
            Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(Target_ItemID);
            if (prefab == null)
            {
                SL.Log.LogWarning("Item template " + Target_ItemID + " not found; " + New_ItemID + " not made.");
                return;
            }
            Item item = ResourcesPrefabManager.Instance.GetItemPrefab(New_ItemID);
            if (item == null)
            {
                item = UnityEngine.Object.Instantiate(prefab);
                UnityEngine.Object.DontDestroyOnLoad(item.gameObject);
                item.ItemID = New_ItemID;
                ResourcesPrefabManager.Instance.AddItemPrefab(item);
            }
            if (Name != null) item.Name = Name;
            if (Description != null) item.Description = Description;
            item.name = New_ItemID + "_" + item.Name;
            foreach (SL_ItemExtension extension in ItemExtensions ?? new SL_ItemExtension[0]) extension.Apply(item);
        }
    }

    /// <summary>A status effect made from a copy of an existing one under a new identifier.</summary>
    public class SL_StatusEffect
    {
        public string TargetStatusIdentifier;
        public string StatusIdentifier;
        public string Name;
        public string Description;
        public float Lifespan;

        public void ApplyTemplate()
        {
            StatusEffect prefab = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(TargetStatusIdentifier);
            if (prefab == null)
            {
                SL.Log.LogWarning("Status effect template " + TargetStatusIdentifier + " not found; " + StatusIdentifier + " not made.");
                return;
            }
            StatusEffect effect = UnityEngine.Object.Instantiate(prefab);
            UnityEngine.Object.DontDestroyOnLoad(effect.gameObject);
            effect.IdentifierName = StatusIdentifier;
            effect.name = StatusIdentifier;
            if (Name != null) effect.StatusName = Name;
            if (Description != null) effect.Description = Description;
            if (Lifespan > 0f) effect.Lifespan = Lifespan;
            ResourcesPrefabManager.Instance.AddStatusEffectPrefab(effect);
        }
    }

    public class SL_Quest : SL_Item
    {
        public bool IsSideQuest;

        public override void ApplyTemplate()
        {
            base.ApplyTemplate();
            if (ResourcesPrefabManager.Instance.GetItemPrefab(New_ItemID) is Quest quest) quest.IsSideQuest = IsSideQuest;
        }
    }
}
