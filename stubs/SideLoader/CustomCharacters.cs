// Stand-in for SideLoader's character spawning: templates made into characters of the scene, with their looks, and their removal.
using System.Collections.Generic;
using UnityEngine;

namespace SideLoader
{
    public static class CustomCharacters
    {
        internal static readonly Dictionary<string, SL_Character> Templates = new Dictionary<string, SL_Character>();

        internal static Character Make(SL_Character t, Vector3 position, Quaternion rotation, string uid)
        {
            var go = new GameObject(t.Name);
            go.transform.SetPositionAndRotation(position, rotation);
            Character c = Character.Create(go, uid, t.Name, t.Faction, t.Health);
            if (t.CharacterVisualsData != null) c.Sex = t.CharacterVisualsData.Gender;
            // His looks, from the template's visual data, with the body slot a chest piece is worn on.
            var looks = new GameObject("Visuals");
            looks.transform.SetParent(go.transform, false);
            CharacterVisuals visuals = looks.AddComponent<CharacterVisuals>();
            if (t.CharacterVisualsData != null)
            {
                SL_Character.VisualData v = t.CharacterVisualsData;
                visuals.VisualData = new CharacterVisualData { Gender = v.Gender, SkinIndex = v.SkinIndex, HeadVariationIndex = v.HeadVariationIndex, HairStyleIndex = v.HairStyleIndex, HairColorIndex = v.HairColorIndex };
            }
            var body = new GameObject("BodyVisualSlot");
            body.transform.SetParent(looks.transform, false);
            body.AddComponent<BodyVisualSlot>();
            if (t.TargetableFactions != null) c.TargetingSystem.TargetableFactions = t.TargetableFactions;
            if (t.AI != null)
            {
                // The AI walks the navmesh, and wanders or follows in its first state.
                go.AddComponent<CharacterAI>();
                go.AddComponent<UnityEngine.AI.NavMeshAgent>();
                var states = new GameObject("AIStates");
                states.transform.SetParent(go.transform, false);
                states.AddComponent<AISWander>();
            }
            // A melee AI fights from its combat state: how often it attacks, blocks and dodges.
            if (t.AI is SL_CharacterAIMelee melee)
            {
                var combat = new GameObject("AISCombatMelee").AddComponent<AISCombatMelee>();
                combat.transform.SetParent(go.transform, false);
                combat.CanBlock = melee.CanBlock;
                combat.CanDodge = melee.CanDodge;
            }
            // The health bar over him, in the layout of the body he is copied from.
            go.AddComponent<CharacterBarManager>();
            foreach (int? id in new[] { t.Weapon_ID, t.Shield_ID, t.Helmet_ID, t.Chest_ID, t.Boots_ID, t.Backpack_ID })
            {
                if (id.HasValue && id.Value > 0 && ItemManager.Instance.GenerateItem(id.Value) is Equipment gear) c.Inventory.Equip(gear);
            }
            if (t.LootableOnDeath) go.AddComponent<LootableOnDeath>();
            foreach (string table in t.DropTableUIDs ?? new string[0])
            {
                if (SL_DropTable.Tables.TryGetValue(table, out SL_DropTable drops)) drops.GenerateDrops(c.Inventory.Pouch.transform);
            }
            return c;
        }

        /// <summary>Removes a spawned character on every screen.</summary>
        public static void DestroyCharacterRPC(string uid)
        {
            Character c = CharacterManager.Instance.GetCharacter(uid);
            if (c != null) Object.Destroy(c.gameObject);
        }
    }
}
