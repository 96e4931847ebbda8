using UnityEngine;
using quaviNix;

namespace ElriTec
{
    // Extra trigger box that selects the parent entity when it is clicked.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(BoxCollider))]
    public sealed class MonsterSelectionHitbox : MonoBehaviour
    {
        Entity entity;

        void Awake()
        {
            entity = GetComponentInParent<Entity>();
            // A trigger receives mouse clicks without blocking movement or physics contact.
            GetComponent<BoxCollider>().isTrigger = true;  // clickability only; never a terrain obstacle
        }

        void OnMouseDown()
        {
            // Without an Entity parent a click does nothing.
            if (entity != null) entity.TrySelectFromPointer();
        }
    }
}
