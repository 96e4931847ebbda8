using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// The minimap corner: a camera looking down on the local player from a height the plus and
    /// minus buttons change, and the name of the place. The map presentation may turn the camera
    /// off and rebind the buttons.
    /// </summary>
    public class UIMinimap : MonoBehaviour
    {
        public GameObject panel;
        public Camera minimapCamera;
        public Button plusButton;
        public Button minusButton;
        public Text sceneText;
        public float zoomMin = 10f;
        public float zoomMax = 80f;
        public float zoomStepSize = 5f;
        public float height = 30f;

        void Start()
        {
            if (plusButton != null) plusButton.onClick.SetListener(() => height = Mathf.Max(zoomMin, height - zoomStepSize));
            if (minusButton != null) minusButton.onClick.SetListener(() => height = Mathf.Min(zoomMax, height + zoomStepSize));
        }

        void Update()
        {
            Player player = Player.localPlayer;
            if (player == null)
            {
                panel.SetActive(false);
                return;
            }
            panel.SetActive(true);

            if (sceneText != null) sceneText.text = SceneManager.GetActiveScene().name;
            if (minimapCamera != null && minimapCamera.enabled)
            {
                minimapCamera.transform.position = player.transform.position + Vector3.up * height;
                minimapCamera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            }
        }
    }
}
