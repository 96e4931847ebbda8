/*
 * Builds a self-contained, additive particle aura that follows a transform while a shot is drawn,
 * then either bursts and removes itself on release or vanishes at once. Begin creates an
 * unparented root object, records the anchor and variant, and calls Play. Play lazily builds six
 * child particle systems through Ensure, along with two per-instance materials over shared
 * procedural textures. Update then scales emission, size and inward streak speed over the ramp
 * time. LateUpdate copies the anchor's pose each frame. PlayReleaseFlash and StopAndHide both set
 * the flashing flag, which freezes the ramp, and both end in a single guarded Destroy.
 */
using UnityEngine;

namespace quaviNix
{
    // Additive aura gathered along an Archer's Guided Shot / Titan's Wrath draw.
    public sealed class WTArcherDrawChargeVfx : MonoBehaviour
    {
        public static WTArcherDrawChargeVfx Begin(Transform parent, float chargeStrength)
        {
            // Strengths of 0.8 and above pick the larger titan variant (0.8 gives titan, 0.79
            // gives the aimed one), always with a 1.1 second ramp.
            bool titanShot = chargeStrength >= 0.8f;
            return Begin(parent, titanShot, 1.1f);
        }

        public static WTArcherDrawChargeVfx Begin(Transform parent, bool titanShot, float rampSeconds)
        {
            // A missing anchor yields no effect, so callers must handle a null return.
            if (parent == null) return null;
            const string childName = "WT_ArcherDrawCharge";
            // The root is deliberately not parented to the anchor; LateUpdate copies the anchor's
            // pose instead, so the anchor's scale never reaches the particles.
            GameObject go = new GameObject(childName);
            MarkEditorTransient(go);
            go.transform.SetPositionAndRotation(parent.position, parent.rotation);
            go.transform.localScale = Vector3.one;
            WTArcherDrawChargeVfx vfx = go.AddComponent<WTArcherDrawChargeVfx>();
            vfx.follow = parent;
            // The variant must be set before Play, because Ensure reads it once when building the
            // systems and never rebuilds them afterwards.
            vfx.titan = titanShot;
            // The floor keeps the ramp visible and keeps the division in Update away from zero;
            // for example, a requested 0.1 becomes 0.25 seconds.
            vfx.rampSeconds = Mathf.Max(0.25f, rampSeconds);
            vfx.Play();
            return vfx;
        }

        const float AimedScale = 0.7f;
        static Texture2D glowTexture;
        static Texture2D streakTexture;

        /// <summary>
        /// Only read by Ensure on the first build, so changing it afterwards has no visual effect.
        /// </summary>
        bool titan = true;
        float rampSeconds = 1f;

        ParticleSystem halo;
        ParticleSystem core;
        ParticleSystem wisps;
        ParticleSystem smear;
        ParticleSystem handGlow;
        ParticleSystem flash;
        Material glowMaterial;
        Material streakMaterial;
        Transform follow;
        bool destroying;
        bool flashing;
        float age;
        /// <summary>
        /// Base values recorded by Ensure, which Update multiplies by ramp factors every frame so
        /// the scaling never compounds.
        /// </summary>
        float haloRate;
        float haloSize;
        float wispRate;

        public void Play()
        {
            Ensure();
            // Clearing the flag and age restarts the ramp at t = 0, so calling Play again
            // re-gathers the aura from its dim start; the flash system is not restarted here.
            flashing = false;
            age = 0f;
            Restart(halo);
            Restart(core);
            Restart(wisps);
            Restart(smear);
            Restart(handGlow);
        }

        public void PlayReleaseFlash()
        {
            // The flag makes the release one-shot and also stops Update from overwriting the burst
            // settings.
            if (flashing) return;
            Ensure();
            flashing = true;
            StopClear(halo);
            StopClear(core);
            StopClear(wisps);
            StopClear(smear);
            StopClear(handGlow);
            if (wisps != null)
            {
                // Wisps are cleared and replayed so the burst starts from empty; afterwards they
                // keep looping at the last rate Update set until the object is destroyed.
                wisps.Clear(true);
                wisps.Play(true);
                wisps.Emit(titan ? 8 : 3);
            }
            if (flash != null)
            {
                flash.Clear(true);
                flash.Play(true);
                // The flash system has zero emission rate, so these bursts are its only particles.
                flash.Emit(titan ? 16 : 7);
            }
            // The lifetime roughly matches the flash particles' 0.12 s or 0.09 s lifetimes plus a
            // small tail.
            DestroySelf(titan ? 0.22f : 0.16f);
        }

