/*
 * Defines a Mage teleport that moves the caster up to distance world units along their flattened
 * facing. Apply asks movement for the nearest valid point to the requested spot, then cancels
 * silently unless that point is far enough, mostly ahead, within range plus a small margin, a
 * valid spawn point and reachable by an unblocked ray. Only when every check passes does it play
 * the teleport effect and warp the player.
 */
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Mage Blink")]
    public sealed class MageBlinkSkill : ScriptableSkill
    {
        /// <summary>
        /// Maximum blink length; the resolved destination may end up to 0.1 units beyond it.
        /// </summary>
        [Min(0.1f)] public float distance = 6f;

        private static bool HasMageWeapon(Entity caster)
        {
            string equippedCategory = caster != null && caster.equipment != null
                ? caster.equipment.GetEquippedWeaponCategory() : "";
            return equippedCategory == "WeaponMageStaff"
                || equippedCategory == "WeaponMageEstoc";
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            return player != null
                && player.baseClass == PlayerBaseClass.Mage
                && HasMageWeapon(caster)
                && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster) =>
            caster != null && caster.health.current > 0;

        // Blink self-targets, so the destination is always in range.
        public override bool CheckDistance(Entity caster, int skillLevel,
            out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            if (player == null || player.movement == null)
                return;

            // Flatten the caster's heading.
            Vector3 forward = caster.transform.forward;
            forward.y = 0f;
            // A caster facing straight up or down has no horizontal heading, so the blink is
            // cancelled.
            if (forward.sqrMagnitude <= 0.001f)
                return;
            forward.Normalize();

            Vector3 from = caster.transform.position;
            Vector3 requested = from + forward * distance;

            Vector3 resolved = player.movement.NearestValidDestination(requested);

            // Height is dropped so slopes don't count against range or heading. Example: with
            // distance 6, travel must be at most 6.1 units and within 60 degrees of forward, since
            // a dot above 0.5 means an angle under 60 degrees.
            Vector3 travel = resolved - from;
            travel.y = 0f;

            // Reject destinations that are too short, off-heading, too far or invalid.
            if (travel.sqrMagnitude <= 0.001f
                || Vector3.Dot(travel.normalized, forward) <= 0.5f
                || travel.magnitude > distance + 0.1f
                || !player.movement.IsValidSpawnPoint(resolved))
                return;

            // Don't blink through colliders between origin and destination.
            Vector3 rayOrigin = from + Vector3.up * 0.5f;
            Vector3 rayEnd = resolved + Vector3.up * 0.5f;
            foreach (RaycastHit blockedHit in Physics.RaycastAll(rayOrigin, rayEnd - rayOrigin,
                    Vector3.Distance(rayOrigin, rayEnd), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (!blockedHit.collider.transform.IsChildOf(caster.transform))
                    return;

            // Played before the warp, so from still holds the starting position.
            WTAlphaCombatVfx.PlayTeleport(name, player, from, resolved);

            player.movement.Warp(resolved);
        }
    }
}
