/*
 * Projects Obelisk sites into overview-map UV space and finds the site nearest the pointer there.
 */
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>Shared, pure projection/hit policy for Obelisk map marks.</summary>
    public static class WTObeliskMapMarks
    {
        public const float PickRadius = 0.035f;

        public static bool TryOverviewUv(WTObeliskRoutes.Site site, out Vector2 uv)
        {
            return WTMapNavigation.TryWorldToUv(site.position, WTMapNavigation.AlphaWorldBounds, true, out uv);
        }

        /// <summary>
        /// Returns the site index, or -1 with id null. Sites that fail projection are skipped, and
        /// the distance limit is inclusive. On equal distance the later site wins because of &lt;=.
        /// </summary>
        public static int Nearest(Vector2 pointer, float maxDistance, out string id)
        {
            id = null; int best = -1; float bestDistance = maxDistance;
            IReadOnlyList<WTObeliskRoutes.Site> sites = WTObeliskRoutes.Sites;
            for (int i = 0; i < sites.Count; i++)
            {
                Vector2 uv;
                if (!TryOverviewUv(sites[i], out uv)) continue;
                float d = Vector2.Distance(pointer, uv);
                if (d <= bestDistance) { bestDistance = d; best = i; id = sites[i].id; }
            }
            return best;
        }
    }
}
