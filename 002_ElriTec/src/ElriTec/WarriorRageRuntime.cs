/*
 * Tracks a per-player stack counter for Warriors that rises on server-side combat events and
 * lapses DurationSeconds after the latest gain. A nested hook subscribes to Combat's
 * resolved-damage events at load and adds the component lazily through GetOrAdd. Non-Guardian
 * Warriors gain a stack when a damage skill lands, and Guardians gain one when a hostile attack on
 * them resolves. The same stacks feed back into combat as an outgoing damage multiplier for
 * non-Guardians and an incoming damage reduction for Guardians. Expiry is checked lazily whenever
 * stacks are read or gained, not on a timer.
 */
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using quaviNix;

namespace ElriTec
{
    public sealed class WarriorRageRuntime : MonoBehaviour, ICombatDamageModifier, ICombatIncomingDamageModifier
    {
        public const int MaximumStacks = 5;
        public const float DurationSeconds = 8f;
        public const float DamageBonusPerStack = 0.01f;
        public const float BerserkerDamageBonusPerStack = 0.02f;

        private Player player;
        private int stacks;
        /// <summary>
        /// Stack count just before the most recent gain; GetDamageMultiplier uses it so a stack
        /// gained this frame boosts no further hits in the same frame.
        /// </summary>
        private int stacksBeforeLatestGainFrame;
        /// <summary>
        /// Frame of the last outgoing-damage gain, or -1 when none; it allows at most one outgoing
        /// gain per frame.
        /// </summary>
        private int lastGainFrame = -1;
        /// <summary>
        /// NetworkTime instant after which stacks are cleared; each gain pushes it DurationSeconds
        /// ahead.
        /// </summary>
        private double expiry;

        /// <summary>
        /// Reading the count first drops expired stacks, so callers never see a stale value.
        /// </summary>
        public int StackCount
        {
            get
            {
                ExpireIfNeeded();
                return stacks;
            }
        }

        public int CurrentStacks => StackCount;
        public bool IsFullRage => StackCount >= MaximumStacks;

        /// <summary>
        /// Guardians expose the same stacks as persistence; for anyone else this reads 0.
        /// </summary>
        public int CurrentPersistenceStacks => IsGuardian(player) ? StackCount : 0;
        public bool IsFullPersistence => IsGuardian(player) && StackCount >= MaximumStacks;

        /// <summary>
        /// Berserkers get 2% per stack and everyone else gets 1%, so 4 stacks give a multiplier of
        /// 1.08 or 1.04.
        /// </summary>
        public float CurrentDamageBonusPerStack
        {
            get
            {
                return player != null && player.specialization == SpecializationId.Berserker
                    ? BerserkerDamageBonusPerStack
                    : DamageBonusPerStack;
            }
        }

        /// <summary>
        /// Rage is wiped whenever the player's health empties; OnDestroy removes the listener so
        /// the event keeps no reference to a destroyed component.
        /// </summary>
        private void Awake()
        {
            player = GetComponent<Player>();
            if (player != null && player.health != null)
                player.health.onEmpty.AddListener(Clear);
        }

        private void OnDestroy()
        {
            if (player != null && player.health != null)
                player.health.onEmpty.RemoveListener(Clear);
            Clear();
        }

        /// <summary>
        /// Adds the component on first use, so players need no setup in advance; returns null for a
        /// null player.
        /// </summary>
        public static WarriorRageRuntime GetOrAdd(Player player)
        {
            if (player == null) return null;
            var runtime = player.GetComponent<WarriorRageRuntime>();
            return runtime != null ? runtime : player.gameObject.AddComponent<WarriorRageRuntime>();
        }

        private static bool IsWarrior(Player player)
        {
            return player != null && player.baseClass == PlayerBaseClass.Warrior;
        }

        private static bool IsGuardian(Player player)
        {
            return IsWarrior(player) && player.specialization == SpecializationId.Guardian;
        }

        /// <summary>
        /// True only for a non-Guardian Warrior whose current skill index is in range and points at
        /// a DamageSkill; an index of -1 or one past the end of the list yields false.
        /// </summary>
        public static bool IsDirectWarriorOffensiveEvent(Player player)
        {
            if (!IsWarrior(player) || IsGuardian(player) || player.skills == null) return false;
            int currentSkill = player.skills.currentSkill;
            if (currentSkill < 0 || currentSkill >= player.skills.skills.Count) return false;
            return player.skills.skills[currentSkill].data is DamageSkill;
        }

