/*
 * Interrupts a target's spell and slows it, unless the target is immune to crowd control.
 */
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    public static class RacialCombat
    {
        public static void TryInterruptAndSlow(Entity target, float slowMultiplier, float slowSeconds)
        {
            if (target == null || RacialAbilityRules.IsCrowdControlImmune(target)) return;

            // The cast is cancelled only while the target is CASTING with a current skill and
            // nothing blocks ordinary interrupts. The slow is applied in either case.
            if (target.skills != null && target.state == "CASTING" && target.skills.currentSkill >= 0
                && !RacialAbilityRules.BlocksOrdinaryInterrupt(target))
                target.skills.CancelCast(true, true);

            MageControlStatusRuntime.GetOrAdd(target)?.ApplySlow(slowMultiplier, slowSeconds);
        }
    }
}
