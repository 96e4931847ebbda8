/*
 * Keeps a server-side set of spawn slots, each owning at most one monster, and respawns monsters
 * into them on timers. Update runs only while the Mirror server is active: the first call builds
 * the slots, adaptive mode may then grow or shrink the active target, and each queued slot is
 * serviced. A slot joins the service queue when it is created, when its marker reports a
 * health-empty or destroy event, or when it is reactivated, and it leaves once it holds a living
 * monster. The marker is configured with the slot's index before NetworkServer.Spawn, so later
 * notifications reach the right slot.
 */
using Mirror;
using quaviNix;
using UnityEngine;
using UnityEngine.AI;

namespace ElriTec
{
    /// <summary>
    /// Scene component that owns the slots. It only acts on the server, and all timing uses
    /// NetworkTime.time.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HuntingSpot : MonoBehaviour
    {
        /// <summary>
        /// Shown in every warning this spot logs, and passed to WTRuntimeMonsterGroups.Place for
        /// each spawned monster.
        /// </summary>
        [Header("Designer Metadata")]
        public string designerLabel = "New Hunting Spot";
        [Min(0)] public int intendedPlayerCapacity = 1;

        [Header("Monster Pool")]
        public HuntingSpotMonsterEntry[] monsterPool = System.Array.Empty<HuntingSpotMonsterEntry>();
        /// <summary>
        /// Sets the slot count only when there are no fixed homes and adaptive respawn is off. With
        /// fixed homes and adaptive off, the slot count is the home count instead.
        /// </summary>
        [Min(1)] public int desiredAlivePopulation = 10;

        [Tooltip("When set, each entry is one fixed world home. Empty leaves the ellipse or rectangle behaviour unchanged.")]
        public WTHuntingHomeList fixedHomes;

        [Header("Spawn Area")]
        public HuntingSpotShape spawnShape = HuntingSpotShape.Ellipse;
        [Tooltip("Local X/Z dimensions, centred on this transform.")]
        public Vector2 areaSize = new Vector2(28f, 28f);
        [Header("Optional WT Coverage Safety")]
        [Tooltip("When enabled, each newly selected slot home also checks this scene's WT no-spawn zones and terrain slope/height. Existing spots keep this disabled unless explicitly opted in.")]
        public bool enforceCoverageSpawnValidity;
        [HideInInspector] public string coverageAuthoringId;
        [Min(0f)] public float maximumCoverageTerrainSlope = 32f;
        [Min(0f)] public float maximumCoverageTerrainHeightDifference = 1.5f;
        /// <summary>
        /// Used both when sampling random homes and when snapping the final spawn point for the
        /// agent warp.
        /// </summary>
        [Min(0f)] public float navMeshSampleRadius = 2f;
        /// <summary>
        /// Horizontal distance required between randomly chosen homes. The gizmo draws half of it
        /// around each home, so touching circles mean exactly this separation.
        /// </summary>
        [Min(0.1f)] public float minimumSpawnSeparation = 8f;
        /// <summary>
        /// Number of random samples per TryFindHome call. If all of them fail, the slot waits
        /// failedPlacementRetrySeconds before trying again.
        /// </summary>
        [Min(1)] public int placementAttemptsPerSlot = 32;
        public bool randomSpawnRotation = true;

        [Header("Timing")]
        [Min(0f)] public float initialSpawnDelayMinimum;
        [Min(0f)] public float initialSpawnDelayMaximum;
        /// <summary>
        /// Used only while adaptive respawn is off. Adaptive mode lerps between the base and
        /// fastest ranges instead.
        /// </summary>
        [Min(0f)] public float respawnMinimumSeconds = 12f;
        [Min(0f)] public float respawnMaximumSeconds = 18f;
        [Min(0.1f)] public float failedPlacementRetrySeconds = 1f;
        /// <summary>
        /// A dead monster stays in the world this long before the server destroys it. The respawn
        /// timer starts at the moment of death, not when the corpse is removed.
        /// </summary>
        const float CorpseVisibleSeconds = 4f;

        [Header("Player Spawn Safety")]
        [Tooltip("A living player within this distance of a persistent slot delays only that spawn. It never changes aggro or relocates the slot home.")]
        [Min(0f)] public float spawnPlayerSafetyDistance = 7f;
        [Min(0.1f)] public float spawnSafetyRetrySeconds = 1f;

        [Header("Optional Adaptive Respawn")]
        [Tooltip("Disabled by default. When disabled this component preserves the original fixed-population behaviour above exactly.")]
        public bool adaptiveRespawnEnabled = false;
        [Min(1)] public int basePopulation = 5;
        /// <summary>
        /// ClampTarget raises this to at least basePopulation, which is itself at least 1.
        /// </summary>
        [Min(1)] public int maximumPopulation = 8;
        [Min(0f)] public float baseRespawnMinimumSeconds = 14f;
        [Min(0f)] public float baseRespawnMaximumSeconds = 18f;
        [Min(0f)] public float fastestRespawnMinimumSeconds = 8f;
        [Min(0f)] public float fastestRespawnMaximumSeconds = 12f;
        [Min(1f)]
        [Tooltip("Continuous low availability required before increasing the target by one slot.")]
        public float activityEvaluationWindow = 30f;
        /// <summary>
        /// Minimum wait before the next step up, counted from any step up or step down.
        /// </summary>
        [Min(0f)] public float minimumTierChangeInterval = 30f;
        /// <summary>
        /// Availability has to stay at or above recoveryAvailabilityFraction this long before the
        /// target drops by one.
        /// </summary>
        [Min(0f)] public float tierDownDelay = 15f;
        /// <summary>
        /// Availability is living monsters divided by the target. For example, 2 alive of a target
        /// of 5 gives 0.4, which counts as starving at the default.
        /// </summary>
        [Range(0f, 1f)] public float starvationAvailabilityFraction = 0.4f;
        [Range(0f, 1f)] public float recoveryAvailabilityFraction = 0.7f;

        /// <summary>
        /// A slot's index always equals its position here. Slots are only appended, and are cleared
        /// only in InitializeServer, so marker indices stay valid.
        /// </summary>
        private readonly System.Collections.Generic.List<SpawnSlot> slots =
            new System.Collections.Generic.List<SpawnSlot>();
        /// <summary>
        /// Slots that need per-frame work. SpawnSlot.servicing mirrors membership and keeps
        /// duplicates out.
        /// </summary>
        private readonly System.Collections.Generic.List<SpawnSlot> serviceSlots =
            new System.Collections.Generic.List<SpawnSlot>();
        /// <summary>
        /// Reused buffer of existing homes, so separation checks do not allocate.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector3> homeScratch =
            new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// Fixed buffer of 64 reused by Physics.OverlapSphereNonAlloc in IsPlayerNearHome.
        /// </summary>
        private readonly Collider[] playerSafetyHits = new Collider[64];
        private bool initialized;
        /// <summary>
        /// Each of these two warnings is logged at most once per component.
        /// </summary>
        private bool poolWarningLogged;
        private bool placementWarningLogged;
        /// <summary>
        /// Slots whose index is below this value are active. With adaptive respawn off it holds
        /// desiredAlivePopulation and is not consulted.
        /// </summary>
        private int adaptiveTargetPopulation;
        private double nextTierUpAt;
        /// <summary>
        /// These two timestamps use 0 to mean "not currently in this state".
        /// </summary>
        private double lowAvailabilitySince;
        private double highAvailabilitySince;

        /// <summary>
        /// A missing list or null array counts as zero homes.
        /// </summary>
        public int AuthoredHomeCount
            => fixedHomes != null && fixedHomes.homes != null ? fixedHomes.homes.Length : 0;
        bool UsesFixedHomes => AuthoredHomeCount > 0;
        public int ServiceSlotCount => serviceSlots.Count;

        /// <summary>
        /// Work order matters: adaptive changes come before slot servicing, so newly created or
        /// reactivated slots are already queued for this frame's pass.
        /// </summary>
        void Update()
        {
            if (!NetworkServer.active) return;
            if (!initialized) InitializeServer();
            if (adaptiveRespawnEnabled)
            {
                UpdateAdaptiveActivity();
                EnsureSlotsForTarget();
            }

            // Iterates backwards because UpdateSlot can remove the current slot through
            // ReleaseHealthy. Slots appended during this pass wait for the next frame.
            for (int i = serviceSlots.Count - 1; i >= 0; --i)
                UpdateSlot(serviceSlots[i]);
        }

        /// <summary>
        /// Entry point for HuntingSpotSpawnedMonster. Out-of-range indices are ignored, and an
        /// already queued slot stays queued once.
        /// </summary>
        public void NotifySlotNeedsService(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= slots.Count) return;
            Enqueue(slots[slotIndex]);
        }

