using System.Collections.Generic;

namespace quaviNix
{
    /// <summary>
    /// Canonical base-class identity for gameplay/UI/nameplates. Female uses a parallel playable
    /// prefab (WarriorF) and never mutates the class name.
    /// </summary>
    public static class PlayerGameplayIdentity
    {
        public static readonly PlayerBaseClass[] PlayableBaseClasses =
        {
            PlayerBaseClass.Warrior,
            PlayerBaseClass.Rogue,
            PlayerBaseClass.Scout,
            PlayerBaseClass.Mage,
            PlayerBaseClass.Acolyte,
            PlayerBaseClass.Bloodbound
        };

        /// <summary>Male Warrior visual prefab remains the original.</summary>
        public const string MaleGameplayPrefabName = "Warrior_VisualRefactor_TEST";

        /// <summary>Female Warrior parallel playable prefab (subfolder under player prefabs).</summary>
        public const string FemaleGameplayPrefabName = "Warrior_Female_VisualRefactor_TEST";

        public static string CanonicalClassName(PlayerBaseClass baseClass)
        {
            switch (baseClass)
            {
                case PlayerBaseClass.Warrior: return "Warrior";
                case PlayerBaseClass.Rogue: return "Rogue";
                case PlayerBaseClass.Scout: return "Scout";
                case PlayerBaseClass.Mage: return "Mage";
                case PlayerBaseClass.Acolyte: return "Acolyte";
                case PlayerBaseClass.Bloodbound: return "Bloodbound";
                default: return "";
            }
        }

        public static string DisplayName(PlayerBaseClass baseClass)
        {
            return CanonicalClassName(baseClass);
        }

        /// <summary>
        /// Prefer numeric base-class when stored; fall back to the legacy className string.
        /// </summary>
        public static PlayerBaseClass Sanitize(int storedBaseClass, string storedClassName)
        {
            PlayerBaseClass fromEnum = (PlayerBaseClass)storedBaseClass;
            // A stored number is accepted only if it is not None and the catalog allows it with no
            // specialization. Otherwise the legacy name string decides.
            if (fromEnum != PlayerBaseClass.Unknown && PlayerSpecializationCatalog.IsAllowed(fromEnum, SpecializationId.None))
                return fromEnum;

            return PlayerSpecializationCatalog.ResolveBaseClass(storedClassName);
        }

        public static bool IsFemale(int gender)
        {
            // Gender is normalized first, so only a value that normalizes to 1 counts as female.
            return PlayerAppearanceDefaults.NormalizeGender(gender) == 1;
        }

        public static string VisualPrefabName(int gender)
        {
            // Only the Warrior pair (male + female) has a dedicated gameplay visual prefab today; all
            // other classes spawn with a default visual and use the ApplyVisualVariation animator swap.
            return IsFemale(gender) ? FemaleGameplayPrefabName : MaleGameplayPrefabName;
        }

        public static Player FindVisualPrefab(IList<Player> prefabs, int gender)
        {
            if (prefabs == null)
                return null;

            string desired = VisualPrefabName(gender);
            // The first non-null prefab whose name matches exactly (ordinal) is returned.
            for (int i = 0; i < prefabs.Count; ++i)
            {
                Player candidate = prefabs[i];
                if (candidate != null && candidate.name == desired)
                    return candidate;
            }

            return null;
        }

        /// <summary>
        /// Resolve spawn visual: exact name for the gender, else first registered Player prefab whose name
        /// matches className (legacy saves). Callers pair this with a separate base-class animator apply.
        /// </summary>
        public static Player FindVisualPrefabOrLegacy(IList<Player> prefabs, int gender, string storedClassName)
        {
            Player exact = FindVisualPrefab(prefabs, gender);
            if (exact != null)
                return exact;

            // Without a usable class name there is no legacy fallback, so the result is null.
            if (prefabs == null || string.IsNullOrWhiteSpace(storedClassName))
                return null;

            // The legacy match needs the prefab name to equal the stored class name exactly. The
            // first match wins.
            for (int i = 0; i < prefabs.Count; ++i)
            {
                Player candidate = prefabs[i];
                if (candidate != null && candidate.name == storedClassName)
                    return candidate;
            }

            return null;
        }
    }
}
