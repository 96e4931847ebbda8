/*
 * Keeps a Priest's placed healing field running on the server and heals party members inside it in
 * timed pulses. SummonAt anchors the field on resolved ground, stores the skill asset and level,
 * and schedules the pulses. Update then calls Pulse on schedule until five pulses have run or the
 * duration ends. Each pulse gathers injured entities of the owner's type near the anchor, keeps
 * the owner and party members, sorts them by need and heals up to the target cap. Clear removes
 * the field on death, destruction, expiry or lost eligibility.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [DisallowMultipleComponent]
    public sealed class PriestSalvationRuntime : MonoBehaviour
    {
        private Player owner;
        private PriestSalvationSkill template;
        private bool active;
        private Vector3 anchorPosition;
        /// <summary>
        /// Both values are NetworkTime seconds. expiry ends the field, and nextPulseTime advances
        /// on a fixed grid that starts at the summon.
        /// </summary>
        private double expiry;
        private double nextPulseTime;
        /// <summary>
        /// Counts pulses since the last SummonAt. Update stops pulsing when the count reaches 5.
        /// </summary>
        private int pulsesEmitted;
        private GameObject fieldPresentation;
        /// <summary>
        /// Per-instance buffers reused by every pulse of this owner's field. The overlap reports at
        /// most 64 colliders.
        /// </summary>
        private readonly Collider[] hitsBuffer = new Collider[64];
        private readonly List<Entity> candidates = new List<Entity>(64);
        private int skillLevel = 1;

        public bool IsActive => active;
        public Vector3 AnchorPosition => anchorPosition;
        public int PulsesEmitted => pulsesEmitted;

        private void Awake()
        {
            // Registered here and removed in OnDestroy, so a destroyed runtime is not called back
            // when the owner's health empties.
            owner = GetComponent<Player>();
            if (owner != null && owner.health != null)
                owner.health.onEmpty.AddListener(Clear);
        }

        private void OnDestroy()
        {
            if (owner != null && owner.health != null)
                owner.health.onEmpty.RemoveListener(Clear);
            Clear();
        }

        private void Update()
        {
            // All field logic runs on the server only. Clients never advance the timers.
            if (!NetworkServer.active) return;
            if (!active) return;
            // Unequipping the holy staff, losing the specialization or dying ends the field at
            // once.
            if (!IsEligible(owner) || owner.health == null || owner.health.current <= 0)
            {
                Clear();
                return;
            }
            if (NetworkTime.time >= expiry)
            {
                Clear();
                return;
            }
            // For example, a field summoned at time 100 pulses at 102, 104, 106, 108 and 110, and
            // Clear runs at 112.
            if (pulsesEmitted < 5 && NetworkTime.time >= nextPulseTime)
                Pulse();
        }

        public static bool IsEligible(Player player)
        {
            // The same eligibility rule as the skills' own gate. It is checked again here because
            // the runtime keeps running after the cast.
            return player != null
                && player.baseClass == PlayerBaseClass.Acolyte
                && player.specialization == SpecializationId.Priest
                && player.equipment != null
                && player.equipment.GetEquippedWeaponCategory() == "WeaponAcolyteHolyStaff";
        }

        public static PriestSalvationRuntime GetOrAdd(Player player)
        {
            // Returns null on clients and for ineligible players, so callers must handle null.
            // Otherwise it reuses the existing component.
            if (!NetworkServer.active || !IsEligible(player)) return null;
            PriestSalvationRuntime runtime = player.GetComponent<PriestSalvationRuntime>();
            return runtime != null ? runtime : player.gameObject.AddComponent<PriestSalvationRuntime>();
        }

        public void SummonAt(Vector3 requestedWorldPosition, PriestSalvationSkill skill, int level)
        {
            // A summon while a field is active is ignored; the existing field does not move.
            if (!NetworkServer.active || !IsEligible(owner) || active) return;
            Vector3 grounded;
            // If no ground is found for the requested point, nothing changes and no field is
            // created.
            if (!WTGroundPoint.TryResolveGround(requestedWorldPosition, owner, out grounded)) return;

            template = skill;
            // Levels below 1 are raised to 1 before the heal is scaled.
            skillLevel = Mathf.Max(1, level);
            active = true;
            pulsesEmitted = 0;
            anchorPosition = grounded;
            expiry = NetworkTime.time + PriestSalvationSkill.DurationSeconds;
            // The first pulse comes one interval after the summon, not at the moment of summoning.
            nextPulseTime = NetworkTime.time + PriestSalvationSkill.PulseIntervalSeconds;
            owner.SetPriestSalvationVisual(true, anchorPosition);
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            fieldPresentation = WTSkillVfx.PlayGround(
                catalog != null ? catalog.batchBEffigy : null,
                owner,
                anchorPosition,
                true);
            // If the effigy pulse effect cannot be played, an RPC flash is sent instead.
            if (!WTAlphaCombatVfx.PlayEffigyPulse(owner, anchorPosition))
                owner.RpcPriestSalvationPulseFlash();
        }

        private void Pulse()
        {
            // Adding the interval to the previous due time, not to the current time, keeps pulses
            // on the 2-second grid when a frame runs late. If several intervals were missed, one
            // pulse fires per frame until the schedule catches up.
            nextPulseTime += PriestSalvationSkill.PulseIntervalSeconds;
            pulsesEmitted++;
            // The heal is computed once per pulse, and every chosen target is offered that same
            // amount.
            int heal = PriestSalvationSkill.GetPulseHeal(owner, skillLevel, template);
            CollectInjuredTargets();
            int chosen = Mathf.Min(PriestSalvationSkill.MaximumTargets, candidates.Count);
            for (int i = 0; i < chosen; ++i)
            {
                if (ServerHealingEvents.RestoreHealth(
                        owner, candidates[i], heal, false) > 0)
                {
                    WTAlphaCombatVfx.PlayHolyHeal(owner, candidates[i]);
                }
            }
        }

        private void CollectInjuredTargets()
        {
            candidates.Clear();
            AddCandidate(owner);
            // Falls back to 20 when no skill asset is stored, and never goes below 0.1.
            float radius = template != null ? Mathf.Max(0.1f, template.pulseRadius) : 20f;
            int hits = Physics.OverlapSphereNonAlloc(
                anchorPosition, radius, hitsBuffer,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; ++i)
            {
                Entity candidate = hitsBuffer[i] != null
                    ? hitsBuffer[i].GetComponentInParent<Entity>()
                    : null;
                AddCandidate(candidate);
            }
            // Sorts by missing health fraction, highest first, with ties broken by distance to the
            // anchor, not to the owner.
            candidates.Sort((left, right) =>
            {
                int missing = MissingPercent(right).CompareTo(MissingPercent(left));
                return missing != 0 ? missing
                    : (left.transform.position - anchorPosition).sqrMagnitude.CompareTo(
                        (right.transform.position - anchorPosition).sqrMagnitude);
            });
        }

        private void AddCandidate(Entity candidate)
        {
            // Besides the overlap test, the entity's own position must lie within the radius. This
            // matters for the owner, who is added without any overlap test, and for entities whose
            // collider touches the sphere while their origin is outside it.
            if (!IsValidTarget(candidate) || candidates.Contains(candidate)) return;
            float radius = template != null
                ? Mathf.Max(0.1f, template.pulseRadius)
                : 20f;
            if ((candidate.transform.position - anchorPosition).sqrMagnitude <= radius * radius)
                candidates.Add(candidate);
        }

        private bool IsValidTarget(Entity candidate)
        {
            // Only living, injured entities of the owner's exact runtime type qualify. Full-health
            // entities are excluded, so a pulse with no injured allies heals nobody.
            if (owner == null || candidate == null || candidate.health == null
                || candidate.health.current <= 0
                || candidate.health.current >= candidate.health.max
                || candidate.GetType() != owner.GetType())
                return false;
            if (candidate == owner) return true;
            Player player = candidate as Player;
            // Other players qualify only while the owner is in a party, and their membership is
            // matched by name.
            return player != null && owner.party != null && owner.party.InParty()
                && owner.party.party.Contains(player.name);
        }

        private static float MissingPercent(Entity candidate)
        {
            return candidate.health.max <= 0
                ? 0f
                : 1f - candidate.health.current / (float)candidate.health.max;
        }

        public void Clear()
        {
            // The visual is switched off only on the server. The timers are reset to now so a
            // later SummonAt starts fresh.
            if (owner != null && NetworkServer.active)
                owner.SetPriestSalvationVisual(false, Vector3.zero);
            WTSkillVfx.Stop(fieldPresentation);
            fieldPresentation = null;
            active = false;
            template = null;
            anchorPosition = Vector3.zero;
            expiry = NetworkTime.time;
            nextPulseTime = NetworkTime.time;
            pulsesEmitted = 0;
            candidates.Clear();
        }

        public static bool IsWithinRadius(Vector3 origin, Vector3 point, float radius)
        {
            // The boundary is inclusive and uses squared distances. For example, origin at zero,
            // point (3,4,0) and radius 5 give 25 <= 25, which is true.
            return (point - origin).sqrMagnitude <= radius * radius;
        }

        public static bool WouldSelect(Player caster, Entity candidate,
                                       Vector3 origin, float radius)
        {
            // A static form of the selection done by IsValidTarget plus AddCandidate. It takes an
            // explicit origin and radius, so it can be evaluated without an active field.
            if (caster == null || candidate == null || candidate.health == null
                || candidate.health.current <= 0
                || candidate.health.current >= candidate.health.max
                || candidate.GetType() != caster.GetType())
                return false;
            if (!IsWithinRadius(origin, candidate.transform.position, radius))
                return false;
            if (candidate == caster) return true;
            Player player = candidate as Player;
            return player != null && caster.party != null && caster.party.InParty()
                && caster.party.party.Contains(player.name);
        }
    }
}
