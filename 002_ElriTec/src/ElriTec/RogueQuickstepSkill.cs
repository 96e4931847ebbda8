/*
 * Short forward dash for Rogues. Apply picks a point distance metres ahead on the horizontal plane
 * and snaps it to a valid movement destination. It cancels if anything but the caster lies on the
 * path; otherwise it warps the player there with a movement effect.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Rogue Quickstep")]
    public class RogueQuickstepSkill : ScriptableSkill
    {
        [Min(0)] public float distance = 4;

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            return player != null && player.baseClass == PlayerBaseClass.Rogue && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            return caster != null && caster.health.current > 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            if (player == null || player.movement == null) return;

            Vector3 direction = caster.transform.forward;
            direction.y = 0;
            // Facing straight up or down leaves no horizontal direction, so the dash is cancelled.
            if (direction.sqrMagnitude <= 0.001f) return;

            // For example, facing +X from the origin with distance 4 proposes (4, 0, 0) before
            // snapping.
            Vector3 proposed = caster.transform.position + direction.normalized * distance;
            Vector3 validDestination = player.movement.NearestValidDestination(proposed);
            if (!player.movement.IsValidSpawnPoint(validDestination)) return;

            Vector3 start = caster.transform.position + Vector3.up * 0.5f;
            Vector3 end = validDestination + Vector3.up * 0.5f;
            Vector3 offset = end - start;
            // The ray runs half a metre above the ground. Any collider it hits that is not under
            // the caster's own hierarchy blocks the whole dash rather than shortening it.
            foreach (RaycastHit blocker in Physics.RaycastAll(start, offset.normalized, offset.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (!blocker.collider.transform.IsChildOf(caster.transform))
                    return;

            WTAlphaCombatVfx.PlayMovement(name, player, caster.transform.position, validDestination);
            player.movement.Warp(validDestination);
        }
    }
}