        public void StopAndHide()
        {
            // Setting flashing here also blocks any later PlayReleaseFlash and halts the ramp in
            // Update.
            flashing = true;
            if (halo != null) StopClear(halo);
            if (core != null) StopClear(core);
            if (wisps != null) StopClear(wisps);
            if (smear != null) StopClear(smear);
            if (handGlow != null) StopClear(handGlow);
            if (flash != null) StopClear(flash);
            // A zero delay takes the immediate Destroy path, which Unity carries out at the end of
            // the current frame.
            DestroySelf(0f);
        }

        void OnDisable()
        {
        }

        void LateUpdate()
        {
            // Unity's overloaded equality also treats a destroyed anchor as null, so the effect
            // then stays at its last pose.
            if (follow == null) return;
            // Running in LateUpdate picks up the anchor after animation has moved it that frame.
            transform.SetPositionAndRotation(follow.position, follow.rotation);
            transform.localScale = Vector3.one;
        }

        // Ramp is intentionally forgiving. Early-hold stages can be eyeballed, while
        // the latest stage remains clearly readable: brighter aura, larger footprint,
        // and hotter inward streaks.
        void Update()
        {
            if (flashing || halo == null) return;
            age += Time.deltaTime;
            // Worked example with a 1.1 s ramp: at age 0.55, t is 0.5, so the titan intensity
            // becomes 1.085, the halo rate 18 × 1.085 ≈ 19.5, and the halo size 2.1 × 0.94 ≈ 1.97.
            float t = Mathf.Clamp01(age / rampSeconds);

            // Overall aura scale via emission rate and start size, plus a
            // rising inward velocity on the streaks.
            float intensity = Mathf.Lerp(0.82f, titan ? 1.35f : 1.16f, t);
            var hem = halo.emission;
            hem.rateOverTime = haloRate * intensity;
            var hmain = halo.main;
            hmain.startSize = haloSize * Mathf.Lerp(0.88f, 1f, t);

            if (wisps != null)
            {
                var em = wisps.emission;
                // For the titan variant at t = 0.5 this gives 55 × 1.035 ≈ 56.9 streaks per
                // second.
                em.rateOverTime = wispRate * Mathf.Lerp(0.72f, 1.35f, t);
                var vel = wisps.velocityOverLifetime;
                // Negative radial: inward from the shape orbit. Strength rises with ramp.
                vel.radial = new ParticleSystem.MinMaxCurve(
                    Mathf.Lerp(0.8f, 1.45f, t),
                    InwardPull());
                var wr = wisps.GetComponent<ParticleSystemRenderer>();
                if (wr != null)
                    wr.velocityScale = Mathf.Lerp(0.12f, titan ? 0.24f : 0.16f, t);
            }
        }

        // Negative radial speed pulls particles toward the emitter (inward streaks).
        static AnimationCurve InwardPull()
        {
            // The curve runs over each particle's normalized lifetime, so streaks accelerate
            // toward the centre as they age; a new curve is allocated on each call.
            return new AnimationCurve(
                new Keyframe(0f, -3.2f),
                new Keyframe(0.4f, -6.5f),
                new Keyframe(1f, -11f));
        }

