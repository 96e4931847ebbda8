/*
 * Adds client-side visuals to arrow projectiles by pairing two events that can arrive in either
 * order: a skill release recorded per caster netId, and a projectile spawn callback that queues
 * the projectile. Match pairs each pending projectile with its caster's release if the release is
 * at most 1.25 seconds old. A matched projectile gets a child object holding this component, which
 * builds a trail, three particle streaks forming a chevron under one roll pivot, and a spark
 * emitter. The two textures are generated once and shared by every instance, while each instance
 * owns its two materials and destroys them with itself. LateUpdate rolls the chevron pivot about
 * the flight axis every frame.
 */
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;

namespace quaviNix
{
    // Moving weapon FX for WT Archer's two arrow skills, attached to the
    // projectile the server spawns. Titan Arrow gets wider gold/white chevron
    // streaks, Aimed Shot tighter silver/blue ones. Both are server-driven:
    // the caster shows on every client, so the releasing client applies these.
    public sealed class WTArcherProjectileVfx : MonoBehaviour
    {
        /// <summary>
        /// One slot per caster netId, so a newer release from the same caster overwrites the older
        /// one. An entry leaves only when Match pairs it or finds it older than 1.25 s.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<uint, Release> Releases =
            new System.Collections.Generic.Dictionary<uint, Release>();
        /// <summary>
        /// Projectiles spawned but not yet paired. An entry leaves only when it is matched or when
        /// it is destroyed and reads as null.
        /// </summary>
        static readonly System.Collections.Generic.List<ProjectileSkillEffect> Pending =
            new System.Collections.Generic.List<ProjectileSkillEffect>();

        struct Release { public float time; public bool titan; }

        /// <summary>
        /// Register runs both at scene load and from NotifyRelease, so this flag keeps the spawn
        /// handler from being subscribed twice.
        /// </summary>
        static bool registered;
        Material trailMaterial;
        Material orbMaterial;
        Transform chevronPivot;

        static Texture2D softStreak;
        static Texture2D softOrb;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Register()
        {
            if (registered) return;
            registered = true;
            ProjectileSkillEffect.ClientSpawned += OnProjectileSpawned;
        }

        // Root callbacks can arrive before or after the projectile object spawns.
        // Holding both sides briefly avoids coupling the visual to either order.
        public static void NotifyRelease(Entity caster, string skillName)
        {
            // Calling Register here ensures the spawn hook exists even if the load-time call has
            // not run yet. The flag makes repeat calls cost nothing.
            Register();
            if (caster == null) return;
            if (skillName != "Titan Arrow" &&
                skillName != "Aimed Shot") return;
            // Only the latest release per caster counts, so its skill decides the style.
            Releases[caster.netId] = new Release
            {
                time = Time.time,
                titan = skillName == "Titan Arrow"
            };
            // If the projectile spawned first, it is already in Pending and is paired here.
            Match();
        }

        static void OnProjectileSpawned(ProjectileSkillEffect effect)
        {
            if (effect == null) return;
            // A projectile whose release has not arrived waits in Pending. If no release ever
            // arrives, it stays there until it is destroyed.
            Pending.Add(effect);
            Match();
        }

        static void Match()
        {
            float now = Time.time;
            // Iterating backwards keeps RemoveAt from skipping entries. It also means that when
            // several pending projectiles share a caster, the most recently added one takes the
            // release.
            for (int i = Pending.Count - 1; i >= 0; --i)
            {
                ProjectileSkillEffect effect = Pending[i];
                if (effect == null) { Pending.RemoveAt(i); continue; }
                Entity caster = effect.Networkcaster;
                // The caster may not be assigned yet, so the entry stays pending for a later
                // Match.
                if (caster == null) continue;
                Release release;
                if (!Releases.TryGetValue(caster.netId, out release)) continue;
                // Example: a release at 10.0 s checked at 11.3 s is 1.3 s old, which exceeds 1.25,
                // so it is dropped. The projectile stays pending.
                if (now - release.time > 1.25f) { Releases.Remove(caster.netId); continue; }
                Pending.RemoveAt(i);
                // Consuming the release means one release decorates at most one projectile.
                Releases.Remove(caster.netId);
                Attach(effect, release.titan);
            }
        }

