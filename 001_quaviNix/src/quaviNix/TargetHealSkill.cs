using UnityEngine;

namespace quaviNix
{
    // Heals a friendly selected target, or the caster when nothing friendly is selected.
    [CreateAssetMenu(menuName = "quaviNix Skill/Target Heal", order = 999)]
    public class TargetHealSkill : HealSkill
    {
        // alive, not hostile and allowed to be supported by the caster
        static bool IsFriendly(Entity caster, Entity candidate)
        {
            return candidate != null && candidate.health.current > 0 &&
                   !caster.CanAttack(candidate) && ElriTec.WTPvPRules.MaySupport(caster, candidate);
        }

        public override bool CheckTarget(Entity caster)
        {
            // Apply reads caster.target, so a self heal selects the caster.
            if (caster.target != caster && !IsFriendly(caster, caster.target))
                caster.SetTarget(caster);
            return caster.target != null && caster.target.health.current > 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            Entity target = caster.target != null && IsFriendly(caster, caster.target) ? caster.target : caster;
            destination = Utils.ClosestPoint(target, caster.transform.position);
            return Utils.ClosestDistance(caster, target) <= castRange.Get(skillLevel);
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Entity target = caster.target != null ? caster.target : caster;
            if (target.health.current <= 0) return;
            ServerHealingEvents.RestoreHealth(caster, target, GetTotalHeal(caster, skillLevel), true);
            target.mana.current += healsMana.Get(skillLevel);
        }
    }
}
