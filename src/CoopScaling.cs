/*
 * Applies co-op level scaling to a spawned character by giving its stats the loaded CoopStats
 * asset named DefaultCoopStats and setting its private delayed-apply flag through reflection.
 */
using HarmonyLib;
using UnityEngine;

namespace VendavelRising
{
    // Co-op level scaling for the fortress summons: each spawned character gets
    // the DefaultCoopStats asset and its delayed co-op stats application flag.
    internal static class CoopScaling
    {
        private const string AssetName = "DefaultCoopStats";

        /// <summary>
        /// Cached after the first successful lookup; while no asset is found it stays null and
        /// every call searches again.
        /// </summary>
        private static CoopStats _asset;

        private static CoopStats Asset()
        {
            if (_asset != null) return _asset;
            // FindObjectsOfTypeAll also returns loaded assets that are not placed in any scene,
            // which is how a stats asset can be found.
            foreach (var cs in Resources.FindObjectsOfTypeAll<CoopStats>())
            {
                if (cs != null && cs.name == AssetName)
                {
                    _asset = cs;
                    break;
                }
            }
            return _asset;
        }

        /// <summary>
        /// Resolved once when the type is first used; if the field does not exist this is null and
        /// the flag step is skipped.
        /// </summary>
        private static readonly System.Reflection.FieldInfo DelayedApply =
            AccessTools.Field(typeof(CharacterStats), "m_delayedApplyCoopStats");

        public static void Apply(Character c)
        {
            if (c == null || c.Stats == null) return;
            // Runs before the asset check, so it happens even when scaling is skipped.
            FighterBars.UseVanilla(c);
            var asset = Asset();
            if (asset == null)
            {
                VendavelRisingPlugin.Log.LogWarning("Co-op scaling: no DefaultCoopStats asset loaded; " + c.Name + " will not scale.");
                return;
            }
            c.Stats.CoopStats = asset;
            if (DelayedApply != null) DelayedApply.SetValue(c.Stats, true);
        }
    }
}
