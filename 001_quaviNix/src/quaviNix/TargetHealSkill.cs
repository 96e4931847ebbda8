using UnityEngine;

namespace quaviNix
{
    // Heals the selected target if it may be healed, otherwise the caster.
    [CreateAssetMenu(menuName = "quaviNix Skill/Target Heal", order = 999)]
    public class TargetHealSkill : HealSkill
    {
        [Header("Targets")]
        public bool canHealOthers = false;

        // who this heal lands on: a supportable other entity, else the caster itself
        Entity ResolveTarget(Entity caster)
        {
            Entity target = caster.target;
            if (canHealOthers && target != null && target != caster && target.health.current > 0 &&
                !caster.CanAttack(target) && ElriTec.WTPvPRules.MaySupport(caster, target))
                return target;
            return caster;
        }

        public override bool CheckTarget(Entity caster)
        {
            Entity target = ResolveTarget(caster);
            if (target == null || target.health.current <= 0) return false;
            // Apply reads caster.target, so a self heal selects the caster.
            caster.SetTarget(target);
            return true;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            return CheckDistanceTo(caster, ResolveTarget(caster), skillLevel, out destination);
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Entity target = caster.target;
            if (target == null || target.health.current <= 0) return;
            ServerHealingEvents.RestoreHealth(caster, target, GetTotalHeal(caster, skillLevel), true);
            target.mana.current += healsMana.Get(skillLevel);
        }
    }
}
