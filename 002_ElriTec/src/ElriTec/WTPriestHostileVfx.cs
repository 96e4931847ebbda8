/*
 * Recognizes the two silent priest carrier projectiles by instance name and disables every
 * renderer under them, leaving the projectile's other components running.
 */
using System;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    // Presentation-only policy that hides the travel visual of silent priest
    // carrier projectiles.
    public static class WTPriestHostileVfx
    {
        public const string SilentCarrierName = "WT_Alpha_MendCarrier";
        public const string SilentHolySparkCarrierName = "WT_Alpha_HolySparkCarrier";

        public static bool ShouldHideTravelVisual(GameObject projectile)
        {
            if (projectile == null) return false;
            string name = projectile.name;
            return IsSilentCarrierName(name, SilentCarrierName) ||
                   IsSilentCarrierName(name, SilentHolySparkCarrierName);
        }

        /// <summary>
        /// Matches the exact name or the name followed by an opening parenthesis, such as
        /// WT_Alpha_MendCarrier(Clone), but not WT_Alpha_MendCarrierB.
        /// </summary>
        static bool IsSilentCarrierName(string instanceName, string carrierName)
        {
            return instanceName == carrierName ||
                   instanceName.StartsWith(carrierName + "(");
        }

        public static void HideTravelVisual(GameObject projectile)
        {
            if (!ShouldHideTravelVisual(projectile)) return;
            // Inactive children are included so renderers on children activated later are hidden
            // too.
            Renderer[] vfx = projectile.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < vfx.Length; ++i)
                if (vfx[i] != null) vfx[i].enabled = false;
        }
    }
}
