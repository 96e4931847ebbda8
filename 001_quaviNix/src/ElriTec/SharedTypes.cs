/*
 * Declares the shared data shapes for two namespaces, with almost no behavior of their own. The
 * ElriTec part holds economy audit records: gold, item and enhancement events, character
 * snapshots, and the categories an anomaly can take. The quaviNix part holds gameplay enums,
 * Mirror network messages, structs that Unity serializes from the Inspector, and small interfaces
 * for combat, healing, AI, NPC and appearance hooks. The only shared mutable state is two static
 * fields, a presentation flag and a skill hook delegate, and every part of the process sees the
 * same values. Most enums take implicit values from 0 in declaration order. Inserting a member
 * anywhere but the end renumbers every member after it.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// A value-type snapshot of one character's gold and item count. Assigning it copies every
    /// field, so changing a copy never changes the original.
    /// </summary>
    public struct WTCharacterSnapshotInfo
    {
        public long id;

        public long timestampUnixMs;

        public string character;

        public string account;

        public long gold;

        public int itemCount;

        public string economyHash;
    }

    /// <summary>
    /// Invariant is 0 and there is no None member, so a default-initialized kind reads as Invariant
    /// rather than as no kind.
    /// </summary>
    public enum WTEconomyAnomalyKind
    {
        Invariant,
        Heuristic,
        Evidence
    }

    /// <summary>
    /// A default-constructed field holds LedgerArithmeticFailure (0). Add new anomaly types at the
    /// end so that any stored or compared integer values keep their meaning.
    /// </summary>
    public enum WTEconomyAnomalyType
    {
        LedgerArithmeticFailure,
        LedgerContinuityBreak,
        UnexplainedGoldChange,
        PersistedGoldMismatch,
        IndeterminateOnlineState,
        DuplicateItemInstanceSameCharacter,
        DuplicateItemInstanceCrossCharacter,
        TemplateIdentityChanged,
        DestroyedItemStillExists,
        MissingOwnershipTransfer,
        EnhancementContinuityBreak,
        EnhancementStateMismatch,
        UnexplainedEnhancementJump,
        EnhancementIdentityMismatch,
        UnexplainedItemAppearance,
        UnexplainedItemDisappearance,
        UnexplainedEnhancementBetweenSnapshots,
        SuspiciousGoldVelocity,
        UnscopedGoldChange,
        AdminGoldWithoutContext,
        EpicProvenance
    }

    /// <summary>
    /// The level is kept as two separate ints, so a change is after minus before; for example, 3
    /// then 5 is a change of +2. outcome and materials are free-form strings, not enums, so they
    /// are compared only as text.
    /// </summary>
    public struct WTEnhancementAuditEvent
    {
        public long id;

        public long timestampUnixMs;

        public string character;

        public string account;

        public string itemInstanceId;

        public int templateHash;

        public string templateName;

        public int enhancementBefore;

        public int enhancementAfter;

        public string outcome;

        /// <summary>
        /// goldCost is a long, like the gold fields in WTGoldAuditEvent, so the two can be combined
        /// in arithmetic without narrowing.
        /// </summary>
        public long goldCost;

        public string materials;

        public int ruleTier;

        public bool epic;

        public string correlationId;
    }

    /// <summary>
    /// delta, goldBefore and goldAfter are stored independently, so nothing in the struct makes
    /// goldBefore + delta equal goldAfter. For example, 500, -120 and 380 agree, while 500, -120
    /// and 400 do not.
    /// </summary>
    public struct WTGoldAuditEvent
    {
        public long id;

        public long timestampUnixMs;

        public string character;

        public string account;

        public long delta;

        public long goldBefore;

        public long goldAfter;

        /// <summary>
        /// WTGoldReason has no None member, so a default-constructed event reports MonsterDrop (0)
        /// as its reason.
        /// </summary>
        public WTGoldReason reason;

        public string context;

        public string correlationId;
    }

    /// <summary>
    /// Other is not the last member: AdventurersGuildTeleport and ObeliskTravel come after it as 14
    /// and 15. Append new reasons after ObeliskTravel so the values already in use stay the same.
    /// </summary>
    public enum WTGoldReason
    {
        MonsterDrop,
        GroundLoot,
        QuestReward,
        VendorBuy,
        VendorSell,
        VendorBuyback,
        Repair,
        EnhancementCost,
        Trade,
        GuildCreation,
        Revive,
        Admin,
        Rollback,
        Other,
        AdventurersGuildTeleport,
        ObeliskTravel
    }

    /// <summary>
    /// Each record pairs a before and after owner and a before and after quantity for a single item
    /// instance. source and destination are plain strings, and the WTItemLocations constants can be
    /// compared against them with ==.
    /// </summary>
    public struct WTItemAuditEvent
    {
        public long id;

        public long timestampUnixMs;

        public string itemInstanceId;

        public int templateHash;

        public string templateName;

        public string ownerBefore;

        public string ownerAfter;

        /// <summary>
        /// A stack change is quantityAfter minus quantityBefore; for example, 20 then 15 gives -5.
        /// </summary>
        public int quantityBefore;

        public int quantityAfter;

        public string source;

        public string destination;

        /// <summary>
        /// A default-constructed event has reason Created (0) and null strings throughout.
        /// </summary>
        public WTItemAuditReason reason;

        public string context;

        public string correlationId;

        public bool epic;
    }

    /// <summary>
    /// The three rollback reasons are last, at values 16 to 18. New reasons appended after them
    /// leave every earlier value unchanged.
    /// </summary>
    public enum WTItemAuditReason
    {
        Created,
        LootGenerated,
        PickedUp,
        Equipped,
        Unequipped,
        Consumed,
        Destroyed,
        EnhancementAttempt,
        VendorSold,
        VendorPurchased,
        StackSplit,
        StackMerged,
        LegacyBackfill,
        AdminGrant,
        QuestReward,
        Trade,
        RollbackRestored,
        RollbackRemoved,
        RollbackStateRestored
    }

    /// <summary>
    /// Only identifiers and a text summary; there are no numeric before and after values.
    /// </summary>
    public struct WTItemChange
    {
        public string itemInstanceId;

        public string templateName;

        public string summary;
    }

    /// <summary>
    /// const strings are copied into each compiled use site, so changing a value requires
    /// recompiling every assembly that references it. == on strings is ordinal and case-sensitive,
    /// so "ground" does not match Ground.
    /// </summary>
    public static class WTItemLocations
    {
        public const string Ground = "Ground";

        public const string Inventory = "Inventory";

        public const string Equipment = "Equipment";

        public const string Vendor = "Vendor";

        public const string Destroyed = "Destroyed";

        /// <summary>
        /// The text "None" is a real, non-empty string, distinct from both null and "".
        /// </summary>
        public const string None = "None";
    }

    /// <summary>
    /// A default-constructed conflict has null strings and currentSlot 0, so slot 0 alone cannot
    /// tell a real conflict from an empty struct.
    /// </summary>
    public struct WTItemOwnershipConflict
    {
        public string itemInstanceId;

        public string templateName;

        public string currentOwner;

        public string currentContainer;

        public int currentSlot;
    }
}
namespace quaviNix
{
    /// <summary>
    /// The values run None 0, Minimum 1, Goal 2, Maximum 3, so a numeric comparison such as tier
    /// &gt;= Goal ranks the tiers in that order.
    /// </summary>
    public enum AdventurerGuildContractTier
    {
        None,
        Minimum,
        Goal,
        Maximum,
    }

    /// <summary>
    /// Unity serializes the public fields by name, so renaming one drops the values already saved
    /// in assets. experience and gold are longs, while killAmount and reputation are ints.
    /// </summary>
    [System.Serializable]
    public struct AdventurerGuildContractTierReward
    {
        public int killAmount;

        public long experience;

        public long gold;

        public int reputation;
    }

    /// <summary>
    /// F is 0 and S is 6, in the same order as MonsterCoreRank. A cast therefore keeps the letter:
    /// (MonsterCoreRank)AdventurerGuildRank.C is MonsterCoreRank.C, and both are 3.
    /// </summary>
    public enum AdventurerGuildRank
    {
        F,
        E,
        D,
        C,
        B,
        A,
        S
    }

    /// <summary>
    /// Min and Range only limit Inspector edits. Values assigned from code or loaded otherwise are
    /// not clamped by these attributes.
    /// </summary>
    [System.Serializable]
    public struct BossCoreRewardDefinition
    {
        [Min(0)]
        public int guaranteedSameRankCores;

        [Min(0)]
        public int extraSameRankRolls;

        /// <summary>
        /// Both chance sliders allow the inclusive range 0 to 1, so 0 and 1 can both be set.
        /// </summary>
        [Range(0f, 1f)]
        public float nextRankCoreChance;

        [Range(0f, 1f)]
        public float pristineCoreChance;
    }

    /// <summary>
    /// Mirror generates the reader and writer from the public fields in declaration order, so
    /// client and server builds must share the same field list and order. The indices arrive as raw
    /// ints, and nothing in this struct bounds them.
    /// </summary>
    public struct CharacterCreateMsg : NetworkMessage
    {
        public string name;
        public int classIndex;
        public int baseClass;
        public int gender;
        public bool gameMaster;
        public int skinToneIndex;
        public int hairStyleIndex;
        public int facialHairIndex;
        public int hairColorIndex;
        public int eyeColorIndex;
        public float bodyScale;
        public int race;
        public int demonSkinIndex;
        public int hornStyleIndex;
        public int hornLayout;
        public int specialization;
    }
    // characters ////////////////////////////////////////////////
    public struct CharacterDeleteMsg : NetworkMessage
    {
        public int index;
    }

    public struct CharacterSelectMsg : NetworkMessage
    {
        public int index;
    }

    /// <summary>
    /// Joined is 0, so a default-initialized result reads as Joined.
    /// </summary>
    public enum ClanJoinResult
    {
        Joined,
        Rejected,
        PersistenceFailed
    }

    /// <summary>
    /// DoNothing is 0 and is the default.
    /// </summary>
    public enum CloseOption
    {
        DoNothing,
        DeactivateWindow,
        DestroyWindow
    }

    public enum CombatWarningType
    {
        OutOfRange,
        NotEnoughMana,
        InvalidTarget,
        GlobalCooldown
    }

    /// <summary>
    /// startLevel and endLevel are two independent ints, and the struct does not itself keep them
    /// in order. coreItem is an asset reference that is null until it is set.
    /// </summary>
    [System.Serializable]
    public struct CoreRankDefinition
    {
        public MonsterCoreRank rank;

        public int startLevel;

        public int endLevel;

        public ScriptableItem coreItem;
    }

    public enum CraftingState
    {
        None,
        InProgress,
        Success,
        Failed
    }

    // Defines the character attribute used by an animation-scaled combat
    // skill as its offensive scaling stat.
    public enum DamageScalingAttribute
    {
        /// <summary>
        /// None is last (4), so a default-initialized field holds Strength, not None. Willpower is
        /// 3 here but 4 in PrimaryAttributeType, so casting between the two enums maps Willpower to
        /// Vitality.
        /// </summary>
        Strength,
        Agility,
        Intelligence,
        Willpower,
        None
    }

    /// <summary>
    /// Normal is 0 and is the default.
    /// </summary>
    public enum DamageType
    {
        Normal,
        Block,
        Crit
    }

    /// <summary>
    /// None is 0, so a default field selects no override.
    /// </summary>
    public enum DevelopmentWorldOverride
    {
        None,
        StarterCombatTest,
        MainlandKifsTest,
        Region01CityPlainsTest,
        CityARegionTest
    }

    public enum EquipmentArmorCategory
    {
        None,
        Light,
        Medium,
        Heavy
    }

    public enum EquipmentBindingRule
    {
        None,
        BindOnEquip,
        BindOnPickup
    }

    /// <summary>
    /// The values run Standard 0, Rare 1, Epic 2, so numeric comparison orders the grades.
    /// </summary>
    public enum EquipmentGrade
    {
        Standard,
        Rare,
        Epic
    }

    public enum EquipmentIdentityDenial
    {
        None,
        Class,
        Specialization
    }

    /// <summary>
    /// requiredCategory is a plain string, matched as written. location is a scene Transform
    /// reference that Unity serializes with the asset.
    /// </summary>
    [System.Serializable]
    public struct EquipmentInfo
    {
        public string requiredCategory;
        public Transform location;
        public ScriptableItemAndAmount defaultItem; // custom struct because Items don't work in Inspector
    }

    public enum EquipmentItemCreationPolicy
    {
        NaturalDrop,
        Vendor
    }

    public enum EquipmentSecondaryRerollMode
    {
        None,
        Precision,
        FullReforge
    }

    /// <summary>
    /// Willpower is 3 here, matching DamageScalingAttribute.Willpower but not
    /// PrimaryAttributeType.Willpower, which is 4.
    /// </summary>
    public enum EquipmentSecondaryStatType
    {
        None,
        CriticalChance,
        Tempo,
        Willpower,
        Penetration,
        Recovery,
        SkillDamage,
        Resolve
    }

    public enum EquipmentSlotBudgetTier
    {
        /// <summary>
        /// Unsupported is 0, so an unset tier reads as Unsupported.
        /// </summary>
        Unsupported,
        Major,
        Minor
    }

    // quaviNix server/client messages ///////////////////////////////////////
    public struct ErrorMsg : NetworkMessage
    {
        /// <summary>
        /// Like every NetworkMessage here, the field order is part of the wire format.
        /// </summary>
        public string text;
        public bool causesDisconnect;
    }

    /// Ordinary monster loot which has been placed in the world.
    public enum GroundLootKind
    {
        Item,
        Gold
    }

    /// <summary>
    /// Stored as a byte. Member 0, Vice 1 and Master 2 order by value.
    /// </summary>
    public enum GuildRank : byte
    {
        Member,
        Vice,
        Master
    }

    /// <summary>
    /// Standard is 0 and None is 1, so an unassigned field means Standard rather than None.
    /// </summary>
    public enum HealImpactPresentation : byte
    {
        Standard,
        None,
        Reduced
    }

    public interface IAutoAttackFollowupPolicy
    {
        bool AllowsAutoAttackFollowup { get; }
    }

    public interface ICombatBonus
    {
        /// <summary>
        /// Flat damage and defense bonuses are ints, and the critical and block chance bonuses are
        /// floats, each returned by its own getter.
        /// </summary>
        int GetDamageBonus();
        int GetDefenseBonus();
        float GetCriticalChanceBonus();
        float GetBlockChanceBonus();
    }

    public interface ICombatDamageModifier
    {
        float GetDamageMultiplier(Entity attacker, Entity target);
    }

    public interface ICombatDuelStrainCleanup
    {
        void ClearDuelDeferredDamage();
    }

    public interface ICombatIncomingDamageModifier
    {
        int ModifyIncomingDamage(Entity attacker, Entity victim, int damage);
    }

    public interface ICombatResolvedDamageDeferral
    {
        int DeferFinalHpDamage(Entity attacker, int finalHpDamage);
    }

    public interface ICustomCharacterCreationPanel
    {
        void Show();
    }

    public interface IEntityDisplayName
    {
        string DisplayName { get; }
    }

    public interface IHealingModifier
    {
        int ModifyHealing(Entity caster, Entity target, int amount);
    }

    public interface IHealthBonus
    {
        int GetHealthBonus(int baseHealth);
        float GetHealthRecoveryBonus();
    }

    public interface IHealthRecoveryMultiplier
    {
        float GetHealthRecoveryMultiplier();
    }

    public interface IHealthRecoveryOverflow
    {
        int RedirectUnusedRecovery(int unusedAmount);
    }

    /// <summary>
    /// The caller supplies the list and a maximumCount. The method returns void, so results can
    /// only come back through that list.
    /// </summary>
    public interface ILocalPlayerStatusProvider
    {
        void CollectLocalPlayerStatuses(List<TargetStatusDisplay> statuses, int maximumCount);
    }

    public interface IManaBonus
    {
        int GetManaBonus(int baseMana);
        float GetManaRecoveryBonus();
    }

    public interface IMaxHealthMultiplier
    {
        float GetMaxHealthMultiplier();
    }

    public interface IMonsterAIPursuitHandler
    {
        bool IsReturningHome { get; }

        void AbandonStalledPursuit();
    }

    public interface IMonsterAISleep
    {
        bool BlockServerAi(Monster monster);
    }

    public interface IMonsterAggroHandler
    {
        bool HandleAggro(Monster monster, Entity entity);
    }

    public interface IMovementSpeedModifier
    {
        float MovementSpeedMultiplier { get; }
    }

    public interface INpcDirectInteraction
    {
        bool TryOpenDirectly(Player player, Npc npc);
    }

    public interface INpcQuestPresentationOverride
    {
        void Refresh(Player player, Npc npc);
    }

    public interface INpcTradingPresentationOverride
    {
        void Refresh(Player player, Npc npc);

        bool ShowAnimated(Player player, Npc npc);

        bool IsShowing(Npc npc);
    }

    /// <summary>
    /// The five index getters and BodyScale read appearance back. The demonkin parts are set only
    /// together through SetDemonkinAppearance and have no getters here.
    /// </summary>
    public interface IPlayerAppearanceBackend
    {
        int SkinToneIndex { get; }
        int HairStyleIndex { get; }
        int FacialHairIndex { get; }
        int HairColorIndex { get; }
        int EyeColorIndex { get; }
        float BodyScale { get; }
        void SetDemonkinAppearance(int race, int demonSkinIndex, int hornStyleIndex, int hornLayout);
        void SetSkinTone(int index);
        void SetHairStyle(int index);
        void SetFacialHair(int index);
        void SetHairColor(int index);
        void SetEyeColor(int index);
        void SetBodyScale(float value);
    }

    public interface IPlayerSavedSkillIdentityResolver
    {
        /// <summary>
        /// Follows the Try pattern: the bool return reports success and canonicalName carries the
        /// result.
        /// </summary>
        bool TryResolveSavedSkillIdentity(string savedName, out string canonicalName);
    }

    public interface IPlayerSkillTemplateResolver
    {
        ScriptableSkill[] ResolveSkillTemplates(PlayerSkills skills);
    }

    public interface ITargetStatusProvider
    {
        /// <summary>
        /// Same shape as ILocalPlayerStatusProvider, plus the target Entity whose statuses are
        /// collected.
        /// </summary>
        void CollectTargetStatuses(Entity target, List<TargetStatusDisplay> statuses, int maximumCount);
    }

    public interface ITwinOffHandVisual
    {
        GameObject OffHandInstance { get; }
        bool IsSpawning { get; }
    }

    /// <summary>
    /// Read-only properties, so this interface exposes state without a way to change it.
    /// </summary>
    public interface IWTMonsterVariantState
    {
        MonsterSpawnRewardTier RuntimeSpawnTier { get; }
        Player ClaimOwner { get; }
        float OutgoingMonsterDamageMultiplier { get; }
    }

    [System.Serializable]
    public struct ItemMallCategory
    {
        public string category;
        /// <summary>
        /// The items array is a reference, so copying the struct shares the same array.
        /// </summary>
        public ScriptableItem[] items;
    }

    // server-authenticated login packets are plain Mirror messages.
    public struct LoginChallengeMsg : NetworkMessage
    {
        public string nonce;
    }

    public struct LoginHelloMsg : NetworkMessage
    {
        public string account;
        public string version;
    }

    public struct LoginMsg : NetworkMessage
    {
        public string account;
        public string password;
        public string version;
    }

    /// <summary>
    /// Same letters and values as AdventurerGuildRank (F 0 to S 6), so casts between the two keep
    /// the rank.
    /// </summary>
    public enum MonsterCoreRank
    {
        F,
        E,
        D,
        C,
        B,
        A,
        S
    }

    public enum MonsterPursuitRecoveryAction
    {
        None,
        RetryPath,
        ReturnHome
    }

    /// <summary>
    /// The values run Normal 0, Elite 1, Boss 2, RaidBoss 3, in rising order.
    /// </summary>
    public enum MonsterRewardGrade
    {
        Normal,
        Elite,
        Boss,
        RaidBoss
    }

    public enum MonsterSpawnRewardTier
    {
        /// <summary>
        /// Normal is 0, so a default IWTMonsterVariantState.RuntimeSpawnTier value reads as Normal.
        /// </summary>
        Normal,
        Champion,
        Giant
    }

    public enum MonsterTargetAction
    {
        None,
        Pursue,
        Attack,
        ReturnHome,
        Stunned,
        Dead
    }

    // => needs to be byte type for [SyncVar]
    public enum MoveState : byte
    {
        // ordinary states
        IDLE,
        RUNNING,
        AIRBORNE,
        SWIMMING,

        // mounted states
        MOUNTED,
        /// <summary>
        /// The mounted states sit at 4 to 6, so a MOUNTED to MOUNTED_SWIMMING range check covers
        /// all three. Adding a state before DEAD shifts DEAD's value, which is 7 now.
        /// </summary>
        MOUNTED_AIRBORNE,
        MOUNTED_SWIMMING,

        // unique states
        DEAD
    }

    /// <summary>
    /// The values run Offline 0, Handshake 1, Lobby 2, World 3, in declaration order.
    /// </summary>
    public enum NetworkState
    {
        Offline,
        Handshake,
        Lobby,
        World
    }

    public enum PlayerBaseClass
    {
        /// <summary>
        /// Unknown is 0, so an unset class reads as Unknown.
        /// </summary>
        Unknown,
        Warrior,
        Rogue,
        Scout,
        Mage,
        Acolyte,
        Bloodbound
    }

    public enum PotionRestoreMode
    {
        Flat,
        PercentOfMaximum
    }

    public enum PrimaryAttributeType
    {
        Strength,
        Agility,
        Intelligence,
        Vitality,
        Willpower
    }

    public enum QuestCategory
    {
        Quest,
        AssociationContract
    }

    public enum QuestRepeatPolicy
    {
        OneShot,
        Repeatable
    }

    /// <summary>
    /// The fields cross the wire in declaration order, and both builds must match.
    /// </summary>
    public struct RegisterMsg : NetworkMessage
    {
        public string account;
        public string password;
        public string confirmPassword;
        public int passwordLength;
        public string email;
        public string version;
    }

    public struct RegistrationResultMsg : NetworkMessage
    {
        public bool success;
        public string account;
        public string text;
    }

    [System.Serializable]
    public struct ScriptableItemAndAmount
    {
        public ScriptableItem item;
        /// <summary>
        /// amount is an int that is 0 by default; item is null until assigned.
        /// </summary>
        public int amount;
    }

    // Broad families consumed by the shared combat services.
    public enum SecondaryFamily
    {
        None,
        Shield,
        Quiver,
        Source,
        Tome,
        WarTrophy,
        RogueKit
    }

    public enum SkillApproachMode
    {
        RequireRange,
        AutoApproach
    }

    [System.Serializable]
    public struct SkillbarEntry
    {
        // skill name
        public string reference;

        /// <summary>
        /// KeyCode.None is 0, so a default entry has no hot key.
        /// </summary>
        public KeyCode hotKey;
    }

    /// <summary>
    /// The values are explicit and grouped by hundreds from 1 to 6, two per group. This lines up
    /// with the non-Unknown PlayerBaseClass values: for example, 402 / 100 = 4, and Mage is 4.
    /// Renumbering any member changes its stored int.
    /// </summary>
    public enum SpecializationId : int
    {
        None = 0,
        Guardian = 101,
        Berserker = 102,
        VeilMaster = 201,
        FrenzyClaws = 202,
        Archer = 301,
        Boltmaster = 302,
        Elementalist = 401,
        Battlemage = 402,
        Priest = 501,
        WardKeeper = 502,
        Bloodforged = 601,
        Bloodmender = 602
    }

    public enum TargetStatusPolarity
    {
        Neutral,
        Positive,
        Negative
    }

    public enum TradingState
    {
        /// <summary>
        /// The values run Free 0, Locked 1, Accepted 2.
        /// </summary>
        Free,
        Locked,
        Accepted
    }

    public enum WTAccountRegisterResult
    {
        Created,
        InvalidDetails,
        UsernameTaken
    }

    public enum WTAdventurerGuildContractBoardStatus
    {
        Unconfigured,
        Configured
    }

    public enum WTAdventurerTokenReason
    {
        ContractFirstMaximumReward
    }

    public enum WTAssociationReputationReason
    {
        ContractReward,
        Admin,
        Event,
        Migration,
        Rollback
    }

    public enum WTChatAction
    {
        None,
        Switch,
        Send,
        ClientInfo
    }

    public enum WTChatCategory
    {
        Local,
        Global,
        Party,
        Clan,
        Whisper,
        Info,
        Loot
    }

    public enum WTChatOutgoing
    {
        Local,
        Party,
        Clan,
        Global,
        Whisper
    }

    /// <summary>
    /// All the strings are null in a default-constructed plan, and action is None.
    /// </summary>
    public struct WTChatPlan
    {
        public WTChatAction action;
        public WTChatOutgoing channel;
        public string whisperTarget;
        public string lastIncomingWhisper;
        public string message;
        public string info;
        public string input;
    }

    public enum WTChatTab
    {
        /// <summary>
        /// The tab order differs from WTChatCategory and WTChatOutgoing. Global is 2 here, 1 in
        /// WTChatCategory and 3 in WTChatOutgoing, so casting between these enums does not line up.
        /// </summary>
        All,
        Local,
        Global,
        Party,
        Clan,
        Whispers,
        Loot
    }

    [System.Serializable]
    public struct WTClassSkillTemplateList
    {
        public PlayerBaseClass baseClass;

        [Tooltip("Resource paths loaded and specialization-filtered for this class family.")]
        public string[] resourcePaths;
    }

    public enum WTCombatAudioRoute
    {
        None,
        LocalFlat,
        RemotePositional
    }

    public static class WTCombatPresentationPolicy
    {
        /// <summary>
        /// A single static value for the whole application domain. It starts false until assigned.
        /// </summary>
        public static bool DecorativeWeaponSlashes;
    }

    public enum WTDuelPresentation : byte
    {
        /// <summary>
        /// Stored as a byte. None is 0 and is the default.
        /// </summary>
        None,
        PendingOutgoing,
        PendingIncoming,
        Countdown,
        Active
    }

    public enum WTEquipmentLootSlot
    {
        /// <summary>
        /// Helmet is 0 and Weapon is 7, in declaration order.
        /// </summary>
        Helmet, Boots, Gloves, Pants, Shoulders, Chest, Secondary, Weapon
    }

    public enum WTGuildContractLockReason
    {
        None,
        InProgress,
        NotRegistered,
        HigherRank,
        AboveLevel,
        OverlappingTarget,
        QuestCap
    }

    public enum WTGuildGuidanceMode
    {
        Register,
        VisitBoard,
        Tracker
    }

    public enum WTGuildOverheadKind
    {
        None,
        Registrar,
        Available,
        TurnIn
    }

    public enum WTHolsterMountId
    {
        None,
        Back2H,
        BackShield,
        BackRanged,
        LeftHip,
        RightHip,
        LeftHipClaw,
        RightHipClaw
    }

    /// <summary>
    /// Copying this struct copies the names reference, so both copies share one list. names is null
    /// by default.
    /// </summary>
    public struct WTIgnoreResult
    {
        public bool handled;
        public bool changed;
        public bool added;
        public string canonical;
        public string info;
        public List<string> names;
    }

    public struct WTInvasionMapEntry
    {
        public int eventId;
        public string zoneId;
        public float x;
        public float z;
        /// <summary>
        /// phase is a raw byte, the same underlying type as WTInvasionPhase, so a cast between them
        /// keeps the value. The time fields are doubles, while baseRemaining is a float.
        /// </summary>
        public byte phase;
        public double stateTime;
        public float baseRemaining;
        public double graceEndsAt;
        public double hardDeadlineAt;
    }

    public enum WTInvasionPhase : byte
    {
        Idle,
        Combat,
        Grace
    }

    public enum WTManaCostCategory
    {
        Legacy,
        Basic,
        Regular,
        PowerfulAoe,
        HeavyFinisher
    }

    [System.Serializable]
    public struct WTManaCostTier
    {
        /// <summary>
        /// Min(0) limits only Inspector edits for both costs.
        /// </summary>
        [Min(0)]
        public int baseCost;

        [Min(0)]
        public int addedPerCharacterLevel;
    }

    public enum WTObeliskDeny
    {
        /// <summary>
        /// None is 0, so a default denial means none. Here is last, at 11.
        /// </summary>
        None, Busy, BadState, Blocked, UnknownSource, NotOnAllowlist,
        OutOfRange, MissingDestination, BadLanding, Locked, CannotAfford, Here
    }

    public struct WTObeliskGround
    {
        public bool inside;
        public bool hole;
        public float height;
        public Vector3 normal;
    }

    public struct WTObeliskRecord
    {
        public string id;
        public string tileId;
        public string displayName;
        public Vector3 position;
        public Vector3 landing;
        public Quaternion rotation;
        public bool landingReady;
        /// <summary>
        /// destinations is an array reference shared by copies. landingReady is a flag separate
        /// from the landing vector, which defaults to the zero vector.
        /// </summary>
        public string[] destinations;
    }

    public struct WTPartyMapMember
    {
        public string name;
        public float x;
        public float z;
        public float yaw;
    }

    public struct WTPartyMapSnapshot
    {
        public int partyId;
        /// <summary>
        /// members is an array reference that is null by default and shared when the snapshot is
        /// copied.
        /// </summary>
        public WTPartyMapMember[] members;
    }

    // Thread-owned password/recovery work completes only one captured socket.
    public struct WTPasswordResult
    {
        public int connectionId;
        public int connectionGeneration;
        public int epoch;
        public int elapsedMilliseconds;
        public string account;
        public string address;
        public string email;
        public bool registration;
        public bool matched;
        public bool legacy;
        public string previous;
        public string replacement;
        public int threadId;
    }

    public enum WTPersonalDpsChatCommand
    {
        None,
        Toggle,
        Reset
    }

    public enum WTServerStartupState
    {
        /// <summary>
        /// NotStarted is 0 and is the default.
        /// </summary>
        NotStarted,
        Starting,
        Ready,
        Failed
    }

    public enum WTSkillClipId
    {
        Magic4,
        Magic12,
        Magic2,
        Magic14,
        BowCFast,
        BowDrawStart,
        BowDrawLoop,
        BowDrawRelease,
        BowD2All,
        BowA1All,
        BowJumpB,
        RifleAim,
        RifleShoot,
        TwoHandSkill7,
        TwoHandAttackA5,
        OneHandAttackA4,
        TwoHandDash1,
        ItemThrow2,
        Sweep,
        ShieldBash,
        Counterstrike,
        ShieldTossLeft,
        BersSavage,
        CrescentCleave,
        CripplingBlow,
        Overhead,
        Defensive15,
        Magic3,
        Magic6,
        MagicAttack12,

        /// <summary>
        /// The blank line does not restart numbering, so ClawA1 continues at 30 after MagicAttack12
        /// (29).
        /// </summary>
        ClawA1,
        ClawA2,
        BerserkerAuto,
        BloodforgedAuto,
        ElementalistAuto,
        MageStaffA1,
        MageStaffA2,
        MageStaffA3,
        HellstepStep,
        HellstepStride,
        HellstepPlant
    }

    public static class WTSkillPresentationHook
    {
        /// <summary>
        /// A static multicast delegate that is null until a handler is assigned. += adds handlers,
        /// and invoking it while it is null throws NullReferenceException.
        /// </summary>
        public static System.Action<ScriptableSkill, Entity> AfterApply;
    }

    public enum WTTakeOutFamily
    {
        /// <summary>
        /// After None (0), left and right alternate: odd values are L1 to L4 and even nonzero
        /// values are R1 to R4. For example, L3 is 5 and R3 is 6.
        /// </summary>
        None, L1, R1, L2, R2, L3, R3, L4, R4
    }

    public enum WTUIButtonIcon
    {
        None,
        Close,
        Plus,
        Minus
    }

    public enum WTUIButtonVariant
    {
        Primary,
        Secondary,
        Danger
    }

    public enum WTUIPanelSurface
    {
        Dark,
        Light,
        Header,
        Section,
        Row
    }

    public enum WTUIPresentationKind
    {
        /// <summary>
        /// None is 0, so an unassigned kind reads as None.
        /// </summary>
        None,
        WindowFrame,
        DarkPanel,
        ParchmentPanel,
        SectionHeader,
        Divider,
        Ornament,
        Text,
        Container,
        ButtonPlate,
        SlotFrame
    }

    public enum WTUITextRole
    {
        Primary,
        Secondary,
        Muted,
        Highlight,
        Positive,
        Disabled
    }

    public enum WTWeaponDrawHand
    {
        /// <summary>
        /// Right is 0, so the default draw hand is Right.
        /// </summary>
        Right,
        Left
    }

    public struct WTWeaponHolsterBinding
    {
        /// <summary>
        /// A default binding draws in the right hand with no sheath mount, no take-out family, and
        /// both flags false.
        /// </summary>
        public WTWeaponDrawHand drawnHand;
        public WTHolsterMountId sheathMount;
        public WTTakeOutFamily takeOut;
        public bool dualClaws;
        public bool drawsOnlyOnWeaponAttack;
    }

    public enum WTWeaponVisualPhase : byte
    {
        /// <summary>
        /// Stored as a byte. Sheathed is 0 and is the default phase.
        /// </summary>
        Sheathed,
        Drawing,
        Drawn,
        Sheathing
    }

    [System.Serializable]
    public struct WeaponFamilyPresentation
    {
        // These optional per-family clips override the profile's shared
        // attack-width roles for one clearly equipped weapon family.
        [Tooltip("Weapon category prefix, for example WeaponWarriorCrossbow.")]
        public string categoryPrefix;
        /// <summary>
        /// Each clip is null unless assigned in the Inspector.
        /// </summary>
        public AnimationClip autoAttackOne;
        public AnimationClip autoAttackTwo;
        public AnimationClip autoAttackThree;
    }

    public enum WeaponPrimaryBudgetKind
    {
        None,
        OneHanded,
        Large
    }

    public enum WeaponStatBudgetType
    {
        /// <summary>
        /// Automatic is 0, so an unset budget type reads as Automatic.
        /// </summary>
        Automatic,
        OneHanded,
        TwoHanded,
        Bow,
        Crossbow,
        PairedDaggersOrClaws
    }
}
