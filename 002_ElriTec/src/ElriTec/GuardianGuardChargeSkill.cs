/*
 * Guardian version of the warrior charge that also adds opening threat on the charged target.
 * Casting needs a Guardian player with a shield, and then the base self check must pass.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Guardian Guard Charge")]
    public sealed class GuardianGuardChargeSkill : WarriorChargeSkill
    {
        [Min(0f)]
        public float openingThreat = 20f;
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
            // Target and start position are read before the base charge runs, so the threat goes
            // to the target held at cast time.
            Entity target = caster != null ? caster.target : null;
            Vector3 beforeMovement = caster != null ? caster.transform.position : Vector3.zero;

            base.Apply(caster, skillLevel);

            // Threat is added only if the charge moved the caster more than 0.1 m; a charge that
            // did not move adds none.
            if (caster != null && target != null &&
                (caster.transform.position - beforeMovement).sqrMagnitude > .01f)
                target.GetComponent<MonsterThreatController>()?.
                    AddUtilityThreat(caster, openingThreat);
        }
    }
}
