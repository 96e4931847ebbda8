/*
 * Holds two replicated status markers, Opening and Powder Charge. Each names one target by network
 * id, with an end time on the network clock and a duration. Server-only setters write the
 * synchronized fields. On any peer, CollectTargetStatuses compares these fields with a given
 * target and appends up to two display entries while the list stays under the requested maximum.
 */
using System.Collections.Generic;
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    /// <summary>Server-owned target status state for the Dirty Fighter.</summary>
    [DisallowMultipleComponent]
    public sealed class WTDirtyFighterNetworkState : NetworkBehaviour, ITargetStatusProvider
    {
        [SyncVar] public uint openingTargetNetId;
        [SyncVar] public double openingEnd;
        [SyncVar] public float openingDuration;
        [SyncVar] public uint powderChargeTargetNetId;
        [SyncVar] public double powderChargeEnd;
        [SyncVar] public float powderChargeDuration;
        /// <summary>
        /// Icon sources are cached statically and shared across all instances; a failed load leaves
        /// null and is retried on the next call.
        /// </summary>
        static ScriptableSkill openingIconSource;
        static ScriptableSkill powderChargeIconSource;

        [Server]
        public void SetOpening(Entity target, double end, float duration)
        {
            // A missing target stores id 0.
            openingTargetNetId = target ? target.netId : 0;
            openingEnd = end; openingDuration = duration;
        }

        [Server]
        public void ClearOpening() { openingTargetNetId = 0; openingEnd = 0; openingDuration = 0; }

        [Server]
        public void SetPowderCharge(Entity target, double end, float duration)
        {
            powderChargeTargetNetId = target ? target.netId : 0;
            powderChargeEnd = end; powderChargeDuration = duration;
        }

        [Server]
        public void ClearPowderCharge() { powderChargeTargetNetId = 0; powderChargeEnd = 0; powderChargeDuration = 0; }

        public void CollectTargetStatuses(Entity target, List<TargetStatusDisplay> statuses, int maximumCount)
        {
            // A null or dead target, or a list already at its limit, gets no entries.
            if (target == null || target.health.current <= 0 || statuses.Count >= maximumCount) return;
            // An entry shows only while network time is strictly before the stored end.
            if (openingTargetNetId == target.netId && NetworkTime.time < openingEnd)
            {
                if (openingIconSource == null)
                    openingIconSource = Resources.Load<ScriptableSkill>("Skills/Rogue/Dirty Fighter/Precision Strike");
                statuses.Add(new TargetStatusDisplay(openingIconSource != null ? openingIconSource.image : null,
                    "<b>Opening</b>\n\nYour next Precision Strike consumes this opening for increased damage.",
                    openingEnd, openingDuration, 0, TargetStatusPolarity.Positive));
            }
            // The count is rechecked because the Opening entry may have filled the last slot.
            if (statuses.Count >= maximumCount || powderChargeTargetNetId != target.netId || NetworkTime.time >= powderChargeEnd)
                return;
            if (powderChargeIconSource == null)
                powderChargeIconSource = Resources.Load<ScriptableSkill>("Skills/Rogue/Dirty Fighter/Powder Charge");
            statuses.Add(new TargetStatusDisplay(powderChargeIconSource != null ? powderChargeIconSource.image : null,
                "<b>Powder Charge</b>\n\nYour charge is attached. Trigger it before it detonates automatically.",
                powderChargeEnd, powderChargeDuration, 0, TargetStatusPolarity.Positive));
        }
    }
}
