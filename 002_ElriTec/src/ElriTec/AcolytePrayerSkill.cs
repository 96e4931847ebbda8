/*
 * Implements a prayer that normally heals the caster and nearby allies, nearest first up to
 * maximumTargets, and restores their mana. A Priest with a holy staff can instead aim it at an
 * enemy to damage that enemy and others around it. CheckTarget picks the mode by rewriting
 * caster.target: the caster for the friendly mode, the enemy for the hostile one. CheckDistance
 * and Apply read that choice back. Both modes share one static collider buffer and candidate list,
 * which are cleared at the start of each use.
 */
using System.Collections.Generic;
using Mirror; using quaviNix; using UnityEngine;
namespace ElriTec
{
    [CreateAssetMenu(menuName="Wandering Tales Skill/Acolyte Prayer")]
    public sealed class AcolytePrayerSkill : HealSkill
    {
        private const string HolyStaffCategory = "WeaponAcolyteHolyStaff";
        private const string HammerCategory = "WeaponAcolyteHammer";
        [Min(1)] public int maximumTargets=5;
        [Min(0f)] public float priestHostileWeaponDamageMultiplier=.55f;
        /// <summary>
        /// Overlap queries keep at most 64 colliders, and any beyond that are ignored. The buffers
        /// are shared by every cast, so their contents are only meaningful within one Apply call.
        /// </summary>
        private static readonly Collider[] hitsBuffer=new Collider[64];
        private static readonly List<Entity> candidates=new List<Entity>(64);

