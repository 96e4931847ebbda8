/*
 * Chooses where a traveller's transform is placed on arrival at a destination obelisk.
 * WTObeliskCapsule describes the traveller's collision capsule and is copied from the player's
 * CharacterController2k when there is one. TrySelect tries a fixed, ordered list of offsets around
 * the obelisk, rotated by the obelisk's orientation. It returns the transform position for the
 * first offset that is within reach, clear of the obelisk body, on terrain without a hole, no
 * steeper than the slope limit and not blocked. Ground sampling and blocking are passed in as
 * delegates; SampleActiveTerrain and CapsuleBlocked provide the versions that read the scene.
 */
using System;
using UnityEngine;

namespace quaviNix
{
    public struct WTObeliskCapsule
    {
        /// <summary>
        /// Offset of the capsule's centre from the transform position.
        /// </summary>
        public Vector3 center;
        public float radius;
        public float height;
        public float skinWidth;
        public float slopeLimit;
        /// <summary>
        /// A layer bitmask; the value 1 selects only layer 0.
        /// </summary>
        public int layerMask;

        public static WTObeliskCapsule PlayerDefault()
        {
            return new WTObeliskCapsule
            {
                center = new Vector3(0f, 1.12f, 0f),
                radius = 0.3f,
                height = 2.08f,
                skinWidth = 0.08f,
                slopeLimit = 45f,
                layerMask = 1
            };
        }
    }

    public static class WTObeliskLanding
    {
        // Maximum horizontal placement around the destination's landing.
        public const float CandidateReach = 6.5f;
        public const float GroundLift = 0.05f;

        /// <summary>
        /// Any other movement type, or a player without a controller, gets the PlayerDefault
        /// values.
        /// </summary>
        public static WTObeliskCapsule FromMovement(Movement movement)
        {
            WTObeliskCapsule capsule = WTObeliskCapsule.PlayerDefault();
            PlayerCharacterControllerMovement player = movement as PlayerCharacterControllerMovement;
            if (player != null && player.controller != null)
            {
                Controller2k.CharacterController2k controller = player.controller;
                capsule.center = controller.center;
                capsule.radius = controller.radius;
                capsule.height = controller.height;
                capsule.skinWidth = controller.skinWidth;
                capsule.slopeLimit = controller.slopeLimit;
                capsule.layerMask = controller.collisionLayerMask.value;
            }
            return capsule;
        }

        public static Vector3[] LocalCandidates()
        {
            // The order is the order of preference, because TrySelect takes the first offset that
            // passes. Every offset lies within 5.5 units of the obelisk, inside CandidateReach.
            return new[]
            {
                new Vector3(0f, 0f, 4f), // landing mark itself
                new Vector3(0f, 0f, 5.5f),
                new Vector3(1.6f, 0f, 4f), new Vector3(-1.6f, 0f, 4f),
                new Vector3(3.2f, 0f, 3.2f), new Vector3(-3.2f, 0f, 3.2f),
                new Vector3(4.5f, 0f, 0f), new Vector3(-4.5f, 0f, 0f),
                new Vector3(0f, 0f, -4.5f)
            };
        }

        // Returns the transform position that makes the capsule feet land on
        // the supplied body-origin ground position.
        public static Vector3 TransformForFeet(Vector3 feet, WTObeliskCapsule capsule)
        {
            // With PlayerDefault, halfBody is 1.04 + 0.08 = 1.12, which equals center.y, so the
            // result is the feet position itself.
            float halfBody = capsule.height * 0.5f + capsule.skinWidth;
            return feet - capsule.center + Vector3.up * halfBody;
        }

        public static bool SlopeAcceptable(Vector3 normal, float slopeLimitDegrees)
        {
            // A zero-length normal has no direction and is refused.
            if (normal.sqrMagnitude < 0.0001f) return false;
            // For 45 degrees the limit is about 0.707, while flat ground has y = 1.
            float limit = Mathf.Cos(slopeLimitDegrees * Mathf.Deg2Rad);
            // The slope limit is an inclusive acceptance boundary; tolerate
            // only floating-point representation at the edge.
            return normal.normalized.y >= limit - 0.0001f;
        }

        public static WTObeliskGround SampleActiveTerrain(Vector3 world)
        {
            WTObeliskGround sample;
            if (!TrySampleTerrains(world, out sample))
            {
                // Setting inside to false makes TrySelect skip the point.
                sample.inside = false;
                sample.hole = false;
                sample.height = 0;
                sample.normal = Vector3.up;
            }
            return sample;
        }

        public static bool TrySampleTerrains(Vector3 world, out WTObeliskGround ground)
        {
            Terrain[] terrains = Terrain.activeTerrains;
            for (int i = 0; i < terrains.Length; ++i)
            {
                Terrain terrain = terrains[i];
                // Terrains in unloaded scenes are skipped; where terrains overlap, the first one
                // in activeTerrains order wins.
                if (terrain == null || !terrain.gameObject.scene.isLoaded) continue;
                if (TrySampleTerrain(terrain, world, out ground)) return true;
            }
            ground = default;
            return false;
        }

