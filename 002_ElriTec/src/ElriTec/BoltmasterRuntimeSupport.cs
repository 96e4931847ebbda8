/*
 * Tracks the Boltmaster Lock-On effect on the server. A per-player component records which target
 * a direct shot is aimed at. It turns a damaging hit on that target into lock-on stacks, and it
 * raises direct damage against the locked target by those stacks. The lock itself (target net id,
 * stack count and end time) is stored on PlayerSkills, while the component holds only the
 * pending-shot fields and a suppression counter. Callers start a shot with BeginDirectProjectile
 * or AttachPrimaryProjectile, and the projectile impact helper finishes it through
 * CompleteDirectProjectile when the server resolves the hit.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Ensure keeps one of these per player. As an ICombatDamageModifier it returns a multiplier of
    /// 1 unless its own player hits the locked target before the lock expires.
    /// </summary>
    public sealed class BoltmasterLockOnRuntime : MonoBehaviour, ICombatDamageModifier
    {
        public const int MaximumStacks = 3;
        /// <summary>
        /// Each stack adds 4 percent, so 1, 2 and 3 stacks give multipliers of 1.04, 1.08 and 1.12.
        /// </summary>
        public const float DamageBonusPerStack = 0.04f;
        /// <summary>
        /// Every gain sets the lock to expire this many seconds of NetworkTime later, so a chain of
        /// hits keeps the lock alive.
        /// </summary>
        public const float DurationSeconds = 7.0f;

        private Player player;
        /// <summary>
        /// Net id of the target of the shot in flight. A value of 0 means no shot is pending,
        /// because NetId returns 0 for a missing entity or identity.
        /// </summary>
        private uint pendingTargetNetId;
        /// <summary>
        /// Says whether the pending shot may add a stack. The next field says whether the shot
        /// counts as calibrated for the bonus in AppliesCalibratedBonus.
        /// </summary>
        private bool pendingGrant;
        private bool pendingCalibrated;
        /// <summary>
        /// This is a counter, so nested DealDamageWithoutLockOn calls each restore the previous
        /// level. Any value above 0 turns the bonus off.
        /// </summary>
        private int suppressedDamageDepth;

        private void Awake()
        {
            player = GetComponent<Player>();
            // When the player's health runs empty, the lock is cleared. OnDestroy removes this
            // listener again so a destroyed component is not invoked.
            if (player != null && player.health != null)
                player.health.onEmpty.AddListener(Clear);
        }

        private void OnDestroy()
        {
            if (player != null && player.health != null)
                player.health.onEmpty.RemoveListener(Clear);
            Clear();
        }

        private void LateUpdate()
        {
            // Runs only on the server, where NetworkServer.spawned can resolve the locked target.
            if (!NetworkServer.active || player == null) return;
            // Putting away the crossbow or lacking the learned skill drops any lock on the next
            // frame.
            if (!ScoutWeapon.IsBoltmasterCrossbow(player) || !HasLearned(player, "Lock-On"))
            {
                Clear();
                return;
            }

            PruneIfInvalid();
            // If the player is showing a different target than the locked one, the lock is
            // dropped. A displayed id of 0, meaning no target is shown, keeps the lock.
            uint displayed = NetId(player.DisplayedTarget);
            PlayerSkills skills = player.skills as PlayerSkills;
            if (skills != null && skills.lockOnTargetNetId != 0 && displayed != 0 && displayed != skills.lockOnTargetNetId)
                Clear();
        }

        /// <summary>
        /// Returns the player's existing component or adds one, so repeated calls never create
        /// duplicates. A null player gives null.
        /// </summary>
        public static BoltmasterLockOnRuntime Ensure(Player player)
        {
            if (player == null) return null;
            BoltmasterLockOnRuntime existing = player.GetComponent<BoltmasterLockOnRuntime>();
            return existing != null ? existing : player.gameObject.AddComponent<BoltmasterLockOnRuntime>();
        }

        /// <summary>
        /// Records the intended target before a shot, so that only a hit on that same target can
        /// complete it later. A new call overwrites any earlier pending shot, and nothing is
        /// recorded when CanUseLockOn fails.
        /// </summary>
        public static void BeginDirectProjectile(Player player, Entity target, bool grantLockOnOnSuccess = true, bool calibratedBoltmasterAbility = false)
        {
            if (!CanUseLockOn(player, target)) return;
            BoltmasterLockOnRuntime runtime = Ensure(player);
            runtime.pendingTargetNetId = NetId(target);
            runtime.pendingGrant = grantLockOnOnSuccess;
            runtime.pendingCalibrated = calibratedBoltmasterAbility;
        }

        /// <summary>
        /// The pending shot is used only when the hit target's net id matches the recorded one; a
        /// missing or different target leaves it in place. On a match, the pending fields are reset
        /// first. A stack is gained only if granting was requested and finalDamage is above 0, and
        /// the return value says whether a stack was gained.
        /// </summary>
        public static bool CompleteDirectProjectile(Player player, Entity target, int finalDamage)
        {
            if (player == null) return false;
            BoltmasterLockOnRuntime runtime = player.GetComponent<BoltmasterLockOnRuntime>();
            uint targetId = NetId(target);
            if (runtime == null || runtime.pendingTargetNetId == 0 || targetId == 0 || runtime.pendingTargetNetId != targetId)
                return false;

            bool grant = runtime.pendingGrant;
            runtime.pendingTargetNetId = 0;
            runtime.pendingGrant = false;
            runtime.pendingCalibrated = false;
            if (grant && finalDamage > 0)
            {
                GainLockOn(player, target);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Records the pending shot and hooks a BoltmasterLockOnProjectileImpact onto the
        /// projectile object, reusing one that is already there. The server impact callback later
        /// reaches CompleteDirectProjectile through that hook.
        /// </summary>
        public static void AttachPrimaryProjectile(Player player, Entity target, ProjectileSkillEffect effect, bool grantLockOnOnSuccess, bool calibratedBoltmasterAbility)
        {
            if (effect == null || !CanUseLockOn(player, target)) return;
            BeginDirectProjectile(player, target, grantLockOnOnSuccess, calibratedBoltmasterAbility);
            GameObject impactObject = effect.gameObject;
            BoltmasterLockOnProjectileImpact impact = impactObject.GetComponent<BoltmasterLockOnProjectileImpact>();
            if (impact == null) impact = impactObject.AddComponent<BoltmasterLockOnProjectileImpact>();
            impact.Initialize(player, target, effect);
        }

        /// <summary>
        /// Runs damageAction with this player's lock-on bonus turned off. The finally block
        /// restores the depth even if the action throws. Without a runtime component there is no
        /// bonus to suppress, so the action simply runs.
        /// </summary>
        public static void DealDamageWithoutLockOn(Player player, System.Action damageAction)
        {
            BoltmasterLockOnRuntime runtime = player != null ? player.GetComponent<BoltmasterLockOnRuntime>() : null;
            if (runtime == null)
            {
                damageAction?.Invoke();
                return;
            }
            runtime.suppressedDamageDepth++;
            try { damageAction?.Invoke(); }
            finally { runtime.suppressedDamageDepth--; }
        }

        /// <summary>
        /// Adds one stack and clamps the result to 1..3: 0 becomes 1, 2 becomes 3, and 3 stays 3.
        /// </summary>
        public static int NextStacksAfterSuccessfulHit(int stacksBeforeHit)
        {
            return Mathf.Clamp(stacksBeforeHit + 1, 1, MaximumStacks);
        }

        public static void GainLockOn(Player player, Entity target)
        {
            if (!CanUseLockOn(player, target)) return;
            // Makes sure the component exists, so LateUpdate can prune the lock and the damage
            // modifier can apply.
            Ensure(player);
            PlayerSkills skills = player.skills as PlayerSkills;
            if (skills == null) return;
            uint targetId = NetId(target);
            if (targetId == 0) return;

            // Stacks carry on only against the same target; a new target starts from 0. For
            // example, with 2 stacks on A, a hit on B gives 1 stack on B, while a hit on A would
            // have given 3.
            int stacksBeforeHit = skills.lockOnTargetNetId == targetId ? skills.lockOnStacks : 0;
            skills.SetlockOnTargetNetId(targetId);
            skills.SetlockOnStacks(NextStacksAfterSuccessfulHit(stacksBeforeHit));
            skills.SetlockOnEndTime(NetworkTime.time + DurationSeconds);
        }

        public float GetDamageMultiplier(Entity attacker, Entity victim)
        {
            if (attacker != player || suppressedDamageDepth > 0 || victim == null) return 1.0f;
            PlayerSkills skills = player.skills as PlayerSkills;
            uint targetId = NetId(victim);
            if (skills == null || skills.lockOnStacks <= 0 || skills.lockOnTargetNetId == 0 || targetId == 0 ||
                skills.lockOnTargetNetId != targetId || NetworkTime.time >= skills.lockOnEndTime)
                return 1.0f;

            // For example, 3 stacks give 1 + 3 × 0.04 = 1.12. With Calibrated Mechanism learned
            // and a calibrated shot, the multiplier becomes 1.17.
            float multiplier = 1.0f + skills.lockOnStacks * DamageBonusPerStack;
            if (skills.lockOnStacks == MaximumStacks && HasLearned(player, "Calibrated Mechanism") && AppliesCalibratedBonus())
                multiplier += 0.05f;
            return multiplier;
        }

        /// <summary>
        /// While a projectile is pending, its own flag decides. Otherwise the skill currently being
        /// cast must be a BoltmasterAbilitySkill, and an out-of-range index gives false.
        /// </summary>
        private bool AppliesCalibratedBonus()
        {
            if (pendingTargetNetId != 0) return pendingCalibrated;
            if (player.skills == null) return false;
            int currentIndex = player.skills.currentSkill;
            return currentIndex >= 0 && currentIndex < player.skills.skills.Count &&
                   player.skills.skills[currentIndex].data is BoltmasterAbilitySkill;
        }

        /// <summary>
        /// True only at 3 stacks on this exact target with time left. A null player or target gives
        /// false.
        /// </summary>
        public static bool HasMaximumStacks(Player player, Entity target)
        {
            PlayerSkills skills = player?.skills as PlayerSkills;
            uint targetId = NetId(target);
            return skills != null && targetId != 0 && skills.lockOnTargetNetId == targetId &&
                   skills.lockOnStacks == MaximumStacks && NetworkTime.time < skills.lockOnEndTime;
        }

        public static bool HasLearned(Player player, string skillName)
        {
            // A null player or skill list falls back to -1 and gives false. A skill that is
            // present but at level 0 also counts as not learned.
            int index = player?.skills?.GetSkillIndexByName(skillName) ?? -1;
            return index >= 0 && player.skills.skills[index].level > 0;
        }

        /// <summary>
        /// Adds one Lock-On entry to the target's status display when the list still has room and
        /// the lock is live on that target. The icon is loaded from Resources and left null if the
        /// asset is missing.
        /// </summary>
        public static void CollectTargetStatuses(Player player, Entity target, List<TargetStatusDisplay> statuses, int maximumCount)
        {
            if (player == null || target == null || statuses == null || statuses.Count >= maximumCount || !ScoutWeapon.IsBoltmasterCrossbow(player))
                return;
            PlayerSkills skills = player.skills as PlayerSkills;
            uint targetId = NetId(target);
            if (skills == null || skills.lockOnStacks <= 0 || targetId == 0 || skills.lockOnTargetNetId != targetId ||
                NetworkTime.time >= skills.lockOnEndTime)
                return;
            ScriptableSkill template = Resources.Load<ScriptableSkill>("Skills/Scout/Boltmaster/Lock-On");
            string description = "Lock-On " + skills.lockOnStacks + "/" + MaximumStacks + ". Direct damage against this target is increased.";
            statuses.Add(new TargetStatusDisplay(template != null ? template.image : null, description, skills.lockOnEndTime, DurationSeconds, skills.lockOnStacks, TargetStatusPolarity.Positive));
        }

        /// <summary>
        /// Both player and target must be alive, the target must differ from the player and be
        /// attackable, and the player must hold the crossbow with Lock-On learned.
        /// </summary>
        private static bool CanUseLockOn(Player player, Entity target)
        {
            return player != null && target != null && target != player &&
                   player.health != null && player.health.current > 0 &&
                   target.health != null && target.health.current > 0 &&
                   ScoutWeapon.IsBoltmasterCrossbow(player) && HasLearned(player, "Lock-On") &&
                   player.CanAttack(target);
        }

        private static uint NetId(Entity entity)
        {
            return entity != null && entity.netIdentity != null ? entity.netIdentity.netId : 0u;
        }

        /// <summary>
        /// Clears a lock that has expired, or one whose target is no longer among the spawned
        /// objects or has no health left.
        /// </summary>
        private void PruneIfInvalid()
        {
            PlayerSkills skills = player.skills as PlayerSkills;
            if (skills == null || skills.lockOnTargetNetId == 0) return;
            if (NetworkTime.time >= skills.lockOnEndTime)
            {
                Clear();
                return;
            }
            Entity locked = FindLockedTarget(skills.lockOnTargetNetId);
            if (locked == null || locked.health == null || locked.health.current <= 0)
                Clear();
        }

        private static Entity FindLockedTarget(uint netId)
        {
            if (netId == 0 || NetworkServer.spawned == null) return null;
            return NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity identity) ? identity.GetComponent<Entity>() : null;
        }

        public void ClearLockOn() { Clear(); }

        /// <summary>
        /// Resets the pending shot here and leaves the stored lock state to
        /// PlayerSkills.ClearLockOnPresentation. It also works when player is null.
        /// </summary>
        private void Clear()
        {
            pendingTargetNetId = 0;
            pendingGrant = false;
            pendingCalibrated = false;
            PlayerSkills skills = player?.skills as PlayerSkills;
            skills?.ClearLockOnPresentation();
        }
    }

    /// <summary>
    /// Sits on the projectile's GameObject and passes the server's impact result for that
    /// projectile on to CompleteDirectProjectile.
    /// </summary>
    internal sealed class BoltmasterLockOnProjectileImpact : MonoBehaviour
    {
        private Player player;
        private Entity primaryTarget;
        private ProjectileSkillEffect effect;

        public void Initialize(Player source, Entity target, ProjectileSkillEffect projectile)
        {
            player = source;
            primaryTarget = target;
            effect = projectile;
            // Subscribing here and unsubscribing in OnDestroy stop the projectile effect from
            // calling a destroyed component.
            if (effect != null) effect.onServerImpactResolved += OnServerImpactResolved;
        }

        private void OnDestroy()
        {
            if (effect != null) effect.onServerImpactResolved -= OnServerImpactResolved;
        }

        private void OnServerImpactResolved(ProjectileSkillEffect source, Entity target, int finalDamage)
        {
            // Events from any other projectile are ignored. A null hit target falls back to the
            // primary target, so the pending shot can still match.
            if (source != effect) return;
            BoltmasterLockOnRuntime.CompleteDirectProjectile(player, target != null ? target : primaryTarget, finalDamage);
        }
    }

    /// <summary>
    /// Self-only Boltmaster buff. It can be cast only when BoltmasterAbilitySkill.IsEligible
    /// passes, it targets the caster, and it is always in range at the caster's own position.
    /// </summary>
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Boltmaster Self Buff")]
    public sealed class BoltmasterSelfBuffSkill : BuffSkill
    {
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return BoltmasterAbilitySkill.IsEligible(caster) && base.CheckSelf(caster, skillLevel);
        }
        public override bool CheckTarget(Entity caster) { return caster != null && caster.health.current > 0; }
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        { destination = caster != null ? caster.transform.position : Vector3.zero; return caster != null; }
        public override void Apply(Entity caster, int skillLevel)
        {
            // Buffs the caster itself and plays the effect from the caster to the caster.
            caster.skills.AddOrRefreshBuff(new Buff(this, skillLevel));
            SpawnEffect(caster, caster);
        }
    }
}