        static void Attach(ProjectileSkillEffect effect, bool titan)
        {
            // Never attach a second copy to the same projectile.
            if (effect.GetComponentInChildren<WTArcherProjectileVfx>(true) != null) return;
            GameObject root = new GameObject("WT_ArcherProjectileVfx");
            // Passing false keeps local values, so the root sits at the projectile origin facing
            // its forward and moves with it.
            root.transform.SetParent(effect.transform, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.AddComponent<WTArcherProjectileVfx>().Build(titan);
        }

        void Build(bool titan)
        {
            // hot is the near-white core colour and body the tint: gold for Titan Arrow, pale blue
            // for Aimed Shot.
            Color hot = titan ? new Color(1.00f, 0.98f, 0.92f, 1f) : new Color(0.97f, 0.99f, 1.00f, 1f);
            Color body = titan ? new Color(1.00f, 0.72f, 0.18f, 1f) : new Color(0.72f, 0.84f, 1.00f, 1f);

            // Materials are per instance and are freed in OnDestroy. The textures are static and
            // shared.
            trailMaterial = CreateMaterial(SoftStreak());
            orbMaterial = CreateMaterial(SoftOrb());

            // Trail anchors directly on the arrow. It is additive and narrow, so
            // it reads as momentum instead of becoming a solid sword ribbon.
            TrailRenderer trail = gameObject.AddComponent<TrailRenderer>();
            trail.sharedMaterial = trailMaterial;
            trail.time = titan ? 0.09f : 0.055f;
            trail.minVertexDistance = 0.05f;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.numCapVertices = 4;
            trail.numCornerVertices = 2;
            trail.textureMode = LineTextureMode.Stretch;
            trail.alignment = LineAlignment.View;
            trail.widthMultiplier = 1.0f;
            // The width tapers from head to tail. For Titan it is 0.16 at the head, 0.07 at 35% of
            // the length, and 0 at the end.
            trail.widthCurve = new AnimationCurve(
                new Keyframe(0f, titan ? 0.16f : 0.07f),
                new Keyframe(0.35f, titan ? 0.07f : 0.03f),
                new Keyframe(1f, 0f));
            // Colour goes from hot at the head to body at the tail. Alpha falls from 0.95 (Titan)
            // or 0.75 to zero.
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(hot, 0f), new GradientColorKey(body, 1f) },
                new[] { new GradientAlphaKey(titan ? 0.95f : 0.75f, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = gradient;
            trail.Clear();

            // Chevron head: two arms converging on the tip plus a bright spine,
            // all under one pivot that rolls toward the camera.
            GameObject pivot = new GameObject("ChevronRoll");
            pivot.transform.SetParent(transform, false);
            chevronPivot = pivot.transform;
            // The arms form a V in the pivot's XZ plane pointing along +Z. For Titan, each arm
            // runs from (±0.42, 0, -0.08) to the tip at (0, 0, 0.62).
            float tipZ = titan ? 0.62f : 0.40f;
            float tailZ = titan ? -0.08f : -0.04f;
            float halfSpan = titan ? 0.42f : 0.26f;
            Vector3 tip = new Vector3(0f, 0f, tipZ);
            float armRate = titan ? 42f : 26f;
            float armLength = titan ? 2.15f : 1.5f;
            CreateChevronArm(chevronPivot, "ChevronLeft", new Vector3(-halfSpan, 0f, tailZ), tip,
                titan ? 0.14f : 0.08f, titan ? 0.28f : 0.15f, armRate, titan ? 18 : 12, armLength,
                trailMaterial, body, hot, titan ? 0.78f : 0.62f);
            CreateChevronArm(chevronPivot, "ChevronRight", new Vector3(halfSpan, 0f, tailZ), tip,
                titan ? 0.14f : 0.08f, titan ? 0.28f : 0.15f, armRate, titan ? 18 : 12, armLength,
                trailMaterial, body, hot, titan ? 0.78f : 0.62f);
            // The spine stops short of the tip. For Titan it runs from z 0.04 to 0.62 × 0.92 =
            // 0.5704.
            CreateChevronArm(chevronPivot, "ChevronSpine", new Vector3(0f, 0f, titan ? 0.04f : 0.02f),
                new Vector3(0f, 0f, tipZ * 0.92f),
                titan ? 0.08f : 0.05f, titan ? 0.16f : 0.09f, titan ? 28f : 16f, titan ? 12 : 8,
                titan ? 1.7f : 1.25f, trailMaterial, hot, hot, titan ? 0.95f : 0.8f);

            // Compact speed sparks trailing the silhouette.
            ParticleSystem sparks = CreateParticles(transform, "Sparks",
                titan ? 0.08f : 0.045f, titan ? 0.08f : 0.045f,
                0.20f, titan ? 1.40f : 0.70f, titan ? 14f : 6f, 18, orbMaterial, new Vector3(0, 0, -0.12f), 0.04f);
            Tint(sparks, hot, body, titan ? 0.9f : 0.7f);
            // The 180° yaw makes the cone, which emits along its local +Z, spray backward relative
            // to flight.
            sparks.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            ParticleSystem.MainModule smain = sparks.main;
            // World simulation overrides the Local space set in CreateParticles, so emitted sparks
            // stay behind as the arrow moves instead of travelling with it.
            smain.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.ShapeModule sshape = sparks.shape;
            sshape.shapeType = ParticleSystemShapeType.Cone;
            sshape.angle = 16f;
            sshape.radius = 0.04f;

            // No standalone ball: the chevron IS the shot's readable head.
            FaceChevronToCamera();
        }

        void LateUpdate()
        {
            FaceChevronToCamera();
        }

        void FaceChevronToCamera()
        {
            if (chevronPivot == null) return;
            Camera camera = Camera.main;
            if (camera == null) return;
            Vector3 arrowAxis = transform.forward;
            // Spin around the actual flight axis, not always around world Z. This
            // keeps the arrow's pointing direction fixed while the plane containing
            // the chevron turns toward the camera.
            Vector3 camUp = Vector3.ProjectOnPlane(camera.transform.up, arrowAxis);
            // When the camera's up is almost parallel to the flight axis, the projection nearly
            // vanishes, so camera right is used instead. If both vanish, the last roll is kept.
            if (camUp.sqrMagnitude < 0.0001f)
                camUp = Vector3.ProjectOnPlane(camera.transform.right, arrowAxis);
            if (camUp.sqrMagnitude < 0.0001f) return;
            // The roll is the angle of camUp measured from the arrow's right toward its up.
            // Example: camUp equal to transform.up gives atan2(1, 0) = 90°. Rotating by that angle
            // about local Z turns the pivot's X axis onto camUp, so the arms' plane contains both
            // the flight axis and camUp.
            float roll = Mathf.Atan2(Vector3.Dot(camUp, transform.up),
                                     Vector3.Dot(camUp, transform.right)) * Mathf.Rad2Deg;
            chevronPivot.localRotation = Quaternion.AngleAxis(roll, Vector3.forward);
        }

        // Chevron arm as an ANIMATED streak: thin, tinted particles stream
        // continuously from the tail along the arm to the point.
        static void CreateChevronArm(Transform parent, string label, Vector3 tail, Vector3 tip,
            float thicknessMin, float thicknessMax, float rate, int maxParticles, float lengthScale,
            Material material, Color body, Color hot, float alpha)
        {
            // A zero-length arm returns before anything is created, so no object exists for it.
            Vector3 axis = tip - tail;
            float segment = axis.magnitude;
            if (segment < 0.001f) return;

            GameObject arm = new GameObject(label);
            arm.transform.SetParent(parent, false);
            // The arm sits at the midpoint with its Z axis along tail-to-tip. The box shape and
            // the particles' forward speed then stream particles toward the tip.
            arm.transform.localPosition = (tail + tip) * 0.5f;
            arm.transform.localRotation = Quaternion.LookRotation(axis.normalized, Vector3.up);

            ParticleSystem system = arm.AddComponent<ParticleSystem>();
            // A newly added system may already be playing, and duration cannot be changed while it
            // plays. It is therefore stopped and cleared, configured, and then started with Play
            // at the end.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 1f;
            main.startLifetime = 0.26f;
            main.startSpeed = 0.55f;
            main.startSize = new ParticleSystem.MinMaxCurve(thicknessMin, thicknessMax);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(body.r, body.g, body.b, alpha), new Color(hot.r, hot.g, hot.b, alpha));
            // The caps sit above the steady count. For Titan arms, 42/s × 0.26 s ≈ 11 particles
            // alive against a cap of 18. For the Titan spine, 28 × 0.26 ≈ 7 against 12.
            main.maxParticles = maxParticles;
            // Local simulation keeps each streak attached to the rolling pivot rather than left
            // behind in world space.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = rate;

            // Emit from a thin box stretched along the arm so the streak hugs
            // the arm line.
            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The box is full segment length along Z but only 35% of the minimum thickness across,
            // so emission stays on the arm line.
            shape.scale = new Vector3(thicknessMin * 0.35f, thicknessMin * 0.35f, segment);
            shape.rotation = Vector3.zero;

            ParticleSystem.ColorOverLifetimeModule col = system.colorOverLifetime;
            col.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(hot, 0f), new GradientColorKey(body, 1f) },
                new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = fade;

            ParticleSystem.NoiseModule noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.06f;
            noise.frequency = 0.7f;
            noise.scrollSpeed = 0.35f;
            noise.damping = true;
            noise.quality = ParticleSystemNoiseQuality.Low;

            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            // Stretch mode elongates each particle by lengthScale plus 0.04 × its speed, which
            // draws the streak look.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = lengthScale;
            renderer.velocityScale = 0.04f;
            renderer.cameraVelocityScale = 0f;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.maxParticleSize = 1.4f;
            system.Play();
        }

