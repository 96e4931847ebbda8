/*
 * Maps weapon category strings to carry-and-draw bindings for a character rig: which hand draws,
 * which sheath mount holds the item and which take-out clip plays. Callers resolve a binding with
 * TryResolveWeapon or TryResolveShield and turn its enum fields into socket, mount and clip names.
 * ApplySheathTransform places the sheathed visual. Sheath placement follows a fixed order:
 * per-item overrides, a dedicated two-handed back pose, category-specific ranged poses, then
 * per-mount defaults. The skill checks decide, for presentation only, whether a skill should draw
 * the weapon.
 */
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Canonical weapon carry/draw rules for the WeaponTemplate rig.
    /// This is data-first: visual scenes can override mount transforms/poses,
    /// but the skeleton mount semantics and take-out clips live here.
    /// </summary>
    public static class WTWeaponHolsterProfile
    {
        public const string LeftHandSocketName = "WeaponSocket_L";
        public const string RightHandSocketName = "WeaponSocket_R";
        public const string ShieldHandSocketName = "ShieldSocket_L";
        /// <summary>
        /// MountName maps each WTHolsterMountId to one of these seven mount strings.
        /// </summary>
        public const string MountBack2H = "Back_2H";
        public const string MountBackShield = "Back_Shield";
        public const string MountBackRanged = "Back_Ranged";
        public const string MountLeftHip = "LeftHip";
        public const string MountRightHip = "RightHip";
        public const string MountLeftHipClaw = "LeftHip_Claw";
        public const string MountRightHipClaw = "RightHip_Claw";

        /// <summary>Normalized sheathe clip time when the sheathed weapon becomes visible in the hand.</summary>
        public static float HandoffNormalized(WTTakeOutFamily family)
        {
            // Left and right variants with the same family number share one hand-off time. Any
            // family not listed falls back to 0.44.
            switch (family)
            {
                case WTTakeOutFamily.L1:
                case WTTakeOutFamily.R1:
                    return 0.40f;
                case WTTakeOutFamily.L2:
                case WTTakeOutFamily.R2:
                    return 0.42f;
                case WTTakeOutFamily.L3:
                case WTTakeOutFamily.R3:
                    return 0.43f;
                case WTTakeOutFamily.L4:
                case WTTakeOutFamily.R4:
                    return 0.48f;
                default:
                    return 0.44f;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first substring match wins, because tokens overlap:
        /// "TwoHandedSword" also contains "Sword", and "Crossbow" contains "Bow". Moving the
        /// Hammer/Dagger/Sword test or the Bow test earlier would give two-handed swords a hip
        /// binding and crossbows a left-hand draw.
        /// </summary>
        public static bool TryResolveWeapon(string category, out WTWeaponHolsterBinding binding)
        {
            binding = default;
            // A null or empty category yields false with a default binding, as does any category
            // that matches no token.
            if (string.IsNullOrEmpty(category)) return false;

            // Claws are tested first and are the only binding that sets dualClaws.
            if (Contains(category, "Claws"))
            {
                binding = new WTWeaponHolsterBinding
                {
                    drawnHand = WTWeaponDrawHand.Right,
                    sheathMount = WTHolsterMountId.RightHipClaw,
                    takeOut = WTTakeOutFamily.R1,
                    dualClaws = true
                };
                return true;
            }

            if (Contains(category, "TwoHandedSword") || Contains(category, "TwoHandedAxe"))
            {
                binding = BackRight(WTTakeOutFamily.R2);
                return true;
            }

            if (Contains(category, "Staff"))
            {
                // Uses the closest installed right-hand take-out clip. Casting can still reassert it.
                binding = BackRight(WTTakeOutFamily.R2);
                // Turns on the flag that BackRight leaves false, so a staff is drawn only for
                // weapon attack skills.
                binding.drawsOnlyOnWeaponAttack = true;
                return true;
            }

            // Scepter and Estoc share one hip binding with the caster flag on. The plain hip
            // weapons at the end get it off.
            if (Contains(category, "Scepter"))
            {
                binding = HipRight(WTTakeOutFamily.R4, true);
                return true;
            }

            // Standard Estoc is a right-hand thrusting sword. Scepter is preserved above.
            if (Contains(category, "Estoc"))
            {
                binding = HipRight(WTTakeOutFamily.R4, true);
                return true;
            }

            if (Contains(category, "Crossbow"))
            {
                binding = new WTWeaponHolsterBinding
                {
                    drawnHand = WTWeaponDrawHand.Right,
                    sheathMount = WTHolsterMountId.BackRanged,
                    takeOut = WTTakeOutFamily.R2
                };
                return true;
            }

            // Reached only when the category lacks "Crossbow"; a bow draws into the left hand with
            // the L2 clip.
            if (Contains(category, "Bow"))
            {
                binding = new WTWeaponHolsterBinding
                {
                    drawnHand = WTWeaponDrawHand.Left,
                    sheathMount = WTHolsterMountId.BackRanged,
                    takeOut = WTTakeOutFamily.L2
                };
                return true;
            }

            if (Contains(category, "Hammer") || Contains(category, "Dagger") || Contains(category, "Sword"))
            {
                binding = HipRight(WTTakeOutFamily.R4, false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shields have a single fixed binding, so this always succeeds.
        /// </summary>
        public static bool TryResolveShield(out WTWeaponHolsterBinding binding)
        {
            binding = new WTWeaponHolsterBinding
            {
                drawnHand = WTWeaponDrawHand.Left,
                sheathMount = WTHolsterMountId.BackShield,
                takeOut = WTTakeOutFamily.L2
            };
            return true;
        }

        public static string MountName(WTHolsterMountId mount)
        {
            switch (mount)
            {
                case WTHolsterMountId.Back2H: return MountBack2H;
                case WTHolsterMountId.BackShield: return MountBackShield;
                case WTHolsterMountId.BackRanged: return MountBackRanged;
                case WTHolsterMountId.LeftHip: return MountLeftHip;
                case WTHolsterMountId.RightHip: return MountRightHip;
                case WTHolsterMountId.LeftHipClaw: return MountLeftHipClaw;
                case WTHolsterMountId.RightHipClaw: return MountRightHipClaw;
                default: return null;
            }
        }

        public static string DrawnSocketName(WTWeaponDrawHand hand)
        {
            // Any value other than Left, including undefined ones, maps to the right-hand socket.
            return hand == WTWeaponDrawHand.Left ? LeftHandSocketName : RightHandSocketName;
        }

        public static string ClipName(WTTakeOutFamily family)
        {
            switch (family)
            {
                case WTTakeOutFamily.L1: return "Item_TakeOut_L_1";
                case WTTakeOutFamily.R1: return "Item_TakeOut_R_1";
                case WTTakeOutFamily.L2: return "Item_TakeOut_L_2";
                case WTTakeOutFamily.R2: return "Item_TakeOut_R_2";
                case WTTakeOutFamily.L3: return "Item_TakeOut_L_3";
                case WTTakeOutFamily.R3: return "Item_TakeOut_R_3";
                case WTTakeOutFamily.L4: return "Item_TakeOut_L_4";
                case WTTakeOutFamily.R4: return "Item_TakeOut_R_4";
                default: return null;
            }
        }

        public static bool IsLeftFamily(WTTakeOutFamily family)
        {
            return family == WTTakeOutFamily.L1 || family == WTTakeOutFamily.L2 || family == WTTakeOutFamily.L3 || family == WTTakeOutFamily.L4;
        }

        /// <summary>
        /// Default item-local placement relative to the resolved mount socket.
        /// Values are tuned by the editor one-click pipeline, with a designer
        /// override hook via EquipmentItem.overrideHolsterPose.
        /// </summary>
        public static void DefaultSheathPose(WTHolsterMountId mount, out Vector3 localPosition, out Vector3 localEuler, out Vector3 localScale)
        {
            // Scale is set to one up front so only the claw mounts need to set it. Unlisted mounts
            // get zero position and rotation.
            localScale = Vector3.one;
            switch (mount)
            {
                // Measured from existing Slime bespoke TEST prefabs:
                // Two-hand axe/sword crossed over the spine from right shoulder to left hip.
                case WTHolsterMountId.Back2H:
                    localPosition = new Vector3(0.0200f, 0.0600f, -0.2000f);
                    localEuler = new Vector3(55.0000f, 0.0000f, 110.0000f);
                    break;
                case WTHolsterMountId.BackShield:
                    localPosition = new Vector3(-0.05702f, 0.042644f, -0.207385f);
                    localEuler = new Vector3(335.5503f, 252.9091f, 282.2563f);
                    break;
                case WTHolsterMountId.BackRanged:
                    // Tunable defaults for generic long-item rigs; strapping offsets are refined per item in editor.
                    localPosition = new Vector3(0.0500f, 0.1600f, -0.2200f);
                    localEuler = new Vector3(0f, 0f, -80f);
                    break;
                case WTHolsterMountId.LeftHip:
                    localPosition = new Vector3(-0.186641f, 0.125765f, 0.122779f);
                    localEuler = new Vector3(47.758380f, 202.922004f, 224.238007f);
                    break;
                case WTHolsterMountId.RightHip:
                    localPosition = new Vector3(0.1600f, 0.0200f, 0f);
                    localEuler = new Vector3(90f, 180f, 0f);
                    break;
                case WTHolsterMountId.LeftHipClaw:
                    // Tuned via live editor nudge: this transform is shared by Carnage and Beast Claws.
                    localPosition = new Vector3(0.101000f, -0.136000f, 0.136000f);
                    localEuler = new Vector3(-21.304000f, -136.244003f, 52.234001f);
                    // The negative X scale mirrors the left claw relative to the right one, whose
                    // scale is positive.
                    localScale = new Vector3(-0.45f, 0.45f, 0.45f);
                    break;
                case WTHolsterMountId.RightHipClaw:
                    // Tuned via live editor nudge: this transform is shared by Carnage and Beast Claws.
                    localPosition = new Vector3(-0.152000f, -0.097000f, 0.156000f);
                    localEuler = new Vector3(-11.409000f, -237.540009f, 313.929f);
                    localScale = new Vector3(0.45f, 0.45f, 0.45f);
                    break;
                default:
                    localPosition = Vector3.zero;
                    localEuler = Vector3.zero;
                    break;
            }
        }

        public static void ResolveSheathPose(EquipmentItem item, WTHolsterMountId mount, out Vector3 localPosition, out Vector3 localEuler, out Vector3 localScale)
        {
            // Precedence runs as follows: the off-hand override (only on LeftHipClaw), then the
            // main override (on any other mount), then the two-handed back pose, then category and
            // mount defaults. A LeftHipClaw item without the off-hand flag therefore ignores its
            // main holster override.
            bool leftHipClaw = mount == WTHolsterMountId.LeftHipClaw;
            if (item != null && leftHipClaw && item.overrideOffHandHolsterPose)
            {
                localPosition = item.offHandHolsterLocalPosition;
                localEuler = item.offHandHolsterLocalEuler;
                // A zero override scale becomes one, so overriding only position and rotation does
                // not shrink the visual to nothing.
                localScale = item.offHandHolsterLocalScale == Vector3.zero ? Vector3.one : item.offHandHolsterLocalScale;
                return;
            }
            if (item != null && !leftHipClaw && item.overrideHolsterPose)
            {
                localPosition = item.holsterLocalPosition;
                localEuler = item.holsterLocalEuler;
                localScale = item.holsterLocalScale == Vector3.zero ? Vector3.one : item.holsterLocalScale;
                return;
            }
            // Two-handed swords and axes get the fixed back pose on any mount except LeftHipClaw.
            if (item != null && !leftHipClaw && IsTwoHandedMeleeBackWeapon(item.category))
            {
                TwoHandedMeleeBackPose(out localPosition, out localEuler, out localScale);
                return;
            }
            // A null item passes a null category, which matches no ranged special case and falls
            // through to the plain mount default.
            DefaultSheathPose(item != null ? item.category : null, mount, out localPosition, out localEuler, out localScale);
        }

        public static void ApplySheathTransform(Transform visual, EquipmentItem item, WTHolsterMountId mount)
        {
            // A null visual is ignored, so callers need not check it first.
            if (visual == null)
                return;
            // Position, rotation and the resolved scale are written to the visual.
            ResolveSheathPose(item, mount, out Vector3 localPosition, out Vector3 localEuler, out Vector3 localScale);
            visual.localPosition = localPosition;
            visual.localEulerAngles = localEuler;
            visual.localScale = localScale;
        }

        public static void DefaultSheathPose(string weaponCategory, WTHolsterMountId mount, out Vector3 localPosition, out Vector3 localEuler, out Vector3 localScale)
        {
            // Crossbow is tested before Bow for the same substring reason as in TryResolveWeapon.
            // Both special poses apply only on the BackRanged mount.
            if (mount == WTHolsterMountId.BackRanged && Contains(weaponCategory, "Crossbow"))
            {
                localPosition = new Vector3(0.692f, -0.107f, 0.198f);
                localEuler = new Vector3(-174.119f, 436.733f, -454.672f);
                localScale = Vector3.one;
                return;
            }
            if (mount == WTHolsterMountId.BackRanged && Contains(weaponCategory, "Bow"))
            {
                localPosition = new Vector3(0.8924374f, -0.243981f, 0.0502995f);
                localEuler = new Vector3(-10.470f, -89.514f, 86.778f);
                localScale = new Vector3(1f, 1f, 1.5f);
                return;
            }
            DefaultSheathPose(mount, out localPosition, out localEuler, out localScale);
        }

        public static bool IsTwoHandedMeleeBackWeapon(string category)
        {
            return Contains(category, "TwoHandedSword") || Contains(category, "TwoHandedAxe");
        }

        public static void TwoHandedMeleeBackPose(out Vector3 localPosition, out Vector3 localEuler, out Vector3 localScale)
        {
            // Captured from the user's saved prefab after moving the weapon to the back socket.
            localPosition = new Vector3(0.2148760f, -0.4500670f, -0.1601270f);
            localEuler = new Vector3(288.760406f, 264.4885f, 206.8425f);
            localScale = Vector3.one;
        }

        /// <summary>
        /// Client gate for animation/draw presentation. Server cast validation remains untouched.
        /// Unknown skills do not force a draw; learned/known weapon-family skills do.
        /// </summary>
        public static bool SkillRequiresDrawnWeapon(ScriptableSkill skill, string weaponCategory)
        {
            // With a Staff category, "Smite" gives true, while "Firebolt" or any other non-attack
            // skill gives false. With a Sword category, "Firebolt" gives false and any other name
            // gives true. A null skill never forces a draw.
            if (skill == null)
                return false;
            bool weaponAttackSkill = IsWeaponAttackSkill(skill);
            if (DrawsOnlyOnWeaponAttack(weaponCategory))
                return weaponAttackSkill;
            return weaponAttackSkill || !IsKnownNonWeaponPresentation(skill);
        }

        public static bool DrawsOnlyOnWeaponAttack(string category)
        {
            if (string.IsNullOrEmpty(category))
                return false;
            // Uses the same three tokens that set the caster flag in TryResolveWeapon bindings, so
            // this string check and the binding flag agree.
            return Contains(category, "Staff") || Contains(category, "Scepter") || Contains(category, "Estoc");
        }

        public static bool IsWeaponAttackSkill(ScriptableSkill skill)
        {
            if (skill == null || string.IsNullOrEmpty(skill.name))
                return false;
            // This is an ordinal prefix match, so any name starting with Normal Attack counts. The
            // other names must match exactly and case-sensitively.
            if (skill.name.StartsWith("Normal Attack", System.StringComparison.Ordinal))
                return true;
            string n = skill.name;
            return n == "Cleave" || n == "Sweeping Strike" || n == "Heavy Strike" || n == "Brace"
                || n == "Smite" || n == "Arcane Slash" || n == "Arcane Sweep"
                || n == "Elemental Thrust";
        }

        private static bool IsKnownNonWeaponPresentation(ScriptableSkill skill)
        {
            if (skill == null || string.IsNullOrEmpty(skill.name))
                return false;
            // Only this one exact name counts as non-weapon presentation. Every other name outside
            // the attack list still draws for ordinary weapon categories.
            return skill.name == "Firebolt";
        }

        private static WTWeaponHolsterBinding BackRight(WTTakeOutFamily takeOut)
        {
            return new WTWeaponHolsterBinding
            {
                drawnHand = WTWeaponDrawHand.Right,
                sheathMount = WTHolsterMountId.Back2H,
                takeOut = takeOut
            };
        }

        /// <summary>
        /// The weapon is drawn into the right hand but sheathed on the LeftHip mount; caster sets
        /// drawsOnlyOnWeaponAttack.
        /// </summary>
        private static WTWeaponHolsterBinding HipRight(WTTakeOutFamily takeOut, bool caster)
        {
            return new WTWeaponHolsterBinding
            {
                drawnHand = WTWeaponDrawHand.Right,
                sheathMount = WTHolsterMountId.LeftHip,
                takeOut = takeOut,
                drawsOnlyOnWeaponAttack = caster
            };
        }

        private static bool Contains(string category, string token)
        {
            // Ordinal, case-sensitive substring search. A null category never matches, so null
            // categories fall through these checks without throwing.
            return category != null && category.IndexOf(token, System.StringComparison.Ordinal) >= 0;
        }
    }
}
