using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VendavelRising
{
    /// How a fighter thinks:
    ///
    ///  - attack    chance to attack when it decides to
    ///  - defend    chance to take its defence when something comes at it
    ///  - random    chance to defend at a guess, when nothing comes at it
    ///  - open      how long it stays open to defend right after it attacks
    ///  - block     how much of its defending is blocking (the rest is sidestepping)
    ///  - dodge     how long it waits between two sidesteps
    internal static class FighterAI
    {
        /// <summary>
        /// One set of numbers per kind of fighter. Apply copies them onto the combat states, so a
        /// field changed here reaches a fighter only on his next Apply.
        /// </summary>
        internal sealed class Profile
        {
            /// <summary>
            /// Attack, Defend and RandomDefend are chances. DefendAfterAttack and DodgeCooldown are
            /// the seconds the log in Apply prints. BlockShare is a fraction: 0.85 means 85 of
            /// every 100 defences are blocks and 15 are sidesteps.
            /// </summary>
            public float Attack, Defend, RandomDefend, DefendAfterAttack, BlockShare, DodgeCooldown;
        }

        // Rastarte and Burac defend all the time; Burac blocks more than he sidesteps.
        internal static readonly Profile Rastarte = new Profile {
            Attack = 50f, Defend = 100f, RandomDefend = 70f, DefendAfterAttack = 1f, BlockShare = 0.6f, DodgeCooldown = 3f };
        /// <summary>
        /// Burac differs from Rastarte only in BlockShare: 0.85 against 0.6.
        /// </summary>
        internal static readonly Profile Burac = new Profile {
            Attack = 50f, Defend = 100f, RandomDefend = 70f, DefendAfterAttack = 1f, BlockShare = 0.85f, DodgeCooldown = 3f };

        // Soldiers attack and defend less than the two above.
        internal static readonly Profile Soldier = new Profile {
            Attack = 30f, Defend = 60f, RandomDefend = 60f, DefendAfterAttack = 1f, BlockShare = 0.85f, DodgeCooldown = 3f };

        // A bandit defends a bit less, which makes an encounter less punishing.
        internal static readonly Profile Bandit = new Profile {
            Attack = 20f, Defend = 40f, RandomDefend = 50f, DefendAfterAttack = 1f, BlockShare = 0.85f, DodgeCooldown = 3f };

        public static void Apply(Character c, Profile p, string who)
        {
            // A missing character is skipped without a log line.
            if (c == null) return;
            int count = 0;
            // Inactive children are included, so combat states that are switched off right now get
            // the profile too.
            foreach (AISCombatMelee melee in c.GetComponentsInChildren<AISCombatMelee>(true))
            {
                melee.ChanceToAttack = p.Attack;
                melee.ChanceToDefend = p.Defend;
                melee.ChanceToRandDefend = p.RandomDefend;
                melee.TimeForDefAfterAtk = p.DefendAfterAttack;
                melee.BlockMult = p.BlockShare;
                melee.DodgeCooldown = p.DodgeCooldown;
                // Both are switched on whatever the character had before, so every profile can
                // both block and sidestep.
                melee.CanBlock = true;
                melee.CanDodge = true;
                count++;
            }
            // A count of 0 means the character has no melee combat state, and nothing was changed.
            SceneLog.Info(who + "'s combat AI set on " + count + " combat state(s): attack " + p.Attack
                + ", defend " + p.Defend + ", random block " + p.RandomDefend + ", open to defend "
                + p.DefendAfterAttack + " s after attacking, block share " + p.BlockShare + ", dodge cooldown "
                + p.DodgeCooldown + " s.");
        }
    }

    /// What a fighter's health bar looks like: the game's own 'CharacterBar' layout instead of the
    /// players' bar.
    internal static class FighterBars
    {
        // The name of the layout the game's own characters use.
        private const string VanillaLayout = "CharacterBar";

        /// <summary>
        /// Kept for the whole session. Unity's null check turns a destroyed layout back into null,
        /// so Vanilla then searches again.
        /// </summary>
        private static Transform _vanilla;

        /// Gives the character the game's own bar layout, freeing its current bar.
        /// Leaves a character that already has it alone, and says so if that layout cannot be found.
        public static void UseVanilla(Character c)
        {
            CharacterBarManager m = c != null ? c.GetComponent<CharacterBarManager>() : null;
            if (m == null) return;
            // Compared by name only: any prefab named CharacterBar counts as done.
            if (m.BarDisplayPrefab != null && m.BarDisplayPrefab.name == VanillaLayout) return;

            Transform want = Vanilla();
            if (want == null)
            {
                VendavelRisingPlugin.Log.LogWarning("Fighter bars: no vanilla CharacterBar layout found; " + c.Name + " keeps the players' bar.");
                return;
            }

            // The prefab is swapped before the old bars are freed, so the new layout stays
            // assigned even if freeing fails below.
            m.BarDisplayPrefab = want;

            // The bars already shown were made from the old prefab; free them and clear the list.
            try
            {
                // The collection is read by reflection and no type is named. It only needs a
                // Values property and a parameterless Clear. Elements that are not
                // CharacterBarListener are not freed, but they are still cleared.
                object owned = Bars != null ? Bars.GetValue(m) : null;
                if (owned != null)
                {
                    PropertyInfo prop = owned.GetType().GetProperty("Values");
                    System.Collections.IEnumerable values = prop != null ? prop.GetValue(owned, null) as System.Collections.IEnumerable : null;
                    if (values != null) foreach (object b in values) { CharacterBarListener l = b as CharacterBarListener; if (l != null) l.Free(); }
                    MethodInfo clear = owned.GetType().GetMethod("Clear", Type.EmptyTypes);
                    if (clear != null) clear.Invoke(owned, null);
                }
            }
            catch (Exception ex)
            {
                // Not rethrown, and the character keeps the new prefab.
                VendavelRisingPlugin.Log.LogWarning("Fighter bars: " + c.Name + "'s old bar could not be freed (" + ex.GetType().Name + ").");
            }
        }

        private static Transform Vanilla()
        {
            if (_vanilla != null) return _vanilla;

            // In the world first, then among everything the game has loaded, inactive ones included.
            foreach (CharacterBarManager m in UnityEngine.Object.FindObjectsOfType<CharacterBarManager>())
                if (m != null && m.BarDisplayPrefab != null && m.BarDisplayPrefab.name == VanillaLayout)
                    return _vanilla = m.BarDisplayPrefab;

            // This pass takes a root transform that has no valid scene, which is a loaded asset
            // rather than an object placed in the world.
            foreach (Transform t in Resources.FindObjectsOfTypeAll<Transform>())
                if (t != null && t.name == VanillaLayout && t.parent == null && !t.gameObject.scene.IsValid())
                    return _vanilla = t;

            // Nothing is cached on a miss, so the next call searches again.
            return null;
        }

        /// <summary>
        /// Null if the field does not exist; UseVanilla then frees nothing.
        /// </summary>
        private static readonly FieldInfo Bars = AccessTools.Field(typeof(CharacterBarManager), "m_playerBar");
    }
}
