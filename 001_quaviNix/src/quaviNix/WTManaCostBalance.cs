/*
 * Holds ability resource prices as four tiers, each a base cost plus a fixed increase for every
 * character level above 1. Static Cost lazily loads the shared asset from Resources. When no asset
 * exists, it uses a hard-coded table with the same numbers as the field defaults. OnValidate keeps
 * tier values non-negative in the inspector, and two static helpers write level and resource
 * values onto Level and Energy objects.
 */
using UnityEngine;

namespace quaviNix
{
    // Ability resource prices per cost category and character level.
    [CreateAssetMenu(fileName = "WTManaCostBalance", menuName = "quaviNix/Mana Cost Balance")]
    public class WTManaCostBalance : ScriptableObject
    {
        private static WTManaCostBalance instance;

        public static WTManaCostBalance Instance
        {
            // A missing Resources asset is not cached, so a later load can
            // still find it; Cost falls back to the built-in prices meanwhile.
            get
            {
                if (instance == null)
                    instance = Resources.Load<WTManaCostBalance>("WTManaCostBalance");
                return instance;
            }
        }

        /// <summary>
        /// These defaults match the numbers in Fallback, so prices agree whether or not the asset
        /// is found.
        /// </summary>
        public WTManaCostTier basic = new WTManaCostTier { baseCost = 15, addedPerCharacterLevel = 2 };
        public WTManaCostTier regular = new WTManaCostTier { baseCost = 25, addedPerCharacterLevel = 3 };
        public WTManaCostTier powerfulAoe = new WTManaCostTier { baseCost = 40, addedPerCharacterLevel = 6 };
        public WTManaCostTier heavyFinisher = new WTManaCostTier { baseCost = 70, addedPerCharacterLevel = 13 };

        /// <summary>
        /// Example: Regular at level 5 costs 25 + 3 * 4 = 37, from the asset or from Fallback
        /// alike.
        /// </summary>
        public static int Cost(WTManaCostCategory category, int characterLevel)
        {
            WTManaCostBalance balance = Instance;
            if (balance == null)
                return Fallback(category, characterLevel);
            return balance.CostFor(category, characterLevel);
        }

        public int CostFor(WTManaCostCategory category, int characterLevel)
        {
            // Levels below 1 are priced as level 1, so level 0 or a negative level gives the base
            // cost.
            int level = Mathf.Max(1, characterLevel);
            WTManaCostTier tier;
            // A category with no tier costs 0 rather than failing.
            if (!TryGetTier(category, out tier))
                return 0;
            return tier.baseCost + tier.addedPerCharacterLevel * (level - 1);
        }

        public bool TryGetTier(WTManaCostCategory category, out WTManaCostTier tier)
        {
            switch (category)
            {
                case WTManaCostCategory.Basic: tier = basic; return true;
                case WTManaCostCategory.Regular: tier = regular; return true;
                case WTManaCostCategory.PowerfulAoe: tier = powerfulAoe; return true;
                case WTManaCostCategory.HeavyFinisher: tier = heavyFinisher; return true;
                default: tier = default(WTManaCostTier); return false;
            }
        }

        private static int Fallback(WTManaCostCategory category, int characterLevel)
        {
            // Same clamping as CostFor: extra is 0 at level 1 or below, so both paths give
            // identical results.
            int extra = Mathf.Max(0, characterLevel - 1);
            switch (category)
            {
                case WTManaCostCategory.Basic: return 15 + 2 * extra;
                case WTManaCostCategory.Regular: return 25 + 3 * extra;
                case WTManaCostCategory.PowerfulAoe: return 40 + 6 * extra;
                case WTManaCostCategory.HeavyFinisher: return 70 + 13 * extra;
                default: return 0;
            }
        }

        public static void SetCharacterLevel(Level level, int value)
        {
            // Values below 1 are raised to 1; a null Level is ignored.
            if (level != null) level.Setcurrent(Mathf.Max(1, value));
        }

        public static void SetCurrentResource(Energy energy, int value)
        {
            // The value is written as given, with no clamping; a null Energy is ignored.
            if (energy != null) energy.current = value;
        }

        private void OnValidate()
        {
            // Each tier is reassigned from Clamp's return, so the clamped values replace the
            // stored ones.
            basic = Clamp(basic);
            regular = Clamp(regular);
            powerfulAoe = Clamp(powerfulAoe);
            heavyFinisher = Clamp(heavyFinisher);
        }

        private static WTManaCostTier Clamp(WTManaCostTier tier)
        {
            tier.baseCost = Mathf.Max(0, tier.baseCost);
            tier.addedPerCharacterLevel = Mathf.Max(0, tier.addedPerCharacterLevel);
            return tier;
        }
    }
}
