/*
 * Keeps server-side combat state for an Acolyte Ward Keeper: a timed barrier that soaks hits,
 * conviction stacks built from damage taken, damage reflected at attackers, and a ledger of
 * deferred damage repaid one bucket per second. A static Combat hook attaches the component to a
 * qualifying victim. Combat then reaches it through the implemented interfaces:
 * ModifyIncomingDamage for raw hits and DeferFinalHpDamage for final HP damage. Update drives the
 * timed parts: conviction decay, repayment, bubble retirement and a sentinel aura pulse. Emptied
 * health, destruction or losing the specialization wipes all of it through ClearState.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using quaviNix;

namespace ElriTec
{
    /// <summary>Server-owned Ward Keeper barrier, pressure absorption, strain, and sentinel state.</summary>
    public sealed class WardKeeperRuntime : MonoBehaviour, ICombatIncomingDamageModifier,
        ICombatResolvedDamageDeferral, ICombatDuelStrainCleanup
    {
        /// <summary>
        /// Caps conviction. AuraRadius divides by 10 directly, so at this cap the aura reaches its
        /// full 8 m.
        /// </summary>
        public const int MaxConviction = 10;
        /// <summary>
        /// Percentage used by ComputeRequestedDeferral. Integer division floors the result, so 47
        /// damage requests 14.
        /// </summary>
        public const int DeferPercent = 30;
        public const int StrainCapPercent = 35;
        /// <summary>
        /// One conviction stack is earned per 2.5% of NormalMaxHp taken. The aura pulses every
        /// AuraCadence seconds, with a radius lerped from 0 to 8 m by conviction.
        /// </summary>
        const float PressurePerStack = 0.025f, AuraMinRadius = 0f, AuraMaxRadius = 8f, AuraCadence = 1f;
        /// <summary>
        /// ReflectCap bounds a single reflected hit. AuraTargetCap bounds the distinct entities one
        /// aura pulse can strike.
        /// </summary>
        const int ReflectCap = 50, AuraTargetCap = 16;
        /// <summary>
        /// Static, so it is shared by every Ward Keeper. While one reflect is being dealt, no
        /// instance reflects the resulting hit, which stops two Ward Keepers from bouncing damage
        /// back and forth.
        /// </summary>
        static bool reflecting;
        /// <summary>
        /// Set while a repayment bucket is applied, so that damage reaching DeferFinalHpDamage
        /// during it passes through undeferred.
        /// </summary>
        bool payingStrain;

        Player player;
        float barrier;
        /// <summary>
        /// The raw barrier value only counts until barrierEnd, and the Barrier property hides any
        /// stale remainder.
        /// </summary>
        double barrierEnd, bastionEnd, lastPressure, nextAura;
        float pressure;
        int conviction;
        Entity strainSource;
        bool strainFromPlayer;
        /// <summary>
        /// Zero means no repayment is pending; otherwise this is the time of the next bucket.
        /// </summary>
        double nextRepayTime;
        readonly HashSet<Entity> auraTargets = new HashSet<Entity>();
        readonly ArcaneStrainSchedule schedule = new ArcaneStrainSchedule();
        public int Conviction { get { return conviction; } }
        public float Barrier { get { return NetworkTime.time < barrierEnd ? barrier : 0f; } }
        /// <summary>
        /// Example: conviction 5 gives Lerp(0, 8, 0.5) = 4 m.
        /// </summary>
        public float AuraRadius { get { return Mathf.Lerp(AuraMinRadius, AuraMaxRadius, conviction / 10f); } }
        public bool BastionActive { get { return NetworkTime.time < bastionEnd; } }
        /// <summary>Outstanding deferred damage, exclusively owned by this runtime.</summary>
        public int ArcaneStrain { get { return schedule.Outstanding; } }
        /// <summary>The single-owner ledger (exposed for invariant tests).</summary>
        public ArcaneStrainSchedule Schedule { get { return schedule; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void RegisterCombatHook()
        {
            // Unsubscribing first keeps exactly one subscription if registration runs again in the
            // same domain.
            Combat.prepareVictimCombatModifiers -= EnsureForVictim;
            Combat.prepareVictimCombatModifiers += EnsureForVictim;
        }
        static void EnsureForVictim(Entity victim)
        {
            // Attaches the runtime lazily, the first time a qualifying player is a victim.
            if (victim is Player wc && wc.baseClass == PlayerBaseClass.Acolyte && wc.specialization == SpecializationId.WardKeeper) GetOrAdd(wc);
        }
        public static WardKeeperRuntime GetOrAdd(Player p)
        {
            if (p == null) return null;
            // Called on every lookup, before the existing component is reused or a new one is
            // added.
            AcolyteSacredWardRuntime.RemoveFrom(p);
            WardKeeperRuntime existing = p.GetComponent<WardKeeperRuntime>();
            return existing != null ? existing : p.gameObject.AddComponent<WardKeeperRuntime>();
        }
        /// <summary>
        /// Checked each frame and on each hit, so a player who changes class or specialization
        /// stops being affected without the component being removed.
        /// </summary>
        bool Active { get { return player != null && player.baseClass == PlayerBaseClass.Acolyte && player.specialization == SpecializationId.WardKeeper; } }
        void Awake()
        {
            player = GetComponent<Player>();
            if (player != null && player.health != null)
                player.health.onEmpty.AddListener(ClearState);
        }
        void OnDestroy()
        {
            if (player != null && player.health != null)
                player.health.onEmpty.RemoveListener(ClearState);
            // State is only wiped on the server, where it is owned and presented.
            if (NetworkServer.active) ClearState();
        }
        void Update()
        {
            if (!NetworkServer.active) return;
            // A component left on a player who no longer qualifies wipes any barrier, strain or
            // conviction once and then idles.
            if (!Active) { if (barrier > 0 || schedule.Outstanding > 0 || conviction > 0) ClearState(); return; }
            Decay();
            FlushDueRepayment();
            // The bubble goes once the live barrier drops to 0.5 or below, which includes expiry,
            // because Barrier reads 0 then.
            if (bubble != null && Barrier <= 0.5f) RetireBubble();
            if (NetworkTime.time >= nextAura) { nextAura = NetworkTime.time + AuraCadence; SentinelAura(); }
        }
        /// <summary>
        /// Max health minus the skills' health bonus, at least 1, so stack size follows base health
        /// rather than bonus health.
        /// </summary>
        float NormalMaxHp { get { return Mathf.Max(1, player.health.max - (player.skills?.GetHealthBonus(0) ?? 0)); } }
        void Decay()
        {
            // One stack is lost per 3 s without pressure. Resetting lastPressure spaces each
            // further loss another 3 s apart.
            if (conviction > 0 && NetworkTime.time >= lastPressure + 3) { conviction = Mathf.Max(0, conviction - 1); lastPressure = NetworkTime.time; }
        }
        void Pressure(float amount)
        {
            if (amount <= 0) return; pressure += amount;
            // Example: NormalMaxHp 400 gives a stack size of 10. A 27-damage hit gains 2 stacks
            // and leaves 7 pressure carried forward.
            int gain = Mathf.FloorToInt(pressure / (NormalMaxHp * PressurePerStack));
            if (gain > 0) { conviction = Mathf.Min(MaxConviction, conviction + gain); pressure -= gain * NormalMaxHp * PressurePerStack; }
            lastPressure = NetworkTime.time;
        }
        public void AddBarrier(float amount, float duration)
        {
            // Takes the larger of the live barrier and the new amount rather than adding them, and
            // the expiry is only ever extended. An expired barrier counts as 0 here, so a stale
            // value cannot survive.
            barrier = Mathf.Max(Barrier, Mathf.Max(0, amount)); barrierEnd = Math.Max(barrierEnd, NetworkTime.time + duration);
            if (barrier > 0) EnsureBubble();
        }
        const float BubbleRadius = 1.15f;
        GameObject bubble;
        void EnsureBubble()
        {
            if (player == null || !NetworkServer.active || WTAreaVfx.IsAlive(bubble)) return;
            bubble = WTAreaVfx.Spawn(WTAreaStyle.BubbleGold, player, WTSkillVfx.BodyCenter(player), BubbleRadius, null, 0f, player);
        }
        void RetireBubble()
        {
            if (bubble != null) WTAreaVfx.Retire(bubble);
            bubble = null;
        }
        public void Reinforce(float amount, float duration) { AddBarrier(amount, duration); }
        /// <summary>
        /// Bastion expiry is overwritten, so a shorter call can end it early, unlike barrierEnd.
        /// </summary>
        public void StartBastion(float amount, float duration) { AddBarrier(amount, duration); bastionEnd = NetworkTime.time + duration; }
        public int ModifyIncomingDamage(Entity attacker, Entity victim, int damage)
        {
            if (!Active || victim != player || damage <= 0) return damage;
            // Example: a live barrier of 10.4 against a 30-damage hit absorbs 10.4 and leaves the
            // barrier at 0.
            float absorbed = Mathf.Min(NetworkTime.time < barrierEnd ? barrier : 0, damage); barrier -= absorbed;
            // One burst ripple per hit the barrier absorbs, never per point of damage off the bubble.
            if (absorbed > 0f) WTAreaVfx.Ripple(bubble);
            // Conviction builds from the full hit, including the part the barrier absorbed.
            Pressure(damage);
            if (attacker != null && !reflecting && attacker.CanAttack(player))
            {
                reflecting = true;
                // 10% plus 0.5% per stack, plus 10% while Bastion is active. At 10 stacks with
                // Bastion that is 25%, so a 300 hit reflects 75, which is capped to 50.
                float percent = 0.1f + 0.005f * conviction + (BastionActive ? 0.1f : 0f);
                int reflect = Mathf.Min(ReflectCap, Mathf.RoundToInt(damage * percent));
                using (WTCombatAttribution.Push("Iron Maiden"))
                    using (PlayerSkillDamage.Suppress()) player.combat.DealDamageAt(attacker, reflect, 0f, 0f, 1f);
                reflecting = false;
            }
            // The absorbed amount is rounded back to whole damage: 30 minus 10.4 returns 20.
            return damage - Mathf.RoundToInt(absorbed);
        }
        /// Defer only FINAL HP damage; the caller supplies the chosen lawful deferral request.
        public int DeferFinalHpDamage(Entity attacker, int finalHpDamage)
        {
            if (!Active || payingStrain || finalHpDamage <= 0) return finalHpDamage;
            // Flushing first lets matured buckets leave the schedule before the new amount is
            // checked against the cap.
            FlushDueRepayment();
            // The schedule decides how much it takes, within StrainCap, and returns the amount
            // actually deferred.
            int deferred = schedule.Accept(finalHpDamage, StrainCap);
            if (deferred <= 0) return finalHpDamage;
            // When this deferral is everything outstanding, the first bucket is due in one second.
            // Later deferrals join the running timer.
            if (schedule.Outstanding == deferred) nextRepayTime = NetworkTime.time + 1d;
            if (attacker != null)
            {
                strainSource = attacker;
                // Once set, this flag stays true until the ledger empties or is cleared.
                if (WTPvPRules.ResolveOwningPlayer(attacker) != null) strainFromPlayer = true;
            }
            SyncPresentation();
            return finalHpDamage - deferred;
        }
        public void ClearDuelDeferredDamage()
        {
            schedule.Clear(); strainSource = null; strainFromPlayer = false; nextRepayTime = 0;
            SyncPresentation();
        }
        // Static formulas for the requested deferral and the strain cap, usable without an instance.
        public static int ComputeRequestedDeferral(int finalHpDamage) { return finalHpDamage > 0 ? finalHpDamage * DeferPercent / 100 : 0; }
        /// <summary>
        /// Example: a maximum of 1000 gives 350. A maximum of zero or less is treated as 1, which
        /// yields 0.
        /// </summary>
        public static int ComputeStrainCap(int costBasisMaximum) { return Mathf.Max(0, Mathf.Max(1, costBasisMaximum) * StrainCapPercent / 100); }
        public static void SplitExact(int total, int parts, int[] dest)
        {
            // Splits total across n = clamp(parts, 1, dest.Length) slots, with the remainder going
            // to the first slots and zeros after. For example, 10 into 3 parts with 5 slots gives
            // 4, 3, 3, 0, 0.
            if (dest == null || dest.Length == 0) return; int n = Mathf.Min(Mathf.Max(1, parts), dest.Length);
            int each = total / n, extra = total % n;
            for (int i = 0; i < dest.Length; i++) dest[i] = i < n ? each + (i < extra ? 1 : 0) : 0;
        }
        int StrainCap { get { return player != null && player.health != null ? ComputeStrainCap(player.health.costBasisMaximum) : 0; } }
        /// <summary>
        /// The loop catches up on several missed seconds when frames arrive late.
        /// </summary>
        void FlushDueRepayment() { while (schedule.Outstanding > 0 && nextRepayTime > 0 && NetworkTime.time >= nextRepayTime) PayOneBucket(); }
        void PayOneBucket()
        {
            // The timer advances by exactly one second per bucket, so catch-up keeps the original
            // cadence.
            int payment = schedule.Advance(); nextRepayTime += 1d;
            // A downed player takes no payment, but the bucket is still consumed, so the ledger
            // keeps draining.
            if (payment > 0 && player != null && player.combat != null && player.health != null && player.health.current > 0)
            {
                payingStrain = true;
                player.combat.ApplyResolvedDamage(payment, strainSource, strainFromPlayer);
                payingStrain = false;
            }
            // The source and timer are reset only once nothing is outstanding.
            if (schedule.Outstanding <= 0 || player == null || player.health == null || player.health.current <= 0)
                if (schedule.Outstanding <= 0) { strainSource = null; strainFromPlayer = false; nextRepayTime = 0; }
            SyncPresentation();
        }
        void SyncPresentation()
        {
            if (player == null || !NetworkServer.active) return;
            // The displayed end time is now plus the schedule's remaining horizon in seconds.
            int outstanding = schedule.Outstanding; int horizon = schedule.RemainingHorizon;
            player.ServerSetArcaneStrainPresentation(outstanding, StrainCap, outstanding > 0 ? NetworkTime.time + horizon : 0,
                outstanding > 0 ? 10f : 0f);
        }
        static readonly Collider[] auraHits = new Collider[32];
        void SentinelAura()
        {
            // Zero conviction means a 0 m radius, so the pulse is skipped.
            if (conviction <= 0) return;
            // A downed Sentinel's aura is silent - never deal damage and consume targets while at 0 HP.
            if (player.health == null || player.health.current <= 0) return;
            auraTargets.Clear(); int count = 0;
            int hitCount = Physics.OverlapSphereNonAlloc(player.transform.position, AuraRadius, auraHits, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // Example: conviction 7 deals 1 + 7/3 = 3 damage with threat 3 + 1.4 = 4.4.
            int damage = Mathf.Max(1, 1 + conviction / 3); float threat = 3f + conviction * 0.2f;
            // The HashSet makes several colliders of one entity count as one target toward the
            // cap.
            for (int i = 0; i < hitCount && auraTargets.Count < AuraTargetCap; i++)
            {
                Entity candidate = auraHits[i] != null ? auraHits[i].GetComponentInParent<Entity>() : null;
                if (candidate == null || candidate.health == null || candidate.health.current <= 0 || !player.CanAttack(candidate) || !auraTargets.Add(candidate)) continue;
                using (WTCombatAttribution.Push("Sentinel Aura"))
                    player.combat.DealDamageAt(candidate, damage, 0f, 0f, threat); count++;
            }
            // The visual spawns only when at least one target was struck.
            if (count > 0)
                WTAreaVfx.Spawn(WTAreaStyle.AuraGold, player, player.transform.position, AuraRadius, null, 0f);
        }
        /// <summary>
        /// Runs on emptied health, on server-side destroy and when the player stops qualifying. Its
        /// strain clearing also resyncs the presentation.
        /// </summary>
        void ClearState() { RetireBubble(); barrier = 0; barrierEnd = bastionEnd = 0; pressure = 0; conviction = 0; ClearDuelDeferredDamage(); }
    }
}
