// Stand-in for the third-party character controller (Controller2k) that player movement uses:
// only the capsule shape the game reads from it.
using UnityEngine;

namespace Controller2k
{
    public class CharacterController2k : MonoBehaviour
    {
        public Vector3 center;
        public float radius;
        public float height;
        public float skinWidth;
        public float slopeLimit;
        public LayerMask collisionLayerMask;
    }
}
