/*
 * Rogue auto-attack that only works when the equipped weapon category matches the player's
 * specialization. Its static weapon checks are shared by the other Rogue skills' CheckSelf.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Rogue Normal Attack")]
    public sealed class RogueNormalAttackSkill : TargetDamageSkill
    {
        internal static bool HasRogueWeapon(Entity caster)
        {
            var category = WeaponCategory(caster);
            return category == "WeaponRogueDagger" || category == "WeaponRogueClaws";
        }

        // One specialization = one weapon. A Rogue (or already-switched)
        // character keeps only the active specialization's attacks: Cutthroat
        // can auto-attack with daggers, Dirty Fighter with claws.
        internal static bool HasCurrentSpecWeapon(Entity caster)
        {
            Player player = caster as Player;
            if (player == null) return false;
            string category = WeaponCategory(caster);
            // VeilMaster requires daggers and FrenzyClaws requires claws. Any other specialization
            // accepts either weapon.
            if (player.specialization == SpecializationId.VeilMaster)
                return category == "WeaponRogueDagger";
            if (player.specialization == SpecializationId.FrenzyClaws)
                return category == "WeaponRogueClaws";
            return HasRogueWeapon(caster); // unchosen/legacy: either weapon
        }

        private static string WeaponCategory(Entity caster)
        {
            // Without a caster or equipment this yields a category that matches no Rogue weapon,
            // so every weapon check fails.
            return caster != null && caster.equipment != null
                ? caster.equipment.GetEquippedWeaponCategory()
                : "";
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            // Non-players and other classes fail before the weapon is looked at.
            return player != null && player.baseClass == PlayerBaseClass.Rogue &&
                   HasCurrentSpecWeapon(caster) && base.CheckSelf(caster, skillLevel);
        }
    }
}
