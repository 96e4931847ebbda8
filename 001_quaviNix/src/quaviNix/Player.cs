/*
 * Implements the networked player character as an Entity whose server-authoritative state lives in
 * Mirror SyncVars, with clients reacting through hooks, commands and target RPCs. Class skill
 * templates come from resource paths filtered by per-class rules on base class and specialization,
 * and manual attribute points are kept per specialization and swapped when it changes. The server
 * runs a string-named state machine from UpdateServer, fed by event checks and by command flags
 * queued in cmdEvents, while UpdateClient handles local cancel input. Ground-target points,
 * ability visuals, PvP zones, duels, return-rune progress and obelisk travel are also held here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Mirror;
using TMPro;

namespace quaviNix
{
    /// <summary>
    /// Unity adds every listed component when Player is added to a GameObject and refuses to remove
    /// them while Player is present, so the component fields under the Components header can refer
    /// to siblings on the same object.
    /// </summary>
    [RequireComponent(typeof(Experience))]
    [RequireComponent(typeof(Intelligence))]
    [RequireComponent(typeof(Strength))]
    [RequireComponent(typeof(Agility))]
    [RequireComponent(typeof(Vitality))]
    [RequireComponent(typeof(Willpower))]
    [RequireComponent(typeof(PlayerChat))]
    [RequireComponent(typeof(PlayerCrafting))]
    [RequireComponent(typeof(PlayerGameMasterTool))]
    [RequireComponent(typeof(PlayerGuild))]
    [RequireComponent(typeof(PlayerIndicator))]
    [RequireComponent(typeof(PlayerInventory))]
    [RequireComponent(typeof(PlayerItemMall))]
    [RequireComponent(typeof(PlayerLooting))]
    [RequireComponent(typeof(PlayerMountControl))]
    [RequireComponent(typeof(PlayerNpcRevive))]
    [RequireComponent(typeof(PlayerNpcTeleport))]
    [RequireComponent(typeof(PlayerNpcTrading))]
    [RequireComponent(typeof(PlayerParty))]
    [RequireComponent(typeof(PlayerPetControl))]
    [RequireComponent(typeof(PlayerQuests))]
    [RequireComponent(typeof(PlayerSkillbar))]
    [RequireComponent(typeof(PlayerSkills))]
    [RequireComponent(typeof(PlayerTrading))]
    [RequireComponent(typeof(NetworkName))]
    public class Player : Entity, IPlayerSkillTemplateResolver, IPlayerSavedSkillIdentityResolver, IMaxHealthMultiplier, ITargetStatusProvider, ILocalPlayerStatusProvider
    {
        /// <summary>
        /// Adventurer guild standing is written on the server and replicated to clients; the
        /// Network-prefixed properties and Set methods further down read and write these same
        /// fields.
        /// </summary>
        [HideInInspector] [SyncVar] public AdventurerGuildRank associationRank;
        [HideInInspector] [SyncVar] public int associationReputation = 0;
        /// <summary>
        /// New players start as members, since this field is initialised to true.
        /// </summary>
        [HideInInspector] [SyncVar] public bool associationMember = true;
        [SyncVar] public long adventurerTokens = 0;
        /// <summary>
        /// A replicated list: Mirror copies server-side additions and removals to every client's
        /// copy of this player.
        /// </summary>
        public readonly SyncList<uint> adventurerFirstMaximumMonsters = new SyncList<uint>();
        /// <summary>
        /// Per-class resource path lists set in the inspector; SerializedPathsFor falls back to
        /// them only when the catalog returns no paths for the base class.
        /// </summary>
        [SerializeField] private WTClassSkillTemplateList[] wtClassSkillTemplates;
        /// <summary>
        /// Stored as a plain int so it can be synced; the specialization property maps any id the
        /// catalog does not know to SpecializationId.None.
        /// </summary>
        [SyncVar] private int activeSpecializationId;
        /// <summary>
        /// Server-only store of manual attribute points, keyed by specialization id cast to int, so
        /// each specialization keeps its own spread and switching back restores it.
        /// </summary>
        private readonly Dictionary<int, SpecializationAttributePreset> manualSpecializationPresets = new Dictionary<int, SpecializationAttributePreset>();
        /// <summary>
        /// True while the character's manual points have never been tied to a specialization
        /// preset; TryChangeSpecialization uses it to carry those points into the first
        /// specialization chosen from None, once.
        /// </summary>
        private bool legacyNoneManualAllocation = true;
        /// <summary>
        /// Written by RefreshSpecializationBaseClass; while it casts to PlayerBaseClass.Unknown the
        /// baseClass property resolves the class from className instead.
        /// </summary>
        [SyncVar] private int synchronizedBaseClassId;
        /// <summary>
        /// Duel display state, opponent and countdown are written only by ServerSetDuelPresentation
        /// and ServerSetDuelCountdownEnd and read through the Duel properties.
        /// </summary>
        [SyncVar] private WTDuelPresentation duelPresentation;
        [SyncVar] private uint duelOpponentNetId;
        [SyncVar] private string duelOpponentName = "";
        [SyncVar] private double duelCountdownEnd;
        /// <summary>
        /// Ground point captured when a skill is queued as pending, so the target point survives
        /// until the queued skill is retried after the current cast.
        /// </summary>
        [NonSerialized] public bool pendingSkillHasGroundPoint;
        [NonSerialized] public Vector3 pendingSkillGroundPoint;
        /// <summary>
        /// Client-side ground point chosen for a skill; -1 and the false flag mean no point is
        /// held, and the point only applies to the skill index it was set for.
        /// </summary>
        private int clientGroundSkillIndex = -1;
        private bool hasClientGroundPoint;
        private Vector3 clientGroundPoint;
        /// <summary>
        /// Server-side counterpart of the client ground point; TryTakeServerGroundPoint consumes it
        /// so one point serves one cast.
        /// </summary>
        private int serverGroundSkillIndex = -1;
        private bool hasServerGroundPoint;
        private Vector3 serverGroundPoint;
        /// <summary>
        /// Effigy and salvation visuals are driven by paired position and active SyncVars whose
        /// hooks show or hide the client visual components.
        /// </summary>
        [SyncVar(hook = nameof(OnPriestEffigyPositionChanged))] private Vector3 priestEffigyVisualPosition;
        [SyncVar(hook = nameof(OnPriestEffigyActiveChanged))] private bool priestEffigyVisualActive;
        [SyncVar(hook = nameof(OnPriestSalvationPositionChanged))] private Vector3 priestSalvationVisualPosition;
        [SyncVar(hook = nameof(OnPriestSalvationActiveChanged))] private bool priestSalvationVisualActive;
        /// <summary>
        /// Mirrors pvpZones.Count so clients can read InPvPZone; the set itself exists only where
        /// the zone enter, exit and refresh methods run.
        /// </summary>
        [SyncVar] private int pvpZoneCount;
        private readonly HashSet<ElriTec.WTPvPZone> pvpZones = new HashSet<ElriTec.WTPvPZone>();
        /// <summary>
        /// Set by NoteDamageSource and read by OnDeath: a death caused by a player skips the
        /// equipment durability penalty.
        /// </summary>
        private bool lastDamageFromPlayer;
        /// <summary>
        /// Snare trap visual state, paired like the priest visuals; the position hook does nothing
        /// while the trap is inactive.
        /// </summary>
        [SyncVar(hook = nameof(OnScoutSnareTrapPositionChanged))] private Vector3 scoutSnareTrapPosition;
        [SyncVar(hook = nameof(OnScoutSnareTrapActiveChanged))] private bool scoutSnareTrapActive;
        /// <summary>
        /// Arcane strain values shown in status tooltips; ServerSetArcaneStrainPresentation zeroes
        /// the end time and duration when nothing remains, which hides the status.
        /// </summary>
        [SyncVar] private int wtArcaneStrain;
        [SyncVar] private int wtArcaneStrainCap;
        [SyncVar] private double wtArcaneStrainEnd;
        [SyncVar] private float wtArcaneStrainDuration;
        /// <summary>
        /// Shared by all players and loaded lazily from the Hammer Seal skill the first time a
        /// strain status is built.
        /// </summary>
        private static Sprite arcaneStrainIcon;
        [TooltipAttribute("Optional registered Player prefab name whose configured start position this visual variant shares.")]
        public string startPositionClassNameOverride;
        /// <summary>
        /// Each appearance SyncVar has a hook that reapplies the whole appearance through
        /// ApplyPersistedAppearance, so changing any single field redraws all of them.
        /// </summary>
        [SyncVar(hook = nameof(OnGenderChanged))]
        public int gender = 0;
        [SyncVar(hook = nameof(OnSkinToneIndexChanged))]
        public int skinToneIndex = 3;
        [SyncVar(hook = nameof(OnHairStyleIndexChanged))]
        public int hairStyleIndex = 1;
        [SyncVar(hook = nameof(OnFacialHairIndexChanged))]
        public int facialHairIndex = 0;
        [SyncVar(hook = nameof(OnHairColorIndexChanged))]
        public int hairColorIndex = 1;
        [SyncVar(hook = nameof(OnEyeColorIndexChanged))]
        public int eyeColorIndex = 0;
        [SyncVar(hook = nameof(OnBodyScaleChanged))]
        public float bodyScale = 1f;

        /// <summary>
        /// Race and horn fields are checked as a group by DemonkinAppearanceRules.TrySanitize in
        /// SetPersistedAppearance and reset to 0 together when they fail.
        /// </summary>
        [SyncVar(hook = nameof(OnRaceChanged))]
        public int race = 0;
        [SyncVar(hook = nameof(OnDemonSkinIndexChanged))]
        public int demonSkinIndex = 0;
        [SyncVar(hook = nameof(OnHornStyleIndexChanged))]
        public int hornStyleIndex = 0;
        [SyncVar(hook = nameof(OnHornLayoutChanged))]
        public int hornLayout = 0;

        // colors for name overlay (1.00 is 255/255)
        public Color nameOverlayDefaultColor = Color.white;
        public Color nameOverlayOffenderColor = Color.magenta;
        public Color nameOverlayMurdererColor = Color.red;
        public Color nameOverlayPartyColor = new Color(0.341f, 0.965f, 0.702f);
        public string nameOverlayGameMasterPrefix = "[GM] ";

        // account cached on server for Player.Save and groups
        [HideInInspector] public string account = "";
        /// <summary>
        /// When no base class is synced, baseClass is resolved from this name, so it must be set
        /// before skill templates or specializations are resolved.
        /// </summary>
        [HideInInspector] public string className = "";

        // synced item cooldowns to a dictionary for zero cpu usage
        internal readonly SyncDictionary<string, double> itemCooldowns = new SyncDictionary<string, double>();

        [Header("Components")]
        public Experience experience;
        public Intelligence intelligence;
        public Strength strength;
        public Agility agility;
        public Vitality vitality;
        public Willpower willpower;
        public PlayerChat chat;
        public PlayerCrafting crafting;
        public PlayerGameMasterTool gameMasterTool;
        public PlayerGuild guild;
        public PlayerIndicator indicator;
        public PlayerInventory inventory;
        public PlayerItemMall itemMall;
        public PlayerLooting looting;
        public PlayerMountControl mountControl;
        public PlayerNpcRevive npcRevive;
        public PlayerNpcTeleport npcTeleport;
        public PlayerNpcTrading npcTrading;
        public PlayerParty party;
        public PlayerPetControl petControl;
        public PlayerQuests quests;
        public PlayerSkillbar skillbar;
        public PlayerTrading trading;

        [Header("Interaction")]
        public float interactionRange = 4;
        public bool localPlayerClickThrough = true;
        /// <summary>
        /// Read by UpdateClient; pressing it first offers the key to UICancelRouter and only sends
        /// CmdCancelAction if the UI does not consume it.
        /// </summary>
        public KeyCode cancelActionKey = KeyCode.Escape;
        [Tooltip("Being stunned interrupts the cast. Enable this option to continue the cast afterwards.")]
        public bool continueCastAfterStunned = true;

        [Header("Movement")]
        [Range(0.1f, 1f)] public float attackToMoveRangeRatio = 0.8f;

        [Header("Text Meshes")]
        public TextMeshPro nameOverlay;

        [Header("Icons")]
        public Sprite classIcon;
        public Sprite portraitIcon;

        // game master flag (cached for faster 'is game master?' checks during
        // skill casts etc. Other solutions would cause heavy database load all
        // the time.
        [SyncVar] public bool isGameMaster;

        // local authority player singleton for easier access from UI scripts etc.
        // (little bit ugly, but necessary for now)
        public static Player localPlayer;

        // PvP ///////////////////////////////////////////////////////////////
        [Header("PvP")]
        public BuffSkill offenderBuff;
        public BuffSkill murdererBuff;

        // next risky action time for anti-ninja (can't kill, then logout)
        [SyncVar, HideInInspector] public double nextRiskyActionTime = 0;

        // next target to be set after casting
        [SyncVar, HideInInspector] public Entity nextTarget = null;

        // in rare cases when server-to-client skill animation updates can arrive
        // before equipment/weapon sync, keep a short local presentation window so
        // non-onHit skills still play their cast animation.
        string activeSkillAnimationParameter;
        double activeSkillAnimationEndTime;
        /// <summary>
        /// Per-parameter presentation end times, so a skill's animation bool stays on until its
        /// window passes even after the cast has ended.
        /// </summary>
        readonly Dictionary<string, double> skillAnimationEndTimes = new Dictionary<string, double>();

        // runtime lookups ///////////////////////////////////////////////////
        // cache to quickly find online players by their name.
        //
        // important for 'call' RPCs: we need the actual player instance, so that
        // calling Cmd/TargetRPCs affects the correct player.
        public static Dictionary<string, Player> onlinePlayers = new Dictionary<string, Player>();

        // next target intent (if any)
        [HideInInspector] public int useSkillWhenCloser = -1; // for click-to-cast-on-target-in-range
        [HideInInspector] public uint useSkillWhenCloserIntentNetId;

        // command events
        HashSet<string> cmdEvents = new HashSet<string>();

        // pending skill: it's simple.
        //  - casting has a pending skill that will be casted next
        //  - if the last command was OK and finished a cast, it's cleared
        //  - this way we can reuse the while-moving mechanism with skills, it
        //    will continue to execute the last skill until the last command
        //    was successful, then it'll stop
        [HideInInspector] public int pendingSkill = -1;
        /// <summary>
        /// Target net id and ground destination belonging to the pending skill; OnSkillCastFinished
        /// lets a valid pending destination replace the pending skill.
        /// </summary>
        [HideInInspector] public uint pendingSkillIntentNetId;
        [HideInInspector] public Vector3 pendingDestination;
        [HideInInspector] public bool pendingDestinationValid;

        /// <summary>
        /// Makes NoteRestMoveIntent send only one cancel request per rest cast; it is cleared only
        /// once no rest cast is active.
        /// </summary>
        bool restMoveCancelNotified;

        /// <summary>
        /// Return-rune channel window replicated for the cast bar; WTTryGetReturnRuneProgress turns
        /// these into a fraction and a countdown.
        /// </summary>
        [SyncVar] bool wtReturnRuneChannelActive;
        [SyncVar] double wtReturnRuneChannelStartedAt;
        [SyncVar] double wtReturnRuneChannelEndsAt;

        /// <summary>
        /// Throttle for CmdRequestInvasionMapSnapshot, holding the earliest NetworkTime at which
        /// the next request is served.
        /// </summary>
        double nextInvasionMapRequestAt;
        /// <summary>
        /// Set only for the duration of the warp in CmdObeliskTravel and passed to route
        /// evaluation, so a second travel request during that window is refused.
        /// </summary>
        bool obeliskTravelBusy;
        /// <summary>
        /// Obelisk ids this player is attuned to; changed only through WTObeliskAttunement helpers
        /// and persisted through the PersistObeliskAttunements hook.
        /// </summary>
        readonly HashSet<string> obeliskAttunements = new HashSet<string>();
        /// <summary>
        /// Static hooks assigned outside this class; when ObeliskActivityBlocked is null the player
        /// is treated as not blocked, and when PersistObeliskAttunements is null new attunements
        /// are not persisted from here.
        /// </summary>
        public static Func<Player, bool> ObeliskActivityBlocked;
        public static Action<Player> PersistObeliskAttunements;

        /// <summary>
        /// Typed views over the Entity base fields; the casts assume the components assigned to the
        /// base fields are the player variants.
        /// </summary>
        public new PlayerSkills skills => (PlayerSkills)base.skills;
        public new PlayerEquipment equipment => (PlayerEquipment)base.equipment;
        /// <summary>
        /// Pass-through properties with Mirror-style names that read and write the same SyncVars
        /// directly.
        /// </summary>
        public AdventurerGuildRank NetworkassociationRank { get => associationRank; set => associationRank = value; }
        public int NetworkassociationReputation { get => associationReputation; set => associationReputation = value; }
        public bool NetworkassociationMember { get => associationMember; set => associationMember = value; }
        public long NetworkadventurerTokens { get => adventurerTokens; set => adventurerTokens = value; }
        public bool NetworkisGameMaster { get => isGameMaster; set => isGameMaster = value; }

        /// <summary>
        /// Plain setters; on the server the SyncVar assignment is what gets replicated to clients.
        /// </summary>
        public void SetassociationRank(AdventurerGuildRank value) {
            associationRank = value;
        }

        public void SetassociationReputation(int value) {
            associationReputation = value;
        }

        public void SetassociationMember(bool value) {
            associationMember = value;
        }

        /// <summary>
        /// Delegates saved-name mapping to the Bloodbound migration helper, passing the current
        /// base class and specialization so the mapping can depend on them.
        /// </summary>
        public bool TryResolveSavedSkillIdentity(string savedName, out string canonicalName) {
            return WTBloodboundSkillMigration.TryResolveSavedSkillIdentity(baseClass, specialization, savedName, out canonicalName);
        }

        /// <summary>
        /// Builds this player's skill templates: catalog paths first, serialized paths as fallback,
        /// each filtered by IncludesSkill and loaded from Resources, followed by racial grants.
        /// Returns null rather than an empty array when nothing was collected.
        /// </summary>
        public ScriptableSkill[] ResolveSkillTemplates(PlayerSkills skills) {
            string[] paths = WTClassSkillTemplateCatalog.PathsFor(baseClass);
            // A null or empty catalog result falls back to the inspector list; if that also has
            // nothing, an empty array keeps the loop below valid.
            if (paths == null || paths.Length == 0) paths = SerializedPathsFor(baseClass);
            if (paths == null) paths = Array.Empty<string>();
            // Capacity is the path count plus a small margin for the entries
            // RacialSkillGrant.Append may add.
            List<ScriptableSkill> templates = new List<ScriptableSkill>(paths.Length + 3);
            for (int i = 0; i < paths.Length; ++i) {
                string path = paths[i];
                if (!ShouldIncludeSkillPath(path)) continue;
                ScriptableSkill skill = Resources.Load<ScriptableSkill>(path);
                // A path that does not load is logged and skipped, so one missing asset leaves the
                // rest of the class's skills intact.
                if (skill == null) {
                    Debug.LogWarning("WTClassSkillTemplateCatalog missing skill at '" + path + "' for " + baseClass + ".");
                    continue;
                }
                templates.Add(skill);
            }
            ElriTec.RacialSkillGrant.Append(this, templates);
            // An empty list becomes null, so callers must treat null as no templates.
            return templates.Count > 0 ? templates.ToArray() : null;
        }

        /// <summary>
        /// Returns the resource paths of the first inspector entry whose base class matches, or
        /// null when no entry matches or the array is unset.
        /// </summary>
        string[] SerializedPathsFor(PlayerBaseClass requested) {
            if (wtClassSkillTemplates == null) return null;
            for (int i = 0; i < wtClassSkillTemplates.Length; ++i) {
                if (wtClassSkillTemplates[i].baseClass == requested) return wtClassSkillTemplates[i].resourcePaths;
            }
            return null;
        }

        bool ShouldIncludeSkillPath(string path) {
            return IncludesSkill(baseClass, specialization, path);
        }

        /// <summary>
        /// Decides whether one resource path belongs to the given class and specialization. Shared
        /// skills are always excluded, each class with rules dispatches to its filter, and classes
        /// without rules keep every path. The Mage rules below sort paths into core, Elementalist,
        /// Battlemage and mixed groups, and any unlisted Mage path is kept.
        /// </summary>
        public static bool IncludesSkill(PlayerBaseClass baseClass, SpecializationId specialization, string path) {
            // Checked before class dispatch, so no class ever receives a path under
            // Skills/Shared/, even one its own filter would list.
            if (path != null && path.StartsWith("Skills/Shared/", StringComparison.Ordinal)) return false;
            if (baseClass == PlayerBaseClass.Warrior) return ShouldIncludeWarriorSkillPath(specialization, path);
            if (baseClass == PlayerBaseClass.Bloodbound) return ShouldIncludeBloodboundSkillPath(specialization, path);
            if (baseClass == PlayerBaseClass.Rogue) return ShouldIncludeRogueSkillPath(specialization, path);
            if (baseClass == PlayerBaseClass.Scout) return IncludesScoutSkill(specialization, path);
            if (baseClass == PlayerBaseClass.Acolyte) return ShouldIncludeAcolyteSkillPath(specialization, path);
            if (baseClass != PlayerBaseClass.Mage) return true;
            bool spark = specialization == SpecializationId.Elementalist;
            bool battlemage = specialization == SpecializationId.Battlemage;
            bool core = path == "Skills/Mage/Ember" ||
                        path == "Skills/Mage/Frost Shard" ||
                        path == "Skills/Mage/Spark";
            bool elementalist = path == "Skills/Mage/Firebolt" ||
                                path == "Skills/Mage/Ice Bolt" ||
                                path == "Skills/Mage/Arc Lightning" ||
                                path == "Skills/Mage/Elemental Resonance" ||
                                path == "Skills/Mage/Searing Lance" ||
                                path == "Skills/Mage/Glacial Field" ||
                                path == "Skills/Mage/Ice Prison" ||
                                path == "Skills/Mage/Icicle Shower" ||
                                path == "Skills/Mage/Thunderstorm" ||
                                path == "Skills/Mage/Elemental Convergence";
            bool battlemageOnly = path == "Skills/Mage/Flame Stance" ||
                                  path == "Skills/Mage/Frost Stance" ||
                                  path == "Skills/Mage/Storm Stance" ||
                                  path == "Skills/Mage/Arcane Slash" ||
                                  path == "Skills/Mage/Mana Shield" ||
                                  path == "Skills/Mage/Arcane Sweep" ||
                                  path == "Skills/Mage/Elemental Thrust" ||
                                  path == "Skills/Mage/Elemental Shock" ||
                                  path == "Skills/Mage/Elemental Overdrive";
            // Worked cases: with no specialization, Ember is kept and Firebolt dropped; as
            // Elementalist, Firebolt is kept and Ember dropped; as Battlemage, Flame Stance is
            // kept while both Ember and Firebolt are dropped.
            if (core) return !spark && !battlemage;
            if (elementalist) return spark;
            if (battlemageOnly) return battlemage;
            // Arcane Ward stays for unspecialized mages and Elementalists only, while Static Nova
            // and Arcane Disruption below need either specialization.
            if (path == "Skills/Mage/Arcane Ward") return !battlemage;
            if (path == "Skills/Mage/Static Nova" || path == "Skills/Mage/Arcane Disruption") return spark || battlemage;
            // Elemental Burst is excluded for every Mage specialization.
            if (path == "Skills/Mage/Elemental Burst") return false;
            return true;
        }

        /// <summary>
        /// Applies the same filter to the catalog paths without loading assets and without the
        /// serialized fallback, so a class missing from the catalog yields an empty list rather
        /// than null.
        /// </summary>
        public static List<string> IncludedSkillPaths(PlayerBaseClass baseClass, SpecializationId specialization) {
            string[] paths = WTClassSkillTemplateCatalog.PathsFor(baseClass);
            List<string> result = new List<string>();
            if (paths == null) return result;
            for (int i = 0; i < paths.Length; ++i) {
                if (IncludesSkill(baseClass, specialization, paths[i])) result.Add(paths[i]);
            }
            return result;
        }

        /// <summary>
        /// Warrior filter: common skills for everyone, a base kit only without specialization, Rage
        /// for everyone except Guardians, and branch folders per specialization. Example: Heavy
        /// Strike is kept only while unspecialized; Skills/Berserker/X only for Berserkers.
        /// </summary>
        static bool ShouldIncludeWarriorSkillPath(SpecializationId specialization, string path) {
            bool guardian = specialization == SpecializationId.Guardian;
            bool berserker = specialization == SpecializationId.Berserker;
            bool common = path == "Skills, Buffs, Status Effects/Warrior/Normal Attack (Warrior)" ||
                          path == "Skills/Warrior/Battle Hardened" ||
                          path == "Skills/Warrior/Martial Training";
            bool guardianBase = path == "Skills/Warrior/Heavy Strike" ||
                                path == "Skills/Warrior/Cleave" ||
                                path == "Skills/Warrior/Charge" ||
                                path == "Skills/Warrior/Pummel" ||
                                path == "Skills/Warrior/Challenge" ||
                                path == "Skills/Warrior/Brace";
            bool berserkerBase = path == "Skills/Warrior/Rage";
            bool guardianOnly = path == "Skills/Warrior/Persistence";
            bool berserkerOnly = path == "Skills/Warrior/Berserker Rage";
            // Battle Frenzy sits in the Guardian folder but is pulled out of the Guardian branch
            // and handled by the last line, which keeps it for both specializations.
            bool guardianBranch = path.StartsWith("Skills/Guardian/", StringComparison.Ordinal) && path != "Skills/Guardian/Battle Frenzy";
            bool berserkerBranch = path.StartsWith("Skills/Berserker/", StringComparison.Ordinal);
            bool battleFrenzy = path == "Skills/Guardian/Battle Frenzy";
            if (common) return true;
            if (guardianBase) return !guardian && !berserker;
            if (berserkerBase) return !guardian;
            if (guardianOnly) return guardian;
            if (berserkerOnly) return berserker;
            if (guardianBranch) return guardian;
            if (berserkerBranch) return berserker;
            // Reached by every path not matched above; only Battle Frenzy with a specialization
            // returns true, so unknown Warrior paths are dropped.
            return battleFrenzy && (guardian || berserker);
        }

        /// <summary>
        /// Bloodbound filter: base-folder skills shrink as a specialization is chosen, the
        /// specialization folders need their specialization, and the two normal attacks swap on
        /// Bloodmender.
        /// </summary>
        static bool ShouldIncludeBloodboundSkillPath(SpecializationId specialization, string path) {
            bool forged = specialization == SpecializationId.Bloodforged;
            bool mender = specialization == SpecializationId.Bloodmender;
            bool baseClass = path.StartsWith("Skills/Bloodbound/Base/", StringComparison.Ordinal);
            bool forgedOnly = path.StartsWith("Skills/Bloodbound/Bloodforged/", StringComparison.Ordinal);
            bool menderOnly = path.StartsWith("Skills/Bloodbound/Bloodmender/", StringComparison.Ordinal);
            // Bloodforged keeps three base skills and Bloodmender keeps only Blood Mend; this last
            // return is reached only when neither is active, so an unspecialized Bloodbound keeps
            // every base skill.
            if (baseClass) {
                if (forged) return path == "Skills/Bloodbound/Base/Blood Mend" ||
                                  path == "Skills/Bloodbound/Base/Blood Sweep" ||
                                  path == "Skills/Bloodbound/Base/Bloodbound Blood Rebuke";
                if (mender) return path == "Skills/Bloodbound/Base/Blood Mend";
                return !mender;
            }
            // These two Bloodforged paths are excluded for every specialization, before the folder
            // checks could include them.
            if (path == "Skills/Bloodbound/Bloodforged/Crimson Mend" ||
                path == "Skills/Bloodbound/Bloodforged/Bloodforged Blood Rebuke") return false;
            if (forgedOnly) return forged;
            if (menderOnly) return mender;
            // Exactly one normal attack is kept: the Bloodmender variant for Bloodmenders and the
            // Bloodbound variant otherwise.
            if (path == "Skills/Bloodbound/Normal Attack (Bloodbound)") return !mender;
            if (path == "Skills/Bloodbound/Normal Attack (Bloodmender)") return mender;
            // Blood Surge and Bloodcall need either specialization; any other unmatched path is
            // dropped.
            return (path == "Skills/Bloodbound/Blood Surge" ||
                    path == "Skills/Bloodbound/Bloodcall") && (forged || mender);
        }

        /// <summary>
        /// Rogue filter built from overlapping path groups whose checks run in a fixed order, so a
        /// path in several groups is decided by the first one that matches.
        /// </summary>
        static bool ShouldIncludeRogueSkillPath(SpecializationId specialization, string path) {
            bool veil = specialization == SpecializationId.VeilMaster;
            bool frenzy = specialization == SpecializationId.FrenzyClaws;
            bool common = path == "Skills/Rogue/Normal Attack (Rogue)";
            bool rogue = path == "Skills/Rogue/Rogue Training";
            bool alreadyResolvedTravellerRange = path == "Skills/Rogue/Quick Cut" ||
                                                 path == "Skills/Rogue/Raking Sweep" ||
                                                 path == "Skills/Rogue/Feint" ||
                                                 path == "Skills/Rogue/Quickstep" ||
                                                 path == "Skills/Rogue/Throat Jab" ||
                                                 path == "Skills/Rogue/Dust Toss" ||
                                                 path == "Skills/Rogue/Caltrops" ||
                                                 path == "Skills/Rogue/Light Footwork";
            bool travellerAdvanceOnly = path == "Skills/Rogue/Raking Sweep";
            // Three Dirty Fighter paths are kept out of veilOnly; they then reach the last line,
            // fail the Frenzy Claws prefix and are dropped for everyone.
            bool veilOnly = path.StartsWith("Skills/Rogue/Dirty Fighter/", StringComparison.Ordinal) &&
                            path != "Skills/Rogue/Dirty Fighter/Trigger Charge" &&
                            path != "Skills/Rogue/Dirty Fighter/Low Slash Slow" &&
                            path != "Skills/Rogue/Dirty Fighter/Prepared Pockets";
            // Savage Rend Wound is likewise kept out of frenzyOnly and is therefore never
            // included.
            bool frenzyOnly = path.StartsWith("Skills/Rogue/Frenzy Claws/", StringComparison.Ordinal) &&
                              path != "Skills/Rogue/Frenzy Claws/Savage Rend Wound";
            bool notConverted = path == "Skills/Rogue/Quick Cut" ||
                                 path == "Skills/Rogue/Feint" ||
                                 path == "Skills/Rogue/Throat Jab" ||
                                 path == "Skills/Rogue/Caltrops";
            // Common attack and Rogue Training are kept for every specialization.
            if (common || rogue) return true;
            // Quick Cut is in both notConverted and the range group; this check wins. The
            // expression is true for VeilMaster and for no specialization, and false only for
            // FrenzyClaws.
            if (notConverted) return veil || (!veil && !frenzy);
            if (travellerAdvanceOnly) return veil || (!veil && !frenzy);
            // The remaining range paths, such as Quickstep, are kept only while unspecialized.
            if (alreadyResolvedTravellerRange) return !veil && !frenzy;
            if (veilOnly) return veil;
            return frenzyOnly && frenzy;
        }

        /// <summary>
        /// Scout filter: four fixed paths are always dropped, the Archer and Boltmaster folders
        /// need their specialization, Multi-Shot is dropped only for Boltmasters, and every other
        /// path is kept.
        /// </summary>
        public static bool IncludesScoutSkill(SpecializationId specialization, string path) {
            bool archer = specialization == SpecializationId.Archer;
            bool boltmaster = specialization == SpecializationId.Boltmaster;
            // Returns false for these four paths regardless of specialization.
            if (path == "Skills/Scout/Scout Training" ||
                path == "Skills/Scout/Fieldcraft" ||
                path == "Skills/Scout/Evasive Footing" ||
                path == "Skills/Scout/Snare Trap Slow") return false;
            if (path != null && path.StartsWith("Skills/Scout/Archer/", StringComparison.Ordinal)) return archer;
            if (path == "Skills/Scout/Multi-Shot") return !boltmaster;
            if (path != null && path.StartsWith("Skills/Scout/Boltmaster/", StringComparison.Ordinal)) return boltmaster;
            // Reached by any remaining path, including null, which the prefix checks above skip
            // because they test for null first.
            return true;
        }

        /// <summary>
        /// Acolyte filter: several status and shared paths are always dropped, Faith and Sacred
        /// Ward narrow by specialization, and priest and wardkeeper lists need their
        /// specialization.
        /// </summary>
        static bool ShouldIncludeAcolyteSkillPath(SpecializationId specialization, string path) {
            // Returns false for these paths before any specialization check.
            if (path == "Skills/Acolyte/Priest Silence Status" ||
                path == "Skills/Acolyte/Acolyte Major Exhaustion" ||
                path == "Skills/Acolyte/Godsend Blessing" ||
                path == "Skills/Shared/Heroic Fervor" ||
                path == "Skills/Shared/Major Exhaustion" ||
                path == "Skills/Acolyte/Radiant Burst Slow") return false;
            bool priest = specialization == SpecializationId.Priest;
            bool wardkeeper = specialization == SpecializationId.WardKeeper;
            // Faith is kept only while unspecialized; Sacred Ward is kept for everyone except Ward
            // Keepers.
            if (path == "Skills/Acolyte/Faith") return !priest && !wardkeeper;
            if (path == "Skills/Acolyte/Sacred Ward") return !wardkeeper;
            bool priestOnly = path == "Skills/Acolyte/Holy Spark" ||
                              path == "Skills/Acolyte/Divine Light" ||
                              path == "Skills/Acolyte/Radiant Prayer" ||
                              path == "Skills/Acolyte/Silence" ||
                              path == "Skills/Acolyte/Purify" ||
                              path == "Skills/Acolyte/Lightstep" ||
                              path == "Skills/Acolyte/Effigy" ||
                              path == "Skills/Acolyte/Effigy of Salvation" ||
                              path == "Skills/Acolyte/Divine Intervention";
            bool wardkeeperOnly = path == "Skills/Acolyte/Hammer Seal" ||
                                  path == "Skills/Acolyte/Runic Ward" ||
                                  path == "Skills/Acolyte/Ward Pulse" ||
                                  path == "Skills/Acolyte/Mirror Burst" ||
                                  path == "Skills/Acolyte/Rebuke" ||
                                  path == "Skills/Acolyte/Sigil Step" ||
                                  path == "Skills/Acolyte/Mirror Bastion" ||
                                  path == "Skills/Acolyte/Sanctuary";
            bool resolvedSharedBranch = path == "Skills/Acolyte/Godsend";
            if (priestOnly) return priest;
            if (wardkeeperOnly) return wardkeeper;
            // Godsend needs either specialization; any other unlisted Acolyte path is kept.
            return !resolvedSharedBranch || priest || wardkeeper;
        }

        // networkbehaviour ////////////////////////////////////////////////////
        public event Action<bool, string> OnAttributeAllocationResult;
        /// <summary>
        /// Validates and applies a client's point spend on the server. Inputs are summed as long so
        /// four large ints cannot wrap; any negative value, a zero total, death, or a total above
        /// strength.PointsSpendable() rejects the whole request. Example: 3+2+0+0 with 4 spendable
        /// is rejected, with 5 accepted.
        /// </summary>
        [Command]
        public void CmdAllocateAttributes(int strengthPoints, int agilityPoints, int intelligencePoints, int vitalityPoints)
        {
            long totalPoints = (long)strengthPoints + agilityPoints + intelligencePoints + vitalityPoints;
            if (strengthPoints < 0 || agilityPoints < 0 || intelligencePoints < 0 || vitalityPoints < 0 ||
                totalPoints <= 0 || health.current <= 0 || totalPoints > strength.PointsSpendable()) {
                TargetAttributeAllocationResult(connectionToClient, false, "Allocation rejected: points changed or are no longer available.");
                return;
            }
            // Applied only after every check passes, so a request is never partly spent.
            strength.value += strengthPoints;
            agility.value += agilityPoints;
            intelligence.value += intelligencePoints;
            vitality.value += vitalityPoints;
            TargetAttributeAllocationResult(connectionToClient, true, "Attributes applied.");
        }

        /// <summary>
        /// Runs on the client that sent the command, because the server passes that client's
        /// connection.
        /// </summary>
        [TargetRpc]
        void TargetAttributeAllocationResult(NetworkConnectionToClient target, bool accepted, string message) {
            OnAttributeAllocationResult?.Invoke(accepted, message);
        }

        /// <summary>
        /// Prefers the synced class id; while it is Unknown, the class comes from className, which
        /// is only set where className is.
        /// </summary>
        public PlayerBaseClass baseClass {
            get {
                PlayerBaseClass synced = (PlayerBaseClass)synchronizedBaseClassId;
                return synced == PlayerBaseClass.Unknown ? PlayerSpecializationCatalog.ResolveBaseClass(className) : synced;
            }
        }

        /// <summary>
        /// Resolves from className and stores the result for replication, so clients stop depending
        /// on their own copy of className.
        /// </summary>
        [Server]
        public void RefreshSpecializationBaseClass() {
            synchronizedBaseClassId = (int)PlayerSpecializationCatalog.ResolveBaseClass(className);
        }

        /// <summary>
        /// Any id that the catalog does not know reads as None, so callers never see an
        /// unrecognised specialization.
        /// </summary>
        public SpecializationId specialization {
            get {
                SpecializationId current = (SpecializationId)activeSpecializationId;
                return PlayerSpecializationCatalog.IsKnown(current) ? current : SpecializationId.None;
            }
        }

        /// <summary>
        /// Automatic attribute value for the current level. Unspecialized: level times the base
        /// template rate, e.g. level 10 with rate 2 gives 20. Specialized: the balance asset's
        /// definition at this level with 60 as the top level, or a legacy template scaled by
        /// level/60.
        /// </summary>
        public int GetAutomaticAttributeValue(PrimaryAttributeType attribute, int baseClassFallback) {
            int playerLevel = Mathf.Max(0, level.current);
            SpecializationAttributePreset baseTemplate = PlayerSpecializationCatalog.GetBaseTemplate(baseClass);
            // baseClassFallback replaces the template rate only when the base class is Unknown.
            int baseRate = baseClass == PlayerBaseClass.Unknown ? baseClassFallback : baseTemplate.Get(attribute);
            SpecializationId current = specialization;
            // A specialization not allowed for the base class is treated as no specialization.
            bool specialized = current != SpecializationId.None && PlayerSpecializationCatalog.IsAllowed(baseClass, current);
            if (!specialized) return playerLevel * baseRate;
            if (PlayerStatBalance.Instance != null && PlayerStatBalance.Instance.TryGetSpecializationAutomaticAttributes(current, out SpecializationAutomaticAttributeDefinition definition))
                return definition.GetAutomaticValueAtLevel(attribute, playerLevel, 60);
            // Compatibility for legacy scenes before balance assets are resolved.
            return Mathf.RoundToInt(PlayerSpecializationCatalog.GetLegacyTemplate(current).Get(attribute) * playerLevel / 60f);
        }

        /// <summary>
        /// Returns 1 with no balance asset or no definition for the specialization, so health is
        /// left unscaled.
        /// </summary>
        public float GetMaxHealthMultiplier() {
            if (PlayerStatBalance.Instance == null || !PlayerStatBalance.Instance.TryGetSpecializationAutomaticAttributes(specialization, out SpecializationAutomaticAttributeDefinition definition)) return 1f;
            return definition.maxHealthMultiplier;
        }

        /// <summary>
        /// Server wrapper: true exactly when GetSpecializationChangeDenial returns no message.
        /// </summary>
        [Server]
        public bool CanChangeSpecialization(SpecializationId requested) {
            return GetSpecializationChangeDenial(requested) == null;
        }

        /// <summary>
        /// Returns the first reason a switch is refused, or null when allowed. Availability is
        /// checked first; reselecting the current specialization is then allowed at any level, and
        /// only actual changes require level 10, being alive, IDLE or MOVING, and being out of
        /// combat.
        /// </summary>
        public string GetSpecializationChangeDenial(SpecializationId requested) {
            if (!PlayerSpecializationCatalog.IsKnown(requested) || !PlayerSpecializationCatalog.IsAllowed(baseClass, requested) || baseClass == PlayerBaseClass.Unknown) return "That specialization is not available.";
            if (requested == specialization) return null;
            if (requested != specialization && level.current < 10) return "You need to reach level 10 to change specialization.";
            if (health == null || health.current <= 0) return "You cannot change specialization while dead.";
            if (state != "IDLE" && state != "MOVING") return "You cannot change specialization right now.";
            // Combat here means a recorded combat time whose logout delay has not yet passed.
            if (lastCombatTime > 0 && NetworkTime.time < allowedLogoutTime) return "You cannot change specialization while in combat.";
            return null;
        }

        /// <summary>
        /// Client request by raw id; the denial is sent back as a chat message, and success sends
        /// an empty message with accepted set.
        /// </summary>
        [Command]
        public void CmdChangeSpecialization(int requestedSpecializationId) {
            SpecializationId requested = (SpecializationId)requestedSpecializationId;
            string denial = GetSpecializationChangeDenial(requested);
            if (denial != null) { TargetSpecializationChangeResult(false, denial); return; }
            if (!TryChangeSpecialization(requested)) TargetSpecializationChangeResult(false, "That specialization is not available."); else TargetSpecializationChangeResult(true, "");
        }

        /// <summary>
        /// On success the skill bar drops slots whose skills no longer resolve under the new
        /// specialization.
        /// </summary>
        [TargetRpc]
        void TargetSpecializationChangeResult(bool accepted, string message) {
            if (!string.IsNullOrEmpty(message) && chat != null) chat.AddMsgInfo(message);
            if (accepted) skillbar?.PruneUnresolvedSkillSlots();
        }

        /// <summary>
        /// Sets the specialization during character creation using the creation rules rather than
        /// the level and state checks, creates an empty preset for it unless one exists, and ends
        /// the legacy None allocation.
        /// </summary>
        [Server]
        public bool AssignCreationSpecialization(SpecializationId requested) {
            if (PlayerSpecializationCatalog.CreationDenial(baseClass, requested) != null) return false;
            activeSpecializationId = (int)requested;
            if (!manualSpecializationPresets.ContainsKey((int)requested)) manualSpecializationPresets[(int)requested] = default;
            legacyNoneManualAllocation = false;
            return true;
        }

        /// <summary>
        /// Switches specialization on the server: rechecks denial, remembers health and mana
        /// fractions, saves the outgoing manual points, loads the incoming preset, restores the
        /// fractions, then rebuilds skills and removes gear that no longer fits. Reselecting the
        /// current specialization returns true without changes.
        /// </summary>
        [Server]
        public bool TryChangeSpecialization(SpecializationId requested) {
            if (GetSpecializationChangeDenial(requested) != null) return false;
            if (requested == specialization) return true;

            // Fractions are captured before attributes change and restored afterwards, so a player
            // at 50% health stays at 50% of whatever the new maximum is.
            float previousHealthFraction = GetResourceFraction(health);
            float previousManaFraction = GetResourceFraction(mana);
            SpecializationAttributePreset currentManual = CaptureManualAttributes();
            // Saves the outgoing specialization's points, clamped to the level budget, before
            // activeSpecializationId changes.
            StoreCurrentManualAttributes();
            // One-time migration: when leaving None with legacy points and the target has no
            // preset yet, the unclamped current points become its preset instead of an empty one.
            if (specialization == SpecializationId.None && legacyNoneManualAllocation && requested != SpecializationId.None && !manualSpecializationPresets.ContainsKey((int)requested)) {
                manualSpecializationPresets[(int)requested] = currentManual;
                legacyNoneManualAllocation = false;
            }
            activeSpecializationId = (int)requested;
            // A specialization never used before gets an all-zero preset.
            ApplyManualAttributes(GetOrCreateManualPreset(requested));
            RestoreResourceFraction(health, previousHealthFraction);
            RestoreResourceFraction(mana, previousManaFraction);
            (skills as PlayerSkills)?.RebuildResolvedSkillTemplates();
            (equipment as PlayerEquipment)?.UnequipItemsIncompatibleWithIdentity();
            // Runs after skills and equipment have been updated for the new identity.
            WTSpecializationWeaponReadiness.AlignOwnedStarterGear(this);
            return true;
        }

        /// <summary>
        /// Zeroes the active specialization's manual preset and applies it while preserving the
        /// health and mana fractions, and ends the legacy None allocation.
        /// </summary>
        [Server]
        public void ResetCurrentSpecializationManualAttributes() {
            float previousHealthFraction = GetResourceFraction(health);
            float previousManaFraction = GetResourceFraction(mana);
            SpecializationAttributePreset preset = default;
            manualSpecializationPresets[(int)specialization] = preset;
            legacyNoneManualAllocation = false;
            ApplyManualAttributes(preset);
            RestoreResourceFraction(health, previousHealthFraction);
            RestoreResourceFraction(mana, previousManaFraction);
        }

        /// <summary>
        /// Willpower is captured as 0 because it is no longer a spendable attribute.
        /// </summary>
        SpecializationAttributePreset CaptureManualAttributes() => new SpecializationAttributePreset(strength.value, agility.value, intelligence.value, vitality.value, 0);

        /// <summary>
        /// Writes the four spendable attributes and forces willpower to 0 whatever the preset
        /// holds.
        /// </summary>
        void ApplyManualAttributes(SpecializationAttributePreset preset) {
            strength.value = preset.strength;
            agility.value = preset.agility;
            intelligence.value = preset.intelligence;
            vitality.value = preset.vitality;
            willpower.value = 0;
        }

        /// <summary>
        /// Returns the stored preset or stores and returns a zeroed one, so later saves include the
        /// specialization.
        /// </summary>
        SpecializationAttributePreset GetOrCreateManualPreset(SpecializationId requested) {
            int id = (int)requested;
            if (!manualSpecializationPresets.TryGetValue(id, out SpecializationAttributePreset preset)) { preset = default; manualSpecializationPresets[id] = preset; }
            return preset;
        }

        /// <summary>
        /// Stores the live attributes under the current specialization after clamping them to the
        /// level budget.
        /// </summary>
        void StoreCurrentManualAttributes() {
            manualSpecializationPresets[(int)specialization] = SanitizePreset(CaptureManualAttributes(), "current manual allocation");
        }

        /// <summary>
        /// Clamps a preset to level.current times SpendablePerLevel, spending that budget in the
        /// order strength, agility, intelligence, vitality. Example with a budget of 20: strength
        /// 15 and agility 10 become 15 and 5, and intelligence and vitality become 0. Willpower is
        /// always zeroed.
        /// </summary>
        SpecializationAttributePreset SanitizePreset(SpecializationAttributePreset value, string context) {
            int budget = Mathf.Max(0, level.current * PlayerAttribute.SpendablePerLevel);
            bool changed = false;
            value.strength = ClampPresetValue(value.strength, ref budget, ref changed);
            value.agility = ClampPresetValue(value.agility, ref budget, ref changed);
            value.intelligence = ClampPresetValue(value.intelligence, ref budget, ref changed);
            value.vitality = ClampPresetValue(value.vitality, ref budget, ref changed);
            // Willpower is no longer a player-spendable attribute and is intentionally
            // discarded from legacy rows instead of being granted as refund points.
            if (value.willpower != 0) changed = true;
            value.willpower = 0;
            // Logs once per call, and only if something was clamped or willpower was dropped.
            if (changed) Debug.LogWarning($"Sanitized invalid specialization {context} for {name}; manual points were clamped to the current level budget.");
            return value;
        }

        /// <summary>
        /// Clamps into 0..remaining, flags any change and deducts what was kept; negative inputs
        /// become 0 and use no budget.
        /// </summary>
        static int ClampPresetValue(int value, ref int remaining, ref bool changed) {
            int clamped = Mathf.Clamp(value, 0, remaining);
            if (clamped != value) changed = true;
            remaining -= clamped;
            return clamped;
        }

        /// <summary>
        /// Current over max as a 0..1 fraction; a non-positive current or max gives 0. Example: 75
        /// of 300 gives 0.25.
        /// </summary>
        static float GetResourceFraction(Energy energy) => energy.current <= 0 || energy.max <= 0 ? 0 : Mathf.Clamp01(energy.current / (float)energy.max);

        /// <summary>
        /// A fraction of 0 empties the pool; any positive fraction keeps at least 1 point. Example:
        /// 0.001 of max 300 rounds to 0 and is raised to 1; 0.5 of 300 gives 150.
        /// </summary>
        static void RestoreResourceFraction(Energy energy, float fraction) {
            if (fraction <= 0 || energy.max <= 0) { energy.current = 0; return; }
            energy.current = Mathf.Clamp(Mathf.RoundToInt(fraction * energy.max), 1, energy.max);
        }

        /// <summary>
        /// Rebuilds presets from persisted rows: unknown or disallowed specializations are skipped,
        /// every preset is sanitized, and the first row marked active wins. The active preset is
        /// then applied, zeros when the active specialization has no row, or the sanitized live
        /// points when nothing is active.
        /// </summary>
        internal void LoadSpecializationPresets(List<PlayerSpecializationPersistenceRow> rows) {
            manualSpecializationPresets.Clear();
            legacyNoneManualAllocation = true;
            SpecializationId active = SpecializationId.None;
            bool activeFound = false;
            foreach (PlayerSpecializationPersistenceRow row in rows) {
                SpecializationId id = (SpecializationId)row.specialization;
                // A skipped row cannot become active, so an invalid active row leaves the player
                // unspecialized.
                if (!PlayerSpecializationCatalog.IsKnown(id) || !PlayerSpecializationCatalog.IsAllowed(baseClass, id)) {
                    Debug.LogWarning($"Skipped invalid specialization {row.specialization} for {name}."); continue;
                }
                SpecializationAttributePreset preset = SanitizePreset(new SpecializationAttributePreset(row.strength, row.agility, row.intelligence, row.vitality, row.willpower), $"persisted preset {row.specialization}");
                manualSpecializationPresets[(int)id] = preset;
                // Later rows also marked active are logged and ignored.
                if (row.active && !activeFound) { active = id; activeFound = true; }
                else if (row.active) Debug.LogWarning($"Multiple active specializations found for {name}; using {active}.");
            }
            activeSpecializationId = (int)active;
            // A stored row for None means that allocation was already saved, so the legacy
            // migration no longer applies.
            if (manualSpecializationPresets.ContainsKey((int)SpecializationId.None)) legacyNoneManualAllocation = false;
            if (manualSpecializationPresets.TryGetValue((int)active, out SpecializationAttributePreset activePreset)) ApplyManualAttributes(activePreset);
            else if (active != SpecializationId.None) ApplyManualAttributes(default);
            else ApplyManualAttributes(SanitizePreset(CaptureManualAttributes(), "legacy None allocation"));
        }

        /// <summary>
        /// Snapshots the live points into the current preset first, so the saved active row matches
        /// the character's attributes, then emits one row per valid stored specialization.
        /// </summary>
        internal List<PlayerSpecializationPersistenceRow> BuildSpecializationPersistenceRows() {
            StoreCurrentManualAttributes();
            List<PlayerSpecializationPersistenceRow> rows = new List<PlayerSpecializationPersistenceRow>();
            foreach (KeyValuePair<int, SpecializationAttributePreset> pair in manualSpecializationPresets) {
                SpecializationId id = (SpecializationId)pair.Key;
                // Presets for specializations the catalog rejects for this class are left out of
                // the saved rows.
                if (!PlayerSpecializationCatalog.IsKnown(id) || !PlayerSpecializationCatalog.IsAllowed(baseClass, id)) continue;
                SpecializationAttributePreset preset = pair.Value;
                rows.Add(new PlayerSpecializationPersistenceRow { specialization = pair.Key, strength = preset.strength, agility = preset.agility, intelligence = preset.intelligence, vitality = preset.vitality, willpower = preset.willpower, active = pair.Key == activeSpecializationId });
            }
            return rows;
        }

        // duels ///////////////////////////////////////////////////////////////
        public static event Action<string> onLocalDuelMessage;

        public WTDuelPresentation DuelPresentation => duelPresentation;
        public uint DuelOpponentNetId => duelOpponentNetId;
        public string DuelOpponentName => duelOpponentName;
        public double DuelCountdownEnd => duelCountdownEnd;
        public bool InActiveDuel => duelPresentation == WTDuelPresentation.Active;

        /// <summary>
        /// Records duel state and opponent; a null opponent, or one without a network identity,
        /// stores net id 0 and an empty name. Any state other than Countdown clears the countdown
        /// end.
        /// </summary>
        [Server]
        public void ServerSetDuelPresentation(WTDuelPresentation state, Player opponent) {
            duelPresentation = state;
            duelOpponentNetId = opponent != null && opponent.netIdentity != null ? opponent.netIdentity.netId : 0;
            duelOpponentName = opponent != null ? opponent.name : "";
            if (state != WTDuelPresentation.Countdown) duelCountdownEnd = 0;
        }

        [Server]
        public void ServerSetDuelCountdownEnd(double value) {
            duelCountdownEnd = value;
        }

        /// <summary>
        /// Duel commands forward the caller to WTDuelManager, which owns request, response and
        /// cancellation handling.
        /// </summary>
        [Command]
        public void CmdRequestDuel(uint targetNetId) { ElriTec.WTDuelManager.Request(this, targetNetId); }

        [Command]
        public void CmdRespondToDuel(bool accept) { ElriTec.WTDuelManager.Respond(this, accept); }

        [Command]
        public void CmdCancelDuel() { ElriTec.WTDuelManager.CancelFor(this, "Duel forfeited."); }

        [TargetRpc]
        public void TargetRpcDuelMessage(NetworkConnectionToClient connection, string message) { onLocalDuelMessage?.Invoke(message); }

        /// <summary>
        /// On the server, any trigger entry that leaves the player in a safe zone cancels a running
        /// duel.
        /// </summary>
        protected override void OnTriggerEnter(Collider col)
        {
            base.OnTriggerEnter(col);
            if (NetworkServer.active && inSafeZone)
                ElriTec.WTDuelManager.CancelFor(this, "Duel cancelled: safe zone entered.");
        }

        // ground targeting ////////////////////////////////////////////////////
        public void SetClientGroundPoint(int skillIndex, Vector3 point) {
            // Records a client ground point for one skill index, replacing any earlier point.
            hasClientGroundPoint = true;
            clientGroundSkillIndex = skillIndex;
            clientGroundPoint = point;
        }

        public void ClearClientGroundPoint() {
            hasClientGroundPoint = false;
            clientGroundSkillIndex = -1;
            clientGroundPoint = Vector3.zero;
        }

        /// <summary>
        /// A stored point only counts for the skill index it was set for.
        /// </summary>
        public bool HasClientGroundPoint(int skillIndex) {
            return hasClientGroundPoint && clientGroundSkillIndex == skillIndex;
        }

        public bool TryGetClientGroundPoint(int skillIndex, out Vector3 point) {
            if (HasClientGroundPoint(skillIndex)) {
                point = clientGroundPoint;
                return true;
            }

            point = default;
            return false;
        }

        /// <summary>
        /// Copies the client point for this skill into the pending slots, or clears them, so a
        /// queued skill keeps its own point.
        /// </summary>
        public void CopyClientGroundPointToPending(int skillIndex) {
            if (TryGetClientGroundPoint(skillIndex, out Vector3 point)) {
                pendingSkillHasGroundPoint = true;
                pendingSkillGroundPoint = point;
            } else {
                pendingSkillHasGroundPoint = false;
                pendingSkillGroundPoint = Vector3.zero;
            }
        }

        /// <summary>
        /// Reverse of CopyClientGroundPointToPending: restores the pending point for the skill
        /// index, or clears the client point when none was pending.
        /// </summary>
        public void RestorePendingGroundPointToClient(int skillIndex) {
            if (pendingSkillHasGroundPoint)
                SetClientGroundPoint(skillIndex, pendingSkillGroundPoint);
            else
                ClearClientGroundPoint();
        }

        /// <summary>
        /// Stores the server-side point used when the cast resolves.
        /// </summary>
        [Server]
        public void SetServerGroundPoint(int skillIndex, Vector3 point) {
            hasServerGroundPoint = true;
            serverGroundSkillIndex = skillIndex;
            serverGroundPoint = point;
        }

        public void ClearServerGroundPoint() {
            hasServerGroundPoint = false;
            serverGroundSkillIndex = -1;
            serverGroundPoint = Vector3.zero;
        }

        /// <summary>
        /// On an active server the server point wins; otherwise the client point is returned
        /// regardless of which skill index it was set for.
        /// </summary>
        public bool TryGetGroundPoint(out Vector3 point) {
            if (NetworkServerActive() && hasServerGroundPoint) {
                point = serverGroundPoint;
                return true;
            }

            if (hasClientGroundPoint) {
                point = clientGroundPoint;
                return true;
            }

            point = default;
            return false;
        }

        /// <summary>
        /// Returns and clears the server point, so a second call in the same cast finds nothing.
        /// </summary>
        public bool TryTakeServerGroundPoint(out Vector3 point) {
            if (hasServerGroundPoint) {
                point = serverGroundPoint;
                ClearServerGroundPoint();
                return true;
            }

            point = default;
            return false;
        }

        /// <summary>
        /// Leaves pendingDestination and pendingDestinationValid unchanged.
        /// </summary>
        public void ClearPendingSkill() {
            pendingSkill = -1;
            pendingSkillIntentNetId = 0;
            pendingSkillHasGroundPoint = false;
            pendingSkillGroundPoint = Vector3.zero;
        }

        /// <summary>
        /// Wipes the client, server and pending ground points together, as done on death.
        /// </summary>
        public void ClearGroundCastingState() {
            ClearClientGroundPoint();
            ClearServerGroundPoint();
            pendingSkillHasGroundPoint = false;
            pendingSkillGroundPoint = Vector3.zero;
        }

        static bool NetworkServerActive() => NetworkServer.active;

        /// <summary>
        /// Local combat-log events raised by the matching target RPCs below, carrying the server
        /// time of each hit.
        /// </summary>
        public static event Action<string, int, string, double> onLocalPersonalDpsHit;
        public static event Action<string, int, string, double> onLocalPersonalHpsHit;
        public static event Action<string, int, bool, double> onLocalPersonalDamageTaken;

        [TargetRpc]
        public void TargetPersonalDpsHit(string skill, int damage, string victim, double serverTime) {
            onLocalPersonalDpsHit?.Invoke(skill, damage, victim, serverTime);
        }

        [TargetRpc]
        public void TargetPersonalHpsHit(string skill, int restored, string target, double serverTime) {
            onLocalPersonalHpsHit?.Invoke(skill, restored, target, serverTime);
        }

        [TargetRpc]
        public void TargetPersonalDamageTaken(string source, int damage, bool blocked, double serverTime) {
            onLocalPersonalDamageTaken?.Invoke(source, damage, blocked, serverTime);
        }

        /// <summary>
        /// Both values replicate; the position hook ignores changes while inactive, and the active
        /// hook shows the visual at the synced position.
        /// </summary>
        [Server]
        public void SetPriestEffigyVisual(bool active, Vector3 position) {
            priestEffigyVisualPosition = position;
            priestEffigyVisualActive = active;
        }

        /// <summary>
        /// Flashes at the synced effigy position only while the effigy is marked active on this
        /// client.
        /// </summary>
        [ClientRpc]
        public void RpcPriestEffigyPulseFlash() {
            if (!priestEffigyVisualActive) return;
            WTHealImpactVfx.PlayAt(priestEffigyVisualPosition, 0.55f, null);
        }

        /// <summary>
        /// Moves the client effigy visual, unless the catalog visual is in use, in which case the
        /// component visual is hidden instead.
        /// </summary>
        void OnPriestEffigyPositionChanged(Vector3 _, Vector3 position) {
            if (!isClient || !priestEffigyVisualActive) return;
            PriestEffigyClientVisual phase1 = GetComponent<PriestEffigyClientVisual>();
            if (UsePhase1EffigyVisual()) { phase1?.Hide(); return; }
            GetOrAddPriestEffigyVisual().Show(position);
        }

        /// <summary>
        /// Activation shows the component visual unless the catalog visual is in use; deactivation
        /// hides the existing component only.
        /// </summary>
        void OnPriestEffigyActiveChanged(bool _, bool active) {
            if (!isClient) return;
            PriestEffigyClientVisual phase1 = GetComponent<PriestEffigyClientVisual>();
            if (active) { if (UsePhase1EffigyVisual()) { phase1?.Hide(); return; } GetOrAddPriestEffigyVisual().Show(priestEffigyVisualPosition); return; }
            phase1?.Hide();
        }

        /// <summary>
        /// Loads the VFX catalog from Resources on each call and returns true only if it has a
        /// field named batchBEffigy that currently holds a GameObject.
        /// </summary>
        static bool UsePhase1EffigyVisual() {
            var catalog = Resources.Load<ScriptableObject>("VFX/WTAlphaBuiltVfxCatalog");
            FieldInfo field = catalog != null ? catalog.GetType().GetField("batchBEffigy") : null;
            return field != null && field.GetValue(catalog) is GameObject;
        }

        /// <summary>
        /// Reuses an existing visual component or adds one on first use.
        /// </summary>
        PriestEffigyClientVisual GetOrAddPriestEffigyVisual() {
            PriestEffigyClientVisual visual = GetComponent<PriestEffigyClientVisual>();
            return visual != null ? visual : gameObject.AddComponent<PriestEffigyClientVisual>();
        }

        /// <summary>
        /// Same pattern as the effigy visual, with a full-size flash in the pulse RPC below.
        /// </summary>
        [Server]
        public void SetPriestSalvationVisual(bool active, Vector3 position) {
            priestSalvationVisualPosition = position;
            priestSalvationVisualActive = active;
        }

        [ClientRpc]
        public void RpcPriestSalvationPulseFlash() {
            if (!priestSalvationVisualActive) return;
            WTHealImpactVfx.PlayAt(priestSalvationVisualPosition, 1f, null);
        }

        void OnPriestSalvationPositionChanged(Vector3 _, Vector3 position) {
            if (!isClient || !priestSalvationVisualActive) return;
            PriestSalvationClientVisual phase1 = GetComponent<PriestSalvationClientVisual>();
            if (UsePhase1SalvationVisual()) { phase1?.Hide(); return; }
            GetOrAddPriestSalvationVisual().Show(position);
        }

        void OnPriestSalvationActiveChanged(bool _, bool active) {
            if (!isClient) return;
            PriestSalvationClientVisual phase1 = GetComponent<PriestSalvationClientVisual>();
            if (active) { if (UsePhase1SalvationVisual()) { phase1?.Hide(); return; } GetOrAddPriestSalvationVisual().Show(priestSalvationVisualPosition); return; }
            phase1?.Hide();
        }

        /// <summary>
        /// Reads the same catalog field, batchBEffigy, as UsePhase1EffigyVisual.
        /// </summary>
        static bool UsePhase1SalvationVisual() {
            var catalog = Resources.Load<ScriptableObject>("VFX/WTAlphaBuiltVfxCatalog");
            FieldInfo field = catalog != null ? catalog.GetType().GetField("batchBEffigy") : null;
            return field != null && field.GetValue(catalog) is GameObject;
        }

        PriestSalvationClientVisual GetOrAddPriestSalvationVisual() {
            PriestSalvationClientVisual visual = GetComponent<PriestSalvationClientVisual>();
            return visual != null ? visual : gameObject.AddComponent<PriestSalvationClientVisual>();
        }

        /// <summary>
        /// Membership is a count, so overlapping zones keep the player inside until the last one is
        /// exited.
        /// </summary>
        public bool InPvPZone => pvpZoneCount > 0;
        public int PvPZoneCount => pvpZoneCount;
        public bool LastDamageFromPlayer => lastDamageFromPlayer;

        /// <summary>
        /// The level cap is applied before base startup, and zone membership is computed once the
        /// entity has started.
        /// </summary>
        public override void OnStartServer() {
            ApplyLevelCap();
            base.OnStartServer();
            ServerRefreshPvPZoneMembership();
        }

        /// <summary>
        /// Null zones and repeated entries are ignored; a new zone cancels any running duel.
        /// </summary>
        public void ServerEnterPvPZone(ElriTec.WTPvPZone zone) {
            if (zone == null || !pvpZones.Add(zone)) return;
            pvpZoneCount = pvpZones.Count;
            if (pvpZoneCount > 0) ElriTec.WTDuelManager.CancelFor(this, "Duel cancelled: PvP zone entered.");
        }

        /// <summary>
        /// Only a zone that was actually in the set changes the count.
        /// </summary>
        public void ServerExitPvPZone(ElriTec.WTPvPZone zone) {
            if (zone == null || !pvpZones.Remove(zone)) return;
            pvpZoneCount = pvpZones.Count;
        }

        /// <summary>
        /// Recomputes membership from geometry: destroyed zones are dropped, every active zone is
        /// tested against the collider centre, or the transform position without a collider, and a
        /// duel is cancelled when inside any zone.
        /// </summary>
        public void ServerRefreshPvPZoneMembership() {
            pvpZones.RemoveWhere(zone => zone == null);
            ElriTec.WTPvPZone[] allZones = FindObjectsByType<ElriTec.WTPvPZone>(FindObjectsInactive.Exclude);
            Vector3 testPoint = collider != null ? collider.bounds.center : transform.position;
            for (int i = 0; i < allZones.Length; ++i) {
                ElriTec.WTPvPZone zone = allZones[i];
                if (zone != null && zone.ContainsWorldPoint(testPoint)) pvpZones.Add(zone);
                else pvpZones.Remove(zone);
            }
            pvpZoneCount = pvpZones.Count;
            if (pvpZoneCount > 0) ElriTec.WTDuelManager.CancelFor(this, "Duel cancelled: PvP zone entered.");
        }

        /// <summary>
        /// Overwrites the flag on each hit, so it reflects the latest damage source; a pet or
        /// summon counts as a player if WTPvPRules resolves an owning player.
        /// </summary>
        public void NoteDamageSource(Entity attacker) {
            lastDamageFromPlayer = ElriTec.WTPvPRules.ResolveOwningPlayer(attacker) != null;
        }

        /// <summary>
        /// Can only raise the flag, never clear it.
        /// </summary>
        public void PreservePlayerDamageOrigin(bool fromPlayer) {
            if (fromPlayer) lastDamageFromPlayer = true;
        }

        public void ClearLastPlayerDamageSource() => lastDamageFromPlayer = false;

        /// <summary>
        /// Stores the trap position and active flag for the hooks below.
        /// </summary>
        [Server]
        public void SetScoutSnareTrapVisual(bool active, Vector3 position) {
            scoutSnareTrapPosition = position;
            scoutSnareTrapActive = active;
        }

        /// <summary>
        /// Both hooks pass the Snare Trap skill's ground prop prefab, which may be null, to the
        /// visual.
        /// </summary>
        void OnScoutSnareTrapPositionChanged(Vector3 _, Vector3 position) {
            if (!isClient || !scoutSnareTrapActive) return;
            ScoutSnareTrapClientVisual phase1 = GetComponent<ScoutSnareTrapClientVisual>();
            if (UsePhase1TrapVisual()) { phase1?.Hide(); return; }
            GetOrAddScoutSnareTrapVisual().Show(position, ScoutSnareTrapPrefab());
        }

        void OnScoutSnareTrapActiveChanged(bool _, bool active) {
            if (!isClient) return;
            if (active) { if (UsePhase1TrapVisual()) { GetComponent<ScoutSnareTrapClientVisual>()?.Hide(); return; } GetOrAddScoutSnareTrapVisual().Show(scoutSnareTrapPosition, ScoutSnareTrapPrefab()); return; }
            GetComponent<ScoutSnareTrapClientVisual>()?.Hide();
        }

        /// <summary>
        /// True only when the catalog's batchBCaltrops field holds a GameObject.
        /// </summary>
        static bool UsePhase1TrapVisual() {
            var catalog = Resources.Load<ScriptableObject>("VFX/WTAlphaBuiltVfxCatalog");
            FieldInfo field = catalog != null ? catalog.GetType().GetField("batchBCaltrops") : null;
            return field != null && field.GetValue(catalog) is GameObject;
        }

        /// <summary>
        /// Looks up the skill by name; a missing skill or missing data gives null.
        /// </summary>
        GameObject ScoutSnareTrapPrefab() {
            int skillIndex = skills != null ? skills.GetSkillIndexByName("Snare Trap") : -1;
            return skillIndex >= 0 && skills.skills[skillIndex].data != null ? skills.skills[skillIndex].data.GroundProp : null;
        }

        ScoutSnareTrapClientVisual GetOrAddScoutSnareTrapVisual() {
            ScoutSnareTrapClientVisual visual = GetComponent<ScoutSnareTrapClientVisual>();
            return visual != null ? visual : gameObject.AddComponent<ScoutSnareTrapClientVisual>();
        }

        public int SyncedArcaneStrain => wtArcaneStrain;
        public int SyncedArcaneStrainCap => wtArcaneStrainCap;

        /// <summary>
        /// Negative inputs clamp to 0. With no strain left the end and duration are zeroed, e.g.
        /// remaining 0 with end 50 stores end 0, which hides the status.
        /// </summary>
        [Server]
        public void ServerSetArcaneStrainPresentation(int remaining, int cap, double end, float duration) {
            wtArcaneStrain = Mathf.Max(0, remaining);
            wtArcaneStrainCap = Mathf.Max(0, cap);
            wtArcaneStrainEnd = remaining > 0 ? end : 0;
            wtArcaneStrainDuration = remaining > 0 ? duration : 0f;
        }

        /// <summary>
        /// Adds an arcane strain entry describing the target, using the target player's synced
        /// fields rather than this player's. Nothing is added for non-players, dead targets, a null
        /// or full list, or when strain has ended or is zero.
        /// </summary>
        public void CollectTargetStatuses(Entity target, List<TargetStatusDisplay> statuses, int maximumCount) {
            if (target is not Player targetPlayer || targetPlayer.health == null || targetPlayer.health.current <= 0) return;
            if (statuses == null || statuses.Count >= maximumCount) return;
            if (NetworkTime.time >= targetPlayer.wtArcaneStrainEnd || targetPlayer.wtArcaneStrain <= 0) return;
            if (arcaneStrainIcon == null) {
                var seal = Resources.Load<ScriptableSkill>("Skills/Acolyte/Hammer Seal");
                arcaneStrainIcon = seal != null ? seal.image : null;
            }
            // Example: strain 3 with cap 5 shows "3 / 5"; with cap 0 it shows just "3".
            string magnitude = targetPlayer.wtArcaneStrainCap > 0
                ? targetPlayer.wtArcaneStrain + " / " + targetPlayer.wtArcaneStrainCap
                : targetPlayer.wtArcaneStrain.ToString();
            statuses.Add(new TargetStatusDisplay(arcaneStrainIcon, "<b>ARCANE STRAIN: " + magnitude + "</b>\n\nAlready-resolved damage waiting to repay.",
                targetPlayer.wtArcaneStrainEnd, targetPlayer.wtArcaneStrainDuration, 0, TargetStatusPolarity.Negative));
        }

        /// <summary>
        /// Same entry as CollectTargetStatuses, built from this player's own synced strain fields.
        /// </summary>
        public void CollectLocalPlayerStatuses(List<TargetStatusDisplay> statuses, int maximumCount) {
            if (health == null || health.current <= 0) return;
            if (statuses == null || statuses.Count >= maximumCount) return;
            if (NetworkTime.time >= wtArcaneStrainEnd || wtArcaneStrain <= 0) return;
            if (arcaneStrainIcon == null) {
                var seal = Resources.Load<ScriptableSkill>("Skills/Acolyte/Hammer Seal");
                arcaneStrainIcon = seal != null ? seal.image : null;
            }
            string magnitude = wtArcaneStrainCap > 0
                ? wtArcaneStrain + " / " + wtArcaneStrainCap
                : wtArcaneStrain.ToString();
            statuses.Add(new TargetStatusDisplay(arcaneStrainIcon, "<b>ARCANE STRAIN: " + magnitude + "</b>\n\nAlready-resolved damage waiting to repay.",
                wtArcaneStrainEnd, wtArcaneStrainDuration, 0, TargetStatusPolarity.Negative));
        }

        /// <summary>
        /// Scans all MonoBehaviours on this object each call and returns the first implementing the
        /// appearance backend, or null.
        /// </summary>
        IPlayerAppearanceBackend AppearanceBackend() {
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>()) {
                if (behaviour is IPlayerAppearanceBackend backend) return backend;
            }
            return null;
        }

        /// <summary>
        /// Shorter overload that keeps the current race, demon skin and horn fields.
        /// </summary>
        public void ApplyAppearanceVisuals(int skinIndex, int hairStyle, int facialHair, int hairColor, int eyeColor, float scale) {
            ApplyAppearanceVisuals(skinIndex, hairStyle, facialHair, hairColor, eyeColor, scale, race, demonSkinIndex, hornStyleIndex, hornLayout);
        }

        /// <summary>
        /// Applies race-specific appearance first, then scale, skin, hair colour, hair style,
        /// facial hair and eyes; does nothing without a backend.
        /// </summary>
        public void ApplyAppearanceVisuals(int skinIndex, int hairStyle, int facialHair, int hairColor, int eyeColor, float scale, int raceIndex, int demonSkin, int hornStyle, int hornLayoutIndex) {
            IPlayerAppearanceBackend backend = AppearanceBackend();
            if (backend == null) return;
            backend.SetDemonkinAppearance(raceIndex, demonSkin, hornStyle, hornLayoutIndex);
            backend.SetBodyScale(scale);
            backend.SetSkinTone(skinIndex);
            backend.SetHairColor(hairColor);
            backend.SetHairStyle(hairStyle);
            backend.SetFacialHair(facialHair);
            backend.SetEyeColor(eyeColor);
        }

        /// <summary>
        /// Shorter overload that keeps the current race and horn fields.
        /// </summary>
        public void SetPersistedAppearance(int genderIndex, int skinIndex, int hairStyle, int facialHair, int hairColor, int eyeColor, float scale) {
            SetPersistedAppearance(genderIndex, skinIndex, hairStyle, facialHair, hairColor, eyeColor, scale, race, demonSkinIndex, hornStyleIndex, hornLayout);
        }

        /// <summary>
        /// Server-side setter for saved appearance. Gender is normalized and race fields sanitized
        /// as a group; without a backend the other indices fall back to the field defaults while
        /// the scale is still normalized, otherwise visuals are applied and negative indices are
        /// raised to 0.
        /// </summary>
        public void SetPersistedAppearance(int genderIndex, int skinIndex, int hairStyle, int facialHair, int hairColor, int eyeColor, float scale, int raceIndex, int demonSkin, int hornStyle, int hornLayoutIndex) {
            gender = PlayerAppearanceDefaults.NormalizeGender(genderIndex);
            int sanitizedRace = raceIndex;
            int sanitizedSkin = demonSkin;
            int sanitizedHorn = hornStyle;
            int sanitizedLayout = hornLayoutIndex;
            // A rejected combination resets all four race fields to 0 rather than keeping part of
            // it.
            if (!DemonkinAppearanceRules.TrySanitize(ref sanitizedRace, ref sanitizedSkin, ref sanitizedHorn, ref sanitizedLayout)) {
                sanitizedRace = 0;
                sanitizedSkin = 0;
                sanitizedHorn = 0;
                sanitizedLayout = 0;
            }
            race = sanitizedRace;
            demonSkinIndex = sanitizedSkin;
            hornStyleIndex = sanitizedHorn;
            hornLayout = sanitizedLayout;
            IPlayerAppearanceBackend backend = AppearanceBackend();
            // These literals match the field initializers, so the stored values return to the
            // defaults.
            if (backend == null) {
                skinToneIndex = 3;
                hairStyleIndex = 1;
                facialHairIndex = 0;
                hairColorIndex = 1;
                eyeColorIndex = 0;
                bodyScale = PlayerAppearanceDefaults.NormalizeBodyScale(scale);
                return;
            }
            // Visuals are applied with the raw indices, while the stored indices below are clamped
            // to zero or more.
            ApplyAppearanceVisuals(skinIndex, hairStyle, facialHair, hairColor, eyeColor, scale, race, demonSkinIndex, hornStyleIndex, hornLayout);
            skinToneIndex = Mathf.Max(0, skinIndex);
            hairStyleIndex = Mathf.Max(0, hairStyle);
            facialHairIndex = Mathf.Max(0, facialHair);
            hairColorIndex = Mathf.Max(0, hairColor);
            eyeColorIndex = Mathf.Max(0, eyeColor);
            bodyScale = PlayerAppearanceDefaults.NormalizeBodyScale(scale);
        }

        /// <summary>
        /// Reapplies every stored appearance field at once, so each hook redraws the full look.
        /// </summary>
        void ApplyPersistedAppearance() {
            ApplyAppearanceVisuals(skinToneIndex, hairStyleIndex, facialHairIndex, hairColorIndex, eyeColorIndex, bodyScale, race, demonSkinIndex, hornStyleIndex, hornLayout);
        }

        /// <summary>
        /// All appearance hooks ignore the old and new values and reapply from the fields.
        /// </summary>
        void OnSkinToneIndexChanged(int _, int __) {
            ApplyPersistedAppearance();
        }

        void OnGenderChanged(int _, int __) {
            ApplyPersistedAppearance();
        }

        void OnHairStyleIndexChanged(int _, int __) {
            ApplyPersistedAppearance();
        }

        void OnFacialHairIndexChanged(int _, int __) {
            ApplyPersistedAppearance();
        }

        void OnHairColorIndexChanged(int _, int __) {
            ApplyPersistedAppearance();
        }

        void OnEyeColorIndexChanged(int _, int __) {
            ApplyPersistedAppearance();
        }

        void OnBodyScaleChanged(float _, float __) {
            ApplyPersistedAppearance();
        }

        void OnRaceChanged(int _, int __) => ApplyPersistedAppearance();
        void OnDemonSkinIndexChanged(int _, int __) => ApplyPersistedAppearance();
        void OnHornStyleIndexChanged(int _, int __) => ApplyPersistedAppearance();
        void OnHornLayoutChanged(int _, int __) => ApplyPersistedAppearance();

        /// <summary>
        /// Applies appearance when the client spawns, since hooks only run on later changes.
        /// </summary>
        public override void OnStartClient() {
            base.OnStartClient();
            ApplyPersistedAppearance();
        }

        // helper function so we can call IsGameMaster in Skill.cs without
        // creating a circular dependency
        public bool IsGameMaster {
            // The server asks the database on every read, so frequent callers pay a lookup each
            // time.
            get {
                // server: look it up in the database
                // client: use the synced isGameMaster value
                if (NetworkServer.active) {
                    return Database.singleton != null && Database.singleton.IsAccountGameMaster(account);
                }
                return isGameMaster;
            }
        }

        /// <summary>
        /// An active mount with health above 0 supplies the speed; otherwise the Entity base speed
        /// applies.
        /// </summary>
        public override float speed {
            get {
                // use mounted speed or base speed
                return mountControl.activeMount != null && mountControl.activeMount.health.current > 0
                    ? mountControl.activeMount.speed
                    : base.speed;
            }
        }

        /// <summary>
        /// True while a non-blank parameter has an end time still in the future.
        /// </summary>
        [Client]
        bool IsSkillAnimationPresentationActive() {
            return !string.IsNullOrWhiteSpace(activeSkillAnimationParameter) &&
                   NetworkTime.time < activeSkillAnimationEndTime;
        }

        /// <summary>
        /// Opens a presentation window of at least the given length, clamped to 0 or more, and
        /// makes this parameter the active one.
        /// </summary>
        [Client]
        public void PlaySkillAnimation(string parameter, float minimumDuration) {
            if (string.IsNullOrWhiteSpace(parameter)) return;
            double end = NetworkTime.time + Mathf.Max(0, minimumDuration);
            skillAnimationEndTimes[parameter] = end;
            activeSkillAnimationParameter = parameter;
            activeSkillAnimationEndTime = end;
        }

        /// <summary>
        /// Picks the animation parameter, falling back to the skill name, and a duration that is
        /// the larger of the presentation length and the level-1 cast time. A clip presentation is
        /// tried first, then the animation bridge, and only then the bool window.
        /// </summary>
        [Client]
        public void PlaySkillAnimation(ScriptableSkill skill) {
            if (skill == null) return;
            string parameter = string.IsNullOrWhiteSpace(skill.animationParameter) ? skill.name : skill.animationParameter;
            float duration = Mathf.Max(skill.animationPresentationDuration, skill.castTime.Get(1));
            var holsterPresentation = GetComponent<WTWeaponHolsterPresentation>();
            holsterPresentation?.ClientNotifySkill(skill);
            // A weapon-specific cast clip owns the character. Retain the generic
            // bool path only for skills that have not yet been moved to a clip graph.
            if (WTSkillClipPresentation.TryPlayOn(this, skill, duration)) return;
            // A bridge that accepts the request handles presentation, and no bool window is
            // opened.
            var bridge = GetComponent<WTPlayerAnimationBridge>();
            if (bridge != null && bridge.TryRequestSkillPresentation(skill, parameter, duration)) return;
            PlaySkillAnimation(parameter, duration);
        }

        /// <summary>The earliest NetworkTime.time at which the player may log out after combat.</summary>
        public double allowedLogoutTime { get { return lastCombatTime + ((NetworkManagerMMO)NetworkManager.singleton).combatLogoutDelay; } }

        /// <summary>Seconds of combat-logout protection remaining, or 0.</summary>
        public double remainingLogoutTime { get { return NetworkTime.time < allowedLogoutTime ? allowedLogoutTime - NetworkTime.time : 0; } }

        /// <summary>
        /// Clears the approach intent and, unless told otherwise, tells the holster presentation
        /// the auto-attack intent was cancelled.
        /// </summary>
        [Client]
        public void ClearSkillApproach(bool releaseDrawnWeaponHold = true) {
            useSkillWhenCloser = -1;
            useSkillWhenCloserIntentNetId = 0;
            if (releaseDrawnWeaponHold)
                GetComponent<WTWeaponHolsterPresentation>()?.NotifyAutoAttackIntentCancelled();
        }

        /// <summary>
        /// Applied in Awake and again in OnStartServer.
        /// </summary>
        void Awake() {
            ApplyLevelCap();
        }

        /// <summary>
        /// Caps level at 60 and pulls any higher current level down to 60; does nothing without a
        /// Level component.
        /// </summary>
        void ApplyLevelCap() {
            if (level == null) return;
            level.max = 60;
            if (level.current > 60) level.current = 60;
        }

        // local authority client sets global Player.localPlayer variable
        public override void OnStartLocalPlayer() {
            // Also points the minimap camera's CopyPosition at this transform, if both exist.
            localPlayer = this;

            // set camera target
            GameObject minimapCamera = GameObject.FindWithTag("MinimapCamera");
            CopyPosition copy = minimapCamera != null ? minimapCamera.GetComponent<CopyPosition>() : null;
            if (copy != null) copy.target = transform;
        }

        // Start is called before OnStartLocalPlayer/OnStartClient
        protected override void Start() {
            // only if network started already
            if (isServer || isClient) {
                // call Entity Start function
                base.Start();

                // add to cache (not everyone has all players in cache)
                onlinePlayers[name] = this;
            }
        }

        /// <summary>
        /// Drives animators on clients each frame from replicated state, since animator parameters
        /// are not synced here.
        /// </summary>
        void LateUpdate() {
            // on client, update animators locally from synced variables
            if (isClient) {
                // During a normal-attack cast the attack speed is cast duration over weapon
                // interval, e.g. 1.5 s cast with a 1.0 s interval gives 1.5; otherwise it stays 1.
                float attackSpeed = 1f;
                if (state == "CASTING" && skills.currentSkill == 0 && skills.skills.Count > 0) {
                    float attackInterval = equipment.GetEquippedWeaponAttackInterval();
                    if (attackInterval > 0f)
                        attackSpeed = skills.skills[0].totalCastDuration / attackInterval;
                }
                // Every active animator with a controller among the children is updated, including
                // mount animators.
                foreach (Animator anim in GetComponentsInChildren<Animator>()) {
                    if (!anim.isActiveAndEnabled || anim.runtimeAnimatorController == null) continue;
                    WTPlayerAnimationBridge bridge = anim.GetComponent<WTPlayerAnimationBridge>();
                    // Animators with an enabled bridge skip these generic state bools, but skill
                    // bools below are still applied.
                    if (bridge == null || !bridge.isActiveAndEnabled) {
                        anim.SetBool("MOVING", movement.IsMoving() && !mountControl.IsMounted());
                        anim.SetBool("CASTING", state == "CASTING" || IsSkillAnimationPresentationActive());
                        anim.SetFloat("NORMAL_ATTACK_SPEED", attackSpeed);
                        anim.SetBool("STUNNED", state == "STUNNED");
                        anim.SetBool("MOUNTED", mountControl.IsMounted());
                        anim.SetBool("DEAD", state == "DEAD");
                    }
                    ApplySkillPresentationBools(anim);
                }
            }
        }

        /// <summary>
        /// For every bool parameter that matches a learned active skill, sets it true while that
        /// skill is casting or inside its presentation window. While a presentation window runs,
        /// only the active parameter may be true; parameters matching no skill are left untouched.
        /// </summary>
        void ApplySkillPresentationBools(Animator anim) {
            if (anim == null || skills == null) return;
            bool presentationActive = IsSkillAnimationPresentationActive();
            foreach (AnimatorControllerParameter parameter in anim.parameters) {
                if (parameter.type != AnimatorControllerParameterType.Bool) continue;
                bool found = false;
                bool playing = false;
                foreach (Skill skill in skills.skills) {
                    // Unlearned skills and passive skills never drive animator bools.
                    if (skill.level <= 0 || skill.data is PassiveSkill) continue;
                    string animationParameter = string.IsNullOrWhiteSpace(skill.data.animationParameter) ? skill.name : skill.data.animationParameter;
                    if (animationParameter != parameter.name) continue;
                    found = true;
                    // Active from either the remaining cast time or a still-running window for
                    // this parameter.
                    bool active = skill.CastTimeRemaining() > 0f ||
                                  (skillAnimationEndTimes.TryGetValue(animationParameter, out double end) && NetworkTime.time < end);
                    if (presentationActive && animationParameter != activeSkillAnimationParameter) active = false;
                    if (active) playing = true;
                }
                // Several skills may share a parameter; it is true if any of them is playing.
                if (found) anim.SetBool(parameter.name, playing);
            }
        }

        /// <summary>
        /// Runs for previews too, so the cache is cleaned before the spawned check.
        /// </summary>
        void OnDestroy() {
            // remove from cache, but only if it's still this player
            if (onlinePlayers.TryGetValue(name, out Player player) && player == this)
                onlinePlayers.Remove(name);

            // do nothing if not spawned (=for character selection previews)
            if (!isServer && !isClient) return;

            // Clears the global only when this was the local player.
            if (isLocalPlayer)
                localPlayer = null;
        }

        // finite state machine events /////////////////////////////////////////
        bool EventDied() {
            // Exactly 0 health counts as dead.
            return health.current == 0;
        }

        bool EventTargetDisappeared() {
            return target == null;
        }

        bool EventTargetDied() {
            return target != null && target.health.current == 0;
        }

        /// <summary>
        /// A skill request is any in-range current skill index.
        /// </summary>
        bool EventSkillRequest() {
            return 0 <= skills.currentSkill && skills.currentSkill < skills.skills.Count;
        }

        /// <summary>
        /// The current skill has finished once its cast time remaining is exactly 0.
        /// </summary>
        bool EventSkillFinished() {
            return 0 <= skills.currentSkill && skills.currentSkill < skills.skills.Count &&
                   skills.skills[skills.currentSkill].CastTimeRemaining() == 0;
        }

        bool EventMoveStart() {
            return state != "MOVING" && movement.IsMoving();
        }

        bool EventMoveEnd() {
            return state == "MOVING" && !movement.IsMoving();
        }

        /// <summary>
        /// Trading starts only when both players have requested each other.
        /// </summary>
        bool EventTradeStarted() {
            // did someone request a trade? and did we request a trade with him too?
            Player player = trading.FindPlayerFromInvitation();
            return player != null && player.trading.requestFrom == name;
        }

        bool EventTradeDone() {
            // trade canceled or finished?
            return state == "TRADING" && trading.requestFrom == "";
        }

        /// <summary>
        /// Reading the flag consumes it, so each crafting request starts crafting once.
        /// </summary>
        bool EventCraftingStarted() {
            bool result = crafting.requestPending;
            crafting.requestPending = false;
            return result;
        }

        bool EventCraftingDone() {
            return state == "CRAFTING" && NetworkTime.time > crafting.endTime;
        }

        /// <summary>
        /// Stunned until the current network time passes stunTimeEnd.
        /// </summary>
        bool EventStunned() {
            return NetworkTime.time <= stunTimeEnd;
        }

        // commands ////////////////////////////////////////////////////////////
        [Command]
        public void CmdRespawn() {
            // Queued and consumed by EventRespawn in the next DEAD update; repeated calls before
            // then collapse into one.
            cmdEvents.Add("Respawn");
        }

        bool EventRespawn() {
            // Remove returns true only if the flag was queued, so the check also consumes it.
            return cmdEvents.Remove("Respawn");
        }

        [Command]
        public void CmdCancelAction() {
            cmdEvents.Add("CancelAction");
        }

        bool EventCancelAction() {
            return cmdEvents.Remove("CancelAction");
        }

        // finite state machine - server ///////////////////////////////////////
        [Server]
        string UpdateServer_IDLE() {
            // events sorted by priority (e.g. target doesn't matter if we died)
            if (EventDied()) {
                // IDLE checks run in priority order and the first match decides the next state.
                return "DEAD";
            }
            // Movement is reset on entering STUNNED so the player stops in place.
            if (EventStunned()) {
                movement.Reset();
                return "STUNNED";
            }
            // From IDLE, cancelling only clears the target.
            if (EventCancelAction()) {
                // the only thing that we can cancel is the target
                target = null;
                return "IDLE";
            }
            if (EventTradeStarted()) {
                // cancel casting (if any), set target, go to trading
                skills.CancelCast(true);
                target = trading.FindPlayerFromInvitation();
                return "TRADING";
            }
            if (EventCraftingStarted()) {
                // cancel casting (if any), go to crafting
                skills.CancelCast(true);
                return "CRAFTING";
            }
            if (EventMoveStart()) {
                // cancel casting (if any)
                skills.CancelCast(true);
                return "MOVING";
            }
            // Skill requests are ignored while mounted, leaving currentSkill set.
            if (EventSkillRequest() && !mountControl.IsMounted()) {
                // Index 0 starts the auto-attack intent instead of a cast, and the request is
                // cleared so the player stays IDLE.
                if (skills.currentSkill == 0) {
                    (skills as PlayerSkills)?.ServerBeginAutoAttackIntent();
                    skills.currentSkill = -1;
                    return "IDLE";
                }
                Skill skill = skills.skills[skills.currentSkill];
                // The displayed target is stored as nextTarget so that UseNextTargetIfAny applies
                // it once the cast ends.
                nextTarget = DisplayedTarget;
                // Self, target and distance checks must all pass before casting starts; any
                // failure drops the request, the queued target and the skill intent.
                if (skills.CastCheckSelf(skill, true) && skills.CastCheckTarget(skill) && skills.CastCheckDistance(skill, out Vector3 destination)) {
                    // start casting and cancel movement in any case
                    movement.Reset();
                    skills.StartCast(skill);
                    return "CASTING";
                }
                // checks failed. reset the attempted current skill
                skills.currentSkill = -1;
                nextTarget = null;
                ClearSkillIntent();
                return "IDLE";
            }
            if (EventSkillFinished()) {} // don't care
            if (EventMoveEnd()) {} // don't care
            if (EventTradeDone()) {} // don't care
            if (EventCraftingDone()) {} // don't care
            if (EventRespawn()) {} // don't care
            if (EventTargetDied()) {} // don't care
            if (EventTargetDisappeared()) {} // don't care

            return "IDLE"; // nothing interesting happened
        }

        /// <summary>
        /// MOVING handles the same priority order as IDLE, with move end checked before cancel.
        /// </summary>
        [Server]
        string UpdateServer_MOVING() {
            // events sorted by priority (e.g. target doesn't matter if we died)
            if (EventDied()) {
                return "DEAD";
            }
            if (EventStunned()) {
                movement.Reset();
                return "STUNNED";
            }
            // Stopping returns to IDLE; a skill requested while moving is handled by the IDLE
            // update that follows.
            if (EventMoveEnd()) {
                // finished moving. do whatever we did before.
                return "IDLE";
            }
            if (EventCancelAction()) {
                skills.CancelCast(true);
                return "IDLE";
            }
            if (EventTradeStarted()) {
                // cancel casting (if any), stop moving, set target, go to trading
                skills.CancelCast(true);
                movement.Reset();
                target = trading.FindPlayerFromInvitation();
                return "TRADING";
            }
            if (EventCraftingStarted()) {
                // cancel casting (if any), stop moving, go to crafting
                skills.CancelCast(true);
                movement.Reset();
                return "CRAFTING";
            }
            // If a cast check fails here, currentSkill stays set and the request is checked again
            // on the next update.
            if (EventSkillRequest() && !mountControl.IsMounted()) {
                if (skills.currentSkill == 0) {
                    (skills as PlayerSkills)?.ServerBeginAutoAttackIntent();
                    skills.currentSkill = -1;
                    return "MOVING";
                }
                Skill skill = skills.skills[skills.currentSkill];
                if (skills.CastCheckSelf(skill, true) && skills.CastCheckTarget(skill) && skills.CastCheckDistance(skill, out Vector3 destination)) {
                    skills.StartCast(skill);
                    return "CASTING";
                }
            }
            if (EventMoveStart()) {} // don't care
            if (EventSkillFinished()) {} // don't care
            if (EventTradeDone()) {} // don't care
            if (EventCraftingDone()) {} // don't care
            if (EventRespawn()) {} // don't care
            if (EventTargetDied()) {} // don't care
            if (EventTargetDisappeared()) {} // don't care

            return "MOVING"; // nothing interesting happened
        }

        /// <summary>
        /// Applies a target chosen during a cast and clears the queue.
        /// </summary>
        void UseNextTargetIfAny() {
            // use next target if the user tried to target another while casting
            if (nextTarget != null) {
                target = nextTarget;
                nextTarget = null;
            }
        }

        /// <summary>
        /// CASTING checks death first, then advances any rest channel, then checks rest breaks,
        /// stuns, cancels, trades, an invalid skill index, target loss, and finally cast
        /// completion.
        /// </summary>
        [Server]
        string UpdateServer_CASTING() {
            // events sorted by priority (e.g. target doesn't matter if we died)
            if (EventDied()) {
                // On death a running rest channel is stopped and the skill intent is cleared
                // before moving to DEAD.
                GetComponent<ElriTec.RestChannel>()?.Stop(this);
                ClearSkillIntent();
                UseNextTargetIfAny();
                return "DEAD";
            }
            // A rest channel advances on each CASTING update while it is the current skill;
            // completion advances it once more below.
            if (skills.currentSkill >= 0 && skills.currentSkill < skills.skills.Count) {
                Skill current = skills.skills[skills.currentSkill];
                if (current.data != null && current.data.IsRestChannel)
                    ElriTec.RestCast.Advance(this, false);
            }
            // A broken rest cast cancels the cast and may restore a skill to resume from IDLE.
            if (ElriTec.RestCast.ShouldBreak(this, out int resumeSkill)) {
                skills.CancelCast(true);
                if (resumeSkill >= 0) skills.currentSkill = resumeSkill;
                return "IDLE";
            }
            // The rest channel stops on stun; the current skill is kept only when
            // continueCastAfterStunned is set.
            if (EventStunned()) {
                GetComponent<ElriTec.RestChannel>()?.Stop(this);
                // cancel cast & movement
                // (only clear current skill if we don't continue cast after stunned)
                skills.CancelCast(!continueCastAfterStunned);
                if (!continueCastAfterStunned) ClearSkillIntent();
                movement.Reset();
                return "STUNNED";
            }
            if (EventMoveStart()) {} // don't care
            if (EventCancelAction()) {
                // cancel casting
                skills.CancelCast(true);
                ClearSkillIntent();
                UseNextTargetIfAny();
                return "IDLE";
            }
            if (EventTradeStarted()) {
                // cancel casting (if any), stop moving, set target, go to trading
                skills.CancelCast(true);
                movement.Reset();
                ClearSkillIntent();
                target = trading.FindPlayerFromInvitation();
                nextTarget = null;
                return "TRADING";
            }
            // An out-of-range skill index ends the cast without finishing it.
            if (skills.currentSkill < 0 || skills.currentSkill >= skills.skills.Count) {
                ClearSkillIntent();
                UseNextTargetIfAny();
                return "IDLE";
            }
            // Target loss or death cancels only skills marked cancelCastIfTargetDied; other skills
            // keep casting.
            if (EventTargetDisappeared() && skills.skills[skills.currentSkill].cancelCastIfTargetDied) {
                skills.CancelCast(true);
                ClearSkillIntent();
                UseNextTargetIfAny();
                return "IDLE";
            }
            if (EventTargetDied() && skills.skills[skills.currentSkill].cancelCastIfTargetDied) {
                skills.CancelCast(true);
                ClearSkillIntent();
                UseNextTargetIfAny();
                return "IDLE";
            }
            // Finishing applies the skill, clears the request and intent, and applies any queued
            // target.
            if (EventSkillFinished()) {
                Skill current = skills.skills[skills.currentSkill];
                if (current.data != null && current.data.IsRestChannel)
                    ElriTec.RestCast.Advance(this, true);
                // finished casting. apply the skill on the target.
                skills.FinishCast(skills.skills[skills.currentSkill]);
                skills.currentSkill = -1;
                ClearSkillIntent();
                UseNextTargetIfAny();
                return "IDLE";
            }
            if (EventMoveEnd()) {} // don't care
            if (EventTradeDone()) {} // don't care
            if (EventCraftingStarted()) {} // don't care
            if (EventCraftingDone()) {} // don't care
            if (EventRespawn()) {} // don't care
            if (EventSkillRequest()) {} // don't care

            return "CASTING"; // nothing interesting happened
        }

        /// <summary>
        /// Stays stunned while the stun lasts, then returns to IDLE so new events are handled
        /// there.
        /// </summary>
        [Server]
        string UpdateServer_STUNNED() {
            // events sorted by priority (e.g. target doesn't matter if we died)
            if (EventDied()) {
                return "DEAD";
            }
            if (EventStunned()) {
                return "STUNNED";
            }

            // go back to idle if we aren't stunned anymore and process all new
            // events there too
            return "IDLE";
        }

        /// <summary>
        /// Every exit from TRADING runs trading.Cleanup so the trade never outlives the state.
        /// </summary>
        [Server]
        string UpdateServer_TRADING() {
            // events sorted by priority (e.g. target doesn't matter if we died)
            if (EventDied()) {
                // we died, stop trading. other guy will receive targetdied event.
                trading.Cleanup();
                return "DEAD";
            }
            if (EventStunned()) {
                // stop trading
                skills.CancelCast(true);
                movement.Reset();
                trading.Cleanup();
                return "STUNNED";
            }
            // Movement is refused while trading by resetting it and staying in TRADING.
            if (EventMoveStart()) {
                // reject movement while trading
                movement.Reset();
                return "TRADING";
            }
            if (EventCancelAction()) {
                // stop trading
                trading.Cleanup();
                return "IDLE";
            }
            if (EventTargetDisappeared()) {
                // target disconnected, stop trading
                trading.Cleanup();
                return "IDLE";
            }
            if (EventTargetDied()) {
                // target died, stop trading
                trading.Cleanup();
                return "IDLE";
            }
            if (EventTradeDone()) {
                // someone canceled or we finished the trade. stop trading
                trading.Cleanup();
                return "IDLE";
            }
            if (EventMoveEnd()) {} // don't care
            if (EventSkillFinished()) {} // don't care
            if (EventCraftingStarted()) {} // don't care
            if (EventCraftingDone()) {} // don't care
            if (EventRespawn()) {} // don't care
            if (EventTradeStarted()) {} // don't care
            if (EventSkillRequest()) {} // don't care

            return "TRADING"; // nothing interesting happened
        }

        /// <summary>
        /// Crafting cannot be cancelled; it ends on death, stun or when the end time passes.
        /// </summary>
        [Server]
        string UpdateServer_CRAFTING() {
            // events sorted by priority (e.g. target doesn't matter if we died)
            if (EventDied()) {
                return "DEAD";
            }
            if (EventStunned()) {
                movement.Reset();
                return "STUNNED";
            }
            if (EventMoveStart()) {
                // reject movement while crafting
                movement.Reset();
                return "CRAFTING";
            }
            // Completion runs the craft and returns to IDLE.
            if (EventCraftingDone()) {
                // finish crafting
                crafting.Craft();
                return "IDLE";
            }
            if (EventCancelAction()) {} // don't care. user pressed craft, we craft.
            if (EventTargetDisappeared()) {} // don't care
            if (EventTargetDied()) {} // don't care
            if (EventMoveEnd()) {} // don't care
            if (EventSkillFinished()) {} // don't care
            if (EventRespawn()) {} // don't care
            if (EventTradeStarted()) {} // don't care
            if (EventTradeDone()) {} // don't care
            if (EventCraftingStarted()) {} // don't care
            if (EventSkillRequest()) {} // don't care

            return "CRAFTING"; // nothing interesting happened
        }

        /// <summary>
        /// Only a queued respawn leaves DEAD.
        /// </summary>
        [Server]
        string UpdateServer_DEAD() {
            // events sorted by priority (e.g. target doesn't matter if we died)
            if (EventRespawn()) {
                // revive to closest spawn, with 50% health, then go to idle
                Transform start = NetworkManagerMMO.GetNearestStartPosition(transform.position);
                // The player is moved to the start position nearest the body, revived at half
                // health, has the player-damage flag cleared, and zone membership is recomputed at
                // the new position before the respawn event is raised.
                movement.Warp(start.position);
                Revive(0.5f);
                ClearLastPlayerDamageSource();
                ServerRefreshPvPZoneMembership();
                if (NetworkServer.active)
                    WTGameplayPresentationEvents.RaisePlayerRespawned(this);
                return "IDLE";
            }
            if (EventMoveStart()) {
                // this should never happen, rubberband should prevent from moving
                // while dead.
                Debug.LogWarning("Player " + name + " moved while dead. This should not happen.");
                return "DEAD";
            }
            if (EventMoveEnd()) {} // don't care
            if (EventSkillFinished()) {} // don't care
            if (EventDied()) {} // don't care
            if (EventCancelAction()) {} // don't care
            if (EventTradeStarted()) {} // don't care
            if (EventTradeDone()) {} // don't care
            if (EventCraftingStarted()) {} // don't care
            if (EventCraftingDone()) {} // don't care
            if (EventTargetDisappeared()) {} // don't care
            if (EventTargetDied()) {} // don't care
            if (EventSkillRequest()) {} // don't care

            return "DEAD"; // nothing interesting happened
        }

        /// <summary>
        /// Dispatches to the handler for the current state; an unknown state is logged and reset to
        /// IDLE.
        /// </summary>
        [Server]
        protected override string UpdateServer() {
            if (state == "IDLE")     return UpdateServer_IDLE();
            if (state == "MOVING")   return UpdateServer_MOVING();
            if (state == "CASTING")  return UpdateServer_CASTING();
            if (state == "STUNNED")  return UpdateServer_STUNNED();
            if (state == "TRADING")  return UpdateServer_TRADING();
            if (state == "CRAFTING") return UpdateServer_CRAFTING();
            if (state == "DEAD")     return UpdateServer_DEAD();
            Debug.LogError("invalid state:" + state);
            return "IDLE";
        }

        // finite state machine - client ///////////////////////////////////////
        [Client]
        protected override void UpdateClient()
        {
            // Local input: the cancel key is offered to UICancelRouter first, and the command is
            // sent only if the UI does not handle it.
            if (state == "IDLE" || state == "MOVING")
            {
                // on the local player? then check input
                if (isLocalPlayer && Input.GetKeyDown(cancelActionKey))
                {
                    if (UICancelRouter.TryHandleCustomCancel())
                        return;
                    // Before the server is asked to cancel, local movement and any pending
                    // approach are dropped here.
                    movement.Reset();
                    ClearSkillApproach();
                    CmdCancelAction();
                }
            }
            else if (state == "CASTING")
            {
                // look at target while casting
                if (target && movement.DoCombatLookAt())
                    movement.LookAtY(target.transform.position);

                // on the local player? then check input
                if (isLocalPlayer)
                {
                    // reset movement while casting skills that don't allow it
                    if (0 <= skills.currentSkill && skills.currentSkill < skills.skills.Count && !skills.skills[skills.currentSkill].allowMovement)
                        movement.Reset();

                    // cancel button pressed?
                    if (Input.GetKeyDown(cancelActionKey))
                    {
                        if (UICancelRouter.TryHandleCustomCancel())
                            return;
                        CmdCancelAction();
                    }
                }
            }
            else if (state == "STUNNED")
            {
                // on the local player? then check input
                if (isLocalPlayer)
                {
                    // A stunned local player cannot move, so movement is reset every frame.
                    movement.Reset();

                    // cancel button pressed?
                    if (Input.GetKeyDown(cancelActionKey))
                    {
                        if (UICancelRouter.TryHandleCustomCancel())
                            return;
                        CmdCancelAction();
                    }
                }
            }
            // these states don't need any special attention on the client yet,
            // but let's keep it here for completeness' sake
            else if (state == "TRADING")
            {

            }
            else if (state == "CRAFTING")
            {

            }
            else if (state == "DEAD")
            {

            }
            else Debug.LogError("invalid state:" + state);
        }

        // overlays ////////////////////////////////////////////////////////////
        protected override void UpdateOverlays() {
            // The name colour priority is murderer, then offender, then party member of the local
            // player, then default; colours change only once a local player exists.
            base.UpdateOverlays();

            if (nameOverlay != null) {
                nameOverlay.text = name;

                // find local player (null while in character selection)
                if (localPlayer != null) {
                    // note: murderer has higher priority (a player can be a murderer
                    // and an offender at the same time)
                    if (IsMurderer())
                        nameOverlay.color = nameOverlayMurdererColor;
                    else if (IsOffender())
                        nameOverlay.color = nameOverlayOffenderColor;
                    // member of the same party
                    else if (localPlayer.party.InParty() && localPlayer.party.party.Contains(name))
                        nameOverlay.color = nameOverlayPartyColor;
                    // otherwise default
                    else
                        nameOverlay.color = nameOverlayDefaultColor;
                }

                // Ensures the overhead display exists whenever a name overlay is present.
                ElriTec.WTPlayerOverhead.Ensure(this);
            }
        }

        // skill finished event & pending actions //////////////////////////////
        [Client]
        public void OnSkillCastFinished(Skill skill) {
            // Runs only for the local player and resolves the pending queue once a cast ends.
            if (!isLocalPlayer) return;

            // Snapshots and clears the queue; a valid destination then wins and the pending skill
            // is dropped, otherwise the pending skill, its target and ground point are put back to
            // be retried.
            int skillIndex = pendingSkill;
            uint intentNetId = pendingSkillIntentNetId;
            bool hasGroundPoint = pendingSkillHasGroundPoint;
            Vector3 groundPoint = pendingSkillGroundPoint;
            Vector3 destination = pendingDestination;
            bool destinationValid = pendingDestinationValid;

            pendingSkill = -1;
            pendingSkillIntentNetId = 0;
            pendingSkillHasGroundPoint = false;
            pendingDestinationValid = false;

            // a pending destination wins over a pending skill
            if (destinationValid) {
                movement.Navigate(destination, 0);
                return;
            }

            if (skillIndex != -1) {
                pendingSkill = skillIndex;
                pendingSkillIntentNetId = intentNetId;
                pendingSkillHasGroundPoint = hasGroundPoint;
                pendingSkillGroundPoint = groundPoint;
            }
        }

        // combat //////////////////////////////////////////////////////////////
        [Server]
        public void OnDamageDealtTo(Entity victim) {
            // Legal open-world PvP sets no flags; otherwise hitting an innocent player, or a pet
            // whose owner is innocent, makes the attacker an offender unless already a murderer.
            if (ElriTec.WTPvPRules.IsLegalOpenWorldPlayerCombat(this, victim)) return;

            // attacked an innocent player
            if (victim is Player player && player.IsInnocent()) {
                // start offender if not a murderer yet
                if (!IsMurderer()) StartOffender();
            }
            // attacked a pet with an innocent owner
            else if (victim is Pet pet && pet.owner.IsInnocent() && !IsMurderer()) {
                StartOffender();
            }
        }

        [Server]
        public void OnKilledEnemy(Entity victim) {
            // Monster rewards and racial kill credit are handled before and regardless of the PvP
            // checks below.
            if (victim is Monster monster) {
                WTMonsterRewardRules.AwardKillRewards(this, monster);
                ElriTec.RacialAbilityRules.OnMonsterKillCredit(this, monster);
            }

            // Killing an innocent player, or a pet whose owner is innocent, outside legal PvP
            // makes the killer a murderer.
            if (ElriTec.WTPvPRules.IsLegalOpenWorldPlayerCombat(this, victim)) return;

            // killed an innocent player
            if (victim is Player player && player.IsInnocent()) {
                StartMurderer();
            }
            // killed a pet with an innocent owner
            else if (victim is Pet pet && pet.owner.IsInnocent()) {
                StartMurderer();
            }
        }

        // aggro ///////////////////////////////////////////////////////////////
        [ServerCallback]
        public override void OnAggro(Entity entity) {
            // forward to pet if it's supposed to defend us
            base.OnAggro(entity);
            // An active pet that defends its owner receives the same aggro.
            if (petControl.activePet != null && petControl.activePet.defendOwner)
                petControl.activePet.OnAggro(entity);
        }

        // rest channel ////////////////////////////////////////////////////////
        public bool IsRestCastActive() {
            // True only while the current skill is a rest channel with cast time remaining.
            if (skills == null) return false;
            int current = skills.currentSkill;
            if (current < 0 || current >= skills.skills.Count) return false;
            Skill skill = skills.skills[current];
            return skill.data != null && skill.data.IsRestChannel && skill.CastTimeRemaining() > 0f;
        }

        /// <summary>
        /// Watches movement input during a rest cast and requests one cancel; a host cancels
        /// directly, a client sends CmdRestMoveCancel.
        /// </summary>
        public void NoteRestMoveIntent(Vector2 input, bool jump) {
            if (!IsRestCastActive()) {
                restMoveCancelNotified = false;
                return;
            }
            // Input is ignored while a UI field is active, unless hotkeys are allowed to move the
            // character anyway.
            if (UIUtils.AnyInputActive() && !UIUtils.AllowMovementDespiteHotkeys()) return;
            // A squared magnitude of 0.04 is a stick magnitude of 0.2, so smaller inputs without a
            // jump are ignored.
            if (!jump && input.sqrMagnitude < 0.04f) return;
            if (restMoveCancelNotified) return;
            restMoveCancelNotified = true;
            if (isServer) {
                ElriTec.RestCast.RequestMoveCancel(this);
                return;
            }
            CmdRestMoveCancel();
        }

        [Command]
        public void CmdRestMoveCancel() {
            ElriTec.RestCast.RequestMoveCancel(this);
        }

        // movement ////////////////////////////////////////////////////////////
        public bool IsMovementAllowed() {
            // Casting allows movement only for skills marked allowMovement; chat typing blocks
            // movement only for the local player, taking autorun into account.
            bool castingWithMovement = state == "CASTING" && skills.currentSkill != -1 && skills.skills[skills.currentSkill].allowMovement;
            bool chatFocused = UIChat.singleton != null && UIChat.singleton.IsMessageFieldFocused();
            bool autorun = PlayerCharacterControllerMovement.autorunForward != null && PlayerCharacterControllerMovement.autorunForward();
            bool typingBlocks = isLocalPlayer && WTChatAutorun.TypingBlocksMovement(UIUtils.AnyInputActive(), UIUtils.AllowMovementDespiteHotkeys(), chatFocused, autorun);
            return WTChatAutorun.MovementStateAllows(state, castingWithMovement) && !typingBlocks;
        }

        // death ///////////////////////////////////////////////////////////////
        [Server]
        public override void OnDeath() {
            // The durability penalty applies only when the last damage was not from a player.
            base.OnDeath();

            if (!LastDamageFromPlayer)
                (equipment as PlayerEquipment)?.ApplyDeathDurabilityPenalty();

            // Ground targeting is cleared, and a host's local targeting controller is cancelled
            // too.
            ClearGroundCastingState();
            if (isLocalPlayer)
                WTGroundTargetingController.CancelLocal();

            // reset movement
            movement.Reset();
        }

        // item cooldowns //////////////////////////////////////////////////////
        // get remaining item cooldown, or 0 if none
        public float GetItemCooldown(string cooldownCategory) {
            // Example: an end time of 105 at time 100 leaves 5 seconds; at time 106 or for an
            // unknown category the result is 0.
            if (itemCooldowns.TryGetValue(cooldownCategory, out double cooldownEnd))
                return NetworkTime.time >= cooldownEnd ? 0 : (float)(cooldownEnd - NetworkTime.time);
            return 0;
        }

        // reset item cooldown
        public void SetItemCooldown(string cooldownCategory, float cooldown) {
            // Stores an absolute end time, overwriting any running cooldown in the category.
            itemCooldowns[cooldownCategory] = NetworkTime.time + cooldown;
        }

        // attack //////////////////////////////////////////////////////////////
        public override bool CanAttack(Entity entity) {
            // A strikable training target is allowed before the base checks run; healing training
            // targets are never attackable.
            if (WTTrainingTargetRules.IsAttackableTrainingTarget(entity) && WTTrainingTargetRules.CanStrikeTrainingTarget(this, entity)) return true;
            if (WTTrainingTargetRules.IsHealingTrainingTarget(entity)) return false;
            if (!base.CanAttack(entity)) return false;
            if (entity is Monster) return true;
            if (entity is Player player) return ElriTec.WTPvPRules.PlayersMayFight(this, player);
            // Own pet and own mount are never valid targets; other summons follow the PvP summon
            // rules, and anything not listed is refused.
            if (entity is Pet pet && pet != petControl.activePet) return ElriTec.WTPvPRules.MayAttackSummon(this, pet);
            return entity is Mount mount && mount != mountControl.activeMount && ElriTec.WTPvPRules.MayAttackSummon(this, mount);
        }

        // pvp murder system ///////////////////////////////////////////////////
        public bool IsOffender() {
            // Offender and murderer status are buff presences, so they end when the buffs expire.
            return offenderBuff != null && skills.GetBuffIndexByName(offenderBuff.name) != -1;
        }

        public bool IsMurderer() {
            return murdererBuff != null && skills.GetBuffIndexByName(murdererBuff.name) != -1;
        }

        /// <summary>
        /// Innocent means neither status buff is present.
        /// </summary>
        public bool IsInnocent() {
            return !IsOffender() && !IsMurderer();
        }

        public void StartOffender() {
            // Adds or refreshes the level-1 status buff; without a configured buff nothing
            // happens.
            if (offenderBuff != null) skills.AddOrRefreshBuff(new Buff(offenderBuff, 1));
        }

        public void StartMurderer() {
            if (murdererBuff != null) skills.AddOrRefreshBuff(new Buff(murdererBuff, 1));
        }

        // selection handling //////////////////////////////////////////////////
        [Command]
        public void CmdSetTarget(NetworkIdentity ni) {
            // validate
            if (state == "IDLE" || state == "MOVING" || state == "STUNNED" || state == "CASTING") {
                // Ignored in TRADING, CRAFTING and DEAD. A null identity clears the target, the
                // queued target and the skill intent.
                if (ni == null) {
                    ClearSkillIntent();
                    SetTarget(null);
                    nextTarget = null;
                    return;
                }

                // can directly change it, or change it after casting?
                Entity entity = ni.GetComponent<Entity>();
                // While casting the choice is queued and applied when the cast ends.
                if (state == "CASTING") {
                    nextTarget = entity;
                    return;
                }
                SetTarget(entity);
            }
        }

        // interaction /////////////////////////////////////////////////////////
        protected override void OnInteract() {
            // not local player and attackable? then attack with the basic skill
            if (this != localPlayer && localPlayer.CanAttack(this) && localPlayer.skills.skills.Count > 0)
                ((PlayerSkills)localPlayer.skills).TryUse(0, false);
        }

        // return rune /////////////////////////////////////////////////////////
        [Server]
        public void WTBeginReturnRunePresentation(double startedAt, double endsAt) {
            // A window with no positive length clears the presentation instead of showing it.
            if (endsAt <= startedAt) {
                WTClearReturnRunePresentation();
                return;
            }
            wtReturnRuneChannelStartedAt = startedAt;
            wtReturnRuneChannelEndsAt = endsAt;
            wtReturnRuneChannelActive = true;
        }

        [Server]
        public void WTClearReturnRunePresentation() {
            // Only the flag is cleared; the start and end times are left as they were.
            wtReturnRuneChannelActive = false;
        }

        [Server]
        public void WTNotifyReturnRuneOutcome(bool completed) {
            // Sends the outcome only when a client connection exists.
            if (connectionToClient != null)
                TargetReturnRuneOutcome(connectionToClient, completed);
        }

        [TargetRpc]
        void TargetReturnRuneOutcome(NetworkConnectionToClient connection, bool completed) {
            // The result is shown only on the local player's cast bar.
            if (isLocalPlayer)
                UICastBar.ShowReturnRuneOutcome(completed);
        }

        /// <summary>
        /// Example: start 10, end 14, now 12 gives normalized 0.5 and 2 seconds remaining; inactive
        /// or empty windows return false with zeros.
        /// </summary>
        public bool WTTryGetReturnRuneProgress(out float normalized, out float secondsRemaining) {
            normalized = 0f;
            secondsRemaining = 0f;
            if (!wtReturnRuneChannelActive || wtReturnRuneChannelEndsAt <= wtReturnRuneChannelStartedAt)
                return false;
            double now = NetworkTime.time;
            double duration = wtReturnRuneChannelEndsAt - wtReturnRuneChannelStartedAt;
            normalized = Mathf.Clamp01((float)((now - wtReturnRuneChannelStartedAt) / duration));
            secondsRemaining = Mathf.Max(0f, (float)(wtReturnRuneChannelEndsAt - now));
            return true;
        }

        // invasion map ////////////////////////////////////////////////////////
        [Command]
        public void CmdRequestInvasionMapSnapshot() {
            // Throttled to one request per second: a request at 10.0 sets the next allowed time to
            // 11.0, and one at 10.5 is dropped without a reply.
            double now = NetworkTime.time;
            if (now < nextInvasionMapRequestAt) return;
            nextInvasionMapRequestAt = now + 1.0;
            WTInvasionMapServer.SendTo(this);
        }

        [TargetRpc]
        public void TargetInvasionMapSync(WTInvasionMapEntry[] entries) {
            WTInvasionMapClient.Apply(entries);
        }

        // obelisks ////////////////////////////////////////////////////////////
        public static event Action<bool, string> ObeliskTravelResolved;
        public static event Action<string, string> ObeliskMapReady;
        public static event Action<string> ObeliskUnavailable;

        /// <summary>
        /// Returns true only when the id was newly added, which callers use to persist and announce
        /// first attunement.
        /// </summary>
        public bool RememberObelisk(string id) {
            return WTObeliskAttunement.TryAdd(obeliskAttunements, id);
        }

        /// <summary>Replaces all known attunements with the given ids.</summary>
        public void ReplaceObeliskAttunements(IEnumerable<string> ids) {
            // Clears first, so a null list leaves no attunements.
            obeliskAttunements.Clear();
            if (ids == null) return;
            foreach (string id in ids) WTObeliskAttunement.TryAdd(obeliskAttunements, id);
        }

        /// <summary>
        /// Copies into the caller's list after clearing it; a null list is ignored.
        /// </summary>
        public void CopyObeliskAttunements(List<string> into) {
            if (into == null) return;
            into.Clear();
            foreach (string id in obeliskAttunements) into.Add(id);
        }

        public bool IsObeliskUnlocked(string id) {
            return WTObeliskAttunement.IsUnlocked(obeliskAttunements, id);
        }

        public static void RaiseObeliskUnavailable(string id) {
            ObeliskUnavailable?.Invoke(id);
        }

        [Command]
        public void CmdObeliskOpenMap(string sourceId) {
            // Validates the source obelisk, attunes on first visit with persistence and a notice,
            // then sends the attuned ids joined into one string for the map.
            WTObeliskRecord source;
            WTObeliskDeny deny;
            if (!TryUseObelisk(sourceId, out source, out deny)) { ReportObelisk(false, WTObeliskRoutes.Message(deny, "")); return; }
            if (RememberObelisk(source.id)) {
                PersistObeliskAttunements?.Invoke(this);
                WTGameplayPresentationEvents.RaiseObeliskAttuned(this, source.position);
                if (connectionToClient != null) TargetObeliskNotice("You are attuned to " + source.displayName + ".");
            }
            if (connectionToClient != null) TargetObeliskMap(source.id, WTObeliskAttunement.Join(obeliskAttunements));
        }

        [Command]
        public void CmdObeliskTravel(string sourceId, string destinationId) {
            // Travel runs source checks, then destination lookup, landing choice, fare and route
            // evaluation, payment, and finally the warp.
            WTObeliskRecord source;
            WTObeliskDeny deny;
            if (!TryUseObelisk(sourceId, out source, out deny)) { ReportObelisk(false, WTObeliskRoutes.Message(deny, "")); return; }
            if (RememberObelisk(source.id)) {
                PersistObeliskAttunements?.Invoke(this);
                WTGameplayPresentationEvents.RaiseObeliskAttuned(this, source.position);
            }

            WTObeliskRecord destination;
            bool known = WTObeliskRegistry.TryGet(destinationId, out destination);
            // Distance from the player to the source obelisk, reduced by 0.75 before comparing
            // against interactionRange.
            float absoluteDistance = Vector3.Distance(transform.position, source.position) - 0.75f;
            bool blocked = ObeliskActivityBlocked != null && ObeliskActivityBlocked(this);
            int hp = health != null ? health.current : 0;

            Vector3 destinationFeet = Vector3.zero;
            // Picks a landing point near the destination from terrain sampling and capsule checks;
            // an unknown destination or missing movement gives no landing.
            bool landable = known && movement != null && WTObeliskLanding.TrySelect(
                destination.position, destination.rotation, WTObeliskLanding.FromMovement(movement),
                WTObeliskLanding.SampleActiveTerrain,
                feet => WTObeliskLanding.CapsuleBlocked(feet, WTObeliskLanding.FromMovement(movement), "WT_Obelisk_" + destinationId),
                out destinationFeet);

            // The fare comes from the source and destination tiles; an unknown destination leaves
            // the cost at 0.
            long costBronze = 0;
            int distinctMaps;
            if (known) WTObeliskFare.TryBronze(source.tileId, destination.tileId, out costBronze, out distinctMaps);

            deny = WTObeliskRoutes.Evaluate(
                sourceId, destinationId, true, known, absoluteDistance,
                interactionRange, destinationFeet, destination.position,
                blocked, WTObeliskRoutes.StateAllows(state, hp), obeliskTravelBusy, landable,
                IsObeliskUnlocked(destinationId), costBronze, gold);
            // Even when evaluation passes, a landing at Vector3.zero or a non-positive fare is
            // reported as a bad landing.
            if (deny != WTObeliskDeny.None || destinationFeet == Vector3.zero || costBronze <= 0) {
                if (deny == WTObeliskDeny.None) deny = WTObeliskDeny.BadLanding;
                string reason = deny == WTObeliskDeny.CannotAfford
                    ? "You need " + WTObeliskFare.Format(costBronze) + "."
                    : WTObeliskRoutes.Message(deny, known ? destination.displayName : "");
                ReportObelisk(false, reason); return;
            }
            long goldAfter;
            // Checks the gold balance again before travel; the actual deduction is ApplyDelta
            // after the warp.
            if (!WTObeliskFare.TryPay(gold, costBronze, out goldAfter)) { ReportObelisk(false, "You need " + WTObeliskFare.Format(costBronze) + "."); return; }

            // The finally block clears the busy flag even if the warp or events throw.
            obeliskTravelBusy = true;
            try {
                Vector3 departure = transform.position;
                WTGameplayPresentationEvents.RaiseObeliskTravelDeparted(this, departure);
                movement.Warp(destinationFeet);
                transform.rotation = destination.rotation;
                Vector3 arrival = transform.position;
                WTGameplayPresentationEvents.RaiseObeliskTravelArrived(this, arrival);
                PlayerCharacterControllerMovement controllerMovement = movement as PlayerCharacterControllerMovement;
                // Character controller movement also sends a teleport RPC through its network
                // transform so clients snap to the new position.
                if (controllerMovement != null && netId != 0 && controllerMovement.networkTransform != null)
                    controllerMovement.networkTransform.RpcTeleport(destinationFeet, destination.rotation);
                target = null;
                // Gold is deducted with a reason and route tag after the player has arrived.
                ElriTec.WTPlayerGold.ApplyDelta(this, -costBronze, ElriTec.WTGoldReason.ObeliskTravel, sourceId + "->" + destinationId);
                ReportObelisk(true, "You arrive in " + destination.displayName + ". Paid " + WTObeliskFare.Format(costBronze) + ".");
            } finally { obeliskTravelBusy = false; }
        }

        /// <summary>
        /// Source checks only: a missing obelisk uses float.MaxValue as its distance so the range
        /// check fails too.
        /// </summary>
        bool TryUseObelisk(string sourceId, out WTObeliskRecord source, out WTObeliskDeny deny) {
            bool found = WTObeliskRegistry.TryGet(sourceId, out source);
            float absoluteDistance = found ? Vector3.Distance(transform.position, source.position) - 0.75f : float.MaxValue;
            bool blocked = ObeliskActivityBlocked != null && ObeliskActivityBlocked(this);
            int hp = health != null ? health.current : 0;
            deny = WTObeliskRoutes.EvaluateSource(found, absoluteDistance, interactionRange, blocked,
                                                  WTObeliskRoutes.StateAllows(state, hp));
            return deny == WTObeliskDeny.None;
        }

        [TargetRpc]
        public void TargetObeliskTravelResult(bool accepted, string message) {
            // Travel results go to chat and to ObeliskTravelResolved listeners.
            if (!string.IsNullOrEmpty(message) && chat != null) chat.AddMsgInfo(message);
            ObeliskTravelResolved?.Invoke(accepted, message);
        }

        [TargetRpc]
        public void TargetObeliskNotice(string message) {
            if (!string.IsNullOrEmpty(message) && chat != null) chat.AddMsgInfo(message);
        }

        [TargetRpc]
        public void TargetObeliskMap(string sourceId, string unlockedIds) {
            ObeliskMapReady?.Invoke(sourceId, unlockedIds);
        }

        // A response targets the command sender only.
        void ReportObelisk(bool accepted, string message) {
            // Replies only when a client connection exists.
            if (connectionToClient != null) TargetObeliskTravelResult(accepted, message);
        }
    }
}
