/*
 * Drifts the object backward along its own forward axis every frame, and stops once the MMO
 * network manager leaves the offline state.
 */
using Mirror;
using UnityEngine;

namespace quaviNix
{
    public class CameraRide : MonoBehaviour
    {
        public float speed = 0.1f; // Speed at which the camera moves backward

        void Update()
        {
            NetworkManagerMMO networkManagerMMO = NetworkManager.singleton as NetworkManagerMMO;

            if (networkManagerMMO != null)
            {
                if (networkManagerMMO.state != NetworkState.Offline)
                {
                    // Destroy is deferred, so the move below still runs this frame; only this
                    // component goes, and the camera stays where it ended.
                    Destroy(this);
                }
            }

            // Constantly move the camera backward
            transform.position -= transform.forward * speed * Time.deltaTime;
        }
    }
}
