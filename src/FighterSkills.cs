using System.Collections.Generic;
using UnityEngine;

namespace VendavelRising
{
    /// Gives a fighter skills to use in a fight and uses them when a target is in reach.
    ///
    /// A skill the fighter does not know yet is made by its item id and given to him; while any is
    /// still missing he casts nothing.
    internal sealed class FighterSkills
    {
        private const float Angle = 60f;
        private const float CheckEvery = 0.2f;

        private readonly string _who;
        private readonly Entry[] _skills;
        /// <summary>
        /// Time.time before which Tick does nothing. 0 means check at once.
        /// </summary>
        private float _next;

        public FighterSkills(string who, params Entry[] skills) { _who = who; _skills = skills; }

        /// Forget the fight's state, so the next check runs at once.
        public void Reset()
        {
            _next = 0f;
            _rolled.Clear();
        }

        // Checks the fighter's skills against the given enemies, a few times a second.
        public void Tick(Character fighter, bool canUse, IEnumerable<Character> enemies)
        {
            CharacterSkillKnowledge ck = fighter != null && fighter.Inventory != null ? fighter.Inventory.SkillKnowledge : null;
            if (ck == null || Time.time < _next) return;
            // With CheckEvery at 0.2 s there are at most five checks a second.
            _next = Time.time + CheckEvery;

            bool missing = false;
            foreach (Entry s in _skills)
            {
                if (ck.IsItemLearned(s.Id)) continue;
                missing = true;
                Skill made = ItemManager.Instance.GenerateItemNetwork(s.Id) as Skill;
                if (made == null)
                {
                    SceneLog.Warn(_who + ": " + s.Name + " (" + s.Id + ") could not be made; he fights without it.");
                    // This overrides the 0.2 s wait set above, so the whole check pauses for 30 s,
                    // not just this skill.
                    _next = Time.time + 30f; // nothing there to wait for; ask again later, not every check
                    continue;
                }
                // A skill counts as known once it sits under the knowledge object. missing stays
                // true for this check, so casting can start on the next check at the earliest.
                made.transform.SetParent(ck.transform);
                made.ForceUpdateParentChange();
                SceneLog.Info(_who + "'s fighter knows " + s.Name + ".");
            }

            // The enemies still alive.
            List<Character> living = new List<Character>();
            foreach (Character c in enemies) if (c != null && c.Alive) living.Add(c);
            ForgetFinishedSwings(living);

            // No casting while a skill is still missing or the fighter is in no state to use one.
            if (missing || !canUse || !fighter.Alive || !fighter.InLocomotion || !fighter.NextIsLocomotion) return;

            // Skills are tried in the order given and at most one is used per check, so an earlier
            // entry takes priority.
            foreach (Entry s in _skills)
            {
                Skill sk = ck.GetItemFromItemID(s.Id) as Skill;
                if (sk == null || sk.InCooldown()) continue;

                // Only when there is someone in reach: nearest enemy in front.
                Character target = Target(fighter, s, living, out float best);
                if (target == null) continue;

                // One roll per swing, not one per check: a swing lasts several checks.
                if (s.Trigger == When.EnemySwinging && !_rolled.Add(target.UID.ToString())) continue;

                // Random.value lies in 0..1, so a Chance of 1 always passes and 0.25 passes about
                // one roll in four.
                if (Random.value > s.Chance) continue;

                sk.TryQuickSlotUse();
                SceneLog.Info(_who + " uses " + s.Name + " on " + target.Name + " (" + best.ToString("0.0") + " m).");
                return;
            }
        }

        // Whose swing has been rolled for. A character leaves locomotion only while acting, so once
        // he is back in it he has finished - and the next roll for him is a new swing.
        // Someone gone from the list is gone too, dead or away.
        private readonly HashSet<string> _rolled = new HashSet<string>();

        /// <summary>
        /// Keeps only enemies that are alive and out of locomotion, so anyone else's next swing
        /// gets a fresh roll.
        /// </summary>
        private void ForgetFinishedSwings(List<Character> living)
        {
            if (_rolled.Count == 0) return;
            HashSet<string> current = new HashSet<string>();
            foreach (Character c in living)
                if (!c.InLocomotion) current.Add(c.UID.ToString());
            _rolled.IntersectWith(current);
        }

        // Nearest living character the skill can reach, in front of the fighter.
        private static Character Target(Character fighter, Entry s, List<Character> enemies, out float best)
        {
            Character who = null;
            // Starting at the skill's range makes it the cut-off, and it then shrinks to the
            // nearest hit. With range 5 and enemies at 4 m and 3 m, the one at 3 m wins.
            best = s.Range;
            foreach (Character e in enemies)
            {
                Vector3 to = e.transform.position - fighter.transform.position;
                float d = to.magnitude;
                // Distance is measured in 3D before the height is dropped; only the facing angle
                // is flat.
                to.y = 0f;
                if (d > best) continue;
                if (Vector3.Angle(fighter.transform.forward, to) > Angle) continue;
                // Answering a swing: the enemy must be acting (out of locomotion) and facing the fighter.
                if (s.Trigger == When.EnemySwinging && (e.InLocomotion || Vector3.Angle(e.transform.forward, -to) > Angle)) continue;
                best = d;
                who = e;
            }
            return who;
        }

        /// The players' characters in the scene.
        public static IEnumerable<Character> Players()
        {
            // The values are UIDs; one that no longer resolves to a character is skipped.
            foreach (string uid in CharacterManager.Instance.PlayerCharacters.Values)
            {
                Character c = CharacterManager.Instance.GetCharacter(uid);
                if (c != null) yield return c;
            }
        }

        internal enum When { Ready, EnemySwinging }
        internal sealed class Entry { public int Id; public string Name; public float Range; public When Trigger; public float Chance = 1f; }
    }
}