        static ParticleSystem CreateParticles(Transform parent, string label,
            float sizeMin, float sizeMax, float lifetime, float speed, float rate, int maxParticles,
            Material material, Vector3 localOffset, float radius)
        {
            GameObject go = new GameObject(label);
            go.transform.SetParent(parent, false);
            // The spawn offset is applied through shape.position, not the transform, so the
            // caller's rotation of this object also turns the offset.
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;

            ParticleSystem system = go.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 1f;
            main.startLifetime = lifetime;
            main.startSpeed = speed;
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.maxParticles = maxParticles;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = rate;

            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            shape.position = localOffset;

            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.maxParticleSize = 1.2f;
            system.Play();
            return system;
        }

        static void Tint(ParticleSystem system, Color body, Color hot, float alpha)
        {
            ParticleSystem.MainModule main = system.main;
            // Colour over lifetime multiplies the start colour, so particles fade from the given
            // alpha to zero.
            main.startColor = new Color(hot.r, hot.g, hot.b, alpha);
            ParticleSystem.ColorOverLifetimeModule col = system.colorOverLifetime;
            col.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(hot, 0f), new GradientColorKey(body, 1f) },
                new[] { new GradientAlphaKey(alpha, 0.05f), new GradientAlphaKey(0f, 1f) });
            col.color = fade;
        }

        static Texture2D SoftStreak()
        {
            if (softStreak != null) return softStreak;
            softStreak = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            softStreak.wrapMode = TextureWrapMode.Clamp;
            softStreak.name = "WT_ArcherArrowStreak";
            // Along the arrow streamline; across it fades softly (core bright).
            float center = 15.5f;
            for (int y = 0; y < 32; ++y)
            {
                for (int x = 0; x < 32; ++x)
                {
                    // Alpha falls linearly along x, from 1 at x = 0 to 0 at x = 31.
                    float along = x / 31f;
                    float across = (y - center) / center;
                    float alpha = Mathf.Clamp01(1f - along);
                    // Across y the falloff is Gaussian. The centre rows stay near 1, while the
                    // edge row at y = 0 gets exp(-3.2) ≈ 0.04.
                    alpha *= Mathf.Exp(-across * across * 3.2f);
                    softStreak.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            // The second argument marks the texture non-readable and frees its CPU copy, so the
            // pixels cannot be changed afterwards.
            softStreak.Apply(false, true);
            return softStreak;
        }

        static Texture2D SoftOrb()
        {
            if (softOrb != null) return softOrb;
            softOrb = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            softOrb.wrapMode = TextureWrapMode.Clamp;
            softOrb.name = "WT_ArcherEnergyOrb";
            float center = 15.5f;
            for (int y = 0; y < 32; ++y)
            {
                for (int x = 0; x < 32; ++x)
                {
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    // Radial Gaussian: the centre is near 1, edge midpoints get exp(-2.4) ≈ 0.09,
                    // and corners get exp(-4.8) ≈ 0.008.
                    float d = Mathf.Clamp01(Mathf.Exp(-(dx * dx + dy * dy) * 2.4f));
                    softOrb.SetPixel(x, y, new Color(1f, 1f, 1f, d));
                }
            }
            softOrb.Apply(false, true);
            return softOrb;
        }

        static Material CreateMaterial(Texture2D texture)
        {
            // Unlit transparent additive; URP/Particles/Unlit understands
            // vertex color modulation from the particle systems above.
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) return null;
            Material material = new Material(shader);
            // Each property is set only if it exists, because the shaders name their texture and
            // colour slots differently.
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            // A source factor of SrcAlpha with a destination factor of One makes blending
            // additive, so overlapping streaks brighten rather than cover each other.
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            // Depth writes are off so transparent streaks do not hide each other. Queue 3000 draws
            // them with the transparent geometry.
            material.SetInt("_ZWrite", 0);
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.renderQueue = 3000;
            material.SetOverrideTag("RenderType", "Transparent");
            return material;
        }

        void OnDestroy()
        {
            // Materials made with new Material are not freed along with the GameObject, so they
            // are destroyed here. The shared static textures are kept.
            if (trailMaterial != null) Destroy(trailMaterial);
            if (orbMaterial != null) Destroy(orbMaterial);
        }
    }
}
