/*
 * A serializable UnityEvent passing an Entity, editable in the inspector.
 */
using UnityEngine.Events;

namespace quaviNix
{
    [System.Serializable] public class UnityEventEntity : UnityEvent<Entity> {}
}
