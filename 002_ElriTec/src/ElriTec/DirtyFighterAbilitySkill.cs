/*
 * Defines one configurable Dirty Fighter damage skill whose mode field picks its behavior. The
 * modes cover a plain or opening-boosted strike, a slowing slash, a powder charge that is attached
 * and later triggered, a cone of blinding powder, a riposte and a disarm. Casting needs a
 * VeilMaster player with a rogue dagger, and most modes also need an attackable target within cast
 * range. Per-target openings, charges and ripostes live in DirtyFighterRuntime, so the order in
 * Apply matters: damage first, then opening or consuming.
 */
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName="Wandering Tales Skill/Dirty Fighter Ability")] public sealed class DirtyFighterAbilitySkill:quaviNix.DamageSkill{
        /// <summary>
        /// minimumFacingDot is the cosine cutoff for BlindingPowder's cone; the default of 0.2
        /// admits targets within about 78 degrees of the caster's forward direction. duration sets
        /// the opening length for LowSlash and BlindingPowder and the length of an attached
        /// PowderCharge.
        /// </summary>
        public DirtyFighterAbilityMode mode; public float weaponDamageMultiplier=1f,openingDamageMultiplier=1.28f,duration=6f; [Min(0)] public float radius=3f; [Range(-1,1)] public float minimumFacingDot=.2f;
        internal static bool IsDirtyFighterWithDagger(quaviNix.Entity e){var p=e as quaviNix.Player;return p!=null&&(quaviNix.SpecializationId)p.specialization==quaviNix.SpecializationId.VeilMaster&&e.equipment!=null&&e.equipment.GetEquippedWeaponCategory()=="WeaponRogueDagger";}
        public override bool CheckSelf(quaviNix.Entity e,int l)=>IsDirtyFighterWithDagger(e)&&base.CheckSelf(e,l);
        /// <summary>
        /// TriggerCharge needs a charge on the current target. Sidestep and NoRules need only a
        /// caster. Riposte needs a stored riposte plus an attackable target, and every other mode
        /// needs an attackable target.
        /// </summary>
        public override bool CheckTarget(quaviNix.Entity e){if(mode==DirtyFighterAbilityMode.TriggerCharge){var p=e as quaviNix.Player;return p!=null&&e.target!=null&&e.CanAttack(e.target)&&DirtyFighterRuntime.HasCharge(p,e.target);}return mode==DirtyFighterAbilityMode.Sidestep||mode==DirtyFighterAbilityMode.NoRules?e!=null:(mode==DirtyFighterAbilityMode.Riposte?(e as quaviNix.Player is quaviNix.Player r&&DirtyFighterRuntime.HasRiposte(r)&&e.target!=null&&e.CanAttack(e.target)):e?.target!=null&&e.CanAttack(e.target));}
        /// <summary>
        /// Sidestep and NoRules ignore range. Other modes need the closest distance to the target
        /// to be within castRange at this level. The destination is the nearest point on the
        /// target, or else the caster's own position.
        /// </summary>
        public override bool CheckDistance(quaviNix.Entity e,int l,out Vector3 d){d=(e?.target)!=null?quaviNix.Utils.ClosestPoint(e.target,e.transform.position):(e!=null?e.transform.position:Vector3.zero);return mode==DirtyFighterAbilityMode.Sidestep||mode==DirtyFighterAbilityMode.NoRules||e?.target!=null&&quaviNix.Utils.ClosestDistance(e,e.target)<=castRange.Get(l);}
        /// <summary>
        /// Scales the base range by weaponDamageMultiplier, with a floor of 1.
        /// </summary>
        public override void GetTotalDamageRange(quaviNix.Entity caster,int skillLevel,out int minimumDamage,out int maximumDamage){base.GetTotalDamageRange(caster,skillLevel,out minimumDamage,out maximumDamage);minimumDamage=Mathf.Max(1,Mathf.RoundToInt(minimumDamage*weaponDamageMultiplier));maximumDamage=Mathf.Max(1,Mathf.RoundToInt(maximumDamage*weaponDamageMultiplier));}
        /// <summary>
        /// Bonuses apply in sequence and each is rounded. With an opening, both skills learned and
        /// No Rules active, 100 becomes 105, then 108, then 124.
        /// </summary>
        int Damage(quaviNix.Entity e,int l,float m){int d=GetCoefficientDamage(e,l,m);var p=e as quaviNix.Player;if(p!=null&&DirtyFighterRuntime.HasOpening(p,e.target)&&DirtyFighterRuntime.HasLearnedSkill(p,"Opportunist"))d=Mathf.RoundToInt(d*1.05f);if(p!=null&&DirtyFighterRuntime.HasOpening(p,e.target)&&DirtyFighterRuntime.HasLearnedSkill(p,"Fight Dirty"))d=Mathf.RoundToInt(d*1.03f);if(p!=null&&DirtyFighterRuntime.HasNoRules(p))d=Mathf.RoundToInt(d*1.15f);return Mathf.Max(1,d);}
        /// <summary>
        /// The opening is checked before damage, so the 1.28 strike multiplier and the opening
        /// bonuses in Damage both apply. The opening is consumed only after the hit.
        /// </summary>
        public override void Apply(quaviNix.Entity e,int l){var p=(quaviNix.Player)e;var t=e.target;if(mode==DirtyFighterAbilityMode.NormalAttack){bool b=DirtyFighterRuntime.HasOpening(p,t);e.combat.DealDamageAt(t,Damage(e,l,weaponDamageMultiplier*(b?openingDamageMultiplier:1)),0,0,1,false);if(b)DirtyFighterRuntime.ConsumeOpening(p,t);}
            else if(mode==DirtyFighterAbilityMode.LowSlash){e.combat.DealDamageAt(t,Damage(e,l,weaponDamageMultiplier),0,0,1,false);MageControlStatusRuntime.GetOrAdd(t)?.ApplySlow(.7f,3);WTStatusBuffDisplay.Apply(t,"Skills/Rogue/Dirty Fighter/Low Slash Slow");DirtyFighterRuntime.Open(p,t,duration);}
            else if(mode==DirtyFighterAbilityMode.PowderCharge){if(DirtyFighterRuntime.HasCharge(p,t))DirtyFighterRuntime.Trigger(p,false);else{DirtyFighterRuntime.Attach(p,t,Damage(e,l,weaponDamageMultiplier),duration);DirtyFighterRuntime.Open(p,t,6);}}
            else if(mode==DirtyFighterAbilityMode.TriggerCharge)DirtyFighterRuntime.Trigger(p,false);
            else if(mode==DirtyFighterAbilityMode.BlindingPowder){var hs=new System.Collections.Generic.HashSet<quaviNix.Entity>();foreach(var c in Physics.OverlapSphere(e.transform.position,radius,~4,QueryTriggerInteraction.Ignore)){var v=c.GetComponentInParent<quaviNix.Entity>();if(v==null||v==e||v.health.current<=0||!e.CanAttack(v))continue;Vector3 d=v.transform.position-e.transform.position;d.y=0;if(d.sqrMagnitude<=.001f||Vector3.Dot(e.transform.forward,d.normalized)>=minimumFacingDot)hs.Add(v);}if(t!=null&&t.health.current>0&&e.CanAttack(t))hs.Add(t);foreach(var v in hs)e.combat.DealDamageAt(v,0,1,1.5f,1,false);foreach(var v in hs)DirtyFighterRuntime.Open(p,v,duration);}
            else if(mode==DirtyFighterAbilityMode.Riposte&&DirtyFighterRuntime.ConsumeRiposte(p)){e.combat.DealDamageAt(t,Damage(e,l,weaponDamageMultiplier),0,0,1,false);DirtyFighterRuntime.Open(p,t,6);}
            else if(mode==DirtyFighterAbilityMode.Disarm)e.combat.DealDamageAt(t,1,0,0,1,false);}
    }
}
