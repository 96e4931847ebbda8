using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// A modal message with one close button, used for server errors, registration results and
    /// other notices. A second message while one is showing is added below it, so nothing is lost.
    /// </summary>
    public class UIPopup : MonoBehaviour
    {
        public static UIPopup singleton;

        public GameObject panel;
        public Text messageText;
        public Button closeButton;

        void Awake()
        {
            if (singleton == null) singleton = this;
            if (closeButton != null) closeButton.onClick.AddListener(Hide);
        }

        void OnDestroy()
        {
            if (singleton == this) singleton = null;
        }

        public void Show(string message)
        {
            if (panel.activeSelf && !string.IsNullOrEmpty(messageText.text))
                messageText.text += "\n" + message;
            else
                messageText.text = message;
            panel.SetActive(true);
        }

        public void Hide()
        {
            panel.SetActive(false);
            messageText.text = "";
        }
    }
}
