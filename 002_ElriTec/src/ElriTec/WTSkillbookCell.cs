/*
 * Hovering over a skillbook cell or starting to drag it passes the name stored by Configure to
 * WTSkillUnlockFeedback.Acknowledge.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ElriTec
{
    internal sealed class WTSkillbookCell : MonoBehaviour, IPointerEnterHandler, IBeginDragHandler
    {
        /// <summary>
        /// Stays null until Configure is called, and both handlers pass it on unchanged.
        /// </summary>
        private string skillName;

        public void Configure(string name)
        {
            skillName = name;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            WTSkillUnlockFeedback.Acknowledge(skillName);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            WTSkillUnlockFeedback.Acknowledge(skillName);
        }
    }
}
