/*
 * Attacks the caster's current target by spawning a projectile instead of dealing damage directly.
 * CheckTarget and CheckDistance hold the same rules as the direct damage skill: the target must be
 * attackable and within range. Apply creates the projectile at the caster's effect mount, aims it
 * at the target, and copies the damage (after the optional scaling hook), stun values and threat
 * multiplier onto it before spawning it on the network.
 */
using Mirror;
using UnityEngine;

namespace quaviNix
{
    // Hits the selected target with a projectile that flies from the caster's effect mount.
    [CreateAssetMenu(menuName = "quaviNix Skill/Target Projectile", order = 999)]
    public class TargetProjectileSkill : DamageSkill
    {
        [Header("Projectile")]
        public ProjectileSkillEffect projectile;

        public override bool CheckTarget(Entity caster)
        {
            return caster.target != null && caster.CanAttack(caster.target);
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            return CheckDistanceTo(caster, caster.target, skillLevel, out destination);
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            // Without a projectile asset the cast still counts, but nothing is spawned and no
            // damage is dealt.
            if (projectile == null)
            {
                Debug.LogWarning(name + ": missing projectile");
                return;
            }
            // Falls back to the caster's own transform when it has no Skills component or no
            // effect mount.
            Transform mount = caster.skills != null && caster.skills.effectMount != null
                ? caster.skills.effectMount
                : caster.transform;
            GameObject instance = Instantiate(projectile.gameObject, mount.position, mount.rotation);
            ProjectileSkillEffect effect = instance.GetComponent<ProjectileSkillEffect>();
            effect.Initialize(caster, caster.target);
            int amount = GetTotalDamage(caster, skillLevel);
            if (ScaleDirectPlayerNormalAttack != null)
                amount = ScaleDirectPlayerNormalAttack(caster, this, amount);
            // The projectile carries the damage, so it is dealt by the effect and not here.
            effect.damage = amount;
            effect.stunChance = stunChance.Get(skillLevel);
            effect.stunTime = stunTime.Get(skillLevel);
            effect.threatMultiplier = threatMultiplier;
            effect.developmentSourceName = name;
            // Every field is set before spawning, so the spawned object already holds its values.
            NetworkServer.Spawn(instance);
        }
    }
}
