/*
 * Supplies a buff skill type that can never pass its target or distance checks, plus a helper that
 * attaches such a buff at level 1 by resource path. This lets the state appear through the
 * existing buff displays.
 */
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    /// <summary>Display-only Buff entries give existing HUD/tooltips/synchronization to SyncList runtime state.</summary>
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Display Status")]
    public sealed class WTDisplayStatusBuffSkill : BuffSkill
    {
        public override bool CheckTarget(Entity caster) { return false; }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return false;
        }

        public override void Apply(Entity caster, int skillLevel) { }
    }

    public static class WTStatusBuffDisplay
    {
        public static void Apply(Entity target, string resourcePath)
        {
            if (target == null || target.skills == null) return;
            BuffSkill skill = Resources.Load<BuffSkill>(resourcePath);
            // A missing target, skills component or asset makes the call do nothing.
            if (skill != null) target.skills.AddOrRefreshBuff(new Buff(skill, 1));
        }
    }
}
