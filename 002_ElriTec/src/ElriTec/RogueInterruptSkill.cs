/*
 * Reuses the warrior interrupt for Rogues. It restricts casting to non-FrenzyClaws players holding
 * their specialization's weapon, then finishes with CheckBaseSelf instead of the warrior's own
 * CheckSelf.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Rogue Interrupt")]
    public sealed class RogueInterruptSkill : WarriorInterruptSkill
    {
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            return player != null && player.baseClass == PlayerBaseClass.Rogue &&
                player.specialization != SpecializationId.FrenzyClaws &&
                RogueNormalAttackSkill.HasCurrentSpecWeapon(caster) && CheckBaseSelf(caster, skillLevel);
        }
    }
}
