/*
 * Returns the single specialization an equipment item is limited to when exactly one is listed,
 * and returns None for null equipment, a null list, or zero or several entries.
 */
namespace quaviNix
{
    public static class EquipmentStatIdentity
    {
        public static SpecializationId SoleAllowedSpecialization(EquipmentItem equipment)
        {
            SpecializationId[] allowed =
                equipment != null ? equipment.allowedSpecializations : null;
            if (allowed == null || allowed.Length != 1) return SpecializationId.None;

            var identity = allowed[0];
            return identity != SpecializationId.None ? identity : SpecializationId.None;
        }
    }
}
