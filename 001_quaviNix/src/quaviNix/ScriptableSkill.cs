using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// A skill asset. Its file name is its identity (hash, save rows, lookups). Subclasses decide
    /// who it may be cast at (CheckTarget), from where (CheckDistance) and what it does (Apply).
    /// </summary>
    public abstract class ScriptableSkill : ScriptableObject
    {
        [Header("Info")]
        [Tooltip("Name shown to players; the asset name when empty.")]
        [SerializeField] string displayName;
        [SerializeField, TextArea(1, 30)] protected string toolTip; // {PLACEHOLDERS} are replaced
        public Sprite image;

        [Header("Requirements")]
        public ScriptableSkill predecessor;     // this skill is learned after the predecessor
        public int predecessorLevel = 1;        // at this level
        [Tooltip("Exact weapon category or category prefix the caster must have equipped; empty for any.")]
        public string requiredWeaponCategory = "";
        public bool requiresShield;
        public LinearInt requiredLevel = new LinearInt { baseValue = 1 };       // character level per skill level
        public LinearLong requiredSkillExperience;                             // skill experience per skill level

        [Header("Properties")]
        public int maxLevel = 1;
        [Tooltip("Legacy prices by skill level; other categories are priced by character level.")]
        public WTManaCostCategory manaCostCategory = WTManaCostCategory.Legacy;
        public LinearInt manaCosts;
        public LinearFloat castTime;
        public LinearFloat cooldown;
        public LinearFloat castRange;
        public SkillApproachMode approachMode = SkillApproachMode.RequireRange;
        public bool cancelCastIfTargetDied = true;
        public bool allowMovement = true;

        [Header("Global Cooldown")]
        public bool useGlobalCooldown = true;
        [Tooltip("Seconds; 0 uses the caster's default global cooldown.")]
        public float globalCooldownOverride;

        [Header("Presentation")]
        [Tooltip("Animator bool; the skill name when empty.")]
        public string animationParameter = "";
        [Min(0)] public float animationPresentationDuration;

        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? name : displayName;

        // the character level that prices and evolution stages use
        public static int CharacterLevel(Entity entity)
        {
            return entity != null && entity.level != null ? entity.level.current : 1;
        }

        public int GetManaCost(int skillLevel, int characterLevel)
        {
            if (manaCostCategory == WTManaCostCategory.Legacy)
                return Mathf.Max(0, manaCosts.Get(skillLevel));
            return WTManaCostBalance.Cost(manaCostCategory, characterLevel);
        }

        // the equipped weapon and shield this skill needs
        bool CheckWeapon(Entity caster)
        {
            if (!string.IsNullOrWhiteSpace(requiredWeaponCategory))
            {
                string category = caster.equipment != null ? caster.equipment.GetEquippedWeaponCategory() : "";
                if (category == null || !category.StartsWith(requiredWeaponCategory, System.StringComparison.Ordinal))
                    return false;
            }
            return !requiresShield ||
                   (caster.equipment is PlayerEquipment playerEquipment && playerEquipment.HasEquippedShieldItem());
        }

        // 1st check: can the caster cast it at all? (alive, mana, weapon)
        public virtual bool CheckSelf(Entity caster, int skillLevel)
        {
            return caster.health.current > 0 &&
                   caster.mana.current >= GetManaCost(skillLevel, CharacterLevel(caster)) &&
                   CheckWeapon(caster);
        }

        // 2nd check: is the target valid? subclasses may also correct caster.target here
        public abstract bool CheckTarget(Entity caster);

        // 3rd check: is the target in range? destination is where to walk if it is not
        public abstract bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination);

        // CheckDistance for a skill cast at one entity: within cast range of it, else the point of
        // it to walk to; without one, nowhere.
        protected bool CheckDistanceTo(Entity caster, Entity target, int skillLevel, out Vector3 destination)
        {
            if (target == null)
            {
                destination = caster.transform.position;
                return false;
            }
            destination = Utils.ClosestPoint(target, caster.transform.position);
            return Utils.ClosestDistance(caster, target) <= castRange.Get(skillLevel);
        }

        // the effect, on the server, once the cast finished
        public abstract void Apply(Entity caster, int skillLevel);

        // ground targeting ////////////////////////////////////////////////////
        // Ground skills are placed with the ground indicator and cast at that point.
        public virtual bool RequiresGroundTarget => false;

        public virtual float GetGroundPlacementRange(int skillLevel)
        {
            return castRange.Get(skillLevel);
        }

        public virtual float GetGroundPlacementRange(Entity caster, int skillLevel)
        {
            return GetGroundPlacementRange(skillLevel);
        }

        // radius of the indicator disc; a point marker unless the skill has an area
        public virtual float GetGroundIndicatorRadius(int skillLevel)
        {
            return 0.5f;
        }

        // an optional model shown at the indicator while placing
        public virtual GameObject GroundProp => null;

        // Ground skills are in range while their chosen point is within placement range.
        protected bool CheckGroundTargetDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            Player player = caster as Player;
            if (player == null || !player.TryGetGroundPoint(out destination))
            {
                destination = caster != null ? caster.transform.position : Vector3.zero;
                return false;
            }
            return Vector3.Distance(caster.transform.position, destination) <= GetGroundPlacementRange(caster, skillLevel);
        }

        // casting /////////////////////////////////////////////////////////////
        // Channels (e.g. Rest) start their cooldown with the cast, so breaking them off does not
        // make them usable again at once.
        public virtual bool BeginCooldownOnCastStart => false;

        public virtual bool IsRestChannel => false;

        // Called on the server when a cast of this skill starts.
        public virtual void OnServerCastStarted(Entity caster) { }

        // tooltip /////////////////////////////////////////////////////////////
        // Fills the authored text's placeholders for the given skill level.
        public virtual string ToolTip(int level, bool showRequirements = false, int characterLevel = 1)
        {
            StringBuilder tip = new StringBuilder(toolTip ?? "");
            tip.Replace("{NAME}", DisplayName);
            tip.Replace("{LEVEL}", level.ToString());
            tip.Replace("{CASTTIME}", Utils.PrettySeconds(castTime.Get(level)));
            tip.Replace("{COOLDOWN}", Utils.PrettySeconds(cooldown.Get(level)));
            tip.Replace("{CASTRANGE}", castRange.Get(level).ToString());
            tip.Replace("{MANACOSTS}", GetManaCost(level, characterLevel).ToString());

            if (showRequirements)
            {
                tip.Append("\n<b><i>Required Level: " + requiredLevel.Get(level) + "</i></b>\n" +
                           "<b><i>Required Skill Exp.: " + requiredSkillExperience.Get(level) + "</i></b>\n");
                if (predecessor != null)
                    tip.Append("<b><i>Required Skill: " + predecessor.DisplayName + " Lv. " + predecessorLevel + " </i></b>\n");
            }
            return tip.ToString();
        }

        // caching /////////////////////////////////////////////////////////////
        // All skill assets in Resources by the stable hash of their name, so skills and buffs can
        // be saved and synced as plain ints. Status buffs are looked up here by name too.
        static Dictionary<int, ScriptableSkill> cache;
        public static Dictionary<int, ScriptableSkill> All
        {
            get
            {
                if (cache == null)
                {
                    cache = new Dictionary<int, ScriptableSkill>();
                    foreach (ScriptableSkill skill in Resources.LoadAll<ScriptableSkill>(""))
                    {
                        int hash = skill.name.GetStableHashCode();
                        if (cache.TryGetValue(hash, out ScriptableSkill existing) && existing != skill)
                            Debug.LogWarning("Skill " + skill.name + " is in Resources more than once; names must be unique.");
                        else
                            cache[hash] = skill;
                    }
                }
                return cache;
            }
        }
    }
}
