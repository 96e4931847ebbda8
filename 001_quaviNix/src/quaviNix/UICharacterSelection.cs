using Mirror;
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// The lobby window: shown while the account is in the lobby and the creation screen is
    /// closed. Enter the world with the selected character, delete it, create a new one, or quit.
    /// The list of characters itself is built by UICharacterSelectionPresentation.
    /// </summary>
    public class UICharacterSelection : MonoBehaviour
    {
        public UICharacterCreation uiCharacterCreation;
        public UIConfirmation uiConfirmation;
        public NetworkManagerMMO manager;
        public GameObject panel;
        public Button startButton;
        public Button deleteButton;
        public Button createButton;
        public Button quitButton;

        void Update()
        {
            // Hidden while creating a character, so only one of the two windows takes input.
            bool creating = uiCharacterCreation != null && uiCharacterCreation.IsVisible();
            if (manager == null || manager.state != NetworkState.Lobby || creating)
            {
                panel.SetActive(false);
                return;
            }

            panel.SetActive(true);
            CharactersAvailableMsg.CharacterPreview[] characters = manager.charactersAvailableMsg.characters;
            int count = characters != null ? characters.Length : 0;
            bool selected = manager.selection >= 0 && manager.selection < count;

            startButton.gameObject.SetActive(selected);
            startButton.onClick.SetListener(() =>
            {
                // The selection is read at the click, not when the listener was set.
                int index = manager.selection;
                if (index < 0 || index >= CharacterCount()) return;
                GameplayWorldTransition.GetOrCreate(manager).EnterWorld(index);
            });

            deleteButton.gameObject.SetActive(selected);
            deleteButton.onClick.SetListener(() =>
            {
                int index = manager.selection;
                if (index < 0 || index >= CharacterCount()) return;
                string characterName = manager.charactersAvailableMsg.characters[index].name;
                UnityEngine.Events.UnityAction delete = () => NetworkClient.Send(new CharacterDeleteMsg { index = index });
                if (uiConfirmation != null)
                    uiConfirmation.Show("Do you really want to delete " + characterName + "?", delete);
                else
                    delete();
            });

            createButton.interactable = count < manager.characterLimit;
            createButton.onClick.SetListener(() =>
            {
                if (uiCharacterCreation != null && CharacterCount() < manager.characterLimit)
                    uiCharacterCreation.Show();
            });

            quitButton.onClick.SetListener(NetworkManagerMMO.Quit);
        }

        int CharacterCount()
        {
            CharactersAvailableMsg.CharacterPreview[] characters = manager.charactersAvailableMsg.characters;
            return characters != null ? characters.Length : 0;
        }
    }
}
