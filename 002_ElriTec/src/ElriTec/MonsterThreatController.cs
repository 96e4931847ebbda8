/*
 * Keeps, on the server, a per-monster table of how much threat each attackable entity has built,
 * and turns that table into the monster's target. Damage and healing arrive through static server
 * events that are subscribed in OnStartServer and removed in OnStopServer; taunts, aggro and
 * utility threat arrive through public calls. Every path adds to the table through
 * AddThreatInternal and then picks a target in ReevaluateTarget. Update runs each server frame: it
 * handles death, runs the walk home, drops entries that are no longer valid, scans for nearby
 * targets at set intervals, and starts a return home when threat runs out or leash limits are
 * passed. ConfigureSpawnHome only takes effect if it is called before the server starts this
 * component, and the synced spawn tier drives the health and damage multipliers, the client
 * presentation and the giant idle check.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Server-authoritative monster aggro, threat, taunt, leash, and return state.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Monster))]
    public sealed class MonsterThreatController : NetworkBehaviour, IMonsterAggroHandler, IMonsterAIPursuitHandler, IMaxHealthMultiplier, IWTMonsterVariantState
    {
        /// <summary>
        /// OnStartServer writes this into monster.followDistance in place of the monster's own
        /// value, so the limits on a chase come from ShouldEvadeForLeash.
        /// </summary>
        private const float NativeFollowDistanceWhileThreatControlled = 9999f;
        /// <summary>
        /// UpdateReturnHome passes this to HasReachedHome; once within it, the monster stops, heals
        /// to full and leaves the returning state.
        /// </summary>
        private const float HomeArrivalDistance = 0.2f;
        public bool IsReturningHome { get { return returningHome; } }
        public bool HasThreat { get { return threat.Count > 0; } }
        public MonsterSpawnRewardTier RuntimeSpawnTier { get { return runtimeSpawnTier; } }
        public Player ClaimOwner { get { return claimOwner; } }
        /// <summary>
        /// Looked up from the synced tier on every call, so a tier set by ConfigureSpawnTier
        /// applies on the next query.
        /// </summary>
        public float GetMaxHealthMultiplier()
        {
            return WTMonsterVariantRules.HealthMultiplier(runtimeSpawnTier);
        }

        public float OutgoingMonsterDamageMultiplier { get { return WTMonsterVariantRules.DamageMultiplier(runtimeSpawnTier); } }

        [Server]
        public void ConfigureSpawnTier(MonsterSpawnRewardTier value)
        {
            runtimeSpawnTier = value;
            variantSpawnedAt = NetworkTime.time;
            lastPlayerStrikeAt = 0.0;
            struckByPlayer = false;
            WTMonsterRewardMetadata metadata = GetComponent<WTMonsterRewardMetadata>();
            if (metadata != null) metadata.spawnRewardTier = value;
        }

        [Server]
        public bool GiantIdleExpired(double now)
        {
            // Combat counts as active if any threat entry remains, or if the monster is alive, has
            // a target, and is in a state other than IDLE or DEAD. The expiry decision itself is
            // made by WTMonsterVariantRules.
            if (monster == null) monster = GetComponent<Monster>();
            bool combatStateActive = HasThreat ||
                (monster != null && monster.target != null && monster.health != null && monster.health.current > 0 && monster.state != "IDLE" && monster.state != "DEAD");
            return WTMonsterVariantRules.GiantIdleExpired(
                runtimeSpawnTier == MonsterSpawnRewardTier.Giant,
                combatStateActive,
                struckByPlayer,
                variantSpawnedAt,
                lastPlayerStrikeAt,
                now);
        }

        /// <summary>
        /// Runs as the SyncVar hook on clients, and once from OnStartClient. It only uses newTier
        /// to refresh the overhead label and the tier presentation.
        /// </summary>
        private void OnRuntimeTierChanged(MonsterSpawnRewardTier oldTier, MonsterSpawnRewardTier newTier)
        {
            MonsterDisplayName displayName = GetComponent<MonsterDisplayName>();
            if (displayName != null) displayName.ApplyOverheadLabel();
            WTMonsterVariantPresentation.Apply(gameObject, newTier);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Normal is passed as the old tier only to fill the parameter; the hook ignores it and
            // applies the tier this client already holds.
            OnRuntimeTierChanged(MonsterSpawnRewardTier.Normal, runtimeSpawnTier);
        }

        [Server]
        private void ClaimFromResolvedDamage(Entity attacker)
        {
            // Only the first player, or the owner of a pet, to land resolved damage claims the
            // monster. The claim holds until the monster gets home, comes back to life after
            // dying, or the server stops, and no claim is made during a return.
            if (claimOwner != null || returningHome || attacker == null) return;
            Player playerAttacker = attacker as Player;
            // Damage from a pet is credited to its owner. A pet with no owner, or an attacker that
            // is neither a player nor a pet, makes no claim.
            if (playerAttacker == null && attacker is Pet petAttacker) playerAttacker = petAttacker.owner;
            if (playerAttacker != null) claimOwner = playerAttacker;
        }

        private Vector3 configuredSpawnHome;
        private bool hasConfiguredSpawnHome;

        /// <summary>
        /// Only OnStartServer reads this value. A call made after the server has started leaves
        /// homePosition where it was.
        /// </summary>
        public void ConfigureSpawnHome(Vector3 position)
        {
            configuredSpawnHome = position;
            hasConfiguredSpawnHome = true;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            monster = GetComponent<Monster>();
            sleep = GetComponent<WTOverworldMonsterSleep>();
            homePosition = hasConfiguredSpawnHome ? configuredSpawnHome : transform.position;
            // Saved before BeginEvade sets moveProbability to zero. Both arrival at home and
            // ClearCombatState restore this value.
            nativeMoveProbability = monster.moveProbability;
            idleWander = GetComponent<MonsterIdleWander>();
            idleWander?.ResetSchedule();
            homeAgent = GetComponent<NavMeshAgent>();

            monster.followDistance = NativeFollowDistanceWhileThreatControlled;
            // These static events fire for every resolved hit and heal on the server, so each
            // handler filters on its own monster. Removing the handlers in OnStopServer stops the
            // events from keeping this component alive.
            Combat.onServerDamageResolved += OnServerDamageResolved;
            ServerHealingEvents.onEffectiveHealthRestored += OnEffectiveHealthRestored;
            // Update and HandleAggro do nothing until this flag is set.
            serverReady = true;
            ResetLeashTimers();
            ResetHomeProgress();
        }

        public override void OnStopServer()
        {
            Combat.onServerDamageResolved -= OnServerDamageResolved;
            ServerHealingEvents.onEffectiveHealthRestored -= OnEffectiveHealthRestored;
            claimOwner = null;
            serverReady = false;
            ResetLeashTimers();
            threat.Clear();
            base.OnStopServer();
        }

        [ServerCallback]
        private void Update()
        {
            if (!serverReady || monster == null) return;

            // While the monster is dead, combat state is cleared every frame and the claim is only
            // flagged for reset. The claim is cleared on the first frame the monster has health
            // again, so the owner keeps the claim through the death itself.
            if (monster.health.current <= 0)
            {
                ClearCombatState();
                claimResetPending = true;
                return;
            }
            if (claimResetPending)
            {
                claimOwner = null;
                claimResetPending = false;
            }

            // A sleeping monster skips scanning, leashing and targeting. Damage and HandleAggro
            // wake it through WakeIfSleeping.
            if (sleep != null && sleep.IsSleeping) return;

            // During a return there is no pruning, scanning or target choice.
            // CanAcceptCombatThreat also refuses new threat, because MayAcquireTarget is given
            // returningHome.
            if (returningHome)
            {
                UpdateReturnHome();
                return;
            }

            PruneInvalidThreat();
            // nextDetectionScan only moves forward when a scan runs. With the default interval of
            // 0.25 seconds, that allows at most four scans per second.
            if (NetworkTime.time >= nextDetectionScan && MonsterAIStabilityRules.MayAcquireTarget(returningHome, NetworkTime.time, reaggroAllowedAt))
            {
                nextDetectionScan = NetworkTime.time + detectionScanInterval;
                ScanForInitialTargets();
            }

            // Threat left the table after combat, for example because every entry died or became
            // unattackable. The monster then walks home instead of wandering where it stands.
            // Moving out of range does not remove an entry.
            if (threat.Count == 0)
            {
                if (hadCombatEngagement)
                {
                    BeginEvade();
                    return;
                }
                idleWander?.UpdateIdle(monster, homePosition);
                return;
            }

            if (ShouldEvadeForLeash(NetworkTime.time))
            {
                BeginEvade();
                return;
            }

            ReevaluateTarget();
        }

        [Server]
        public bool HandleAggro(Monster sourceMonster, Entity entity)
        {
            WakeIfSleeping();
            // Returns false only when this controller is not ready or the aggro is for another
            // monster. A true result means the request was handled here, even if no threat was
            // added.
            if (!serverReady || sourceMonster != monster) return false;
            if (!MonsterAIStabilityRules.MayAcquireTarget(returningHome, NetworkTime.time, reaggroAllowedAt)) return true;
            if (!IsEligibleTarget(entity)) return true;

            // An entity already in the table skips the range check. A new entity must be inside
            // the initial detection range, and it starts with initialDetectionThreat.
            if (!threat.ContainsKey(entity) && !IsWithinInitialDetectionRange(entity)) return true;
            if (!threat.ContainsKey(entity)) AddThreatInternal(entity, initialDetectionThreat);
            ReevaluateTarget();
            return true;
        }

        [Server]
        public void AddDamageThreat(Entity attacker, int finalDamage, float abilityMultiplier = 1f)
        {
            if (!CanAcceptCombatThreat(attacker)) return;
            // Example: 100 damage from a Guardian, with tankThreatMultiplier 3 and ability
            // multiplier 1, adds 300 threat.
            AddThreatInternal(attacker, MonsterThreatRules.DamageThreat(finalDamage, TankMultiplierFor(attacker), abilityMultiplier));
            ReevaluateTarget();
        }

        [Server]
        public bool ApplyTaunt(Entity taunter)
        {
            if (!CanAcceptCombatThreat(taunter)) return false;
            // The taunter is raised to at least the highest threat times the ratio, and keeps a
            // larger existing value. For example, a highest threat of 200 and a ratio of 1.1 give
            // 220.
            float tauntFloor = MonsterThreatRules.TauntThreatFloor(HighestThreat(), tauntThreatRatio);
            float current = GetThreat(taunter);
            threat[taunter] = Mathf.Max(current, tauntFloor);
            tauntedTarget = taunter;
            // ReevaluateTarget keeps the taunter as the target until this time. After that, normal
            // switching applies, so at threshold 1.1 a rival needs about 242 to take over from
            // 220.
            tauntEndsAt = NetworkTime.time + tauntDuration;
            hadCombatEngagement = true;
            monster.SetTarget(taunter);
            StopIdleWander();
            return true;
        }

        [Server]
        public static bool TryTaunt(Entity target, Entity taunter)
        {
            MonsterThreatController controller =
                target != null ? target.GetComponent<MonsterThreatController>() : null;
            // Returns false when the target is null, has no controller, or refuses the taunt.
            return controller != null && controller.ApplyTaunt(taunter);
        }

        [Server]
        public float GetThreat(Entity entity)
        {
            // A null or unlisted entity reads as 0. ReevaluateTarget treats a current target with
            // 0 threat as a reason to switch.
            return entity != null && threat.TryGetValue(entity, out float value) ? value : 0f;
        }

        [Server]
        public void AddUtilityThreat(Entity source, float amount)
        {
            if (amount <= 0f || !CanAcceptCombatThreat(source)) return;
            AddThreatInternal(source, amount);
            ReevaluateTarget();
        }

        private void OnServerDamageResolved(Entity attacker, Entity victim, int finalDamage, float abilityMultiplier)
        {
            if (!isServer || finalDamage <= 0) return;
            // Both taking and dealing damage refresh this time, which restarts the soft-leash
            // grace in ShouldEvadeForLeash. Only damage done to this monster goes on to add a
            // claim or threat.
            if (victim == monster || attacker == monster) lastCombatActivityAt = NetworkTime.time;
            if (victim != monster) return;
            WakeIfSleeping();
            ClaimFromResolvedDamage(attacker);
            // The strike time is recorded even when AddDamageThreat then refuses the threat, for
            // example during a return.
            if (attacker is Player || (attacker is Pet petAttacker && petAttacker.owner != null))
            {
                struckByPlayer = true;
                lastPlayerStrikeAt = NetworkTime.time;
            }
            AddDamageThreat(attacker, finalDamage, abilityMultiplier);
        }

        private void WakeIfSleeping()
        {
            if (sleep == null) sleep = GetComponent<WTOverworldMonsterSleep>();
            if (sleep != null) sleep.Wake();
        }

        private void OnEffectiveHealthRestored(Entity healer, Entity healed, int effectiveHealing)
        {
            // Healing only makes threat when the healed entity is already in the table or is the
            // current target. For example, 500 effective healing at 0.3 adds 150, or 450 for a
            // tank healer at multiplier 3.
            if (!isServer || !serverReady || effectiveHealing <= 0 || returningHome || !IsEligibleTarget(healer)) return;
            if (!threat.ContainsKey(healed) && monster.target != healed) return;

            AddThreatInternal(healer, MonsterThreatRules.HealingThreat(effectiveHealing, effectiveHealingThreatMultiplier, TankMultiplierFor(healer)));
            ReevaluateTarget();
        }

        private bool CanAcceptCombatThreat(Entity entity)
        {
            return MonsterAIStabilityRules.MayAcquireTarget(returningHome, NetworkTime.time, reaggroAllowedAt) && IsEligibleTarget(entity);
        }

        private bool IsEligibleTarget(Entity entity)
        {
            // An entity is eligible when it is non-null, has health above zero, and the monster's
            // CanAttack accepts it.
            return entity != null && entity.health != null && entity.health.current > 0 && monster != null && monster.CanAttack(entity);
        }

        private bool IsWithinInitialDetectionRange(Entity entity)
        {
            // A camouflage multiplier scales the radius, and squared distances are compared so no
            // square root is needed. For example, radius 5.5 at 0.5 gives 2.75, so an entity 3
            // units away is out of range.
            float range = detectionRadius;
            if (ScoutCamouflageSkill.TryGetInitialDetectionMultiplier(entity, out float rangeMultiplier))
                range *= rangeMultiplier;
            return (entity.transform.position - transform.position).sqrMagnitude <= range * range;
        }

        private void AddThreatInternal(Entity entity, float amount)
        {
            // Amounts of zero or below are ignored. Any accepted amount marks engagement, so a
            // later empty table sends the monster home.
            if (entity == null || amount <= 0f) return;
            threat.TryGetValue(entity, out float current);
            threat[entity] = current + amount;
            hadCombatEngagement = true;
        }

        private void ScanForInitialTargets()
        {
            // The fixed 32-slot buffer means colliders beyond 32 are not seen in that scan.
            // Because the sphere uses the plain radius, a range multiplier above 1 cannot reach
            // past detectionRadius here.
            int hitCount = Physics.OverlapSphereNonAlloc(transform.position, detectionRadius, detectionHits);
            for (int i = 0; i < hitCount; ++i)
            {
                Entity candidate = detectionHits[i] != null ? detectionHits[i].GetComponentInParent<Entity>() : null;
                // An entity with several colliders is added once: the first add puts it in the
                // table, and the ContainsKey test then skips the rest.
                if (IsEligibleTarget(candidate) && IsWithinInitialDetectionRange(candidate) && !threat.ContainsKey(candidate))
                    AddThreatInternal(candidate, initialDetectionThreat);
            }
        }

        private bool ShouldEvadeForLeash(double now)
        {
            // With the defaults, the soft distance is max(40, 18 × 2) = 40 and the hard distance
            // is max(70, 40 + 20) = 70. Beyond 70 the monster returns at once. Between 40 and 70
            // it returns after 12 seconds.
            float softDistance = Mathf.Max(minimumSoftLeashDistance, leashDistance * softLeashMultiplier);
            float hardDistance = Mathf.Max(hardLeashDistance, softDistance + 20f);
            float distance = Vector3.Distance(transform.position, homePosition);
            if (distance > hardDistance) return true;
            if (distance <= softDistance)
            {
                firstOutsideSoftLeashAt = -1.0;
                return false;
            }

            if (firstOutsideSoftLeashAt < 0) firstOutsideSoftLeashAt = now;
            // The grace period counts from whichever is later: leaving the soft radius, or the
            // last hit dealt or taken. The sentinel -1 means there has been no activity yet, so
            // the exit time wins.
            double recentCombat = System.Math.Max(firstOutsideSoftLeashAt, lastCombatActivityAt);
            return now - recentCombat >= softLeashGraceSeconds;
        }

        private void ResetLeashTimers()
        {
            firstOutsideSoftLeashAt = -1.0;
            lastCombatActivityAt = -1.0;
        }

        /// <summary>
        /// Entries are gathered first and removed afterwards, because removing from a Dictionary
        /// while it is being enumerated throws.
        /// </summary>
        private void PruneInvalidThreat()
        {
            List<Entity> invalid = null;
            foreach (KeyValuePair<Entity, float> entry in threat)
            {
                if (IsEligibleTarget(entry.Key)) continue;
                invalid ??= new List<Entity>();
                invalid.Add(entry.Key);
            }
            if (invalid != null)
                foreach (Entity entity in invalid) threat.Remove(entity);
            if (tauntedTarget != null && !IsEligibleTarget(tauntedTarget))
            {
                tauntedTarget = null;
                tauntEndsAt = 0.0;
            }
        }

        private void ReevaluateTarget()
        {
            // An active, eligible taunt overrides the threat table completely. Otherwise any
            // leftover taunt is cleared before the highest entry is chosen.
            if (tauntedTarget != null && NetworkTime.time < tauntEndsAt && IsEligibleTarget(tauntedTarget))
            {
                monster.SetTarget(tauntedTarget);
                return;
            }
            tauntedTarget = null;
            tauntEndsAt = 0.0;

            Entity highest = null;
            float highestThreat = 0f;
            foreach (KeyValuePair<Entity, float> entry in threat)
            {
                // The first entry is taken even at zero. Because the comparison is strict, a tie
                // keeps the entry met first in the table's order.
                if (highest == null || entry.Value > highestThreat)
                {
                    highest = entry.Key;
                    highestThreat = entry.Value;
                }
            }

            if (highest == null)
            {
                monster.SetTarget(null);
                return;
            }

            Entity current = monster.target;
            float currentThreat = GetThreat(current);
            // The target switches if there is no current target or the leader is already the
            // current target. It also switches if the current target is ineligible or has no
            // threat, or if the leader reaches the threshold. For example, at 100 current threat
            // and threshold 1.1, a leader at 109 does not take over but 110 does.
            bool shouldSwitch = current == null || current == highest || !IsEligibleTarget(current) || currentThreat <= 0f ||
                                MonsterThreatRules.ShouldSwitch(highestThreat, currentThreat, targetSwitchThreshold);
            if (!shouldSwitch) return;
            monster.SetTarget(highest);
            StopIdleWander();
        }

        private float HighestThreat()
        {
            float result = 0f;
            foreach (float value in threat.Values) result = Mathf.Max(result, value);
            return result;
        }

        private float TankMultiplierFor(Entity entity)
        {
            // Only players in the three tank specializations get the multiplier. Pets and other
            // non-player entities count at 1.
            Player player = entity as Player;
            if (player == null) return 1f;
            switch (player.specialization)
            {
                case SpecializationId.Guardian:
                case SpecializationId.WardKeeper:
                case SpecializationId.Bloodforged:
                    return tankThreatMultiplier;
                default:
                    return 1f;
            }
        }

        private void BeginEvade()
        {
            // Calling this again during a return does nothing. Otherwise it drops all threat and
            // any taunt and clears the target. It also cancels casting, stops wandering and clears
            // the home destination so a path is requested on the next frame.
            if (returningHome) return;
            returningHome = true;
            ResetLeashTimers();
            threat.Clear();
            tauntedTarget = null;
            tauntEndsAt = 0.0;
            monster.SetTarget(null);
            monster.skills.CancelCast(true);
            monster.moveProbability = 0f;
            StopIdleWander();
            hasHomeDestination = false;
            nextHomePath = NetworkTime.time;
            ResetHomeProgress();
        }

        /// <summary>
        /// Ends a pursuit that cannot make progress by sending the monster home.
        /// </summary>
        [Server]
        public void AbandonStalledPursuit()
        {
            if (!serverReady || returningHome || monster == null || monster.health.current <= 0) return;
            BeginEvade();
        }

        private void UpdateReturnHome()
        {
            // The target and cast are cleared again every frame, because other code could set them
            // while the monster walks home.
            monster.SetTarget(null);
            monster.skills.CancelCast(true);

            float distance = Vector3.Distance(transform.position, homePosition);
            if (MonsterAIStabilityRules.HasReachedHome(distance, HomeArrivalDistance))
            {
                // On arrival, the monster heals to full and its claim is released. Its native move
                // chance returns, and reaggroAllowedAt opens a grace window before new threat is
                // accepted.
                monster.movement.Reset();
                monster.health.current = monster.health.max;
                claimOwner = null;
                monster.moveProbability = nativeMoveProbability;
                idleWander?.ResetSchedule();
                returningHome = false;
                hadCombatEngagement = false;
                ResetLeashTimers();
                reaggroAllowedAt = NetworkTime.time + reaggroGracePeriod;
                hasHomeDestination = false;
                ResetHomeProgress();
                return;
            }

            UpdateHomeProgress();
            double now = NetworkTime.time;
            // Without an active agent on the NavMesh, pathPending and hasPath are treated as
            // false.
            bool hasAgent = homeAgent != null && homeAgent.isActiveAndEnabled && homeAgent.isOnNavMesh;
            bool pathPending = hasAgent && homeAgent.pathPending;
            bool hasPath = hasAgent && homeAgent.hasPath;
            if (MonsterAIStabilityRules.ShouldRequestDestination(hasHomeDestination, pathPending, hasPath, lastHomeDestination, homePosition, 0f, 0f, now, nextHomePath))
            {
                monster.movement.Navigate(homePosition, 0f);
                lastHomeDestination = homePosition;
                hasHomeDestination = true;
                // After a request, the next request may come one second later, unless a stall
                // resets nextHomePath.
                nextHomePath = now + 1.0;
            }
        }

        private void UpdateHomeProgress()
        {
            double now = NetworkTime.time;
            // Position is sampled once per second. If there has been no meaningful progress for 4
            // seconds, movement is reset and a new path may be requested right away. Resetting
            // lastHomeProgressAt means the next forced retry needs another 4 seconds without
            // progress.
            if (now < nextHomeProgressSampleAt) return;

            if (MonsterAIStabilityRules.HasMeaningfulProgress(lastHomeProgressPosition, transform.position))
                lastHomeProgressAt = now;
            else if (MonsterAIStabilityRules.IsStalled(now, lastHomeProgressAt, 4.0))
            {
                monster.movement.Reset();
                hasHomeDestination = false;
                nextHomePath = now;
                lastHomeProgressAt = now;
            }

            lastHomeProgressPosition = transform.position;
            nextHomeProgressSampleAt = now + 1.0;
        }

        private void ResetHomeProgress()
        {
            // Called when the server starts and when a return begins, so stall timing starts fresh
            // from the current position.
            lastHomeProgressPosition = transform.position;
            nextHomeProgressSampleAt = NetworkTime.time + 1.0;
            lastHomeProgressAt = NetworkTime.time;
        }

        /// <summary>
        /// Used while the monster is dead. Unlike arriving home, this neither heals, sets a reaggro
        /// grace nor clears claimOwner.
        /// </summary>
        private void ClearCombatState()
        {
            threat.Clear();
            tauntedTarget = null;
            tauntEndsAt = 0.0;
            hadCombatEngagement = false;
            returningHome = false;
            ResetLeashTimers();
            if (monster != null) monster.moveProbability = nativeMoveProbability;
            idleWander?.ResetSchedule();
        }

        private void StopIdleWander()
        {
            idleWander?.Stop(monster);
        }

        [Header("Initial Detection")]
        [Min(0f)] public float detectionRadius = 5.5f;
        [Min(0f)] public float initialDetectionThreat = 1f;
        [Min(0.05f)] public float detectionScanInterval = 0.25f;

        [Header("Threat")]
        [Min(0f)] public float tankThreatMultiplier = 3f;
        [Min(0f)] public float effectiveHealingThreatMultiplier = 0.3f;
        [Min(1f)]
        [Tooltip("A challenger must reach this fraction of the current target's threat before switching. This first foundation intentionally uses one threshold for every distance.")]
        public float targetSwitchThreshold = 1.1f;

        [Header("Taunt")]
        [Min(0f)] public float tauntDuration = 3f;
        [Min(1f)] public float tauntThreatRatio = 1.1f;

        [Header("Leash / Evade")]
        [Min(0.1f)] public float leashDistance = 18f;
        [Min(0f)] public float reaggroGracePeriod = 1.5f;
        [Min(1f)] public float softLeashMultiplier = 2f;
        [Min(0.1f)] public float minimumSoftLeashDistance = 40f;
        [Min(0.1f)] public float hardLeashDistance = 70f;
        [Min(0f)] public float softLeashGraceSeconds = 12f;

        /// <summary>
        /// Threat totals for each entity, only growing until the entity is pruned, or the table is
        /// cleared by a return, death or server stop.
        /// </summary>
        private readonly Dictionary<Entity, float> threat = new Dictionary<Entity, float>();
        private readonly Collider[] detectionHits = new Collider[32];
        private Monster monster;
        private WTOverworldMonsterSleep sleep;
        private Vector3 homePosition;
        private NavMeshAgent homeAgent;
        private Vector3 lastHomeDestination;
        private bool hasHomeDestination;
        private Vector3 lastHomeProgressPosition;
        private double nextHomeProgressSampleAt;
        private double lastHomeProgressAt;
        private float nativeMoveProbability;
        private double nextDetectionScan;
        private double nextHomePath;
        private double reaggroAllowedAt;
        private double tauntEndsAt;
        /// <summary>
        /// -1 means the monster is not currently outside the soft leash.
        /// </summary>
        private double firstOutsideSoftLeashAt = -1.0;
        private double lastCombatActivityAt = -1.0;
        private Entity tauntedTarget;
        private bool returningHome;
        private bool hadCombatEngagement;
        private bool serverReady;
        private MonsterIdleWander idleWander;
        [SyncVar(hook = nameof(OnRuntimeTierChanged))]
        private MonsterSpawnRewardTier runtimeSpawnTier;
        private double variantSpawnedAt;
        private double lastPlayerStrikeAt;
        private bool struckByPlayer;
        private Player claimOwner;
        /// <summary>
        /// Set on every dead frame and used once the monster has health again, to clear claimOwner.
        /// </summary>
        private bool claimResetPending;
    }

    /// <summary>
    /// Pure threat formulas.
    /// </summary>
    public static class MonsterThreatRules
    {
        /// <summary>
        /// Negative inputs are clamped to zero, so the result is never negative.
        /// </summary>
        public static float DamageThreat(int finalDamage, float tankMultiplier, float abilityMultiplier)
        {
            return Mathf.Max(0, finalDamage) * Mathf.Max(0f, tankMultiplier) * Mathf.Max(0f, abilityMultiplier);
        }

        public static float HealingThreat(int effectiveHealing, float healingMultiplier, float tankMultiplier)
        {
            return Mathf.Max(0, effectiveHealing) * Mathf.Max(0f, healingMultiplier) * Mathf.Max(0f, tankMultiplier);
        }

        public static bool ShouldSwitch(float challengerThreat, float currentThreat, float switchThreshold)
        {
            // The threshold is raised to at least 1, and the small tolerance lets an exact match
            // count as reaching it despite float rounding.
            return challengerThreat + 0.0001f >= currentThreat * Mathf.Max(1f, switchThreshold);
        }

        /// <summary>
        /// With an empty table the floor is 0, so a taunt adds no threat above the taunter's
        /// existing value.
        /// </summary>
        public static float TauntThreatFloor(float highestThreat, float tauntThreatRatio)
        {
            return Mathf.Max(0f, highestThreat) * Mathf.Max(1f, tauntThreatRatio);
        }
    }
}