        public static bool TrySampleTerrain(Terrain terrain, Vector3 world, out WTObeliskGround ground)
        {
            if (terrain == null)
            {
                ground = default;
                return false;
            }
            return TrySampleData(terrain.terrainData, terrain.transform.position, world, out ground);
        }

        public static bool TrySampleData(TerrainData data, Vector3 terrainOrigin, Vector3 world, out WTObeliskGround ground)
        {
            ground = default;
            if (data == null) return false;

            Vector3 size = data.size;
            float localX = world.x - terrainOrigin.x;
            float localZ = world.z - terrainOrigin.z;
            // Points lying exactly on the terrain's edge count as inside.
            if (localX < 0f || localZ < 0f || localX > size.x || localZ > size.z)
                return false;

            // Outside every terrain is distinct from being inside a terrain at y=0.
            float u = size.x <= 0.001f ? 0f : localX / size.x;
            float v = size.z <= 0.001f ? 0f : localZ / size.z;
            ground.inside = true;
            ground.height = terrainOrigin.y + data.GetInterpolatedHeight(u, v);
            ground.normal = data.GetInterpolatedNormal(u, v);
            // With 256 hole cells, u = 0.5 maps to cell 128, and u = 1 at the far edge clamps to
            // cell 255. Without hole data, hole stays false.
            int holes = data.holesResolution;
            if (holes > 0)
            {
                int x = Mathf.Clamp(Mathf.FloorToInt(u * holes), 0, holes - 1);
                int z = Mathf.Clamp(Mathf.FloorToInt(v * holes), 0, holes - 1);
                ground.hole = data.IsHole(x, z);
            }
            return true;
        }

        public static bool CapsuleBlocked(Vector3 feet, WTObeliskCapsule capsule, string stoneName)
        {
            // Makes recent transform changes visible to the overlap query that follows.
            Physics.SyncTransforms();
            float radius = capsule.radius + capsule.skinWidth;
            Vector3 lower = feet + Vector3.up * (radius + GroundLift);
            // With PlayerDefault the swept radius is 0.38, the lower sphere centre sits 0.43 above
            // the feet and the upper one at 1.78. The Max keeps the upper centre from dropping
            // below the lower one.
            float upperY = Mathf.Max(capsule.height - capsule.radius, radius + GroundLift);
            Vector3 upper = feet + Vector3.up * upperY;
            Collider[] hits = Physics.OverlapCapsule(lower, upper, radius, capsule.layerMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; ++i)
            {
                Collider hit = hits[i];
                // Terrain is ignored here because the ground under the feet is judged by sampling
                // instead.
                if (hit == null || hit.isTrigger || hit is TerrainCollider) continue;
                // Colliders under a root object named stoneName, meaning the obelisk itself, do
                // not count as blocking.
                if (!string.IsNullOrEmpty(stoneName) && hit.transform.root.name == stoneName) continue;
                return true;
            }
            return false;
        }

        public static bool TrySelect(Vector3 body, Quaternion rotation, WTObeliskCapsule capsule,
            Func<Vector3, WTObeliskGround> sample, Func<Vector3, bool> blockedAtFeet,
            out Vector3 transformPosition)
        {
            transformPosition = Vector3.zero;
            if (sample == null) return false;
            Vector3[] locals = LocalCandidates();
            for (int i = 0; i < locals.Length; ++i)
            {
                Vector3 world = body + rotation * locals[i];
                if (Horizontal(world, body) > CandidateReach) continue;
                // Candidates closer than 1.0 horizontally, the collider radius plus margin, to the
                // obelisk are skipped.
                if (!WTObeliskRoutes.LandingClearsBody(world, body, WTObeliskRoutes.ColliderRadius)) continue;
                WTObeliskGround ground = sample(world);
                if (!ground.inside || ground.hole) continue;
                if (!SlopeAcceptable(ground.normal, capsule.slopeLimit)) continue;
                Vector3 feet = new Vector3(world.x, ground.height, world.z);
                // Vector3.zero is treated as no position, matching LandingClearsBody, so a
                // candidate that lands exactly there is passed over.
                if (feet == Vector3.zero) continue;
                if (blockedAtFeet != null && blockedAtFeet(feet)) continue;
                Vector3 target = TransformForFeet(feet, capsule);
                if (target == Vector3.zero) continue;
                transformPosition = target;
                return true;
            }
            // When every candidate fails, transformPosition stays Vector3.zero.
            return false;
        }

        private static float Horizontal(Vector3 a, Vector3 b)
        {
            a.y = 0;
            b.y = 0;
            return Vector3.Distance(a, b);
        }
    }
}
