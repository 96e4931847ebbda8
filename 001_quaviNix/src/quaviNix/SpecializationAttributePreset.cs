/*
 * Holds one value for each of five primary attributes as a serializable struct, with a lookup that
 * maps a PrimaryAttributeType to the matching field.
 */
namespace quaviNix
{
    /// <summary>
    /// Marked serializable so the five public fields can be stored and restored as plain data.
    /// </summary>
    [System.Serializable]
    public struct SpecializationAttributePreset
    {
        public int strength;
        public int agility;
        public int intelligence;
        public int vitality;
        public int willpower;

        public SpecializationAttributePreset(int strength, int agility, int intelligence, int vitality, int willpower)
        {
            this.strength = strength;
            this.agility = agility;
            this.intelligence = intelligence;
            this.vitality = vitality;
            this.willpower = willpower;
        }

        public int Total
        {
            get { return strength + agility + intelligence + vitality; }
        }

        public int Get(PrimaryAttributeType attribute)
        {
            switch (attribute)
            {
                case PrimaryAttributeType.Strength: return strength;
                case PrimaryAttributeType.Agility: return agility;
                case PrimaryAttributeType.Intelligence: return intelligence;
                case PrimaryAttributeType.Vitality: return vitality;
                case PrimaryAttributeType.Willpower: return willpower;
                // Any attribute value outside the five handled cases reads as 0 instead of
                // throwing.
                default: return 0;
            }
        }
    }
}
