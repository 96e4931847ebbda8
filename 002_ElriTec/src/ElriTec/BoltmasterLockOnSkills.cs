/*
 * Carries out Boltmaster bolts on the server after the skill has been cast. One component listens
 * for a spawned projectile's impact: on the intended target it completes lock-on with the final
 * damage and, if asked, triggers the area explosion. The other runs a coroutine that fires direct
 * bolts at the original target at a fixed interval and rechecks before each shot whether firing is
 * still allowed. It destroys its host object when it finishes or stops early.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    internal sealed class BoltmasterExplosiveBoltImpact : MonoBehaviour
    {
        Player player; Entity primaryTarget; BoltmasterAbilitySkill skill; int skillLevel; ProjectileSkillEffect effect; bool explode;
        public void Initialize(Player source, Entity target, BoltmasterAbilitySkill sourceSkill, int level, ProjectileSkillEffect projectile, bool shouldExplode)
        { player = source; primaryTarget = target; skill = sourceSkill; skillLevel = level; effect = projectile; explode = shouldExplode; effect.onServerImpactResolved += OnServerImpactResolved; }
        /// <summary>
        /// Unsubscribes so the projectile no longer calls back into a destroyed component.
        /// </summary>
        void OnDestroy() { if (effect != null) effect.onServerImpactResolved -= OnServerImpactResolved; }
        void OnServerImpactResolved(ProjectileSkillEffect source, Entity target, int finalDamage)
        {
            // Impacts from other projectiles, or on other entities, are ignored.
            if (source != effect || target != primaryTarget) return;
            BoltmasterLockOnRuntime.CompleteDirectProjectile(player, primaryTarget, finalDamage);
            if (explode && skill != null && player != null && primaryTarget != null)
                skill.ApplyExplosiveSecondary(player, primaryTarget, primaryTarget.transform.position, skillLevel);
        }
    }

    internal sealed class BoltmasterRepeatedBoltRuntime : MonoBehaviour
    {
        Player caster; Entity originalTarget; BoltmasterAbilitySkill skill; int skillLevel; int shotCount; float interval; bool firstHitLockOnOnly; bool grantedLockOn; float skillDamagePercent;
        public void Initialize(Player source, Entity target, BoltmasterAbilitySkill sourceSkill, int shots, float shotInterval, bool lockOnOnFirstHitOnly)
        { caster = source; originalTarget = target; skill = sourceSkill; skillLevel = source != null && source.skills != null ? Mathf.Max(1, source.skills.currentSkill >= 0 ? source.skills.skills[source.skills.currentSkill].level : 1) : 1; shotCount = Mathf.Max(1, shots); interval = Mathf.Max(.05f, shotInterval); firstHitLockOnOnly = lockOnOnFirstHitOnly; skillDamagePercent = caster != null && caster.equipment != null ? EquipmentSecondaryStatEffects.GetEquippedSkillDamagePercent(caster.equipment) : 0f; StartCoroutine(FireShots()); }
        IEnumerator FireShots()
        {
            for (int shot = 0; shot < shotCount; ++shot)
            {
                // The first shot fires at once and later ones wait; triple bolts land at 0, 0.30
                // and 0.60 s.
                if (shot > 0) yield return new WaitForSeconds(interval);
                // Any failed check ends the volley, but the host is still destroyed.
                if (!CanFire()) break;
                if (shot > 0 && caster.skills is PlayerSkills playerSkills)
                    playerSkills.RpcPlayCrossbowShotPresentation(skill.name);
                // Once a shot has granted lock-on, first-hit-only volleys stop requesting it.
                bool shouldGrantLockOn = BoltmasterAbilitySkill.ShouldGrantLockOnForShot(!firstHitLockOnOnly, grantedLockOn);
                bool granted;
                using (skillDamagePercent > 0f ? PlayerSkillDamage.PushPercent(skillDamagePercent) : null)
                    granted = skill.ApplyDirectBolt(caster, originalTarget, skill.GetBallistaShotDamage(caster, skillLevel), skillLevel, shouldGrantLockOn);
                if (granted) grantedLockOn = true;
            }
            Destroy(gameObject);
        }
        bool CanFire()
        { if (caster == null || originalTarget == null || skill == null || caster.skills == null || caster.health.current <= 0 || originalTarget.health.current <= 0 || !BoltmasterAbilitySkill.IsEligible(caster) || !caster.CanAttack(originalTarget)) return false; int index = caster.skills.currentSkill; return index >= 0 && index < caster.skills.skills.Count && caster.skills.skills[index].name == skill.name && Utils.ClosestDistance(caster, originalTarget) <= skill.castRange.Get(skillLevel); }
    }
}
