/*
 * Damages the caster's current target directly, with no projectile. CheckTarget requires a target
 * the caster may attack, CheckDistance measures range to that same target, and Apply works out the
 * damage for the skill level, lets an optional scaling hook change it, and deals it with that
 * level's stun chance and stun time.
 */
using UnityEngine;

namespace quaviNix
{
    // Hits the selected target once (melee or instant), e.g. the normal attacks.
    [CreateAssetMenu(menuName = "quaviNix Skill/Target Damage", order = 999)]
    public class TargetDamageSkill : DamageSkill
    {
        public override bool CheckTarget(Entity caster)
        {
            return caster.target != null && caster.CanAttack(caster.target);
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            return CheckDistanceTo(caster, caster.target, skillLevel, out destination);
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            int amount = GetTotalDamage(caster, skillLevel);
            // The hook is a static delegate that may be unset; when set, its return value replaces
            // the amount.
            if (ScaleDirectPlayerNormalAttack != null)
                amount = ScaleDirectPlayerNormalAttack(caster, this, amount);
            caster.combat.DealDamageAt(caster.target, amount, stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier);
        }
    }
}
