/*
 * Runs a server-side timed channel that warps a player to the City A return point and then takes
 * one return scroll from the inventory. TryBegin checks the rules and destination, records start
 * position, scene handle and last combat time, starts presentation and rune effects, listens for
 * damage, and starts a coroutine. The coroutine polls every frame until the end time and cancels
 * on damage or any broken continue rule; at the end CompleteIfStillValid checks everything again,
 * warps, then takes one scroll. FinishWithoutConsuming and CleanupOnTeardown both clear
 * presentation, effects, the damage listener and channel state. WTReturnScrollRules holds the
 * static checks and failure text.
 */
using System.Collections;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using quaviNix;

namespace ElriTec
{
    [DisallowMultipleComponent]
    public sealed class WTReturnScrollChannel : MonoBehaviour
    {
        Player player;
        WTReturnScrollItem scroll;
        Coroutine channelRoutine;
        Vector3 startPosition;
        /// <summary>
        /// Value of lastCombatTime at start; any later value means combat happened during the
        /// channel.
        /// </summary>
        double combatTimeAtStart;
        double completesAt;
        /// <summary>
        /// Set by the damage listener and read on the next coroutine step.
        /// </summary>
        bool cancellationRequested;
        /// <summary>
        /// Lets FinishWithoutConsuming clear presentation and notify the outcome only once per
        /// channel.
        /// </summary>
        bool channelPresentationActive;
        bool returnWarpSucceeded;
        /// <summary>
        /// One-shot flags so each ground effect plays at most once per channel.
        /// </summary>
        bool departureVfxPlayed;
        bool arrivalVfxPlayed;
        bool cancelVfxPlayed;
        /// <summary>
        /// Scene handle captured at start and compared later to tell whether the player is still in
        /// the same scene.
        /// </summary>
        int channelSceneHandle;
        GameObject runeCastPresentation;

        public bool IsChanneling => channelRoutine != null;

        void Awake()
        {
            player = GetComponent<Player>();
        }

        /// <summary>
        /// Returns false and changes nothing unless the server is active, the player is connected,
        /// no channel is running, the begin rules pass and the return point resolves to a valid
        /// spawn point.
        /// </summary>
        public bool TryBegin(WTReturnScrollItem item)
        {
            if (item == null || player == null || !NetworkServer.active || player.connectionToClient == null ||
                IsChanneling || !WTReturnScrollRules.CanBegin(player) ||
                !WTCityAWorldBounds.TryResolveReturnDestination(out Vector3 destination) ||
                !player.movement.IsValidSpawnPoint(destination)) return false;

            scroll = item;
            startPosition = player.transform.position;
            channelSceneHandle = (int)player.gameObject.scene.handle;
            combatTimeAtStart = player.lastCombatTime;
            cancellationRequested = false;
            channelPresentationActive = true;
            returnWarpSucceeded = false;
            departureVfxPlayed = false;
            arrivalVfxPlayed = false;
            cancelVfxPlayed = false;
            // Duration is race-adjusted; the presentation window starts at completesAt minus
            // duration, i.e. now, so with a 10 s duration at time 100 it spans 100 to 110.
            float duration = WTReturnScrollRules.ChannelDurationForRace(player.race);
            completesAt = NetworkTime.time + duration;
            player.WTBeginReturnRunePresentation(completesAt - duration, completesAt);
            StartRuneCastVfx();

            // Removed again in FinishWithoutConsuming and CleanupOnTeardown.
            if (player.combat != null)
                player.combat.onServerReceivedDamage.AddListener(OnReceivedDamage);

            channelRoutine = StartCoroutine(ChannelUntilComplete());
            return true;
        }

        void OnReceivedDamage(Entity attacker, int damage) => cancellationRequested = true;

        IEnumerator ChannelUntilComplete()
        {
            while (NetworkTime.time < completesAt)
            {
                // Checked once per frame; the cancel effect is allowed only while the player is
                // still connected in the starting scene.
                if (cancellationRequested || !WTReturnScrollRules.CanContinue(player, startPosition, combatTimeAtStart))
                {
                    bool connectedInOriginalScene = player != null && player.connectionToClient != null && player.gameObject.scene.handle == (UnityEngine.SceneManagement.SceneHandle)channelSceneHandle;
                    FinishWithoutConsuming(false, connectedInOriginalScene);
                    yield break;
                }
                yield return null;
            }

            // End time reached; the final checks happen there rather than trusting the last frame.
            CompleteIfStillValid();
        }

