/*
 * Holds editor-assigned references to effect prefabs and per-area prefabs in one asset. The static
 * Load reads that asset from a Resources path and keeps it in a static field, so later calls reuse
 * the same instance until ClearCache drops it. Area turns an enum value into an array index and
 * returns null when no matching slot exists. Any prefab field left unassigned in the inspector is
 * null, so callers must check before instantiating.
 */
using UnityEngine;

namespace ElriTec
{
    /// <summary>
    /// The Create menu entry only makes the asset. Load finds it only if it is saved at the
    /// ResourcesName path under a Resources folder.
    /// </summary>
    [CreateAssetMenu(menuName = "Wandering Tales/VFX/Alpha Built Catalog", fileName = "WTAlphaBuiltVfxCatalog")]
    public sealed class WTAlphaBuiltVfxCatalog : ScriptableObject
    {
        /// <summary>
        /// This path is relative to a Resources folder and has no file extension, which is the form
        /// Resources.Load expects.
        /// </summary>
        public const string ResourcesName = "VFX/WTAlphaBuiltVfxCatalog";
        /// <summary>
        /// Each GameObject field is a prefab reference set in the inspector. The catalog never
        /// fills or checks these fields itself.
        /// </summary>
        public GameObject physicalSlash;
        public GameObject bloodSlash;
        public GameObject bloodHit;
        public GameObject smiteImpact;
        public GameObject glacialField;
        public GameObject fireWave;
        public GameObject stoneShockwave;
        public GameObject buff;
        public GameObject radiantBurst;
        /// <summary>
        /// Unlike the fields around it, this holds a WTBattlemageStanceVfxSet rather than a single
        /// prefab.
        /// </summary>
        public WTBattlemageStanceVfxSet stanceSlashes;
        public GameObject fireboltCarrier;
        public GameObject iceBoltCarrier;
        public GameObject smiteCarrier;
        public GameObject mendCarrier;
        public GameObject divineLightCarrier;
        public GameObject sparkCarrier;
        public GameObject emberCarrier;
        public GameObject frostShardCarrier;
        public GameObject arcLightningCarrier;
        public GameObject icePrisonCarrier;
        public GameObject searingLanceCarrier;
        public GameObject mageNormalAttackCarrier;
        public GameObject holySparkCarrier;
        public GameObject acolyteNormalAttackCarrier;
        public GameObject arrowCarrier;
        public GameObject titanArrowCarrier;
        public GameObject explosiveBoltCarrier;
        public GameObject heavyBoltCarrier;
        public GameObject projectileHolyImpact;
        public GameObject holySparkImpact;
        public GameObject heavyAxeSlash;
        public GameObject clawSlash;
        public GameObject hammerSlam;
        public GameObject executionFinisher;
        public GameObject steelImpact;
        public GameObject dashSteel;
        public GameObject dashClaw;
        public GameObject killingFlurry;
        public GameObject whirlclaw;
        public GameObject interruptHoly;
        public GameObject interruptBlood;
        public GameObject lightningImpact;
        public GameObject tauntImpact;
        public GameObject wardPulse;
        public GameObject mirrorBurst;
        public GameObject batchAAuraGold;
        public GameObject batchAAuraRage;
        public GameObject batchAAuraBulwark;
        public GameObject batchAAuraBlood;
        public GameObject batchAGroupHoly;
        public GameObject batchAGroupSteel;
        public GameObject batchAGroupBlood;
        public GameObject batchAWardHoly;
        public GameObject batchAWardArcane;
        public GameObject batchAWardBlood;
        public GameObject batchAHealBlood;
        public GameObject batchASpeedBuff;
        public GameObject batchAStanceFlame;
        public GameObject batchAStanceFrost;
        public GameObject batchAStanceStorm;
        public GameObject batchAStaticNova;
        public GameObject batchAMarkBlood;
        public GameObject batchAMarkSteel;
        public GameObject batchAInterruptArcane;
        public GameObject batchAInterruptSteel;
        public GameObject batchABloodHit;

        /// <summary>
        /// Header attributes only group fields in the inspector. They do not change how the fields
        /// serialize.
        /// </summary>
        [Header("Batch B Phase1 artwork wrappers")]
        public GameObject batchBEffigy;
        public GameObject batchBEffigyPulse;
        public GameObject batchBHealHoly;
        public GameObject batchBSanctuaryField;
        public GameObject batchBBloodField;
        public GameObject batchBFrostField;
        public GameObject batchBIcicleShower;
        public GameObject batchBThunderstorm;
        public GameObject batchBCaltrops;
        public GameObject batchBBlindingPowder;
        public GameObject batchBPowderCharge;
        public GameObject batchBTriggerCharge;
        public GameObject batchBStormOfArrows;
        public GameObject batchBShrapnelBolt;
        public GameObject batchBArrowImpact;
        public GameObject batchBDebuffFeet;
        public GameObject batchBDashBlood;
        public GameObject batchBDashShadow;
        public GameObject batchBBlinkOut;
        public GameObject batchBBlinkIn;

        [Header("Gameplay G1 Phase1 artwork and presentation wrappers")]
        public GameObject g1LevelUp;
        public GameObject g1RuneCast;
        public GameObject g1RuneComplete;
        public GameObject g1RuneArrive;
        public GameObject g1RuneCancel;
        public GameObject g1ObeliskAmbient;
        public GameObject g1ObeliskAttune;
        public GameObject g1Revive;
        public GameObject g1QuestComplete;

        [Header("Area presentation prefabs (indexed by WTAreaStyle)")]
        public GameObject[] areaPrefabs;

        /// <summary>
        /// Because this field is static, every caller shares it. Unity's overloaded null check also
        /// treats a destroyed or unloaded asset as null, which makes Load fetch it again.
        /// </summary>
        static WTAlphaBuiltVfxCatalog cached;

        public GameObject Area(WTAreaStyle style)
        {
            // For example, a style whose value is 2 reads areaPrefabs[2].
            int i = (int)style;
            // A missing array, a negative value or a value past the end returns null instead of
            // throwing. For example, with 3 slots, value 3 gives null.
            if (areaPrefabs == null || i < 0 || i >= areaPrefabs.Length)
            {
                return null;
            }
            return areaPrefabs[i];
        }

        public static WTAlphaBuiltVfxCatalog Load()
        {
            if (cached != null)
            {
                return cached;
            }
            // If no asset exists at the path, Resources.Load returns null and cached stays null,
            // so every later Load repeats the lookup.
            cached = Resources.Load<WTAlphaBuiltVfxCatalog>(ResourcesName);
            return cached;
        }

        public static void ClearCache()
        {
            // After this runs, the next Load goes back to Resources.
            cached = null;
        }
    }
}