        void Ensure()
        {
            // The halo doubles as the "already built" marker, so repeated Play calls reuse the
            // same systems and materials.
            if (halo != null) return;
            // Scales the aimed variant's radii and sizes to 70 percent of the titan variant's.
            float S = titan ? 1f : AimedScale;
            Color warmBody = titan ? new Color(1f, 0.97f, 0.9f, 0.9f) : new Color(0.96f, 0.98f, 1f, 0.95f);
            Color warmHot = titan ? new Color(1f, 0.74f, 0.22f, 0.8f) : new Color(0.68f, 0.8f, 1f, 0.92f);
            glowMaterial = CreateMaterial(GlowTex());
            streakMaterial = CreateMaterial(StreakTex());

            // Wide, additive aura hugging the body — the bowman's "tension
            // field" gathering along his scale.
            haloSize = 2.1f * S;
            haloRate = titan ? 18f : 12f;
            wispRate = titan ? 55f : 37f;

            // With a 0.45 s lifetime, even the titan peak rate of 18 × 1.35 ≈ 24 per second keeps
            // about 11 alive, under the cap of 20.
            halo = CreateSystem("ArrowAura", haloSize, 0.45f, 0.01f, haloRate, 20, glowMaterial);
            Tint(halo, warmHot, warmBody, titan ? 0.16f : 0.14f);
            Shape(halo, 0.15f * S);

            core = CreateSystem("ArrowCore", titan ? 0.34f : 0.22f, 0.12f, 0.01f,
                                titan ? 24f : 14f, 16, glowMaterial);
            Tint(core, warmBody, warmBody, titan ? 1f : 0.92f);
            Shape(core, 0.03f);

            wisps = CreateSystem("InwardStreaks", 0.12f * S, 0.55f, 0f,
                                 wispRate, 96, streakMaterial);
            {
                var m = wisps.main;
                // Slow, lingering per-particle lifetime so each streak fades
                // smoothly on its own instead of being culled by the emission
                // stopping.
                m.duration = 1.2f;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.42f, 0.68f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.07f * S, 0.28f * S);
                // Tint also replaces the size-over-lifetime curve, so the custom shrink curve
                // below has to come after this call.
                Tint(wisps, warmBody, warmHot, titan ? 0.95f : 0.88f);
                // Shrink to nothing as each streak reaches its end-of-life, so
                // none of them pop in/out instantly when the effect ends.
                var sol = wisps.sizeOverLifetime;
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 1f), new Keyframe(0.72f, 0.55f), new Keyframe(1f, 0.05f)));
                var s = wisps.shape;
                // A thickness of 0.2 emits from the outer shell of the sphere, giving the streaks
                // room to travel inward; at peak rate, roughly 50 are alive, under the cap of 96.
                s.shapeType = ParticleSystemShapeType.Sphere; s.radius = 2.6f * S;
                s.radiusThickness = 0.2f; s.randomDirectionAmount = 0.2f;
                // strong inward pull (moving TOWARD the emitter): radial negative
                // pulls straight toward the body; orbital tips it into a tight
                // counter-clockwise spiral straight into the weapon/hand anchor.
                var v = wisps.velocityOverLifetime; v.enabled = true;
                // Local space keeps the spiral centred on the anchor as it moves.
                v.space = ParticleSystemSimulationSpace.Local;
                v.radial = new ParticleSystem.MinMaxCurve(1f, InwardPull());
                v.orbitalY = 0.95f * S;  // counter-clockwise coil for Guided Shot
                v.orbitalX = 0.25f * S;  // tiny radial tilt so the spiral converges
                var n = wisps.noise; n.enabled = true;
                n.strength = 0.55f * S; n.frequency = 0.35f; n.scrollSpeed = 0.25f;
                n.damping = true; n.quality = ParticleSystemNoiseQuality.Low;
                var wr = wisps.GetComponent<ParticleSystemRenderer>();
                wr.renderMode = ParticleSystemRenderMode.Stretch;
                wr.lengthScale = 2.5f; wr.velocityScale = 0.12f; wr.maxParticleSize = 0.9f;
            }

            // A guided visual smear through the drawn rest pose; no real projectile.
            smear = CreateSystem("ArrowSmear", 0.035f * S, 0.16f, 0f,
                                 titan ? 12f : 5f, 16, streakMaterial);
            Tint(smear, warmBody, warmHot, titan ? 0.75f : 0.5f);
            Shape(smear, 0.02f);
            {
                var v = smear.velocityOverLifetime; v.enabled = true;
                v.space = ParticleSystemSimulationSpace.Local; v.z =
                    new ParticleSystem.MinMaxCurve(titan ? -1.6f : -1.05f);
                var wr = smear.GetComponent<ParticleSystemRenderer>();
                wr.renderMode = ParticleSystemRenderMode.Stretch;
                wr.lengthScale = 1.3f; wr.velocityScale = 0.08f;
            }

            handGlow = CreateSystem("BowGlow", 0.14f * S, 0.2f, 0.01f,
                                    titan ? 8f : 4f, 8, glowMaterial);
            Tint(handGlow, warmHot, warmBody, titan ? 0.28f : 0.18f);
            Shape(handGlow, 0.03f);
            // Offsets the bow glow backward along the anchor's local z.
            handGlow.transform.localPosition = new Vector3(0f, 0f, -0.38f);

            float flashSize = titan ? 0.42f : 0.24f;
            flash = CreateSystem("Flash", flashSize, titan ? 0.12f : 0.09f, 0.35f,
                                 0f, 16, glowMaterial);
            Tint(flash, warmBody, warmHot, titan ? 0.95f : 0.6f);
            Shape(flash, 0.03f * S);
            // Kept stopped so nothing appears until PlayReleaseFlash emits its bursts.
            flash.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        ParticleSystem CreateSystem(string label, float size, float lifetime, float speed,
                                    float rate, int maxParticles, Material material)
        {
            GameObject go = new GameObject(label);
            MarkEditorTransient(go);
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopping and clearing immediately discards anything emitted before playOnAwake is
            // switched off.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.playOnAwake = false;
            m.loop = true;
            m.duration = 0.6f;
            m.startLifetime = lifetime;
            m.startSpeed = speed;
            m.startSize = size;
            m.maxParticles = maxParticles;
            // Local simulation plus hierarchy scaling makes the particles move and scale with the
            // root that follows the anchor.
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var em = ps.emission;
            em.rateOverTime = rate;
            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.material = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return ps;
        }

        static void Tint(ParticleSystem ps, Color body, Color hot, float alpha)
        {
            var m = ps.main;
            // Unity multiplies the start color by the lifetime gradient, so the peak opacity is
            // alpha times alpha, e.g. 0.16 × 0.16 ≈ 0.026 for the titan halo.
            m.startColor = new Color(hot.r, hot.g, hot.b, alpha);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(hot, 0f), new GradientColorKey(body, 0.55f), new GradientColorKey(body, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(alpha, 0.12f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var sz = ps.sizeOverLifetime;
            sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.72f), new Keyframe(0.2f, 1f), new Keyframe(1f, 0.45f)));
        }

        static void Shape(ParticleSystem ps, float radius)
        {
            var s = ps.shape;
            s.shapeType = ParticleSystemShapeType.Sphere;
            s.radius = radius;
        }

        static void Restart(ParticleSystem ps)
        {
            if (ps == null) return;
            ps.Clear(true);
            ps.Play(true);
        }

        static void StopClear(ParticleSystem ps)
        {
            // StopEmittingAndClear removes live particles at once instead of letting them fade
            // out.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        Material CreateMaterial(Texture2D texture)
        {
            // Tries the URP particle shader, then URP unlit, then the built-in sprite shader; if
            // none exists, the material is null and the renderers draw without one.
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) return null;
            Material m = new Material(shader);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", texture);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", texture);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
            // SrcAlpha with One is additive blending, so overlapping particles brighten instead of
            // occluding; depth writes are off and the queue is set to the transparent range.
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = 3000;
            m.SetOverrideTag("RenderType", "Transparent");
            return m;
        }

        static Texture2D GlowTex()
        {
            // The texture is built lazily once and shared by every instance; OnDestroy
            // deliberately leaves it alive.
            if (glowTexture != null) return glowTexture;
            glowTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            glowTexture.wrapMode = TextureWrapMode.Clamp;
            glowTexture.name = "WT_ArcherChargeGlow";
            const int size = 32;
            const float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = (x - center) / center;
                float dy = (y - center) / center;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                // Alpha falls from 1 at the centre to 0 at a normalized distance of 1, so corners
                // stay transparent; squaring means a pixel halfway out gets 0.25.
                float a = Mathf.Clamp01(1f - dist);
                a *= a; // tighter falloff for a brighter, more confined core
                glowTexture.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
            // The second argument releases the CPU copy, making the texture non-readable after
            // upload.
            glowTexture.Apply(false, true);
            return glowTexture;
        }

        // Elongated white streak used for the inward streaks and the smear. Long
        // in x, narrow in y, soft band falloff at the ends so it doesn't show a
        // hard rectangle edge when stretched along the velocity axis.
        static Texture2D StreakTex()
        {
            if (streakTexture != null) return streakTexture;
            const int w = 48;
            const int h = 8;
            streakTexture = new Texture2D(w, h, TextureFormat.RGBA32, false);
            streakTexture.wrapMode = TextureWrapMode.Clamp;
            streakTexture.name = "WT_ArcherChargeStreak";
            const float cx = (w - 1) * 0.5f;
            const float cy = (h - 1) * 0.5f;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float nx = Mathf.Abs(x - cx) / cx;       // 0 center → 1 ends
                float ny = (y - cy) / cy;
                // With cx = 23.5, column 0 gets alpha 0 and column 23 about 0.98; the top and
                // bottom rows are further damped by exp(−4) ≈ 0.018.
                float a = Mathf.Clamp01(1f - nx);
                a *= Mathf.Exp(-ny * ny * 4f);            // tight rounded band in Y
                streakTexture.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
            streakTexture.Apply(false, true);
            return streakTexture;
        }

        void DestroySelf(float delay)
        {
            // The guard keeps a second stop or release from issuing another Destroy.
            if (destroying || gameObject == null) return;
            destroying = true;
            if (delay > 0f)
                Destroy(gameObject, delay);
            else
                Destroy(gameObject);
        }

        static void MarkEditorTransient(GameObject go)
        {
            // Runtime gameplay effects are owned by play mode; nothing to mark.
        }

        void OnDestroy()
        {
            // Only the per-instance materials are freed here; the static textures are shared and
            // outlive any single effect.
            destroying = true;
            DestroyOwned(glowMaterial);
            DestroyOwned(streakMaterial);
            glowMaterial = null;
            streakMaterial = null;
        }

        static void DestroyOwned(Material material)
        {
            if (material == null) return;
            Destroy(material);
        }
    }
}
