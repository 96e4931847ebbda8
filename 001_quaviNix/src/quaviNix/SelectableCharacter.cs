/*
 * Shares one selection index through the network manager: clicking claims it and shows the
 * indicator, and each frame an unselected character clears its indicator.
 */
using Mirror;
using UnityEngine;

namespace quaviNix
{
    [RequireComponent(typeof(PlayerIndicator))]
    [DisallowMultipleComponent]
    public class SelectableCharacter : MonoBehaviour
    {
        public int index = -1;

        void OnMouseDown()
        {
            ((NetworkManagerMMO)NetworkManager.singleton).selection = index;
            GetComponent<PlayerIndicator>().SetViaParent(transform);
        }

        void Update()
        {
            if (((NetworkManagerMMO)NetworkManager.singleton).selection != index)
                GetComponent<PlayerIndicator>().Clear();
        }
    }
}
