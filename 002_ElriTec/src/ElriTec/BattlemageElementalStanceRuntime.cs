/*
 * Tracks a player's Battlemage elemental stance, a pool of empowered-attack charges and one stance
 * cooldown shared by every stance. TryActivate sets the stance, refills the charges to four and
 * starts a 9-second cooldown measured in Mirror's NetworkTime. After a damaging hit, physical
 * skills call ResolveSuccessfulPhysicalAbilityHit to decide whether the hit is empowered, then
 * call ApplyPhysicalRider to add burn, slow or storm damage. Normal attacks call
 * BeginEmpoweredNormalAttack and then CompleteEmpoweredNormalAttack, and the two calls are matched
 * by the stored target. While the Elemental Overdrive buff has time left, neither path spends a
 * charge. Clear resets all state when health empties, when the component is destroyed, or when the
 * server finds the player is no longer eligible.
 */
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using quaviNix;

namespace ElriTec
{
    // Shared four-charge capstone state consumed by normal attacks and physical skills.
    public sealed class BattlemageElementalStanceRuntime : MonoBehaviour
    {
        /// <summary>
        /// Seconds added to NetworkTime.time on activation, so switching from Flame to Frost also
        /// waits out this one timer.
        /// </summary>
        public const float SharedCooldown = 9f;
        public const int MaximumEmpoweredAttacks = 4;
        public const float WeaponAttackBonusMultiplier = 0.20f;
        /// <summary>
        /// Fractions of the physical hit's base damage used as the burn value, with a floor of 1.
        /// For example, a base of 100 gives 7 normally and 10 when empowered.
        /// </summary>
        public const float FlameBurnNormalMultiplier = 0.07f;
        public const float FlameBurnEmpoweredMultiplier = 0.10f;
        /// <summary>
        /// Storm damage dealt to a secondary target, with a floor of 1. For example, a base of 100
        /// gives 9 normally and 16 when empowered.
        /// </summary>
        public const float StormRiderNormalMultiplier = 0.09f;
        public const float StormRiderEmpoweredMultiplier = 0.16f;
        const string ElementalOverdriveBuffName = "Elemental Overdrive";
        /// <summary>
        /// Static buffer reused by every storm query, so the query sees at most 24 colliders and
        /// allocates nothing.
        /// </summary>
        static readonly Collider[] stormRiderHits = new Collider[24];

        BattlemageElementalStance stance = BattlemageElementalStance.None;
        int empoweredAttackCharges;
        /// <summary>
        /// Absolute network time at which a new stance may be activated. Its starting value of 0
        /// makes the first activation ready.
        /// </summary>
        double stanceCooldownEnd;
        /// <summary>
        /// Set by BeginEmpoweredNormalAttack. Activation, refill and Clear reset it to null so that
        /// a stale attack cannot spend a fresh charge.
        /// </summary>
        Entity pendingNormalAttackTarget;
        Health health;

        public BattlemageElementalStance CurrentStance => stance;
        /// <summary>
        /// With no stance, the element falls back to Arcane.
        /// </summary>
        public BattlemageAttackElement CurrentAttackElement =>
            stance == BattlemageElementalStance.Flame ? BattlemageAttackElement.Fire :
            stance == BattlemageElementalStance.Frost ? BattlemageAttackElement.Frost :
            stance == BattlemageElementalStance.Storm ? BattlemageAttackElement.Storm :
            BattlemageAttackElement.Arcane;
        public int EmpoweredAttackCharges => empoweredAttackCharges;
        public bool HasActiveStance => stance != BattlemageElementalStance.None;
        public bool IsStanceCooldownReady => NetworkTime.time >= stanceCooldownEnd;

        void Awake()
        {
            health = GetComponent<Health>();
            // Clears stance and charges when health runs out.
            if (health != null) health.onEmpty.AddListener(Clear);
        }

        void OnDestroy()
        {
            if (health != null) health.onEmpty.RemoveListener(Clear);
            Clear();
        }

        /// <summary>
        /// True only for a Mage with the Battlemage specialization whose equipped weapon category
        /// equals "WeaponMageEstoc". A null player or null equipment gives false.
        /// </summary>
        public static bool IsEligible(Player player) =>
            player != null && player.baseClass == PlayerBaseClass.Mage &&
            player.specialization == SpecializationId.Battlemage &&
            player.equipment != null && player.equipment.GetEquippedWeaponCategory() == "WeaponMageEstoc";

        /// <summary>
        /// Returns the existing component or adds a new one. A null player gives null.
        /// </summary>
        public static BattlemageElementalStanceRuntime GetOrAdd(Player player)
        {
            if (player == null) return null;
            BattlemageElementalStanceRuntime runtime = player.GetComponent<BattlemageElementalStanceRuntime>();
            return runtime != null ? runtime : player.gameObject.AddComponent<BattlemageElementalStanceRuntime>();
        }

        void Update()
        {
            // Only the server enforces eligibility.
            if (!NetworkServer.active) return;
            // Clear moves the cooldown end to the current time. The second condition keeps an
            // ineligible player from resetting it every frame once nothing is left to clear.
            if (!IsEligible(GetComponent<Player>()) && (HasActiveStance || empoweredAttackCharges > 0))
                Clear();
        }

        public bool TryActivate(Player player, BattlemageElementalStance value)
        {
            // Rejects None and any call during the cooldown without changing state.
            if (!IsEligible(player) || value == BattlemageElementalStance.None || !IsStanceCooldownReady)
                return false;
            stance = value;
            // Activation always refills the charges to the maximum, even if some remain.
            empoweredAttackCharges = MaximumEmpoweredAttacks;
            pendingNormalAttackTarget = null;
            stanceCooldownEnd = NetworkTime.time + SharedCooldown;
            return true;
        }