        void CompleteIfStillValid()
        {
            // Conditions are checked again because they may have changed since the last frame.
            bool stillValid = !cancellationRequested &&
                              WTReturnScrollRules.CanContinue(player, startPosition, combatTimeAtStart);
            Vector3 destination = default;
            bool destinationStillValid = player != null && player.movement != null &&
                                         WTCityAWorldBounds.TryResolveReturnDestination(out destination) &&
                                         player.movement.IsValidSpawnPoint(destination);
            // Finds the first non-empty stack whose data is this scroll asset, which need not be
            // the stack used to begin.
            int scrollIndex = FindScrollStack();
            bool scrollStillAvailable = scrollIndex >= 0;
            // A damage flag and a failed continue check are both passed as cancelled.
            if (!WTReturnScrollRules.CanComplete(cancellationRequested || !stillValid, destinationStillValid, scrollStillAvailable))
            {
                FinishWithoutConsuming();
                return;
            }

            // Departure effect plays at the start position before the warp and arrival at the new
            // position after it.
            PlayReturnDepartureVfx();
            player.movement.Warp(destination);
            returnWarpSucceeded = true;
            PlayReturnArrivalVfx(player.transform.position);

            ItemSlot slot = player.inventory.slots[scrollIndex];
            int beforeAmount = slot.amount;
            // Works on a copied slot that is written back only on success; on failure the player
            // stays warped and cancel effects are suppressed.
            if (!WTReturnScrollItem.TryConsumeOneAfterCompletedReturn(ref slot, scroll, true))
            {
                Debug.LogError("Return Scroll completed its City A warp but the reserved item stack changed unexpectedly.", player);
                FinishWithoutConsuming(false, false);
                return;
            }
            Item consumedScroll = slot.item;
            player.inventory.slots[scrollIndex] = slot;
            // Audit records the stack before and after; a stack going from 1 to 0 is logged as
            // Destroyed, otherwise as remaining in Inventory.
            WTItemLifecycle.Note(consumedScroll, WTItemAuditReason.Consumed, player.name, player.name, beforeAmount, slot.amount,
                "Inventory", slot.amount > 0 ? "Inventory" : "Destroyed");
            // Passing completed as true reports a successful outcome to the player.
            FinishWithoutConsuming(true);
        }

        int FindScrollStack()
        {
            if (player == null || player.inventory == null || scroll == null) return -1;
            for (int i = 0; i < player.inventory.slots.Count; ++i)
            {
                ItemSlot slot = player.inventory.slots[i];
                if (slot.amount > 0 && slot.item.data == scroll) return i;
            }
            return -1;
        }

        void FinishWithoutConsuming(bool completed = false, bool allowCancelVfx = true)
        {
            // A second call, such as after a finish already happened, only stops the rune cast
            // effect.
            if (!channelPresentationActive)
            {
                StopRuneCastVfx();
                return;
            }
            channelPresentationActive = false;
            if (NetworkServer.active && player != null)
            {
                player.WTClearReturnRunePresentation();
                player.WTNotifyReturnRuneOutcome(completed);
            }
            bool connectedInOriginalScene = player != null && player.connectionToClient != null && player.gameObject.scene.handle == (UnityEngine.SceneManagement.SceneHandle)channelSceneHandle;
            if (ShouldPlayRuneCancelVfx(completed, allowCancelVfx, returnWarpSucceeded, connectedInOriginalScene)) PlayReturnCancelVfx(player.transform.position);
            StopRuneCastVfx();
            if (player != null && player.combat != null)
                player.combat.onServerReceivedDamage.RemoveListener(OnReceivedDamage);
            // Clearing channelRoutine makes IsChanneling false, so a new TryBegin can start.
            channelRoutine = null;
            scroll = null;
            cancellationRequested = false;
        }

