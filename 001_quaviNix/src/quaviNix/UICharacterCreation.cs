using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Opens the character creation screen from the lobby. The screen itself is the scene's
    /// creation panel (an ICustomCharacterCreationPanel such as UIWarriorCharacterCreation), which
    /// sends the CharacterCreateMsg and closes itself.
    /// </summary>
    public class UICharacterCreation : MonoBehaviour
    {
        public NetworkManagerMMO manager;
        // The root of the creation screen; the panel component is found on it or below it.
        public GameObject panel;

        ICustomCharacterCreationPanel CreationPanel()
        {
            if (panel == null) return null;
            foreach (MonoBehaviour behaviour in panel.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour is ICustomCharacterCreationPanel creation) return creation;
            return null;
        }

        public void Show()
        {
            ICustomCharacterCreationPanel creation = CreationPanel();
            if (creation == null)
            {
                Debug.LogError("UICharacterCreation: no character creation panel below " + (panel != null ? panel.name : "(none)") + ".");
                return;
            }
            creation.Show();
        }

        // Visible while the creation screen tells the manager it is open.
        public bool IsVisible()
        {
            return manager != null && manager.characterCreationVisible;
        }
    }
}
