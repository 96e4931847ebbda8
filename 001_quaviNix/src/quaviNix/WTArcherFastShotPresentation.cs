/*
 * Provides client-side cosmetic timing for archer bow shots. Arm and PresentInterrupt record a
 * pending shot per caster netId with a release time, and attach a runner component to the player.
 * That runner calls Fire or FireInterrupt every LateUpdate until the release time passes, which
 * spawns moving arrow graphics cloned from a cached arrow visual. For Quick Shot and Multi-Shot,
 * the ClientSpawned hook hides the server projectile's renderers and takes its speed. For normal
 * attacks, the projectile's graphic is held at the weapon until NoteBowRelease supplies a release
 * time, and is discarded if none arrives within 0.2 s.
 */
using System.Collections.Generic;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Quick Shot / Multi-Shot: Ursprung an der Waffe, Zielrichtung im
    /// Moment des Pfeilschusses (nicht beim Cast-Beginn), beim Fächer 5 Pfeile
    /// gleichmäßig zwischen -14° und +14° verteilt.
    /// </summary>
    public static class WTArcherFastShotPresentation
    {
        /// <summary>Normierter Release-Moment im Clip.</summary>
        public const float ReleaseNormalized = 0.64f;
        /// <summary>
        /// Flight speed in units per second for the interrupt arrow. Because LaunchAt divides
        /// distance by speed, it also sets that arrow's flight time.
        /// </summary>
        public const float InterruptArrowSpeed = 85f;
        /// <summary>
        /// With FanHalfAngle at 14, FanYaw spreads the five arrows at -14, -7, 0, 7 and 14 degrees.
        /// </summary>
        public const int FanArrowCount = 5;
        public const float FanHalfAngle = 14f;

        /// <summary>
        /// Keyed by caster netId, so each caster holds one pending shot. A new Arm overwrites the
        /// entry, and entries are never removed; TryGet ignores them once hideUntil has passed.
        /// </summary>
        private static readonly Dictionary<uint, Pending> PendingByCaster =
            new Dictionary<uint, Pending>();
        /// <summary>
        /// One interrupt per caster netId. PresentInterrupt overwrites the entry, which also clears
        /// its fired flag.
        /// </summary>
        private static readonly Dictionary<uint, InterruptPending> Interrupts =
            new Dictionary<uint, InterruptPending>();
        /// <summary>
        /// Register runs on load and again from Arm and PresentInterrupt. This flag keeps
        /// OnProjectileSpawned from being subscribed more than once.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// An inactive, hidden clone of the first arrow graphic found. SpawnArrow instantiates it,
        /// and while it is null SpawnArrow builds arrows as bare GameObjects that carry only a
        /// trail.
        /// </summary>
        private static GameObject arrowTemplate;
        /// <summary>
        /// Lazily built by StreakMaterial and shared by every trail and flash.
        /// </summary>
        private static Material streakMaterial;
        private static Material interruptArrowMaterial;

        /// <summary>
        /// Unity calls this after load. The flag turns later explicit calls into no-ops.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void Register()
        {
            if (registered) return;
            registered = true;
            ProjectileSkillEffect.ClientSpawned += OnProjectileSpawned;
        }

        /// <summary>Schuss-Verzögerung im Clip-Timing.</summary>
        public static float ReleaseDelay(float clipLength, float playbackSpeed)
        {
            // Converts the normalized release point to seconds. For example, a 1.0 s clip at speed
            // 2 gives 0.64 × 1 / 2 = 0.32 s. Clamping the speed to 0.01 keeps zero or negative
            // speeds from dividing by zero or giving a negative delay.
            return ReleaseNormalized * clipLength / Mathf.Max(0.01f, playbackSpeed);
        }

        /// <summary>Ein Fächer-Yaw (Grad), mittig 0, Seiten ±halfAngle.</summary>
        public static float FanYaw(int index, int count, float halfAngle)
        {
            // A single arrow flies straight ahead. The guard also keeps count - 1 from being zero
            // in the division below.
            if (count <= 1) return 0f;
            // t runs from 0 to 1 across the fan. Index 1 of 5 gives t = 0.25, and Lerp(-14, 14,
            // 0.25) = -7.
            float t = (float)index / (count - 1);
            return Mathf.Lerp(-halfAngle, halfAngle, t);
        }

        /// <summary>
        /// Merkt den Interrupt-Schuss zum Release-Moment vor; der Runner am
        /// Spieler feuert ihn, sobald die Verzögerung abgelaufen ist.
        /// </summary>
        public static void PresentInterrupt(Player player, float delay)
        {
            // Ensures the spawn hook is subscribed even if the load-time registration has not run
            // yet.
            Register();
            if (player == null) return;
            // Writing a fresh struct resets fired to false, so each call arms a new shot. A
            // negative delay is clamped so the release happens now.
            Interrupts[player.netId] = new InterruptPending
            {
                releaseAt = Time.time + Mathf.Max(0f, delay)
            };
            // The runner is added once per player and reused afterwards. Watch only refreshes its
            // player reference.
            WTArcherInterruptShotRunner runner =
                player.GetComponent<WTArcherInterruptShotRunner>();
            if (runner == null)
            {
                runner = player.gameObject.AddComponent<WTArcherInterruptShotRunner>();
            }
            runner.Watch(player);
        }

        /// <summary>Feuert den Interrupt-Pfeil, sobald der Release-Moment erreicht ist.</summary>
        internal static void FireInterrupt(Player player)
        {
            // Called every frame by the runner. It returns until releaseAt is reached, and returns
            // for good once fired is set, until PresentInterrupt writes a new entry.
            if (player == null || !Interrupts.TryGetValue(player.netId, out InterruptPending pending)) return;
            if (pending.fired || Time.time < pending.releaseAt) return;
            // InterruptPending is a struct, so the flag is set on a copy. Without writing it back
            // to the dictionary, a new arrow would spawn every frame.
            pending.fired = true;
            Interrupts[player.netId] = pending;

            // No armed server projectile exists to lend its graphic here, so the template is taken
            // from the skill table instead.
            EnsureArrowTemplate();
            // Shots start at the skill effect mount when it exists, otherwise at the player's
            // pivot.
            Vector3 origin = player.skills != null && player.skills.effectMount != null
                ? player.skills.effectMount.position
                : player.transform.position;
            Vector3 aim = InterruptAim(player, origin);
            Vector3 flight = aim - origin;
            // If the aim point coincides with the origin, normalizing would yield a zero vector,
            // so the player's facing is used instead.
            if (flight.sqrMagnitude < 0.0001f)
            {
                flight = player.transform.forward;
            }
            else
            {
                flight.Normalize();
            }
            // Passing the aim point sends the arrow down the LaunchAt path. That path tints it
            // silver, ends it at that point and spawns an impact flash there.
            SpawnArrow(origin, flight, InterruptArrowSpeed, aim);
        }

        /// <summary>Zielpunkt: Collider-Mitte des Ziels, sonst Zielposition + 1,1 m, ohne Ziel 12 m voraus.</summary>
        private static Vector3 InterruptAim(Player player, Vector3 origin)
        {
            // Without a target the arrow aims 12 m straight ahead. At 85 units per second that
            // flight takes about 0.14 s.
            if (player.target == null)
            {
                return origin + player.transform.forward * 12f;
            }
            // Aiming at the collider's bounds center hits the body's middle rather than its feet.
            // The 1.1 m lift approximates that when no collider is available.
            if (player.target.collider != null)
            {
                return player.target.collider.bounds.center;
            }
            return player.target.transform.position + Vector3.up * 1.1f;
        }

        private static void EnsureArrowTemplate()
        {
            // This does nothing once a template exists, or while the skill table is still null.
            if (arrowTemplate != null || ScriptableSkill.All == null) return;
            foreach (ScriptableSkill skill in ScriptableSkill.All.Values)
            {
                TargetProjectileSkill candidate = skill as TargetProjectileSkill;
                // The first TargetProjectileSkill whose projectile prefab is named "Arrow" and has
                // a child supplies that child as the visual. When several match, dictionary
                // enumeration order decides which one is used.
                if (candidate == null || candidate.projectile == null || candidate.projectile.name != "Arrow") continue;
                if (candidate.projectile.transform.childCount == 0) continue;
                CacheArrowVisual(candidate.projectile.transform.GetChild(0).gameObject);
                break;
            }
        }

        /// <summary>
        /// Merkt Quick Shot / Multi-Shot zum Release-Moment vor; das Server-
        /// Projektil wird bis kurz nach dem Release unsichtbar geschaltet und
        /// der Runner am Spieler feuert den sichtbaren Schuss.
        /// </summary>
        public static void Arm(Player player, string skillName, float delay)
        {
            Register();
            if (player == null) return;
            // Any other skill name records nothing, so no runner is added.
            if (skillName != "Quick Shot" && skillName != "Multi-Shot") return;

            // For example, a delay of 0.32 s at time 10 gives releaseAt 10.32 and hideUntil 10.57.
            // Speed 35 stays in use only if no matching projectile spawns to replace it.
            float releaseAt = Time.time + Mathf.Max(0f, delay);
            PendingByCaster[player.netId] = new Pending
            {
                releaseAt = releaseAt,
                hideUntil = releaseAt + 0.25f,
                fan = skillName == "Multi-Shot",
                speed = 35f
            };
            WTArcherFastShotRunner runner =
                player.GetComponent<WTArcherFastShotRunner>();
            if (runner == null)
            {
                runner = player.gameObject.AddComponent<WTArcherFastShotRunner>();
            }
            runner.Watch(player);
        }

        /// <summary>
        /// Lets the normal-attack hook leave alone projectiles that an armed fast shot is already
        /// hiding.
        /// </summary>
        public static bool OwnsIncomingProjectile(ProjectileSkillEffect effect)
        {
            return TryGet(effect, out _);
        }

        /// <summary>
        /// The matched server projectile lends its speed and its first child as the arrow template.
        /// Then every renderer on it, inactive ones included, is disabled so that only the cosmetic
        /// arrows fire at release.
        /// </summary>
        private static void OnProjectileSpawned(ProjectileSkillEffect effect)
        {
            if (!TryGet(effect, out Pending pending)) return;
            // The speed is clamped to at least 1 and written back because Pending is a struct
            // copy.
            pending.speed = Mathf.Max(1f, effect.speed);
            PendingByCaster[effect.Networkcaster.netId] = pending;

            if (effect.transform.childCount > 0)
            {
                CacheArrowVisual(effect.transform.GetChild(0).gameObject);
            }
            foreach (Renderer renderer in effect.GetComponentsInChildren<Renderer>(true))
            {
                // The trail is cleared before it is disabled so that no already-drawn segment can
                // reappear.
                if (renderer is TrailRenderer trail) trail.Clear();
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Matching uses only the caster and the clock. Any projectile from that caster spawned up
        /// to hideUntil counts, including ones spawned before release. pending is set to default
        /// first because the out parameter must be assigned on every return.
        /// </summary>
        private static bool TryGet(ProjectileSkillEffect effect, out Pending pending)
        {
            pending = default;
            if (effect == null || effect.Networkcaster == null) return false;
            if (!PendingByCaster.TryGetValue(effect.Networkcaster.netId, out pending)) return false;
            return Time.time <= pending.hideUntil;
        }

        private static void CacheArrowVisual(GameObject visual)
        {
            // The template is taken once; later visuals are ignored. The clone is inactive and
            // uses HideAndDontSave, so it is neither drawn nor saved.
            if (arrowTemplate != null || visual == null) return;
            arrowTemplate = Object.Instantiate(visual);
            arrowTemplate.name = "WT_FastShotArrowTemplate";
            arrowTemplate.SetActive(false);
            arrowTemplate.hideFlags = HideFlags.HideAndDontSave;
        }

        /// <summary>Feuert den ursprünglichen Schuss am gehaltenen Release-Moment.</summary>
        internal static void Fire(Player player)
        {
            // Uses the same once-only pattern as FireInterrupt. The struct is written back after
            // fired is set so that the shot fires a single time.
            if (player == null || !PendingByCaster.TryGetValue(player.netId, out Pending pending)) return;
            if (pending.fired || Time.time < pending.releaseAt) return;
            pending.fired = true;
            PendingByCaster[player.netId] = pending;

            Vector3 origin = player.skills != null && player.skills.effectMount != null
                ? player.skills.effectMount.position
                : player.transform.position;
            // The direction is taken at the moment of release, not when the cast was armed.
            Vector3 direction = FiringDirection(player, pending.fan);
            // A full-size muzzle flash plays at the origin, facing the shot.
            SpawnFlash(origin, direction, 1f, 0.4f);

            // Multi-Shot spawns five arrows at FanYaw angles around the facing. Quick Shot spawns
            // one arrow with zero yaw.
            int count = pending.fan ? FanArrowCount : 1;
            for (int i = 0; i < count; i++)
            {
                // Rotating about world up turns the flat direction sideways, so fan arrows stay
                // horizontal.
                Vector3 arrowDirection = Quaternion.AngleAxis(
                    pending.fan ? FanYaw(i, count, FanHalfAngle) : 0f, Vector3.up) * direction;
                SpawnArrow(origin, arrowDirection, pending.speed);
            }
        }

        /// <summary>Zielrichtung im Schuss-Moment, horizontal.</summary>
        private static Vector3 FiringDirection(Player player, bool fan)
        {
            // The facing is flattened onto the ground plane. If the player faces straight up or
            // down, world forward is used instead.
            Vector3 fallback = player.transform.forward;
            fallback.y = 0f;
            if (fallback.sqrMagnitude < 0.0001f) fallback = Vector3.forward;
            fallback.Normalize();

            // Der Fächer folgt der Blickrichtung des Spielers.
            if (fan || player.target == null) return fallback;
            // Only the horizontal direction matters here, so the target's pivot is used rather
            // than its collider center.
            Vector3 toTarget = player.target.transform.position - player.transform.position;
            toTarget.y = 0f;
            return toTarget.sqrMagnitude < 0.0001f ? fallback : toTarget.normalized;
        }

        private static void SpawnArrow(Vector3 origin, Vector3 direction, float speed, Vector3? impactPoint = null)
        {
            // A template clone is inactive and carries the template's hide flags, so both are
            // reset below. Without a template, only the trail makes the arrow visible.
            GameObject arrow = arrowTemplate != null
                ? Object.Instantiate(arrowTemplate, origin, Quaternion.LookRotation(direction, Vector3.up))
                : new GameObject("WT_FastShotArrow");
            arrow.SetActive(true);
            arrow.name = "WT_FastShotArrow";
            arrow.hideFlags = HideFlags.None;
            // Only interrupt arrows have an impact point, and only those get the silver material.
            if (impactPoint.HasValue) TintInterruptArrow(arrow);
            // Colliders are removed so that the cosmetic arrow cannot collide with or trigger
            // anything.
            foreach (Collider colliderComponent in arrow.GetComponentsInChildren<Collider>(true))
            {
                Object.Destroy(colliderComponent);
            }

            // Adds a very short streak of 0.045 s whose width tapers from 0.028 to 0 and whose
            // alpha fades from 0.7 to 0.
            TrailRenderer trail = arrow.AddComponent<TrailRenderer>();
            trail.sharedMaterial = StreakMaterial();
            trail.time = 0.045f;
            trail.minVertexDistance = 0.04f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.numCapVertices = 4;
            trail.numCornerVertices = 2;
            trail.textureMode = LineTextureMode.Stretch;
            trail.alignment = LineAlignment.View;
            trail.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.028f), new Keyframe(0.4f, 0.012f), new Keyframe(1f, 0f));
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(new Color(0.97f, 0.99f, 1f), 0f), new GradientColorKey(new Color(0.7f, 0.82f, 1f), 1f) },
                new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = gradient;
            trail.Clear();

            WTArcherFastShotArrow mover = arrow.AddComponent<WTArcherFastShotArrow>();
            // An aimed flight ends at the point with an impact flash. An unaimed flight simply
            // expires after 0.5 s.
            if (impactPoint.HasValue) mover.LaunchAt(direction, speed, impactPoint.Value);
            else mover.Launch(direction, speed);
        }

        internal static void SpawnImpact(Vector3 point)
        {
            // Impacts get a smaller burst: a size scale of 0.35, a screen-size cap of 0.02, and
            // facing up.
            SpawnFlash(point, Vector3.up, 0.35f, 0.02f);
        }

        /// <summary>Kompakter Partikel-Burst.</summary>
        private static void SpawnFlash(Vector3 origin, Vector3 forward, float sizeScale, float maxScreenSize = 0.4f)
        {
            GameObject flashObject = new GameObject("WT_FastShotFlash");
            flashObject.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(forward, Vector3.up));
            ParticleSystem flash = flashObject.AddComponent<ParticleSystem>();
            // AddComponent can leave the system playing. Unity rejects duration changes while a
            // system plays, so it is stopped and cleared before configuring.
            flash.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = flash.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.2f;
            main.startLifetime = 0.14f;
            main.startSpeed = 0.35f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f * sizeScale, 0.14f * sizeScale);
            main.startColor = new Color(0.95f, 0.98f, 1f, 0.85f);
            main.maxParticles = 16;
            ParticleSystem.EmissionModule emission = flash.emission;
            emission.rateOverTime = 0f;
            // Burst size scales with sizeScale. At 1 it emits 10 particles; at 0.35,
            // RoundToInt(3.5) = 4 meets the floor of 4. maxParticles caps it at 16.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Max(4, Mathf.RoundToInt(10f * sizeScale))) });
            ParticleSystem.ShapeModule shape = flash.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.05f;
            ParticleSystemRenderer renderer = flash.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = StreakMaterial();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.maxParticleSize = maxScreenSize;
            flash.Play();
            // The object is destroyed after 0.4 s, which outlasts the 0.2 s duration plus the 0.14
            // s particle lifetime.
            Object.Destroy(flashObject, 0.4f);
        }

        private static void TintInterruptArrow(GameObject arrow)
        {
            Material material = InterruptArrowMaterial();
            foreach (Renderer renderer in arrow.GetComponentsInChildren<Renderer>(true))
            {
                // Trail renderers are skipped so that they keep the streak material.
                if (!(renderer is TrailRenderer)) renderer.sharedMaterial = material;
            }
        }

        /// <summary>Eine weiße Metallisierung ergibt den silbernen Bogenpfeil, ohne Asset zu ändern.</summary>
        private static Material InterruptArrowMaterial()
        {
            if (interruptArrowMaterial != null) return interruptArrowMaterial;
            // Tries URP Lit, then Simple Lit, then Sprites/Default. The property checks let
            // whichever shader loads accept only the settings it has.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Simple Lit");
            interruptArrowMaterial = new Material(shader != null ? shader : Shader.Find("Sprites/Default"));
            Color silver = new Color(0.78f, 0.88f, 1f, 1f);
            if (interruptArrowMaterial.HasProperty("_BaseColor")) interruptArrowMaterial.SetColor("_BaseColor", silver);
            if (interruptArrowMaterial.HasProperty("_Color")) interruptArrowMaterial.SetColor("_Color", silver);
            if (interruptArrowMaterial.HasProperty("_Metallic")) interruptArrowMaterial.SetFloat("_Metallic", 0.9f);
            if (interruptArrowMaterial.HasProperty("_Smoothness")) interruptArrowMaterial.SetFloat("_Smoothness", 0.72f);
            return interruptArrowMaterial;
        }

        private static Material StreakMaterial()
        {
            // Built once, then shared by every trail and flash particle.
            if (streakMaterial != null) return streakMaterial;
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            streakMaterial = new Material(shader);
            Texture2D glow = new Texture2D(16, 16, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            // Each pixel gets a radial alpha falloff. With center 7.5, the pixel at (7, 7) has d²
            // ≈ 0.009 and alpha ≈ 0.98, while corner pixel (0, 0) has d² = 2 and alpha = exp(-4.4)
            // ≈ 0.012.
            const float center = 7.5f;
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    float alpha = Mathf.Clamp01(Mathf.Exp(-(dx * dx + dy * dy) * 2.2f));
                    glow.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            // Uploads the texture and drops its CPU copy, which is why the pixels cannot be edited
            // afterwards.
            glow.Apply(false, true);
            if (streakMaterial.HasProperty("_BaseMap")) streakMaterial.SetTexture("_BaseMap", glow);
            if (streakMaterial.HasProperty("_MainTex")) streakMaterial.SetTexture("_MainTex", glow);
            // SrcAlpha with One gives additive blending. With ZWrite off and queue 3000, streaks
            // render as transparent glow.
            streakMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            streakMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            streakMaterial.SetInt("_ZWrite", 0);
            streakMaterial.renderQueue = 3000;
            return streakMaterial;
        }

        private struct InterruptPending
        {
            public float releaseAt;
            public bool fired;
        }

        /// <summary>
        /// releaseAt and fired control Fire. hideUntil bounds the window in which projectiles are
        /// hidden. speed starts at 35 until a spawned projectile replaces it.
        /// </summary>
        private struct Pending
        {
            public float releaseAt;
            public float hideUntil;
            public bool fan;
            public bool fired;
            public float speed;
        }
    }

    /// <summary>Hält den Interrupt-Bogenschuss bis zum Release-Moment.</summary>
    internal sealed class WTArcherInterruptShotRunner : MonoBehaviour
    {
        private Player player;

        public void Watch(Player owner) { player = owner; }

        /// <summary>
        /// Runs every frame for the rest of the component's life. After the shot has fired,
        /// FireInterrupt just returns. If Watch has not been called, the Player on the same object
        /// is used.
        /// </summary>
        private void LateUpdate()
        {
            if (player == null) player = GetComponent<Player>();
            WTArcherFastShotPresentation.FireInterrupt(player);
        }
    }

    /// <summary>Hält den Schuss von Quick Shot / Multi-Shot bis zum Release-Moment.</summary>
    internal sealed class WTArcherFastShotRunner : MonoBehaviour
    {
        private Player player;

        public void Watch(Player owner) { player = owner; }

        /// <summary>
        /// Same per-frame polling as the interrupt runner, but for Quick Shot and Multi-Shot.
        /// </summary>
        private void LateUpdate()
        {
            if (player == null) player = GetComponent<Player>();
            WTArcherFastShotPresentation.Fire(player);
        }
    }

    /// <summary>Bewegt die modellierte Grafik mit fixer Grafikrichtung (kein Rückwärtsflug).</summary>
    internal sealed class WTArcherFastShotArrow : MonoBehaviour
    {
        private Vector3 direction;
        private float speed;
        /// <summary>
        /// Seconds of flight left. Once it reaches zero the arrow is destroyed, which bounds every
        /// flight.
        /// </summary>
        private float remaining;
        private Vector3 impactPoint;
        private bool aimed;

        public void Launch(Vector3 flightDirection, float flightSpeed)
        {
            // A zero direction falls back to world forward, and speed has a floor of 1. An unaimed
            // arrow lives for 0.5 s. The rotation is set only here, so the graphic never turns
            // during flight.
            direction = flightDirection.sqrMagnitude > 0.0001f ? flightDirection.normalized : Vector3.forward;
            speed = Mathf.Max(1f, flightSpeed);
            remaining = 0.5f;
            aimed = false;
            transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
        }

        /// <summary>
        /// Fliegt bis zum Aufschlagpunkt; die Flugzeit entspricht dem Weg
        /// bei der gegebenen Geschwindigkeit.
        /// </summary>
        public void LaunchAt(Vector3 flightDirection, float flightSpeed, Vector3 point)
        {
            // Launch must run first because it resets aimed and remaining. Remaining is then
            // recomputed from distance; for example, 17 m at 85 gives 0.2 s.
            Launch(flightDirection, flightSpeed);
            impactPoint = point;
            aimed = true;
            remaining = Vector3.Distance(transform.position, point) / speed;
        }

        private void Update()
        {
            // Within one frame's step of the impact point, the arrow snaps onto it, flashes and is
            // destroyed, so it never overshoots.
            float step = speed * Time.deltaTime;
            if (aimed)
            {
                float toGo = (impactPoint - transform.position).magnitude;
                if (toGo <= step)
                {
                    transform.position = impactPoint;
                    WTArcherFastShotPresentation.SpawnImpact(impactPoint);
                    Destroy(gameObject);
                    return;
                }
            }
            // Movement follows the fixed launch direction and is not steered toward impactPoint.
            // If the two diverge, the timer ends the flight and the flash appears wherever the
            // arrow is.
            transform.position += direction * step;
            remaining -= Time.deltaTime;
            if (remaining <= 0f)
            {
                if (aimed) WTArcherFastShotPresentation.SpawnImpact(transform.position);
                Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// Timing des Pfeils beim normalen Bogenangriff des Bogenschützen.
    /// </summary>
    public static class WTArcherNormalAttackArrowTiming
    {
        /// <summary>Release-Moment des Normalangriffsclips (0,6 × Clip).</summary>
        public const float ReleaseNormalized = 0.6f;

        /// <summary>
        /// One pending release time per player netId. A later note overwrites an earlier one that
        /// was not consumed.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<uint, float> ReleaseAt =
            new System.Collections.Generic.Dictionary<uint, float>();

        [UnityEngine.RuntimeInitializeOnLoadMethod]
        private static void Register()
        {
            // Removing before adding keeps the handler subscribed once, even if Register runs more
            // than once.
            ProjectileSkillEffect.ClientSpawned -= OnProjectileSpawned;
            ProjectileSkillEffect.ClientSpawned += OnProjectileSpawned;
        }

        /// <summary>
        /// For example, a 1.2 s clip at speed 1 gives 0.6 × 1.2 = 0.72 s.
        /// </summary>
        public static float ReleaseDelay(float clipLength, float playbackSpeed)
        {
            return ReleaseNormalized * clipLength / UnityEngine.Mathf.Max(0.01f, playbackSpeed);
        }

        /// <summary>Jeder Bogen-Clip meldet den nächsten Schuss seines Spielers.</summary>
        public static void NoteBowRelease(Player player, UnityEngine.AnimationClip clip, float playbackSpeed)
        {
            // Only an Archer specialization with a scout bow equipped records a release.
            if (player == null || clip == null || !IsArcherBow(player)) return;
            ReleaseAt[player.netId] = UnityEngine.Time.time + ReleaseDelay(clip.length, playbackSpeed);
        }

        /// <summary>
        /// Single-use: removing the entry means each held arrow needs a note of its own.
        /// </summary>
        public static bool TryConsume(uint netId, out float releaseAt)
        {
            if (!ReleaseAt.TryGetValue(netId, out releaseAt)) return false;
            ReleaseAt.Remove(netId);
            return true;
        }

        private static void OnProjectileSpawned(ProjectileSkillEffect effect)
        {
            // Non-player casters fail the cast and are therefore ignored.
            if (effect == null || !IsArcherBow(effect.Networkcaster as Player)) return;
            // Projektile mit eigenem Archer-VFX oder Quick/Multi-Shot bleiben unverändert.
            if (effect.GetComponentInChildren<WTArcherProjectileVfx>(true) != null) return;
            if (WTArcherFastShotPresentation.OwnsIncomingProjectile(effect)) return;
            WTArcherNormalAttackArrowVisual.Begin(effect);
        }

        private static bool IsArcherBow(Player player)
        {
            return player != null && player.specialization == SpecializationId.Archer &&
                player.equipment != null &&
                player.equipment.GetEquippedWeaponCategory() == "WeaponScoutBow";
        }
    }

    /// <summary>
    /// Löst die Grafik des gespawnten Projektils ab und hält sie an der Waffe,
    /// bis der Release-Moment erreicht ist; danach fliegt sie zum Ziel.
    /// Meldet der Clip keinen Release rechtzeitig, verschwindet die Grafik.
    /// Bekommt das Projektil ein eigenes VFX, kehrt die Grafik zurück.
    /// </summary>
    internal sealed class WTArcherNormalAttackArrowVisual : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Seconds after spawn that a held arrow waits for a release note before its graphic is
        /// discarded.
        /// </summary>
        private const float NoteWait = 0.2f;
        private ProjectileSkillEffect effect;
        private Player caster;
        private Entity target;
        private UnityEngine.Transform mount;
        private UnityEngine.Transform visual;
        private UnityEngine.TrailRenderer trail;
        /// <summary>
        /// The child's original local pose, kept so RestoreToProjectile can put the graphic back
        /// unchanged.
        /// </summary>
        private UnityEngine.Vector3 visualLocalPosition;
        private UnityEngine.Quaternion visualLocalRotation;
        private UnityEngine.Vector3 visualLocalScale;
        private float spawnedAt;
        private float releaseAt;
        private float speed;
        private UnityEngine.Vector3 goal;
        /// <summary>
        /// committed means a release time has been obtained. launched means the hold at the mount
        /// has ended.
        /// </summary>
        private bool committed;
        private bool launched;

        public static void Begin(ProjectileSkillEffect source)
        {
            // A projectile without a child has no graphic to take over. Its trail is cleared and
            // disabled so it does not draw the server path.
            if (source == null || source.transform.childCount == 0) return;
            UnityEngine.TrailRenderer projectileTrail = source.GetComponent<UnityEngine.TrailRenderer>();
            if (projectileTrail != null)
            {
                projectileTrail.Clear();
                projectileTrail.enabled = false;
            }

            UnityEngine.Transform t = source.transform.GetChild(0);
            UnityEngine.Vector3 localPosition = t.localPosition;
            UnityEngine.Quaternion localRotation = t.localRotation;
            UnityEngine.Vector3 localScale = t.localScale;
            UnityEngine.GameObject obj = new UnityEngine.GameObject("WT_NAArrowVisual");
            obj.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            // Reparenting while keeping the world pose moves the graphic under the new holder. The
            // server projectile goes on flying without it.
            t.SetParent(obj.transform, true);

            WTArcherNormalAttackArrowVisual visual = obj.AddComponent<WTArcherNormalAttackArrowVisual>();
            visual.effect = source;
            visual.caster = source.Networkcaster as Player;
            visual.target = source.Networktarget;
            // Server-Flugtempo des Projektils.
            visual.speed = UnityEngine.Mathf.Max(1f, source.speed);
            visual.spawnedAt = UnityEngine.Time.time;
            visual.trail = projectileTrail;
            visual.visual = t;
            visual.visualLocalPosition = localPosition;
            visual.visualLocalRotation = localRotation;
            visual.visualLocalScale = localScale;
            // The graphic is placed at the weapon right away, so it is never drawn at the spawn
            // point.
            visual.FollowMount();
        }

        private void LateUpdate()
        {
            // Checked every frame. As soon as the projectile gets its own archer VFX, the graphic
            // is handed back.
            if (effect != null && effect.GetComponentInChildren<WTArcherProjectileVfx>(true) != null)
            {
                RestoreToProjectile();
                return;
            }

            if (!committed)
            {
                // A caster of null looks up netId 0. A note recorded before the projectile spawned
                // is consumed here as well.
                if (WTArcherNormalAttackArrowTiming.TryConsume(
                        caster != null ? caster.netId : 0, out releaseAt))
                {
                    committed = true;
                }
                else if (UnityEngine.Time.time > spawnedAt + NoteWait)
                {
                    Destroy(gameObject);
                    return;
                }
            }

            if (!launched)
            {
                FollowMount();
                // The arrow is held at the mount until releaseAt. If that time has already passed,
                // it launches this same frame.
                if (committed && UnityEngine.Time.time >= releaseAt) Launch();
                return;
            }

            // The goal follows a moving target's collider. Once the target is lost, the last goal
            // is kept.
            if (target != null && target.collider != null) goal = target.collider.bounds.center;
            // MoveTowards never overshoots, so the arrow reaches the goal exactly.
            base.transform.position = UnityEngine.Vector3.MoveTowards(
                base.transform.position, goal, speed * UnityEngine.Time.deltaTime);
            UnityEngine.Vector3 toGoal = goal - base.transform.position;
            if (toGoal.sqrMagnitude > 0.0001f)
            {
                base.transform.rotation = UnityEngine.Quaternion.LookRotation(toGoal.normalized, UnityEngine.Vector3.up);
            }
            // Am Ziel verschwindet nur die Grafik.
            if (toGoal.sqrMagnitude <= 0.0025f) Destroy(gameObject);
        }

        private void FollowMount()
        {
            // The mount is re-read on each call, and the last known mount is reused if the caster
            // loses it. Without any mount, the holder stays where it is.
            if (caster != null && caster.skills != null && caster.skills.effectMount != null) mount = caster.skills.effectMount;
            if (mount == null) return;
            // Aims at the target's collider center, otherwise along the caster's facing, otherwise
            // keeps the current rotation.
            UnityEngine.Vector3 forward = base.transform.forward;
            if (target != null && target.collider != null)
            {
                UnityEngine.Vector3 toTarget = target.collider.bounds.center - mount.position;
                if (toTarget.sqrMagnitude > 0.0001f) forward = toTarget.normalized;
            }
            else if (caster != null && caster.transform.forward.sqrMagnitude > 0.0001f)
            {
                forward = caster.transform.forward;
            }
            base.transform.SetPositionAndRotation(mount.position, UnityEngine.Quaternion.LookRotation(forward, UnityEngine.Vector3.up));
        }

        private void Launch()
        {
            launched = true;
            // Without a target, the goal is 8 m along the facing that FollowMount last set.
            goal = target != null && target.collider != null
                ? target.collider.bounds.center
                : base.transform.position + base.transform.forward * 8f;
        }

        private void RestoreToProjectile()
        {
            if (visual != null && effect != null)
            {
                // Parenting without keeping the world pose, then restoring the saved local values,
                // returns the graphic to its exact original placement before the holder is
                // destroyed.
                visual.SetParent(effect.transform, false);
                visual.localPosition = visualLocalPosition;
                visual.localRotation = visualLocalRotation;
                visual.localScale = visualLocalScale;
                visual = null;
            }

            if (trail != null)
            {
                trail.Clear();
                trail.enabled = true;
            }
            Destroy(gameObject);
        }
    }
}
