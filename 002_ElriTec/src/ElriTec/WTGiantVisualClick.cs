/*
 * Resolves left clicks against registered Giant presentations by their visual bounds rather than
 * their colliders, and routes the selection to a single winner. Install hooks Allow and
 * TerrainFallback into Entity's pointer hooks. On the first call in a click frame, Prepare picks
 * the nearest Giant whose bounds the camera ray hits, unless the UI, world-click blocking, the
 * local player's state or a closer collider prevents it. Later calls in the same frame reuse that
 * decision. The first Entity or terrain callback after that consumes the decision and hands
 * selection to the winner. A reentrancy flag lets the winner's own select pass through.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Uses the real pointer target exactly once. Click candidates are all
    /// registered Giant visuals, not selectable gameplay colliders, so nothing
    /// hidden in a compound prefab can win merely because another child is first.
    /// </summary>
    public static class WTGiantVisualClick
    {
        /// <summary>
        /// Registered presentations. Destroyed entries are pruned during Prepare.
        /// </summary>
        static readonly List<WTMonsterVariantPresentation> Giants = new List<WTMonsterVariantPresentation>(8);
        /// <summary>
        /// Reused raycast buffer. Hits beyond 32 are not returned by RaycastNonAlloc.
        /// </summary>
        static readonly RaycastHit[] Hits = new RaycastHit[32];
        static readonly List<float> BlockingDistances = new List<float>(32);
        static bool decided;
        /// <summary>
        /// Together with decided, this caches one decision per frame, so every Entity asked in that
        /// frame sees the same winner.
        /// </summary>
        static int decisionFrame = -1;
        static Entity winner;
        /// <summary>
        /// Set once the click's decision has been acted on. Any caller after that in the same frame
        /// is refused.
        /// </summary>
        static bool consumed;
        /// <summary>
        /// True while the winner's own TrySelectFromPointer runs, so the Allow call it triggers
        /// passes straight through.
        /// </summary>
        static bool handingOff;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            Entity.BeforePointerSelect = Allow;
            Entity.TerrainPointerFallback = TerrainFallback;
        }

        public static void Register(WTMonsterVariantPresentation presentation)
        {
            if (presentation != null && !Giants.Contains(presentation)) Giants.Add(presentation);
        }

        public static void Unregister(WTMonsterVariantPresentation presentation)
        {
            Giants.Remove(presentation);
        }

        public static int RegisteredCount { get { return Giants.Count; } }

        /// <summary>
        /// The result tells the caller whether self may go on with its own select. For example, if
        /// Giant B wins and Entity A asks first, A gets false and B is selected through the
        /// handoff.
        /// </summary>
        public static bool Allow(Entity self)
        {
            if (handingOff) return true;
            // With no left-button press this frame there is no decision, and ordinary selection is
            // left alone.
            if (!Prepare()) return true;
            if (consumed) return false;

            // No Giant winner lets the ordinary Collider target proceed.
            if (winner == null) return true;

            consumed = true;
            if (winner == self) return true;

            handingOff = true;
            // finally clears the flag even if the select throws, so later clicks are not all waved
            // through.
            try { winner.TrySelectFromPointer(); } finally { handingOff = false; }
            return false;
        }

        /// <summary>
        /// Gives the click to a decided Giant that no Entity callback has consumed yet.
        /// </summary>
        public static void TerrainFallback()
        {
            if (handingOff || !Prepare() || consumed || winner == null) return;
            consumed = true;
            handingOff = true;
            try { winner.TrySelectFromPointer(); } finally { handingOff = false; }
        }

        static bool Prepare()
        {
            // Any frame without a fresh left press clears the cached decision.
            if (!Input.GetMouseButtonDown(0)) { decided = false; winner = null; return false; }
            int frame = Time.frameCount;
            if (decided && decisionFrame == frame) return true;
            // A new click frame resets consumed and winner before the decision is recomputed.
            decisionFrame = frame; decided = true; consumed = false; winner = null;

            Player player = Player.localPlayer;
            Camera camera = Camera.main;
            // Only these four states permit selection. A missing local player blocks it as well.
            bool stateAllows = player != null && (player.state == "IDLE" || player.state == "MOVING" || player.state == "CASTING" || player.state == "STUNNED");
            // A blocked click still counts as decided, with no winner, so Allow returns true and
            // the ordinary collider target proceeds.
            if (!WTGiantPointerRules.InputAllowsSelection(Utils.IsCursorOverUserInterface(), UIUtils.WorldClicksBlocked(), stateAllows) || camera == null) return true;

            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            float giantDistance = Mathf.Infinity;
            Entity selected = null;
            // Iterates backwards so that removing destroyed presentations keeps the indices valid.
            // A presentation without an Entity is skipped.
            for (int i = Giants.Count - 1; i >= 0; i--)
            {
                WTMonsterVariantPresentation presentation = Giants[i];
                if (presentation == null) { Giants.RemoveAt(i); continue; }
                Entity entity = presentation.GetComponent<Entity>();
                float distance;
                // The comparison is strict, so on a distance tie the first one reached in this
                // backward loop, which is the later registered one, is kept.
                if (entity != null && presentation.TryClosestBounds(ray, out distance) && distance < giantDistance)
                {
                    giantDistance = distance;
                    selected = entity;
                }
            }
            if (selected == null) return true;

            // Trigger colliders are included, so a trigger in front of the Giant can also block.
            int hitCount = Physics.RaycastNonAlloc(ray, Hits, Mathf.Infinity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
            BlockingDistances.Clear();
            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = Hits[i].collider;
                if (collider == null) continue;
                // Any hit collider, not only the closest, may block this Giant
                // visual. Only the local player is not cover.
                Entity hitEntity = collider.GetComponentInParent<Entity>();
                // Colliders under the local player are skipped. The Giant's own colliders are not
                // excluded, so they block only if they are more than the epsilon closer than its
                // visual bounds.
                if (hitEntity != null && hitEntity == player) continue;
                BlockingDistances.Add(Hits[i].distance);
            }
            // This mirrors the visual bounds. With equal hit distance the
            // direct Giant still wins.
            if (WTGiantPointerRules.CloserHitBlocks(giantDistance, BlockingDistances)) return true;

            winner = selected;
            return true;
        }
    }
}