        private static bool HasAcolyteWeapon(Entity caster)
        {
            if (caster==null || caster.equipment==null) return false;
            string category=caster.equipment.GetEquippedWeaponCategory();
            return category==HolyStaffCategory || category==HammerCategory;
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player player=caster as Player;
            return player!=null && player.baseClass==PlayerBaseClass.Acolyte && HasAcolyteWeapon(caster) &&
                AcolyteFaithRuntime.EnsureFor(player) && base.CheckSelf(caster, skillLevel);
        }
        public override bool CheckTarget(Entity caster)
        {
            // A dead caster cannot pray in either mode.
            if (caster==null || caster.health==null || caster.health.current<=0) return false;
            Entity selected=caster.target;
            // No target or a self target selects the friendly mode.
            if (selected==null || selected==caster) { caster.SetTarget(caster); return true; }
            if (selected.health==null || selected.health.current<=0) return false;
            // A supportable ally or healing training target also resolves to the caster, because
            // the friendly heal is centered on the caster rather than on the ally.
            if ((selected.GetType()==caster.GetType() || WTTrainingTargetRules.IsHealingTrainingTarget(selected)) && WTPvPRules.MaySupport(caster,selected)) { caster.SetTarget(caster); return true; }
            // Only a Priest with a holy staff may keep an attackable enemy as the target; every
            // other case fails.
            if (PriestHolyStaffHealConversion.IsPriestWithHolyStaff(caster) && caster.CanAttack(selected)) { caster.SetTarget(selected); return true; }
            return false;
        }
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            Entity selected=caster!=null ? caster.target : null;
            if (IsHostilePrayer(caster,selected)) { destination=Utils.ClosestPoint(selected,caster.transform.position); return Utils.ClosestDistance(caster,selected)<=castRange.Get(skillLevel); }
            // The friendly mode has no range requirement, since it is centered on the caster.
            destination=caster!=null ? caster.transform.position : Vector3.zero; return caster!=null;
        }
        public override void Apply(Entity caster, int skillLevel)
        {
            Entity target=caster!=null ? caster.target : null;
            if (IsHostilePrayer(caster,target)) { ApplyHostilePrayer(caster,target,skillLevel); return; }
            var runtime=AcolyteFaithRuntime.GetOrAdd(caster as Player);
            // Opening a faith action fixes the bonus for every heal in this cast, and the finally
            // block closes it even if a heal throws.
            runtime?.BeginAction();
            try
            {
                candidates.Clear();
                // The caster is added first and, at distance zero, sorts ahead of every farther
                // candidate.
                if (caster.health!=null && caster.health.current>0) candidates.Add(caster);
                // ~4 clears only bit 2, so every layer except layer 2 is queried, and trigger
                // colliders are skipped.
                int found=Physics.OverlapSphereNonAlloc(caster.transform.position,castRange.Get(skillLevel),hitsBuffer,~4,QueryTriggerInteraction.Ignore);
                for(int i=0;i<found;++i)
                {
                    Entity candidate=hitsBuffer[i]!=null ? hitsBuffer[i].GetComponentInParent<Entity>() : null;
                    if(candidate==null || candidate.health==null || candidate.health.current<=0) continue;
                    // Only entities of the caster's exact runtime type, or healing training
                    // targets, qualify.
                    if(candidate.GetType()!=caster.GetType() && !WTTrainingTargetRules.IsHealingTrainingTarget(candidate)) continue;
                    // Contains keeps an entity with several colliders from being healed twice.
                    if(WTPvPRules.MaySupport(caster,candidate) && !candidates.Contains(candidate)) candidates.Add(candidate);
                }
                Vector3 center=caster.transform.position;
                candidates.Sort((left,right)=>(left.transform.position-center).sqrMagnitude.CompareTo((right.transform.position-center).sqrMagnitude));
                // Example: with maximumTargets 5 and 8 candidates, the 5 nearest are healed; with
                // 2 candidates, both are.
                int count=Mathf.Min(maximumTargets,candidates.Count);
                for(int i=0;i<count;++i)
                {
                    Entity healed=candidates[i];
                    // The VFX plays only when some health was actually restored.
                    if(ServerHealingEvents.RestoreHealth(caster,healed,GetTotalHeal(caster,skillLevel),true,HealImpactPresentation.None)>0)
                        WTAlphaCombatVfx.PlayHolyHeal(caster,healed);
                    // Mana is added to every chosen target, even when its heal restored nothing.
                    healed.mana.current+=healsMana.Get(skillLevel);
                }
            }
            finally { runtime?.EndAction(); }
        }
        private static bool IsHostilePrayer(Entity caster,Entity target) { return PriestHolyStaffHealConversion.IsHostileConversion(caster,target); }
        private static void AddHostileCandidate(Entity caster,Entity candidate)
        {
            if(candidate==null || candidate.health==null || candidate.health.current<=0 || !caster.CanAttack(candidate) || candidates.Contains(candidate)) return;
            candidates.Add(candidate);
        }
        private void ApplyHostilePrayer(Entity caster,Entity centerTarget,int skillLevel)
        {
            candidates.Clear();
            AddHostileCandidate(caster,centerTarget);
            Vector3 center=centerTarget.transform.position;
            // The hostile area is centered on the enemy and uses castRange as its radius, the same
            // value CheckDistance used for reach.
            int found=Physics.OverlapSphereNonAlloc(center,castRange.Get(skillLevel),hitsBuffer,~4,QueryTriggerInteraction.Ignore);
            for(int i=0;i<found;++i) AddHostileCandidate(caster,hitsBuffer[i]!=null ? hitsBuffer[i].GetComponentInParent<Entity>() : null);
            // The center target, added first at distance zero, sorts ahead of every farther enemy.
            // Unlike the friendly mode, no faith action is opened here.
            candidates.Sort((left,right)=>(left.transform.position-center).sqrMagnitude.CompareTo((right.transform.position-center).sqrMagnitude));
            // Damage is computed once and dealt equally to each chosen enemy, with zero stun and a
            // threat multiplier of 1.
            int damage=PriestHolyStaffHealConversion.GetConvertedDamage(caster,priestHostileWeaponDamageMultiplier);
            int count=Mathf.Min(maximumTargets,candidates.Count);
            for(int i=0;i<count;++i)
            {
                Entity target=candidates[i];
                caster.combat.DealDamageAt(target,damage,0f,0f,1f,false);
                WTAlphaCombatVfx.PlayPrayerHostileHit(caster,target);
            }
        }
    }
}
