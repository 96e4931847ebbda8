/*
 * Serializable entry tying a body section to a mannequin skinned renderer, together with a name
 * used to find that renderer again.
 */
using System;
using UnityEngine;

namespace quaviNix
{
    [Serializable]
    public class MannequinBodySectionRenderer
    {
        public BodySectionMask section;
        [Tooltip("Exact name of the mannequin renderer used to repair a missing reference.")]
        public string rendererName;
        public SkinnedMeshRenderer renderer;
    }
}
