// Stand-in for the third-party character controller (Controller2k) that player movement uses: the
// capsule shape the game reads, and Move over flat ground (or the active terrain) with no level geometry.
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

        public bool isGrounded { get; private set; }

        // Moves by the motion and stops on the ground, which is the active terrain's height or y = 0.
        public void Move(Vector3 motion)
        {
            Vector3 next = transform.position + motion;
            float ground = GroundHeight(next);
            isGrounded = next.y <= ground + skinWidth + 0.001f;
            if (next.y < ground) next.y = ground;
            transform.position = next;
        }

        static float GroundHeight(Vector3 position)
        {
            Terrain[] terrains = Terrain.activeTerrains;
            if (terrains.Length == 0) return 0f;
            return terrains[0].SampleHeight(position) + terrains[0].GetPosition().y;
        }
    }
}
