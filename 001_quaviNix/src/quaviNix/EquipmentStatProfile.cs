/*
 * Splits an integer attribute budget across primary attributes according to stat profile assets,
 * works out which profiles each equipment item may roll, and has the server assign one of them to
 * a new item at random. Profiles are loaded lazily from a Resources folder into a static
 * dictionary keyed by a hash of their ID, and a hash shared by two loaded profiles is recorded so
 * that neither resolves. The registry gives armor its pool by armor category, while secondary
 * items and weapons get lists of ID strings that are turned back into profiles through the same
 * hash lookup. The roller counts eligible candidates, draws a uniform index, and then walks the
 * pool a second time to find that candidate. Both static caches are cleared at subsystem
 * registration, so each play session rebuilds them.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Bonus bundle allocated by an Equipment Stat Profile.
    /// </summary>
    [Serializable]
    public struct PrimaryAttributeBonuses
    {
        public int strength;
        public int agility;
        public int intelligence;
        public int vitality;
        public int willpower;

        /// <summary>
        /// Maps the enum to its field, and any value outside the five listed cases reads as 0.
        /// </summary>
        public int Get(PrimaryAttributeType attribute)
        {
            switch (attribute)
            {
                case PrimaryAttributeType.Strength: return strength;
                case PrimaryAttributeType.Agility: return agility;
                case PrimaryAttributeType.Intelligence: return intelligence;
                case PrimaryAttributeType.Vitality: return vitality;
                case PrimaryAttributeType.Willpower: return willpower;
                default: return 0;
            }
        }

        /// <summary>
        /// Adds to the field rather than overwriting it, so repeated calls for one attribute sum.
        /// Values outside the five listed cases are dropped without effect.
        /// </summary>
        public void Add(PrimaryAttributeType attribute, int value)
        {
            switch (attribute)
            {
                case PrimaryAttributeType.Strength: strength += value; break;
                case PrimaryAttributeType.Agility: agility += value; break;
                case PrimaryAttributeType.Intelligence: intelligence += value; break;
                case PrimaryAttributeType.Vitality: vitality += value; break;
                case PrimaryAttributeType.Willpower: willpower += value; break;
            }
        }

        /// <summary>
        /// Emits at most one line per attribute, in a fixed order, with labels taken from
        /// localization keys. Each line starts with a newline, so any output begins with one.
        /// </summary>
        public void AppendTooltipLines(System.Text.StringBuilder tip)
        {
            Append(tip, strength, ElriTec.WTLocalization.Get("item.attr.strength"));
            Append(tip, agility, ElriTec.WTLocalization.Get("item.attr.agility"));
            Append(tip, intelligence, ElriTec.WTLocalization.Get("item.attr.intelligence"));
            Append(tip, vitality, ElriTec.WTLocalization.Get("item.attr.vitality"));
            Append(tip, willpower, ElriTec.WTLocalization.Get("item.attr.willpower"));
        }

        private static void Append(System.Text.StringBuilder tip, int value, string label)
        {
            // A zero attribute adds nothing, which keeps attributes the profile does not touch out
            // of the tooltip.
            if (value != 0) tip.Append("\n+").Append(value).Append(' ').Append(label);
        }
    }

    /// <summary>
    /// Static balance definitions. Profiles live in DATA, are referenced by EquipmentItem,
    /// and are persisted by stable code only (never by asset path or instance ID).
    /// </summary>
    [CreateAssetMenu(fileName = "EquipmentStatProfile", menuName = "quaviNix Equipment/Stat Profile", order = 999)]
    public class EquipmentStatProfile : ScriptableObject
    {
        /// <summary>
        /// EnsureCache scans this folder. The registry asset's path also sits under it, but LoadAll
        /// is typed, so only stat profiles are collected.
        /// </summary>
        public const string ResourceFolder = "Items/Equipment/StatProfiles";

        [Tooltip("Stable internal identity used by runtime Item state. Never show this to players.")]
        [SerializeField] private string profileId;

        [Header("Distribution")]
        public PrimaryAttributeType primaryAttribute;
        public PrimaryAttributeType secondaryAttribute;
        [Tooltip("Pure profiles allocate the complete budget to Primary Attribute.")]
        public bool pureProfile;

        /// <summary>
        /// Keyed by StableHash, and null until the first lookup builds it. The first profile loaded
        /// for a duplicated hash stays in here.
        /// </summary>
        private static Dictionary<int, EquipmentStatProfile> cache;
        /// <summary>
        /// Hashes seen on more than one valid profile. TryGet checks this set before the
        /// dictionary, so no profile sharing such a hash resolves.
        /// </summary>
        private static HashSet<int> duplicateHashes;

        public string ProfileId => profileId;
        /// <summary>
        /// A blank or whitespace ID yields 0, which lookups treat as no profile. Items also use 0
        /// in statProfileHash to mean unassigned.
        /// </summary>
        public int StableHash => string.IsNullOrWhiteSpace(profileId) ? 0 : profileId.GetStableHashCode();

        /// <summary>
        /// A profile needs a nonzero hash. A split profile must also name two different attributes,
        /// otherwise both shares would add into one field.
        /// </summary>
        public bool IsValidDefinition =>
            StableHash != 0 &&
            (pureProfile || primaryAttribute != secondaryAttribute);

        /// <summary>
        /// Combat/allocation-only distribution: two thirds (rounded) to the primary, the remainder to the secondary.
        /// Pure profiles spend the entire budget on the primary. No Primary/Secondary/VIT/AGI multipliers.
        /// </summary>
        public PrimaryAttributeBonuses Distribute(int budget)
        {
            PrimaryAttributeBonuses bonuses = new PrimaryAttributeBonuses();
            // A zero or negative budget, or an invalid profile, returns all zeros instead of
            // partial bonuses.
            if (budget <= 0 || !IsValidDefinition) return bonuses;
            if (pureProfile)
            {
                bonuses.Add(primaryAttribute, budget);
                return bonuses;
            }

            // Integer form of two thirds rounded to nearest. For budget 10 this is 21/3 = 7
            // primary and 3 secondary, for budget 4 it is 9/3 = 3 and 1, and for budget 1 it is
            // 3/3 = 1 and 0. The secondary gets the exact remainder, so the two shares always sum
            // to the budget.
            int primary = (budget * 2 + 1) / 3;
            bonuses.Add(primaryAttribute, primary);
            bonuses.Add(secondaryAttribute, budget - primary);
            return bonuses;
        }

        public static bool TryGet(int hash, out EquipmentStatProfile profile)
        {
            profile = null;
            // Hash 0 is refused before the cache is touched, so an unassigned item never triggers
            // a Resources load.
            if (hash == 0) return false;
            EnsureCache();
            // The duplicate check must come first, because the first profile with a duplicated
            // hash is still in the dictionary and would otherwise resolve.
            return !duplicateHashes.Contains(hash) && cache.TryGetValue(hash, out profile);
        }

        /// <summary>
        /// Builds into locals and publishes both collections only after the full scan, so a
        /// non-null cache always has a matching duplicate set. Invalid profiles are skipped with a
        /// warning, and a repeated hash logs an error and marks that hash.
        /// </summary>
        private static void EnsureCache()
        {
            if (cache != null) return;
            Dictionary<int, EquipmentStatProfile> candidates = new Dictionary<int, EquipmentStatProfile>();
            HashSet<int> duplicates = new HashSet<int>();
            foreach (EquipmentStatProfile profile in Resources.LoadAll<EquipmentStatProfile>(ResourceFolder))
            {
                if (profile == null || !profile.IsValidDefinition)
                {
                    Debug.LogWarning("EquipmentStatProfile ignored because its ID or distribution is invalid: " + (profile != null ? profile.name : "<null>"));
                    continue;
                }
                int hash = profile.StableHash;
                if (candidates.ContainsKey(hash))
                {
                    duplicates.Add(hash);
                    Debug.LogError("Duplicate EquipmentStatProfile ID/hash detected: " + profile.ProfileId + ". Neither duplicate will resolve.");
                    continue;
                }
                candidates[hash] = profile;
            }
            cache = candidates;
            duplicateHashes = duplicates;
        }

        public static bool TryGetByProfileId(string profileId, out EquipmentStatProfile profile)
        {
            profile = null;
            if (string.IsNullOrWhiteSpace(profileId)) return false;
            // Hashes the ID with the same function StableHash uses, so an ID string and its
            // profile's StableHash meet in one cache entry.
            return TryGet(profileId.GetStableHashCode(), out profile);
        }

        /// <summary>
        /// Runs as play mode starts, clearing the statics so profiles are reloaded even when the
        /// domain is not reloaded between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetCache()
        {
            cache = null;
            duplicateHashes = null;
        }
    }

    /// <summary>
    /// Pairs one armor category with the profiles that armor of that category may roll.
    /// </summary>
    [Serializable]
    public class EquipmentArmorProfilePool
    {
        public EquipmentArmorCategory armorCategory;
        public EquipmentStatProfile[] profiles;
    }

    [CreateAssetMenu(fileName = "EquipmentStatProfileRegistry", menuName = "quaviNix Equipment/Stat Profile Registry", order = 998)]
    public class EquipmentStatProfileRegistry : ScriptableObject
    {
        private const string ResourcePath = "Items/Equipment/StatProfiles/EquipmentStatProfileRegistry";
        [Tooltip("Curated static profile pools. These are never copied into runtime Item state.")]
        public EquipmentArmorProfilePool[] armorCategoryPools;
        private static EquipmentStatProfileRegistry instance;

        public static EquipmentStatProfileRegistry Instance
        {
            get
            {
                // When the asset is missing, an error is logged and null is returned, and the load
                // is retried on every later access because instance stays null.
                if (instance == null)
                {
                    instance = Resources.Load<EquipmentStatProfileRegistry>(ResourcePath);
                    if (instance == null) Debug.LogError("EquipmentStatProfileRegistry is missing at Resources/" + ResourcePath);
                }
                return instance;
            }
        }

        public EquipmentStatProfile[] GetAllowedProfiles(EquipmentArmorCategory armorCategory)
        {
            if (armorCategoryPools != null)
            {
                foreach (EquipmentArmorProfilePool pool in armorCategoryPools)
                {
                    // The first pool whose category matches wins, and later pools with the same
                    // category are ignored. The pool's own array is returned, and a null array
                    // becomes an empty one.
                    if (pool != null && pool.armorCategory == armorCategory) return pool.profiles ?? Array.Empty<EquipmentStatProfile>();
                }
            }
            return Array.Empty<EquipmentStatProfile>();
        }

        /// <summary>
        /// Item-aware pool resolution. Armor follows its category; Secondary and Weapon
        /// use the explicit pools below.
        /// </summary>
        public EquipmentStatProfile[] GetAllowedProfiles(EquipmentItem equipment)
        {
            if (equipment == null) return Array.Empty<EquipmentStatProfile>();
            // Checks run in order: secondary first, then weapon, then armor category. An item that
            // passes the secondary test never reaches the weapon pools.
            if (SecondaryEquipment.IsSecondaryItem(equipment))
            {
                SecondaryFamily family = SecondaryEquipment.ResolveFamily(equipment);
                return ResolveNamedProfiles(EquipmentStatProfilePools.ForSecondary(family));
            }
            if (equipment is WeaponItem)
            {
                // The weapon's pool follows a single specialization, and an unlisted
                // specialization yields an empty pool.
                SpecializationId id = EquipmentStatIdentity.SoleAllowedSpecialization(equipment);
                return ResolveNamedProfiles(EquipmentStatProfilePools.ForWeaponSpecialization(id));
            }
            return GetAllowedProfiles(equipment.armorCategory);
        }

        public bool IsAllowed(EquipmentArmorCategory armorCategory, EquipmentStatProfile profile)
        {
            if (profile == null) return false;
            foreach (EquipmentStatProfile allowed in GetAllowedProfiles(armorCategory))
            {
                // Compares asset references, not IDs, so a different asset carrying the same ID is
                // not allowed.
                if (allowed == profile) return true;
            }
            return false;
        }

        public bool IsAllowed(EquipmentItem equipment, EquipmentStatProfile profile)
        {
            if (profile == null) return false;
            foreach (EquipmentStatProfile allowed in GetAllowedProfiles(equipment))
            {
                if (allowed == profile) return true;
            }
            return false;
        }

        /// <summary>
        /// Turns ID strings into profiles in list order and returns a new array on each call. Blank
        /// IDs, unknown IDs and duplicated hashes are dropped without warning.
        /// </summary>
        private static EquipmentStatProfile[] ResolveNamedProfiles(string[] profileIds)
        {
            if (profileIds == null || profileIds.Length == 0) return Array.Empty<EquipmentStatProfile>();
            List<EquipmentStatProfile> resolved = new List<EquipmentStatProfile>(profileIds.Length);
            for (int i = 0; i < profileIds.Length; ++i)
            {
                string id = profileIds[i];
                if (string.IsNullOrWhiteSpace(id)) continue;
                if (EquipmentStatProfile.TryGet(id.GetStableHashCode(), out EquipmentStatProfile profile) && profile != null)
                {
                    resolved.Add(profile);
                }
            }
            return resolved.ToArray();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetInstance()
        {
            instance = null;
        }
    }

    /// <summary>
    /// Static profile-ID pools per secondary family and weapon specialization.
    /// </summary>
    public static class EquipmentStatProfilePools
    {
        /// <summary>
        /// Each string must equal some asset's profileId; an entry that matches none is dropped
        /// when pools are resolved.
        /// </summary>
        public static readonly string[] Shield = { "pure_vit", "vit_str", "vit_int" };
        public static readonly string[] Quiver = { "pure_str", "agi_str", "int_str" };
        public static readonly string[] Source = { "pure_int", "int_willpower", "agi_int" };
        public static readonly string[] Tome = { "pure_willpower", "pure_int", "willpower_int", "int_willpower" };
        public static readonly string[] WarTrophy = { "pure_vit", "str_vit", "vit_agi" };
        public static readonly string[] RogueKit = { "agi_str", "str_agi", "pure_agi", "pure_str" };

        public static readonly string[] Falchion = { "vit_str", "str_vit", "pure_vit", "pure_str" };
        public static readonly string[] TwoHandedAxe = { "str_vit", "pure_str", "pure_vit" };
        public static readonly string[] Dagger = { "agi_str", "str_agi", "pure_agi", "pure_str" };
        public static readonly string[] Claws = { "str_agi", "agi_str", "pure_str", "pure_agi" };
        public static readonly string[] Bow = { "agi_str", "str_agi", "pure_agi", "pure_str" };
        public static readonly string[] Crossbow = { "int_str", "pure_int", "pure_str" };
        public static readonly string[] MageStaff = { "int_willpower", "willpower_int", "pure_int", "pure_willpower" };
        public static readonly string[] Estoc = { "agi_int", "pure_agi", "pure_int" };
        public static readonly string[] HolyStaff = { "willpower_int", "int_willpower", "pure_willpower", "pure_int" };
        public static readonly string[] Hammer = { "vit_int", "pure_vit", "pure_int" };
        public static readonly string[] TwoHandedSword = { "vit_agi", "agi_vit", "pure_vit", "pure_agi" };
        public static readonly string[] Scepter = { "willpower_int", "int_willpower", "pure_willpower", "pure_int" };

        /// <summary>
        /// Families without a case get an empty list, so such items never roll a profile.
        /// </summary>
        public static string[] ForSecondary(SecondaryFamily family)
        {
            switch (family)
            {
                case SecondaryFamily.Shield: return Shield;
                case SecondaryFamily.Quiver: return Quiver;
                case SecondaryFamily.Source: return Source;
                case SecondaryFamily.Tome: return Tome;
                case SecondaryFamily.WarTrophy: return WarTrophy;
                case SecondaryFamily.RogueKit: return RogueKit;
                default: return Array.Empty<string>();
            }
        }

        public static string[] ForWeaponSpecialization(SpecializationId specialization)
        {
            switch (specialization)
            {
                case SpecializationId.Guardian: return Falchion;
                case SpecializationId.Berserker: return TwoHandedAxe;
                case SpecializationId.VeilMaster: return Dagger;
                case SpecializationId.FrenzyClaws: return Claws;
                case SpecializationId.Archer: return Bow;
                case SpecializationId.Boltmaster: return Crossbow;
                case SpecializationId.Elementalist: return MageStaff;
                case SpecializationId.Battlemage: return Estoc;
                case SpecializationId.Priest: return HolyStaff;
                case SpecializationId.WardKeeper: return Hammer;
                case SpecializationId.Bloodforged: return TwoHandedSword;
                case SpecializationId.Bloodmender: return Scepter;
                default: return Array.Empty<string>();
            }
        }
    }

    public static class EquipmentStatProfileRoller
    {
        /// <summary>
        /// A natural drop rolls secondary stats and then a profile, while a vendor item only rolls
        /// a profile, and any other policy throws before an identity is created. A natural drop
        /// with no audit reason is logged as loot generated, and a vendor item with no reason is
        /// not logged.
        /// </summary>
        public static Item CreateFreshGameplayItem(ScriptableItem data, EquipmentItemCreationPolicy policy,
            ElriTec.WTItemAuditReason? creationAudit = null)
        {
            Item item = new Item(data);
            switch (policy)
            {
                case EquipmentItemCreationPolicy.NaturalDrop:
                    EquipmentSecondaryStatRoller.TryAssignNaturalStats(ref item);
                    TryAssignRandomAllowedStatProfile(ref item);
                    break;
                case EquipmentItemCreationPolicy.Vendor:
                    TryAssignRandomAllowedStatProfile(ref item);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(policy), policy, "Unknown equipment creation policy.");
            }
            ElriTec.WTItemIdentity.Ensure(ref item);
            if (!creationAudit.HasValue &&
                policy == EquipmentItemCreationPolicy.NaturalDrop)
                creationAudit = ElriTec.WTItemAuditReason.LootGenerated;
            if (creationAudit.HasValue)
            {
                // AdminGrant labels the source Admin whatever the policy. Otherwise a vendor
                // policy gives Vendor and a natural drop gives Ground.
                string source = creationAudit == ElriTec.WTItemAuditReason.AdminGrant ? "Admin"
                    : policy == EquipmentItemCreationPolicy.Vendor ? "Vendor" : "Ground";
                ElriTec.WTItemLifecycle.Note(item, creationAudit.Value, "", "", 0, 1,
                    "None", source, policy.ToString(), null);
            }
            return item;
        }

        public static bool TryAssignRandomAllowedStatProfile(ref Item item)
        {
            // Only the server assigns profiles. On a client this logs a warning and leaves the
            // item unchanged, so items created there carry no profile.
            if (!NetworkServer.active)
            {
                Debug.LogWarning("EquipmentStatProfileRoller can only assign profiles on the authoritative server.");
                return false;
            }
            return TryAssignFromAllowedPool(ref item);
        }

        /// <summary>
        /// Uniform static-pool selection. Never creates identities from incompatible profiles and
        /// never mutates EquipmentStatProfile ScriptableObjects. No gear-power weighting here.
        /// </summary>
        public static bool TryAssignFromAllowedPool(ref Item item)
        {
            // Skips items that already hold a profile hash, items whose data is not equipment, and
            // equipment with a fixed profile, so an existing roll is never replaced.
            if (item.statProfileHash != 0 ||
                !(item.data is EquipmentItem equipment) ||
                equipment.fixedStatProfile != null) return false;
            EquipmentStatProfileRegistry registry = EquipmentStatProfileRegistry.Instance;
            if (registry == null) return false;
            EquipmentStatProfile[] pool = registry.GetAllowedProfiles(equipment);
            // Counting eligible candidates first lets the draw stay uniform over them without
            // building a filtered list. If 4 profiles include 1 ineligible one, the count is 3 and
            // Range(0, 3) returns 0 to 2.
            int candidateCount = 0;
            foreach (EquipmentStatProfile candidate in pool)
            {
                if (IsSelectableCandidate(registry, equipment, candidate)) candidateCount++;
            }
            if (candidateCount == 0) return false;
            int selected = UnityEngine.Random.Range(0, candidateCount);
            foreach (EquipmentStatProfile candidate in pool)
            {
                if (!IsSelectableCandidate(registry, equipment, candidate)) continue;
                // Post-decrement counts the selected index down across eligible candidates only,
                // so index 2 picks the third eligible profile.
                if (selected-- == 0)
                {
                    item.statProfileHash = candidate.StableHash;
                    return true;
                }
            }
            return false; // Defensive unreachable guard.
        }

        private static bool IsSelectableCandidate(
            EquipmentStatProfileRegistry registry,
            EquipmentItem equipment,
            EquipmentStatProfile candidate)
        {
            // A candidate must be valid, allowed for this item, and the profile its own hash
            // resolves to in the cache. That last check rejects assets outside the Resources
            // folder and hashes held by more than one profile. IsAllowed rebuilds the item's pool
            // on every call.
            return candidate != null &&
                   candidate.IsValidDefinition &&
                   registry.IsAllowed(equipment, candidate) &&
                   EquipmentStatProfile.TryGet(candidate.StableHash, out EquipmentStatProfile resolved) &&
                   resolved == candidate;
        }
    }
}
