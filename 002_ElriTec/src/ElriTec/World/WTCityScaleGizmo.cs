/*
 * Holds settings for a city planning overlay: a centre, toggles for rings, labels, cardinal
 * guides, octagon and Forum outlines, a compass rotation, terrain following and a height offset.
 * No drawing happens in this class; CenterPosition falls back to this object's own position when
 * no centre is set.
 */
using UnityEngine;

namespace ElriTec.World
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Wandering Tales/World/City Scale Guide")]
    public sealed class WTCityScaleGizmo : MonoBehaviour
    {
        [Tooltip("Optional planning centre. When empty, this guide object's transform is used.")]
        public Transform center;

        public Vector3 CenterPosition => center != null ? center.position : transform.position;

        public bool showRings = true;
        public bool showLabels = true;
        public bool showCardinalGuides = true;

        public bool showOctagonGuide = true;

        [Tooltip("Shows the editor-only 28 m by 28 m chamfered Forum planning outline.")]
        public bool showForumGuide = true;

        /// <summary>
        /// Unlike the other guide toggles, this one starts off.
        /// </summary>
        public bool showMaxOctagon;

        [Tooltip("Degrees clockwise from Unity +Z used as planning North. 90 degrees maps Wandering Tales North to Unity +X.")]
        public float compassRotation = 90f;

        [Tooltip("Samples Terrain heights for each line point. Leave off for the normal flat planning overlay.")]
        public bool followTerrain;

        [Min(0f)]
        [Tooltip("Height above the centre plane or sampled Terrain, preventing z-fighting.")]
        public float verticalOffset = 0.35f;
    }
}
