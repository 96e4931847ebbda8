using Mirror;
using UnityEngine;
using UnityEngine.Events;

namespace quaviNix
{
    // this addon serves as a simple demonstration of how to use the addon system.
    public class AddonExample : NetworkBehaviour
    {
        [SerializeField] public UnityEvent TestEvent;
        [SerializeField] public UnityEventString TestEventString;

        // <example function pattern>
        public void OnDeath()
        {
            Debug.LogWarning("ExampleAddon: OnDeath!");
        }
        // </example function pattern>

        void Start()
        {
            // Start fires the event once; a null event field would throw here.
            TestEvent.Invoke();
        }

        void Update()
        {
            // This fires every frame, so every listener runs once per frame.
            TestEventString.Invoke("42");
        }
    }

    public class ItemTemplate
    {
    }
}
