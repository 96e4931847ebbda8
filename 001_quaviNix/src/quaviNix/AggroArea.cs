using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// A trigger sphere on a child of an entity (monsters, pets): whoever walks into it is
    /// reported to the owner as aggro, which decides whether to attack.
    /// </summary>
    [RequireComponent(typeof(SphereCollider))]
    public class AggroArea : MonoBehaviour
    {
        [Tooltip("The entity that notices; the parent when empty.")]
        public Entity owner;

        void Awake()
        {
            if (owner == null) owner = GetComponentInParent<Entity>();
        }

        // only the server decides about targets
        void OnTriggerEnter(Collider co)
        {
            Notice(co);
        }

        // entities standing inside keep being noticed, e.g. after the owner lost its target
        void OnTriggerStay(Collider co)
        {
            Notice(co);
        }

        void Notice(Collider co)
        {
            if (!NetworkServer.active || !enabled || owner == null) return;
            Entity entity = co.GetComponentInParent<Entity>();
            if (entity != null && entity != owner)
                owner.OnAggro(entity);
        }
    }
}
