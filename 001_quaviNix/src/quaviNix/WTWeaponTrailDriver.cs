using UnityEngine;
using UnityEngine.Rendering;

namespace quaviNix
{
    // One per player, created on demand when that player casts. Each Begin carries its own
    // style and window on the frame clock, so a new cast restyles and retimes the whole ribbon.
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(10000)]
    public sealed class WTWeaponTrailDriver : MonoBehaviour
    {
        /// <summary>
        /// Resources path, loaded once and shared by every driver.
        /// </summary>
        public const string MaterialResource = "WT_WeaponTrail";
        public const string ShaderName = "WanderingTales/WeaponTrail";

        static Material sharedMaterial;
        static bool materialSearched;

        Player player;
        WTWeaponHolsterPresentation holster;          // optional; resolves the visible hand states
        WTWeaponTrailSkills.Style style;
        string skillName;
        bool swinging;
        float windowStart;
        float windowEnd;

        public bool Swinging { get { return swinging; } }
        /// <summary>
        /// Diagnostic counters summed across both hands.
        /// </summary>
        public int SamplesInFlight { get { return main.SampleCount + off.SampleCount; } }
        public int EmittedThisSwing { get { return main.Emitted + off.Emitted; } }
        public float PeakTipSpeed { get { return Mathf.Max(main.PeakTipSpeed, off.PeakTipSpeed); } }

        readonly WTWeaponTrailSampler main = new WTWeaponTrailSampler();
        readonly WTWeaponTrailSampler off = new WTWeaponTrailSampler();

        // Entry point: skills without a style draw nothing.
        public static void NotifySkill(Player owner, string skillName, float presentationSeconds)
        {
            if (!WTCombatPresentationPolicy.DecorativeWeaponSlashes) return;
            if (owner == null || !WTWeaponTrailSkills.TryGet(skillName, out var style)) return;
            // Headless servers never draw, so no component is added there.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return; // headless batchmode
            // Trails are decorative: respect the visual effects setting.
            if (PlayerPrefs.GetInt("WT.VisualEffects", 1) == 0) return;

            // A player holds at most one driver (DisallowMultipleComponent), and later casts reuse
            // it.
            var driver = owner.GetComponent<WTWeaponTrailDriver>();
            if (driver == null) driver = owner.gameObject.AddComponent<WTWeaponTrailDriver>();
            driver.Begin(owner, skillName, style, presentationSeconds);
        }

        void Begin(Player owner, string name, WTWeaponTrailSkills.Style s, float seconds)
        {
            player = owner;
            if (holster == null) holster = owner.GetComponent<WTWeaponHolsterPresentation>();
            skillName = name;
            style = s;
            float now = Time.time;
            // A 0.1s floor keeps zero or negative durations from collapsing the window.
            float len = Mathf.Max(0.1f, seconds);
            // Window example: start 0.10 and end 0.90 over a 1s cast emits from now+0.1 to
            // now+0.9.
            windowStart = now + style.start * len;
            windowEnd = now + style.end * len;
            swinging = true;
            // Retained samples are kept, so a new cast continues the ribbon unless the sampler's
            // gap rule breaks it.
            main.BeginSwing();
            off.BeginSwing();
            // Late arrival after a previous swing fully drained: (re)enable explicitly, since
            // LateUpdate stops itself and a fresh AddComponent is the only other enable path.
            enabled = true;
        }

        /// <summary>
        /// Disabling drops every sample, so turning the setting off or dying clears ribbons at
        /// once.
        /// </summary>
        void OnDisable()
        {
            main.Clear();
            off.Clear();
        }

        /// <summary>
        /// Meshes are created by hand and are not freed with the component unless destroyed here.
        /// </summary>
        void OnDestroy()
        {
            main.Dispose();
            off.Dispose();
        }

        // LateUpdate: the weapon transform is final for the frame only after Update/ AnimateNow.
        void LateUpdate()
        {
            float now = Time.time;
            // The setting is polled rather than read every frame; see PrefRefresh.
            if (now >= nextPrefCheck)
            {
                nextPrefCheck = now + PrefRefresh;
                visualsOn = PlayerPrefs.GetInt("WT.VisualEffects", 1) != 0;
            }
            // A player with no health component counts as alive.
            bool alive = player != null && (player.health == null || player.health.current > 0);
            if (!visualsOn || !alive)
            {
                // Discard instead of letting a ribbon linger when the setting or the player
                // disappears mid-swing.
                swinging = false;
                enabled = false;
                return;
            }
            // The swing ends after the window closes, but samples still drain until their lifetime
            // runs out.
            if (swinging && now > windowEnd) swinging = false;
            bool emit = swinging && now >= windowStart;

            var mat = TrailMaterial();
            // The tick runs even when emit is false, so existing samples keep aging and drawing.
            main.Tick(now, MainVisual(), MainInHand(), emit, in style, mat);
            // The off-hand is ticked only for both-hands styles and needs the holster to know the
            // off-hand weapon.
            if (style.bothHands)
                off.Tick(now, holster != null ? holster.OffHandVisualObject : null,
                    holster != null && holster.IsOffHandInHand, emit, in style, mat);

            // Disabling fires OnDisable, which clears the samplers; they are already empty at this
            // point.
            if (!swinging && main.SampleCount == 0 && off.SampleCount == 0)
                enabled = false; // nothing left to draw; wakes again on the next cast
        }

        bool MainInHand()
        {
            // With a holster present, its hand state decides; without one, any weapon visual
            // counts as in hand.
            if (holster != null) return holster.IsMainHandInHand;
            return MainVisual() != null;
        }

        GameObject MainVisual()
        {
            if (holster != null) return holster.MainHandVisual;
            // Fallback when no holster component: the first spawned weapon-category slot.
            var equipment = player != null ? player.equipment as PlayerEquipment : null;
            if (equipment == null) return null;
            for (int i = 0; i < equipment.slotInfo.Length; i++)
            {
                var info = equipment.slotInfo[i];
                // Picks the first spawned child of the first weapon-category slot, in slot order.
                if (info.location != null && info.requiredCategory != null
                    && info.requiredCategory.StartsWith("Weapon") && info.location.childCount > 0)
                    return info.location.GetChild(0).gameObject;
            }
            return null;
        }

        // The visual effects setting is re-read once per second.
        const float PrefRefresh = 1f;

        public static Material TrailMaterial()
        {
            if (sharedMaterial != null) return sharedMaterial;
            // A failed lookup is never retried, so a missing material stays missing and the
            // warning is logged once.
            if (materialSearched) return null;
            materialSearched = true;

            sharedMaterial = Resources.Load<Material>(MaterialResource);
            if (sharedMaterial == null)
            {
                // Material resource missing -> build one from the shader directly.
                var shader = Shader.Find(ShaderName);
                if (shader != null) sharedMaterial = new Material(shader) { name = "WT_WeaponTrail (runtime)" };
            }
            if (sharedMaterial == null)
                Debug.LogWarning("WTWeaponTrailDriver: material/shader '" + ShaderName + "' not found; weapon trails are disabled.");
            return sharedMaterial;
        }

        float nextPrefCheck;
        bool visualsOn = true;
    }
}
