/*
 * A buff skill that only a Bloodbound player can cast, and only while wielding the weapon category
 * tied to their specialization: the two-handed sword for Bloodforged, the scepter for Bloodmender.
 * The caster is always both target and destination. Applying it starts the blood surge on the
 * player's BloodboundRuntime, then adds or refreshes the buff and spawns the effect.
 */
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName="Wandering Tales Skill/Blood Surge")]
    public sealed class BloodboundSurgeSkill : BuffSkill
    {
        public const string TwoHandedSword = "WeaponWarriorTwoHandedSword";
        public const string Scepter = "WeaponScepter";
        /// <summary>
        /// Any specialization other than these two returns false, whatever the category.
        /// </summary>
        public static bool AcceptsWeapon(SpecializationId specialization, string category) =>
            specialization == SpecializationId.Bloodforged
                ? category == TwoHandedSword
                : specialization == SpecializationId.Bloodmender && category == Scepter;

        /// <summary>
        /// The base check runs last, so it is reached only when the caster is a Bloodbound player
        /// with equipment and a matching weapon.
        /// </summary>
        public override bool CheckSelf(Entity caster, int level) =>
            caster is Player player && player.baseClass == PlayerBaseClass.Bloodbound &&
            player.equipment != null && AcceptsWeapon(player.specialization, player.equipment.GetEquippedWeaponCategory()) &&
            base.CheckSelf(caster, level);
        public override bool CheckTarget(Entity caster) => caster is Player;
        public override bool CheckDistance(Entity caster, int level, out Vector3 destination)
        { destination = caster != null ? caster.transform.position : Vector3.zero; return caster is Player; }
        public override void Apply(Entity caster, int level)
        {
            Player player = caster as Player; if (player == null) return;
            // The surge is timed by the same buffTime level value as the buff; a null runtime
            // skips only the surge, and the buff and effect are still applied.
            BloodboundRuntime runtime = BloodboundRuntime.GetOrAdd(player); runtime?.StartBloodSurge(buffTime.Get(level));
            player.skills.AddOrRefreshBuff(new Buff(this, level)); SpawnEffect(caster, caster);
        }
    }
}
