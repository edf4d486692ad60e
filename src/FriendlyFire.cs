using System.Collections.Generic;
using HarmonyLib;

namespace VendavelRising
{
    /// An ally ignores a player's hit. It still fights the enemies - nothing about attacking or being
    /// attacked changes - it only stops turning on a player who hit it.
    ///
    /// 'CharHurt' on the victim's AI is where a hit reaches it, so this is the one place to stop it.
    internal static class FriendlyFire
    {
        /// <summary>
        /// UIDs, kept for the whole session; nothing here removes one.
        /// </summary>
        private static readonly HashSet<string> Allies = new HashSet<string>();
        private static readonly HashSet<string> Logged = new HashSet<string>();

        internal static void Ally(Character c) { if (c != null) Allies.Add(c.UID); }

        [HarmonyPatch(typeof(CharacterAI), "CharHurt")]
        internal static class Hurt
        {
            [HarmonyPrefix]
            private static bool Prefix(CharacterAI __instance, Character _dealerChar)
            {
                Character victim = __instance != null ? __instance.Character : null;
                // A dealer with a player system counts as a player.
                if (victim == null || _dealerChar == null || _dealerChar.OwnerPlayerSys == null) return true;             // not a player
                if (victim.Faction != Character.Factions.Player || !Allies.Contains(victim.UID)) return true;          // not one of ours
                // Logged once per ally, not once per hit.
                if (Logged.Add(victim.UID))
                    SceneLog.Info("Friendly fire: " + victim.Name + " (" + victim.UID + ") was hit by " + _dealerChar.Name + " and keeps its target (an ally ignores players' hits).");
                // Returning false skips CharHurt itself, so the ally's AI gets no notice of this
                // hit.
                return false;
            }
        }
    }
}
