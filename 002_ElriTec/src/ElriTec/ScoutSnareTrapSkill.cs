/*
 * Ground-targeted Scout trap skill. The skill requires a ground target, previewed with
 * triggerRadius and trapVisual. On the server, Apply hands this asset, the level and the taken
 * ground point to ScoutSnareTrapRuntime.Throw.
 */
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Scout Snare Trap")]
    public sealed class ScoutSnareTrapSkill : ScriptableSkill
    {
        /// <summary>
        /// The trigger radius also sizes the ground indicator; all these settings travel with this
        /// asset into ScoutSnareTrapRuntime.Throw.
        /// </summary>
        [MinAttribute(0.5f)] public float triggerRadius = 1.85f;
        [Min(1f)] public float lifetime = 12f;
        [Min(0f)] public float stunDuration = 1.4f;
        public BuffSkill slowStatus;
        public GameObject trapVisual;

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            var player = caster as Player;
            return player != null && player.baseClass == PlayerBaseClass.Scout && base.CheckSelf(caster, skillLevel);
        }
        public override bool RequiresGroundTarget { get { return true; } }
        public override float GetGroundIndicatorRadius(int skillLevel) { return triggerRadius; }
        public override GameObject GroundProp { get { return trapVisual; } }
        public override bool CheckTarget(Entity caster) { return caster != null && caster.health != null && caster.health.current > 0; }
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        { return CheckGroundTargetDistance(caster, skillLevel, out destination); }
        public override void Apply(Entity caster, int skillLevel)
        {
            var player = caster as Player;
            Vector3 placement;
            // Does nothing off the server, for a non-player caster, or when no ground point can be
            // taken for the player.
            if (player == null || !NetworkServer.active || !player.TryTakeServerGroundPoint(out placement)) return;
            ScoutSnareTrapRuntime.Throw(player, this, skillLevel, placement);
        }
    }
}
