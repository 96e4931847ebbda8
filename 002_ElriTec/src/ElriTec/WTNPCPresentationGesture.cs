/*
 * Exposes one public method per gesture that sets the matching trigger on a presentation Animator,
 * plus inspector context-menu items to preview each gesture.
 */
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// Fires presentation gesture triggers on an NPC's visual Animator.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WTNPCPresentationGesture : MonoBehaviour
    {
        [Tooltip("The visual Animator for this role. Functional entity prefabs may keep this on their nested presentation child.")]
        public Animator presentationAnimator;

        void Reset()
        {
            // Editor default when the component is added or reset: the first Animator found on
            // this object or its children.
            presentationAnimator = GetComponentInChildren<Animator>();
        }

        public void TriggerTalk()
        {
            Trigger("Talk");
        }

        public void TriggerOffer()
        {
            Trigger("Offer");
        }

        public void TriggerWork()
        {
            Trigger("Work");
        }

        public void TriggerThink()
        {
            Trigger("Think");
        }

        [ContextMenu("Preview Talk")]
        void PreviewTalk()
        {
            TriggerTalk();
        }

        [ContextMenu("Preview Offer")]
        void PreviewOffer()
        {
            TriggerOffer();
        }

        [ContextMenu("Preview Work")]
        void PreviewWork()
        {
            TriggerWork();
        }

        [ContextMenu("Preview Think")]
        void PreviewThink()
        {
            TriggerThink();
        }

        void Trigger(string trigger)
        {
            // A missing animator or controller turns every trigger into a no-op, and each name
            // passed here must exist as a trigger parameter in that controller.
            if (presentationAnimator != null && presentationAnimator.runtimeAnimatorController != null)
                presentationAnimator.SetTrigger(trigger);
        }
    }
}
