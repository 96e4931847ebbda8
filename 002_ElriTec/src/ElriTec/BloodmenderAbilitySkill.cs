/*
 * Implements the Bloodmender's non-damage scepter abilities as one skill asset, with the mode
 * field choosing the behaviour, plus a per-player component that changes incoming damage. Each
 * cast goes through CheckSelf, CheckTarget and CheckDistance before Apply. Most modes pay a share
 * of the caster's health through BloodboundRuntime, then heal, strike, or set timers on
 * BloodmenderProtectionRuntime. Step teleports either forward or next to a party ally:
 * CheckDistance records the ally choice as a lock flag on the runtime, and ApplyVeinStep consumes
 * that flag and revalidates the destination before warping. BloodmenderProtectionRuntime stores
 * its timers in NetworkTime and applies ward, link transfer and multipliers, in that order, to
 * incoming damage on the server.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Bloodmender Ability")]
    public sealed class BloodmenderAbilitySkill : HealSkill
    {
        /// <summary>
        /// Weapon category the equipped weapon must report for Eligible to pass.
        /// </summary>
        const string Scepter = "WeaponScepter";
        public BloodmenderAbilityMode mode;
        /// <summary>
        /// Fraction of the caster's health paid per cast. CheckSelf only tests that it can be paid;
        /// Apply, or ApplyVeinStep for Step, actually pays it.
        /// </summary>
        [Range(0f,0.5f)] public float healthCostPercent = 0.04f;
        /// <summary>
        /// HealAmount adds this fraction of the caster's maximum health to the base heal, and
        /// doubles the fraction while Blood Surge is active.
        /// </summary>
        [Min(0f)] public float maxHealthCoefficient = 0.08f;
        /// <summary>
        /// Coefficient given to the normal-attack damage formula when Single mode strikes a hostile
        /// target instead of healing.
        /// </summary>
        [Min(0f)] public float hostileWeaponDamageMultiplier = 0.7f;
        /// <summary>
        /// Lifebloom only includes party members within this distance of the caster, compared as a
        /// squared distance.
        /// </summary>
        [Min(0f)] public float radius = 18f;
        /// <summary>
        /// Share of each hit on a linked player that the linking caster absorbs. SetLink clamps it
        /// to 0..1.
        /// </summary>
        [Min(0f)] public float linkTransferPercent = 0.3f;
        [Min(0f)] public float barrierAmount = 25f;
        /// <summary>
        /// Forward teleport distance for Step when it is not stepping to an ally.
        /// </summary>
        [Min(0f)] public float stepDistance = 4f;
        [Min(0.1f)] public float duration = 8f;
        /// <summary>
        /// Leveled values used only by SelfPreservation, as the defense duration and the incoming
        /// damage multiplier.
        /// </summary>
        public LinearFloat buffTime = new LinearFloat{baseValue=8f};
        public LinearFloat incomingDamageMultiplier = new LinearFloat{baseValue=1f};
        /// <summary>
        /// Lifebloom heals at most this many of the most injured targets.
        /// </summary>
        [Min(1)] public int maximumTargets = 5;
        /// <summary>
        /// Limits for an ally Step: the closest distance to the ally must be at most 12 and the
        /// height difference at most 3. The landing point sits 1 to 1.25 from the ally's position.
        /// </summary>
        public const float VeinStepAllyRangeMeters = 12f;
        public const float VeinStepAllyMaxVerticalMeters = 3f;
        public const float VeinStepAllySeparationMin = 1f;
        public const float VeinStepAllySeparationMax = 1.25f;
        /// <summary>
        /// Passes only for a Player of the required base class and specialization who has a scepter
        /// equipped; any other entity fails.
        /// </summary>
        static bool Eligible(Entity e)
        {
            var p = e as Player;
            return p != null && p.baseClass==(PlayerBaseClass)6 && p.specialization==(SpecializationId)602 && p.equipment!=null && p.equipment.GetEquippedWeaponCategory()==Scepter;
        }
        /// <summary>
        /// Chooses who a friendly spell lands on. It returns the caster when the caster is not a
        /// player or has no other target, a living supportable player target, or a living
        /// supportable healing training target. Otherwise it returns null, which callers treat as
        /// no valid friendly target.
        /// </summary>
        static Entity Friendly(Entity caster)
        {
            if(!(caster is Player) || caster.target==null || caster.target==caster) return caster;
            if(caster.target is Player pt && pt.health.current > 0 && WTPvPRules.MaySupport(caster,pt))
            {
                return pt;
            }
            return caster.target.health != null &&
                   caster.target.health.current > 0 &&
                   WTTrainingTargetRules.IsHealingTrainingTarget(caster.target) &&
                   WTPvPRules.MaySupport(caster,caster.target)
                ? caster.target : null;
        }

        public override bool CheckSelf(Entity caster,int level)
        {
            if(!Eligible(caster) || !base.CheckSelf(caster,level)) return false;
            var runtime=BloodboundRuntime.GetOrAdd(caster as Player);
            // Both a missing runtime and an unpayable cost fail here, because the comparison
            // requires exactly true.
            if(runtime?.TryCanPayHealthPercent(healthCostPercent)!=true) return false;
            if(mode!=BloodmenderAbilityMode.Step) return true;
            // Ally intent comes either from the current target or from the lock left by a
            // successful CheckDistance. In that case the ally destination must resolve now as
            // well.
            bool allyIntent=ShouldExecuteAllyVeinStep(
                caster,
                runtime!=null && runtime.VeinStepAllyCastLocked);
            if(!allyIntent) return true;
            bool canResolveAllyStep=TryResolveAllyStepDestination(
                caster as Player,
                caster.target as Player,
                out _);
            // Clearing the lock on failure stops a stale lock from forcing the ally branch on
            // later casts.
            if(!canResolveAllyStep)
                runtime?.SetVeinStepAllyCastLocked(false);
            return canResolveAllyStep;
        }

        /// <summary>
        /// Self-centred modes need only a caster, and Interrupt needs an attackable target. A
        /// healing training target can receive heals but not BloodLink or BloodWard.
        /// </summary>
        public override bool CheckTarget(Entity caster)
        {
            if(mode==BloodmenderAbilityMode.Lifebloom || mode==BloodmenderAbilityMode.Step ||
               mode==BloodmenderAbilityMode.SelfPreservation) return caster!=null;
            if(mode==BloodmenderAbilityMode.Interrupt) return caster?.target!=null && caster.CanAttack(caster.target);
            if(WTTrainingTargetRules.IsHealingTrainingTarget(caster?.target))
            {
                if(mode==BloodmenderAbilityMode.BloodLink || mode==BloodmenderAbilityMode.BloodWard) return false;
                return Friendly(caster)!=null;
            }
            // Other modes heal a friendly target. Only Single falls back to a hostile hit when the
            // target can be attacked.
            return Friendly(caster)!=null || (mode==BloodmenderAbilityMode.Single && caster?.target!=null && caster.CanAttack(caster.target));
        }

        /// <summary>
        /// The destination is the closest point on the target, or the caster's own position if
        /// there is no target. Lifebloom and SelfPreservation ignore range. Having no target also
        /// counts as in range, so Apply then reaches Friendly, which returns the caster.
        /// </summary>
        public override bool CheckDistance(Entity caster,int level,out Vector3 destination)
        {
            if(mode==BloodmenderAbilityMode.Step)
                return CheckVeinStepDistance(caster,out destination);
            var t=caster?.target;
            destination=t!=null ? Utils.ClosestPoint(t,caster.transform.position) : caster!=null ? caster.transform.position : Vector3.zero;
            return mode==BloodmenderAbilityMode.Lifebloom || mode==BloodmenderAbilityMode.SelfPreservation || t==null || Utils.ClosestDistance(caster,t)<=castRange.Get(level);
        }

        /// <summary>
        /// Training targets are excluded here so that Single heals them instead of striking them.
        /// </summary>
        bool Hostile(Entity caster)=>caster?.target!=null && !WTTrainingTargetRules.IsHealingTrainingTarget(caster.target) && caster.CanAttack(caster.target);

        /// <summary>
        /// Example: a total heal of 100 and maximum health of 1000 with coefficient 0.08 give 100 +
        /// 80 = 180, or 260 during Blood Surge. The result is never below 1.
        /// </summary>
        int HealAmount(Player caster,int level)
        {
            var rt=BloodboundRuntime.GetOrAdd(caster);
            float rate=maxHealthCoefficient*(rt!=null && rt.IsBloodSurgeActive ? 2f : 1f);
            return Mathf.Max(1,Mathf.RoundToInt(GetTotalHeal(caster,level)+caster.health.max*rate));
        }

        void HealOne(Player caster,Entity target,int level)
        {
            int healedAmount=ServerHealingEvents.RestoreHealth(
                caster,
                target,
                HealAmount(caster,level),
                canCrit:true);
            // Blood heal VFX plays only when health was actually restored, and only for Single and
            // EssencePurge.
            if(healedAmount > 0 &&
               (mode == BloodmenderAbilityMode.Single ||
                mode == BloodmenderAbilityMode.EssencePurge))
                WTAlphaCombatVfx.PlayBloodHeal(caster, target);
        }

        /// <summary>
        /// Collects the caster if injured, plus living, injured, supportable online party members
        /// within radius. The seen set drops duplicates, including the caster's own name in the
        /// member list.
        /// </summary>
        List<Player> PartyInjured(Player caster)
        {
            var targets = new List<Player>();
            var seen = new HashSet<Player>();
            if(caster.health.current < caster.health.max)
            {
                targets.Add(caster);
                seen.Add(caster);
            }
            // Without a usable party the list holds at most the caster, and it is returned
            // unsorted.
            if(caster.party==null || !caster.party.InParty() || caster.party.party.members==null) return targets;
            foreach(string name in caster.party.party.members)
                if(Player.onlinePlayers.TryGetValue(name,out Player m) &&
                   m!=null && m.health.current>0 && m.health.current<m.health.max &&
                   WTPvPRules.MaySupport(caster,m) &&
                   seen.Add(m) &&
                   (m.transform.position-caster.transform.position).sqrMagnitude<=radius*radius)
                    targets.Add(m);
            // Sorts by missing-health fraction, largest first, using float division. Example: a
            // player at 200/1000 (0.8 missing) ranks ahead of one at 50/100 (0.5 missing). The
            // list is then trimmed to maximumTargets.
            targets.Sort((a,b)=>((float)(b.health.max-b.health.current)/b.health.max).CompareTo((float)(a.health.max-a.health.current)/a.health.max));
            if(targets.Count>maximumTargets) targets.RemoveRange(maximumTargets,targets.Count-maximumTargets);
            return targets;
        }

        /// <summary>
        /// The order of branches matters. Step validates first and pays later inside ApplyVeinStep.
        /// Every other mode pays before doing anything, so a failed payment ends the cast with no
        /// effect.
        /// </summary>
        public override void Apply(Entity caster,int level)
        {
            var player=caster as Player;
            var runtime=BloodboundRuntime.GetOrAdd(player);
            if(player==null || runtime==null) return;
            if(mode==BloodmenderAbilityMode.Step) { ApplyVeinStep(player,runtime); return; }
            if(!runtime.TryPayHealthPercent(healthCostPercent)) return;
            if(mode==BloodmenderAbilityMode.SelfPreservation)
            {
                BloodmenderProtectionRuntime.GetOrAdd(player)?.SetDefense(
                    buffTime.Get(level),
                    incomingDamageMultiplier.Get(level));
                return;
            }
            if(mode==BloodmenderAbilityMode.Interrupt)
            {
                // Cancels the target's cast, then deals Bloodbreak damage whose coefficient
                // depends on the caster's character level. The dealt amount is passed to
                // TriggerHemocycle with a 0.3 factor.
                caster.target.skills.CancelCast(true,true);
                int characterLevel = ScriptableSkill.CharacterLevel(caster);
                int amount = PlayerSkillPower.OffensiveCoefficientFromNormalAttack(
                    caster,
                    WTAbilityEvolutionStage.BloodbreakDamageCoefficient(characterLevel));
                caster.combat.DealDamageAt(caster.target,amount,0,0,1,false);
                runtime.TriggerHemocycle(amount,0.3f,true);
                return;
            }
            if(mode==BloodmenderAbilityMode.Lifebloom)
            {
                // The base amount is computed once. ApplyLifebloomTriage then adjusts it for each
                // member from that member's current and maximum health.
                int amount=HealAmount(player,level);
                int characterLevel = ScriptableSkill.CharacterLevel(caster);
                foreach(var member in PartyInjured(player))
                {
                    int healAmount = WTAbilityEvolutionStage.ApplyLifebloomTriage(
                        amount,
                        characterLevel,
                        member.health.current,
                        member.health.max);
                    if(ServerHealingEvents.RestoreHealth(
                           player,
                           member,
                           healAmount,
                           canCrit: true) > 0)
                        WTAlphaCombatVfx.PlayBloodHeal(player, member);
                }
                return;
            }
            // Single strikes only when Hostile holds. Otherwise it falls through to the friendly
            // path like the remaining modes.
            if(Hostile(caster) && mode==BloodmenderAbilityMode.Single)
            {
                int amount = PlayerSkillPower.OffensiveCoefficientFromNormalAttack(
                    caster,
                    hostileWeaponDamageMultiplier);
                caster.combat.DealDamageAt(caster.target,amount,0,0,1,false);
                WTAlphaCombatVfx.PlayBloodHostileHit(caster, caster.target);
                runtime.TriggerHemocycle(amount,0.3f,false);
                return;
            }
            var target=Friendly(caster); if(target==null) return;
            // EssencePurge removes one harmful buff and then still heals, through the final else
            // branch.
            if(mode==BloodmenderAbilityMode.EssencePurge) target.skills.TryRemoveOldestCleanseableHarmfulBuff();
            // BloodLink and BloodWard act only when the friendly target is a Player. The ward
            // amount is barrierAmount plus the caster's attribute heal.
            if(mode==BloodmenderAbilityMode.BloodLink)
                BloodmenderProtectionRuntime.GetOrAdd(target as Player)?.SetLink(player,duration,linkTransferPercent);
            else if(mode==BloodmenderAbilityMode.BloodWard)
                BloodmenderProtectionRuntime.GetOrAdd(target as Player)?.SetWard(barrierAmount+GetAttributeHeal(caster),duration);
            else HealOne(player,target,level);
        }

        // Selects the authoritative Step branch. The flag is intent only; all
        // legality and resources are revalidated in CheckDistance/Apply.
        public static bool IsVeinStepAllyIntent(Entity caster)
        {
            // Only party allies count; a supportable player outside the party does not trigger
            // ally intent.
            return caster is Player casterPlayer &&
                   caster.target is Player allyPlayer &&
                   !ReferenceEquals(allyPlayer, casterPlayer) &&
                   WTPvPRules.ArePartyAllies(casterPlayer, allyPlayer);
        }

        public static bool ShouldExecuteAllyVeinStep(
            Entity caster,
            bool allyCastLocked)
        {
            // The lock keeps the ally branch even if the caster's target changes between
            // CheckDistance and Apply.
            return allyCastLocked || IsVeinStepAllyIntent(caster);
        }

        public static bool IsWithinVeinStepAllyRange(float closestDistance)
        {
            return closestDistance <= VeinStepAllyRangeMeters;
        }

        public static bool IsWithinVeinStepAllyVertical(float absDeltaY)
        {
            return absDeltaY <= VeinStepAllyMaxVerticalMeters;
        }

        public static float AllySeparationMeters(
            float casterRadius,
            float allyRadius)
        {
            // Example: radii of 0.5 and 0.5 give 1.0, while 0.6 and 0.9 give 1.5, which is clamped
            // to 1.25.
            return Mathf.Clamp(
                casterRadius + allyRadius,
                VeinStepAllySeparationMin,
                VeinStepAllySeparationMax);
        }

        public static Vector3 AllyAdjacentPoint(
            Vector3 casterPos,
            Vector3 allyPos,
            Vector3 fallbackAway,
            float separation)
        {
            // The point lies on the ally's side facing the caster, on the horizontal plane only.
            // Example: caster at (5,0,0), ally at the origin, separation 1.25 gives (1.25,0,0).
            var delta = casterPos - allyPos;
            delta.y = 0f;
            // When the caster is within 0.01 horizontally of the ally, fallbackAway is used
            // instead. If that is also near zero horizontally, Vector3.forward is used.
            if(delta.sqrMagnitude < 0.0001f)
            {
                delta = fallbackAway;
                delta.y = 0f;
                if(delta.sqrMagnitude < 0.0001f)
                    delta = Vector3.forward;
            }
            return allyPos + delta.normalized * separation;
        }

        /// <summary>
        /// A non-ally Step always passes, using the caster's own position. An ally Step sets the
        /// lock only when a destination resolves. On failure the lock is cleared and the closest
        /// point on the target is reported.
        /// </summary>
        static bool CheckVeinStepDistance(Entity caster,out Vector3 destination)
        {
            destination = caster!=null ? caster.transform.position : Vector3.zero;
            var runtime=BloodboundRuntime.GetOrAdd(caster as Player);
            if(caster==null)
            {
                runtime?.SetVeinStepAllyCastLocked(false);
                return false;
            }
            if(!IsVeinStepAllyIntent(caster))
            {
                runtime?.SetVeinStepAllyCastLocked(false);
                return true;
            }
            if(!TryResolveAllyStepDestination(
                   caster as Player,
                   caster.target as Player,
                   out destination))
            {
                runtime?.SetVeinStepAllyCastLocked(false);
                if(caster.target!=null)
                    destination=Utils.ClosestPoint(caster.target,caster.transform.position);
                return false;
            }
            runtime?.SetVeinStepAllyCastLocked(true);
            return true;
        }

        void ApplyVeinStep(Player player,BloodboundRuntime runtime)
        {
            // The lock is consumed before any other check, so it never outlives this cast.
            if(player.movement==null) return;
            bool allyIntent=ShouldExecuteAllyVeinStep(
                player,
                runtime!=null && runtime.VeinStepAllyCastLocked);
            runtime?.SetVeinStepAllyCastLocked(false);
            Vector3 destination;
            if(allyIntent)
            {
                if(!TryResolveAllyStepDestination(
                       player,
                       player.target as Player,
                       out destination))
                    return;
            }
            else
            {
                // The forward step aims stepDistance ahead and is snapped by
                // NearestValidDestination. An invalid spawn point cancels the step.
                destination=player.movement.NearestValidDestination(
                    player.transform.position+player.transform.forward*stepDistance);
                if(!player.movement.IsValidSpawnPoint(destination))
                    return;
            }

            // Health is paid only after a destination is valid, so a blocked step costs nothing.
            if(!runtime.TryPayHealthPercent(healthCostPercent)) return;
            var origin=player.transform.position;
            WTAlphaCombatVfx.PlayTeleport(name,player,origin,destination);
            player.movement.Warp(destination);
        }

        static bool TryResolveAllyStepDestination(
            Player caster,
            Player ally,
            out Vector3 destination)
        {
            destination=caster!=null ? caster.transform.position : Vector3.zero;
            // Checks run in order: the caster and ally must be valid and distinct, the ally must
            // be alive, and the pair must be party allies who may support each other. Range and
            // height limits follow.
            if(caster==null || ally==null || ReferenceEquals(ally,caster) ||
               caster.movement==null)
                return false;
            if(ally.health==null || ally.health.current<=0)
                return false;
            if(!WTPvPRules.ArePartyAllies(caster,ally) ||
               !WTPvPRules.MaySupport(caster,ally))
                return false;
            if(!IsWithinVeinStepAllyRange(Utils.ClosestDistance(caster,ally)))
                return false;
            float deltaY=Mathf.Abs(
                caster.transform.position.y-ally.transform.position.y);
            if(!IsWithinVeinStepAllyVertical(deltaY))
                return false;

            float separation=AllySeparationMeters(
                HorizontalRadius(caster),
                HorizontalRadius(ally));
            var fallbackAway=-caster.transform.forward;
            var adjacent=AllyAdjacentPoint(
                caster.transform.position,
                ally.transform.position,
                fallbackAway,
                separation);
            destination=caster.movement.NearestValidDestination(adjacent);
            if(!caster.movement.IsValidSpawnPoint(destination))
                return false;
            // A destination snapped to within 0.1 of the ally's position is rejected.
            if((destination-ally.transform.position).sqrMagnitude<0.01f)
                return false;

            // Walls between caster and the adjacent destination block the step.
            var from=caster.transform.position+Vector3.up*0.5f;
            var to=destination+Vector3.up*0.5f;
            // The ray runs 0.5 above the ground, excludes layer 2 and ignores triggers. Hits on
            // the caster's or the ally's own colliders are skipped; any other hit blocks the step.
            foreach(RaycastHit wall in Physics.RaycastAll(
                   from,
                   to-from,
                   Vector3.Distance(from,to),
                   ~(1 << 2),
                   QueryTriggerInteraction.Ignore))
                if(!wall.collider.transform.IsChildOf(caster.transform) &&
                   !wall.collider.transform.IsChildOf(ally.transform))
                    return false;

            return true;
        }

        /// <summary>
        /// Uses the larger of the collider's x and z extents, with a floor of 0.25. Without a
        /// collider it uses 0.5.
        /// </summary>
        static float HorizontalRadius(Entity entity)
        {
            if(entity==null || entity.collider==null)
                return 0.5f;
            var extents=entity.collider.bounds.extents;
            return Mathf.Max(0.25f,Mathf.Max(extents.x,extents.z));
        }
    }

    /// <summary>
    /// One per player, found or created by GetOrAdd. target is the Player on the same object, and
    /// only damage to that player is modified.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BloodmenderProtectionRuntime : MonoBehaviour, ICombatIncomingDamageModifier
    {
        /// <summary>
        /// Multipliers of 1 mean no change. The end fields hold NetworkTime seconds.
        /// </summary>
        Player target; Player source; float ward; float transfer, incomingMultiplier=1f, surgeIncomingMultiplier=1f;
        double wardEnd, linkEnd, defenseEnd, surgeDefenseEnd;
        void Awake() { target=GetComponent<Player>(); }
        public static BloodmenderProtectionRuntime GetOrAdd(Player player)
        {
            if(player==null) return null;
            var existing=player.GetComponent<BloodmenderProtectionRuntime>();
            return existing!=null ? existing : player.gameObject.AddComponent<BloodmenderProtectionRuntime>();
        }
        /// <summary>
        /// An expired ward resets before merging. An active ward keeps the larger amount and the
        /// later end instead of stacking. Example: ward 20 with 3 s left, then SetWard(30, 8),
        /// gives 30 for 8 s.
        /// </summary>
        public void SetWard(float amount,float duration)
        {
            if(NetworkTime.time>=wardEnd) ward=0f;
            ward=Mathf.Max(ward,amount);
            wardEnd=System.Math.Max(wardEnd,NetworkTime.time+duration);
        }
        public void SetLink(Player caster,float duration,float percent)
        {
            // A new link replaces any previous source, share and end time.
            source=caster;
            transfer=Mathf.Clamp01(percent);
            linkEnd=NetworkTime.time+duration;
        }
        public void SetDefense(float duration,float multiplier)
        {
            // The lower multiplier wins while active, and the duration is at least 0.1.
            if(NetworkTime.time>=defenseEnd) incomingMultiplier=1f;
            incomingMultiplier=Mathf.Min(incomingMultiplier,Mathf.Clamp01(multiplier));
            defenseEnd=System.Math.Max(defenseEnd,NetworkTime.time+Mathf.Max(0.1f,duration));
        }
        public void SetSurgeDefense(float duration,float multiplier)
        {
            // Surge defense runs on its own timer and multiplies with the regular defense.
            if(NetworkTime.time>=surgeDefenseEnd) surgeIncomingMultiplier=1f;
            surgeIncomingMultiplier=Mathf.Min(surgeIncomingMultiplier,Mathf.Clamp01(multiplier));
            surgeDefenseEnd=System.Math.Max(surgeDefenseEnd,NetworkTime.time+Mathf.Max(0.1f,duration));
        }
        /// <summary>
        /// Example: damage 100, ward 30, link share 0.3, defense 0.8, surge 1. The ward absorbs 30,
        /// leaving 70; the link moves 21 to the source, leaving 49; and 49 × 0.8 = 39.2 rounds to
        /// 39.
        /// </summary>
        public int ModifyIncomingDamage(Entity attacker,Entity victim,int damage)
        {
            if(!NetworkServer.active || victim!=target || damage<=0) return damage;
            // Absorbed damage is subtracted from the ward, so it depletes across hits.
            float absorbed=NetworkTime.time<wardEnd ? Mathf.Min(ward,damage) : 0; ward-=absorbed;
            int remaining=damage-Mathf.RoundToInt(absorbed);
            if(source!=null && source.health.current>1 && NetworkTime.time<linkEnd && remaining>0)
            {
                // The source never drops below 1 health from link transfers.
                int loss=Mathf.Min(Mathf.RoundToInt(remaining*transfer),source.health.current-1);
                source.health.current-=loss; remaining-=loss;
            }
            // Expired multipliers are also reset here, because no other code path resets them when
            // time passes.
            if(NetworkTime.time>=defenseEnd) incomingMultiplier=1f;
            if(NetworkTime.time>=surgeDefenseEnd) surgeIncomingMultiplier=1f;
            return Mathf.Max(0,Mathf.RoundToInt(remaining*incomingMultiplier*surgeIncomingMultiplier));
        }
    }
}
