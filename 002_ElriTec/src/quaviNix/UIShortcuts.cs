/*
 * Wires each HUD shortcut button once in Start and shows the row only while a local player exists.
 * Inventory, character, skills and guild are toggled by finding their windows at click time. The
 * map and menu buttons call whatever delegate another system has stored in the static fields.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// The row of window buttons on the HUD. The world map and the game menu belong to other
    /// systems, which install themselves in OpenWorldMap and OpenGameMenu.
    /// </summary>
    public class UIShortcuts : MonoBehaviour
    {
        public static Action OpenWorldMap;
        public static Action OpenGameMenu;

        public GameObject panel;
        public Button inventoryButton;
        public Button characterButton;
        public Button skillsButton;
        public Button guildButton;
        public Button worldMapButton;
        public Button gameMenuButton;

        void Start()
        {
            if (inventoryButton != null) inventoryButton.onClick.SetListener(ToggleInventory);
            if (characterButton != null) characterButton.onClick.SetListener(ToggleCharacter);
            if (skillsButton != null) skillsButton.onClick.SetListener(ToggleSkills);
            if (guildButton != null) guildButton.onClick.SetListener(ToggleGuild);
            // The lambda reads the static field at click time, so a handler installed after Start
            // still runs, and a click before any handler is installed does nothing.
            if (worldMapButton != null) worldMapButton.onClick.SetListener(() => OpenWorldMap?.Invoke());
            if (gameMenuButton != null) gameMenuButton.onClick.SetListener(() => OpenGameMenu?.Invoke());
        }

        void Update()
        {
            panel.SetActive(Player.localPlayer != null);
        }

        static void ToggleInventory()
        {
            UIInventory inventory = UIInventory.singleton;
            if (inventory == null) return;
            // The inventory is toggled on its logical open state and not on whether its object is
            // active, so a window still animating is sent the right way.
            if (inventory.IsLogicallyOpen) inventory.HideAnimated();
            else inventory.ShowAnimated();
        }

        static void ToggleSkills()
        {
            // Inactive objects are included in the search, so the window is found even while its
            // object is switched off.
            UISkills skills = FindAnyObjectByType<UISkills>(FindObjectsInactive.Include);
            if (skills != null) skills.ToggleAnimated();
        }

        static void ToggleCharacter()
        {
            UICharacterInfo info = FindAnyObjectByType<UICharacterInfo>(FindObjectsInactive.Include);
            // The character sheet is taken from the same object as UICharacterInfo; if either is
            // missing, the click does nothing.
            UICharacterSheet sheet = info != null ? info.GetComponent<UICharacterSheet>() : null;
            if (sheet != null) sheet.ToggleVisible();
        }

        static void ToggleGuild()
        {
            UIGuild guild = FindAnyObjectByType<UIGuild>(FindObjectsInactive.Include);
            // Guild has no toggle of its own: its panel's active flag is flipped directly.
            if (guild != null && guild.panel != null) guild.panel.SetActive(!guild.panel.activeSelf);
        }
    }
}
