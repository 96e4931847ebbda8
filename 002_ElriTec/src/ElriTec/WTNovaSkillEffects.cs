using System.Collections;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    // Server-spawned/client-synchronized generic VFX. The prefab remains normal
    // client data; the network identity carries only bone/follow/travel metadata
    // and a client-side particle/audio presentation contract.
    public sealed class WTSkillVfxPlayback : SkillEffect
    {
        [SyncVar] public bool netFollowBody;
        [SyncVar] public bool netFollowWeapon;
        [SyncVar] public bool netAnchorFeet;
        [SyncVar] public float netScale = 1f;
        [SyncVar] public bool netTravelPath;
        [SyncVar] public Vector3 netTravelStart;
        [SyncVar] public Vector3 netTravelEnd;
        [SyncVar] public double netTravelStartTime;
        [SyncVar] public float netTravelDuration;

        public float uniformScale = 1f;
        public bool followTarget;
        public bool followWeaponMount;
        public bool anchorFeet;
        public bool snapToGround;
        public Vector3 localEulerOffset;
        public bool persistUntilDestroyed;
        public bool loopWhilePersisting;
        public bool playOnce;
        public float extraLifetime = 0.35f;

        ParticleSystem[] systems;
        bool offsetApplied;

        public override void OnStartServer()
        {
            base.OnStartServer();
            ApplyTransformOptions();
            ApplyLoopChoice();
            if (!persistUntilDestroyed)
                StartCoroutine(DestroyWhenFinished());
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // The SyncVars are copied into the local fields before ApplyTransformOptions and
            // Update read them, so clients follow the same body, weapon and anchor settings the
            // server chose.
            followTarget = netFollowBody;
            followWeaponMount = netFollowWeapon;
            anchorFeet = netAnchorFeet;
            // A netScale of 0 or less leaves the prefab's own uniformScale in place.
            if (netScale > 0f) uniformScale = netScale;
            ApplyTransformOptions();
            ApplyLoopChoice();
            WTVisualEffects.Apply(gameObject);
        }

        void ApplyLoopChoice()
        {
            // Looping applies only to persistent effects. Otherwise, playOnce forces non-looping.
            // When neither holds, the authored loop setting stays.
            if (loopWhilePersisting && persistUntilDestroyed)
                ForceLoop(true);
            else if (playOnce)
                ForceLoop(false);
        }

        void ApplyTransformOptions()
        {
            // A scale of exactly 1 or a non-positive scale leaves the authored localScale
            // untouched.
            if (uniformScale > 0f && !Mathf.Approximately(uniformScale, 1f))
                transform.localScale = Vector3.one * uniformScale;
            // The offset is applied once on the server; clients receive the already rotated pose.
            if (isServer && !offsetApplied && localEulerOffset.sqrMagnitude > 0f)
            {
                transform.rotation = transform.rotation * Quaternion.Euler(localEulerOffset);
                offsetApplied = true;
            }
            if (snapToGround) SnapToGround();
        }

        void SnapToGround()
        {
            // The ray starts 4 units above the effect and reaches 12 units, so ground from 4 above
            // to 8 below is found. Triggers are ignored. On a miss the position stays unchanged.
            if (Physics.Raycast(transform.position + Vector3.up * 4f, Vector3.down, out RaycastHit hit,
                12f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                transform.position = hit.point;

            // Ground decals/rings are normally authored on the XZ plane.  A
            // non-zero skill rotation must not tilt the grounded visual up or
            // into the floor; preserve its placement yaw only.
            Vector3 euler = transform.rotation.eulerAngles;
            transform.rotation = Quaternion.Euler(0f, euler.y, 0f);
        }

        void ForceLoop(bool loop)
        {
            systems = GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                var main = systems[i].main;
                main.loop = loop;
                // Stopped systems are restarted only when looping is turned on; turning it off
                // lets current particles finish.
                if (loop && !systems[i].isPlaying) systems[i].Play(true);
            }
        }

        void Update()
        {
            // A travel path overrides all follow behaviour for the whole lifetime of the effect.
            if (netTravelPath)
            {
                transform.position = EvaluateTravelPath(
                    netTravelStart, netTravelEnd, netTravelStartTime, netTravelDuration, NetworkTime.time);
                return;
            }

            // Feet must lag a fixed body-relative distance.  Server motion can
            // advance between 20 Hz pose updates; interpolating from the
            // frame's previous feet position reserves a velocity*interval gap
            // and makes the V/FAO separation visibly grow and shrink again.
            bool weaponFollowing = followWeaponMount && caster != null && caster.skills != null && caster.skills.effectMount != null;
            bool bodyFollowing = followTarget && target != null;
            Vector3 weaponPosition = weaponFollowing ? caster.skills.effectMount.position : transform.position;
            Vector3 bodyPosition = bodyFollowing ? WTSkillVfx.AnchorPoint(target,
                anchorFeet ? WTVfxAnchor.Feet : WTVfxAnchor.BodyCenter) : transform.position;
            Vector3 presented = WTSkillVfx.PresentedPoint(transform.position,
                followWeaponMount, followTarget, weaponFollowing, weaponPosition, bodyFollowing, bodyPosition);
            // The position is written only when it changes, to avoid redundant transform updates.
            if (presented != transform.position) transform.position = presented;
            if (weaponFollowing)
                transform.rotation = caster.skills.effectMount.rotation * Quaternion.Euler(localEulerOffset);
        }

        /// <summary>Smooths discrete travel poses. Same start/end supplies a grounded point.</summary>
        public static Vector3 EvaluateTravelPath(
            Vector3 start, Vector3 end, double startTime, float duration, double now)
        {
            // A non-positive duration jumps straight to the end point, so a zero-length path never
            // divides by zero. Clamping t keeps the result between start and end even when the
            // clock is before startTime or past the end; the unclamped lerp then adds no
            // extrapolation.
            float t = duration <= 0f ? 1f : Mathf.Clamp01((float)((now - startTime) / duration));
            return Vector3.LerpUnclamped(start, end, t);
        }

        IEnumerator DestroyWhenFinished()
        {
            yield return new WaitForSeconds(EstimateLifetime());
            // The coroutine also runs before the wait on a host, but only the server may despawn a
            // networked object.
            if (isServer) NetworkServer.Destroy(gameObject);
        }

        float EstimateLifetime()
        {
            float lifetime = 1.25f;
            systems = GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                var main = systems[i].main;
                float delay = MaxCurve(main.startDelay);
                float life = MaxCurve(main.startLifetime);
                // The lifetime is the longest delay plus emission duration plus particle life
                // across all child systems, and never less than 1.25 s. For example, a 0.2 s
                // delay, 1 s duration and 0.8 s life give 2.0 s, plus the extra 0.35 s gives 2.35
                // s.
                lifetime = Mathf.Max(lifetime, delay + main.duration + life);
            }
            return lifetime + extraLifetime;
        }

        static float MaxCurve(ParticleSystem.MinMaxCurve curve)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant: return curve.constant;
                case ParticleSystemCurveMode.TwoConstants: return Mathf.Max(curve.constantMin, curve.constantMax);
                // Curve modes have no single constant, so constantMax with a 0.5 s floor is used
                // as a rough upper bound.
                default: return Mathf.Max(curve.constantMax, 0.5f);
            }
        }
    }

    public static class WTSkillVfx
    {
        /// <summary>
        /// Normalized weapon strike-plane reach from body center. Keep close
        /// enough that the authored weapon arc terminates on the target body
        /// rather than tangent-missing around it.
        /// </summary>
        public const float SlashMinReach = 0.6f;
        public const float SlashMaxReach = 1.4f;

        public static Vector3 BodyCenter(Entity entity)
        {
            // A null entity yields the world origin, not an error.
            if (entity == null) return Vector3.zero;
            Collider c = entity.collider;
            return c != null ? c.bounds.center : entity.transform.position;
        }

        /// <summary>Visual origin for body effects; raw position remains the default feet anchor.</summary>
        public static Vector3 AnchorPoint(Entity entity, WTVfxAnchor anchor)
        {
            if (entity == null) return Vector3.zero;
            // Feet is the raw transform position. The body centre is the collider bounds centre,
            // or the transform position when there is no collider.
            return AnchoredPoint(entity.transform.position, BodyCenter(entity), anchor);
        }

        public static Vector3 AnchoredPoint(Vector3 feet, Vector3 bodyCenter, WTVfxAnchor anchor)
        {
            return anchor == WTVfxAnchor.Feet ? feet : bodyCenter;
        }

        /// <summary>
        /// Server-only synchronized instantiation. Forwards the acting caster
        /// into the generic Initialize(caster, target) call without changing
        /// the core SkillEffect contract.
        /// </summary>
        public static GameObject Play(GameObject prefab, Entity caster, Entity follow,
            Vector3 position, Quaternion rotation, bool followTarget = false, bool persist = false,
            float uniformScale = 0f, bool followWeapon = false, bool anchorFeet = false)
        {
            if (prefab == null || !NetworkServer.active) return null;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            var playback = instance.GetComponent<WTSkillVfxPlayback>();
            // Attack-slash clips are authored about an order larger than
            // ordinary body marks. All gameplay material must route through
            // this single generic presenter; map/UI visuals continue using
            // their own explicit scaling paths.
            float effectiveScale = uniformScale > 0f ? uniformScale : WTVfxPresentationScale.For(prefab);
            // Instances without a playback component are scaled here directly. Components that
            // have one apply the scale themselves in ApplyTransformOptions.
            if (playback == null && effectiveScale > 0f && !Mathf.Approximately(effectiveScale, 1f))
                instance.transform.localScale = Vector3.one * effectiveScale;
            if (playback != null)
            {
                // A non-positive effective scale keeps the component's authored uniformScale and
                // the default netScale.
                if (effectiveScale > 0f)
                {
                    playback.uniformScale = effectiveScale;
                    // netScale is set before Spawn so the initial state sent to clients already
                    // carries it.
                    playback.netScale = effectiveScale;
                }
                playback.followTarget = followTarget;
                playback.followWeaponMount = followWeapon;
                playback.netFollowBody = followTarget;
                playback.netFollowWeapon = followWeapon;
                playback.anchorFeet = anchorFeet;
                playback.netAnchorFeet = anchorFeet;
                playback.persistUntilDestroyed |= persist;
                playback.Initialize(caster, follow);
            }
            // Non-networked prefabs exist only on the server, so they are destroyed after 8 s
            // unless persist is set.
            if (instance.GetComponent<NetworkIdentity>() != null)
                NetworkServer.Spawn(instance);
            else if (!persist)
                UnityEngine.Object.Destroy(instance, 8f);
            return instance;
        }

        public static GameObject PlayOnBody(GameObject prefab, Entity caster, Entity target,
            bool follow = true, WTVfxAnchor anchor = WTVfxAnchor.BodyCenter)
        {
            if (target == null) return null;
            return Play(prefab, caster, follow ? target : null, AnchorPoint(target, anchor),
                Quaternion.identity, follow, false, 0f, false, anchor == WTVfxAnchor.Feet);
        }

        public static GameObject PlayGround(GameObject prefab, Entity caster, Vector3 position,
            bool persist = false, float uniformScale = 0f)
        {
            return Play(prefab, caster, null, position, Quaternion.identity, false, persist, uniformScale);
        }

        /// <summary>
        /// Slash VFX are weapon strike presentation, not body telegraphs. Build
        /// the placement at the live weapon strike plane from the nearer
        /// center-to-center reach; face the slash toward the target: every weapon FX whose
        /// tip or V-slash opening faces -Z, so mapping that local axis onto the
        /// target direction remains valid for vertical targets. Heights and
        /// target translation are deliberately preserved.
        /// </summary>
        public static void SlashPlacement(Vector3 casterBody, Vector3 targetBody, bool hasTarget,
            Vector3 casterForward, out Vector3 position, out Quaternion rotation)
        {
            Vector3 toward = hasTarget ? targetBody - casterBody : casterForward;
            // Height is dropped so the slash faces a level direction even when the target is above
            // or below the caster.
            toward.y = 0f;
            // When the target is directly above or below, the flat direction is near zero, so the
            // caster's flat forward is used instead. If that is also degenerate, world forward is
            // used, so Normalize and LookRotation always get a usable vector.
            if (toward.sqrMagnitude < 0.0001f)
            {
                toward = casterForward; toward.y = 0f;
            }
            if (toward.sqrMagnitude < 0.0001f) toward = Vector3.forward;
            toward.Normalize();

            // Keep the self-slash nearer the strike plane, yet far enough that
            // the body/weapon collider ring cannot engulf the authored V.
            float reach = hasTarget
                ? Mathf.Clamp(Vector3.Distance(
                    new Vector3(casterBody.x, 0f, casterBody.z),
                    new Vector3(targetBody.x, 0f, targetBody.z)) * SlashMinReach, SlashMinReach, SlashMaxReach)
                : SlashMinReach * 1.5f;
            position = casterBody + toward * reach;
            rotation = Quaternion.LookRotation(toward, Vector3.up);
        }

        public static GameObject PlaySlash(GameObject prefab, Entity caster, Entity target, bool gameplayArea = false)
        {
            if (caster == null) return null;
            // A small decorative blade stream behind a normal weapon has no stat area or
            // lethal timing.  Keep the deterministic hit-event presentation, but never
            // fabricate parallel attack slashes when the player opts out.
            if (!gameplayArea && !WTCombatPresentationPolicy.DecorativeWeaponSlashes)
                return null;
            SlashPlacement(BodyCenter(caster), target != null ? BodyCenter(target) : Vector3.zero,
                target != null, caster.transform.forward, out Vector3 pos, out Quaternion rot);
            // Slash swoosh is a weapon arc, not a foot stamp. Spawn at the
            // body/weapon height along the attack direction.
            return Play(prefab, caster, null, pos, rot, false, false);
        }

        /// <summary>
        /// Spawns an untargeted ground line and lets connected clients
        /// interpolate along the same travel profile. Authoritative damage remains
        /// server-despatched and independent of presentation interpolation.
        /// </summary>
        public static GameObject PlayDash(GameObject prefab, Entity caster, Vector3 start, Vector3 end)
        {
            if (prefab == null || caster == null || !NetworkServer.active) return null;
            Vector3 direction = end - start; direction.y = 0f;
            Quaternion rotation = direction.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(direction.normalized, Vector3.up) : caster.transform.rotation;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, start, rotation);
            var playback = instance.GetComponent<WTSkillVfxPlayback>();
            if (playback != null)
            {
                playback.netTravelPath = true;
                playback.netTravelStart = start;
                playback.netTravelEnd = end;
                // Travel speed is 30 units per second, bounded to 0.12–0.45 s. For example, a
                // 6-unit dash gives 0.2 s, a 1-unit dash gives 0.12 s and a 20-unit dash gives
                // 0.45 s.
                playback.netTravelDuration = Mathf.Clamp(direction.magnitude / 30f, 0.12f, 0.45f);
                // The start is set 0.05 s ahead of server time so clients that receive the spawn
                // slightly late still see the path from near its beginning rather than partway
                // along.
                playback.netTravelStartTime = NetworkTime.time + 0.05;
            }
            if (instance.TryGetComponent<NetworkIdentity>(out _)) NetworkServer.Spawn(instance);
            else UnityEngine.Object.Destroy(instance, 8f);
            return instance;
        }

        /// <summary>Pure client presentation decision; keeps the force-override intent testable.</summary>
        public static Vector3 PresentedPoint(Vector3 current, bool followWeapon, bool followBody,
            bool hasMount, Vector3 mountPosition, bool hasBody, Vector3 bodyPosition)
        {
            // The weapon mount takes priority over the body. Each is used only when it was
            // requested and is available; otherwise the effect stays where it is.
            if (followWeapon && hasMount) return mountPosition;
            if (followBody && hasBody) return bodyPosition;
            return current;
        }

        /// <summary>Server-only cancellation for sustained ground-channel visuals.</summary>
        public static void Stop(GameObject instance)
        {
            if (instance == null) return;
            // Spawned networked instances must be despawned through the server so clients remove
            // them too. Anything else is destroyed locally.
            if (NetworkServer.active && instance.GetComponent<NetworkIdentity>() != null)
                NetworkServer.Destroy(instance);
            else
                UnityEngine.Object.Destroy(instance);
        }
    }
}
