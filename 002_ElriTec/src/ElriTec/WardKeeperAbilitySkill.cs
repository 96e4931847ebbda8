/*
 * Implements each Ward Keeper ability as one skill asset whose mode picks the behavior. CheckSelf
 * admits only an Acolyte player in the Ward Keeper specialization carrying the hammer category and
 * a shield. CheckTarget lets self-centred modes through without a target, and CheckDistance
 * range-checks only three target modes. Apply then dispatches on mode to the per-player
 * WardKeeperRuntime, a forward warp, a cast interrupt, an area pulse or a single-target hit.
 */
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    /// <summary>Authority-side implementation of the Ward Keeper skill set.</summary>
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Ward Keeper Ability")]
    public sealed class WardKeeperAbilitySkill : DamageSkill
    {
        private const string HammerCategory = "WeaponAcolyteHammer";
        private const int PulseTargetCap = 16;
        /// <summary>
        /// Mode selects the branch in CheckTarget, CheckDistance and Apply; modes with no branch of
        /// their own in Apply fall through to the single-target hit.
        /// </summary>
        public WardKeeperAbilityMode mode;
        public float barrierAmount = 20f;
        public float barrierDuration = 8f;
        public float threat = 3f;
        public float radius = 8f;
        public float stepDistance = 4f;

        public static bool HasRequiredWeapons(string weaponCategory, bool hasShield)
        {
            // The category must match the hammer string exactly, and a shield must be equipped.
            return weaponCategory == HammerCategory && hasShield;
        }

        static bool HasWardKeeperKit(Entity caster)
        {
            Player player = caster as Player;
            return player != null && player.baseClass == PlayerBaseClass.Acolyte &&
                   player.specialization == SpecializationId.WardKeeper &&
                   player.equipment != null && player.GetComponent<PlayerEquipment>() != null &&
                   HasRequiredWeapons(player.equipment.GetEquippedWeaponCategory(), player.GetComponent<PlayerEquipment>().HasEquippedShieldItem());
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            // The kit check runs first, so the base checks are skipped for a caster without the
            // kit.
            return HasWardKeeperKit(caster) && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            if (caster == null) return false;
            if (mode == WardKeeperAbilityMode.RunicWard || mode == WardKeeperAbilityMode.SigilStep ||
                mode == WardKeeperAbilityMode.MirrorBastion || mode == WardKeeperAbilityMode.Sanctuary) return true;
            // The remaining modes need a current target that the caster may attack.
            return caster.target != null && caster.CanAttack(caster.target);
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster.transform.position;
            if (mode == WardKeeperAbilityMode.Rebuke || mode == WardKeeperAbilityMode.StrikingReprisal ||
                mode == WardKeeperAbilityMode.MirrorBurst)
            {
                if (caster.target == null) return false;
                // The destination is the nearest point on the target, and range uses the closest
                // distance between the two entities.
                destination = Utils.ClosestPoint(caster.target, caster.transform.position);
                return Utils.ClosestDistance(caster, caster.target) <= castRange.Get(skillLevel);
            }
            return true;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            WardKeeperRuntime runtime = WardKeeperRuntime.GetOrAdd(player);
            if (runtime == null) return;

            if (mode == WardKeeperAbilityMode.RunicWard)
            {
                // Barrier size is the authored amount plus attribute damage, for example 20 + 6 =
                // 26, lasting barrierDuration seconds.
                runtime.AddBarrier(barrierAmount + GetAttributeDamage(caster), barrierDuration);
                return;
            }
            if (mode == WardKeeperAbilityMode.MirrorBastion)
            {
                runtime.StartBastion(barrierAmount + GetAttributeDamage(caster), barrierDuration);
                return;
            }
            if (mode == WardKeeperAbilityMode.Sanctuary) return;
            if (mode == WardKeeperAbilityMode.SigilStep)
            {
                Vector3 from = player.transform.position;
                // The target point lies stepDistance along the facing direction and is snapped to
                // the nearest valid destination; if that point is not a valid spawn point, no
                // effect or warp happens.
                Vector3 raw = from + player.transform.forward * stepDistance;
                Vector3 destination = player.movement.NearestValidDestination(raw);
                if (player.movement.IsValidSpawnPoint(destination))
                {
                    WTAlphaCombatVfx.PlayTeleport(name, player, from, destination);
                    player.movement.Warp(destination);
                }
                return;
            }
            if (mode == WardKeeperAbilityMode.Rebuke)
            {
                caster.target?.skills?.CancelCast(true, true);
                return;
            }
            if (mode == WardKeeperAbilityMode.WardPulse)
            {
                ApplyPulse(caster, skillLevel);
                return;
            }

            // Damage is at least 1; StrikingReprisal also reinforces after the hit, sized like the
            // Runic Ward barrier.
            int amount = Mathf.Max(1, GetTotalDamage(caster, skillLevel));
            caster.combat.DealDamageAt(caster.target, amount, 0, 0, threat, false);
            if (mode == WardKeeperAbilityMode.StrikingReprisal)
                runtime.Reinforce(barrierAmount + GetAttributeDamage(caster), barrierDuration);
        }

        /// <summary>
        /// These are shared static buffers: at most 32 colliders are seen per pulse, and both
        /// collections are reused by every pulse call.
        /// </summary>
        static readonly Collider[] pulseHits = new Collider[32];
        static readonly System.Collections.Generic.List<Entity> pulseTargets = new System.Collections.Generic.List<Entity>(PulseTargetCap);

        void ApplyPulse(Entity caster, int skillLevel)
        {
            pulseTargets.Clear();
            int count = Physics.OverlapSphereNonAlloc(caster.transform.position, radius, pulseHits, Physics.DefaultRaycastLayers,
                                                      QueryTriggerInteraction.Ignore);
            int amount = Mathf.Max(1, GetTotalDamage(caster, skillLevel));
            for (int i = 0; i < count && pulseTargets.Count < PulseTargetCap; ++i)
            {
                // An entity with several colliders is found more than once, so duplicates are
                // skipped. Hits stop after 16 distinct targets, and each target takes the same
                // amount, computed once.
                Entity victim = pulseHits[i] != null ? pulseHits[i].GetComponentInParent<Entity>() : null;
                if (victim == null || !caster.CanAttack(victim) || pulseTargets.Contains(victim)) continue;
                pulseTargets.Add(victim);
                caster.combat.DealDamageAt(victim, amount, 0, 0, threat, false);
            }
        }
    }
}
