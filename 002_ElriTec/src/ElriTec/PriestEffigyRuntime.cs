/*
 * Server-side effigy tied to an eligible Priest player: SummonAt anchors it at a resolved ground
 * point for 15 seconds. While it stands it banks a share of the owner's heal-skill restores, and
 * every pulse interval it heals the most injured valid target near the anchor. At expiry it splits
 * the banked pool among up to five injured entities. Update drives pulses and the final release.
 * Death, loss of eligibility or destruction end the effigy through ClearWithoutRelease, which
 * drops the pool. The releasing and pulsing flags stop the effigy's own heals from being banked,
 * and the three collections are scratch buffers reused by both pulse and release.
 */
using Mirror;
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>Server-owned Battle Priest mule for Priest Effigy.</summary>
    public sealed class PriestEffigyRuntime : MonoBehaviour
    {
        /// <summary>
        /// Lifetime in seconds; SummonAt sets expiry to the current network time plus this.
        /// </summary>
        public const float DurationSeconds = 15f;
        /// <summary>
        /// Share of each qualifying restore that is banked, so a 50-point heal adds 10 to the pool.
        /// </summary>
        public const float StorageFraction = 0.20f;
        /// <summary>
        /// Used both as the physics query radius and as the squared-distance check in
        /// AddInjuredCandidate.
        /// </summary>
        public const float BurstRadius = 20f;
        public const int MaximumRecipients = 5;
        /// <summary>
        /// Used only when no skill template is set; otherwise the template's interval applies,
        /// clamped to at least 0.25.
        /// </summary>
        public const float DefaultPulseInterval = 2f;
        public const float DefaultPulseRadius = 15f;

        Player owner;
        PriestEffigySkill template;
        /// <summary>
        /// releasing and pulsing are true only while the effigy itself is healing, so
        /// OnEffectiveHealthRestored ignores those restores.
        /// </summary>
        bool active, releasing, pulsing;
        Vector3 anchorPosition;
        /// <summary>
        /// Both are NetworkTime.time values in seconds.
        /// </summary>
        double expiry, nextPulseTime;
        /// <summary>
        /// Kept as a float so fractional 20% shares add up; a release with less than 1 stored heals
        /// no one.
        /// </summary>
        float storedHealing;
        GameObject fieldPresentation;
        /// <summary>
        /// OverlapSphereNonAlloc fills at most 64 colliders and ignores any beyond that.
        /// </summary>
        readonly Collider[] hitsBuffer = new Collider[64];
        readonly List<Entity> candidates = new List<Entity>(64);
        readonly List<Entity> recipients = new List<Entity>(MaximumRecipients);
        int skillLevel = 1;

        public bool IsActive { get { return active; } }
        public Vector3 AnchorPosition { get { return anchorPosition; } }
        public float StoredHealing { get { return storedHealing; } }

        void Awake()
        {
            owner = GetComponent<Player>();
            // Subscribing in Awake ties the effigy to the owner's life, so an empty health bar
            // ends it without a burst.
            if (owner != null && owner.health != null) owner.health.onEmpty.AddListener(ClearWithoutRelease);
            // The event is static, so OnDestroy must unsubscribe or the static event would keep
            // calling into this component after it is destroyed.
            ServerHealingEvents.onEffectiveHealthRestored += OnEffectiveHealthRestored;
        }

        void OnDestroy()
        {
            ServerHealingEvents.onEffectiveHealthRestored -= OnEffectiveHealthRestored;
            if (owner != null && owner.health != null) owner.health.onEmpty.RemoveListener(ClearWithoutRelease);
            ClearWithoutRelease();
        }

        void Update()
        {
            // All effigy logic is server-only; clients only see the visual set through the player.
            if (!NetworkServer.active || !active) return;
            // Eligibility is rechecked every frame, so a change of class, specialization or weapon
            // mid-effect discards the pool instead of releasing it.
            if (!IsEligible(owner) || owner.health == null || owner.health.current <= 0) { ClearWithoutRelease(); return; }
            // Pulses are skipped once expiry is reached, so the frame that reaches expiry releases
            // without a last pulse.
            if (NetworkTime.time >= nextPulseTime && NetworkTime.time < expiry) PulseMaintenanceHeal();
            if (NetworkTime.time >= expiry) ReleaseStoredHealing();
        }

        public static bool IsEligible(Player player)
        {
            return player != null
                && player.baseClass == PlayerBaseClass.Acolyte
                && player.specialization == SpecializationId.Priest
                && player.equipment != null
                && player.equipment.GetEquippedWeaponCategory() == "WeaponAcolyteHolyStaff";
        }

        /// <summary>
        /// Returns null on clients or for ineligible players; otherwise it reuses the player's
        /// existing component so each player has at most one.
        /// </summary>
        public static PriestEffigyRuntime GetOrAdd(Player player)
        {
            if (!NetworkServer.active || !IsEligible(player)) return null;
            PriestEffigyRuntime runtime = player.GetComponent<PriestEffigyRuntime>();
            return runtime != null ? runtime : player.gameObject.AddComponent<PriestEffigyRuntime>();
        }

        public void SummonAt(Vector3 requestedWorldPosition, PriestEffigySkill skill, int level)
        {
            if (!NetworkServer.active || !IsEligible(owner)) return;
            Vector3 resolved;
            // If the ground point cannot be resolved, the call returns before touching any running
            // effigy.
            if (!WTGroundPoint.TryResolveGround(requestedWorldPosition, owner, out resolved)) return;
            // An effigy that is already active bursts its pool at its old anchor before being
            // replaced.
            if (active) ReleaseStoredHealing();

            template = skill;
            skillLevel = Mathf.Max(1, level);
            active = true;
            releasing = false;
            pulsing = false;
            anchorPosition = resolved;
            storedHealing = 0f;
            expiry = NetworkTime.time + DurationSeconds;
            // The first pulse comes one full interval after the summon, not immediately.
            float interval = skill != null ? Mathf.Max(0.25f, skill.pulseInterval) : DefaultPulseInterval;
            nextPulseTime = NetworkTime.time + interval;
            owner.SetPriestEffigyVisual(true, anchorPosition);

            WTAlphaBuiltVfxCatalog presentations = WTAlphaBuiltVfxCatalog.Load();
            fieldPresentation = WTSkillVfx.PlayGround(presentations != null ? presentations.batchBEffigy : null, owner, anchorPosition, true);
            // The pulse-flash RPC is a fallback used only when PlayEffigyPulse returns false.
            if (!WTAlphaCombatVfx.PlayEffigyPulse(owner, anchorPosition)) owner.RpcPriestEffigyPulseFlash();
        }

        void OnEffectiveHealthRestored(Entity caster, Entity target, int restored)
        {
            // Ignores restores made by the effigy's own pulse or burst, so its heals never feed
            // the pool.
            if (!NetworkServer.active || !active || releasing || pulsing || restored <= 0) return;
            // Only restores made by the owner while their selected skill is a HealSkill are
            // banked; for example, 37 restored adds 7.4.
            if (caster != owner || !IsEligible(owner) || !IsCurrentPriestHealingSkill(owner)) return;
            storedHealing += restored * StorageFraction;
        }

        static bool IsCurrentPriestHealingSkill(Player player)
        {
            if (player == null || player.skills == null) return false;
            int index = player.skills.currentSkill;
            // Bounds check, because currentSkill can be negative or outside the skill list.
            if (index < 0 || index >= player.skills.skills.Count) return false;
            return player.skills.skills[index].data is HealSkill;
        }

        void PulseMaintenanceHeal()
        {
            float interval = template != null ? Mathf.Max(0.25f, template.pulseInterval) : DefaultPulseInterval;
            // The next pulse is scheduled before looking for a target, so an empty area still
            // waits a full interval before the next try.
            nextPulseTime = NetworkTime.time + interval;
            Entity target = FindMostInjuredPulseTarget();
            if (target == null) return;
            // With no template the pulse heals 1.
            int amount = template != null ? template.GetPulseHeal(owner, skillLevel) : 1;
            // The try/finally resets pulsing even if RestoreHealth throws, so later banking is not
            // blocked.
            pulsing = true;
            try
            {
                if (ServerHealingEvents.RestoreHealth(owner, target, amount) > 0) WTAlphaCombatVfx.PlayHolyHeal(owner, target);
            }
            finally { pulsing = false; }
        }

        /// <summary>
        /// Sorts ascending by health fraction, then by distance to the anchor. For example, 40/100
        /// (0.4) is picked before 50/80 (0.625).
        /// </summary>
        Entity FindMostInjuredPulseTarget()
        {
            candidates.Clear();
            float radius = template != null ? Mathf.Max(0.1f, template.pulseRadius) : DefaultPulseRadius;
            // The owner is a candidate first, but still must be within the radius of the anchor.
            AddPulseCandidate(owner);
            int count = Physics.OverlapSphereNonAlloc(anchorPosition, radius, hitsBuffer, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; ++i)
                AddPulseCandidate(hitsBuffer[i] != null ? hitsBuffer[i].GetComponentInParent<Entity>() : null);
            if (candidates.Count == 0) return null;
            candidates.Sort((left, right) =>
            {
                int health = HealthPercent(left).CompareTo(HealthPercent(right));
                return health != 0 ? health : (left.transform.position - anchorPosition).sqrMagnitude.CompareTo((right.transform.position - anchorPosition).sqrMagnitude);
            });
            return candidates[0];
        }

        void AddPulseCandidate(Entity candidate)
        {
            float radius = template != null ? Mathf.Max(0.1f, template.pulseRadius) : DefaultPulseRadius;
            // Contains prevents the same entity being added twice when several of its colliders
            // are hit.
            if (!IsValidPulseTarget(candidate) || candidates.Contains(candidate)) return;
            if ((candidate.transform.position - anchorPosition).sqrMagnitude <= radius * radius) candidates.Add(candidate);
        }

        bool IsValidPulseTarget(Entity candidate)
        {
            // A target must be alive, below max health and of exactly the owner's runtime type.
            // Beyond the owner, only Players whose name is in the owner's party qualify.
            if (owner == null || candidate == null || candidate.health == null || candidate.health.current <= 0 || candidate.health.current >= candidate.health.max || candidate.GetType() != owner.GetType()) return false;
            if (candidate == owner) return true;
            Player player = candidate as Player;
            return player != null && owner.party != null && owner.party.InParty() && owner.party.party.Contains(player.name);
        }

        static float HealthPercent(Entity candidate)
        {
            // A non-positive max counts as full health, so such a candidate sorts last.
            return candidate.health.max <= 0 ? 1f : candidate.health.current / (float)candidate.health.max;
        }

        /// <summary>
        /// Ends the effigy and discards stored healing; it is also the onEmpty listener and runs
        /// from OnDestroy.
        /// </summary>
        public void ClearWithoutRelease()
        {
            if (owner != null && NetworkServer.active) owner.SetPriestEffigyVisual(false, Vector3.zero);
            WTSkillVfx.Stop(fieldPresentation);
            fieldPresentation = null;
            active = false; releasing = false; pulsing = false;
            template = null;
            anchorPosition = Vector3.zero;
            // Timers are set to now rather than left at old values, so they are never in the
            // future while inactive.
            expiry = NetworkTime.time; nextPulseTime = NetworkTime.time; storedHealing = 0f;
            candidates.Clear(); recipients.Clear();
        }

        void ReleaseStoredHealing()
        {
            if (!active) return;
            float pool = storedHealing;
            // The effigy is deactivated and the pool zeroed before any healing, so a second call
            // or an Update in between does nothing.
            active = false;
            storedHealing = 0f;
            expiry = NetworkTime.time;
            if (owner != null && NetworkServer.active) owner.SetPriestEffigyVisual(false, Vector3.zero);
            WTSkillVfx.Stop(fieldPresentation);
            fieldPresentation = null;
            // Pools under 1 end here, since no integer heal could come of them.
            if (pool < 1f) return;

            releasing = true;
            try
            {
                CollectInjuredRecipients();
                DistributePool(pool);
            }
            finally
            {
                releasing = false;
                // The scratch lists are cleared in finally so no stale entity references are kept
                // after the burst.
                candidates.Clear();
                recipients.Clear();
            }
        }

        /// <summary>
        /// Unlike pulse targeting, there is no party check: any injured, living entity of the
        /// owner's exact type within BurstRadius qualifies. Candidates are sorted by missing
        /// fraction, largest first, then by distance, and the first five are kept.
        /// </summary>
        void CollectInjuredRecipients()
        {
            candidates.Clear();
            recipients.Clear();
            AddInjuredCandidate(owner);
            int count = Physics.OverlapSphereNonAlloc(
                anchorPosition, BurstRadius, hitsBuffer,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; ++i)
                AddInjuredCandidate(hitsBuffer[i] != null ? hitsBuffer[i].GetComponentInParent<Entity>() : null);

            candidates.Sort((left, right) =>
            {
                int percent = MissingPercent(right).CompareTo(MissingPercent(left));
                return percent != 0 ? percent : (left.transform.position - anchorPosition).sqrMagnitude.CompareTo((right.transform.position - anchorPosition).sqrMagnitude);
            });
            int maximum = Mathf.Min(MaximumRecipients, candidates.Count);
            for (int i = 0; i < maximum; ++i) recipients.Add(candidates[i]);
        }

        void AddInjuredCandidate(Entity candidate)
        {
            if (candidate == null || candidate.health == null
                || candidate.health.current <= 0
                || candidate.health.current >= candidate.health.max
                || candidate.GetType() != owner.GetType()
                || candidates.Contains(candidate)) return;
            if ((candidate.transform.position - anchorPosition).sqrMagnitude <= BurstRadius * BurstRadius)
                candidates.Add(candidate);
        }

        static float MissingPercent(Entity candidate)
        {
            // A non-positive max counts as nothing missing, so such a candidate sorts last.
            return candidate.health.max <= 0
                ? 0f
                : 1f - candidate.health.current / (float)candidate.health.max;
        }

        static int MissingHealth(Entity candidate)
        {
            // Clamped at 0 so overhealed entities never report negative missing health.
            return Mathf.Max(0, candidate.health.max - candidate.health.current);
        }

        /// <summary>
        /// Heals in rounds of equal shares floored to whole points, each capped at the recipient's
        /// missing health. The list is walked backwards so RemoveAt does not skip anyone. For
        /// example, a pool of 23 with three recipients gives a share of 7.67. If one is missing
        /// only 2, the requests are 7, 7 and 2, and 7 remains. The next round splits 3.5, giving 3
        /// and 3, and 1 remains. That round's share of 0.5 floors to 0, so the fallback gives 1 to
        /// recipients[0].
        /// </summary>
        void DistributePool(float pool)
        {
            float remaining = pool;
            // Any fractional remainder below 1 is dropped when the loop ends.
            while (remaining >= 1f && recipients.Count > 0)
            {
                float share = remaining / recipients.Count;
                bool restored = false;
                for (int i = recipients.Count - 1; i >= 0; --i)
                {
                    Entity candidate = recipients[i];
                    int missing = MissingHealth(candidate);
                    if (missing <= 0) { recipients.RemoveAt(i); continue; }
                    int requested = Mathf.Min(missing, Mathf.FloorToInt(share));
                    if (requested <= 0) continue;
                    int actual = ServerHealingEvents.RestoreHealth(owner, candidate, requested, false, HealImpactPresentation.None);
                    // Only the amount RestoreHealth reports is subtracted, so any part not applied
                    // stays in the pool for the next round.
                    remaining -= actual;
                    restored |= actual > 0;
                    if (MissingHealth(candidate) <= 0) recipients.RemoveAt(i);
                }
                // When the share is too small to heal anyone, the whole floored remainder goes to
                // recipients[0]. The loop stops if even that restores nothing, so it cannot spin
                // forever.
                if (!restored && recipients.Count > 0)
                {
                    Entity candidate = recipients[0];
                    int requested = Mathf.Min(MissingHealth(candidate), Mathf.FloorToInt(remaining));
                    if (requested <= 0) break;
                    int actual = ServerHealingEvents.RestoreHealth(owner, candidate, requested, false, HealImpactPresentation.None);
                    remaining -= actual;
                    if (actual <= 0) break;
                }
            }
        }
    }
}
