/*
 * Mage basic attack. With a staff it spawns a server projectile and uses the skill's cast range;
 * with an estoc it strikes the target directly within a fixed 1.5 reach. GetNormalAttackDamage
 * builds the damage, which a spellweave runtime and a battlemage stance runtime on the player can
 * raise, and PlayerNormalAttackDamage.ScaleDirect then scales it. Each runtime is armed with a
 * Begin call and must be closed by a Complete call carrying the damage actually dealt. On the
 * projectile path, the two impact components below make that Complete call when the server
 * resolves the hit or when the projectile is destroyed.
 */
using Mirror;
using UnityEngine;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Mage Normal Attack")]
    public sealed class MageNormalAttackSkill : quaviNix.TargetDamageSkill
    {
        private const string MageStaffCategory = "WeaponMageStaff";
        private const string MageEstocCategory = "WeaponMageEstoc";
        /// <summary>
        /// Reach used for an estoc, which has no projectile; staff attacks use castRange instead.
        /// </summary>
        private const float ExistingOneHandedMeleeRange = 1.5f;

        [Header("Projectile")]
        public quaviNix.ProjectileSkillEffect projectile;

        private static string WeaponCategory(quaviNix.Entity caster)
        {
            return caster != null && caster.equipment != null
                ? caster.equipment.GetEquippedWeaponCategory()
                : "";
        }

        private static bool HasMageWeapon(quaviNix.Entity caster)
        {
            string category = WeaponCategory(caster);
            return category == MageStaffCategory || category == MageEstocCategory;
        }

        private static bool IsMageStaff(quaviNix.Entity caster)
        {
            return WeaponCategory(caster) == MageStaffCategory;
        }

        /// <summary>
        /// Public wrapper over the staff check, so other code can tell whether this attack goes out
        /// as a projectile.
        /// </summary>
        public static bool UsesStaffProjectile(quaviNix.Entity caster)
        {
            return IsMageStaff(caster);
        }

        private int GetNormalAttackDamage(
            quaviNix.Entity caster,
            int skillLevel,
            bool spellweaveEmpowered,
            bool stanceEmpowered)
        {
            // Both empowerment bonuses use only weaponAndBaseDamage. Example: combat damage 30
            // plus roll adjustment 6 gives 36. With level power 5, skill damage 10 and attribute
            // damage 6 the total is 57. Spellweave adds RoundToInt(36 * 0.25) = 9 and stance adds
            // RoundToInt(36 * 0.2) = 7, giving 73.
            int weaponDamageVariance = caster.equipment != null
                ? caster.equipment.GetEquippedWeaponDamageRollAdjustment()
                : 0;
            int weaponAndBaseDamage = caster.combat.damage + weaponDamageVariance;
            int amount =
                quaviNix.DamageSkill.GetLevelPower(caster) +
                weaponAndBaseDamage +
                damage.Get(skillLevel) +
                GetOffensiveAttributeDamage(caster);

            if (spellweaveEmpowered)
                amount += Mathf.RoundToInt(weaponAndBaseDamage * 0.25f);
            if (stanceEmpowered)
                amount += Mathf.RoundToInt(weaponAndBaseDamage * 0.2f);
            return amount;
        }

        public override bool CheckSelf(quaviNix.Entity caster, int skillLevel)
        {
            return caster is quaviNix.Player mage &&
                   mage.baseClass == quaviNix.PlayerBaseClass.Mage &&
                   HasMageWeapon(caster) &&
                   base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckDistance(quaviNix.Entity caster, int skillLevel, out Vector3 destination)
        {
            // Without a target the attack counts as out of range, and the destination falls back
            // to the caster's own position.
            if (caster != null && caster.target != null)
            {
                destination = quaviNix.Utils.ClosestPoint(caster.target, caster.transform.position);
                float effectiveRange = IsMageStaff(caster)
                    ? castRange.Get(skillLevel)
                    : ExistingOneHandedMeleeRange;
                return quaviNix.Utils.ClosestDistance(caster, caster.target) <= effectiveRange;
            }

            destination = caster != null ? caster.transform.position : Vector3.zero;
            return false;
        }

        public override void Apply(quaviNix.Entity caster, int skillLevel)
        {
            var player = caster as quaviNix.Player;
            // The target is read once up front, so every Begin, damage and Complete call below
            // refers to the same entity.
            quaviNix.Entity captured = caster.target;
            var spellweaveRuntime = player != null
                ? player.GetComponent<MageSpellweaveRuntime>()
                : null;
            var battlemageStanceRuntime = player != null
                ? player.GetComponent<BattlemageElementalStanceRuntime>()
                : null;
            // Begin runs only when the runtime exists. A true result means the runtime now holds
            // this target as pending and expects a matching Complete call.
            bool spellweaveEmpowered = spellweaveRuntime != null &&
                                      spellweaveRuntime.BeginNormalAttack(captured);
            bool stanceEmpowered = battlemageStanceRuntime != null &&
                                   battlemageStanceRuntime.BeginEmpoweredNormalAttack(player, captured);
            int amount = GetNormalAttackDamage(
                caster, skillLevel, spellweaveEmpowered, stanceEmpowered);
            // The player's damage is scaled down for the actual hit, while the unscaled amount
            // still goes to the physical rider. Example: 73 for a player who is not a pure caster
            // becomes RoundToInt(73 * 0.35) = 26.
            int casterIndependentAmount = PlayerNormalAttackDamage.ScaleDirect(caster, amount);

            if (!IsMageStaff(caster))
            {
                // Reading health before the hit lets the code measure the damage that actually
                // landed instead of trusting the requested amount. The rider fires only when
                // health dropped.
                int before = captured.health.current;
                caster.combat.DealDamageAt(captured, casterIndependentAmount, stunChance.Get(skillLevel), stunTime.Get(skillLevel), threatMultiplier, false);
                if (captured.health.current < before)
                    BattlemageElementalStanceRuntime.ApplyPhysicalRider(player, captured, amount, stanceEmpowered);
                // spellweaveRuntime is non-null here because Begin only returns true on an
                // existing runtime; the same holds for the stance runtime below.
                if (spellweaveEmpowered)
                    spellweaveRuntime.CompleteNormalAttack(
                        captured,
                        Mathf.Max(0, before - captured.health.current));
                if (stanceEmpowered)
                    battlemageStanceRuntime.CompleteEmpoweredNormalAttack(
                        captured,
                        Mathf.Max(0, before - captured.health.current));
                return;
            }

            if (projectile == null)
            {
                Debug.LogWarning(name + ": missing projectile");
                // Closes the armed stance attack with zero damage so it does not stay pending.
                if (stanceEmpowered)
                    battlemageStanceRuntime.CompleteEmpoweredNormalAttack(captured, 0);
                return;
            }

            // The projectile starts at the skill effect mount when there is one, otherwise at the
            // caster's own transform.
            Transform mount = caster.skills != null && caster.skills.effectMount != null
                ? caster.skills.effectMount
                : caster.transform;
            var instance = Object.Instantiate(
                projectile.gameObject,
                mount.position,
                mount.rotation);
            var effect = instance.GetComponent<quaviNix.ProjectileSkillEffect>();
            // The impact components are added before the effect is initialized and spawned, so
            // their handlers are subscribed by the time the projectile can resolve.
            if (spellweaveEmpowered)
            {
                var completion = instance.AddComponent<MageSpellweaveNormalAttackImpact>();
                completion.Initialize(spellweaveRuntime, captured, effect);
            }
            if (stanceEmpowered)
            {
                var completion = instance.AddComponent<BattlemageElementalStanceNormalAttackImpact>();
                completion.Initialize(battlemageStanceRuntime, captured, effect);
            }
            effect.Initialize(caster, caster.target);
            // The projectile carries the scaled amount. The spellweave and stance completions
            // receive whatever finalDamage it reports on impact.
            effect.damage = casterIndependentAmount;
            effect.stunChance = stunChance.Get(skillLevel);
            effect.stunTime = stunTime.Get(skillLevel);
            effect.threatMultiplier = threatMultiplier;
            // Mirror spawns the instance on the network for connected clients.
            NetworkServer.Spawn(instance);
        }
    }

    /// <summary>
    /// Lives on a spawned projectile and closes the stance runtime's empowered attack. It reports
    /// the damage from the impact, or zero if the projectile is destroyed without resolving.
    /// </summary>
    internal sealed class BattlemageElementalStanceNormalAttackImpact : MonoBehaviour
    {
        private BattlemageElementalStanceRuntime runtime;
        private quaviNix.Entity target;
        private quaviNix.ProjectileSkillEffect effect;
        private bool resolved;

        public void Initialize(
            BattlemageElementalStanceRuntime sourceRuntime,
            quaviNix.Entity sourceTarget,
            quaviNix.ProjectileSkillEffect projectile)
        {
            runtime = sourceRuntime;
            target = sourceTarget;
            effect = projectile;
            // Subscribes to the projectile's server impact event, so Initialize must be given a
            // non-null projectile.
            effect.onServerImpactResolved += OnServerImpactResolved;
        }

        /// <summary>
        /// Unhooks from the event. If no impact was ever reported, it completes with zero so the
        /// runtime is not left waiting.
        /// </summary>
        private void OnDestroy()
        {
            if (effect != null)
                effect.onServerImpactResolved -= OnServerImpactResolved;
            if (!resolved && runtime != null)
                runtime.CompleteEmpoweredNormalAttack(target, 0);
        }

        private void OnServerImpactResolved(
            quaviNix.ProjectileSkillEffect source,
            quaviNix.Entity resolvedTarget,
            int finalDamage)
        {
            resolved = true;
            // A hit on some other entity marks the projectile as resolved and completes the
            // attack with zero damage.
            if (runtime != null)
                runtime.CompleteEmpoweredNormalAttack(target, resolvedTarget == target ? finalDamage : 0);
        }
    }

    /// <summary>
    /// Spellweave counterpart of the stance impact component, with the same subscribe, resolve and
    /// destroy flow against MageSpellweaveRuntime.
    /// </summary>
    internal sealed class MageSpellweaveNormalAttackImpact : MonoBehaviour
    {
        private MageSpellweaveRuntime runtime;
        private quaviNix.Entity target;
        private quaviNix.ProjectileSkillEffect effect;
        private bool resolved;

        public void Initialize(
            MageSpellweaveRuntime sourceRuntime,
            quaviNix.Entity sourceTarget,
            quaviNix.ProjectileSkillEffect projectile)
        {
            runtime = sourceRuntime;
            target = sourceTarget;
            effect = projectile;
            effect.onServerImpactResolved += OnServerImpactResolved;
        }

        private void OnDestroy()
        {
            if (effect != null)
                effect.onServerImpactResolved -= OnServerImpactResolved;

            // Missed or invalidated projectiles do not consume the stored effect.
            if (!resolved && runtime != null)
                runtime.CompleteNormalAttack(target, 0);
        }

        private void OnServerImpactResolved(
            quaviNix.ProjectileSkillEffect source,
            quaviNix.Entity resolvedTarget,
            int finalDamage)
        {
            // Marks the attack as reported so OnDestroy does not complete it again with zero.
            resolved = true;
            if (runtime != null)
                runtime.CompleteNormalAttack(target, resolvedTarget == target ? finalDamage : 0);
        }
    }
}