        void Enqueue(SpawnSlot slot)
        {
            if (slot == null || slot.servicing) return;
            slot.servicing = true;
            serviceSlots.Add(slot);
        }

        /// <summary>
        /// Clears the flag and leaves the queue. The monster's marker requeues the slot later
        /// through NotifySlotNeedsService.
        /// </summary>
        void ReleaseHealthy(SpawnSlot slot)
        {
            if (slot == null || !slot.servicing) return;
            slot.servicing = false;
            serviceSlots.Remove(slot);
        }

        /// <summary>
        /// Builds the slots outside Update, for tests. It runs once, just like the Update path.
        /// </summary>
        internal void EnsureServerSlotsForTests()
        {
            if (!initialized) InitializeServer();
        }

        internal void ReleaseHealthySlotForTests(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= slots.Count) return;
            ReleaseHealthy(slots[slotIndex]);
        }

        /// <summary>
        /// Rebuilds every slot and queues each one, with an initial delay rolled independently per
        /// slot.
        /// </summary>
        void InitializeServer()
        {
            initialized = true;
            slots.Clear();
            serviceSlots.Clear();
            // In adaptive mode the target starts at the clamped base population. For example, base
            // 5 and max 8 give 5, and base 0 gives 1.
            adaptiveTargetPopulation = adaptiveRespawnEnabled
                ? HuntingSpotAdaptiveRules.ClampTarget(
                    basePopulation,
                    basePopulation,
                    maximumPopulation)
                : desiredAlivePopulation;

            // Fixed homes replace random placement only when adaptive respawn is off. Otherwise
            // slots get random homes even if homes are authored.
            if (UsesFixedHomes
                && !adaptiveRespawnEnabled)
            {
                for (int i = 0; i < fixedHomes.homes.Length; ++i)
                {
                    // hasHome is set, so TryFindHome is skipped. The home may still be replaced by
                    // its NavMesh-snapped point at the first spawn.
                    SpawnSlot slot = new SpawnSlot
                    {
                        index = i,
                        hasHome = true,
                        home = fixedHomes.homes[i],
                        nextSpawnAt = NetworkTime.time
                            + RollDelay(initialSpawnDelayMinimum, initialSpawnDelayMaximum)
                    };
                    slots.Add(slot);
                    Enqueue(slot);
                }
                return;
            }

            int count = adaptiveRespawnEnabled
                ? adaptiveTargetPopulation
                : desiredAlivePopulation;
            for (int i = 0; i < count; ++i)
            {
                SpawnSlot slot = new SpawnSlot { index = i };
                slot.nextSpawnAt = NetworkTime.time
                    + RollDelay(initialSpawnDelayMinimum, initialSpawnDelayMaximum);
                slots.Add(slot);
                Enqueue(slot);
            }
        }

        /// <summary>
        /// Per-slot state machine: a missing component, death with a corpse delay, idle despawn, or
        /// a healthy release when a monster exists. Otherwise it gates the spawn on activity,
        /// timer, NavMesh flag, home, player distance and prefab, then spawns.
        /// </summary>
        void UpdateSlot(SpawnSlot slot)
        {
            if (slot.instance != null)
            {
                Monster monster = slot.monster;
                if (monster == null) monster = slot.monster = slot.instance.GetComponent<Monster>();
                // An instance without Monster or Health cannot be tracked, so it is removed and
                // the slot restarts its respawn timer.
                if (monster == null || monster.health == null)
                {
                    NetworkServer.Destroy(slot.instance);
                    ClearDeadSlot(slot, true);
                    return;
                }
                // The first dead frame sets the corpse and respawn times. With a 12 to 18 s delay
                // the respawn comes 12 to 18 s after death. With a delay under 4 s it comes as
                // soon as the corpse is gone, because the slot must be empty first.
                if (monster.health.current <= 0)
                {
                    if (!slot.corpsePendingDestroy)
                    {
                        // Tells the next WTMonsterVariantRules.Roll that this spawn follows a
                        // kill.
                        slot.killedRespawn = true;
                        slot.corpsePendingDestroy = true;
                        slot.corpseDestroyAt = NetworkTime.time + CorpseVisibleSeconds;
                        if (IsSlotActive(slot))
                            slot.nextSpawnAt = NetworkTime.time + RollRespawnDelay();
                        else
                        {
                            // Slots beyond the adaptive target do not respawn until
                            // EnsureSlotsForTarget wakes them.
                            slot.dormant = true;
                            slot.nextSpawnAt = double.MaxValue;
                        }
                    }
                    // The slot stays queued while the corpse is shown, so this check repeats each
                    // frame.
                    if (NetworkTime.time < slot.corpseDestroyAt) return;
                    NetworkServer.Destroy(slot.instance);
                    ClearDeadSlot(slot, false);
                    return;
                }

                // A living monster is active or reusable. Missing health was
                // already handled above as an empty slot.
                MonsterThreatController spawnedThreat =
                    monster.GetComponent<MonsterThreatController>();
                // When the threat controller reports GiantIdleExpired, the living monster is
                // removed without a corpse phase. killedRespawn is cleared, so the next roll is
                // not treated as a post-kill spawn.
                if (spawnedThreat != null
                    && spawnedThreat.GiantIdleExpired(NetworkTime.time))
                {
                    NetworkServer.Destroy(slot.instance);
                    slot.instance = null;
                    slot.monster = null;
                    slot.corpsePendingDestroy = false;
                    slot.corpseDestroyAt = 0;
                    slot.killedRespawn = false;
                    if (IsSlotActive(slot))
                        slot.nextSpawnAt = NetworkTime.time + RollRespawnDelay();
                    else
                    {
                        slot.dormant = true;
                        slot.nextSpawnAt = double.MaxValue;
                    }
                    return;
                }
                // A living, tracked monster needs no polling, so the slot leaves the queue.
                ReleaseHealthy(slot);
                return;
            }

            // An inactive slot returns here without spawning. It stays queued until it is
            // reactivated.
            if (!IsSlotActive(slot)) return;
            if (NetworkTime.time < slot.nextSpawnAt) return;
            // A home flagged as not NavMesh-valid blocks the slot with no retry timer. It keeps
            // returning here while queued.
            if (UsesFixedHomes
                && fixedHomes.navMeshValid != null
                && slot.index < fixedHomes.navMeshValid.Length
                && !fixedHomes.navMeshValid[slot.index])
                return;
            // A random home is chosen once and then reused for every respawn. On failure, out sets
            // slot.home to default, while hasHome stays false.
            if (!slot.hasHome && !TryFindHome(out slot.home))
            {
                slot.nextSpawnAt = NetworkTime.time + failedPlacementRetrySeconds;
                if (!placementWarningLogged)
                {
                    placementWarningLogged = true;
                    Debug.LogWarning(
                        "HuntingSpot '" + designerLabel + "' could not find a NavMesh spawn position "
                        + string.Format(
                            "after {0} attempts. It will retry without blocking the server.",
                            placementAttemptsPerSlot),
                        this);
                }
                return;
            }

            slot.hasHome = true;
            // A nearby living player only delays this spawn. The home stays the same.
            if (IsPlayerNearHome(slot.home))
            {
                slot.nextSpawnAt = NetworkTime.time + spawnSafetyRetrySeconds;
                return;
            }
            slot.dormant = false;

            HuntingSpotMonsterEntry entry = PickMonsterEntry();
            GameObject prefab = entry != null ? entry.monsterPrefab : null;
            if (prefab == null)
            {
                slot.nextSpawnAt = NetworkTime.time + failedPlacementRetrySeconds;
                if (!poolWarningLogged)
                {
                    poolWarningLogged = true;
                    Debug.LogWarning("HuntingSpot '" + designerLabel + "' has no valid monster prefab in its pool.", this);
                }
                return;
            }

            Quaternion rotation = randomSpawnRotation
                ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                : transform.rotation;
            // The new instance exists only on the server until NetworkServer.Spawn below.
            GameObject instance = Instantiate(prefab, slot.home, rotation);
            Monster monsterComponent = instance.GetComponent<Monster>();
            if (monsterComponent == null)
            {
                // Plain Destroy is used because the object was never network-spawned. No marker
                // exists yet, so no notification follows.
                Destroy(instance);
                slot.nextSpawnAt = NetworkTime.time + failedPlacementRetrySeconds;
                Debug.LogError("HuntingSpot '" + designerLabel + "' prefab '" + prefab.name + "' has no Monster component.", this);
                return;
            }

            monsterComponent.level.WTSetCurrentForSpawn(Mathf.Max(1, entry.monsterLevel));
            // The monster's own respawn is off, so respawn timing comes only from this slot.
            monsterComponent.respawn = false;
            monsterComponent.startPosition = slot.home;

            // The component is added before Spawn so Awake/OnDestroy lifecycle
            // events cannot be missed in Editor or Play Mode integration.
            HuntingSpotSpawnedMonster marker = instance.GetComponent<HuntingSpotSpawnedMonster>();
            if (marker == null) marker = instance.AddComponent<HuntingSpotSpawnedMonster>();
            // Stores the spot and slot index and subscribes to Health.onEmpty.
            marker.Configure(this, slot.index);

            WTOverworldMonsterSleep overworldSleep = instance.GetComponent<WTOverworldMonsterSleep>();
            if (overworldSleep == null) overworldSleep = instance.AddComponent<WTOverworldMonsterSleep>();
            monsterComponent.BindServerSleep(overworldSleep);

            NavMeshAgent agent = instance.GetComponent<NavMeshAgent>();
            NavMeshHit hit;
            // If placement fails, the discarded instance's marker calls NotifySlotNeedsService on
            // destroy. The slot is still queued, so Enqueue ignores the call.
            if (agent == null || !agent.isActiveAndEnabled
                || !NavMesh.SamplePosition(slot.home, out hit, navMeshSampleRadius, NavMesh.AllAreas)
                || !agent.Warp(hit.position) || !agent.isOnNavMesh)
            {
                Destroy(instance);
                slot.nextSpawnAt = NetworkTime.time + failedPlacementRetrySeconds;
                Debug.LogWarning("HuntingSpot '" + designerLabel + "' rejected a monster spawn because its NavMeshAgent could not be placed on NavMesh.", this);
                return;
            }
            // From here on the slot's home is the snapped NavMesh point, and separation checks and
            // later respawns use it.
            slot.home = hit.position;
            monsterComponent.startPosition = slot.home;

            MonsterThreatController threatController =
                instance.GetComponent<MonsterThreatController>();
            // killedRespawn is consumed and health refilled only when a threat controller is
            // present. Without one, the flag carries over to the next spawn.
            if (threatController != null)
            {
                threatController.ConfigureSpawnHome(slot.home);
                threatController.ConfigureSpawnTier(
                    WTMonsterVariantRules.Roll(
                        monsterComponent.level.current,
                        UnityEngine.Random.value,
                        slot.killedRespawn));
                slot.killedRespawn = false;
                monsterComponent.health.current = monsterComponent.health.max;
            }
            WTRuntimeMonsterGroups.Place(instance, designerLabel);

            NetworkServer.Spawn(instance, null);
            slot.instance = instance;
            slot.monster = monsterComponent;
            slot.corpsePendingDestroy = false;
            slot.corpseDestroyAt = 0;
            // A slot is released only if its monster spawned alive. Otherwise it stays queued and
            // the death branch handles it next frame.
            if (monsterComponent.health != null && monsterComponent.health.current > 0)
                ReleaseHealthy(slot);
        }

        /// <summary>
        /// startRespawn is false after a corpse, because the timer was already set at death.
        /// </summary>
        void ClearDeadSlot(SpawnSlot slot, bool startRespawn)
        {
            slot.instance = null;
            slot.monster = null;
            slot.corpsePendingDestroy = false;
            slot.corpseDestroyAt = 0;
            if (!startRespawn) return;

            if (IsSlotActive(slot))
                slot.nextSpawnAt = NetworkTime.time + RollRespawnDelay();
            else
            {
                // Above-target clear: no respawn until an index within the
                // active target next needs service.
                slot.dormant = true;
                slot.nextSpawnAt = double.MaxValue;
            }
        }

        /// <summary>
        /// Every slot is active when adaptive respawn is off.
        /// </summary>
        bool IsSlotActive(SpawnSlot slot)
            => !adaptiveRespawnEnabled || slot.index < adaptiveTargetPopulation;

        /// <summary>
        /// New slots get no initial delay, so they spawn on the next service pass once their other
        /// checks pass. Slots above a lowered target are never removed: their monsters live on and
        /// turn dormant when they die.
        /// </summary>
        void EnsureSlotsForTarget()
        {
            while (slots.Count < adaptiveTargetPopulation)
            {
                SpawnSlot slot = new SpawnSlot
                {
                    index = slots.Count,
                    nextSpawnAt = NetworkTime.time
                };
                slots.Add(slot);
                Enqueue(slot);
            }
            // Wakes dormant empty slots inside the current target so they respawn at once.
            for (int i = 0; i < adaptiveTargetPopulation && i < slots.Count; ++i)
            {
                SpawnSlot slot = slots[i];
                if (slot.instance == null && slot.dormant)
                {
                    slot.dormant = false;
                    slot.nextSpawnAt = NetworkTime.time;
                    Enqueue(slot);
                }
            }
        }

        /// <summary>
        /// Moves the target by at most one step per call. For example, with base 5, max 8 and
        /// target 5: 2 alive gives 0.4, which starves, and after 30 s the target becomes 6 with the
        /// next step up blocked for 30 s. With 5 alive of 6 (0.83) for 15 s, it steps back down to
        /// 5.
        /// </summary>
        void UpdateAdaptiveActivity()
        {
            // Bounds are recomputed each call, so inspector edits at runtime re-clamp the current
            // target.
            int bounds = Mathf.Max(1, basePopulation);
            int maximum = Mathf.Max(bounds, maximumPopulation);
            adaptiveTargetPopulation = HuntingSpotAdaptiveRules.ClampTarget(
                adaptiveTargetPopulation,
                bounds,
                maximum);
            // Monsters in slots above the target still count, and the clamp caps the ratio at 1.
            float availability = Mathf.Clamp01(
                (float)CountLivingMonsters()
                / Mathf.Max(1, adaptiveTargetPopulation));
            double now = NetworkTime.time;

            if (availability <= starvationAvailabilityFraction)
            {
                highAvailabilitySince = 0;
                if (lowAvailabilitySince == 0) lowAvailabilitySince = now;
                if (adaptiveTargetPopulation < maximum
                    && now - lowAvailabilitySince >= activityEvaluationWindow
                    && now >= nextTierUpAt)
                {
                    adaptiveTargetPopulation = HuntingSpotAdaptiveRules.StepUp(
                        adaptiveTargetPopulation,
                        maximum);
                    // Restarting the low-availability timer means another full window is needed
                    // before the next step up.
                    lowAvailabilitySince = now;
                    nextTierUpAt = now + minimumTierChangeInterval;
                }
                return;
            }

            if (availability >= recoveryAvailabilityFraction)
            {
                lowAvailabilitySince = 0;
                if (highAvailabilitySince == 0) highAvailabilitySince = now;
                if (adaptiveTargetPopulation > bounds
                    && now - highAvailabilitySince >= tierDownDelay)
                {
                    adaptiveTargetPopulation = HuntingSpotAdaptiveRules.StepDown(
                        adaptiveTargetPopulation,
                        bounds);
                    highAvailabilitySince = now;
                    // A step down never shortens an existing step-up block. It can only extend it.
                    nextTierUpAt = System.Math.Max(nextTierUpAt, now + minimumTierChangeInterval);
                }
                return;
            }

            // Availability between the two thresholds resets both timers, so either change needs a
            // fresh continuous run.
            lowAvailabilitySince = 0;
            highAvailabilitySince = 0;
        }

        /// <summary>
        /// Counts slots with a Monster whose Health is above zero. Corpses and empty slots are not
        /// counted.
        /// </summary>
        int CountLivingMonsters()
        {
            int count = 0;
            foreach (SpawnSlot slot in slots)
            {
                Monster monster = slot.instance != null
                    ? slot.instance.GetComponent<Monster>() : null;
                if (monster != null && monster.health != null && monster.health.current > 0)
                    ++count;
            }
            return count;
        }

        /// <summary>
        /// Adaptive example with base 5, max 8 and target 6: the fraction is 1/3, so the range is
        /// lerp(14, 8) = 12 to lerp(18, 12) = 16 seconds.
        /// </summary>
        float RollRespawnDelay()
        {
            if (!adaptiveRespawnEnabled)
                return RollDelay(respawnMinimumSeconds, respawnMaximumSeconds);
            int bounds = Mathf.Max(1, basePopulation);
            int maximum = Mathf.Max(bounds, maximumPopulation);
            float fraction = HuntingSpotAdaptiveRules.TierFraction(
                adaptiveTargetPopulation,
                bounds,
                maximum);
            return RollDelay(
                Mathf.Lerp(baseRespawnMinimumSeconds, fastestRespawnMinimumSeconds, fraction),
                Mathf.Lerp(baseRespawnMaximumSeconds, fastestRespawnMaximumSeconds, fraction));
        }

        /// <summary>
        /// Searches all layers and ignores triggers, then tests each living Player found through
        /// its parents. The test uses the horizontal distance of the player's transform, not the
        /// collider's.
        /// </summary>
        bool IsPlayerNearHome(Vector3 home)
        {
            if (spawnPlayerSafetyDistance <= 0f) return false;
            int count = Physics.OverlapSphereNonAlloc(
                home,
                spawnPlayerSafetyDistance,
                playerSafetyHits,
                ~0,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; ++i)
            {
                Player player = playerSafetyHits[i] != null
                    ? playerSafetyHits[i].GetComponentInParent<Player>() : null;
                if (player == null || player.health == null || player.health.current <= 0) continue;
                if (HuntingSpotPlacement.IsWithinPlayerSafetyDistance(
                        home,
                        player.transform.position,
                        spawnPlayerSafetyDistance))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A sample counts only if it snaps to NavMesh within the radius, passes the optional
        /// coverage check, and is horizontally separated from every existing home.
        /// </summary>
        bool TryFindHome(out Vector3 home)
        {
            for (int attempt = 0; attempt < placementAttemptsPerSlot; ++attempt)
            {
                NavMeshHit hit;
                if (NavMesh.SamplePosition(
                        RandomPointInArea(),
                        out hit,
                        navMeshSampleRadius,
                        NavMesh.AllAreas))
                {
                    if (enforceCoverageSpawnValidity
                        && !WTMonsterNoSpawnZone.IsValidSpawnPoint(
                            gameObject.scene,
                            hit.position,
                            maximumCoverageTerrainSlope,
                            maximumCoverageTerrainHeightDifference))
                        continue;
                    if (IsSeparatedFromExistingHomes(hit.position))
                    {
                        home = hit.position;
                        return true;
                    }
                }
            }

            home = default;
            return false;
        }

        /// <summary>
        /// Samples in this transform's local XZ plane. TransformPoint applies the transform's
        /// position, rotation and scale. The ellipse scales a unit-disc point by half the size on
        /// each axis.
        /// </summary>
        Vector3 RandomPointInArea()
        {
            Vector2 local;
            if (spawnShape == HuntingSpotShape.Ellipse)
            {
                Vector2 unit = UnityEngine.Random.insideUnitCircle;
                local = new Vector2(unit.x * areaSize.x * 0.5f, unit.y * areaSize.y * 0.5f);
            }
            else
            {
                local = new Vector2(
                    UnityEngine.Random.Range(-areaSize.x * 0.5f, areaSize.x * 0.5f),
                    UnityEngine.Random.Range(-areaSize.y * 0.5f, areaSize.y * 0.5f));
            }

            Vector3 world = transform.TransformPoint(new Vector3(local.x, 0f, local.y));
            return world;
        }

        /// <summary>
        /// Compares against every slot's home, including inactive slots, but not against the
        /// candidate slot itself, since its home is not yet set.
        /// </summary>
        bool IsSeparatedFromExistingHomes(Vector3 candidate)
        {
            homeScratch.Clear();
            foreach (SpawnSlot slot in slots)
                if (slot.hasHome) homeScratch.Add(slot.home);
            return HuntingSpotPlacement.IsSeparated(
                candidate,
                homeScratch,
                minimumSpawnSeparation);
        }

        /// <summary>
        /// Weighted pick over the valid entries. For example, weights 3 and 0 (counted as 1) give a
        /// total of 4: picks 0 to 2 return the first entry and 3 returns the second.
        /// </summary>
        HuntingSpotMonsterEntry PickMonsterEntry()
        {
            int totalWeight = 0;
            foreach (HuntingSpotMonsterEntry entry in monsterPool)
                if (entry != null && entry.monsterPrefab != null)
                    totalWeight += Mathf.Max(1, entry.weight);
            if (totalWeight == 0) return null;

            int pick = UnityEngine.Random.Range(0, totalWeight);
            foreach (HuntingSpotMonsterEntry entry in monsterPool)
            {
                if (entry == null || entry.monsterPrefab == null) continue;
                pick -= Mathf.Max(1, entry.weight);
                if (pick < 0) return entry;
            }
            return null;
        }

        /// <summary>
        /// Sorts the pair and clamps at zero. For example, (18, 12) rolls from 12 to 18, and (-5,
        /// -2) always gives 0.
        /// </summary>
        static float RollDelay(float minimum, float maximum)
        {
            float safeMinimum = Mathf.Max(0f, Mathf.Min(minimum, maximum));
            float safeMaximum = Mathf.Max(safeMinimum, Mathf.Max(minimum, maximum));
            return UnityEngine.Random.Range(safeMinimum, safeMaximum);
        }

        /// <summary>
        /// Draws the area in green and, at runtime, each slot home with a circle of half the
        /// separation distance.
        /// </summary>
        void OnDrawGizmosSelected()
        {
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = new Color(0.30f, 0.80f, 0.38f, 0.24f);
            Vector3 size = new Vector3(areaSize.x, 0.05f, areaSize.y);
            if (spawnShape != HuntingSpotShape.Ellipse)
                Gizmos.DrawCube(Vector3.zero, size);
            else
            {
                // The ellipse is drawn as a wire sphere flattened and stretched to areaSize. The
                // matrix is built from position and rotation only.
                Gizmos.matrix = Matrix4x4.TRS(
                    transform.position,
                    transform.rotation,
                    new Vector3(areaSize.x, 0.05f, areaSize.y));
                Gizmos.DrawWireSphere(Vector3.zero, 0.5f);
            }

            Gizmos.matrix = Matrix4x4.identity;
            foreach (SpawnSlot slot in slots)
            {
                if (!slot.hasHome) continue;
                Gizmos.color = new Color(1f, 0.78f, 0.18f, 0.9f);
                Gizmos.DrawSphere(slot.home, 0.2f);
                Gizmos.color = new Color(1f, 0.78f, 0.18f, 0.15f);
                Gizmos.DrawWireSphere(slot.home, minimumSpawnSeparation * 0.5f);
            }
        }

        /// <summary>
        /// Per-slot state, shared between UpdateSlot, ClearDeadSlot and the adaptive code.
        /// </summary>
        sealed class SpawnSlot
        {
            public int index;
            public bool hasHome;
            public Vector3 home;
            public GameObject instance;
            public Monster monster;
            public double nextSpawnAt;
            /// <summary>
            /// dormant pairs with nextSpawnAt = double.MaxValue, and only EnsureSlotsForTarget or a
            /// spawn attempt clears it.
            /// </summary>
            public bool dormant;
            public bool corpsePendingDestroy;
            public double corpseDestroyAt;
            /// <summary>
            /// True exactly while the slot is in serviceSlots.
            /// </summary>
            public bool servicing;
            public bool killedRespawn;
        }

    }

    /// <summary>
    /// Bound helpers for adaptive targets. The lower bound is at least 1 and the upper bound is
    /// never below it.
    /// </summary>
    public static class HuntingSpotAdaptiveRules
    {
        /// <summary>
        /// For example, target 10 with base 5 and max 8 gives 8. Max 3 with base 5 lifts the upper
        /// bound to 5.
        /// </summary>
        public static int ClampTarget(int target, int basePopulation, int maximumPopulation)
        {
            int bounds = Mathf.Max(1, basePopulation);
            int maximum = Mathf.Max(bounds, maximumPopulation);
            return Mathf.Clamp(target, bounds, maximum);
        }

        /// <summary>
        /// Adds one, capped at the maximum (at least 1).
        /// </summary>
        public static int StepUp(int target, int maximumPopulation)
            => Mathf.Min(target + 1, Mathf.Max(1, maximumPopulation));

        /// <summary>
        /// Subtracts one, floored at the base (at least 1).
        /// </summary>
        public static int StepDown(int target, int basePopulation)
            => Mathf.Max(target - 1, Mathf.Max(1, basePopulation));

        /// <summary>
        /// Where the target lies between base and max, from 0 to 1. For example, 7 between 5 and 8
        /// gives 2/3. It returns 0 when base equals max, so the division cannot be by zero.
        /// </summary>
        public static float TierFraction(int target, int basePopulation, int maximumPopulation)
        {
            int bounds = Mathf.Max(1, basePopulation);
            int maximum = Mathf.Max(bounds, maximumPopulation);
            return maximum == bounds
                ? 0f
                : Mathf.Clamp01((float)(target - bounds) / (maximum - bounds));
        }
    }

    public static class HuntingSpotPlacement
    {
        /// <summary>
        /// Distance is measured horizontally. A home exactly at the minimum distance still counts
        /// as separated, and a negative separation counts as zero.
        /// </summary>
        public static bool IsSeparated(Vector3 candidate,
            System.Collections.Generic.IEnumerable<Vector3> existingHomes,
            float minimumSeparation)
        {
            float required = Mathf.Max(0f, minimumSeparation);
            float sqrRequired = required * required;
            foreach (Vector3 home in existingHomes)
            {
                Vector3 delta = candidate - home;
                delta.y = 0f;
                if (delta.sqrMagnitude < sqrRequired) return false;
            }
            return true;
        }

        /// <summary>
        /// Horizontal boundary predicate. At or beyond the safety distance,
        /// the spot may spawn normally.
        /// </summary>
        public static bool IsWithinPlayerSafetyDistance(Vector3 home, Vector3 playerPosition,
            float safetyDistance)
        {
            // Inclusive: a player exactly at the safety distance still delays the spawn.
            Vector3 delta = playerPosition - home;
            delta.y = 0f;
            float required = Mathf.Max(0f, safetyDistance);
            return delta.sqrMagnitude <= required * required;
        }
    }

    /// <summary>
    /// Thin observer added to monsters spawned by a hunting spot. It asks the
    /// spot to service its slot when the monster's health empties or it is destroyed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HuntingSpotSpawnedMonster : MonoBehaviour
    {
        /// <summary>
        /// Cached on first subscribe. With no Health component the marker never subscribes and only
        /// reports destruction.
        /// </summary>
        Health health;
        bool subscribed;

        public HuntingSpot sourceSpot { get; private set; }
        public int slotIndex { get; private set; }

        /// <summary>
        /// HuntingSpot calls this before NetworkServer.Spawn, so the health listener is attached
        /// before the monster goes live.
        /// </summary>
        public void Configure(HuntingSpot spot, int index)
        {
            sourceSpot = spot;
            slotIndex = index;
            Subscribe();
        }

        /// <summary>
        /// Re-subscribes after a disable/enable cycle, but only once Configure has set a spot.
        /// </summary>
        void OnEnable()
        {
            if (sourceSpot != null) Subscribe();
        }

        void OnDisable() => Unsubscribe();

        /// <summary>
        /// Reports every destruction, including unspawned instances discarded during placement.
        /// Enqueue ignores slots that are still queued.
        /// </summary>
        void OnDestroy()
        {
            Unsubscribe();
            if (sourceSpot != null) sourceSpot.NotifySlotNeedsService(slotIndex);
        }

        void Subscribe()
        {
            // The subscribed flag keeps a second listener from being added when Configure and
            // OnEnable both run.
            if (subscribed) return;
            if (health == null) health = GetComponent<Health>();
            if (health == null) return;
            health.onEmpty.AddListener(HandleEmpty);
            subscribed = true;
        }

        void Unsubscribe()
        {
            if (!subscribed) return;
            if (health != null) health.onEmpty.RemoveListener(HandleEmpty);
            subscribed = false;
        }

        /// <summary>
        /// Requeues the slot at the moment health empties, so the spot starts its corpse timer on
        /// the next service pass.
        /// </summary>
        void HandleEmpty()
        {
            if (sourceSpot != null) sourceSpot.NotifySlotNeedsService(slotIndex);
        }
    }
}
