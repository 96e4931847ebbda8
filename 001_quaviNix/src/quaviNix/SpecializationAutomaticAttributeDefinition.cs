/*
 * Serializable balance entry that pairs a specialization with its level-60 automatic attribute
 * totals and a max-health multiplier, and scales those totals linearly with level.
 */
using UnityEngine;

namespace quaviNix
{
    [System.Serializable]
    public struct SpecializationAutomaticAttributeDefinition
    {
        [Tooltip("Stable specialization identity this balance definition belongs to.")]
        public SpecializationId specialization;

        [Tooltip("Exact automatic primary-attribute totals at level 60. Manual allocations are separate.")]
        public SpecializationAttributePreset level60AutomaticAttributes;

        [Tooltip("Applied after normal base health, Vitality, and direct equipment health bonuses."), Min(0.01f)]
        public float maxHealthMultiplier;

        public int GetAutomaticValueAtLevel(PrimaryAttributeType attribute, int level, int targetLevel = 60)
        {
            // Level is clamped to 0..targetLevel, with targetLevel at least 1, so levels past the
            // target give the full total; example: total 90 at level 20 of 60 gives round(90 * 20
            // / 60) = 30.
            int clampedLevel = Mathf.Clamp(level, 0, Mathf.Max(1, targetLevel));
            return Mathf.RoundToInt(level60AutomaticAttributes.Get(attribute) * (float)clampedLevel / Mathf.Max(1, targetLevel));
        }
    }
}
