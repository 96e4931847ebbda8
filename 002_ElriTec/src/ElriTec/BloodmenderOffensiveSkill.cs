/*
 * Implements the Bloodmender's scepter attacks as one skill asset whose mode chooses plain damage,
 * an area Bloodburst, or a rooting Sanguine Brand. Damage mode needs only a scepter, costs no
 * health and scales through the normal-attack formula. The other modes also require the
 * specialization and pay a health share before dealing damage. Every mode passes damage to
 * TriggerHemocycle.
 */
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Bloodmender Offensive")]
    public sealed class BloodmenderOffensiveSkill : DamageSkill
    {
        const string Scepter = "WeaponScepter";
        public BloodmenderOffensiveMode mode;
        [Range(0f,0.5f)] public float healthCostPercent = 0.02f;
        [Range(0f,1f)] public float hemocycleConversion = .3f;
        [Min(0f)] public float radius = 4f, duration = 12f, cadence = 3f, rootDuration = 1.5f;

        public static bool AllowsNormalAttack(string category)
        {
            return category == Scepter;
        }

        /// <summary>
        /// Resonance fires at most once per cast, only for a target branded before the hit, and
        /// only if the hit lowered its health.
        /// </summary>
        public static bool ShouldAttemptBrandResonance(
            bool alreadyTriggered,
            bool isBrandedTarget,
            bool damageApplied)
        {
            return !alreadyTriggered && isBrandedTarget && damageApplied;
        }

        public static bool IsBrandResonanceUnlocked(int characterLevel)
        {
            // Brand resonance unlocks at character level 16 and above.
            return characterLevel >= 16;
        }

        bool Eligible(Entity caster)
        {
            var player=caster as Player;
            if(player==null || player.baseClass!=(PlayerBaseClass)6 || player.equipment==null)
                return false;

            string category=player.equipment.GetEquippedWeaponCategory();
            if(mode==BloodmenderOffensiveMode.Damage)
                return AllowsNormalAttack(category);

            return player.specialization==(SpecializationId)602 && category==Scepter;
        }

        public override bool CheckSelf(Entity caster,int level)
        {
            if (!Eligible(caster) || !base.CheckSelf(caster,level)) return false;
            return mode==BloodmenderOffensiveMode.Damage ||
                   BloodboundRuntime.GetOrAdd(caster as Player)?.TryCanPayHealthPercent(healthCostPercent)==true;
        }
        public override bool CheckTarget(Entity caster) => caster?.target!=null && caster.CanAttack(caster.target);
        public override bool CheckDistance(Entity caster,int level,out Vector3 destination)
        {
            destination=caster?.target!=null?Utils.ClosestPoint(caster.target,caster.transform.position):caster!=null?caster.transform.position:Vector3.zero;
            return caster?.target!=null && Utils.ClosestDistance(caster,caster.target)<=castRange.Get(level);
        }
        int Amount(Entity caster,int level)
        {
            int amount=GetCoefficientDamage(caster,level,1f);
            return amount;
        }
        void DamageAndCycle(Player player,Entity target,int amount,int level)
        {
            player.combat.DealDamageAt(target, amount, 0f, 0f, threatMultiplier,false);
            BloodboundRuntime.GetOrAdd(player)?.TriggerHemocycle(amount, hemocycleConversion,false);
        }
        public override void Apply(Entity caster,int level)
        {
            var player=caster as Player;
            if(player==null) return;
            var runtime=BloodboundRuntime.GetOrAdd(player);
            // For non-Damage modes the health cost is paid before any damage, and a failed payment
            // aborts the cast.
            if(runtime==null || (mode!=BloodmenderOffensiveMode.Damage && !runtime.TryPayHealthPercent(healthCostPercent))) return;
            int amount=Amount(caster,level);
            if(mode==BloodmenderOffensiveMode.Damage)
                amount=PlayerNormalAttackDamage.ScaleDirect(caster,amount);
            if(mode==BloodmenderOffensiveMode.Bloodburst)
            {
                int total=0;
                var hit=new HashSet<Entity>();
                int finalAmount = 0;
                bool resonanceTriggered = false;
                bool brandUnlocked = IsBrandResonanceUnlocked(
                        ScriptableSkill.CharacterLevel(caster));
                // The sphere is centred on the target, excludes layer 2 and ignores triggers. The
                // hit set stops an entity with several colliders from being damaged twice.
                foreach(var collider in Physics.OverlapSphere(caster.target.transform.position,radius,~(1 << 2), QueryTriggerInteraction.Ignore))
                {
                    var entity=collider!=null?collider.GetComponentInParent<Entity>():null;
                    if(entity==null || entity.health==null || entity.health.current<=0 || !caster.CanAttack(entity) || !hit.Add(entity)) continue;
                    // The brand state is read before the hit, so the damage itself cannot change
                    // the result.
                    bool brandedAtStart = brandUnlocked &&
                        runtime.IsActiveSanguineBrandTarget(entity);
                    int healthAtStart=entity.health.current;
                    caster.combat.DealDamageAt(entity,amount,0f,0f,threatMultiplier,false);
                    total+=amount;
                    finalAmount=amount;
                    // The hit counts as landed only if the entity's health actually went down.
                    bool landed = entity.health.current<healthAtStart;
                    if(ShouldAttemptBrandResonance(
                        resonanceTriggered,
                        brandedAtStart,
                        landed))
                    {
                        // resonanceTriggered becomes true only on success, so a failed attempt
                        // lets a later branded target try again.
                        resonanceTriggered = runtime.TryTriggerSanguineBrandResonance(
                            entity,
                            true);
                    }
                }
                // Hemocycle input is capped at three hits' worth. Example: five targets at 40 each
                // total 200, capped to min(200, 120) = 120.
                runtime.TriggerHemocycle(Mathf.Min(total,finalAmount*3),hemocycleConversion,false);
            }
            else if(mode==BloodmenderOffensiveMode.SanguineBrand)
            {
                // Damages and roots the target for rootDuration. ApplySanguineBrand then receives
                // duration, cadence and a quarter of the hit with a minimum of 1, for example 60
                // gives 15.
                DamageAndCycle(player,caster.target,amount,level);
                var root=MageControlStatusRuntime.GetOrAdd(caster.target);
                root?.ApplyRoot(rootDuration,1f,0f);
                runtime.ApplySanguineBrand(caster.target,duration,cadence,Mathf.Max(1,Mathf.RoundToInt(amount*.25f)));
            }
            else DamageAndCycle(player,caster.target,amount,level);
        }
    }
}
