/*
 * Scales and tints a monster's child named "Visual" according to its spawn reward tier, and enters
 * giants in a click registry that tests rays against renderer bounds. Apply attaches or reuses one
 * component per host and calls ApplyTier. ApplyTier captures the Visual's authored scale,
 * renderers and material colours once, multiplies that scale by the tier factor, overrides colours
 * per renderer through a MaterialPropertyBlock, and refreshes the click registration. OnDisable
 * unregisters and puts back the authored scale and colours; OnEnable reapplies the last tier, so a
 * reused object gets its tier look back.
 */
using System;
using System.Collections.Generic;
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    // Gives spawn reward tiers a visible size and colour on the monster's
    // "Visual" child, and registers giants for clicks on their drawn bounds.
    public sealed class WTMonsterVariantPresentation : MonoBehaviour
    {
        public static void Apply(GameObject host, MonsterSpawnRewardTier tier)
        {
            if (host == null) return;
            // Reusing an existing component keeps one instance per host, so repeated Apply calls
            // only re-run ApplyTier.
            WTMonsterVariantPresentation presentation = host.GetComponent<WTMonsterVariantPresentation>();
            if (presentation == null) presentation = host.AddComponent<WTMonsterVariantPresentation>();
            presentation.ApplyTier(tier);
        }

        // Restored on disable, so a pooled creature returns to its authored size.
        private Transform visual;
        /// <summary>
        /// Read once in Capture. Every tier multiplies this value, not the current scale, so calls
        /// do not compound: Champion then Giant on a wolf gives base × 5, not base × 1.75 × 5.
        /// </summary>
        private Vector3 baseScale;
        /// <summary>
        /// Set before the lookup, so a host with no Visual child is searched only once and is never
        /// scaled.
        /// </summary>
        private bool captured;
        /// <summary>
        /// The factor actually on the Visual; it stays 1 when there is no Visual, when a collider
        /// blocks it, and after disable.
        /// </summary>
        private float applied = 1f;
        // A collider under the visual means it is not rescaled or tinted.
        private bool blockedByCollider;
        /// <summary>
        /// Collected even when a collider blocks scaling, so a blocked giant can still be
        /// registered for clicks.
        /// </summary>
        private Renderer[] clickRenderers = Array.Empty<Renderer>();

        public float AppliedScale { get { return applied; } }

        public bool BlockedByCollider { get { return blockedByCollider; } }
        public int ClickRendererCount { get { return clickRenderers.Length; } }

        /// <summary>
        /// The colour is read from the shared material at capture, so RestoreTint writes back the
        /// authored value and not a tinted one.
        /// </summary>
        private struct TintSlot
        {
            public Renderer Renderer;
            public string Property;
            public Color Authored;
        }

        private TintSlot[] tints = Array.Empty<TintSlot>();
        private MaterialPropertyBlock block;
        private MonsterSpawnRewardTier tier;
        /// <summary>
        /// Separates "never given a tier" from the enum's default value, so OnEnable reapplies only
        /// after ApplyTier has run.
        /// </summary>
        private bool hasTier;

        private void OnEnable()
        {
            if (hasTier) ApplyTier(tier);
        }

        private void OnDisable()
        {
            WTGiantVisualClick.Unregister(this);
            // Unregistering comes first so it happens even when nothing was captured; without a
            // Visual the scale is left untouched.
            if (!captured || visual == null) return;
            visual.localScale = baseScale;
            RestoreTint();
            applied = 1f;
        }

        // Nearest hit of the ray against the bounds of every visible renderer.
        public bool TryClosestBounds(Ray ray, out float distance)
        {
            // Starting at infinity lets the first hit win; with no hit the method returns false
            // and distance stays infinite.
            distance = float.PositiveInfinity;
            bool hit = false;
            for (int i = 0; i < clickRenderers.Length; i++)
            {
                Renderer r = clickRenderers[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                float here;
                if (!WTGiantPointerRules.RayHitsBounds(ray, r.bounds, out here)) continue;
                // Only a strictly nearer hit replaces the current one, so ties keep the earlier
                // renderer.
                if (here >= distance) continue;
                distance = here;
                hit = true;
            }
            return hit;
        }

        public void RefreshClickRegistry(bool clientObserved)
        {
            // Unregistering first means repeated calls never register twice, and a tier change
            // away from Giant removes the entry.
            WTGiantVisualClick.Unregister(this);
            if (!clientObserved || !isActiveAndEnabled || tier != MonsterSpawnRewardTier.Giant
                || clickRenderers.Length == 0) return;
            WTGiantVisualClick.Register(this);
        }

        public void ApplyTier(MonsterSpawnRewardTier value)
        {
            tier = value;
            hasTier = true;
            Capture();

            // For returns 1 for Normal and for any prefab outside its table, so those keep their
            // authored size.
            float target = WTMonsterVariantScale.For(gameObject.name, value);
            if (visual != null && !blockedByCollider) visual.localScale = baseScale * target;
            // Example: a Grey_Wolf clone at Giant gets target 5, scale base × 5 and applied 5;
            // with a collider under the Visual the scale is left alone and applied is 1.
            applied = visual != null && !blockedByCollider ? target : 1f;

            ApplyTint(value);
            // On a headless server the client is not active, so nothing is registered there.
            RefreshClickRegistry(NetworkClient.active);
        }

        private void Capture()
        {
            if (captured) return;
            captured = true;
            visual = transform.Find("Visual");
            if (visual == null) return;
            baseScale = visual.localScale;
            // The true argument includes inactive children, so a disabled collider still blocks.
            Collider muddled = visual.GetComponentInChildren<Collider>(true);
            blockedByCollider = muddled != null;
            clickRenderers = CollectClickRenderers(visual);
            // When blocked, tints stays empty, so ApplyTint and RestoreTint change no colours.
            if (blockedByCollider) return;

            List<TintSlot> found = new List<TintSlot>();
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue; // effects keep their colours
                Material m = r.sharedMaterial;
                string property = ColorProperty(m);
                if (property == null) continue;
                found.Add(new TintSlot { Renderer = r, Property = property, Authored = m.GetColor(property) });
            }
            tints = found.ToArray();
        }

        // Every renderer under the visual except particle effects.
        private static Renderer[] CollectClickRenderers(Transform visualRoot)
        {
            Renderer[] all = visualRoot.GetComponentsInChildren<Renderer>(true);
            int count = 0;
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && !(all[i] is ParticleSystemRenderer)) count++;
            // With no nulls or particle renderers the array is returned as is, without a copy.
            if (count == all.Length) return all;

            Renderer[] rigged = new Renderer[count];
            int kept = 0;
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && !(all[i] is ParticleSystemRenderer)) rigged[kept++] = all[i];
            return rigged;
        }

        // Prefer _BaseColor, fall back to _Color; a material with neither is left untinted.
        private static string ColorProperty(Material material)
        {
            if (material == null) return null;
            if (material.HasProperty("_BaseColor")) return "_BaseColor";
            if (material.HasProperty("_Color")) return "_Color";
            return null;
        }

        private void ApplyTint(MonsterSpawnRewardTier value)
        {
            // Prefabs outside the scale table are never tinted, matching For returning 1 for them.
            if (tints.Length == 0 || !WTMonsterVariantScale.IsProductionPrefab(gameObject.name)) return;
            if (block == null) block = new MaterialPropertyBlock();
            // Normal gives white, so multiplying leaves the authored colour unchanged.
            Color epoch = WTMonsterVariantScale.Tint(value);
            for (int i = 0; i < tints.Length; i++)
            {
                TintSlot slot = tints[i];
                if (slot.Renderer == null) continue;
                // Reading the renderer's block first keeps any other properties already set on it;
                // only the one colour is replaced.
                slot.Renderer.GetPropertyBlock(block);
                // Example: an authored white (1, 1, 1, 1) at Champion becomes (0.78, 0.42, 0.58,
                // 1), alpha kept.
                block.SetColor(slot.Property, WTMonsterVariantScale.Multiply(slot.Authored, epoch));
                slot.Renderer.SetPropertyBlock(block);
            }
        }

        private void RestoreTint()
        {
            // No block means ApplyTint never reached a renderer, so there is nothing to put back.
            if (block == null) return;
            for (int i = 0; i < tints.Length; i++)
            {
                TintSlot slot = tints[i];
                if (slot.Renderer == null) continue;
                slot.Renderer.GetPropertyBlock(block);
                block.SetColor(slot.Property, slot.Authored);
                slot.Renderer.SetPropertyBlock(block);
            }
        }
    }
}
