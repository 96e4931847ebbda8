using System;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// A skill that hurts. Its damage is the caster's level power, combat damage, weapon roll,
    /// the skill's own damage and its attribute bonus.
    /// </summary>
    public abstract class DamageSkill : ScriptableSkill
    {
        [Header("Damage")]
        public LinearInt damage = new LinearInt { baseValue = 1 };
        public LinearFloat stunChance; // range [0,1]
        public LinearFloat stunTime;   // in seconds
        [Tooltip("Threat this skill's damage causes, as a multiple of the damage.")]
        public float threatMultiplier = 1;

        [Header("Attribute Scaling")]
        [Tooltip("The caster attribute whose points add to this skill's damage.")]
        public DamageScalingAttribute scalingAttribute = DamageScalingAttribute.None;
        [Min(0)] public float damagePerAttributePoint = 1;

        // Player power gained per character level, part of every player hit.
        public const int LevelPowerPerLevel = 4;

        /// <summary>
        /// Scales the final amount of direct player normal attacks by role; installed by the
        /// normal attack rules, applied in TargetDamageSkill.Apply.
        /// </summary>
        public static Func<Entity, ScriptableSkill, int, int> ScaleDirectPlayerNormalAttack;

        // e.g. 4 per level gives 240 at level 60; monsters get their power from combat damage
        public static int GetLevelPower(Entity caster)
        {
            return caster is Player ? LevelPowerPerLevel * CharacterLevel(caster) : 0;
        }

        // attribute points times the amount per point, 0 for entities without attributes
        public static int GetScalingAttributeBonus(Entity caster, DamageScalingAttribute attribute, float perPoint)
        {
            Player player = caster as Player;
            if (player == null) return 0;
            PlayerAttribute source;
            switch (attribute)
            {
                case DamageScalingAttribute.Strength: source = player.strength; break;
                case DamageScalingAttribute.Agility: source = player.agility; break;
                case DamageScalingAttribute.Intelligence: source = player.intelligence; break;
                case DamageScalingAttribute.Willpower: source = player.willpower; break;
                default: return 0;
            }
            return source != null ? Mathf.RoundToInt(source.totalValue * perPoint) : 0;
        }

        // the bonus from this skill's scaling attribute, e.g. 30 Strength at 1.5 per point is 45
        public int GetAttributeDamage(Entity caster)
        {
            return GetScalingAttributeBonus(caster, scalingAttribute, damagePerAttributePoint);
        }

        // The attribute part of an offensive hit. Skills scale with their own attribute, so this
        // is the same bonus; it is named apart from barriers and previews that use it too.
        public int GetOffensiveAttributeDamage(Entity caster)
        {
            return GetAttributeDamage(caster);
        }

        // everything except the weapon roll
        int GetFixedDamage(Entity caster, int skillLevel)
        {
            return GetLevelPower(caster) +
                   caster.combat.damage +
                   damage.Get(skillLevel) +
                   GetOffensiveAttributeDamage(caster);
        }

        // one hit, with a fresh weapon damage roll
        public int GetTotalDamage(Entity caster, int skillLevel)
        {
            int roll = caster.equipment != null ? caster.equipment.GetEquippedWeaponDamageRollAdjustment() : 0;
            return GetFixedDamage(caster, skillLevel) + roll;
        }

        // the lowest and highest hit the weapon roll allows, e.g. for tooltips
        public virtual void GetTotalDamageRange(Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            int total = GetFixedDamage(caster, skillLevel);
            GetWeaponRollRange(caster, out int lowest, out int highest);
            minimumDamage = total + lowest;
            maximumDamage = total + highest;
        }

        // Combat damage counts the equipped weapon's average; a roll moves a hit between the
        // weapon's minimum and maximum.
        static void GetWeaponRollRange(Entity caster, out int lowest, out int highest)
        {
            lowest = 0;
            highest = 0;
            int index = caster.equipment != null ? caster.equipment.GetEquippedWeaponIndex() : -1;
            if (index == -1) return;
            Item weapon = caster.equipment.slots[index].item;
            // a broken weapon adds nothing, so it has no roll either
            if (weapon.CheckDurability() && EquipmentWeaponDamage.TryResolve(weapon, out int minDamage, out int maxDamage))
            {
                int average = EquipmentWeaponDamage.GetAverage(weapon);
                lowest = minDamage - average;
                highest = maxDamage - average;
            }
        }

        // a share of one hit, at least 1, e.g. 0.75 of 40 is 30
        public int GetCoefficientDamage(Entity caster, int skillLevel, float coefficient)
        {
            return Mathf.Max(1, Mathf.RoundToInt(GetTotalDamage(caster, skillLevel) * coefficient));
        }

        public override string ToolTip(int skillLevel, bool showRequirements = false, int characterLevel = 1)
        {
            return base.ToolTip(skillLevel, showRequirements, characterLevel)
                .Replace("{DAMAGE}", damage.Get(skillLevel).ToString())
                .Replace("{STUNCHANCE}", Mathf.RoundToInt(stunChance.Get(skillLevel) * 100).ToString())
                .Replace("{STUNTIME}", stunTime.Get(skillLevel).ToString("F1"));
        }
    }
}
