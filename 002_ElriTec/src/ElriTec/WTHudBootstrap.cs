/*
 * Finds or creates the HUD controllers for the action bar and the unit frame. ShouldDiscover gates
 * each attempt: the controller must be missing, the retry time must be reached, and the process
 * must not be a server without a local client. Each Find method first looks for an existing
 * controller anywhere in the loaded scenes, including inactive objects. Only if none exists does
 * it attach one to a suitable quaviNix host object. The Attach methods reuse a component that is
 * already there, so repeated discovery never stacks duplicates.
 */
using UnityEngine;
using Mirror;
using quaviNix;

namespace ElriTec
{
    // Lifecycle predicates and discovery helpers that attach the HUD
    // controllers to existing quaviNix presentation objects.
    public static class WTHudBootstrap
    {
        public const float RetrySeconds = 0.5f;

        public static bool ShouldDiscover(
            bool controllerReady, bool serverWithoutLocalClient,
            float now, float nextAttemptAt)
        {
            // Example: with the controller not ready and nextAttemptAt 3.5, now 3.2 gives false
            // and now 3.5 gives true, because the comparison is inclusive.
            return !controllerReady && now >= nextAttemptAt && !serverWithoutLocalClient;
        }

        public static bool ServerWithoutLocalClient()
        {
            // A host has both server and client active, so this is true only for a server-only
            // process, which has no HUD to attach to.
            return NetworkServer.active && !NetworkClient.active;
        }

        public static WTActionBarController FindOrAttachActionBar()
        {
            WTActionBarController controller = Object.FindAnyObjectByType<WTActionBarController>(FindObjectsInactive.Include);
            if (controller != null) return controller;
            UISkillbar[] bars = Object.FindObjectsByType<UISkillbar>(FindObjectsInactive.Include);
            // The first skillbar that passes AttachActionBar's checks gets the controller; later
            // bars are not touched.
            for (int i = 0; i < bars.Length; ++i)
            {
                controller = AttachActionBar(bars[i]);
                if (controller != null) return controller;
            }
            return null;
        }

        public static WTActionBarController AttachActionBar(UISkillbar skillbar)
        {
            // A bar without a slot prefab or content root is skipped, so the loop above moves on
            // to the next bar.
            if (skillbar == null || skillbar.slotPrefab == null || skillbar.content == null) return null;
            WTActionBarController existing = skillbar.GetComponent<WTActionBarController>();
            return existing != null ? existing : skillbar.gameObject.AddComponent<WTActionBarController>();
        }

        // The unit frame controller lives on the Canvas that holds the
        // player's health/mana HUD.
        public static WTUnitFrameController FindOrAttachUnitFrame()
        {
            WTUnitFrameController controller = Object.FindAnyObjectByType<WTUnitFrameController>(FindObjectsInactive.Include);
            // Only one UIHealthMana is looked at; if it is missing or has no Canvas above it, the
            // result is null and the caller can retry later.
            return controller != null ? controller : AttachUnitFrame(Object.FindAnyObjectByType<UIHealthMana>(FindObjectsInactive.Include));
        }

        public static WTUnitFrameController AttachUnitFrame(UIHealthMana hud)
        {
            if (hud == null) return null;
            // GetComponentInParent also checks the HUD's own GameObject, so this returns the
            // nearest Canvas at or above it.
            Canvas parent = hud.GetComponentInParent<Canvas>();
            if (parent == null) return null;
            WTUnitFrameController existing = parent.GetComponent<WTUnitFrameController>();
            return existing != null ? existing : parent.gameObject.AddComponent<WTUnitFrameController>();
        }
    }
}
