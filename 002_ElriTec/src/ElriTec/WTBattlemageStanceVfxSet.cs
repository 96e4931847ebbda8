/*
 * Picks the slash or thrust effect prefab that matches a player's current elemental stance, read
 * from the BattlemageElementalStanceRuntime component. A designer fills the eight prefab slots on
 * one asset. Each Select call falls back to the fallback prefab when the stance is None, is not
 * listed, or has an empty slot.
 */
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales/VFX/Battlemage Stance Set")]
    public sealed class WTBattlemageStanceVfxSet : ScriptableObject
    {
        [Header("Arcane Slash")]
        public GameObject flameSlash;
        public GameObject frostSlash;
        public GameObject stormSlash;
        public GameObject fallbackSlash;
        [Header("Elemental Thrust")]
        public GameObject flameThrust;
        public GameObject frostThrust;
        public GameObject stormThrust;
        public GameObject fallbackThrust;

        /// <summary>
        /// Returns None both for a null player and for a player without the runtime component, so
        /// callers can pass the result straight to SelectSlash or SelectThrust.
        /// </summary>
        public static BattlemageElementalStance ReadStance(Player player)
        {
            BattlemageElementalStanceRuntime runtime =
                player != null ? player.GetComponent<BattlemageElementalStanceRuntime>() : null;
            return runtime != null ? runtime.CurrentStance : BattlemageElementalStance.None;
        }

        public GameObject SelectSlash(BattlemageElementalStance stance)
        {
            return Select(stance, flameSlash, frostSlash, stormSlash, fallbackSlash);
        }

        public GameObject SelectThrust(BattlemageElementalStance stance)
        {
            return Select(stance, flameThrust, frostThrust, stormThrust, fallbackThrust);
        }

        /// <summary>
        /// Example: Frost with frost unset returns fallback, and None returns fallback; if fallback
        /// is also unassigned the result is null.
        /// </summary>
        private static GameObject Select(BattlemageElementalStance stance, GameObject flame,
            GameObject frost, GameObject storm, GameObject fallback)
        {
            switch (stance)
            {
                case BattlemageElementalStance.Flame: return flame != null ? flame : fallback;
                case BattlemageElementalStance.Frost: return frost != null ? frost : fallback;
                case BattlemageElementalStance.Storm: return storm != null ? storm : fallback;
                default: return fallback;
            }
        }
    }
}
