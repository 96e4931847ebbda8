/*
 * Guardian shield bash: the warrior interrupt plus utility threat on the target and a body visual,
 * castable only by a Guardian player with a shield equipped.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Guardian Shield Bash")]
    public sealed class GuardianShieldBashSkill : WarriorInterruptSkill
    {
        [Min(0f)]
        public float utilityThreat = 12f;
        public GameObject presentationVfx;
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            if (caster is Player player &&
                player.specialization == SpecializationId.Guardian &&
                player.equipment is PlayerEquipment equipment &&
                equipment.HasEquippedShieldItem())
                return CheckBaseSelf(caster, skillLevel);
            return false;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Entity target = caster != null ? caster.target : null;
            // The target is taken before the base interrupt runs. Threat is added afterward
            // whether or not the interrupt took effect, and is skipped if the target has no threat
            // controller.
            base.Apply(caster, skillLevel);
            target?.GetComponent<MonsterThreatController>()?.
                AddUtilityThreat(caster, utilityThreat);
            WTSkillVfx.PlayOnBody(presentationVfx,caster,target);
        }
    }
}
