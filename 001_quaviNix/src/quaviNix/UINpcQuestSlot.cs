/*
 * Holds the description text and action button that UINpcQuests fills per quest.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    public class UINpcQuestSlot : MonoBehaviour
    {
        public Text descriptionText;
        public Button actionButton;
    }
}
