/*
 * Scout buff that can only be cast out of combat. While its buff runs and the player stays out of
 * combat, TryGetInitialDetectionMultiplier shrinks the radius at which monsters first detect the
 * player.
 */
using Mirror;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Scout Camouflage")]
    public sealed class ScoutCamouflageSkill : quaviNix.BuffSkill
    {
        [Tooltip("Temporary first-pass multiplier for ordinary project monster initial detection.")]
        [Range(0.1f, 1f)] public float detectionRadiusMultiplier = 0.7f;
        [Tooltip("Camouflage is inactive for this many seconds after either side takes or deals damage.")]
        [Min(0f)] public float outOfCombatGraceSeconds = 8f;
        public override bool CheckSelf(quaviNix.Entity caster, int skillLevel)
        {
            var player = caster as quaviNix.Player;
            return player != null && player.baseClass == quaviNix.PlayerBaseClass.Scout &&
                IsOutOfCombat(player, outOfCombatGraceSeconds) && base.CheckSelf(caster, skillLevel);
        }
        public override bool CheckTarget(quaviNix.Entity caster) { return caster != null && caster.health.current > 0; }
        public override bool CheckDistance(quaviNix.Entity caster, int skillLevel, out Vector3 destination)
        { destination = caster != null ? caster.transform.position : Vector3.zero; return caster != null; }
        public override void Apply(quaviNix.Entity caster, int skillLevel)
        {
            // Adds or refreshes the buff at the cast level, then plays the effect on the caster.
            caster.skills.AddOrRefreshBuff(new quaviNix.Buff(this, skillLevel));
            SpawnEffect(caster, caster);
        }
        static bool IsOutOfCombat(quaviNix.Player player, float graceSeconds)
        {
            // A lastCombatTime at or below 0 counts as never in combat. Otherwise, with last
            // combat at 100 and 8 grace seconds, the player is out of combat from network time 108
            // on.
            return player != null && player.health != null && player.health.current > 0 &&
                (player.lastCombatTime <= 0d || NetworkTime.time >= player.lastCombatTime + graceSeconds);
        }
        /// <summary>
        /// Returns false with multiplier 1 unless a buff named Camouflage has time left, is backed
        /// by this skill type and the player is out of combat. The grace period comes from that
        /// buff's own asset, and the result is clamped to 0.1 to 1, matching the inspector range.
        /// </summary>
        public static bool TryGetInitialDetectionMultiplier(quaviNix.Entity candidate, out float multiplier)
        {
            multiplier = 1f;
            var player = candidate as quaviNix.Player;
            if (player == null || player.skills == null) return false;
            int buffIndex = player.skills.GetBuffIndexByName("Camouflage");
            if (buffIndex < 0 || buffIndex >= player.skills.buffs.Count) return false;
            var buff = player.skills.buffs[buffIndex];
            if (buff.BuffTimeRemaining() <= 0f ||
                !(buff.data is ScoutCamouflageSkill camouflage) ||
                !IsOutOfCombat(player, camouflage.outOfCombatGraceSeconds)) return false;
            multiplier = Mathf.Clamp(camouflage.detectionRadiusMultiplier, 0.1f, 1f);
            return true;
        }
    }
}
