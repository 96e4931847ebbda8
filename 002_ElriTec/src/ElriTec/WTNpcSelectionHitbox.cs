using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Makes a child object clickable: a trigger capsule that forwards mouse
    /// clicks to the parent Entity's pointer selection.
    /// </summary>
    [RequireComponent(typeof(CapsuleCollider))]
    [DisallowMultipleComponent]
    public sealed class WTNpcSelectionHitbox : MonoBehaviour
    {
        Entity entity;

        void Awake()
        {
            CacheEntity();
            // A trigger collider still receives OnMouseDown but does not physically collide.
            GetComponent<CapsuleCollider>().isTrigger = true;
        }

        void OnValidate()
        {
            var collider = GetComponent<CapsuleCollider>();
            if (collider != null) collider.isTrigger = true;
        }

        void OnMouseDown()
        {
            // The parent Entity is looked up again if it was missing at Awake.
            if (entity == null) CacheEntity();
            if (entity != null) entity.TrySelectFromPointer();
        }

        void CacheEntity()
        {
            entity = GetComponentInParent<Entity>();
        }
    }
}
