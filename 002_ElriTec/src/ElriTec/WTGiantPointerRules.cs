/*
 * Stateless geometry helpers for pointer selection. They provide a slab-method ray/box test, a
 * closest-box pick over an array, a check whether any other hit lies in front of a target
 * distance, and the combined input gate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElriTec
{
    public static class WTGiantPointerRules
    {
        /// <summary>
        /// A blocking hit must be more than 0.001 units closer than the Giant, so ties and
        /// near-ties let the Giant win.
        /// </summary>
        public const float BlockEpsilon = 0.001f;

        public static bool RayHitsBounds(Ray ray, Bounds bounds, out float distance)
        {
            distance = 0f;
            Vector3 origin = ray.origin, direction = ray.direction;
            Vector3 minimum = bounds.min, maximum = bounds.max;
            // near and far track where the ray's parameter ranges inside each axis slab overlap.
            // The range starts at the ray origin (0) and has no upper limit.
            float near = 0f, far = Mathf.Infinity;

            for (int axis = 0; axis < 3; axis++)
            {
                float mobile = origin[axis], delta = direction[axis];
                float min = minimum[axis], max = maximum[axis];
                // A ray parallel to this axis never crosses the slab planes, so it can hit only if
                // its origin already lies between them.
                if (Mathf.Abs(delta) < 0.0000001f)
                {
                    if (mobile < min || mobile > max) return false;
                    continue;
                }

                // Entry and exit parameters for this slab. For example, origin x 0, direction x 2
                // and slab 4..10 give 2 and 5.
                float first = (min - mobile) / delta, second = (max - mobile) / delta;
                if (first > second) { float swap = first; first = second; second = swap; }
                if (first > near) near = first;
                if (second < far) far = second;
                // Once the latest entry passes the earliest exit, the slabs no longer overlap and
                // the ray misses.
                if (near > far) return false;
            }

            // Because near starts at 0, a box entirely behind the ray fails the overlap test, and
            // a ray starting inside the box reports distance 0.
            distance = near >= 0f ? near : far;
            return distance >= 0f;
        }

        /// <summary>
        /// Returns the index of the nearest box that is hit. It returns -1, with distance left at
        /// infinity, for a null, empty or fully missed array. On equal distances the earlier index
        /// wins because the comparison is strict.
        /// </summary>
        public static int ClosestBounds(Ray ray, Bounds[] bounds, out float distance)
        {
            distance = Mathf.Infinity;
            int closest = -1;
            if (bounds == null) return closest;
            for (int i = 0; i < bounds.Length; i++)
            {
                float hitDistance;
                if (RayHitsBounds(ray, bounds[i], out hitDistance) && hitDistance < distance)
                {
                    distance = hitDistance;
                    closest = i;
                }
            }
            return closest;
        }

        /// <summary>
        /// For example, with the Giant at 10, a hit at 9.9985 blocks and a hit at 9.9995 does not.
        /// A null or empty list never blocks.
        /// </summary>
        public static bool CloserHitBlocks(float giantDistance, IList<float> hitDistances)
        {
            if (hitDistances == null) return false;
            for (int i = 0; i < hitDistances.Count; i++)
                if (hitDistances[i] + BlockEpsilon < giantDistance) return true;
            return false;
        }

        /// <summary>
        /// Selection needs all three: the pointer off the UI, no world-click block and a player
        /// state that permits it.
        /// </summary>
        public static bool InputAllowsSelection(bool overUi, bool worldBlocked, bool stateAllows)
        {
            return !overUi && !worldBlocked && stateAllows;
        }
    }
}
