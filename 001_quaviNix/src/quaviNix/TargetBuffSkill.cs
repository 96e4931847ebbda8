using UnityEngine;

namespace quaviNix
{
    // Buffs the selected target if it may be buffed (friend or, for debuffs, enemy), otherwise
    // the caster.
    [CreateAssetMenu(menuName = "quaviNix Skill/Target Buff", order = 999)]
    public class TargetBuffSkill : BuffSkill
    {
        [Header("Targets")]
        public bool canBuffOthers = true;
        public bool canBuffEnemies = false;

        Entity ResolveTarget(Entity caster)
        {
            Entity target = caster.target;
            if (target != null && target != caster && target.health.current > 0)
            {
                if (caster.CanAttack(target))
                {
                    if (canBuffEnemies) return target;
                }
                else if (canBuffOthers && ElriTec.WTPvPRules.MaySupport(caster, target))
                    return target;
            }
            return caster;
        }

        public override bool CheckTarget(Entity caster)
        {
            Entity target = ResolveTarget(caster);
            if (target == null || target.health.current <= 0) return false;
            // Apply reads caster.target, so a self buff selects the caster.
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
            if (target == null || target.skills == null) return;
            // Casting again refreshes the buff instead of stacking it.
            target.skills.AddOrRefreshBuff(new Buff(this, skillLevel));
            SpawnEffect(caster, target);
        }
    }
}
