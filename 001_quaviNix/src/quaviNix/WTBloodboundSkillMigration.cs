using System;

namespace quaviNix
{
    /// <summary>
    /// Bloodbound skills that share a name across specializations were renamed with a prefix
    /// (e.g. "Blood Ward" became "Bloodbound Blood Ward" and "Bloodmender Blood Ward"). Saved
    /// rows may still carry the old name; this maps it to the skill the character has now.
    /// </summary>
    public static class WTBloodboundSkillMigration
    {
        public static bool TryResolveSavedSkillIdentity(PlayerBaseClass baseClass, SpecializationId specialization, string savedName, out string canonicalName)
        {
            canonicalName = savedName;
            if (baseClass != PlayerBaseClass.Bloodbound || string.IsNullOrEmpty(savedName))
                return false;

            switch (savedName)
            {
                // The Bloodmender has its own ward; everyone else keeps the base one.
                case "Blood Ward":
                    canonicalName = specialization == SpecializationId.Bloodmender
                        ? "Bloodmender Blood Ward"
                        : "Bloodbound Blood Ward";
                    return true;
                // Only the base rebuke is granted (the Bloodforged copy is never given out).
                case "Blood Rebuke":
                    canonicalName = "Bloodbound Blood Rebuke";
                    return true;
                case "Blood Rush":
                    canonicalName = "Bloodbound Blood Rush";
                    return true;
                default:
                    return false;
            }
        }
    }
}