        /// <summary>
        /// The cancel effect plays only for an uncompleted channel that the caller allows, with no
        /// warp done, while the player is still connected in the starting scene.
        /// </summary>
        public static bool ShouldPlayRuneCancelVfx(bool completed, bool allowCancelVfx,
                                                   bool warpSucceeded, bool connectedInOriginalScene)
        {
            return !completed && allowCancelVfx && !warpSucceeded && connectedInOriginalScene;
        }

        void OnDisable()
        {
            CleanupOnTeardown();
        }

        void OnDestroy()
        {
            CleanupOnTeardown();
        }

        /// <summary>
        /// Clears state on disable or destroy without notifying an outcome or playing cancel
        /// effects.
        /// </summary>
        void CleanupOnTeardown()
        {
            if (NetworkServer.active && player != null) player.WTClearReturnRunePresentation();
            channelPresentationActive = false;
            StopRuneCastVfx();
            if (player != null && player.combat != null)
                player.combat.onServerReceivedDamage.RemoveListener(OnReceivedDamage);
            channelRoutine = null;
            scroll = null;
        }

        void StartRuneCastVfx()
        {
            // At most one rune cast presentation at a time, and only on the server.
            if (runeCastPresentation != null || player == null || !NetworkServer.active) return;
            WTAlphaBuiltVfxCatalog vfx = WTAlphaBuiltVfxCatalog.Load();
            if (vfx == null || vfx.g1RuneCast == null) return;
            runeCastPresentation = WTSkillVfx.Play(vfx.g1RuneCast, player, player,
                player.transform.position, Quaternion.identity, true, true, 0f, false, true);
        }

        void StopRuneCastVfx()
        {
            if (runeCastPresentation == null) return;
            WTSkillVfx.Stop(runeCastPresentation);
            runeCastPresentation = null;
        }

        void PlayReturnDepartureVfx()
        {
            if (departureVfxPlayed || player == null || !NetworkServer.active) return;
            departureVfxPlayed = true;
            WTAlphaBuiltVfxCatalog vfx = WTAlphaBuiltVfxCatalog.Load();
            if (vfx != null && vfx.g1RuneComplete != null)
                WTSkillVfx.PlayGround(vfx.g1RuneComplete, player, startPosition, false, 0f);
        }

        void PlayReturnArrivalVfx(Vector3 position)
        {
            if (arrivalVfxPlayed || player == null || !NetworkServer.active) return;
            arrivalVfxPlayed = true;
            WTAlphaBuiltVfxCatalog vfx = WTAlphaBuiltVfxCatalog.Load();
            if (vfx != null && vfx.g1RuneArrive != null)
                WTSkillVfx.PlayGround(vfx.g1RuneArrive, player, position, false, 0f);
        }

        void PlayReturnCancelVfx(Vector3 position)
        {
            // Also refuses once the warp has succeeded, so a completed return never shows the
            // cancel effect.
            if (cancelVfxPlayed || player == null || !NetworkServer.active || returnWarpSucceeded) return;
            cancelVfxPlayed = true;
            WTAlphaBuiltVfxCatalog vfx = WTAlphaBuiltVfxCatalog.Load();
            if (vfx != null && vfx.g1RuneCancel != null)
                WTSkillVfx.PlayGround(vfx.g1RuneCancel, player, position, false, 0f);
        }
    }

    /// <summary>
    /// Pure conditions and text for the City A Return Scroll. Server code applies them
    /// immediately before consuming one copied inventory ItemSlot and only after the
    /// authoritative CityA return destination has been validated.
    /// </summary>
    public static class WTReturnScrollRules
    {
        public const float BaseChannelDurationSeconds = 10f;
        public const float MovementToleranceMeters = 0.4f;

        public static bool IsMovementInterrupted(Vector3 start, Vector3 current)
        {
            // Squared distances avoid a square root: the 0.4 m tolerance becomes 0.16, so a 0.3 m
            // drift (0.09) passes and 0.5 m (0.25) interrupts.
            return (current - start).sqrMagnitude > MovementToleranceMeters * MovementToleranceMeters;
        }

        public static bool IsCombatInterrupted(double combatTimeAtStart, double currentCombatTime)
        {
            // Any newer combat timestamp interrupts.
            return currentCombatTime > combatTimeAtStart;
        }

