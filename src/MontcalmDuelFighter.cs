using SideLoader;
using SideLoader.Model;

namespace VendavelRising
{
    // Rastarte's fighter: the template the duel spawns him from.
    internal static partial class MontcalmDuel
    {
        /// <summary>
        /// Spawned only by Spawn. Each spawn is settled, made a careful duelist whose Raw damage
        /// multiplier is raised to rawMultiplier, and scaled for co-op. Frame holds his AI off
        /// until Release.
        /// </summary>
        private static SL_Character Fighter(string uid, int health, float rawMultiplier)
        {
            SL_Character template = new SL_Character { UID = uid, Name = RastarteName, SaveType = CharSaveType.Temporary };
            template.ShouldSpawn = () => false;
            // He fights the players until Fall turns him to their side.
            template.Faction = Character.Factions.Mercs;
            template.TargetableFactions = new[] { Character.Factions.Player };
            // Dressed as the figure who stands after the duel.
            template.Helmet_ID = 3000141;
            template.Chest_ID = 3100080;
            template.Boots_ID = 3000034;
            template.Health = health;
            template.LootableOnDeath = false;
            template.DropWeapons = false;
            template.CharacterVisualsData = new SL_Character.VisualData { Gender = Character.Gender.Male, SkinIndex = 3, HeadVariationIndex = 2, HairStyleIndex = 1, HairColorIndex = 1 };
            template.AI = new SL_CharacterAIMelee { CanDodge = true, CanBlock = true };
            template.ApplyTemplate();
            template.OnSpawn += (c, _) =>
            {
                if (c == null)
                {
                    SceneLog.Warn("Montcalm: Rastarte's fighter spawned without a character on this screen.");
                    return;
                }
                SpawnedCharacters.Settle(c, Character.SpellCastType.NONE);
                CarefulDuelist(c, rawMultiplier);
                CoopScaling.Apply(c);
            };
            return template;
        }
    }
}
