/*
 * Swaps the Animator's controller on clients to match the equipped weapon. After Start subscribes
 * to the equipment slot callback, any change to a slot whose required category starts with
 * "Weapon" reapplies the controller. The first profile whose prefix or weapon-family token matches
 * the equipped category wins; otherwise the default is used. A swap rebinds the Animator and
 * notifies the animation bridge, holster and skill clip components so they resynchronise. The
 * subscription is removed only in OnDestroy, so it persists while the component is disabled.
 */
using Mirror;
using UnityEngine;

namespace quaviNix
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerEquipment))]
    [RequireComponent(typeof(Animator))]
    public class PlayerWeaponAnimatorController : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] PlayerEquipment equipment;
        [SerializeField] Animator animator;

        [Header("Controllers")]
        [Tooltip("Normal controller used when no special weapon profile matches.")]
        [SerializeField] RuntimeAnimatorController defaultController;
        [Tooltip("Weapon-specific controller replacements.")]
        [SerializeField] WeaponAnimatorProfile[] profiles = new WeaponAnimatorProfile[0];

        bool subscribed;

        void Awake()
        {
            if (equipment == null) equipment = GetComponent<PlayerEquipment>();
            if (animator == null) animator = GetComponent<Animator>();
        }

        void Start()
        {
            if (!NetworkClient.active) return;
            Subscribe();
            ApplyControllerForEquippedWeapon();
        }

        void OnDestroy()
        {
            Unsubscribe();
        }

        void Subscribe()
        {
            if (subscribed || equipment == null) return;
            equipment.slots.Callback += OnEquipmentChanged;
            subscribed = true;
        }

        void Unsubscribe()
        {
            if (!subscribed || equipment == null) return;
            equipment.slots.Callback -= OnEquipmentChanged;
            subscribed = false;
        }

        void OnEquipmentChanged(SyncList<ItemSlot>.Operation operation, int index, ItemSlot oldSlot, ItemSlot newSlot)
        {
            // The index is checked against slotInfo so an index without slot metadata is ignored.
            // The "Weapon" prefix test is case-sensitive.
            if (index < 0 || index >= equipment.slotInfo.Length) return;
            if (!equipment.slotInfo[index].requiredCategory.StartsWith("Weapon", System.StringComparison.Ordinal)) return;
            ApplyControllerForEquippedWeapon();
        }

        void ApplyControllerForEquippedWeapon()
        {
            string equippedCategory = equipment.GetEquippedWeaponCategory();
            RuntimeAnimatorController target = defaultController;

            if (!string.IsNullOrWhiteSpace(equippedCategory))
            {
                foreach (WeaponAnimatorProfile profile in profiles)
                {
                    if (string.IsNullOrWhiteSpace(profile.categoryPrefix) || profile.controller == null) continue;
                    if (!CategoryMatches(equippedCategory, profile.categoryPrefix)) continue;
                    target = profile.controller;
                    break;
                }
            }

            // A null target, meaning no default and no match, leaves the current controller.
            // Reassigning the same controller is skipped because a swap resets every layer state.
            if (target == null || animator.runtimeAnimatorController == target) return;

            // Replacing the controller resets every layer state, so rebind right away
            // and let the dependent presentation components resynchronise.
            animator.applyRootMotion = false;
            animator.runtimeAnimatorController = target;
            animator.Rebind();
            animator.Update(0f);

            WTPlayerAnimationBridge bridge = GetComponent<WTPlayerAnimationBridge>();
            if (bridge != null) bridge.NotifyWeaponControllerChanged();
            WTWeaponHolsterPresentation holster = GetComponent<WTWeaponHolsterPresentation>();
            if (holster != null) holster.NotifyAnimatorControllerApplied();
            GetComponent<WTSkillClipPresentation>()?.NotifyAnimatorRebind();
        }

        /// <summary>
        /// Example: equipped "WeaponStaffFire" with prefix "WeaponMagicStaff" fails the prefix test
        /// but matches on the Staff token. A Bow match is refused when either string contains
        /// "Crossbow". All tests are ordinal and case-sensitive.
        /// </summary>
        static bool CategoryMatches(string equippedCategory, string prefix)
        {
            if (equippedCategory.StartsWith(prefix, System.StringComparison.Ordinal)) return true;
            // Treat the weapon family token as authoritative when the controller
            // prefix carries additional naming around it.
            if (HasToken(equippedCategory, "Crossbow") && HasToken(prefix, "Crossbow")) return true;
            if (HasToken(equippedCategory, "TwoHandedAxe") && HasToken(prefix, "TwoHandedAxe")) return true;
            if (HasToken(equippedCategory, "TwoHandedSword") && HasToken(prefix, "TwoHandedSword")) return true;
            if (HasToken(equippedCategory, "Bow") && HasToken(prefix, "Bow") &&
                !HasToken(equippedCategory, "Crossbow") && !HasToken(prefix, "Crossbow")) return true;
            if (HasToken(equippedCategory, "Staff") && HasToken(prefix, "Staff")) return true;
            return false;
        }

        static bool HasToken(string value, string token)
        {
            return value.IndexOf(token, System.StringComparison.Ordinal) >= 0;
        }
    }
}
