/*
 * Moves a player's weapon, clawed off-hand and shield models between hand sockets and body holster
 * mounts, and times that move to take-out animations, over Mirror networking. The server owns a
 * single drawn flag (`replicatedDrawn`). Skills, auto-attack intent commands, a manual toggle,
 * per-frame sheath deadlines and `WTWeaponHolsterAutoPolicy` all set it. Each client reacts in the
 * SyncVar hook by starting a timed Drawing or Sheathing phase that `Update` advances, reparenting
 * each visual once elapsed time passes its handoff point. Visuals are found from equipment slots
 * by `BindSlot` before each transition, while death, mounting and frontend previews snap straight
 * to a final state.
 */
using System.Collections;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// `DefaultExecutionOrder(60)` makes Unity run this component's `Update` after scripts left at
    /// the default order of 0.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Player))]
    [RequireComponent(typeof(PlayerEquipment))]
    [RequireComponent(typeof(Animator))]
    [DefaultExecutionOrder(60)]
    public sealed class WTWeaponHolsterPresentation : NetworkBehaviour
    {
        /// <summary>
        /// The server sheath deadline is set this far ahead of `NetworkTime.time`. The client-side
        /// attack-snap fallback waits this plus 2 seconds.
        /// </summary>
        public const float AutoSheathSeconds = 5f;

        /// <summary>
        /// `ResolveClip` picks these clips by take-out family. An unassigned clip resolves to null,
        /// and `ClipLength` then uses 1.2 seconds.
        /// </summary>
        [Header("Take-Out Clips")]
        [SerializeField] private AnimationClip takeOutL1;
        [SerializeField] private AnimationClip takeOutR1;
        [SerializeField] private AnimationClip takeOutL2;
        [SerializeField] private AnimationClip takeOutR2;
        [SerializeField] private AnimationClip takeOutL3;
        [SerializeField] private AnimationClip takeOutR3;
        [SerializeField] private AnimationClip takeOutL4;
        [SerializeField] private AnimationClip takeOutR4;

        private Player player;
        private PlayerEquipment equipment;
        private PlayerMountControl mountControl;
        private Animator animator;
        private WTWeaponHolsterAnimator holsterAnimator;

        /// <summary>
        /// This flag is authoritative and written only on the server, and only when the new value
        /// differs. On clients the hook turns each change into a draw or sheath transition.
        /// </summary>
        [SyncVar(hook = nameof(OnReplicatedDrawnChanged))]
        private bool replicatedDrawn;

        /// <summary>
        /// This is the local visual state. Drawing and Sheathing are transient phases that `Update`
        /// advances until `transitionDuration` is reached.
        /// </summary>
        private WTWeaponVisualPhase phase = WTWeaponVisualPhase.Sheathed;
        /// <summary>
        /// Holds the `Time.time` of a local snap made by `CompleteDrawForAttack`. Zero means no
        /// snap is pending.
        /// </summary>
        private float attackSnapAt;
        /// <summary>
        /// Server deadline in `NetworkTime` seconds. `double.MaxValue` means there is no timeout,
        /// as used for a manual draw.
        /// </summary>
        private double serverSheathAt;
        private bool serverAutoAttackIntentHold;
        private bool serverManualDrawHold;
        /// <summary>
        /// Counts seconds from 0 since the current transition began. It is compared against the
        /// handoff times and `transitionDuration`.
        /// </summary>
        private float transitionElapsed;
        private float transitionDuration = 1f;
        /// <summary>
        /// Handoff times are elapsed seconds at which a visual changes parent. A single transition
        /// uses `handoffElapsed`/`handedOff`, and a dual one uses the left and right pairs.
        /// </summary>
        private float handoffElapsed;
        private float leftHandoffElapsed;
        private float rightHandoffElapsed;
        private bool handedOff;
        private bool leftHandedOff;
        private bool rightHandedOff;
        private bool dualTransition;

        /// <summary>
        /// These are existing scene objects found during binding. They are reparented and posed
        /// here, and destroyed only by `ClearTrackedVisuals`.
        /// </summary>
        private GameObject weaponVisual;
        private GameObject offHandVisual;
        private GameObject shieldVisual;

        private Transform weaponDrawnParent;
        private Transform offHandDrawnParent;
        private Transform shieldDrawnParent;

        /// <summary>
        /// Local transform captured while the visual was a direct child of its drawn parent.
        /// `ParentTo` restores it when the visual goes back to the hand.
        /// </summary>
        private Pose weaponDrawnPose;
        private Pose offHandDrawnPose;
        private Pose shieldDrawnPose;

        private WTHolsterMountId weaponMount;
        private WTHolsterMountId offHandMount;
        /// <summary>
        /// The shield defaults to the back mount and the L2 family, matching the fallback
        /// `BindSlot` uses when the profile gives no shield binding.
        /// </summary>
        private WTHolsterMountId shieldMount = WTHolsterMountId.BackShield;
        private WTTakeOutFamily weaponFamily = WTTakeOutFamily.None;
        private WTTakeOutFamily offHandFamily = WTTakeOutFamily.None;
        private WTTakeOutFamily shieldFamily = WTTakeOutFamily.L2;

        private EquipmentItem weaponItem;
        private EquipmentItem offHandItem;
        private EquipmentItem shieldItem;

        /// <summary>
        /// Set only for dual-claw weapons whose paired component has both claws. While set, it
        /// places both hands itself instead of the per-visual parenting.
        /// </summary>
        private PairedClawPresentation clawPair;

        /// <summary>
        /// At most one deferred bind is pending. Starting a new one stops the previous coroutine.
        /// </summary>
        private Coroutine bindRoutine;
        /// <summary>
        /// Becomes true in `OnStartClient`. SyncVar changes that arrive earlier are ignored by the
        /// hook, because the start snap already reflects them.
        /// </summary>
        private bool clientReady;
        /// <summary>
        /// Records that mounting forced the visuals sheathed, so `Update` can restore the
        /// replicated state on the first frame after dismounting.
        /// </summary>
        private bool mountedVisualOverride;
        private bool frontendPreviewMode;
        private bool frontendPreviewDrawn;

        /// <summary>
        /// When `valid` is false no pose was cached. `ParentTo` then zeroes local position and
        /// rotation but keeps the current scale.
        /// </summary>
        private struct Pose
        {
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 scale;
            public bool valid;
        }

        public WTWeaponVisualPhase Phase => phase;
        public GameObject MainHandVisual => weaponVisual;
        public GameObject OffHandVisualObject => offHandVisual;
        /// <summary>
        /// True only when the visual is a direct child of the drawn socket, not merely somewhere
        /// beneath it.
        /// </summary>
        public bool IsMainHandInHand => weaponVisual != null && weaponDrawnParent != null && weaponVisual.transform.parent == weaponDrawnParent;
        public bool IsOffHandInHand => offHandVisual != null && offHandDrawnParent != null && offHandVisual.transform.parent == offHandDrawnParent;
        public string LiveAnimatorDump => holsterAnimator != null ? holsterAnimator.DescribeLive() : "none";
        public string LastPlayDump => holsterAnimator != null ? holsterAnimator.LastPlayDump : "none";

        /// <summary>
        /// Diagnostic text combining the phase, handoff progress for each path, and the current
        /// parent name of each visual.
        /// </summary>
        public string LiveHandoffDump
        {
            get
            {
                return phase + " dual=" + dualTransition + " elapsed=" + transitionElapsed.ToString("0.000") +
                    " Loff=" + leftHandedOff + "@" + leftHandoffElapsed.ToString("0.000") +
                    " Roff=" + rightHandedOff + "@" + rightHandoffElapsed.ToString("0.000") +
                    " singleOff=" + handedOff + "@" + handoffElapsed.ToString("0.000") +
                    " wMount=" + ParentName(weaponVisual) + " sMount=" + ParentName(shieldVisual) + " oMount=" + ParentName(offHandVisual);
            }
        }

        /// <summary>
        /// `PlayerMountControl` is not a required component, so `mountControl` may be null, and
        /// `IsMounted` then reports false. The animator wrapper is created here so it exists before
        /// any network start callback.
        /// </summary>
        private void Awake()
        {
            player = GetComponent<Player>();
            equipment = GetComponent<PlayerEquipment>();
            mountControl = GetComponent<PlayerMountControl>();
            animator = GetComponent<Animator>();
            holsterAnimator = new WTWeaponHolsterAnimator(animator);
        }

        /// <summary>
        /// Order matters here. Mounts must exist before binding can find sockets and holsters, and
        /// `clientReady` is set before the snap so that later SyncVar changes animate. The starting
        /// state is applied without animation from the `replicatedDrawn` value already received,
        /// forced sheathed while mounted.
        /// </summary>
        public override void OnStartClient()
        {
            WTWeaponHolsterMounts.Ensure(animator, transform);
            holsterAnimator.NotifyControllerApplied();
            clientReady = true;
            BindCurrentVisuals(apply: false);
            mountedVisualOverride = IsMounted();
            if (replicatedDrawn && !mountedVisualOverride)
                SnapDrawn();
            else
                SnapSheathed();
        }

        /// <summary>
        /// The server always starts sheathed, with no deadline and no holds.
        /// </summary>
        public override void OnStartServer()
        {
            replicatedDrawn = false;
            serverSheathAt = double.MaxValue;
            serverAutoAttackIntentHold = false;
            serverManualDrawHold = false;
        }

        private void OnDestroy()
        {
            if (bindRoutine != null)
                StopCoroutine(bindRoutine);
        }

        /// <summary>
        /// Recreates the wrapper if it is missing, then tells it the animator controller was
        /// replaced.
        /// </summary>
        public void NotifyAnimatorControllerApplied()
        {
            if (holsterAnimator == null)
                holsterAnimator = new WTWeaponHolsterAnimator(animator);
            holsterAnimator.NotifyControllerApplied();
        }

        /// <summary>Character select / status screens: always show weapons sheathed.</summary>
        public void SetFrontendPreviewMode()
        {
            // With preview mode set, `ApplyPhaseImmediate` follows the preview flag instead of the
            // replicated state on later equipment rebinds.
            frontendPreviewMode = true;
            frontendPreviewDrawn = false;
            WTWeaponHolsterMounts.Ensure(animator, transform);
            SnapSheathed();
            holsterAnimator?.StopAll();
        }

        /// <summary>Create / customize preview: hold melee draw pose until another action.</summary>
        public void SetCharacterSelectionPreviewDrawn()
        {
            frontendPreviewMode = true;
            frontendPreviewDrawn = true;
            WTWeaponHolsterMounts.Ensure(animator, transform);
            // `SnapDrawn` only moves visuals already tracked, so the equipment is bound first.
            BindCurrentVisuals(apply: false);
            SnapDrawn();
        }

        /// <summary>
        /// Server side of a skill use. It is ignored when the player is dead or mounted, or when
        /// the profile says the skill does not need a drawn weapon. It clears the manual hold so
        /// the timed policy governs and sets the deadline: a skill at `NetworkTime` 100 makes the
        /// weapon due to sheath at 105 unless something extends it.
        /// </summary>
        [Server]
        public void ServerNotifySkill(ScriptableSkill skill)
        {
            if (player == null || player.health == null || player.health.current <= 0 || IsMounted())
                return;

            // Without equipment the category passed to the profile is the empty string.
            string cat = equipment != null ? equipment.GetEquippedWeaponCategory() : string.Empty;
            if (!WTWeaponHolsterProfile.SkillRequiresDrawnWeapon(skill, cat))
                return;

            serverManualDrawHold = false;
            serverSheathAt = NetworkTime.time + AutoSheathSeconds;
            if (!replicatedDrawn)
                replicatedDrawn = true;
        }

        /// <summary>
        /// Client prediction: starts the draw animation locally without waiting for the SyncVar.
        /// When the replicated change arrives later, `BeginDraw` sees Drawing or Drawn and does
        /// nothing.
        /// </summary>
        public void ClientNotifySkill(ScriptableSkill skill)
        {
            if (player == null || player.health == null || player.health.current <= 0 || IsMounted())
                return;

            string cat = equipment != null ? equipment.GetEquippedWeaponCategory() : string.Empty;
            if (!WTWeaponHolsterProfile.SkillRequiresDrawnWeapon(skill, cat))
                return;

            BeginDraw();
        }

        /// <summary>
        /// Skips the draw animation and snaps straight to drawn for an attack. It does nothing in
        /// preview mode, when already Drawn, or when no visual is bound. `attackSnapAt` lets
        /// `Update` sheath locally if the server never replicates a draw.
        /// </summary>
        public void CompleteDrawForAttack(string skillName)
        {
            if (player == null || player.health == null || player.health.current <= 0 || IsMounted()
                || frontendPreviewMode || phase == WTWeaponVisualPhase.Drawn)
                return;

            ScriptableSkill skill = ResolveSkillByName(skillName);
            string cat = equipment != null ? equipment.GetEquippedWeaponCategory() : string.Empty;
            if (skill == null || !WTWeaponHolsterProfile.SkillRequiresDrawnWeapon(skill, cat))
                return;

            BindCurrentVisuals(apply: false);
            if (weaponVisual == null && shieldVisual == null)
                return;

            SnapDrawn();
            attackSnapAt = Time.time;
        }

        /// <summary>
        /// A null or empty name maps to the first skill entry. Otherwise the first entry whose name
        /// matches wins. It returns null when there is no match or no skills.
        /// </summary>
        private ScriptableSkill ResolveSkillByName(string skillName)
        {
            if (player == null || player.skills == null || player.skills.skills.Count == 0)
                return null;

            if (string.IsNullOrEmpty(skillName))
                return player.skills.skills[0].data;

            for (int i = 0; i < player.skills.skills.Count; i++)
            {
                if (player.skills.skills[i].name == skillName)
                    return player.skills.skills[i].data;
            }

            return null;
        }

        /// <summary>
        /// Skill 0 is treated as the primary attack. The draw is predicted locally first, then
        /// reported to the server, but only from the owning client.
        /// </summary>
        public void NotifyAutoAttackIntent()
        {
            if (player == null || player.health == null || player.health.current <= 0 || IsMounted() || player.skills == null || player.skills.skills.Count == 0)
                return;

            ScriptableSkill primary = player.skills.skills[0].data;
            ClientNotifySkill(primary);

            if (player.isLocalPlayer)
                CmdNotifyAutoAttackIntent();
        }

        public void NotifyAutoAttackIntentCancelled()
        {
            if (player == null || !player.isLocalPlayer)
                return;

            // A release is sent only while the local visuals are drawn or drawing.
            if (phase == WTWeaponVisualPhase.Sheathed || phase == WTWeaponVisualPhase.Sheathing)
                return;

            CmdReleaseAutoAttackIntent();
        }

        /// <summary>
        /// The server reuses the skill path, then makes the auto-hold mirror whether the weapon
        /// ended up drawn. The deadline refresh also covers the case where the skill path returned
        /// early but the weapon was already drawn.
        /// </summary>
        [Command]
        private void CmdNotifyAutoAttackIntent()
        {
            if (player == null || IsMounted() || player.skills == null || player.skills.skills.Count == 0)
                return;

            ServerNotifySkill(player.skills.skills[0].data);
            serverAutoAttackIntentHold = replicatedDrawn;
            if (replicatedDrawn)
                serverSheathAt = NetworkTime.time + AutoSheathSeconds;
        }

        /// <summary>Extend server draw window while closing to melee range.</summary>
        public void NotifyAutoAttackApproachHold()
        {
            if (player == null || !player.isLocalPlayer)
                return;

            CmdHoldAutoAttackIntent();
        }

        [Command]
        private void CmdHoldAutoAttackIntent()
        {
            // The hold latches only if the weapon is already drawn. The deadline is left unchanged
            // here.
            if (replicatedDrawn)
                serverAutoAttackIntentHold = true;
        }

        [Command]
        private void CmdReleaseAutoAttackIntent()
        {
            ServerReleaseAutoAttackDraw();
        }

        /// <summary>
        /// Sends a snapshot of the four server fields through `WTWeaponHolsterAutoPolicy.Maintain`
        /// and writes the result back. It is skipped for dead or mounted players.
        /// </summary>
        [Server]
        public void ServerMaintainAutoAttackDraw()
        {
            if (player == null || player.health == null || player.health.current <= 0 || IsMounted())
                return;

            var next = WTWeaponHolsterAutoPolicy.Maintain(CaptureAutoState(), NetworkTime.time, AutoSheathSeconds);
            ApplyAutoState(next);
        }

        [Server]
        public void ServerReleaseAutoAttackDraw()
        {
            var next = WTWeaponHolsterAutoPolicy.Release(CaptureAutoState(), NetworkTime.time, AutoSheathSeconds);
            ApplyAutoState(next);
        }

        /// <summary>
        /// Packs the server fields into the policy's state. `dead` is true for a missing player or
        /// health, health at or below zero, or state "DEAD".
        /// </summary>
        private WTWeaponHolsterAutoPolicy.State CaptureAutoState()
        {
            return new WTWeaponHolsterAutoPolicy.State
            {
                drawn = replicatedDrawn,
                autoHold = serverAutoAttackIntentHold,
                manualHold = serverManualDrawHold,
                sheathAt = serverSheathAt,
                dead = player == null || player.health == null || player.health.current <= 0 || player.state == "DEAD"
            };
        }

        /// <summary>
        /// Copies the policy result back. The SyncVar is written only when the drawn value actually
        /// changes.
        /// </summary>
        private void ApplyAutoState(WTWeaponHolsterAutoPolicy.State next)
        {
            serverAutoAttackIntentHold = next.autoHold;
            serverManualDrawHold = next.manualHold;
            serverSheathAt = next.sheathAt;
            if (replicatedDrawn != next.drawn)
                replicatedDrawn = next.drawn;
        }

        /// <summary>Latch weapon drawn or sheathed (same synced draw as skills).</summary>
        [Client]
        public void ToggleManualWeaponDrawSheathe()
        {
            if (!isLocalPlayer || !clientReady || IsMounted())
                return;

            if (equipment == null || string.IsNullOrEmpty(equipment.GetEquippedWeaponCategory()))
                return;

            CmdSetManualWeaponDrawn(!replicatedDrawn);
        }

        /// <summary>
        /// The server repeats the client checks. Drawing sets a manual hold with no deadline.
        /// Sheathing sets the deadline to now and clears both holds, then writes the flag at once.
        /// </summary>
        [Command]
        private void CmdSetManualWeaponDrawn(bool drawn)
        {
            if (player == null || player.health == null || player.health.current <= 0 || IsMounted()
                || equipment == null || string.IsNullOrEmpty(equipment.GetEquippedWeaponCategory()))
                return;

            serverAutoAttackIntentHold = false;
            serverManualDrawHold = drawn;
            serverSheathAt = drawn ? double.MaxValue : NetworkTime.time;
            if (replicatedDrawn != drawn)
                replicatedDrawn = drawn;
        }

        /// <summary>
        /// A weapon slot is one whose category starts with "Weapon". Clearing it destroys both hand
        /// visuals and anything left on either hip claw mount, and resets families and the claw
        /// pair. A secondary slot clears only the shield.
        /// </summary>
        public void ClearTrackedVisuals(EquipmentInfo info)
        {
            bool weaponSlot = info.requiredCategory != null && info.requiredCategory.StartsWith("Weapon");
            bool secondarySlot = SecondaryEquipment.IsSecondarySlot(info.requiredCategory);

            if (weaponSlot)
            {
                DestroySafe(ref weaponVisual);
                DestroySafe(ref offHandVisual);
                ClearMountChildren(WTHolsterMountId.LeftHipClaw);
                ClearMountChildren(WTHolsterMountId.RightHipClaw);
                weaponItem = null;
                offHandItem = null;
                weaponFamily = WTTakeOutFamily.None;
                offHandFamily = WTTakeOutFamily.None;
                clawPair = null;
            }
            if (secondarySlot)
            {
                DestroySafe(ref shieldVisual);
                shieldItem = null;
            }
        }

        /// <summary>
        /// Mounts are ensured first because the deferred bind searches them. Any bind still pending
        /// from an earlier call is cancelled.
        /// </summary>
        public void OnEquipmentVisualsRefreshed(int index)
        {
            WTWeaponHolsterMounts.Ensure(animator, transform);
            if (bindRoutine != null)
                StopCoroutine(bindRoutine);
            bindRoutine = StartCoroutine(BindAfterSpawn(index));
        }

        /// <summary>
        /// Waiting one frame lets the newly spawned equipment model appear under its slot location.
        /// The visuals are then placed for the current phase without animation.
        /// </summary>
        private IEnumerator BindAfterSpawn(int index)
        {
            yield return null;
            BindSlot(index);
            ApplyPhaseImmediate();
            bindRoutine = null;
        }

        /// <summary>
        /// Binds every slot up to the shorter of `slotInfo` and `slots`. With `apply` false,
        /// tracked references change but nothing moves.
        /// </summary>
        private void BindCurrentVisuals(bool apply)
        {
            if (equipment == null)
                return;

            for (int i = 0; i < equipment.slotInfo.Length && i < equipment.slots.Count; ++i)
                BindSlot(i);

            if (apply)
                ApplyPhaseImmediate();
        }

        /// <summary>
        /// Slots with no location, zero amount or a non-equipment item are skipped, as is any item
        /// that is neither a weapon in a "Weapon" slot nor a shield. A weapon whose category has no
        /// profile binding leaves the tracked state untouched.
        /// </summary>
        private void BindSlot(int index)
        {
            if (equipment == null || index < 0 || index >= equipment.slotInfo.Length)
                return;

            EquipmentInfo info = equipment.slotInfo[index];
            if (info.location == null || equipment.slots[index].amount <= 0)
                return;

            ItemSlot slot = equipment.slots[index];
            EquipmentItem item = slot.item.data as EquipmentItem;
            if (item == null)
                return;

            if (info.requiredCategory.StartsWith("Weapon") && item is WeaponItem weapon)
            {
                WTWeaponHolsterBinding binding;
                if (!WTWeaponHolsterProfile.TryResolveWeapon(weapon.category, out binding))
                    return;

                // The drawn socket comes from the profile's hand name. The slot location is the
                // fallback when that socket is absent.
                Transform drawnParent = WTWeaponHolsterMounts.FindSocket(transform, WTWeaponHolsterProfile.DrawnSocketName(binding.drawnHand));
                if (drawnParent == null)
                    drawnParent = info.location;

                // Search order is the drawn socket's first active child, then the slot location's,
                // then the sheath mount's. This lets a weapon already holstered on its mount still
                // be found.
                GameObject visual = FirstVisualChild(drawnParent);
                if (visual == null)
                    visual = FirstVisualChild(info.location);
                if (visual == null)
                    visual = FindExistingOnMount(binding.sheathMount);

                weaponVisual = visual;
                weaponDrawnParent = drawnParent;
                weaponMount = binding.sheathMount;
                weaponFamily = binding.takeOut;
                weaponItem = weapon;
                // The pose is cached only while the visual sits directly under the drawn socket,
                // so it is always a hand-local pose.
                if (weaponVisual != null && weaponVisual.transform.parent == drawnParent)
                    CachePose(weaponVisual.transform, ref weaponDrawnPose);

                // For dual claws the right claw uses the weapon fields and the left claw uses the
                // off-hand fields. Both get fixed hip claw mounts, and the off-hand draws with the
                // L1 family while sharing the same weapon item. If the pair lacks either claw, the
                // off-hand is dropped and the first found visual stays as the weapon.
                if (binding.dualClaws)
                {
                    WTWeaponHolsterMounts.Ensure(animator, transform);
                    offHandDrawnParent = WTWeaponHolsterMounts.FindSocket(transform, "WeaponSocket_L");
                    offHandMount = WTHolsterMountId.LeftHipClaw;
                    weaponMount = WTHolsterMountId.RightHipClaw;
                    offHandFamily = WTTakeOutFamily.L1;
                    offHandItem = weapon;
                    clawPair = FindPairedClaws(visual, drawnParent, info.location);
                    if (clawPair != null && clawPair.HasBoth)
                    {
                        weaponVisual = clawPair.RightClaw.gameObject;
                        offHandVisual = clawPair.LeftClaw.gameObject;
                    }
                    else
                    {
                        clawPair = null;
                        offHandVisual = null;
                    }
                    // Returning here skips the single-weapon reset of the off-hand fields below.
                    return;
                }

                // A single weapon clears any off-hand state left by a previous claw weapon.
                clawPair = null;
                offHandVisual = null;
                offHandItem = null;
                offHandFamily = WTTakeOutFamily.None;
                return;
            }

            if (SecondaryEquipment.IsShield(item))
            {
                Transform drawnParent = WTWeaponHolsterMounts.FindSocket(transform, "ShieldSocket_L");
                if (drawnParent == null)
                    drawnParent = info.location;

                GameObject visual = FirstVisualChild(drawnParent);
                if (visual == null)
                    visual = FirstVisualChild(info.location);
                if (visual == null)
                    visual = FindExistingOnMount(WTHolsterMountId.BackShield);

                shieldVisual = visual;
                shieldDrawnParent = drawnParent;
                shieldMount = WTHolsterMountId.BackShield;
                WTWeaponHolsterBinding shieldBinding;
                // The shield's mount and family come from the profile when it has a shield
                // binding. Otherwise the family falls back to L2 and the mount stays on the back.
                if (WTWeaponHolsterProfile.TryResolveShield(out shieldBinding))
                {
                    shieldFamily = shieldBinding.takeOut;
                    shieldMount = shieldBinding.sheathMount;
                }
                else
                {
                    shieldFamily = WTTakeOutFamily.L2;
                }
                shieldItem = item;
                if (shieldVisual != null && shieldVisual.transform.parent == drawnParent)
                    CachePose(shieldVisual.transform, ref shieldDrawnPose);
            }
        }

        /// <summary>
        /// The server deadline is checked first on hosts. Client visuals then apply in priority
        /// order: dead snaps sheathed, mounted snaps sheathed, the first unmounted frame restores
        /// the replicated state, then the attack-snap fallback, then transition progress.
        /// </summary>
        private void Update()
        {
            if (isServer)
                UpdateServerSheath();

            // A process with no active client, such as a dedicated server, does no visual work.
            if (!NetworkClient.active && !isClient)
                return;

            if (player != null && player.health != null && player.health.current <= 0)
            {
                if (phase != WTWeaponVisualPhase.Sheathed)
                    SnapSheathed();
                return;
            }

            if (IsMounted())
            {
                mountedVisualOverride = true;
                if (phase != WTWeaponVisualPhase.Sheathed)
                    SnapSheathed();
                return;
            }

            if (mountedVisualOverride)
            {
                mountedVisualOverride = false;
                if (replicatedDrawn)
                    SnapDrawn();
                else
                    SnapSheathed();
            }

            // Once the server replicates drawn, the local fallback is dropped. Otherwise a sheath
            // begins once more than 7 seconds have passed: a snap at t=10 with no replicated draw
            // starts sheathing at the first frame after t=17.
            if (attackSnapAt > 0f && phase == WTWeaponVisualPhase.Drawn)
            {
                if (replicatedDrawn)
                    attackSnapAt = 0f;
                else if (Time.time - attackSnapAt > AutoSheathSeconds + 2f)
                {
                    attackSnapAt = 0f;
                    BeginSheath();
                }
            }
            else if (phase != WTWeaponVisualPhase.Drawn)
            {
                attackSnapAt = 0f;
            }

            // Only the transient phases advance timers. Drawn and Sheathed stay put until
            // something begins a transition.
            if (phase != WTWeaponVisualPhase.Drawing && phase != WTWeaponVisualPhase.Sheathing)
                return;

            transitionElapsed += Time.deltaTime;
            // Each hand is reparented exactly once, when elapsed time passes its own handoff time.
            // Drawing attaches to the hand, and sheathing attaches to the holster.
            if (dualTransition)
            {
                bool drawn = phase == WTWeaponVisualPhase.Drawing;
                if (!leftHandedOff && transitionElapsed >= leftHandoffElapsed)
                {
                    leftHandedOff = true;
                    if (drawn)
                        AttachDrawnLeft();
                    else
                        AttachSheathedLeft();
                }
                if (!rightHandedOff && transitionElapsed >= rightHandoffElapsed)
                {
                    rightHandedOff = true;
                    if (drawn)
                        AttachDrawnRight();
                    else
                        AttachSheathedRight();
                }
            }
            else if (!handedOff && transitionElapsed >= handoffElapsed)
            {
                handedOff = true;
                if (phase == WTWeaponVisualPhase.Drawing)
                    AttachDrawn();
                else
                    AttachSheathed();
            }

            // The handoff checks run before this completion check, so a handoff reached in the
            // final frame still happens before the phase settles.
            if (transitionElapsed >= transitionDuration)
            {
                holsterAnimator.StopAll();
                phase = phase == WTWeaponVisualPhase.Drawing ? WTWeaponVisualPhase.Drawn : WTWeaponVisualPhase.Sheathed;
            }
        }

        /// <summary>
        /// Death clears both holds and sheathes. While casting without a manual hold, the deadline
        /// is pushed to 5 seconds ahead every frame, so the policy cannot sheath during the cast
        /// and the earliest sheath comes 5 seconds after its last frame.
        /// </summary>
        [Server]
        private void UpdateServerSheath()
        {
            if (player == null || player.health == null || player.health.current <= 0 || player.state == "DEAD")
            {
                serverAutoAttackIntentHold = false;
                serverManualDrawHold = false;
                if (replicatedDrawn)
                    replicatedDrawn = false;
                return;
            }

            if (!replicatedDrawn)
                return;

            if (player.state == "CASTING" && !serverManualDrawHold)
            {
                serverAutoAttackIntentHold = false;
                serverSheathAt = NetworkTime.time + AutoSheathSeconds;
                return;
            }

            if (WTWeaponHolsterAutoPolicy.ShouldSheath(CaptureAutoState(), NetworkTime.time, player.state == "CASTING", player.pendingSkill >= 0))
                replicatedDrawn = false;
        }

        /// <summary>
        /// Only clients that have finished `OnStartClient` react. While mounted, the change is
        /// applied as an immediate sheath, and the dismount path in `Update` later restores the
        /// replicated state.
        /// </summary>
        private void OnReplicatedDrawnChanged(bool oldDrawn, bool newDrawn)
        {
            if (!isClient || !clientReady)
                return;

            if (IsMounted())
            {
                mountedVisualOverride = true;
                SnapSheathed();
                return;
            }

            if (newDrawn)
                BeginDraw();
            else
                BeginSheath();
        }

        /// <summary>
        /// This does nothing while mounted or already drawing or drawn. Visuals are rebound first.
        /// With nothing to show, the phase goes directly to Drawn.
        /// </summary>
        private void BeginDraw()
        {
            if (IsMounted())
                return;

            if (phase == WTWeaponVisualPhase.Drawn || phase == WTWeaponVisualPhase.Drawing)
                return;

            BindCurrentVisuals(apply: false);
            if (weaponVisual == null && shieldVisual == null)
            {
                phase = WTWeaponVisualPhase.Drawn;
                return;
            }

            // From Sheathed, visuals are put on their mounts before animating. From a Sheathing
            // phase cut short, they are left where the handoffs put them.
            if (phase == WTWeaponVisualPhase.Sheathed)
                AttachSheathed();

            phase = WTWeaponVisualPhase.Drawing;
            ResetHandoffFlags();
            transitionElapsed = 0f;
            dualTransition = ShouldPlayDual();
            // The single clip uses the weapon family, or the shield family when the weapon has
            // none. In a dual transition the left clip uses the off-hand family, or the shield's,
            // and the right clip uses the weapon's.
            AnimationClip primary = ResolveClip(weaponFamily) ?? ResolveClip(shieldFamily);
            AnimationClip left = dualTransition ? ResolveClip(offHandFamily != WTTakeOutFamily.None ? offHandFamily : shieldFamily) : null;
            AnimationClip right = dualTransition ? ResolveClip(weaponFamily) : null;
            ConfigureHandoffTimes(reverse: false, primary, left, right);
            PlayTransition(reverse: false, primary, left, right);
            Debug.Log("Holster draw " + (primary != null ? primary.name : "null")
                + " " + DescribeHandoff()
                + " " + (holsterAnimator != null ? holsterAnimator.LastPlayDump : "no animator")
                + " " + (holsterAnimator != null ? holsterAnimator.DescribeLive() : ""), this);
        }

        /// <summary>
        /// This mirrors `BeginDraw`. It starts from the hand positions when Drawn or Drawing, and
        /// uses reversed handoff timing and reversed playback.
        /// </summary>
        private void BeginSheath()
        {
            if (phase == WTWeaponVisualPhase.Sheathed || phase == WTWeaponVisualPhase.Sheathing)
                return;

            BindCurrentVisuals(apply: false);
            if (weaponVisual == null && shieldVisual == null)
            {
                phase = WTWeaponVisualPhase.Sheathed;
                return;
            }

            if (phase == WTWeaponVisualPhase.Drawn || phase == WTWeaponVisualPhase.Drawing)
                AttachDrawn();

            phase = WTWeaponVisualPhase.Sheathing;
            ResetHandoffFlags();
            transitionElapsed = 0f;
            dualTransition = ShouldPlayDual();
            AnimationClip primary = ResolveClip(weaponFamily) ?? ResolveClip(shieldFamily);
            AnimationClip left = dualTransition ? ResolveClip(offHandFamily != WTTakeOutFamily.None ? offHandFamily : shieldFamily) : null;
            AnimationClip right = dualTransition ? ResolveClip(weaponFamily) : null;
            ConfigureHandoffTimes(reverse: true, primary, left, right);
            PlayTransition(reverse: true, primary, left, right);
            Debug.Log("Holster sheath " + (primary != null ? primary.name : "null")
                + " " + DescribeHandoff()
                + " " + (holsterAnimator != null ? holsterAnimator.LastPlayDump : "no animator"), this);
        }

        /// <summary>
        /// Without an animator wrapper that has holster layers, nothing plays, but `Update` still
        /// runs the timers and reparents at the handoff times. If a dual clip is missing, one clip
        /// plays while the per-hand handoff times remain in effect.
        /// </summary>
        private void PlayTransition(bool reverse, AnimationClip primary, AnimationClip left, AnimationClip right)
        {
            if (holsterAnimator == null || !holsterAnimator.HasHolsterLayers)
                return;

            if (dualTransition && left != null && right != null)
            {
                holsterAnimator.PlayDual(left, right, reverse);
                return;
            }

            // The side of a single clip follows the weapon family, or the shield family when the
            // weapon has none.
            bool leftFamily = WTWeaponHolsterProfile.IsLeftFamily(weaponFamily != WTTakeOutFamily.None ? weaponFamily : shieldFamily);
            holsterAnimator.PlaySingle(leftFamily, primary, reverse);
        }

        /// <summary>
        /// Dual timing is used only for a weapon paired with an off-hand or a shield. A lone weapon
        /// or a lone shield uses the single path.
        /// </summary>
        private bool ShouldPlayDual()
        {
            if (weaponVisual != null && offHandVisual != null)
                return true;
            if (weaponVisual != null && shieldVisual != null)
                return true;
            return false;
        }

        private void ResetHandoffFlags()
        {
            handedOff = false;
            leftHandedOff = false;
            rightHandedOff = false;
        }

        private WTTakeOutFamily ResolveLeftFamily()
        {
            return offHandFamily != WTTakeOutFamily.None ? offHandFamily : shieldFamily;
        }

        private WTTakeOutFamily ResolvePrimaryFamily()
        {
            return weaponFamily != WTTakeOutFamily.None ? weaponFamily : shieldFamily;
        }

        /// <summary>
        /// Single path: the duration is the clip length and the handoff falls at fraction n of it,
        /// mirrored when reversed. A 1.0 s clip with n 0.4 hands off at 0.4 s when drawing and 0.6
        /// s when sheathing. Dual path: each hand uses its own clip and fraction, and the duration
        /// is the longer clip. With left 0.8 s at n 0.5 and right 1.2 s, the left hand switches at
        /// 0.4 s and the transition ends at 1.2 s.
        /// </summary>
        private void ConfigureHandoffTimes(bool reverse, AnimationClip primary, AnimationClip left, AnimationClip right)
        {
            if (!dualTransition)
            {
                transitionDuration = ClipLength(primary);
                float n = WTWeaponHolsterProfile.HandoffNormalized(ResolvePrimaryFamily());
                handoffElapsed = transitionDuration * (reverse ? 1f - n : n);
                leftHandoffElapsed = 0f;
                rightHandoffElapsed = 0f;
                return;
            }

            float leftN = WTWeaponHolsterProfile.HandoffNormalized(ResolveLeftFamily());
            float rightN = WTWeaponHolsterProfile.HandoffNormalized(weaponFamily);
            float la = ClipLength(left);
            float ra = ClipLength(right);
            transitionDuration = Mathf.Max(la, ra);
            leftHandoffElapsed = la * (reverse ? 1f - leftN : leftN);
            rightHandoffElapsed = ra * (reverse ? 1f - rightN : rightN);
            handoffElapsed = 0f;
        }

        /// <summary>
        /// Debug text showing the handoff plan of the current transition.
        /// </summary>
        private string DescribeHandoff()
        {
            if (!dualTransition)
                return "single tHandoff=" + handoffElapsed.ToString("0.000") + " n=" + WTWeaponHolsterProfile.HandoffNormalized(ResolvePrimaryFamily()).ToString("0.00")
                    + " family=" + ResolvePrimaryFamily();
            return "dual L=" + ResolveLeftFamily() + "@" + leftHandoffElapsed.ToString("0.000")
                + " R=" + weaponFamily + "@" + rightHandoffElapsed.ToString("0.000")
                + " dur=" + transitionDuration.ToString("0.000");
        }

        /// <summary>
        /// Preview mode overrides everything. Otherwise mounting forces sheathed, and a local
        /// Drawing or Drawn phase counts as drawn even before the server confirms, so a rebind does
        /// not undo a predicted draw.
        /// </summary>
        private void ApplyPhaseImmediate()
        {
            if (frontendPreviewMode)
            {
                if (frontendPreviewDrawn)
                    SnapDrawn();
                else
                    SnapSheathed();
                return;
            }

            if (IsMounted())
                SnapSheathed();
            else if (replicatedDrawn || phase == WTWeaponVisualPhase.Drawn || phase == WTWeaponVisualPhase.Drawing)
                SnapDrawn();
            else
                SnapSheathed();
        }

        /// <summary>
        /// Both snaps stop the holster animation and place the visuals at once. Transition timers
        /// are left as they are, since `Update` ignores them outside the transient phases.
        /// </summary>
        private void SnapDrawn()
        {
            holsterAnimator?.StopAll();
            AttachDrawn();
            phase = WTWeaponVisualPhase.Drawn;
        }

        private void SnapSheathed()
        {
            holsterAnimator?.StopAll();
            AttachSheathed();
            phase = WTWeaponVisualPhase.Sheathed;
        }

        private bool IsMounted()
        {
            return mountControl != null && mountControl.IsMounted();
        }

        /// <summary>
        /// With a claw pair, both per-hand calls place the whole pair. The left call additionally
        /// handles the shield.
        /// </summary>
        private void AttachDrawn()
        {
            AttachDrawnRight();
            AttachDrawnLeft();
        }

        private void AttachSheathed()
        {
            AttachSheathedRight();
            AttachSheathedLeft();
        }

        // --- Per-hand attach (one model per hand; handoff can run one hand at a time) ---

        private void AttachDrawnLeft()
        {
            if (!PlacePairedClawsDrawn())
            {
                ParentTo(offHandVisual, offHandDrawnParent, offHandDrawnPose);
                ApplyHandPose(offHandVisual, offHandItem);
            }

            ParentTo(shieldVisual, shieldDrawnParent, shieldDrawnPose);
            ApplyHandPose(shieldVisual, shieldItem);
        }

        private void AttachDrawnRight()
        {
            if (PlacePairedClawsDrawn())
                return;

            ParentTo(weaponVisual, weaponDrawnParent, weaponDrawnPose);
            ApplyHandPose(weaponVisual, weaponItem);
        }

        private void AttachSheathedLeft()
        {
            // The shield goes to its holster whether or not a claw pair handled the off-hand.
            if (!PlacePairedClawsStowed())
                ParentToMount(offHandVisual, offHandMount, offHandItem);
            ParentToMount(shieldVisual, shieldMount, shieldItem);
        }

        private void AttachSheathedRight()
        {
            if (PlacePairedClawsStowed())
                return;

            ParentToMount(weaponVisual, weaponMount, weaponItem);
        }

        /// <summary>
        /// Requires both drawn sockets. A false result sends callers to per-visual parenting.
        /// </summary>
        private bool PlacePairedClawsDrawn()
        {
            if (clawPair == null || !clawPair.HasBoth || weaponDrawnParent == null || offHandDrawnParent == null)
                return false;

            clawPair.PlaceDrawn(weaponDrawnParent, offHandDrawnParent, weaponItem);
            return true;
        }

        /// <summary>
        /// If either hip mount is missing, mounts are ensured once and looked up again. If they are
        /// still missing, the result is false and per-visual mounting is used.
        /// </summary>
        private bool PlacePairedClawsStowed()
        {
            if (clawPair == null || !clawPair.HasBoth)
                return false;

            Transform right = WTWeaponHolsterMounts.FindMount(transform, WTHolsterMountId.RightHipClaw);
            Transform left = WTWeaponHolsterMounts.FindMount(transform, WTHolsterMountId.LeftHipClaw);
            if (right == null || left == null)
            {
                WTWeaponHolsterMounts.Ensure(animator, transform);
                right = WTWeaponHolsterMounts.FindMount(transform, WTHolsterMountId.RightHipClaw);
                left = WTWeaponHolsterMounts.FindMount(transform, WTHolsterMountId.LeftHipClaw);
            }
            if (right == null || left == null)
                return false;

            clawPair.PlaceStowed(right, left, weaponItem);
            return true;
        }

        /// <summary>
        /// Search order is the visual itself or its parents, then under the drawn socket, then
        /// under the slot location. The location is skipped when it is the same transform as the
        /// drawn socket.
        /// </summary>
        private PairedClawPresentation FindPairedClaws(GameObject visual, Transform drawn, Transform location)
        {
            PairedClawPresentation pair = PairedOn(visual);
            if (pair != null)
                return pair;

            pair = PairedUnder(drawn);
            if (pair != null)
                return pair;
            if (location != drawn)
                pair = PairedUnder(location);
            return pair;
        }

        private static PairedClawPresentation PairedOn(GameObject visual)
        {
            if (visual == null)
                return null;
            PairedClawPresentation pair = visual.GetComponent<PairedClawPresentation>();
            if (pair == null)
                pair = visual.GetComponentInParent<PairedClawPresentation>();
            return pair;
        }

        /// <summary>
        /// Includes inactive children in the search.
        /// </summary>
        private static PairedClawPresentation PairedUnder(Transform parent)
        {
            if (parent == null)
                return null;
            return parent.GetComponentInChildren<PairedClawPresentation>(true);
        }

        /// <summary>
        /// `SetParent(…, false)` keeps the local values. A cached pose replaces all three of them,
        /// while the fallback zeroes position and rotation but keeps the scale.
        /// </summary>
        private void ParentTo(GameObject visual, Transform parent, Pose pose)
        {
            if (visual == null || parent == null)
                return;

            visual.transform.SetParent(parent, false);
            if (pose.valid)
            {
                visual.transform.localPosition = pose.position;
                visual.transform.localRotation = pose.rotation;
                visual.transform.localScale = pose.scale;
            }
            else
            {
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// If the mount cannot be found, the visual stays where it is. With `holsterPoseOnVisual`,
        /// the root is reset and the profile's sheath pose goes onto the "Visual" child, or onto
        /// the root if there is none. Otherwise the profile transforms the root and the inner child
        /// is reset to its authored prefab pose.
        /// </summary>
        private void ParentToMount(GameObject visual, WTHolsterMountId mount, EquipmentItem item)
        {
            if (visual == null)
                return;

            Transform mountT = WTWeaponHolsterMounts.FindMount(transform, mount);
            if (mountT == null)
                return;

            visual.transform.SetParent(mountT, false);
            if (item != null && item.holsterPoseOnVisual)
            {
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                visual.transform.localScale = Vector3.one;
                Transform poseTarget = visual.transform.Find("Visual") ?? visual.transform;
                ApplyHolsterPose(poseTarget, item, mount);
            }
            else
            {
                WTWeaponHolsterProfile.ApplySheathTransform(visual.transform, item, mount);
                RestoreAuthoredVisualPose(visual, item);
            }
        }

        /// <summary>
        /// Without a "Visual" child, an override pose goes onto the root and nothing else changes.
        /// With one, an override resets the root and posed the child, and without an override the
        /// child is restored to its authored pose.
        /// </summary>
        private void ApplyHandPose(GameObject visual, EquipmentItem item)
        {
            if (visual == null || item == null)
                return;

            Transform inner = visual.transform.Find("Visual");
            if (inner == null)
            {
                if (item.overrideHandPose)
                    ApplyPose(visual.transform, item.handLocalPosition, item.handLocalEuler, item.handLocalScale);
                return;
            }

            if (item.overrideHandPose)
            {
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                visual.transform.localScale = Vector3.one;
                ApplyPose(inner, item.handLocalPosition, item.handLocalEuler, item.handLocalScale);
            }
            else
            {
                RestoreAuthoredVisualPose(visual, item);
            }
        }

        private void ApplyHolsterPose(Transform target, EquipmentItem item, WTHolsterMountId mount)
        {
            Vector3 position;
            Vector3 euler;
            Vector3 scale;
            WTWeaponHolsterProfile.ResolveSheathPose(item, mount, out position, out euler, out scale);
            ApplyPose(target, position, euler, scale);
        }

        /// <summary>
        /// Copies the local transform of the "Visual" child from the equipped model prefab chosen
        /// for this player. Nothing changes if either side lacks that child.
        /// </summary>
        private void RestoreAuthoredVisualPose(GameObject instance, EquipmentItem item)
        {
            if (instance == null || item == null)
                return;

            Transform visual = instance.transform.Find("Visual");
            GameObject equipped = item.GetEquippedModelPrefab(player);
            Transform authored = equipped != null ? equipped.transform.Find("Visual") : null;
            if (visual != null && authored != null)
                ApplyPose(visual, authored.localPosition, authored.localEulerAngles, authored.localScale);
        }

        private static void ApplyPose(Transform target, Vector3 position, Vector3 euler, Vector3 scale)
        {
            if (target == null)
                return;

            target.localPosition = position;
            target.localEulerAngles = euler;
            target.localScale = scale;
        }

        /// <summary>
        /// `None` and any unlisted family give null, which callers treat as no clip.
        /// </summary>
        private AnimationClip ResolveClip(WTTakeOutFamily family)
        {
            switch (family)
            {
                case WTTakeOutFamily.L1: return takeOutL1;
                case WTTakeOutFamily.R1: return takeOutR1;
                case WTTakeOutFamily.L2: return takeOutL2;
                case WTTakeOutFamily.R2: return takeOutR2;
                case WTTakeOutFamily.L3: return takeOutL3;
                case WTTakeOutFamily.R3: return takeOutR3;
                case WTTakeOutFamily.L4: return takeOutL4;
                case WTTakeOutFamily.R4: return takeOutR4;
                default: return null;
            }
        }

        /// <summary>
        /// A missing clip, or one of 0.05 s or shorter, counts as 1.2 s, so every transition lasts
        /// long enough for its handoffs to fire.
        /// </summary>
        private static float ClipLength(AnimationClip clip)
        {
            if (clip != null && clip.length > 0.05f)
                return clip.length;
            return 1.2f;
        }

        private static void CachePose(Transform visual, ref Pose pose)
        {
            pose.position = visual.localPosition;
            pose.rotation = visual.localRotation;
            pose.scale = visual.localScale;
            pose.valid = true;
        }

        /// <summary>
        /// Returns the first child, by sibling order, that is active itself. Inactive children are
        /// skipped, and null is returned when none is active.
        /// </summary>
        private GameObject FirstVisualChild(Transform parent)
        {
            if (parent == null)
                return null;

            for (int i = 0; i < parent.childCount; ++i)
            {
                Transform child = parent.GetChild(i);
                if (child != null && child.gameObject.activeSelf)
                    return child.gameObject;
            }
            return null;
        }

        private GameObject FindExistingOnMount(WTHolsterMountId mount)
        {
            Transform mountT = WTWeaponHolsterMounts.FindMount(transform, mount);
            return FirstVisualChild(mountT);
        }

        private static string ParentName(GameObject visual)
        {
            if (visual == null || visual.transform.parent == null)
                return "none";
            return visual.transform.parent.name;
        }

        /// <summary>
        /// Iterates from the last child to the first, so indices of children not yet visited stay
        /// valid even if a child is detached immediately.
        /// </summary>
        private void ClearMountChildren(WTHolsterMountId mount)
        {
            Transform mountT = WTWeaponHolsterMounts.FindMount(transform, mount);
            if (mountT == null)
                return;

            for (int i = mountT.childCount - 1; i >= 0; --i)
            {
                Transform child = mountT.GetChild(i);
                if (child != null)
                    WTPreviewDestroy.DestroyInstance(child.gameObject);
            }
        }

        /// <summary>
        /// Clears the caller's field through `ref`, so later null checks treat the visual as gone.
        /// </summary>
        private static void DestroySafe(ref GameObject visual)
        {
            if (visual == null)
                return;
            WTPreviewDestroy.DestroyInstance(visual);
            visual = null;
        }
    }
}
