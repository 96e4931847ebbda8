using UnityEngine;

namespace quaviNix
{
    // helper script to synchronize the position of an
    // object to another one. useful to make GUI canvas objects
    // follow world objects
    public class CopyPosition : MonoBehaviour
    {
        // axes
        public bool x;
        public bool y;
        public bool z;
        public Transform target;

        void Update()
        {
            // Without a target the object stays where it is.
            if (!target) return;
            // Axes left false keep this object's own coordinate. Running in Update means the copy
            // can lag a frame behind targets moved later in the same frame.
            transform.position = new Vector3(
                x ? target.position.x : transform.position.x,
                y ? target.position.y : transform.position.y,
                z ? target.position.z : transform.position.z
            );
        }
    }
}
