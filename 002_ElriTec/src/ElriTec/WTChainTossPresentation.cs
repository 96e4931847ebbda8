/*
 * Server-side presentation of a chain toss. A temporary marker runs a coroutine that dashes a
 * steel trail from the caster's effect mount, or body center, to each target in turn. It waits for
 * the hop to land, plays a steel impact on that target, and uses the target as the next hop's
 * start. The sequence stops at the first missing entity or failed spawn and then destroys the
 * marker.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    // Presentation marker that plays a chained toss from the caster through
    // each target in order, then destroys itself.
    public sealed class WTChainTossPresentation : MonoBehaviour
    {
        const float HopSpeed = 30f;
        const float MinHop = 0.12f;
        const float MaxHop = 0.45f;

        /// <summary>
        /// Travel time at 30 units per second, clamped to 0.12–0.45 s: 6 units gives 0.2 s, 1 unit
        /// gives 0.12 s, and 20 units gives 0.45 s.
        /// </summary>
        public static float HopSeconds(float distance)
        {
            return Mathf.Clamp(distance / HopSpeed, MinHop, MaxHop);
        }

        public static void Play(Entity caster, IList<Entity> order)
        {
            if (!Application.isPlaying || !NetworkServer.active ||
                caster == null || order == null || order.Count == 0) return;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog == null || catalog.dashSteel == null) return;

            GameObject marker = new GameObject("WT_ChainTossPresentation");
            WTChainTossPresentation presentation =
                marker.AddComponent<WTChainTossPresentation>();
            // The order is copied so a caller that reuses or edits its list cannot change the
            // running chain.
            presentation.StartCoroutine(presentation.Run(
                caster, new List<Entity>(order), catalog.dashSteel, catalog.steelImpact));
        }

        IEnumerator Run(Entity caster, List<Entity> order, GameObject travel, GameObject impact)
        {
            Transform mount = caster != null && caster.skills != null ?
                caster.skills.effectMount : null;
            Vector3 from = mount != null ? mount.position : WTSkillVfx.BodyCenter(caster);
            for (int i = 0; i < order.Count; ++i)
            {
                Entity target = order[i];
                if (target == null || caster == null) break;
                Vector3 to = WTSkillVfx.BodyCenter(target);
                if (!TryPlay(() => WTSkillVfx.PlayDash(travel, caster, from, to))) break;
                // The extra 0.06 seconds places the impact just after the dash arrives.
                yield return new WaitForSeconds(HopSeconds(Vector3.Distance(from, to)) + 0.06f);
                if (target != null && !TryPlay(() => WTSkillVfx.PlayOnBody(
                    impact, caster, target, false, WTVfxAnchor.BodyCenter))) break;
                from = to;
            }
            Destroy(gameObject);
        }

        static bool TryPlay(System.Func<GameObject> spawn)
        {
            // Any exception from a spawn is logged by type name only and turns into false, which
            // ends the chain instead of aborting the coroutine before Destroy runs.
            try { spawn(); return true; }
            catch (System.Exception exception)
            {
                Debug.LogWarning("WTChainTossPresentation skipped: " + exception.GetType().Name);
                return false;
            }
        }
    }
}
