/*
 * Keeps server-side, per-player combat state for the Dirty Fighter kit and defines several skill
 * assets that are gated on specialization. DirtyFighterRuntime keeps a static map from each Player
 * to timed openings on targets, one pending powder charge and a riposte window, all timed against
 * NetworkTime.time. Each change is copied to the player's WTDirtyFighterNetworkState component
 * when one exists. Open and Attach add a DirtyFighterRuntimeLifecycle component, which refreshes
 * the shown opening every server frame and wipes the player's entry on destroy, on death or when
 * the specialization is not VeilMaster. The skill classes check class, specialization, weapon or
 * race before casting, then apply buffs, a cone interrupt or an area burst.
 */
using Mirror;
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    public static class DirtyFighterRuntime
    {
        /// <summary>
        /// The target is kept alongside its netId key so lookups can confirm the entry still
        /// belongs to the same entity. The duration is stored so the projection can report the full
        /// window length, not just the remaining time.
        /// </summary>
        private sealed class OpeningState { public Entity target; public double end; public float duration; }
        /// <summary>
        /// All runtime state for one player. An expiry of 0 means inactive. The charge fields hold
        /// the damage and skill-damage percent captured at attach time so they can be reused when
        /// the charge triggers.
        /// </summary>
        private class State { public Entity charge; public double chargeEnd, riposteEnd; public int chargeDamage; public float chargeSkillDamagePercent; public readonly Dictionary<uint,OpeningState> openings=new Dictionary<uint,OpeningState>(); }
        private static readonly Dictionary<Player,State> all=new Dictionary<Player,State>();
        /// <summary>
        /// Creates the entry lazily, so any caller that uses Get instead of TryGetValue adds the
        /// player to the map.
        /// </summary>
        private static State Get(Player p){ if(!all.TryGetValue(p,out State s)) all[p]=s=new State(); return s; }
        /// <summary>
        /// Adds or replaces an opening on t that lasts the given seconds. Dead targets and targets
        /// with netId 0 are ignored, and expired openings are pruned before the new one is written.
        /// </summary>
        public static void Open(Player p,Entity t,float seconds){
            if(p==null || !IsValidOpeningTarget(t)) return;
            EnsureLifecycle(p);
            State s=Get(p); PruneOpenings(p,s);
            s.openings[t.netId]=new OpeningState{target=t,end=NetworkTime.time+seconds,duration=seconds};
            RefreshOpeningProjection(p,s);
        }
        /// <summary>
        /// True only while the stored opening points at this exact entity and has not expired.
        /// Pruning first drops stale entries as a side effect.
        /// </summary>
        public static bool HasOpening(Player p,Entity t){
            if(p==null || !IsValidOpeningTarget(t) || !all.TryGetValue(p,out State s))return false;
            PruneOpenings(p,s);
            return s.openings.TryGetValue(t.netId,out OpeningState opening)&&opening.target==t&&NetworkTime.time<opening.end;
        }
        public static void ConsumeOpening(Player p,Entity t){
            // Calls HasOpening first, so an expired or invalid opening is never consumed.
            if(!HasOpening(p,t))return;
            State s=Get(p); s.openings.Remove(t.netId);
            RefreshOpeningProjection(p,s);
        }
        private static bool IsValidOpeningTarget(Entity target){
            // A valid target has a non-zero netId and a health component with current above 0.
            // Dead entities therefore lose their openings.
            return target!=null&&target.netId!=0&&target.health!=null&&target.health.current>0;
        }
        private static void PruneOpenings(Player player,State state){
            // Keys are gathered in a separate list because a Dictionary cannot be modified while
            // it is being enumerated. The list is only allocated when something needs removing.
            List<uint> remove=null;
            foreach(var kvp in state.openings){
                OpeningState opening=kvp.Value;
                // An entry is dropped if its target died, was destroyed, no longer carries the
                // key's netId, or its end time has been reached.
                if(opening==null||!IsValidOpeningTarget(opening.target)||opening.target.netId!=kvp.Key||NetworkTime.time>=opening.end){
                    if(remove==null)remove=new List<uint>();
                    remove.Add(kvp.Key);
                }
            }
            if(remove==null)return;
            foreach(uint netId in remove) state.openings.Remove(netId);
        }
        /// <summary>
        /// The client only ever sees one opening: the one on the player's current target. If that
        /// target has none, the opening on the projection is cleared.
        /// </summary>
        private static void RefreshOpeningProjection(Player player,State state){
            if(player==null)return;
            PruneOpenings(player,state);
            Entity target=player.target;
            if(target!=null && state.openings.TryGetValue(target.netId,out OpeningState opening)&&opening.target==target&&NetworkTime.time<opening.end){
                var projection=player.GetComponent<WTDirtyFighterNetworkState>();
                if(projection!=null)projection.SetOpening(target,opening.end,opening.duration);
                return;
            }
            var emptyProjection=player.GetComponent<WTDirtyFighterNetworkState>();
            if(emptyProjection!=null)emptyProjection.ClearOpening();
        }
        /// <summary>
        /// Called every server frame by the lifecycle component, so the projection follows target
        /// changes without a new Open call.
        /// </summary>
        internal static void RefreshSelectedOpeningProjection(Player player){
            if(player!=null && all.TryGetValue(player,out State state))RefreshOpeningProjection(player,state);
        }
        /// <summary>
        /// Only one charge exists per player, so attaching overwrites any previous charge. The
        /// current skill-damage percent is captured now and restored when the charge triggers.
        /// </summary>
        public static void Attach(Player p,Entity t,int damage,float seconds){ EnsureLifecycle(p); State s=Get(p); s.charge=t; s.chargeDamage=damage; s.chargeEnd=NetworkTime.time+seconds; s.chargeSkillDamagePercent=PlayerSkillDamage.CurrentPercent;
            var projection=p.GetComponent<WTDirtyFighterNetworkState>();
            if(projection!=null)projection.SetPowderCharge(t,s.chargeEnd,seconds);
            var assets=WTAlphaBuiltVfxCatalog.Load();
            WTSkillVfx.PlayOnBody(assets!=null?assets.batchBPowderCharge:null,p,t,false,WTVfxAnchor.BodyCenter);
            // Starts the timer that detonates the charge automatically when it expires.
            p.StartCoroutine(Auto(p,t,s.chargeEnd));
        }
        /// <summary>
        /// A charge on a target that has died is cleared and reported as absent, which also clears
        /// it on the projection.
        /// </summary>
        public static bool HasCharge(Player p,Entity t){ if(p==null||t==null||!all.TryGetValue(p,out State s)||s.charge!=t||NetworkTime.time>=s.chargeEnd)return false; if(t.health.current>0)return true; ClearCharge(p,s); return false; }
        /// <summary>
        /// Triggers only if the same charge is still pending. A later Attach changes chargeEnd, and
        /// ClearCharge sets it to 0, so timers for earlier charges do nothing.
        /// </summary>
        private static System.Collections.IEnumerator Auto(Player p,Entity t,double until){ yield return new WaitForSeconds((float)(until-NetworkTime.time)); if(p!=null && Get(p).charge==t && Get(p).chargeEnd==until)Trigger(p,true); }
        /// <summary>
        /// The charge is cleared before damage is dealt. Expiry scales the stored damage by 1.35
        /// and a manual trigger by 1.5, so 100 stored damage gives 135 or 150. A using block with a
        /// null resource is allowed, so no percent is pushed when the captured value is 0.
        /// </summary>
        public static void Trigger(Player p,bool automatic){ State s=Get(p); if(s.charge==null)return; Entity t=s.charge; int d=s.chargeDamage; float skillDamagePercent=s.chargeSkillDamagePercent; ClearCharge(p,s); if(t!=null&&t.health.current>0){ var assets=WTAlphaBuiltVfxCatalog.Load(); WTSkillVfx.PlayOnBody(assets!=null?assets.batchBTriggerCharge:null,p,t,false,WTVfxAnchor.BodyCenter); using(WTCombatAttribution.Push("Powder Charge")) using(skillDamagePercent>0f?PlayerSkillDamage.PushPercent(skillDamagePercent):null) p.combat.DealDamageAt(t,Mathf.RoundToInt(d*(automatic?1.35f:1.5f))); } }
        /// <summary>
        /// Opens a 5-second riposte window and a 6-second opening on the attacker. Only the opening
        /// goes through Open, so the lifecycle component is added only when the attacker is a valid
        /// target.
        /// </summary>
        public static void GrantRiposte(Player p,Entity attacker){ Get(p).riposteEnd=NetworkTime.time+5; Open(p,attacker,6f); }
        public static bool HasRiposte(Player p)=>p!=null&&all.TryGetValue(p,out State s)&&NetworkTime.time<s.riposteEnd;
        /// <summary>
        /// Closes the window by setting it to 0, so one riposte is granted per window.
        /// </summary>
        public static bool ConsumeRiposte(Player p){ if(p!=null&&all.TryGetValue(p,out State s)&&NetworkTime.time<s.riposteEnd){s.riposteEnd=0;return true;}return false; }
        /// <summary>
        /// A skill counts as learned only if it exists by name and its level is above 0.
        /// </summary>
        public static bool HasLearnedSkill(Player p,string skillName){ if(p==null||p.skills==null)return false; int i=p.skills.GetSkillIndexByName(skillName); return i>=0&&p.skills.skills[i].level>0; }
        public static bool HasNoRules(Player p)=>p!=null&&p.skills!=null&&p.skills.GetBuffIndexByName("No Rules")>=0;
        /// <summary>
        /// Resets every charge field and the powder charge on the projection, but leaves openings
        /// and riposte alone.
        /// </summary>
        private static void ClearCharge(Player p,State s){ s.charge=null;s.chargeDamage=0;s.chargeEnd=0;s.chargeSkillDamagePercent=0f; var projection=p.GetComponent<WTDirtyFighterNetworkState>(); if(projection!=null)projection.ClearPowderCharge(); }
        private static void EnsureLifecycle(Player p)
        {
            // Adds at most one lifecycle component per player. If the component removed itself
            // earlier, the next Open or Attach adds it again.
            if(p!=null && p.GetComponent<DirtyFighterRuntimeLifecycle>()==null)
                p.gameObject.AddComponent<DirtyFighterRuntimeLifecycle>();
        }
        internal static void ClearAll(Player p)
        {
            // The opening on the projection is cleared even when the player has no entry in the
            // map.
            if(p==null)return;
            if(all.TryGetValue(p,out State s))
            {
                s.openings.Clear();
                s.riposteEnd=0;
                ClearCharge(p,s);
                all.Remove(p);
            }
            var projection=p.GetComponent<WTDirtyFighterNetworkState>();
            if(projection!=null)projection.ClearOpening();
        }
    }

    /// <summary>Clears required Dirty Fighter runtime state on every Player lifecycle path.</summary>
    internal sealed class DirtyFighterRuntimeLifecycle : MonoBehaviour
    {
        private Player player;
        private void Awake()
        {
            // Cached once. Update treats a missing Player the same as a dead one.
            player=GetComponent<Player>();
        }
        [ServerCallback]
        private void OnDestroy()
        {
            // The attribute alone leaves the method running on clients, so this check keeps the
            // shared static state from being changed outside the server.
            if(!NetworkServer.active)return;
            DirtyFighterRuntime.ClearAll(player);
        }
        [ServerCallback]
        private void Update()
        {
            if(!NetworkServer.active)return;
            // Leaving VeilMaster or dying wipes all state and removes this component.
            if(player==null || player.health.current<=0 || player.specialization!=SpecializationId.VeilMaster)
            {
                DirtyFighterRuntime.ClearAll(player);
                Destroy(this);
                return;
            }
            DirtyFighterRuntime.RefreshSelectedOpeningProjection(player);
        }
    }

    [CreateAssetMenu(menuName="Wandering Tales Skill/Dirty Fighter Self Buff")]
    public sealed class DirtyFighterSelfBuffSkill : BuffSkill
    {
        /// <summary>
        /// Casting requires a Dirty Fighter wielding a dagger and passes the base buff-skill
        /// checks. The buff is then applied to the caster.
        /// </summary>
        public override bool CheckSelf(Entity caster,int skillLevel){ return DirtyFighterAbilitySkill.IsDirtyFighterWithDagger(caster)&&base.CheckSelf(caster,skillLevel); }
        public override bool CheckTarget(Entity caster){ return caster!=null&&caster.health.current>0; }
        public override bool CheckDistance(Entity caster,int skillLevel,out Vector3 destination){ destination=caster!=null?caster.transform.position:Vector3.zero; return caster!=null; }
        public override void Apply(Entity caster,int skillLevel){ caster.skills.AddOrRefreshBuff(new Buff(this,skillLevel)); base.SpawnEffect(caster,caster); }
    }
    [CreateAssetMenu(menuName="Wandering Tales Skill/Dirty Fighter Sidestep")]
    public sealed class DirtyFighterSidestepSkill : RogueQuickstepSkill
    {
        /// <summary>
        /// Reuses the quickstep movement and only adds the same Dirty Fighter dagger check.
        /// </summary>
        public override bool CheckSelf(Entity caster,int skillLevel)=>DirtyFighterAbilitySkill.IsDirtyFighterWithDagger(caster)&&base.CheckSelf(caster,skillLevel);
    }
    [CreateAssetMenu(menuName="Wandering Tales Skill/Dirty Fighter Target Debuff")]
    public sealed class DirtyFighterTargetDebuffSkill : BuffSkill
    {
        public override bool CheckSelf(Entity caster,int skillLevel){ return DirtyFighterAbilitySkill.IsDirtyFighterWithDagger(caster)&&base.CheckSelf(caster,skillLevel); }
        /// <summary>
        /// Needs a living target that the caster is allowed to attack.
        /// </summary>
        public override bool CheckTarget(Entity caster){ return caster!=null&&caster.target!=null&&caster.CanAttack(caster.target)&&caster.target.health.current>0; }
        /// <summary>
        /// Measures from the caster to the closest point on the target against castRange at this
        /// level, and reports that point as the destination.
        /// </summary>
        public override bool CheckDistance(Entity caster,int skillLevel,out Vector3 destination){ destination=caster!=null&&caster.target!=null?Utils.ClosestPoint(caster.target,caster.transform.position):caster!=null?caster.transform.position:Vector3.zero; return caster!=null&&caster.target!=null&&Utils.ClosestDistance(caster,caster.target)<=castRange.Get(skillLevel); }
        public override void Apply(Entity caster,int skillLevel){ Entity t=caster.target; t.skills.AddOrRefreshBuff(new Buff(this,skillLevel)); base.SpawnEffect(caster,t); }
    }
    [CreateAssetMenu(menuName="Wandering Tales Skill/Elementalist Convergence")]
    public sealed class ElementalConvergenceSkill : BuffSkill
    {
        private static bool HasElementalistStaff(Entity caster)
        {
            // Gated on the equipped weapon category string matching exactly.
            return caster!=null&&caster.equipment!=null&&caster.equipment.GetEquippedWeaponCategory()=="WeaponMageStaff";
        }
        /// <summary>
        /// Only a Mage whose specialization is Elementalist and who holds a staff can cast this.
        /// </summary>
        public override bool CheckSelf(Entity caster,int skillLevel)=>(caster is Player p)&&p.baseClass==PlayerBaseClass.Mage&&(SpecializationId)p.specialization==SpecializationId.Elementalist&&HasElementalistStaff(caster)&&base.CheckSelf(caster,skillLevel);
        public override bool CheckTarget(Entity caster){ return caster!=null&&caster.health.current>0; }
        public override bool CheckDistance(Entity caster,int skillLevel,out Vector3 destination){ destination=caster!=null?caster.transform.position:Vector3.zero; return caster!=null; }
        public override void Apply(Entity caster,int skillLevel){ caster.skills.AddOrRefreshBuff(new Buff(this,skillLevel)); base.SpawnEffect(caster,caster); }
    }
    [CreateAssetMenu(menuName="Wandering Tales Skill/Draconic Roar")]
    public sealed class DraconicRoarSkill : ScriptableSkill
    {
        public float range=8f, halfAngle=70f;
        public override bool CheckSelf(Entity caster,int skillLevel)=>caster is Player p&&p.race==2&&base.CheckSelf(caster,skillLevel);
        public override bool CheckTarget(Entity caster)=>caster!=null&&caster.health!=null&&caster.health.current>0;
        public override bool CheckDistance(Entity caster,int skillLevel,out Vector3 destination){destination=caster!=null?caster.transform.position:Vector3.zero;return caster!=null;}
        /// <summary>
        /// Forward is flattened to the ground plane, and Vector3.forward is used if flattening
        /// leaves almost nothing. An enemy within range that is at most halfAngle off forward is
        /// hit, giving a cone 140 degrees wide with the defaults. An enemy almost on top of the
        /// caster is hit whatever its angle.
        /// </summary>
        public override void Apply(Entity caster,int level){ Vector3 forward=caster.transform.forward; forward.y=0; if(forward.sqrMagnitude<=0.001f)forward=Vector3.forward; forward.Normalize(); var hits=Physics.OverlapSphere(caster.transform.position,range,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore); foreach(var col in hits){ Entity e=col.GetComponentInParent<Entity>(); if(e==null||e==caster||!caster.CanAttack(e))continue; Vector3 d=e.transform.position-caster.transform.position; d.y=0; if(d.sqrMagnitude>range*range||(d.sqrMagnitude>0.001f&&Vector3.Angle(forward,d)>halfAngle))continue; RacialCombat.TryInterruptAndSlow(e,0.7f,3f);} }
    }
    [CreateAssetMenu(menuName="Wandering Tales Skill/Elementalist Burst Area")]
    public sealed class ElementalistBurstAreaSkill : DamageSkill
    {
        public ElementalistBurstElement element;
        [Min(0)] public float damageMultiplier=1f;
        [Min(0.1f)] public float radius=4f;
        [Min(1)] public int maximumTargets=8;
        [Min(0)] public float slowDuration;
        [Range(0,1)] public float slowMultiplier=1f;
        /// <summary>
        /// Shared buffer for the overlap query, so at most 32 colliders are considered per cast.
        /// </summary>
        private static readonly Collider[] hits=new Collider[32];
        public override bool CheckSelf(Entity caster,int level) => caster is Player p && p.baseClass==PlayerBaseClass.Mage && (SpecializationId)p.specialization==SpecializationId.Elementalist && p.equipment!=null && p.equipment.GetEquippedWeaponCategory()=="WeaponMageStaff" && base.CheckSelf(caster,level);
        public override bool RequiresGroundTarget => true;
        public override float GetGroundIndicatorRadius(int skillLevel)=>radius;
        public override bool CheckTarget(Entity caster)=>caster!=null&&caster.health!=null&&caster.health.current>0;
        public override bool CheckDistance(Entity caster,int level,out Vector3 destination)=>CheckGroundTargetDistance(caster,level,out destination);
        public override void Apply(Entity caster,int level)
        {
            Vector3 center=default(Vector3);
            // Nothing happens unless a player caster supplies a server-side ground point.
            if(!(caster is Player player)||!player.TryTakeServerGroundPoint(out center))return;
            var assets=WTAlphaBuiltVfxCatalog.Load();
            // The effect is picked by asset name: "Icicle Shower" gets its own effect, and every
            // other asset plays the thunderstorm.
            WTSkillVfx.PlayGround(name=="Icicle Shower"?(assets!=null?assets.batchBIcicleShower:null):(assets!=null?assets.batchBThunderstorm:null),caster,center,false,0);
            int count=Physics.OverlapSphereNonAlloc(center,radius,hits,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
            HashSet<Entity> seen=new HashSet<Entity>();
            List<Entity> targets=new List<Entity>();
            // Several colliders can belong to one entity, and the HashSet keeps each entity once.
            // Dead, unattackable and self hits are skipped.
            for(int i=0;i<count;++i){ Entity e=hits[i]!=null?hits[i].GetComponentInParent<Entity>():null; if(e==null||e==caster||e.health.current<=0||!caster.CanAttack(e)||!seen.Add(e))continue; targets.Add(e); }
            // Sorting by squared distance from the center means the nearest targets are kept when
            // maximumTargets cuts the list.
            targets.Sort((a,b)=>(a.transform.position-center).sqrMagnitude.CompareTo((b.transform.position-center).sqrMagnitude));
            // Fire leaves Pyroburst residue, and every other element leaves Static.
            ElementalistResidue residue=element==ElementalistBurstElement.Fire?ElementalistResidue.Pyroburst:ElementalistResidue.Static;
            ElementalistResonanceRuntime resonance=ElementalistResonanceRuntime.GetOrAdd(caster as Player);
            bool scripted=false;
            // Worked example: with a total damage of 40 and a multiplier of 1.5, each target takes
            // 60 unless a reaction changes the amount.
            int baseDamage=Mathf.RoundToInt(GetTotalDamage(caster,level)*damageMultiplier);
            for(int i=0;i<Mathf.Min(maximumTargets,targets.Count);++i)
            {
                Entity target=targets[i];
                // Until a target actually loses health, a reaction is prepared for each target in
                // order. After that, the remaining targets take plain base damage.
                ElementalistReaction reaction=!scripted&&resonance!=null?resonance.Prepare(residue):ElementalistReaction.None;
                int amount=!scripted&&reaction!=ElementalistReaction.None?resonance.GetDirectDamage(baseDamage,reaction):baseDamage;
                int before=target.health.current;
                caster.combat.DealDamageAt(target,amount,stunChance.Get(level),stunTime.Get(level),threatMultiplier);
                // A slow is applied only when both a duration is set and the multiplier is below
                // 1, so the default of 1 applies no slow.
                if(slowDuration>0&&slowMultiplier<1)MageControlStatusRuntime.GetOrAdd(target)?.ApplySlow(slowMultiplier,slowDuration);
                // Health is compared before and after the hit, so the imprint and resonance
                // resolve at most once per cast: on the first target that really took damage.
                if(!scripted&&target.health.current<before)
                {
                    // The residue is converted to an imprint by its underlying enum value.
                    MageSpellweaveRuntime.GetOrAdd((Player)caster).Store((MageSpellweaveImprint)residue);
                    resonance?.ResolveSuccessfulSpell(caster,target,residue,baseDamage,reaction);
                    scripted=true;
                }
            }
        }
    }
}
