/*
 * Runs a timed, server-driven monster invasion at one of several authored locations and mirrors
 * its open state and position to clients so they can show the portal art. On the server, Update
 * waits for a randomized start time, then Begin validates the candidate locations and picks one.
 * Update then spawns monsters wave by wave until WTPortalInvasionRules reports the last wave
 * cleared or the shared clock expires. Close removes the combat subscription, map marker and
 * clock, optionally destroys leftover monsters, and schedules the next start after a random
 * cooldown. Combat damage feeds the clock only when a living, connected player or pet fights a
 * monster from this event's list.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Server-authoritative multi-wave portal invasion.
    ///
    /// The server picks one of the configured invasion locations whose Hunting
    /// Spot pool and NavMesh point are valid, opens the portal there and reuses
    /// that Hunting Spot's monsters for the event.
    ///
    /// Waves run three Champions and then one eligible Giant finale.
    /// The optional Portal Visual child may contain the existing portal art and
    /// stays hidden until the server opens the event. If the field is left empty,
    /// a temporary purple portal is created for testing. The component server-
    /// spawns the event monsters; clients receive them through Mirror observers.
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    [DisallowMultipleComponent]
    public sealed class WTPortalInvasion : NetworkBehaviour
    {
        /// <summary>
        /// Number of Champion waves passed to each WTPortalInvasionRules call that counts, sizes or
        /// classifies waves.
        /// </summary>
        private const int ChampionWaves = 3;

        [Header("Event")]
        public string eventLabel = "Invasion Portal";
        public bool autoStartWhenServerReady = true;
        /// <summary>
        /// Upper bound of the random delay before the first automatic start. With 900, the first
        /// event opens at a random moment within 15 minutes of the server starting.
        /// </summary>
        [Min(0f)] public float startupStaggerMaximumSeconds = 900f;
        [Tooltip("Base countdown. Pauses during combat and grace, so it is never reset or extended.")]
        [Min(30)] public float maximumLifetimeSeconds = 900f;
        [Tooltip("After combat ends the base countdown stays paused for this long.")]
        [Min(0f)] public float combatGraceSeconds = 180f;
        [Tooltip("Combat counts as ended when no player-vs-invasion-monster damage happened for this long.")]
        [Min(0f)] public float combatDisengageSeconds = 8f;
        [Tooltip("Absolute server-side maximum lifetime from the moment the portal opens, whatever combat does.")]
        [Min(30)] public float absoluteMaximumLifetimeSeconds = 2700f;
        /// <summary>
        /// Delay between a cleared wave and the first spawn attempt of the next wave.
        /// </summary>
        [Min(0f)] public float gapBetweenWavesSeconds = 4f;
        /// <summary>
        /// Cooldown bounds are drawn from after every Close and after a Begin that finds no valid
        /// location; OnValidate keeps the maximum at or above the minimum.
        /// </summary>
        [Min(1f)] public float minimumRepeatCooldownSeconds = 1200f;
        [Min(1f)] public float maximumRepeatCooldownSeconds = 2700f;

        [Header("Three Champion waves, then an eligible Giant")]
        public WTPortalInvasionLocation[] candidateLocations = Array.Empty<WTPortalInvasionLocation>();
        /// <summary>
        /// First-wave size and per-wave growth go to WTPortalInvasionRules.MonstersInWave, which
        /// decides the actual count of each wave.
        /// </summary>
        [Range(1, 40)] public int monstersFirstWave = 4;
        [Range(0, 10)] public int extraMonstersPerWave = 1;

        [Header("Spawn / Wander Around Portal")]
        [Min(1f)] public float minimumSpawnRadius = 5f;
        [Min(2f)] public float maximumSpawnRadius = 12f;
        /// <summary>
        /// Used both as the tolerance for snapping a location marker to the NavMesh and as the
        /// search radius for each spawn sample.
        /// </summary>
        [Min(0.1f)] public float navMeshSampleRadius = 2f;
        /// <summary>
        /// Number of random ring points tried per monster before TrySpawnMonster reports a failure
        /// for this tick.
        /// </summary>
        [Range(1, 32)] public int placementAttemptsPerMonster = 16;
        /// <summary>
        /// Copied into each spawned monster's moveDistance.
        /// </summary>
        [Range(1f, 20f)] public float wanderDistance = 6f;

        [Header("Presentation (optional child object)")]
        [Tooltip("Existing portal model. Leave empty for the temporary purple placeholder.")]
        public GameObject portalVisual;

        /// <summary>
        /// On clients the hook shows or hides the portal art whenever the server opens or closes
        /// the event.
        /// </summary>
        [SyncVar(hook = nameof(OnPortalOpenChanged))]
        private bool portalOpen;

        /// <summary>
        /// 0 while closed; set to the running wave number by PrepareWave during an event.
        /// </summary>
        [SyncVar]
        private int currentWave;

        /// <summary>
        /// The hook moves the portal art to the position the server chose.
        /// </summary>
        [SyncVar(hook = nameof(OnPortalPositionChanged))]
        private Vector3 synchronizedPortalPosition;

        [SyncVar]
        // Server-owned index of the active candidate location.
        private int synchronizedLocationIndex = -1;

        /// <summary>
        /// Monsters spawned for the current event. CountAlive prunes destroyed entries, damage
        /// events are filtered against it, and it is cleared on Begin and Close.
        /// </summary>
        private readonly List<Monster> spawned = new List<Monster>();
        /// <summary>
        /// Infinity means no start is scheduled. It stays infinite when autoStartWhenServerReady is
        /// off until a manual start and its later Close schedule a cooldown.
        /// </summary>
        private double nextStartAt = Mathf.Infinity;
        /// <summary>
        /// Update does nothing about spawning or clearing until NetworkTime reaches this.
        /// </summary>
        private double nextWaveAt;
        private double nextSpawnAttemptAt;
        /// <summary>
        /// Monsters of the current wave that have not yet been placed; Update decrements it only on
        /// a successful spawn.
        /// </summary>
        private int waitingToSpawn;
        /// <summary>
        /// Server-side copy of the chosen location, used by TrySpawnMonster; -1 while closed.
        /// </summary>
        private int activeLocationIndex = -1;
        /// <summary>
        /// Scratch list that Begin refills on each attempt.
        /// </summary>
        private readonly List<int> eligibleLocationIndices = new List<int>();
        private bool activeHasGiant;
        /// <summary>
        /// When set, Update and StartInvasionNow do nothing for the rest of this server session.
        /// </summary>
        private bool duplicateControllerBlocked;
        /// <summary>
        /// Guards the Combat event so the handler is added once and removed once.
        /// </summary>
        private bool combatSubscribed;
        /// <summary>
        /// Limits each placement or prefab warning to one log line per event; Begin resets it.
        /// </summary>
        private bool placementWarningShown;
        /// <summary>
        /// Client-only placeholder, created only when portalVisual is empty.
        /// </summary>
        private GameObject temporaryVisual;
        private readonly WTPortalInvasionClock clock = new WTPortalInvasionClock();
        // Id of the on-map icon; 0 while nothing is published.
        private int mapEventId;

        // Synchronized on/off state is server-owned for MMO world-state safety.
        public bool PortalOpen { get { return portalOpen; } }
        public int CurrentWave { get { return currentWave; } }
        public int championWaveCount { get { return ChampionWaves; } }
        // -1 while no event is active; otherwise an index into candidateLocations.
        public int ActiveLocationIndex { get { return synchronizedLocationIndex; } }

        /// <summary>
        /// Hides the authored art on every instance until the synchronized open state shows it.
        /// </summary>
        void Awake()
        {
            if (portalVisual != null) portalVisual.SetActive(false);
        }

        /// <summary>
        /// Resets all event state on server start, then either blocks this controller because of a
        /// duplicate or schedules the first start after a random stagger.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            portalOpen = false;
            currentWave = 0;
            synchronizedLocationIndex = -1;
            synchronizedPortalPosition = transform.position;
            activeLocationIndex = -1;
            activeHasGiant = false;
            spawned.Clear();
            duplicateControllerBlocked = HasAnotherControllerInScene();
            if (duplicateControllerBlocked)
            {
                Debug.LogError("[WT Invasion] " + name + ": another invasion controller exists in this scene; scheduling disabled to prevent duplicate tile events.", this);
                return;
            }
            // When auto start is off, nextStartAt stays infinite, so only StartInvasionNow can
            // open the first event.
            if (autoStartWhenServerReady)
                nextStartAt = NetworkTime.time + UnityEngine.Random.Range(0f, Mathf.Max(0f, startupStaggerMaximumSeconds));
        }

        /// <summary>
        /// Builds the placeholder if needed, then applies the synced position and open state
        /// directly, so a client joining mid-event shows the portal in place without waiting for a
        /// hook.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();
            if (portalVisual == null) CreateTemporaryVisual();
            ApplyPortalPosition(synchronizedPortalPosition);
            SetVisualActive(portalOpen);
        }

        /// <summary>
        /// Destroys the client-only placeholder so a restarted client creates a fresh one.
        /// </summary>
        public override void OnStopClient()
        {
            if (temporaryVisual != null)
            {
                Destroy(temporaryVisual);
                temporaryVisual = null;
            }
            base.OnStopClient();
        }

        /// <summary>
        /// ReleaseServerHooks runs from disable, destroy and server stop; its unsubscribe and map
        /// removal are guarded, so repeated calls do nothing extra.
        /// </summary>
        void OnDisable()
        {
            ReleaseServerHooks();
        }

        void OnDestroy()
        {
            ReleaseServerHooks();
        }

        private void ReleaseServerHooks()
        {
            if (combatSubscribed)
            {
                Combat.onServerDamageResolved -= OnServerDamageResolved;
                combatSubscribed = false;
            }
            RemoveMapState();
            clock.Close();
        }

        public override void OnStopServer()
        {
            ReleaseServerHooks();
            // NetworkServer.Destroy is only called while the server is still running.
            if (NetworkServer.active)
            {
                foreach (Monster monster in spawned)
                    if (monster != null) NetworkServer.Destroy(monster.gameObject);
            }
            spawned.Clear();
            base.OnStopServer();
        }

        /// <summary>
        /// Finds every other loaded instance in the same scene. FindObjectsByType skips inactive
        /// objects by default, so an inactive duplicate is not counted.
        /// </summary>
        private bool HasAnotherControllerInScene()
        {
            foreach (WTPortalInvasion candidate in UnityEngine.Object.FindObjectsByType<WTPortalInvasion>(FindObjectsSortMode.None))
            {
                if (candidate != this && candidate.gameObject.scene == gameObject.scene)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// SyncVar hook on clients: the portal art follows the open flag.
        /// </summary>
        private void OnPortalOpenChanged(bool wasOpen, bool isOpen)
        {
            SetVisualActive(isOpen);
        }

        private void OnPortalPositionChanged(Vector3 oldPosition, Vector3 newPosition)
        {
            ApplyPortalPosition(newPosition);
        }

        private void ApplyPortalPosition(Vector3 position)
        {
            // Prefers the authored art and falls back to the placeholder. On a server without
            // authored art both are null and nothing moves.
            GameObject visual = portalVisual != null ? portalVisual : temporaryVisual;
            if (visual != null)
                visual.transform.position = position;
        }

        private void SetVisualActive(bool visible)
        {
            GameObject visual = portalVisual != null ? portalVisual : temporaryVisual;
            if (visual != null)
            {
                // Moves the art to the synced point before showing it, so it never appears at a
                // stale position.
                ApplyPortalPosition(synchronizedPortalPosition);
                visual.SetActive(visible);
            }
        }

        // Context-menu/manual hook. During play this calls the server method.
        [ContextMenu("Start Portal Invasion (Server Only)")]
        [ServerCallback]
        public void StartInvasionNow()
        {
            // Ignored off-server, on a blocked duplicate, or while an event is already open.
            if (!NetworkServer.active || duplicateControllerBlocked || portalOpen) return;
            Begin();
        }

        /// <summary>
        /// Server loop: start when due, advance the clock, pace spawns, then either complete the
        /// event or prepare the next wave once the current wave is cleared.
        /// </summary>
        void Update()
        {
            // Scene objects that survive network destruction may retain
            // [Server] wrappers. Do not even evaluate those generated server
            // checks on clients, where the message can be extremely noisy.
            if (!NetworkServer.active || duplicateControllerBlocked) return;

            double now = NetworkTime.time;
            if (!portalOpen)
            {
                // Begin either opens an event or, when no location is valid, pushes nextStartAt
                // forward by a cooldown, so this does not retry every frame.
                if (now >= nextStartAt) Begin();
                return;
            }

            // The server-authoritative clock reports when the event has run out.
            WTInvasionPhase phase = clock.Phase;
            // Advance returns true when the event has run out. Comparing now with HardDeadlineAt
            // tells whether the absolute cap or the base timer ended it.
            if (clock.Advance(now))
            {
                Expire(now >= clock.HardDeadlineAt);
                return;
            }
            // The phase is captured before Advance so a phase change can republish the map icon.
            if (clock.Phase != phase) PublishMapState();
            if (now < nextWaveAt) return;

            // Gradual pacing: spawn at most a few monsters per frame. When
            // placement fails, retry a little later instead of blocking.
            if (waitingToSpawn > 0 && now >= nextSpawnAttemptAt)
            {
                // At most eight spawns per tick. For example, a wave of 11 places 8 now and the
                // remaining 3 on the attempt 0.1 s later.
                int attempts = Mathf.Min(waitingToSpawn, 8);
                bool temporaryFailure = false;
                for (int i = 0; i < attempts; i++)
                {
                    if (!TrySpawnMonster()) { temporaryFailure = true; break; }
                    waitingToSpawn--;
                }
                // After any failed placement the remaining monsters wait 3 s; otherwise the next
                // batch follows after 0.1 s.
                nextSpawnAttemptAt = now + (temporaryFailure ? 3.0 : 0.1);
            }

            // Until the rules report the wave cleared from pending and alive counts, nothing else
            // happens this tick.
            if (!WTPortalInvasionRules.Cleared(waitingToSpawn, CountAlive())) return;

            // After the last wave (three Champions, plus the Giant when activeHasGiant) is
            // cleared, the event completes; otherwise the next wave starts after
            // gapBetweenWavesSeconds.
            if (currentWave >= WTPortalInvasionRules.TotalWaves(ChampionWaves, activeHasGiant))
            {
                Complete();
                return;
            }
            // The wave number is a SyncVar, so players joining later still see
            // the current wave.
            PrepareWave(currentWave + 1, now + gapBetweenWavesSeconds);
        }

        [Server]
        private void Begin()
        {
            // Guards a second open from a manual call during the same tick.
            if (portalOpen) return;
            // Pool and NavMesh validation may reject individual locations;
            // cooldown still applies after failures.
            eligibleLocationIndices.Clear();
            // Collects every candidate whose references, pool and NavMesh point currently pass
            // TryGetCandidate.
            if (candidateLocations != null)
            {
                for (int i = 0; i < candidateLocations.Length; i++)
                {
                    Vector3 candidatePosition;
                    if (TryGetCandidate(candidateLocations[i], out candidatePosition))
                        eligibleLocationIndices.Add(i);
                }
            }
            // Receives the eligible count and a random value; a negative result means no location
            // qualified.
            int selectedIndex = WTPortalInvasionRules.SelectCandidateIndex(eligibleLocationIndices.Count, UnityEngine.Random.value);
            if (selectedIndex < 0)
            {
                Debug.LogWarning("[WT Invasion] " + eventLabel + ": no configured invasion location passed pool and NavMesh validation; retrying after the normal cooldown.", this);
                ScheduleNextCooldown();
                return;
            }
            // Maps the position in the eligible list back to an index into candidateLocations.
            activeLocationIndex = eligibleLocationIndices[selectedIndex];
            WTPortalInvasionLocation location = candidateLocations[activeLocationIndex];
            Vector3 safePosition;
            // Recomputes the snapped NavMesh point for the chosen location, because the validation
            // pass kept only indices.
            TryGetCandidate(location, out safePosition);
            activeHasGiant = useGiantEligible(location);
            synchronizedLocationIndex = activeLocationIndex;
            // Synced before portalOpen so clients already have the new position when the open hook
            // shows the art.
            synchronizedPortalPosition = safePosition;
            // Move the observer anchor to the chosen point so visibility
            // follows the event.
            MoveObserverAnchor(safePosition);
            ApplyPortalPosition(safePosition);
            placementWarningShown = false;
            spawned.Clear();
            portalOpen = true;
            SetVisualActive(true);

            // The clock is opened with the time of opening. It tracks the base countdown, the
            // combat grace, the disengage window and the absolute cap.
            clock.Open(NetworkTime.time, maximumLifetimeSeconds,
                combatGraceSeconds, combatDisengageSeconds,
                absoluteMaximumLifetimeSeconds);
            // Disables the start trigger for the life of the event; Close schedules the next
            // start.
            nextStartAt = double.PositiveInfinity;
            // Wave 1 may spawn immediately.
            PrepareWave(1, NetworkTime.time);
            // Mirror visibility is based on the area around the chosen
            // candidate. Rebuild so players already in that area spawn
            // this new event instead of waiting for unrelated movement.
            RefreshObservers();
            // Combat damage only matters while an event is open; Close removes the handler again.
            if (!combatSubscribed)
            {
                Combat.onServerDamageResolved += OnServerDamageResolved;
                combatSubscribed = true;
            }
            // PublishMapState does nothing until this id is nonzero, so the id is allocated first.
            mapEventId = WTInvasionMapServer.AllocateEventId();
            PublishMapState();
            Debug.Log("[WT Invasion] " + eventLabel + " opened at " + location.label + "; three Champion waves" + (activeHasGiant ? " then one Giant." : "; this content level has no Giant finale."), this);
        }

        [Server]
        private void MoveObserverAnchor(Vector3 position)
        {
            // Moves the whole networked object, which observer checks use as the event's location.
            transform.position = position;
        }

        [Server]
        private void RefreshObservers()
        {
            // Only rebuilds once the identity is spawned with a network id.
            if (NetworkServer.active && netIdentity != null && netIdentity.netId != 0)
                NetworkServer.RebuildObservers(netIdentity, false);
        }

        /// <summary>
        /// The Giant finale needs the location to allow it, a valid Giant prefab, and approval from
        /// the rules for the content level and capped Giant level.
        /// </summary>
        private bool useGiantEligible(WTPortalInvasionLocation location)
        {
            return location != null
                && location.allowGiantFinale
                && WTPortalInvasionRules.CanUseGiantFinale(
                    location.monsterContentLevel,
                    WTPortalInvasionRules.CapGiantLevel(location.giantLevel),
                    IsValidMonsterPrefab(location.giantMonsterPrefab),
                    8);
        }

        /// <summary>
        /// Rejects a location with missing or foreign-scene references, a content level below 1, or
        /// no matching pool entry, then snaps the marker to the NavMesh. position is zero whenever
        /// false is returned.
        /// </summary>
        private bool TryGetCandidate(WTPortalInvasionLocation location, out Vector3 position)
        {
            position = Vector3.zero;
            // Cross-scene component/Hunting Spot references may survive while
            // their host scene is unloaded. Never trust Unity's fake-null.
            if (location == null || location.marker == null || location.sourceHuntingSpot == null
                || location.marker.gameObject.scene != gameObject.scene
                || location.sourceHuntingSpot.gameObject.scene != gameObject.scene
                || location.monsterContentLevel < 1 || !HasValidSpawnPool(location)) return false;

            UnityEngine.AI.NavMeshHit hit;
            // Any NavMesh area counts; the radius is floored at 0.1.
            if (!UnityEngine.AI.NavMesh.SamplePosition(location.marker.position, out hit,
                    Mathf.Max(0.1f, navMeshSampleRadius), UnityEngine.AI.NavMesh.AllAreas))
                return false;
            // SamplePosition.maxDistance is diagonal, not horizontal. Enforce
            // the exact authored placement tolerance before accepting a point.
            if (Vector3.Distance(hit.position, location.marker.position) > Mathf.Max(0.1f, navMeshSampleRadius))
                return false;

            position = hit.position;
            return true;
        }

        /// <summary>
        /// Requires at least one entry matching the content level, with positive weight and a valid
        /// prefab. This is the same filter ChooseWeightedEntry uses, so a validated pool yields a
        /// pick.
        /// </summary>
        private static bool HasValidSpawnPool(WTPortalInvasionLocation location)
        {
            HuntingSpot source = location != null ? location.sourceHuntingSpot : null;
            if (source == null || source.monsterPool == null) return false;
            foreach (HuntingSpotMonsterEntry entry in source.monsterPool)
                if (entry != null && entry.monsterLevel == location.monsterContentLevel
                    && entry.weight > 0 && IsValidMonsterPrefab(entry.monsterPrefab)) return true;
            return false;
        }

        /// <summary>
        /// A usable event prefab needs both a Monster and a NetworkIdentity, because it is spawned
        /// through NetworkServer.Spawn.
        /// </summary>
        private static bool IsValidMonsterPrefab(GameObject prefab)
        {
            return prefab != null && prefab.GetComponent<Monster>() != null && prefab.GetComponent<NetworkIdentity>() != null;
        }

        /// <summary>
        /// Picks the delay from the min/max cooldown using a random value and schedules the next
        /// Begin.
        /// </summary>
        private void ScheduleNextCooldown()
        {
            float gap = WTPortalInvasionRules.RandomizedSeconds(minimumRepeatCooldownSeconds, maximumRepeatCooldownSeconds, UnityEngine.Random.value);
            nextStartAt = NetworkTime.time + gap;
        }

        [Server]
        private void PrepareWave(int wave, double spawnAt)
        {
            // Sets the synced wave number, the monster count from the rules, and the time at which
            // spawning may start.
            currentWave = wave;
            waitingToSpawn = WTPortalInvasionRules.MonstersInWave(wave, ChampionWaves, monstersFirstWave, extraMonstersPerWave, activeHasGiant);
            nextWaveAt = spawnAt;
            nextSpawnAttemptAt = spawnAt;
            int total = WTPortalInvasionRules.TotalWaves(ChampionWaves, activeHasGiant);
            Debug.Log("[WT Invasion] " + eventLabel + ": wave " + wave + "/" + total + (WTPortalInvasionRules.IsGiantWave(wave, ChampionWaves, activeHasGiant) ? " (Giant)" : " (Champion)"), this);
        }

        [Server]
        private int CountAlive()
        {
            // Iterates backwards so RemoveAt does not skip entries. Monsters with zero health stay
            // in the list but are not counted as alive.
            int alive = 0;
            for (int i = spawned.Count - 1; i >= 0; i--)
            {
                Monster monster = spawned[i];
                if (monster == null) { spawned.RemoveAt(i); continue; }
                if (monster.health != null && monster.health.current > 0) alive++;
            }
            return alive;
        }

        [Server]
        private bool TrySpawnMonster()
        {
            // Fails when no location is active, for example after Close.
            if (activeLocationIndex < 0 || activeLocationIndex >= candidateLocations.Length) return false;
            WTPortalInvasionLocation location = candidateLocations[activeLocationIndex];

            // Eligibility is checked at selection. If a resource was removed
            // meanwhile, return false so the slot is retried later.
            bool giantWave = WTPortalInvasionRules.IsGiantWave(currentWave, ChampionWaves, activeHasGiant);
            // Giant waves use the location's Giant prefab and capped Giant level; Champion waves
            // draw a weighted entry from the Hunting Spot pool at the location's content level.
            HuntingSpotMonsterEntry championEntry = null;
            GameObject prefab;
            int monsterLevel;
            if (giantWave)
            {
                prefab = location.giantMonsterPrefab;
                monsterLevel = WTPortalInvasionRules.CapGiantLevel(location.giantLevel);
            }
            else
            {
                championEntry = ChooseWeightedEntry(location.sourceHuntingSpot.monsterPool, location.monsterContentLevel);
                if (championEntry == null) return false;
                prefab = championEntry.monsterPrefab;
                monsterLevel = championEntry.monsterLevel;
            }
            // Any failure below returns false, so Update retries the remaining monsters three
            // seconds later.
            if (!IsValidMonsterPrefab(prefab))
            {
                if (!placementWarningShown) Debug.LogWarning("[WT Invasion] " + eventLabel + ": selected monster prefab is invalid or lacks Monster/NetworkIdentity.", this);
                placementWarningShown = true;
                return false;
            }

            Vector3 spawnPosition = Vector3.zero;
            bool found = false;
            // Normalizes the radii so minimum never exceeds maximum, even if the inspector values
            // disagree.
            float maximum = Mathf.Max(minimumSpawnRadius, maximumSpawnRadius);
            float minimum = Mathf.Min(minimumSpawnRadius, maximum);
            for (int attempt = 0; attempt < placementAttemptsPerMonster; attempt++)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                // Taking the square root of a uniform value between the squared radii spreads
                // points evenly over the ring's area. With 5 and 12 the value lies in [25,144],
                // giving distances from 5 to 12, weighted toward the outer edge.
                float distance = Mathf.Sqrt(UnityEngine.Random.Range(minimum * minimum, maximum * maximum));
                UnityEngine.AI.NavMeshHit hit;
                // Ring sampling spreads event monsters around the special marker.
                // Only a NavMesh-valid point can become a spawn position.
                if (UnityEngine.AI.NavMesh.SamplePosition(synchronizedPortalPosition
                        + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance),
                        out hit, navMeshSampleRadius, UnityEngine.AI.NavMesh.AllAreas))
                {
                    spawnPosition = hit.position;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                if (!placementWarningShown) Debug.LogWarning("[WT Invasion] " + eventLabel + ": no NavMesh inside portal spawn radius; retrying until event timeout.", this);
                placementWarningShown = true;
                return false;
            }

            // Faces the new monster in a random direction around the vertical axis.
            GameObject go = Instantiate(prefab, spawnPosition, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Monster monster = go.GetComponent<Monster>();
            UnityEngine.AI.NavMeshAgent agent = go.GetComponent<UnityEngine.AI.NavMeshAgent>();
            // Only a monster whose agent attaches to the NavMesh may spawn.
            if (monster == null || agent == null || !agent.isActiveAndEnabled
                || !agent.Warp(spawnPosition) || !agent.isOnNavMesh)
            {
                // The object is not network-spawned yet, so a local Destroy is enough.
                Destroy(go);
                if (!placementWarningShown) Debug.LogWarning("[WT Invasion] " + eventLabel + ": monster could not attach to NavMesh.", this);
                placementWarningShown = true;
                return false;
            }
            // Event monsters wander around their spawn point and never respawn.
            monster.level.WTSetCurrentForSpawn(monsterLevel);
            // Event monsters never respawn and wander within wanderDistance of their own spawn
            // point.
            monster.respawn = false;
            monster.moveDistance = wanderDistance;
            monster.startPosition = spawnPosition;
            // The threat controller is optional; when present it gets the spawn point as home and
            // the Giant or Champion reward tier.
            MonsterThreatController threatController = go.GetComponent<MonsterThreatController>();
            if (threatController != null)
            {
                threatController.ConfigureSpawnHome(spawnPosition);
                // Only the Giant wave uses the Giant reward tier; the other waves are Champions.
                threatController.ConfigureSpawnTier(
                    giantWave ? MonsterSpawnRewardTier.Giant : MonsterSpawnRewardTier.Champion);
            }
            // Starts at full health after the level has been set.
            monster.health.current = monster.health.max;
            // Never parent a generated runtime object into the system-owned portal.
            // This keeps the invasion controller from becoming part of cleanup.
            WTRuntimeMonsterGroups.Place(go, "Invasion - " + eventLabel);
            // Spawned only after it is fully configured, so clients receive the final state;
            // tracking it in spawned makes it count for clearing and combat.
            NetworkServer.Spawn(go);
            spawned.Add(monster);
            return true;
        }

        /// <summary>
        /// Weighted random choice among the entries that pass the pool filter. With weights 3 and
        /// 1, total is 4 and pick is 0 to 3: values 0 to 2 return the first entry and 3 returns the
        /// second.
        /// </summary>
        private static HuntingSpotMonsterEntry ChooseWeightedEntry(
            HuntingSpotMonsterEntry[] entries, int expectedLevel)
        {
            int total = 0;
            if (entries != null)
                foreach (HuntingSpotMonsterEntry entry in entries)
                    if (entry != null && entry.weight > 0
                        && entry.monsterLevel == expectedLevel
                        && IsValidMonsterPrefab(entry.monsterPrefab))
                        total += entry.weight;
            if (total <= 0) return null;

            // The integer Random.Range excludes its upper bound, so pick is always below total.
            int pick = UnityEngine.Random.Range(0, total);
            foreach (HuntingSpotMonsterEntry entry in entries)
            {
                if (entry == null || entry.weight <= 0
                    || entry.monsterLevel != expectedLevel
                    || !IsValidMonsterPrefab(entry.monsterPrefab)) continue;
                if (pick < entry.weight) return entry;
                pick -= entry.weight;
            }
            return null;
        }

        [Server]
        private void Complete()
        {
            // Close(false) leaves the objects in spawned in the world, for example dead monsters
            // whose loot is still on them.
            Debug.Log("[WT Invasion] " + eventLabel + " completed after its final wave. Existing native monster loot remains available.", this);
            Close(false);
        }

        [Server]
        private void Expire(bool hardCap)
        {
            // Expiry destroys every remaining event monster, alive or not.
            Debug.Log("[WT Invasion] " + eventLabel + " expired ("
                + (hardCap ? "absolute maximum lifetime" : "base timer")
                + "); despawning all remaining event monsters.", this);
            Close(true);
        }

        // Only player-caused damage to an event monster counts as combat; the
        // event's own monster-vs-monster damage never feeds the clock.
        private void OnServerDamageResolved(Entity attacker, Entity victim, int finalDamage, float abilityMultiplier)
        {
            // Ignores zero damage, hits while closed, and calls off-server.
            if (finalDamage <= 0 || !portalOpen || !NetworkServer.active) return;

            // Accepts the monster on either side: as attacker or as victim, with the other side
            // treated as the dealer.
            Monster monster = attacker as Monster;
            Entity dealer = victim;
            if (monster == null) { monster = victim as Monster; dealer = attacker; }
            if (monster == null) return;

            // The other side must be a living, connected player or that
            // player's pet; otherwise the hit does not keep the event alive.
            Player player = dealer as Player;
            Pet pet = dealer as Pet;
            // A pet's hit counts as its owner's.
            if (player == null && pet != null) player = pet.owner;
            if (!IsLivingConnectedPlayer(player)) return;

            // Only registered monsters of THIS event count.
            if (!spawned.Contains(monster)) return;

            // NotifyCombat updates the clock; the map is republished only when the phase actually
            // changed.
            WTInvasionPhase before = clock.Phase;
            if (clock.NotifyCombat(NetworkTime.time) && clock.Phase != before)
                PublishMapState();
        }

        /// <summary>
        /// Living means current health above zero; connected means the player has a client
        /// connection.
        /// </summary>
        private static bool IsLivingConnectedPlayer(Player player)
        {
            return player != null
                && player.connectionToClient != null
                && player.health != null && player.health.current > 0;
        }

        // Full snapshot for the on-map icon; republished only on a phase change
        // so a clock tick does not flood the sync list with dirty updates.
        [Server]
        private void PublishMapState()
        {
            // Nothing is published before Begin allocates an id or after the event closes.
            if (mapEventId == 0 || !portalOpen) return;
            Vector3 position = synchronizedPortalPosition;
            string zoneId;
            int zoneIndex;
            // The zone id is empty when the position falls in no known zone.
            zoneId = WTMapNavigation.TryFindAlphaZoneForWorldPosition(position, out zoneIndex)
                && WTMapNavigation.TryGetAlphaZone(zoneIndex, out WTMapZoneDefinition definition)
                    ? definition.id : string.Empty;
            WTInvasionMapServer.Publish(clock.ToMapEntry(mapEventId, zoneId, position.x, position.z));
        }

        // Removes the published map marker, if any, exactly once.
        private void RemoveMapState()
        {
            // Clears the id before calling Remove, so a second call does nothing.
            if (mapEventId == 0) return;
            int id = mapEventId;
            mapEventId = 0;
            WTInvasionMapServer.Remove(id);
        }

        [Server]
        private void Close(bool destroyRemainingMonsters)
        {
            // Removes the map marker, combat handler and clock first, then closes the portal for
            // clients and resets wave state before handling the monsters.
            RemoveMapState();
            if (combatSubscribed)
            {
                Combat.onServerDamageResolved -= OnServerDamageResolved;
                combatSubscribed = false;
            }
            clock.Close();
            portalOpen = false;
            SetVisualActive(false);
            waitingToSpawn = 0;
            currentWave = 0;
            // Keeps Update's spawn gate shut until the next PrepareWave.
            nextWaveAt = Mathf.Infinity;
            if (destroyRemainingMonsters)
            {
                foreach (Monster monster in spawned)
                {
                    if (monster != null && monster.gameObject != null)
                        NetworkServer.Destroy(monster.gameObject);
                }
            }
            spawned.Clear();
            activeLocationIndex = -1;
            // Every close, whether completed or expired, schedules the next start after a random
            // cooldown.
            ScheduleNextCooldown();
        }

        [Client]
        private void CreateTemporaryVisual()
        {
            // Builds a flattened sphere as a child of the controller, lifted two units and scaled
            // like an upright disc.
            temporaryVisual = new GameObject("Temporary Portal Visual");
            temporaryVisual.transform.SetParent(transform, false);
            GameObject surface = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            surface.name = "Portal Surface";
            surface.transform.SetParent(temporaryVisual.transform, false);
            surface.transform.localPosition = new Vector3(0f, 2f, 0f);
            surface.transform.localScale = new Vector3(2.3f, 3.6f, 0.35f);
            // Removes the primitive's collider so the placeholder blocks nothing.
            Collider c = surface.GetComponent<Collider>(); if (c != null) Destroy(c);
            Renderer renderer = surface.GetComponent<Renderer>();
            if (renderer != null)
            {
                // Tries the Universal Render Pipeline Lit shader, then Standard; if neither is
                // found the sphere keeps its default material.
                Shader shader = Shader.Find("Universal Render Pipeline/Lit");
                if (shader == null) shader = Shader.Find("Standard");
                if (shader != null)
                {
                    Material material = new Material(shader);
                    material.color = new Color(0.4f, 0.12f, 0.78f);
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", new Color(0.48f, 0.12f, 0.9f) * 2f);
                    renderer.material = material;
                }
            }
            // Starts hidden; OnStartClient and the open hook decide visibility.
            temporaryVisual.SetActive(false);
        }

        /// <summary>
        /// Editor-time clamps that keep radii, lifetimes and cooldowns ordered and non-negative.
        /// </summary>
        void OnValidate()
        {
            maximumSpawnRadius = Mathf.Max(maximumSpawnRadius, minimumSpawnRadius);
            maximumLifetimeSeconds = Mathf.Max(30f, maximumLifetimeSeconds);
            combatGraceSeconds = Mathf.Max(0f, combatGraceSeconds);
            combatDisengageSeconds = Mathf.Max(0f, combatDisengageSeconds);
            absoluteMaximumLifetimeSeconds = Mathf.Max(maximumLifetimeSeconds,
                absoluteMaximumLifetimeSeconds);
            minimumRepeatCooldownSeconds = Mathf.Max(1f, minimumRepeatCooldownSeconds);
            maximumRepeatCooldownSeconds = Mathf.Max(minimumRepeatCooldownSeconds, maximumRepeatCooldownSeconds);
        }
    }
}
