// Replacement for the networking library's NetworkStartPosition: marks a place where players start;
// it registers itself with NetworkManager while it exists.
using UnityEngine;

namespace Mirror
{
    public class NetworkStartPosition : MonoBehaviour
    {
        void Awake()
        {
            NetworkManager.RegisterStartPosition(transform);
        }

        void OnDestroy()
        {
            NetworkManager.UnRegisterStartPosition(transform);
        }
    }
}
