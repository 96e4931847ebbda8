/*
 * Lets a targeted spell use the unit under the pointer on a Player or Party frame when no explicit
 * target is given. Settings live in PlayerPrefs. Before scene load, a resolver is installed on
 * WTMouseoverCastTarget; it calls TryResolveTarget and gets 0 on failure. Each
 * WTMouseoverFrameTarget writes pointer enter and exit into one shared hovered slot, and the
 * resolver reads the entity behind that slot, the frame drag flags and the focus state.
 */
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    /// <summary>Optional mouse-over replacement for an explicit spell target.</summary>
    public static class WTMouseoverCasting
    {
        public const bool DefaultEnabled = false;
        public const WTMouseoverModifier DefaultModifier = WTMouseoverModifier.None;
        public const string EnabledPrefsKey = "WT_MouseoverCasting_Enabled_v1";
        public const string ModifierPrefsKey = "WT_MouseoverCasting_Modifier_v1";

        public static bool Enabled => PlayerPrefs.GetInt(EnabledPrefsKey, 0) == 1;
        /// <summary>
        /// Stored values outside the four modifier slots are clamped, so a hand-edited pref of 9
        /// reads as 3.
        /// </summary>
        public static WTMouseoverModifier Modifier => (WTMouseoverModifier)Mathf.Clamp(PlayerPrefs.GetInt(ModifierPrefsKey, 0), 0, 3);

        public static void SetEnabled(bool value)
        {
            PlayerPrefs.SetInt(EnabledPrefsKey, value ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static void SetModifier(WTMouseoverModifier value)
        {
            PlayerPrefs.SetInt(ModifierPrefsKey, Mathf.Clamp((int)value, 0, 3));
            PlayerPrefs.Save();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void InstallResolver()
        {
            WTMouseoverCastTarget.ResolveNetId = ResolveNetId;
        }

        static uint ResolveNetId(Player caster, Skill skill)
        {
            return TryResolveTarget(caster, skill, out uint netId) ? netId : 0U;
        }

        /// <summary>
        /// Cycles through the four modifiers and wraps around: 3 + 1 gives 4 % 4 = 0.
        /// </summary>
        public static WTMouseoverModifier NextModifier(WTMouseoverModifier value)
        {
            return (WTMouseoverModifier)(((int)value + 1) % 4);
        }

        public static bool ModifierSatisfied(WTMouseoverModifier modifier)
        {
            switch (modifier)
            {
                case WTMouseoverModifier.Shift: return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                case WTMouseoverModifier.Ctrl: return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                case WTMouseoverModifier.Alt: return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                default: return true;
            }
        }

        public static bool TryResolveTarget(Player caster, Skill skill, out uint netId)
        {
            netId = 0;
            // Ground-targeted skills never take a mouse-over unit, and netId stays 0 on every
            // false return.
            if (caster == null || skill.data == null || skill.data.RequiresGroundTarget) return false;

            Entity candidate = WTMouseoverFrameTarget.CurrentEntity;
            bool suitable = IsSuitableTarget(caster, skill.data, candidate);
            bool blocked = UIUtils.AnyInputActive() ||
                           WTMouseoverFrameTarget.AnyFrameDragging ||
                           IsTextFieldFocused();
            // Explicit target is passed as false here. The netIdentity read is reached only when
            // suitable is true, and IsSuitableTarget grants that only for a non-null candidate, so
            // this short-circuit order prevents a null dereference.
            if (!ShouldCaptureMouseover(Enabled, false, suitable, blocked, ModifierSatisfied(Modifier)) ||
                candidate.netIdentity == null)
                return false;

            netId = candidate.netId;
            return netId != 0;
        }

        public static bool ShouldCaptureMouseover(bool enabled, bool explicitTarget, bool suitableSkillTarget, bool inputBlocked, bool modifierSatisfied)
        {
            return enabled && !explicitTarget && suitableSkillTarget && !inputBlocked && modifierSatisfied;
        }

        /// <summary>
        /// Self is never a target. Damage needs health and CanAttack. Heals go to supportable
        /// players when the skill can heal others, or to healing training targets that have health.
        /// Buffs go to supportable players or, with canBuffEnemies, to attackable units. Every
        /// other skill type is refused.
        /// </summary>
        public static bool IsSuitableTarget(Player caster, ScriptableSkill skill, Entity candidate)
        {
            if (caster == null || skill == null || candidate == null || candidate == caster || candidate.netIdentity == null)
                return false;

            if (skill is DamageSkill)
                return candidate.health != null && caster.CanAttack(candidate);

            if (skill is TargetHealSkill heal)
            {
                bool player = candidate is Player && heal.canHealOthers && WTPvPRules.MaySupport(caster, candidate);
                bool healingTraining = WTTrainingTargetRules.IsHealingTrainingTarget(candidate) && candidate.health != null;
                return player || healingTraining;
            }

            if (skill is TargetBuffSkill buff)
            {
                if (candidate is Player && buff.canBuffOthers && WTPvPRules.MaySupport(caster, candidate)) return true;
                return buff.canBuffEnemies && caster.CanAttack(candidate);
            }
            return false;
        }

        /// <summary>
        /// Only a selected InputField counts as focus; other selected objects do not block capture.
        /// </summary>
        static bool IsTextFieldFocused()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return selected != null && selected.GetComponent<InputField>() != null;
        }
    }

    /// <summary>Tracks explicit hover over the Player and Party frame presentation roots.</summary>
    public sealed class WTMouseoverFrameTarget : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// One slot is shared by all frames, and the frame entered last wins.
        /// </summary>
        static WTMouseoverFrameTarget hovered;
        static bool unitFrameDragging;
        static bool partyFrameDragging;

        public static bool AnyFrameDragging => unitFrameDragging || partyFrameDragging;

        public static void SetUnitFrameDragging(bool value)
        {
            unitFrameDragging = value;
        }

        public static void SetPartyFrameDragging(bool value)
        {
            partyFrameDragging = value;
        }

        public static Entity CurrentEntity
        {
            get
            {
                // The entity is resolved on each read, so it follows whatever the frame currently
                // shows.
                return hovered != null && hovered.isActiveAndEnabled ? hovered.ResolveEntity() : null;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            hovered = this;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Clears only if the slot still holds this frame, because entering a neighbouring
            // frame may set the slot before this exit arrives.
            if (hovered == this) hovered = null;
        }

        void OnDisable()
        {
            // Keeps a frame that is disabled or destroyed from staying the hovered one.
            if (hovered == this) hovered = null;
        }

        Entity ResolveEntity()
        {
            // A party frame view takes precedence over a unit frame view on the same object; with
            // neither, there is no entity.
            WTPartyFrameView party = GetComponent<WTPartyFrameView>();
            if (party != null) return party.ObservedMember;

            WTUnitFrameView unit = GetComponent<WTUnitFrameView>();
            return unit != null ? WTPartyFrameController.ResolveUnitFrameMouseover(unit.kind) : null;
        }
    }
}
