/*
 * Implements the Acolyte basic attack, which branches on weapon. A hammer strikes directly at
 * melee range, and a holy staff fires a networked projectile limited by the skill's cast range.
 * Damage is scaled through PlayerNormalAttackDamage before the branch. Staff projectiles are
 * registered with the faith runtime, so their later impact both uses and earns faith stacks.
 */
using Mirror;
using UnityEngine;
namespace ElriTec
{
    [CreateAssetMenu(menuName="Wandering Tales Skill/Acolyte Normal Attack")]
    public sealed class AcolyteNormalAttackSkill : quaviNix.TargetDamageSkill
    {
        private const string HolyStaffCategory = "WeaponAcolyteHolyStaff";
        private const string HammerCategory = "WeaponAcolyteHammer";
        private const float HammerMeleeRange = 1.5f;
        [Header("Holy Staff Projectile")] public quaviNix.ProjectileSkillEffect projectile;
        private static string WeaponCategory(quaviNix.Entity caster) => caster!=null && caster.equipment!=null ? caster.equipment.GetEquippedWeaponCategory() : string.Empty;
        private static bool IsHolyStaff(quaviNix.Entity caster) => WeaponCategory(caster)==HolyStaffCategory;
        private static bool HasAcolyteWeapon(quaviNix.Entity caster) { string c=WeaponCategory(caster); return c==HolyStaffCategory || c==HammerCategory; }
        /// <summary>
        /// EnsureFor attaches the faith component for eligible casters but never blocks a non-null
        /// player.
        /// </summary>
        public override bool CheckSelf(quaviNix.Entity caster, int skillLevel) => caster is quaviNix.Player player && player.baseClass==quaviNix.PlayerBaseClass.Acolyte && HasAcolyteWeapon(caster) && AcolyteFaithRuntime.EnsureFor(player) && base.CheckSelf(caster, skillLevel);
        // Hammer stays melee; the staff uses its own authored range.
        public override bool CheckDistance(quaviNix.Entity caster, int skillLevel, out Vector3 destination)
        {
            if (caster!=null && caster.target!=null)
            {
                destination=quaviNix.Utils.ClosestPoint(caster.target, caster.transform.position);
                // Any weapon other than the holy staff gets the fixed 1.5 limit, measured to the
                // target's closest point.
                float limit=IsHolyStaff(caster) ? castRange.Get(skillLevel) : HammerMeleeRange;
                return quaviNix.Utils.ClosestDistance(caster, caster.target)<=limit;
            }
            // Without a target the check fails, and the destination falls back to the caster's own
            // position.
            destination=caster!=null ? caster.transform.position : Vector3.zero; return false;
        }
        public override void Apply(quaviNix.Entity caster, int skillLevel)
        {
            // Damage is scaled once here, so the melee hit and the projectile carry the same
            // number.
            int damage=PlayerNormalAttackDamage.ScaleDirect(caster,GetTotalDamage(caster,skillLevel));
            if (!IsHolyStaff(caster)) { caster.combat.DealDamageAt(caster.target,damage,stunChance.Get(skillLevel),stunTime.Get(skillLevel),threatMultiplier,false); return; }
            // Without a projectile prefab, the staff attack logs a warning and deals no damage at
            // all.
            if (projectile==null) { Debug.LogWarning(name+": missing projectile"); return; }
            // The spawn point falls back to the caster's transform when there is no effect mount.
            Transform mount=caster.skills!=null && caster.skills.effectMount!=null ? caster.skills.effectMount : caster.transform;
            var spawned=Instantiate(projectile.gameObject,mount.position,mount.rotation);
            var effect=spawned.GetComponent<quaviNix.ProjectileSkillEffect>();
            effect.Initialize(caster,caster.target);
            // Registration happens before the spawn so that the faith snapshot is taken at launch.
            // For casters with no faith runtime, it does nothing.
            AcolyteFaithRuntime.ObserveProjectileImpact(caster as quaviNix.Player,effect);
            // The combat values are set on the server instance before NetworkServer.Spawn hands it
            // to Mirror for clients.
            effect.damage=damage; effect.stunChance=stunChance.Get(skillLevel); effect.stunTime=stunTime.Get(skillLevel); effect.threatMultiplier=threatMultiplier; NetworkServer.Spawn(spawned);
        }
    }
}
