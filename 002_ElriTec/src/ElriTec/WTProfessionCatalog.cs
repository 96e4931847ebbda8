using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Profession names the skill code tests against, mapped onto the specializations they became.
    /// Constants, so callers can use them as case labels.
    /// </summary>
    public static class WTProfessionCatalog
    {
        // Pure caster with a staff.
        public const SpecializationId MageArcaneHeatSpecialization = SpecializationId.Elementalist;
        // Estoc fighter; never holds a spellweave imprint.
        public const SpecializationId MageSlumberingMagicProjectionSpecialization = SpecializationId.Battlemage;
        // Holy-staff healer.
        public const SpecializationId AcolyteSoulResonanceSpecialization = SpecializationId.Priest;
        public const SpecializationId BloodboundBloodmenderSpecialization = SpecializationId.Bloodmender;
    }
}
