/*
 * Forwards this water mesh's per-camera render callbacks to a WaterBase. The WaterBase is found
 * once at Start, on the parent if there is one, otherwise on this object.
 */
using UnityEngine;

namespace WaterFromStandardAssets
{
    // Display water and do reflection render

    [ExecuteInEditMode] // Make mirror live in ediit mode
    public class WaterTile : MonoBehaviour
    {
        public WaterBase waterBase;

        public void Start()
        {
            AcquireComponents();
        }

        void AcquireComponents()
        {
            // A reference assigned in the inspector is kept, so the lookup only runs when none is
            // set.
            if (!waterBase)
            {
                if (transform.parent)
                {
                    waterBase = transform.parent.GetComponent<WaterBase>();
                }
                else
                {
                    waterBase = transform.GetComponent<WaterBase>();
                }
            }
        }

        // Called when visible
        public void OnWillRenderObject()
        {
            if (waterBase)
            {
                waterBase.WaterTileBeingRendered(transform, Camera.current);
            }
        }
    }
}
