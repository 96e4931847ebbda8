using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// The character window. Its panel hosts the character sheet (UICharacterSheet), which builds
    /// the visible window and takes over the equipment slots; this class opens it with the hotkey
    /// and hands it the local player every frame while it is shown.
    /// </summary>
    public class UICharacterInfo : MonoBehaviour
    {
        public KeyCode hotKey = KeyCode.C;
        public GameObject panel;
        public Text attributesText;

        UICharacterSheet sheet;
        bool hadPlayer;

        // The sheet finds its parts among the shown objects, so it is built while the panel is
        // still shown, as it comes from the prefab; the window then starts closed.
        void Awake()
        {
            if (EnsureSheet() != null) sheet.HideImmediate();
        }

        // Built once there is a panel: it may be assigned after this component is added.
        UICharacterSheet EnsureSheet()
        {
            if (sheet == null && panel != null)
            {
                sheet = GetComponent<UICharacterSheet>();
                if (sheet == null) sheet = gameObject.AddComponent<UICharacterSheet>();
                sheet.Initialize(this);
            }
            return sheet;
        }

        void Update()
        {
            Player player = Player.localPlayer;
            if (player == null)
            {
                // Closed once when the player leaves; a window shown without any player (a layout
                // preview) is left alone.
                if (hadPlayer && EnsureSheet() != null) sheet.HideImmediate();
                hadPlayer = false;
                return;
            }
            hadPlayer = true;
            if (EnsureSheet() == null) return;

            if (Input.GetKeyDown(hotKey) && !UIUtils.AnyInputActive())
                sheet.ToggleVisible();

            if (panel.activeSelf)
            {
                sheet.Refresh(player);
                if (attributesText != null)
                {
                    attributesText.text =
                        "Level: " + player.level.current + "\n" +
                        "Health: " + player.health.current + " / " + player.health.max + "\n" +
                        "Mana: " + player.mana.current + " / " + player.mana.max + "\n" +
                        "Damage: " + player.combat.damage + "\n" +
                        "Defense: " + player.combat.defense;
                }
            }
        }
    }
}
