using UnityEngine;

namespace quaviNix
{
    // One sword's sampling + ribbon (main or off hand): resolves the blade points for the
    // currently displayed visual, appends tip/base samples of the weapon that is actually
    // in hand, and rebuilds a ribbon that fades out over its lifetime.
    public sealed class WTWeaponTrailSampler
    {
        public const float BreakGap = 0.07f;          // time gap that restarts the ribbon
        public const float BreakDistance = 4f;        // teleport-scale jump
        /// <summary>
        /// Samples moving less than 4mm at both ends are dropped.
        /// </summary>
        public const float MinStep = 0.004f;          // 4mm dedupe gap

        public int Emitted { get; private set; }
        public float PeakTipSpeed { get; private set; }
        public float LastTipSpeed { get; private set; }

        public bool BladeResolved { get { return resolved; } }
        public int SampleCount { get { return Ribbon.SampleCount; } }
        public float BladeLength
        {
            get
            {
                if (!resolved || root == null) return 0f;
                return (root.TransformPoint(tipLocal) - root.TransformPoint(baseLocal)).magnitude;
            }
        }
        public readonly WTWeaponTrailRibbon Ribbon = new WTWeaponTrailRibbon();

        GameObject visual;
        Transform root;
        Vector3 baseLocal, tipLocal;
        bool resolved;
        bool hasLast;
        Vector3 lastTip;
        float lastTime;

        public void BeginSwing()
        {
            Emitted = 0;
            PeakTipSpeed = 0f;
            LastTipSpeed = 0f;
            hasLast = false;
        }

        public void Clear()
        {
            Ribbon.Clear();
            hasLast = false;
        }

        // Frame-clock inputs:
        //  weapon = the displayed visual for this hand (null -> sheathed/switching: no samples);
        //  emit   = inside the swing window.
        // Draws the ribbon with the given material when there is something to draw.
        public void Tick(float now, GameObject weapon, bool inHand, bool emit,
                         in WTWeaponTrailSkills.Style style, Material material)
        {
            // Clearing on every sheathed frame means a redraw never bridges a weapon switch.
            if (!inHand || weapon == null)
            {
                visual = null;
                Clear(); // sheathe/switch: never recycle samples across the idle gap
                return;
            }
            if (visual != weapon)
            {
                visual = weapon;
                root = weapon.transform;
                // The blade points are resolved once per visual instance, using the style active
                // at that moment; a later style with a different fraction reuses the cached points
                // until the visual changes.
                resolved = WTWeaponBladePoints.TryResolve(root, style.bladeFraction, out baseLocal, out tipLocal);
                Clear();
            }
            if (!resolved) return;

            var tip = root.TransformPoint(tipLocal);
            var bse = root.TransformPoint(baseLocal);
            float speed = 0f;
            if (hasLast)
            {
                // The speed is measured even outside the emit window, so the first in-window frame
                // already has a real speed.
                speed = (tip - lastTip).magnitude / Mathf.Max(0.0001f, now - lastTime);
            }
            LastTipSpeed = speed;

            // Add runs only after the speed check passes; a rejected frame does not count toward
            // Emitted.
            if (emit && speed >= style.minTipSpeed
                && Ribbon.Add(now, tip, bse, BreakGap, BreakDistance, MinStep))
            {
                Emitted++;
                if (speed > PeakTipSpeed) PeakTipSpeed = speed;
            }

            // The last tip updates every frame, so speed is per frame and not measured between
            // emitted samples.
            hasLast = true;
            lastTip = tip;
            lastTime = now;

            // Prune and Build run even when not emitting, so the ribbon fades out after the window
            // closes.
            if (Ribbon.Prune(now, style.lifetime) && Ribbon.Build(now, style.lifetime, style.tip, style.baseEdge, style.taperMin)
                && material != null)
            {
                Ribbon.Draw(material, 0, null);
            }
        }

        public void Dispose() { Ribbon.Dispose(); }
    }
}
