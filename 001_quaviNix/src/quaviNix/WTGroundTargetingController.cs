/*
 * Runs the local player's aim-on-ground mode for a skill. Begin adds or reuses this component on
 * the player and enters targeting for a skill index. While targeting, Update checks each frame
 * that the skill is still usable and raycasts the mouse onto the ground. It moves an indicator
 * that shows whether the point is in range, and a valid left click confirms. Confirming stores the
 * point on the player and asks the skills to use that index. Escape through UICancelRouter, a
 * right click or a failed check all end the mode through Cancel. During targeting the component
 * wraps UIUtils.extraWorldClickBlock and restores the previous delegate on Cancel.
 */
using System;
using UnityEngine;

namespace quaviNix {
    /// <summary>
    /// The negative order makes Unity run this Update before scripts left at the default order of
    /// 0.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    [DisallowMultipleComponent]
    public sealed class WTGroundTargetingController : MonoBehaviour {
        /// <summary>
        /// Local is set only for the local player's instance and cleared when that instance is
        /// disabled or destroyed.
        /// </summary>
        public static WTGroundTargetingController Local { get; private set; }
        public static bool IsActive => Local != null && Local.active;
        /// <summary>
        /// Reads -1 whenever no targeting is in progress.
        /// </summary>
        public static int ActiveSkillIndex => IsActive ? Local.skillIndex : -1;

        Player player;
        int skillIndex = -1;
        bool active;
        bool hasHit;
        bool placementValid;
        Vector3 worldPoint;
        Vector3 worldNormal = Vector3.up;
        GroundIndicator indicator;
        Func<bool> previousWorldClickBlock;
        bool clickBlockInstalled;

        public static void Begin(Player player, int skillIndex) {
            // Remote players never enter targeting.
            if (player == null || !player.isLocalPlayer) return;
            var controller = player.GetComponent<WTGroundTargetingController>();
            if (controller == null) controller = player.gameObject.AddComponent<WTGroundTargetingController>();
            controller.Enter(skillIndex);
        }

        public static void CancelLocal() {
            Local?.Cancel();
        }

        void Awake() {
            player = GetComponent<Player>();
        }

        void OnEnable() {
            if (player != null && player.isLocalPlayer) Local = this;
        }

        void OnDisable() {
            if (Local == this) Local = null;
            Cancel();
        }

        void OnDestroy() {
            if (Local == this) Local = null;
            Cancel();
        }

        void Enter(int index) {
            if (player == null || player.skills == null) return;
            // Entering again while active cancels first. That unregisters the key handler, removes
            // the click block and destroys the indicator before they are set up again.
            if (active) Cancel();
            // An out-of-range index leaves the controller inactive, because any previous targeting
            // was already cancelled.
            if (index < 0 || index >= player.skills.skills.Count) return;

            skillIndex = index;
            active = true;
            hasHit = false;
            placementValid = false;
            if (Local == null && player.isLocalPlayer) Local = this;
            // This registration is paired with the Unregister in Cancel, which runs on every exit
            // path.
            UICancelRouter.Register(OnCancelKey);
            InstallWorldClickBlock();

            // Cancel destroys the indicator, so each new targeting session creates a fresh one.
            if (indicator == null) indicator = GroundIndicator.Create();
            indicator.Hide();
        }

        public void Cancel() {
            // With nothing active and no indicator, only the router entry and the click block are
            // cleaned up. This lets OnDisable and OnDestroy call Cancel repeatedly.
            if (!active && indicator == null) {
                RestoreWorldClickBlock();
                UICancelRouter.Unregister(OnCancelKey);
                return;
            }

            active = false;
            skillIndex = -1;
            hasHit = false;
            placementValid = false;
            indicator?.Hide();
            indicator?.Destroy();
            indicator = null;
            UICancelRouter.Unregister(OnCancelKey);
            RestoreWorldClickBlock();
        }

        /// <summary>
        /// Reports true only when the key actually ended targeting.
        /// </summary>
        bool OnCancelKey() {
            if (!active) return false;
            Cancel();
            return true;
        }

        void InstallWorldClickBlock() {
            if (clickBlockInstalled) return;
            previousWorldClickBlock = UIUtils.extraWorldClickBlock;
            UIUtils.extraWorldClickBlock = CombinedWorldClickBlock;
            clickBlockInstalled = true;
        }

        void RestoreWorldClickBlock() {
            if (!clickBlockInstalled) return;
            // The previous delegate is put back only if the global still holds this instance's
            // delegate. A block installed later by other code is kept.
            if (UIUtils.extraWorldClickBlock == CombinedWorldClickBlock)
                UIUtils.extraWorldClickBlock = previousWorldClickBlock;
            previousWorldClickBlock = null;
            clickBlockInstalled = false;
        }

        bool CombinedWorldClickBlock() {
            // World clicks are blocked while targeting; otherwise the decision goes to whatever
            // block was installed before.
            return active || (previousWorldClickBlock != null && previousWorldClickBlock());
        }

        void Update() {
            if (!active || player == null || !player.isLocalPlayer) return;
            if (!IsStillValid()) {
                Cancel();
                return;
            }

            if (Input.GetMouseButtonDown(1)) {
                Cancel();
                return;
            }

            Skill skill = player.skills.skills[skillIndex];
            Camera camera = Camera.main;
            RaycastHit hit = default;
            // Without a main camera, this counts as no hit and the indicator is hidden.
            hasHit = camera != null && WTGroundPoint.TryRaycastMouse(camera, Input.mousePosition, player, out hit);
            if (hasHit) {
                worldPoint = hit.point;
                worldNormal = hit.normal;
                float range = skill.data.GetGroundPlacementRange(player, skill.level);
                // Range is measured horizontally from the player to the hit point, with
                // WTGroundPoint's 0.25 tolerance.
                placementValid = WTGroundPoint.IsWithinHorizontalRange(player.transform.position, worldPoint, range);
                indicator?.Show(
                    worldPoint + worldNormal * WTGroundPoint.SurfaceOffset,
                    worldNormal,
                    skill.data.GetGroundIndicatorRadius(skill.level),
                    placementValid);
            } else {
                placementValid = false;
                indicator?.Hide();
            }

            if (Input.GetMouseButtonDown(0)) {
                // A click over the UI or during a drag returns without confirming, and targeting
                // stays active.
                if (Utils.IsCursorOverUserInterface() || UIUtils.IsUIDragActive) return;
                if (hasHit && placementValid) Confirm();
                // Invalid or missed world clicks are consumed while targeting.
            }
        }

        bool IsStillValid() {
            if (player == null || player.skills == null || skillIndex < 0 || skillIndex >= player.skills.skills.Count) return false;
            if (player.health == null || player.health.current <= 0) return false;
            string state = player.state;
            // Any of these player states ends targeting on the next frame.
            if (state == "DEAD" || state == "STUNNED" || state == "TRADING" || state == "CRAFTING") return false;
            Skill skill = player.skills.skills[skillIndex];
            if (skill.level <= 0 || skill.data == null || !skill.data.RequiresGroundTarget || !skill.IsReady()) return false;
            if (skill.data.CheckSelf(player, skill.level)) return true;
            return player.mana.current < skill.ManaCostFor(player);
        }

        void Confirm() {
            // The index, point and owner are copied because Cancel resets skillIndex to -1.
            int index = skillIndex;
            Vector3 point = worldPoint;
            Player owner = player;
            Cancel();
            if (owner == null || owner.skills == null) return;
            // The ground point is stored on the player before the use request for that skill
            // index.
            owner.SetClientGroundPoint(index, point);
            owner.skills.TryUse(index, false);
        }
    }
}