        public static bool IsOutOfCombat(Player player)
        {
            return player != null && RacialAbilityRules.IsOutOfCombat(player, RacialAbilityRules.CombatGraceSeconds(player));
        }

        public static bool HasBlockingActivity(Player player)
        {
            if (player == null) return false;
            // The true argument includes components on inactive child objects.
            MonoBehaviour[] behaviours = player.GetComponentsInChildren<MonoBehaviour>(true);
            System.Collections.Generic.List<IWTFastTravelActivityBlocker> blockers = new System.Collections.Generic.List<IWTFastTravelActivityBlocker>(behaviours.Length);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour is IWTFastTravelActivityBlocker blocker) blockers.Add(blocker);
            }
            return HasBlockingActivity(blockers);
        }

        public static bool HasBlockingActivity(System.Collections.Generic.IEnumerable<IWTFastTravelActivityBlocker> blockers)
        {
            // A null list or null entries count as not blocking.
            if (blockers == null) return false;
            foreach (IWTFastTravelActivityBlocker blocker in blockers)
                if (blocker != null && blocker.BlocksFastTravel) return true;
            return false;
        }

        public static float ChannelDurationForRace(int race)
        {
            return RacialAbilityRules.AdjustReturnScrollCast(race, BaseChannelDurationSeconds);
        }

        /// <summary>
        /// Unlike CanContinue, this requires being out of combat by the racial grace period and
        /// checks the return point, but not the connection.
        /// </summary>
        public static bool CanBegin(Player player)
        {
            if (player == null || player.netIdentity == null || player.health == null || player.health.current <= 0 ||
                player.movement == null || player.skills == null || player.state != "IDLE" ||
                player.movement.IsMoving() || player.skills.currentSkill >= 0 ||
                CombatAutoAttack.Executing || (player.mountControl != null && player.mountControl.IsMounted()) ||
                !IsOutOfCombat(player) || HasBlockingActivity(player)) return false;

            return HasValidCityAReturnPoint(player);
        }

        /// <summary>
        /// Uses combat timestamps and the movement tolerance instead of the grace period, and also
        /// requires an active server and a connection.
        /// </summary>
        public static bool CanContinue(Player player, Vector3 startPosition, double combatTimeAtStart)
        {
            if (player == null || !NetworkServer.active || player.netIdentity == null ||
                player.connectionToClient == null || player.health == null || player.health.current <= 0 ||
                player.movement == null || player.skills == null || player.state != "IDLE" ||
                player.movement.IsMoving() || player.skills.currentSkill >= 0 ||
                CombatAutoAttack.Executing || (player.mountControl != null && player.mountControl.IsMounted()) ||
                HasBlockingActivity(player) ||
                IsMovementInterrupted(startPosition, player.transform.position) ||
                IsCombatInterrupted(combatTimeAtStart, player.lastCombatTime)) return false;

            return true;
        }

        public static bool HasValidCityAReturnPoint(Player player)
        {
            return player != null && player.movement != null &&
                   WTCityAWorldBounds.TryResolveReturnDestination(out Vector3 destination) &&
                   player.movement.IsValidSpawnPoint(destination);
        }

        // Final destination revalidation and scroll lookup must both pass. The caller must consume
        // one copied ItemSlot stack in the same frame/coroutine as this movement check.
        public static bool CanComplete(bool cancelled, bool destinationResolved, bool scrollStillAvailable)
        {
            return !cancelled && destinationResolved && scrollStillAvailable;
        }

        /// <summary>
        /// The first true condition in this order wins; moving and mounted together give "Stop
        /// moving first", and with nothing set and a destination available the generic text is
        /// returned.
        /// </summary>
        public static string FailureText(bool alreadyChanneling, bool moving, bool mounted, bool inCombat,
                                         bool busy, bool activityBlocked, bool destinationAvailable)
        {
            if (alreadyChanneling) return "Already returning";
            if (moving) return "Stop moving first";
            if (mounted) return "Dismount first";
            if (inCombat) return "Cannot return in combat";
            if (busy) return "Finish current action";
            if (activityBlocked) return "Travel blocked by activity";
            if (!destinationAvailable) return "City A return unavailable";
            return "Return Rune unavailable";
        }
    }
}
