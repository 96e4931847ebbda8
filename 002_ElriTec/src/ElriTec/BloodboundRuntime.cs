/*
 * Keeps per-player server state for the Bloodbound specializations and answers the health system's
 * max-health and recovery multiplier queries. The component is added on demand through GetOrAdd,
 * including from a static hook that runs before a Bloodbound player's health recovers. Cast entry
 * points such as Mark, ApplyPlague, ApplySanguineBrand and StartBloodSurge store targets plus end
 * and next-pulse times measured in NetworkTime.time. Update and the combat damage event then act
 * on those times. The plague target list is copied as net ids into PlayerSkills, and the static
 * Collect methods read that copy to build status icons for the UI.
 */
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    // Server-owned runtime state for the Bloodbound specializations:
    // Bloodforged's surge, plague and mark effects, and Bloodmender's
    // brand and recovery redirection.
    [DisallowMultipleComponent]
    public sealed class BloodboundRuntime : MonoBehaviour, IMaxHealthMultiplier, ITemporaryMaxHealthMultiplier, IHealthRecoveryMultiplier, IHealthRecoveryOverflow
    {
        /// <summary>
        /// Returned as the flat recovery multiplier for any Bloodmender, in place of the
        /// Bloodthirst multiplier.
        /// </summary>
        public const float BloodmenderRegenMultiplier = 2f;
        /// <summary>
        /// Maximum distance from the Bloodmender, in world units, at which a party ally can receive
        /// redirected recovery.
        /// </summary>
        public const float BloodOverflowRange = 20f;
        /// <summary>
        /// Health percentage at or below which IsBloodthirstEligible holds, measured against
        /// costBasisMaximum rather than max.
        /// </summary>
        public const int BloodthirstThresholdPercent = 30;
        public const float BloodthirstRecoveryMultiplier = 1.3f;

        /// <summary>
        /// Cached in Awake; most methods still null-check it before reading class, health or party.
        /// </summary>
        Player player;
        double bloodSurgeEnd; // NetworkTime.time; 0 when inactive
        /// <summary>
        /// A value of zero or less is treated by ApplyPlague as "no tick scheduled".
        /// </summary>
        double nextPlagueTick;
        int plagueDamage; // the cast's per-tick pool, split across occupants
        /// <summary>
        /// Skill damage percent captured at cast time and pushed around every tick, so later ticks
        /// use the cast's value rather than the current one.
        /// </summary>
        float plagueSkillDamagePercent;
        float plagueDuration;
        double plagueEnd;
        /// <summary>
        /// Entities sharing the current plague; each tick divides plagueDamage among them.
        /// </summary>
        readonly HashSet<Entity> plagued = new HashSet<Entity>();
        float plagueTickSeconds = 1f;
        /// <summary>
        /// Zones this player created, pruned lazily once destroyed and removed through RemoveZone.
        /// </summary>
        readonly List<SanguineGroundZone> zones = new List<SanguineGroundZone>();
        Entity bloodmarkTarget;
        double bloodmarkEnd;
        /// <summary>
        /// Earliest time the next Bloodmark heal may fire; Mark resets it to 0 so the first
        /// qualifying hit heals at once.
        /// </summary>
        double nextBloodmarkPulse;
        float bloodmarkRadius = 12f;
        float bloodmarkHealPercent = 0.005f;
        Entity sanguineBrandTarget;
        double sanguineBrandEnd;
        double nextSanguineBrandPulse;
        float sanguineBrandCadence = 3f;
        int sanguineBrandDamage;
        float sanguineBrandSkillDamagePercent;

        public bool VeinStepAllyCastLocked { get; private set; }

        public void SetVeinStepAllyCastLocked(bool locked)
        {
            VeinStepAllyCastLocked = locked;
        }

        /// <summary>
        /// Stays false while bloodSurgeEnd is at or before the current network time, including its
        /// inactive value of 0.
        /// </summary>
        public bool IsBloodSurgeActive => NetworkTime.time < bloodSurgeEnd;
        /// <summary>
        /// Both base class and specialization must match, so a specialization change makes Update
        /// drop that specialization's effects.
        /// </summary>
        bool IsBloodforged => player != null && player.baseClass == PlayerBaseClass.Bloodbound && player.specialization == SpecializationId.Bloodforged;
        bool IsBloodmender => player != null && player.baseClass == PlayerBaseClass.Bloodbound && player.specialization == SpecializationId.Bloodmender;

        void Awake()
        {
            // The Player component on the same object is the owner of every effect here.
            player = GetComponent<Player>();
        }

        // Combat-resolved, server-side damage notifications:
        // Bloodmark's heal pulse keys off a player's own attack
        // landing on the marked target.
        void OnEnable() { Combat.onServerDamageResolved += OnDamageResolved; }
        /// <summary>
        /// Unsubscribing matches OnEnable so the static event never calls back into a disabled or
        /// destroyed component.
        /// </summary>
        void OnDisable() { Combat.onServerDamageResolved -= OnDamageResolved; }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the hook is in place before
        /// any health recovery.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void RegisterRecoverHook()
        {
            // Removing first keeps a repeated registration from attaching the handler twice.
            Health.beforeServerRecover -= EnsureForRecover;
            Health.beforeServerRecover += EnsureForRecover;
        }

        /// <summary>
        /// Makes sure any Bloodbound player has this component before recovery is applied, even if
        /// no skill has added it yet.
        /// </summary>
        static void EnsureForRecover(Health health)
        {
            if (health == null) return;
            Player player = health.GetComponent<Player>();
            if (player == null || player.baseClass != PlayerBaseClass.Bloodbound) return;
            GetOrAdd(player);
        }

        public static BloodboundRuntime GetOrAdd(Player player)
        {
            if (player == null) return null;
            BloodboundRuntime runtime = player.GetComponent<BloodboundRuntime>();
            // Reuses an existing component, so each player object carries at most one.
            return runtime != null ? runtime : player.gameObject.AddComponent<BloodboundRuntime>();
        }

        public float GetMaxHealthMultiplier()
        {
            // The 1.2 bonus applies to every Bloodbound specialization while the surge window is
            // open.
            return IsBloodSurgeActive && player != null && player.baseClass == PlayerBaseClass.Bloodbound ? 1.2f : 1f;
        }

        public float GetHealthRecoveryMultiplier()
        {
            // Non-Bloodmenders get 1 unless they are Bloodforged and under the Bloodthirst
            // threshold.
            return IsBloodmender ? BloodmenderRegenMultiplier : GetBloodthirstRecoveryMultiplier(player);
        }

        public static bool IsBloodthirstEligible(Health health)
        {
            // Integer cross-multiplication avoids division: with costBasisMaximum 100, current 30
            // gives 3000 <= 3000 and qualifies, while 31 gives 3100 and does not. Zero health
            // never qualifies.
            return health != null && health.current > 0 && health.current * 100 <= health.costBasisMaximum * BloodthirstThresholdPercent;
        }

        public static float GetBloodthirstRecoveryMultiplier(Player player)
        {
            // The bonus scales with character level through WTAbilityEvolutionStage rather than
            // using the constant above.
            return player != null && player.health != null && player.health.current > 0 && player.baseClass == PlayerBaseClass.Bloodbound && player.specialization == SpecializationId.Bloodforged && IsBloodthirstEligible(player.health)
                ? WTAbilityEvolutionStage.BloodthirstRecoveryMultiplier(ScriptableSkill.CharacterLevel(player))
                : 1f;
        }

        public static int ApplyBloodthirstOwnedHeal(Player player, int amount)
        {
            if (amount <= 0) return 0;
            float multiplier = GetBloodthirstRecoveryMultiplier(player);
            // No bonus returns the amount unchanged; otherwise it is rounded and kept at least 1,
            // so 10 with a 1.3 multiplier gives 13.
            return multiplier <= 1f ? amount : Mathf.Max(1, Mathf.RoundToInt(amount * multiplier));
        }

        // Blood Surge: raises maximum health while the window is open.
        [Server]
        public void StartBloodSurge(float duration)
        {
            // Max only extends the window: if it already ends at 50 and a 5-second cast comes at
            // 40, the end stays 50.
            bloodSurgeEnd = Math.Max(bloodSurgeEnd, NetworkTime.time + duration);
            // At qualifying levels, a surge defense of 0.9 is also set on the protection runtime
            // for the same duration.
            if (player != null && WTAbilityEvolutionStage.BloodforgedSurgeDefenseActive(player.specialization, ScriptableSkill.CharacterLevel(player)))
                BloodmenderProtectionRuntime.GetOrAdd(player)?.SetSurgeDefense(duration, 0.9f);
        }

        // Bloodmark: one active mark per Bloodforged player; hits on the
        // marked target heal nearby party members.
        [Server]
        public void Mark(Entity target, float duration, float radius, float healPercent)
        {
            // Only Bloodforged can mark; a new mark replaces the previous target and its settings.
            if (!IsBloodforged || target == null) return;
            bloodmarkTarget = target;
            // Duration is floored at 0.1 seconds; radius and heal percent are clamped to
            // non-negative values.
            bloodmarkEnd = NetworkTime.time + Mathf.Max(0.1f, duration);
            nextBloodmarkPulse = 0;
            bloodmarkRadius = Mathf.Max(0f, radius);
            bloodmarkHealPercent = Mathf.Max(0f, healPercent);
        }

        void OnDamageResolved(Entity attacker, Entity target, int finalDamage, float unusedThreat)
        {
            // Acts only on server-side hits this player lands on its own marked target with
            // positive damage.
            if (!NetworkServer.active || !IsBloodforged || attacker != player || target == null || target != bloodmarkTarget || finalDamage <= 0) return;
            if (NetworkTime.time >= bloodmarkEnd || NetworkTime.time < nextBloodmarkPulse) return;
            // Limits heal pulses to one per second for each mark.
            nextBloodmarkPulse = NetworkTime.time + 1;
            // The set removes duplicates when the player also appears in its own party member
            // list.
            HashSet<Player> recipients = new HashSet<Player> { player };
            if (player.party != null && player.party.InParty() && player.party.party.members != null)
                foreach (string member in player.party.party.members)
                    if (Player.onlinePlayers.TryGetValue(member, out Player ally) && ally != null) recipients.Add(ally);
            foreach (Player ally in recipients)
                if (ally.health != null && ally.health.current > 0 && (ally.transform.position - player.transform.position).sqrMagnitude <= bloodmarkRadius * bloodmarkRadius)
                {
                    // Each recipient heals a share of its own maximum: max 2000 at 0.005 gives 10,
                    // at least 1.
                    int restored = Mathf.Max(1, Mathf.RoundToInt(ally.health.max * bloodmarkHealPercent));
                    // Only the caster's own heal gets the Bloodthirst bonus.
                    if (ally == player) restored = ApplyBloodthirstOwnedHeal(player, restored);
                    ServerHealingEvents.RestoreHealth(player, ally, restored);
                }
        }

        // Blood Cost: a percentage of the cost-basis maximum health, at least 1.
        int HealthCost(float percent)
        {
            // With no health, maximum is 0 and the cost falls to the floor of 1.
            int maximum = player != null && player.health != null ? player.health.costBasisMaximum : 0;
            // Rounded up: 333 cost-basis health at 0.1 gives 33.3, so the cost is 34.
            return Mathf.Max(1, Mathf.CeilToInt(maximum * Mathf.Max(0f, percent)));
        }
        [Server] public bool TryPayHealthPercent(float percent) { return TryPayHealthPercent(percent, out _); }
        [Server] public bool TryPayHealthPercent(float percent, out int paid)
        {
            paid = 0;
            if (player == null || player.health == null) return false;
            int cost = HealthCost(percent);
            // Strictly greater health is required, so paying never brings health to 0; health
            // equal to the cost is refused.
            if (player.health.current <= cost) return false;
            // Deducted directly from current health, outside the combat damage path.
            player.health.current -= cost;
            paid = cost;
            return true;
        }
        public bool TryCanPayHealthPercent(float percent)
        {
            // Applies the same rule as TryPayHealthPercent without deducting, so callers can check
            // before committing.
            return player != null && player.health != null && player.health.current > HealthCost(percent);
        }

        // Bloodmender's Blood Economy: recovery that a full-health
        // Bloodmender cannot use goes to the most injured party ally in range.
        [Mirror.ServerAttribute]
        public int RedirectUnusedRecovery(int unusedAmount)
        {
            // Redirects only while the Bloodmender is alive and at or above full health; otherwise
            // it reports 0 redirected.
            if (!NetworkServer.active || !IsBloodmender || unusedAmount <= 0
                || player == null || player.health == null || player.health.current <= 0 || player.health.current < player.health.max)
                return 0;
            Player ally = LowestInjuredPartyAlly(BloodOverflowRange);
            if (ally == null) return 0;
            // Returns whatever RestoreHealth reports for the ally.
            return ServerHealingEvents.RestoreHealth(player, ally, unusedAmount);
        }

        Player LowestInjuredPartyAlly(float range)
        {
            if (player.party == null || !player.party.InParty() || player.party.party.members == null) return null;
            // Full-health allies are skipped below, so the first valid ally is taken through best
            // == null despite bestPercent starting at 1.
            Player best = null; float bestPercent = 1f;
            float rangeSq = range * range;
            foreach (string member in player.party.party.members)
            {
                if (!Player.onlinePlayers.TryGetValue(member, out Player ally) || ally == null || ally == player || ally.health == null || ally.health.current <= 0 || ally.health.current >= ally.health.max) continue;
                if ((ally.transform.position - player.transform.position).sqrMagnitude > rangeSq) continue;
                // Lower fraction wins: an ally at 300/1000 (0.3) is chosen over one at 500/600
                // (about 0.83).
                float percent = (float)ally.health.current / ally.health.max;
                if (best == null || percent < bestPercent) { best = ally; bestPercent = percent; }
            }
            return best;
        }

        [Mirror.ServerAttribute]
        public void TriggerHemocycle(int qualifyingDamage, float conversion, bool isBloodbreak = false)
        {
            if (!NetworkServer.active || !IsBloodmender || qualifyingDamage <= 0) return;
            // The cast's conversion is adjusted for level, Blood Surge and Bloodbreak, then
            // clamped to 0..1 below.
            conversion = WTAbilityEvolutionStage.BloodmenderHemocycleConversion(ScriptableSkill.CharacterLevel(player), IsBloodSurgeActive, isBloodbreak, conversion);
            int healed = Mathf.Max(1, Mathf.FloorToInt(qualifyingDamage * Mathf.Clamp01(conversion)));
            // The self heal is a quarter on top of the pool: 200 damage at 0.5 conversion gives
            // healed 100 and self 25.
            int self = Mathf.Max(1, Mathf.FloorToInt(healed * 0.25f));
            ServerHealingEvents.RestoreHealth(player, player, self, true);
            List<Player> injured = PartyInjured(18f, 3);
            if (injured.Count == 0) return;
            // The pool splits evenly, rounded down: 100 over 3 recipients gives 33 each. An
            // injured caster can receive both the self heal and a share.
            int each = Mathf.Max(1, Mathf.FloorToInt(healed / (float)injured.Count));
            foreach (Player ally in injured) ServerHealingEvents.RestoreHealth(player, ally, each, true);
        }
        List<Player> PartyInjured(float range, int maximum)
        {
            // The set tracks who has been considered, so a party member entry matching the caster
            // is not added twice.
            List<Player> result = new List<Player>(); HashSet<Player> recipients = new HashSet<Player>();
            // The caster is listed first when below max health, with no range or alive check.
            if (player.health.current < player.health.max) { result.Add(player); recipients.Add(player); }
            if (player.party != null && player.party.InParty() && player.party.party.members != null)
                foreach (string member in player.party.party.members)
                    if (Player.onlinePlayers.TryGetValue(member, out Player ally) && ally != null && ally.health.current > 0 && ally.health.current < ally.health.max && recipients.Add(ally) && (ally.transform.position - player.transform.position).sqrMagnitude <= range * range) result.Add(ally);
            // Sorted by missing-health fraction in descending order, so an ally missing 40% comes
            // before one missing 10%.
            result.Sort((a, b) => ((float)(b.health.max - b.health.current) / b.health.max).CompareTo((float)(a.health.max - a.health.current) / a.health.max));
            // Keeps only the most injured up to maximum.
            if (result.Count > maximum) result.RemoveRange(maximum, result.Count - maximum);
            return result;
        }

        [Server]
        public void ApplySanguineBrand(Entity target, float duration, float cadence, int tickDamage)
        {
            if (!IsBloodmender || target == null) return;
            // A new brand replaces the old target; the first damage pulse comes one cadence after
            // the cast.
            sanguineBrandTarget = target; sanguineBrandEnd = NetworkTime.time + Mathf.Max(0.1f, duration);
            sanguineBrandCadence = Mathf.Max(0.1f, cadence);
            nextSanguineBrandPulse = NetworkTime.time + sanguineBrandCadence;
            sanguineBrandDamage = Mathf.Max(1, tickDamage);
            // Captures skill damage percent at cast time for later pulses, as the plague does.
            sanguineBrandSkillDamagePercent = PlayerSkillDamage.CurrentPercent;
        }

        // The predicate for brand resonance healing: one active brand, the
        // damaged target is that exact brand target, its expiry has not
        // passed, the damage was really applied, and the Bloodmender gate
        // still holds.
        public static bool CanTriggerSanguineBrandResonance(bool serverActive, bool bloodmender, object activeBrand, object damagedTarget, bool brandUnexpired, bool damageApplied)
        {
            return serverActive && bloodmender && damageApplied && activeBrand != null && ReferenceEquals(activeBrand, damagedTarget) && brandUnexpired;
        }

        [Mirror.ServerAttribute]
        public bool IsActiveSanguineBrandTarget(Entity target)
        {
            // Besides matching the unexpired brand, the target must be alive and attackable by the
            // caster.
            return NetworkServer.active && IsBloodmender && player != null && target != null && target.health != null && target.health.current > 0
                && ReferenceEquals(sanguineBrandTarget, target) && NetworkTime.time < sanguineBrandEnd && player.CanAttack(target);
        }

        [Mirror.ServerAttribute]
        public bool TryTriggerSanguineBrandResonance(Entity target, bool damageApplied)
        {
            // When the brand does not match or has expired, null is passed as the active brand
            // below, which fails the predicate.
            bool brandUnexpired = NetworkServer.active && player != null && IsBloodmender && target != null && ReferenceEquals(sanguineBrandTarget, target) && NetworkTime.time < sanguineBrandEnd;
            if (!CanTriggerSanguineBrandResonance(NetworkServer.active, IsBloodmender, brandUnexpired ? sanguineBrandTarget : null, target, brandUnexpired, damageApplied)) return false;
            // Each successful call pulses healing; no cooldown is applied here.
            PulseSanguineBrandHealing(); return true;
        }

        [Mirror.ServerAttribute]
        private void PulseSanguineBrandHealing()
        {
            if (!NetworkServer.active) return;
            if (player == null || player.health == null || player.health.current <= 0) return;
            // Up to a level-based number of injured recipients within 18 units each get 1% of the
            // caster's max health: max 1000 gives 10 each, at least 1.
            foreach (Player ally in PartyInjured(18f, WTAbilityEvolutionStage.SanguineBrandHealingRecipientCap(ScriptableSkill.CharacterLevel(player))))
                ServerHealingEvents.RestoreHealth(player, ally, Mathf.Max(1, Mathf.RoundToInt(player.health.max * 0.01f)), true);
            // The caster also gets 0.5% of max, 5 at max 1000, in addition to any share above.
            ServerHealingEvents.RestoreHealth(player, player, Mathf.Max(1, Mathf.RoundToInt(player.health.max * 0.005f)), true);
        }

        // Blood Plague: infects the target; each tick splits the damage
        // pool across everything currently infected.
        [Mirror.ServerAttribute]
        public void ApplyPlague(Entity target, int totalDamage, float duration, float tickSeconds, GameObject initialVfx = null, GameObject spreadVfx = null, GameObject pulseVfx = null)
        {
            // Only Bloodforged casts on a living target start or spread the plague.
            if (!IsBloodforged || target == null || target.health.current <= 0) return;
            // Both flags are read before Add, so they describe the set as it was before this cast.
            bool alreadyInfected = plagued.Contains(target), hasOtherInfection = plagued.Count > 0 && !alreadyInfected;
            plagued.Add(target);
            // A recast overwrites the shared pool instead of adding to it.
            plagueDamage = Mathf.Max(1, totalDamage);
            plagueSkillDamagePercent = PlayerSkillDamage.CurrentPercent;
            plagueTickSeconds = Mathf.Max(0.1f, tickSeconds);
            // Duration is at least one tick.
            plagueDuration = Mathf.Max(plagueTickSeconds, duration);
            // The end time only extends, as with Blood Surge.
            plagueEnd = Math.Max(plagueEnd, NetworkTime.time + plagueDuration);
            // An earlier pending tick is kept: with a tick due at 10.4, a cast at 10 with 1-second
            // ticks leaves it at 10.4.
            nextPlagueTick = Math.Min(nextPlagueTick <= 0 ? double.MaxValue : nextPlagueTick, NetworkTime.time + plagueTickSeconds);
            SyncPlaguePresentation();
            if (!alreadyInfected) WTSkillVfx.PlayOnBody(initialVfx, player, target);
            if (hasOtherInfection) { WTSkillVfx.PlayOnBody(spreadVfx, player, target); WTSkillVfx.PlayOnBody(pulseVfx, player, target); }
        }

        [Mirror.ServerAttribute]
        public void CreateSanguineGround(Vector3 center, float radius, float duration, float cadence, int damage, float threat, int maximumTargets, GameObject areaVfx = null, GameObject pulseVfx = null)
        {
            if (!IsBloodforged) return;
            // Each zone gets its own new GameObject and is registered here until it calls
            // RemoveZone.
            SanguineGroundZone zone = new GameObject("WT_SanguineGround").AddComponent<SanguineGroundZone>(); zones.Add(zone);
            zone.Initialize(this, player, center, radius, duration, cadence, damage, threat, maximumTargets, areaVfx, pulseVfx, PlayerSkillDamage.CurrentPercent);
        }
        // Region containment only; targeting rules are checked by the caller.
        public bool HasOwnSanguineGroundAt(Vector3 position)
        {
            // Iterates backward so destroyed zones, which compare equal to null, can be removed in
            // place.
            for (int i = zones.Count - 1; i >= 0; --i)
            {
                if (zones[i] == null) zones.RemoveAt(i);
                else if (zones[i].Contains(position)) return true;
            }
            return false;
        }
        internal void RemoveZone(SanguineGroundZone zone) { zones.Remove(zone); }

        public static List<Entity> CollectSanguineGroundTargets(Entity owner, Vector3 center, float radius, int maximumTargets)
        {
            // Delegates targeting to SanguineGroundZone.
            return SanguineGroundZone.CollectNearestHostiles(owner, center, radius, maximumTargets);
        }

        void Update()
        {
            // Off the server, all targets are cleared and nothing ticks.
            if (!NetworkServer.active) { plagued.Clear(); bloodmarkTarget = null; sanguineBrandTarget = null; return; }
            if (IsBloodmender)
            {
                // A missing, dead or expired brand ends it, and return keeps Bloodmenders out of
                // the Bloodforged branch below.
                if (sanguineBrandTarget == null || sanguineBrandTarget.health.current <= 0 || NetworkTime.time >= sanguineBrandEnd) { sanguineBrandTarget = null; return; }
                if (NetworkTime.time < nextSanguineBrandPulse) return;
                nextSanguineBrandPulse = NetworkTime.time + sanguineBrandCadence;
                // Damage is dealt only if the target is attackable, but the healing pulse still
                // runs.
                if (player.CanAttack(sanguineBrandTarget))
                { using (WTCombatAttribution.Push("Sanguine Brand")) using (sanguineBrandSkillDamagePercent > 0f ? PlayerSkillDamage.PushPercent(sanguineBrandSkillDamagePercent) : null) player.combat.DealDamageAt(sanguineBrandTarget, sanguineBrandDamage, 0, 0, 1f, false); }
                PulseSanguineBrandHealing(); return;
            }
            // Any other specialization drops plague and mark state and clears the presentation.
            if (!IsBloodforged) { plagued.Clear(); SyncPlaguePresentation(); bloodmarkTarget = null; return; }
            // Mark cleanup happens before the plague check, so it runs even when no plague is
            // active.
            if (NetworkTime.time >= bloodmarkEnd || bloodmarkTarget == null || bloodmarkTarget.health.current <= 0)
                bloodmarkTarget = null;
            if (NetworkTime.time >= plagueEnd) { plagued.Clear(); SyncPlaguePresentation(); return; }
            if (NetworkTime.time < nextPlagueTick) return;
            nextPlagueTick = NetworkTime.time + plagueTickSeconds;
            int before = plagued.Count;
            // Pruning before the split divides the pool only among valid, attackable targets.
            plagued.RemoveWhere(e => e == null || e.health == null || e.health.current <= 0 || !player.CanAttack(e));
            if (plagued.Count != before) SyncPlaguePresentation();
            if (plagued.Count == 0) return;
            // A pool of 100 over 3 infected gives 33 each, at least 1.
            int each = Mathf.Max(1, Mathf.RoundToInt(plagueDamage / (float)plagued.Count));
            int killed = 0;
            foreach (Entity infected in plagued)
            {
                int beforeHealth = infected.health.current;
                using (WTCombatAttribution.Push("Blood Plague"))
                using (plagueSkillDamagePercent > 0f ? PlayerSkillDamage.PushPercent(plagueSkillDamagePercent) : null)
                    player.combat.DealDamageAt(infected, each, 0, 0, 1.5f, false);
                // Counts each infected entity whose health dropped on this tick; that count drives
                // the feast heal.
                if (infected.health != null && infected.health.current < beforeHealth) killed++;
            }
            // The heal depends on level, cost-basis maximum health and that count, then gets the
            // Bloodthirst bonus.
            int heal = WTAbilityEvolutionStage.BloodforgedPlagueFeastHealAmount(ScriptableSkill.CharacterLevel(player), player.health.costBasisMaximum, killed);
            if (heal > 0) ServerHealingEvents.RestoreHealth(player, player, ApplyBloodthirstOwnedHeal(player, heal), true);
        }

        void SyncPlaguePresentation()
        {
            // Without a PlayerSkills instance there is nowhere to publish, so nothing happens.
            PlayerSkills skills = player != null ? player.skills as PlayerSkills : null;
            if (skills == null) return;
            // When empty or expired, the presentation is cleared instead of listing stale ids.
            if (plagued.Count == 0 || NetworkTime.time >= plagueEnd) { skills.ClearBloodPlaguePresentation(); return; }
            skills.bloodPlagueNetIds.Clear();
            // The id list is rebuilt from scratch; entities without a network identity are left
            // out.
            foreach (Entity entity in plagued) if (entity != null && entity.netIdentity != null) skills.bloodPlagueNetIds.Add(entity.netIdentity.netId);
            skills.SetbloodPlagueEnd(plagueEnd); skills.SetbloodPlagueDuration(plagueDuration);
        }

        /// <summary>
        /// Appends entries without going past maximumCount. Plague status reads the viewer's own
        /// synced plague data, so it shows only infections from that player.
        /// </summary>
        public static void CollectTargetStatuses(Player player, Entity target, List<TargetStatusDisplay> statuses, int maximumCount)
        {
            if (player == null || target == null || statuses == null || statuses.Count >= maximumCount || target.health == null || target.health.current <= 0) return;
            if (target is Player targetPlayer && GetBloodthirstRecoveryMultiplier(targetPlayer) > 1f)
            {
                ScriptableSkill mend = Resources.Load<ScriptableSkill>("Skills/Bloodbound/Bloodforged/Crimson Mend");
                // Ending one second from now with a 1-second duration keeps the icon alive only
                // while it is collected again.
                statuses.Add(new TargetStatusDisplay(mend?.image, "<b>BLOODTHIRST</b>\n\nOwned recovery is increased while critically wounded.", NetworkTime.time + 1, 1, 0, TargetStatusPolarity.Positive));
                if (statuses.Count >= maximumCount) return;
            }
            PlayerSkills skills = player.skills as PlayerSkills;
            if (skills == null || skills.bloodPlagueNetIds == null || skills.bloodPlagueNetIds.Count == 0 || NetworkTime.time >= skills.bloodPlagueEnd) return;
            // A net id of 0 is treated as no identity and never matches.
            uint netId = target.netIdentity != null ? target.netIdentity.netId : 0;
            if (netId == 0 || !skills.bloodPlagueNetIds.Contains(netId)) return;
            ScriptableSkill plague = Resources.Load<ScriptableSkill>("Skills/Bloodbound/Bloodforged/Blood Plague");
            statuses.Add(new TargetStatusDisplay(plague?.image, "<b>Blood Plague</b>\n\nYour infection. Nearby hostiles can be spread to while this lasts.", skills.bloodPlagueEnd, skills.bloodPlagueDuration, 0, TargetStatusPolarity.Neutral));
        }

        public static void CollectLocalPlayerStatuses(Player player, List<TargetStatusDisplay> statuses, int maximumCount)
        {
            // Shows Bloodthirst only when the local player currently gets a bonus above 1.
            if (player == null || player.health == null || player.health.current <= 0 || statuses == null || statuses.Count >= maximumCount || GetBloodthirstRecoveryMultiplier(player) <= 1f) return;
            ScriptableSkill mend = Resources.Load<ScriptableSkill>("Skills/Bloodbound/Bloodforged/Crimson Mend");
            // The bonus is shown as a whole percent: a 1.3 multiplier gives 30.
            int percent = Mathf.RoundToInt((WTAbilityEvolutionStage.BloodthirstRecoveryMultiplier(ScriptableSkill.CharacterLevel(player)) - 1f) * 100f);
            statuses.Add(new TargetStatusDisplay(mend?.image, WTLocalization.Get("skill.bloodforged.bloodthirst.status", percent), NetworkTime.time + 1, 1, 0, TargetStatusPolarity.Positive));
        }
    }
}
