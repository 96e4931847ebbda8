/*
 * Replaces action-bar skill icons with square-cropped versions for a fixed set of source sprites.
 * Before the first scene loads, the skillbar's icon hook is pointed at Display, so each icon the
 * bar presents passes through it. Display looks up the sprite's name in a table of fractional crop
 * rectangles and builds a new sprite over that part of the same texture. Each new sprite is cached
 * by the source sprite's instance id. Sprites that are null, have no texture or have no table
 * entry are returned unchanged.
 */
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    public static class WTSkillIconFrame
    {
        /// <summary>
        /// Cropped sprites are keyed by the source sprite's instance id, so two distinct sprites
        /// sharing a name each get their own crop. No entry is ever removed.
        /// </summary>
        static readonly Dictionary<int, Sprite> cache = new Dictionary<int, Sprite>();

        // Square crops (x, y, width, height as fractions of the sprite's
        // texture rect), keyed by the source sprite name.
        static readonly Dictionary<string, Vector4> crops = new Dictionary<string, Vector4>
        {
            { "Aimed_Shot", new Vector4(0.09375f, 0.01172f, 0.79297f, 0.79297f) },
            { "Arrow_Rain", new Vector4(0.04297f, 0f, 0.89844f, 0.89844f) },
            { "Backstep", new Vector4(0.08203f, 0.01172f, 0.79297f, 0.79297f) },
            { "Ballista_Barrage", new Vector4(0.03906f, 0.05469f, 0.92188f, 0.92188f) },
            { "Bloodbound_BloodMend", new Vector4(0.07812f, 0.08594f, 0.83594f, 0.83594f) },
            { "Bloodbound_BloodRebuke", new Vector4(0.08594f, 0.09375f, 0.82031f, 0.82031f) },
            { "Bloodbound_BloodRush", new Vector4(0.08594f, 0.09375f, 0.82031f, 0.82031f) },
            { "Bloodbound_BloodStrike", new Vector4(0.07812f, 0.08203f, 0.83984f, 0.83984f) },
            { "Bloodbound_BloodSurge", new Vector4(0.08203f, 0.08594f, 0.82812f, 0.82812f) },
            { "Bloodbound_BloodSweep", new Vector4(0.08203f, 0.08594f, 0.82812f, 0.82812f) },
            { "Bloodbound_BloodWard", new Vector4(0.08203f, 0.08594f, 0.82812f, 0.82812f) },
            { "Bloodbound_Bloodcall", new Vector4(0.07812f, 0.08984f, 0.83203f, 0.83203f) },
            { "Bloodbound_Hemocycle", new Vector4(0.08984f, 0.09375f, 0.8125f, 0.8125f) },
            { "Bloodbound_NormalAttack", new Vector4(0.08594f, 0.08984f, 0.82812f, 0.82812f) },
            { "Bloodforged_BloodPlague", new Vector4(0.10938f, 0.11328f, 0.77734f, 0.77734f) },
            { "Bloodforged_BloodRebuke", new Vector4(0.11719f, 0.125f, 0.75781f, 0.75781f) },
            { "Bloodforged_Bloodmark", new Vector4(0.09375f, 0.09766f, 0.8125f, 0.8125f) },
            { "Bloodforged_CrimsonBulwark", new Vector4(0.11719f, 0.12109f, 0.76562f, 0.76562f) },
            { "Bloodforged_CrimsonCleave", new Vector4(0.10156f, 0.10547f, 0.79688f, 0.79688f) },
            { "Bloodforged_CrimsonMend", new Vector4(0.10938f, 0.11328f, 0.78125f, 0.78125f) },
            { "Bloodforged_HammeringBlood", new Vector4(0.09375f, 0.09766f, 0.8125f, 0.8125f) },
            { "Bloodforged_SanguineGround", new Vector4(0.09375f, 0.10156f, 0.80469f, 0.80469f) },
            { "Bloodforged_SanguineRush", new Vector4(0.125f, 0.13672f, 0.73828f, 0.73828f) },
            { "Bloodmender_BloodLink", new Vector4(0.14844f, 0.15234f, 0.69531f, 0.69531f) },
            { "Bloodmender_BloodWard", new Vector4(0.16406f, 0.16797f, 0.66797f, 0.66797f) },
            { "Bloodmender_Bloodbreak", new Vector4(0.14844f, 0.15234f, 0.70312f, 0.70312f) },
            { "Bloodmender_Bloodburst", new Vector4(0.15625f, 0.15625f, 0.6875f, 0.6875f) },
            { "Bloodmender_Bloodlash", new Vector4(0.14844f, 0.15234f, 0.69141f, 0.69141f) },
            { "Bloodmender_Coagulate", new Vector4(0.13281f, 0.13672f, 0.73047f, 0.73047f) },
            { "Bloodmender_EssencePurge", new Vector4(0.15625f, 0.16016f, 0.68359f, 0.68359f) },
            { "Bloodmender_Lifebloom", new Vector4(0.15625f, 0.16406f, 0.67969f, 0.67969f) },
            { "Bloodmender_NormalAttackScepter", new Vector4(0.14844f, 0.15234f, 0.69922f, 0.69922f) },
            { "Bloodmender_SanguineBrand", new Vector4(0.14844f, 0.15234f, 0.69922f, 0.69922f) },
            { "Bloodmender_VeinStep", new Vector4(0.17188f, 0.17188f, 0.65625f, 0.65625f) },
            { "Bloodmender_VitalInfusion", new Vector4(0.17188f, 0.17578f, 0.64844f, 0.64844f) },
            { "Calibrated_Mechanism", new Vector4(0.03516f, 0.04297f, 0.92578f, 0.92578f) },
            { "Camouflage", new Vector4(0.11719f, 0.01562f, 0.87109f, 0.87109f) },
            { "Deadeye", new Vector4(0.03516f, 0.05078f, 0.92578f, 0.92578f) },
            { "Disrupting_Shot", new Vector4(0.10938f, 0.01172f, 0.79297f, 0.79297f) },
            { "Execution_Bolt", new Vector4(0.03516f, 0.04297f, 0.92578f, 0.92578f) },
            { "Explosive_Bolt", new Vector4(0.03516f, 0.04297f, 0.92578f, 0.92578f) },
            { "Hawkeye", new Vector4(0.05469f, 0f, 0.89844f, 0.89844f) },
            { "Heavy_Bolt", new Vector4(0.02734f, 0.03516f, 0.94141f, 0.94141f) },
            { "Lock_On", new Vector4(0.02734f, 0.03516f, 0.94141f, 0.94141f) },
            { "Multi_Shot", new Vector4(0.125f, 0.01172f, 0.79297f, 0.79297f) },
            { "Normal_Attack", new Vector4(0.07031f, 0.00781f, 0.89062f, 0.89062f) },
            { "Piercing_Shot", new Vector4(0f, 0.01172f, 0.87891f, 0.87891f) },
            { "Quick_Shot", new Vector4(0.15625f, 0.01172f, 0.79297f, 0.79297f) },
            { "Rapid_Reload", new Vector4(0.03516f, 0.05078f, 0.92578f, 0.92578f) },
            { "Rapid_Volley", new Vector4(0f, 0.01562f, 0.96875f, 0.96875f) },
            { "Shrapnel_Bolt", new Vector4(0.03125f, 0.03516f, 0.93359f, 0.93359f) },
            { "Snare_Trap", new Vector4(0.03906f, 0.01172f, 0.80078f, 0.80078f) },
            { "Storm_of_Arrows", new Vector4(0.03906f, 0.05469f, 0.89453f, 0.89453f) },
            { "Titan_Arrow", new Vector4(0.03125f, 0f, 0.89844f, 0.89844f) },
            { "Volley_Mastery", new Vector4(0.11719f, 0.0625f, 0.87891f, 0.87891f) },
        };

        // ---------------------------------------------------------------
        // Install: route every action-bar icon through Display()
        // ---------------------------------------------------------------
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void InstallActionBar()
        {
            // Assigning the delegate replaces any earlier hook rather than chaining to it.
            // BeforeSceneLoad makes this run before the first scene's objects are awakened.
            UISkillbar.PresentSkillIcon = Display;
        }

        // ---------------------------------------------------------------
        // Return a cropped, cached Sprite for a known source sprite
        // ---------------------------------------------------------------
        public static Sprite Display(Sprite source)
        {
            // A null sprite, or one without a texture, has nothing to crop from and passes through
            // untouched.
            if (source == null || source.texture == null)
                return source;

            Vector4 crop;
            // Only names in the crop table are altered; every other icon is returned as is.
            if (!crops.TryGetValue(source.name, out crop))
                return source;

            int key = source.GetInstanceID();
            Sprite cached;
            // The extra null check uses Unity's overloaded equality, so a cached sprite that has
            // been destroyed counts as missing and is rebuilt.
            if (cache.TryGetValue(key, out cached) && cached != null)
                return cached;

            // textureRect is the sprite's area in texture pixels, so the crop is taken from within
            // that area even when the sprite occupies only part of the texture.
            Rect r = source.textureRect;
            // Fractions scale by the sprite's own width and height and offset from its origin,
            // which is the bottom-left in Unity texture space. For a 256 by 256 sprite at (0,0),
            // Aimed_Shot gives x 24, y about 3 and a side of about 203 pixels. The width and
            // height fractions are equal in every entry, so a square source yields a square crop.
            Rect cropRect = new Rect(
                r.x + crop.x * r.width,
                r.y + crop.y * r.height,
                crop.z * r.width,
                crop.w * r.height);

            // The new sprite shares the source texture, pivots at its centre and keeps the
            // source's pixels per unit, so one texture pixel still spans the same world size.
            Sprite s = Sprite.Create(
                source.texture,
                cropRect,
                new Vector2(0.5f, 0.5f),
                source.pixelsPerUnit);
            s.name = source.name;

            // Indexer assignment overwrites an entry left by a destroyed sprite instead of
            // throwing on a duplicate key.
            cache[key] = s;
            return s;
        }
    }
}