        /// <summary>
        /// Refills the charges but keeps the stance and the cooldown as they are.
        /// </summary>
        public bool TrySetEmpoweredChargesToMaximum(Player player)
        {
            if (!IsEligible(player) || !HasActiveStance) return false;
            empoweredAttackCharges = MaximumEmpoweredAttacks;
            pendingNormalAttackTarget = null;
            return true;
        }

        public bool TryConsumeEmpoweredCharge(Player player)
        {
            if (!IsEligible(player) || !HasActiveStance || empoweredAttackCharges <= 0) return false;
            empoweredAttackCharges--;
            return true;
        }

        /// <summary>
        /// Only looks up the runtime and never adds one. Does nothing without a stance or a target.
        /// </summary>
        public static void ApplyPhysicalRider(Player player, Entity target, int baseDamage, bool empowered)
        {
            BattlemageElementalStanceRuntime runtime = player != null ? player.GetComponent<BattlemageElementalStanceRuntime>() : null;
            if (runtime == null || target == null || runtime.CurrentStance == BattlemageElementalStance.None)
                return;

            if (runtime.CurrentStance == BattlemageElementalStance.Flame)
            {
                MageControlStatusRuntime burns = MageControlStatusRuntime.GetOrAdd(target);
                if (burns == null) return;
                // For example, a base of 5 on a normal hit gives 0.35, which rounds to 0 and is
                // raised to 1. The burn lasts 4 s when empowered and 3 s otherwise.
                burns.ApplyBurn(player, Mathf.Max(1, Mathf.RoundToInt(
                    baseDamage * (empowered ? FlameBurnEmpoweredMultiplier : FlameBurnNormalMultiplier))),
                    empowered ? 4f : 3f, "Flame Stance", false);
            }
            else if (runtime.CurrentStance == BattlemageElementalStance.Frost)
            {
                // Passes 0.72 for 2.5 s when empowered, and 0.85 for 2 s otherwise.
                MageControlStatusRuntime.GetOrAdd(target)?.ApplySlow(empowered ? 0.72f : 0.85f, empowered ? 2.5f : 2f);
            }
            else if (runtime.CurrentStance == BattlemageElementalStance.Storm)
            {
                int count = Physics.OverlapSphereNonAlloc(
                    target.transform.position, 4f, stormRiderHits, Physics.DefaultRaycastLayers, // preferred secondary target within 4 m
                    QueryTriggerInteraction.Ignore);
                // The first qualifying collider in buffer order wins, not the nearest one. The
                // break means at most one secondary target is hit.
                for (int index = 0; index < count; index++)
                {
                    Entity secondary = stormRiderHits[index] != null ? stormRiderHits[index].GetComponentInParent<Entity>() : null;
                    if (secondary == null || secondary == target || secondary == player ||
                        secondary.health.current <= 0 || !player.CanAttack(secondary))
                        continue;

                    int damage = Mathf.Max(1, Mathf.RoundToInt(
                        baseDamage * (empowered ? StormRiderEmpoweredMultiplier : StormRiderNormalMultiplier)));
                    // The attribution scope labels only this DealDamageAt call as "Storm Stance".
                    using (WTCombatAttribution.Push("Storm Stance"))
                        player.combat.DealDamageAt(secondary, damage, 0f, 0f, 1f, false);
                    break;
                }
            }
        }

        // Called once after a damaging, untargeted physical ability finds at least one
        // eligible target. Returns true when the attack should be empowered.
        public bool ResolveSuccessfulPhysicalAbilityHit(Player player)
        {
            if (!IsEligible(player) || !HasActiveStance)
                return false;
            // Overdrive empowers the hit without spending a charge.
            if (IsElementalOverdriveActive())
                return true;
            if (empoweredAttackCharges <= 0)
                return false;
            empoweredAttackCharges--;
            return true;
        }

        bool IsElementalOverdriveActive()
        {
            Player player = GetComponent<Player>();
            if (player == null || player.skills == null)
                return false;
            int index = player.skills.GetBuffIndexByName(ElementalOverdriveBuffName);
            // A buff that is present but expired does not count.
            return index >= 0 && player.skills.buffs[index].BuffTimeRemaining() > 0f;
        }

        public bool BeginEmpoweredNormalAttack(Player player, Entity target)
        {
            if (!IsEligible(player) || stance == BattlemageElementalStance.None ||
                empoweredAttackCharges <= 0 || target == null)
                return false;
            // Records the target only, so the charge is spent later on completion. A second call
            // replaces the earlier target.
            pendingNormalAttackTarget = target;
            return true;
        }

        public void CompleteEmpoweredNormalAttack(Entity target, int finalDamage)
        {
            // A completion for a different target is ignored and leaves the pending target in
            // place.
            if (pendingNormalAttackTarget != target)
                return;
            pendingNormalAttackTarget = null;
            // A hit that deals no damage keeps its charge. Max stops the count going below zero if
            // a refill or Clear ran between begin and complete.
            if (finalDamage > 0 && !IsElementalOverdriveActive())
                empoweredAttackCharges = Mathf.Max(0, empoweredAttackCharges - 1);
        }

        public void Clear()
        {
            stance = BattlemageElementalStance.None;
            empoweredAttackCharges = 0;
            // Ends any running cooldown, so after death or loss of eligibility a stance can be
            // activated again at once.
            stanceCooldownEnd = NetworkTime.time;
            pendingNormalAttackTarget = null;
        }
    }
}
