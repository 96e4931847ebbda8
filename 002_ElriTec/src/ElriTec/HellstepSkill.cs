/*
 * Racial forward dash for players whose race value is 1, moving the caster up to distance metres
 * along its flattened facing. Apply snaps the requested point to a valid destination. It then
 * raycasts between the two points at half a metre height to detect obstacles other than the
 * caster's own colliders. It warps only if the spawn point is valid and the dash rules accept it.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Hellstep")]
    public sealed class HellstepSkill : ScriptableSkill
    {
        public float distance = 8f;
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            if (!(caster is Player player) || player.race != 1 ||
                !base.CheckSelf(caster, skillLevel)) return false;
            return true;
        }
        public override bool CheckTarget(Entity caster) => caster != null && caster.health != null && caster.health.current > 0;
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            // Self-cast, so the range check passes for any caster.
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            if (!(caster is Player player) || player.movement == null) return;
            // Facing is flattened; if it points nearly straight up or down, the dash is dropped.
            Vector3 direction = caster.transform.forward; direction.y = 0; if (direction.sqrMagnitude <= .001f) return; direction.Normalize();
            Vector3 start = caster.transform.position;
            Vector3 requested = start + direction * distance;
            Vector3 destination = player.movement.NearestValidDestination(requested);
            Vector3 lineFrom = start + Vector3.up * .5f, lineTo = destination + Vector3.up * .5f;
            bool walls = false;
            // Hits on the caster's own child colliders are ignored; any other hit marks walls,
            // which the dash rules receive.
            foreach (RaycastHit hit in Physics.RaycastAll(lineFrom, lineTo - lineFrom, Vector3.Distance(lineFrom, lineTo), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (!hit.collider.transform.IsChildOf(caster.transform)) { walls = true; break; }
            if (!player.movement.IsValidSpawnPoint(destination) ||
                !RacialAbilityRules.AcceptForwardDash(start, direction, distance, destination, walls)) return;
            player.movement.Warp(destination);
        }
    }
}
