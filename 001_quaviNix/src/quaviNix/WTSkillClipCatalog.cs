/*
 * A ScriptableObject asset that holds inspector-assigned animation clips and an avatar mask for
 * skills. Load fetches one instance from Resources by name and keeps it in a static field, so
 * callers share that object. Clip then maps each WTSkillClipId to one of the serialized clip
 * fields through a switch.
 */
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// The default file name equals ResourcesName, so an asset made from this menu entry is found
    /// by Load once it is saved inside a Resources folder.
    /// </summary>
    [CreateAssetMenu(menuName = "Wandering Tales/Skill Clip Catalog", fileName = "WTSkillClipCatalog")]
    public sealed class WTSkillClipCatalog : ScriptableObject
    {
        /// <summary>
        /// Resources.Load looks the asset up by this path relative to a Resources folder, so
        /// renaming or moving the asset file makes Load return null.
        /// </summary>
        public const string ResourcesName = "WTSkillClipCatalog";

        /// <summary>
        /// Slots left unassigned in the inspector stay null, and Clip returns that null for the
        /// matching id.
        /// </summary>
        public AnimationClip magicAttack4;
        public AnimationClip magicAttack12;
        public AnimationClip magicAttack2;
        public AnimationClip magicAttack14;
        public AnimationClip bowAttackC1AllFast;
        public AnimationClip bowDrawStart;
        public AnimationClip bowDrawStartQuick;
        public AnimationClip bowDrawAim;
        public AnimationClip bowDrawRelease;
        public AnimationClip bowAttackD2All;
        public AnimationClip bowAttackA1All;
        public AnimationClip bowJumpB;
        public AnimationClip rifleAim;
        public AnimationClip rifleShoot;
        public AnimationClip twoHandSkill7;
        public AnimationClip twoHandAttackA5;
        public AnimationClip oneHandAttackA4;
        public AnimationClip twoHandDash1;
        public AnimationClip itemThrow2;
        public AnimationClip restCrouchIdle;
        public AnimationClip oneHandSweep;
        public AnimationClip shieldBash;
        public AnimationClip counterstrike;
        public AnimationClip shieldTossLeft;
        public AnimationClip bersSavage;
        public AnimationClip crescentCleave;
        public AnimationClip cripplingBlow;
        public AnimationClip overhead;
        public AnimationClip defensive15;
        public AnimationClip magicAttack3;
        public AnimationClip magicAttack6;
        public AnimationClip magicAttack12Trimmed;
        public AnimationClip clawA1;
        public AnimationClip clawA2;
        public AnimationClip berserkerAuto;
        public AnimationClip bloodforgedAuto;
        public AnimationClip elementalistAuto;
        public AnimationClip mageStaffAuto1;
        public AnimationClip mageStaffAuto2;
        public AnimationClip mageStaffAuto3;
        public AnimationClip hellstepStep;
        public AnimationClip hellstepStride;
        public AnimationClip hellstepPlant;
        /// <summary>
        /// Clip never returns this mask; it is reachable only as a public field.
        /// </summary>
        public AvatarMask upperBodyMask;

        /// <summary>
        /// This static field is shared by every caller of Load, so all of them get the same catalog
        /// instance.
        /// </summary>
        static WTSkillClipCatalog cached;

        public static WTSkillClipCatalog Load()
        {
            // Unity's overloaded != treats a destroyed asset as null, so a destroyed cached
            // instance triggers a fresh load instead of being returned.
            if (cached != null) return cached;
            // If no asset with that name exists, Resources.Load returns null and the cache stays
            // null, so each later call tries the lookup again.
            cached = Resources.Load<WTSkillClipCatalog>(ResourcesName);
            return cached;
        }

        /// <summary>Returns the built-in clip for a catalog id, or null if the
        /// slot is empty.</summary>
        public AnimationClip Clip(WTSkillClipId id)
        {
            // Ids do not always share the field's name. For example, BowDrawLoop returns
            // bowDrawAim, and MagicAttack12 returns magicAttack12Trimmed while Magic12 returns
            // magicAttack12, so two similar ids give different clips.
            switch (id)
            {
                case WTSkillClipId.Magic4: return magicAttack4;
                case WTSkillClipId.Magic12: return magicAttack12;
                case WTSkillClipId.Magic2: return magicAttack2;
                case WTSkillClipId.Magic14: return magicAttack14;
                case WTSkillClipId.BowCFast: return bowAttackC1AllFast;
                case WTSkillClipId.BowDrawStart: return bowDrawStart;
                case WTSkillClipId.BowDrawLoop: return bowDrawAim;
                case WTSkillClipId.BowDrawRelease: return bowDrawRelease;
                case WTSkillClipId.BowD2All: return bowAttackD2All;
                case WTSkillClipId.BowA1All: return bowAttackA1All;
                case WTSkillClipId.BowJumpB: return bowJumpB;
                case WTSkillClipId.RifleAim: return rifleAim;
                case WTSkillClipId.RifleShoot: return rifleShoot;
                case WTSkillClipId.TwoHandSkill7: return twoHandSkill7;
                case WTSkillClipId.TwoHandAttackA5: return twoHandAttackA5;
                case WTSkillClipId.OneHandAttackA4: return oneHandAttackA4;
                case WTSkillClipId.TwoHandDash1: return twoHandDash1;
                case WTSkillClipId.ItemThrow2: return itemThrow2;
                case WTSkillClipId.Sweep: return oneHandSweep;
                case WTSkillClipId.ShieldBash: return shieldBash;
                case WTSkillClipId.Counterstrike: return counterstrike;
                case WTSkillClipId.ShieldTossLeft: return shieldTossLeft;
                case WTSkillClipId.BersSavage: return bersSavage;
                case WTSkillClipId.CrescentCleave: return crescentCleave;
                case WTSkillClipId.CripplingBlow: return cripplingBlow;
                case WTSkillClipId.Overhead: return overhead;
                case WTSkillClipId.Defensive15: return defensive15;
                case WTSkillClipId.Magic3: return magicAttack3;
                case WTSkillClipId.Magic6: return magicAttack6;
                case WTSkillClipId.MagicAttack12: return magicAttack12Trimmed;
                case WTSkillClipId.ClawA1: return clawA1;
                case WTSkillClipId.ClawA2: return clawA2;
                case WTSkillClipId.BerserkerAuto: return berserkerAuto;
                case WTSkillClipId.BloodforgedAuto: return bloodforgedAuto;
                case WTSkillClipId.ElementalistAuto: return elementalistAuto;
                case WTSkillClipId.MageStaffA1: return mageStaffAuto1;
                case WTSkillClipId.MageStaffA2: return mageStaffAuto2;
                case WTSkillClipId.MageStaffA3: return mageStaffAuto3;
                case WTSkillClipId.HellstepStep: return hellstepStep;
                case WTSkillClipId.HellstepStride: return hellstepStride;
                case WTSkillClipId.HellstepPlant: return hellstepPlant;
                // An id with no case here, such as a newly added enum value, returns null just
                // like an empty slot. Adding a clip therefore needs a new field, an inspector
                // assignment and a case in this switch.
                default: return null;
            }
        }
    }
}
