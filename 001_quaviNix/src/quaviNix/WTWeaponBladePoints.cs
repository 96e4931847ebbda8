using System;
using UnityEngine;

namespace quaviNix
{
    // Resolves the two sword points (base + tip) that a weapon trail is drawn between.
    //
    // Resolution order: named anchors (BladeBase/BladeTip) -> mesh-bounds fallback.
    public static class WTWeaponBladePoints
    {
        public const string BaseAnchorName = "BladeBase";
        public const string TipAnchorName  = "BladeTip";

        // Keep the tip inset off the absolute mesh end slightly, so the ribbon apex does not
        // sit exactly on a pommel/guard or geometry artifact.
        public const float TipInset = 0.03f;

        // Resolves base/tip as points on the weapon's MAIN LONG AXIS:
        //  * Named anchors BladeBase/BladeTip are used as-is.
        //  * Otherwise the long axis is the local bounds axis with the largest extent, and the
        //    blade end is the bounds end farthest from the root/handle origin. Base = blade
        //    length * fraction back toward the hand, tip = inset blade length from the end.
        // out params are in the passed root's local space.
        public static bool TryResolve(Transform root, float fraction, out Vector3 baseLocal, out Vector3 tipLocal)
        {
            baseLocal = Vector3.zero;
            tipLocal = Vector3.zero;
            if (root == null) return false;

            var baseAnchor = FindDeep(root, BaseAnchorName);
            var tipAnchor = FindDeep(root, TipAnchorName);
            if (baseAnchor != null && tipAnchor != null)
            {
                baseLocal = root.InverseTransformPoint(baseAnchor.position);
                tipLocal = root.InverseTransformPoint(tipAnchor.position);
                // Coincident anchors (under 1mm apart) give no usable axis, so resolution fails
                // instead of falling back to bounds.
                return (tipLocal - baseLocal).sqrMagnitude > 1e-6f;
            }

            // Fallback: visible mesh bounds, in the passed root's local space.
            if (!TryLocalBounds(root, out var bmin, out var bmax)) return false;

            // Ties keep the earlier axis: a cube-shaped bounds box picks X.
            var size = bmax - bmin;
            int axis = 0;
            if (size.y > size[axis]) axis = 1;
            if (size.z > size[axis]) axis = 2;
            float length = size[axis];
            if (length < 0.0001f) return false;

            // The root sits at the handle, so the end nearer zero is the hand end and the other
            // end is the blade end.
            float near = bmin[axis];
            float far = bmax[axis];
            // The bounds end with the greater magnitude is farthest from the root/handle and
            // is taken as the tip end.
            bool tipHigh = Mathf.Abs(far) >= Mathf.Abs(near);
            float sign = tipHigh ? 1f : -1f;
            // Example: bounds 0..1 on Y with fraction 0.68 puts the tip at 0.97 and the base at
            // 0.32.
            float tipAlong = (tipHigh ? far : near) - sign * length * TipInset;
            // The fraction is clamped to 0.2..0.98 so the base never reaches the tip or passes
            // beyond the hand end.
            float baseAlong = (tipHigh ? far : near) - sign * length * Mathf.Clamp(fraction, 0.2f, 0.98f);

            var center = (bmin + bmax) * 0.5f;
            // Off-axis coordinates use the bounds centre, so the trail runs down the middle of the
            // blade.
            tipLocal = center; tipLocal[axis] = tipAlong;
            baseLocal = center; baseLocal[axis] = baseAlong;
            return true;
        }

        // Presentation VFX children (lightning/glow arcs parented to equipped weapons) must not
        // widen the fallback blade bounds.
        private static bool IsPresentationOnly(string objectName)
        {
            // The "WT " prefix match is case-sensitive, while the other checks ignore case.
            return objectName.StartsWith("WT ")
                || objectName.IndexOf("Lightning", StringComparison.OrdinalIgnoreCase) >= 0
                || objectName.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0
                || objectName.IndexOf("Spark", StringComparison.OrdinalIgnoreCase) >= 0
                || objectName.IndexOf("Trail", StringComparison.OrdinalIgnoreCase) >= 0
                || objectName.IndexOf("Aura", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool TryLocalBounds(Transform root, out Vector3 min, out Vector3 max)
        {
            // Starts inverted so the first corner sets both extremes; if no mesh is found these
            // sentinels are returned with false.
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            bool any = false;

            // Inactive children count too (true), so a hidden blade part still shapes the bounds.
            var meshFilters = root.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < meshFilters.Length; i++)
            {
                var mesh = meshFilters[i].sharedMesh;
                if (mesh == null || IsPresentationOnly(meshFilters[i].gameObject.name)) continue;
                any |= Encapsulate(root, meshFilters[i].transform, mesh.bounds, ref min, ref max);
            }
            var skinned = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skinned.Length; i++)
            {
                // sharedMesh bounds are in bind pose, so a skinned weapon's current deformation is
                // not reflected.
                var mesh = skinned[i].sharedMesh;
                if (mesh == null || IsPresentationOnly(skinned[i].gameObject.name)) continue;
                any |= Encapsulate(root, skinned[i].transform, mesh.bounds, ref min, ref max);
            }
            return any;
        }

        private static bool Encapsulate(Transform root, Transform from, Bounds b, ref Vector3 min, ref Vector3 max)
        {
            // Transform the 8 bounds corners into root-local space.
            var c = b.center; var e = b.extents;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on X, Y and Z, which covers all 8 corners.
                var corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                var local = root.InverseTransformPoint(from.TransformPoint(corner));
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
            }
            return true;
        }

        /// <summary>
        /// Depth-first search: the first match in child order wins, including a match nested under
        /// an earlier sibling.
        /// </summary>
        private static Transform FindDeep(Transform root, string childName)
        {
            for (int i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                if (child.name == childName) return child;
                var found = FindDeep(child, childName);
                if (found != null) return found;
            }
            return null;
        }
    }
}
