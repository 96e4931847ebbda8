/*
 * Mirrors the local player's active pet each frame. The panel hides when there is no player, no
 * pet control or no active pet. The three buttons are rebound every frame to the pet read in that
 * frame, and each toggle sends its command with the opposite of the pet's current flag.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// The local player's summoned pet: name, level, health and experience, its two behaviour
    /// switches (attack on its own, defend the owner) and Unsummon.
    /// </summary>
    public class UIPetStatus : MonoBehaviour
    {
        public GameObject panel;
        public Text nameText;
        public Text levelText;
        public Slider healthSlider;
        public Slider experienceSlider;
        public Button autoAttackButton;
        public Button defendOwnerButton;
        public Button unsummonButton;

        void Update()
        {
            Player player = Player.localPlayer;
            Pet pet = player != null && player.petControl != null ? player.petControl.activePet : null;
            if (pet == null)
            {
                panel.SetActive(false);
                return;
            }
            panel.SetActive(true);

            nameText.text = pet.name;
            levelText.text = pet.level.current.ToString();
            healthSlider.value = pet.health.Percent();
            // The experience bar is optional; name, level, health and all three buttons must be
            // assigned.
            if (experienceSlider != null) experienceSlider.value = pet.experience.Percent();

            // SetLabel writes to the first Text under the button, so a button built with a child
            // label shows "Attack: On" or "Attack: Off" instead of its own text.
            SetLabel(autoAttackButton, pet.autoAttack ? "Attack: On" : "Attack: Off");
            autoAttackButton.onClick.SetListener(() => pet.CmdSetAutoAttack(!pet.autoAttack));
            SetLabel(defendOwnerButton, pet.defendOwner ? "Defend: On" : "Defend: Off");
            defendOwnerButton.onClick.SetListener(() => pet.CmdSetDefendOwner(!pet.defendOwner));
            // Unsummon is greyed out whenever petControl.CanUnsummon() returns false; its listener
            // is still bound.
            unsummonButton.interactable = player.petControl.CanUnsummon();
            unsummonButton.onClick.SetListener(() => player.petControl.CmdUnsummon());
        }

        static void SetLabel(Button button, string label)
        {
            Text text = button.GetComponentInChildren<Text>();
            if (text != null) text.text = label;
        }
    }
}