        private void ExpireIfNeeded()
        {
            if (stacks > 0 && NetworkTime.time >= expiry) Clear();
        }

        /// <summary>
        /// Only the first outgoing gain per frame counts, so several hits landing in one frame add
        /// one stack. At the cap the count stays at 5, but the timer still refreshes.
        /// </summary>
        public void GainFromResolvedDamage()
        {
            ExpireIfNeeded();
            if (lastGainFrame == Time.frameCount) return;
            lastGainFrame = Time.frameCount;
            stacksBeforeLatestGainFrame = stacks;
            stacks = Mathf.Min(MaximumStacks, stacks + 1);
            expiry = NetworkTime.time + DurationSeconds;
        }

        /// <summary>
        /// This path has no per-frame guard, so each qualifying incoming hit adds a stack.
        /// </summary>
        public void GainFromResolvedIncomingPressure()
        {
            ExpireIfNeeded();
            stacksBeforeLatestGainFrame = stacks;
            stacks = Mathf.Min(MaximumStacks, stacks + 1);
            expiry = NetworkTime.time + DurationSeconds;
        }

        /// <summary>
        /// Uses the stacks held before this frame's gain. With 3 stacks and a gain to 4 this frame,
        /// a Berserker hit still uses 3 and gets a multiplier of 1.06.
        /// </summary>
        public float GetDamageMultiplier(Entity attacker, Entity target)
        {
            if (attacker != player || !IsDirectWarriorOffensiveEvent(player)) return 1f;

            int effectiveStacks = StackCount;
            if (lastGainFrame == Time.frameCount)
                effectiveStacks = Mathf.Min(effectiveStacks, stacksBeforeLatestGainFrame);
            return 1f + effectiveStacks * CurrentDamageBonusPerStack;
        }
        /// <summary>
        /// Guardians cut hostile damage by 1% per stack, so 5 stacks turn 100 into 95. Self-damage,
        /// null attackers and victims the attacker cannot attack pass through unchanged.
        /// </summary>
        public int ModifyIncomingDamage(Entity attacker, Entity victim, int damage)
        {
            if (damage <= 0 || victim != player || !IsGuardian(player) ||
                attacker == null || attacker == victim || !attacker.CanAttack(victim))
                return damage;
            int effectiveStacks = StackCount;
            float multiplier = 1f - effectiveStacks * DamageBonusPerStack;
            return Mathf.Max(0, Mathf.RoundToInt(damage * multiplier));
        }

        /// <summary>
        /// Resetting lastGainFrame to -1 lets a gain in the same frame succeed right after a clear.
        /// </summary>
        public void Clear()
        {
            stacks = 0;
            stacksBeforeLatestGainFrame = 0;
            expiry = NetworkTime.time;
            lastGainFrame = -1;
        }

        private static class ResolvedDamageHook
        {
            /// <summary>
            /// Runs once when the game loads, so the hooks are installed without any scene object.
            /// </summary>
            [RuntimeInitializeOnLoadMethod]
            private static void Install()
            {
                Combat.onServerDamageResolved += OnServerDamageResolved;
                Combat.onServerIncomingDamageResolved += OnServerIncomingDamageResolved;
            }

            private static void OnServerDamageResolved(
                Entity attacker,
                Entity victim,
                int finalDamage,
                float threatMultiplier)
            {
                if (finalDamage <= 0 || !(attacker is Player player) ||
                    !IsDirectWarriorOffensiveEvent(player))
                    return;

                GetOrAdd(player).GainFromResolvedDamage();
            }

            private static void OnServerIncomingDamageResolved(
                Entity attacker,
                Entity victim,
                int finalDamage,
                bool wasBlocked)
            {
                // Blocked hits count even when they deal no damage, while unblocked hits need
                // positive damage.
                if (!(victim is Player player) || !IsGuardian(player) ||
                    attacker == null || attacker == victim || !attacker.CanAttack(victim) ||
                    (!wasBlocked && finalDamage <= 0)) return;
                GetOrAdd(player).GainFromResolvedIncomingPressure();
            }
        }
    }
}
