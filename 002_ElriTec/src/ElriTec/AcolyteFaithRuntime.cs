/*
 * Tracks faith stacks for base Acolytes with no specialization and turns them into a damage and
 * healing bonus. Each stack adds 2 percent, up to three stacks, and every gain resets an
 * eight-second expiry. Static hooks installed at load listen for resolved server damage and
 * effective healing. A hit or heal made while the current skill is a damage or heal skill adds at
 * most one stack of each kind per frame. Skills that hit several targets or launch projectiles
 * wrap their work in BeginAction and EndAction, which freezes the stack count so every hit of that
 * action gets the same bonus. Emptied health or destruction clears the state.
 */
using Mirror;
using UnityEngine;
namespace ElriTec
{
    public sealed class AcolyteFaithRuntime : MonoBehaviour, quaviNix.ICombatDamageModifier, quaviNix.IHealingModifier
    {
        public const int MaximumStacks = 3;
        public const float DurationSeconds = 8f;
        public const float BonusPerStack = .02f;
        /// <summary>
        /// expiry is a NetworkTime value, and stacks count only while NetworkTime.time is below it.
        /// </summary>
        private quaviNix.Player player; private int stacks; private double expiry;
        /// <summary>
        /// actionDepth counts open BeginAction calls, so nested actions share the snapshot taken by
        /// the outermost one. The frame guards start at -1 so that no real frame matches before the
        /// first gain.
        /// </summary>
        private int actionDepth; private int actionStackSnapshot; private int lastDamageGainFrame = -1; private int lastHealingGainFrame = -1;
        /// <summary>
        /// Listening to onEmpty drops all stacks as soon as the player's health runs out.
        /// </summary>
        private void Awake() { player = GetComponent<quaviNix.Player>(); if (player != null && player.health != null) player.health.onEmpty.AddListener(Clear); }
        private void OnDestroy() { if (player != null && player.health != null) player.health.onEmpty.RemoveListener(Clear); Clear(); }
        private static bool IsEligible(quaviNix.Player value) => value != null && value.baseClass == quaviNix.PlayerBaseClass.Acolyte && value.specialization == quaviNix.SpecializationId.None;
        public static bool EnsureFor(quaviNix.Player value)
        {
            // Returns false only for a null player. An ineligible player still passes with any
            // stacks cleared, so skills that call this in CheckSelf do not block specialized
            // Acolytes, while eligible ones get the component added on first use.
            if (value == null) return false; var runtime=value.GetComponent<AcolyteFaithRuntime>();
            if (!IsEligible(value)) { runtime?.Clear(); return true; } if (runtime == null) value.gameObject.AddComponent<AcolyteFaithRuntime>(); return true;
        }
        /// <summary>
        /// Yields null for ineligible players, and callers use that to skip faith work entirely.
        /// </summary>
        public static AcolyteFaithRuntime GetOrAdd(quaviNix.Player value) { EnsureFor(value); return IsEligible(value) ? value.GetComponent<AcolyteFaithRuntime>() : null; }
        /// <summary>
        /// Every read also enforces eligibility and expiry. While an action is open, the snapshot
        /// is returned instead of the live count, so stacks gained mid-action count only after the
        /// outermost EndAction.
        /// </summary>
        private int ActiveStacks { get { if (!IsEligible(player)) { Clear(); return 0; } if (stacks>0 && NetworkTime.time>=expiry) Clear(); return actionDepth>0 ? actionStackSnapshot : stacks; } }
        public int CurrentStacks => ActiveStacks; public float CurrentBonus => ActiveStacks*BonusPerStack;
        /// <summary>
        /// Only the outermost call takes the snapshot. For example, with 2 stacks at Begin, a third
        /// stack earned by the first hit still leaves later hits of the same action at 4 percent.
        /// </summary>
        public void BeginAction() { if (!IsEligible(player)) return; if (actionDepth==0) actionStackSnapshot=ActiveStacks; actionDepth++; }
        /// <summary>
        /// Unmatched EndAction calls are ignored, so the depth never goes negative.
        /// </summary>
        public void EndAction() { if (actionDepth<=0) return; if (--actionDepth==0) actionStackSnapshot=0; }
        private void Gain(int frame, bool healing)
        {
            if (!IsEligible(player)) { Clear(); return; }
            // Expired stacks are cleared before the frame is recorded and the count incremented, so
            // a gain after expiry restarts from 1 instead of continuing the old count.
            if (stacks>0 && NetworkTime.time>=expiry) Clear();
            // Damage and healing keep separate frame guards. One frame can add one damage stack
            // and one healing stack, but several hits or a multi-target heal in the same frame add
            // only one of each.
            if (healing) { if (lastHealingGainFrame==frame) return; lastHealingGainFrame=frame; }
            else { if (lastDamageGainFrame==frame) return; lastDamageGainFrame=frame; }
            // Example: a gain at 3 stacks stays at 3 but pushes expiry to now plus 8 seconds.
            stacks=Mathf.Min(MaximumStacks,stacks+1); expiry=NetworkTime.time+DurationSeconds;
        }
        public void GainFromSuccessfulDirectDamage() { Gain(Time.frameCount, false); }
        public float GetDamageMultiplier(quaviNix.Entity attacker, quaviNix.Entity target)
        {
            if (attacker != player || !IsEligible(player)) return 1f;
            // Outside an action, the bonus needs the caster's current skill to be a damage skill.
            // Inside an action it applies regardless, so a projectile fired earlier keeps its
            // bonus. With 2 stacks the multiplier is 1.04.
            if (actionDepth<=0 && !IsDirectBaseAcolyteDamage(player)) return 1f; return 1f+CurrentBonus;
        }
        /// <summary>
        /// Uses the same gating as damage, with a heal skill in place of a damage skill. The result
        /// is rounded and clamped at zero; for example, 50 healing at 3 stacks becomes
        /// RoundToInt(53.0) = 53.
        /// </summary>
        public int ModifyHealing(quaviNix.Entity caster, quaviNix.Entity target, int amount) { return caster != player || !IsEligible(player) || (actionDepth<=0 && !IsBaseAcolyteHealing(player)) ? amount : Mathf.Max(0,Mathf.RoundToInt(amount*(1f+CurrentBonus))); }
        /// <summary>
        /// Also resets action depth and both frame guards, so an open action's snapshot is dropped
        /// too.
        /// </summary>
        public void Clear() { stacks=0; expiry=NetworkTime.time; actionDepth=0; actionStackSnapshot=0; lastDamageGainFrame=-1; lastHealingGainFrame=-1; }

        private static bool HasCurrentSkill<T>(quaviNix.Player value) where T : quaviNix.ScriptableSkill
        {
            if (value == null || value.skills == null) return false;
            // Reads the entry at skills.currentSkill, bounds-checked so that a negative or
            // out-of-range index yields false.
            int index=value.skills.currentSkill; return index>=0 && index<value.skills.skills.Count && value.skills.skills[index].data is T;
        }
        private static bool IsDirectBaseAcolyteDamage(quaviNix.Player value) { return IsEligible(value) && HasCurrentSkill<quaviNix.DamageSkill>(value); }
        private static bool IsBaseAcolyteHealing(quaviNix.Player value) { return IsEligible(value) && HasCurrentSkill<quaviNix.HealSkill>(value); }

        public static void ObserveProjectileImpact(quaviNix.Player source, quaviNix.ProjectileSkillEffect effect)
        {
            var runtime=GetOrAdd(source);
            if (runtime == null || effect == null) return;
            // The action opens at launch, so the projectile's damage uses the stack count from the
            // moment it was fired.
            runtime.BeginAction();
            effect.gameObject.AddComponent<AcolyteFaithProjectileImpact>().Initialize(runtime, effect);
        }

        /// <summary>
        /// Lives on the projectile and closes the caster's action exactly once: either when the
        /// impact is resolved or, if no impact resolved, when the projectile is destroyed.
        /// </summary>
        private sealed class AcolyteFaithProjectileImpact : MonoBehaviour
        {
            private AcolyteFaithRuntime runtime;
            private quaviNix.ProjectileSkillEffect effect;
            private bool completed;
            public void Initialize(AcolyteFaithRuntime sourceRuntime, quaviNix.ProjectileSkillEffect sourceEffect)
            {
                runtime = sourceRuntime;
                effect = sourceEffect;
                effect.onServerImpactResolved += OnServerImpactResolved;
            }
            private void OnDestroy()
            {
                if (effect != null) effect.onServerImpactResolved -= OnServerImpactResolved;
                if (!completed && runtime != null) runtime.EndAction();
            }
            private void OnServerImpactResolved(quaviNix.ProjectileSkillEffect source, quaviNix.Entity target, int finalDamage)
            {
                completed = true;
                // Only an impact dealing positive damage earns a stack, but a zero-damage impact
                // still ends the action.
                if (finalDamage > 0) runtime?.GainFromSuccessfulDirectDamage();
                runtime?.EndAction();
            }
        }

        private static class FaithEventHook
        {
            /// <summary>
            /// Runs once on load and subscribes to static server events for the rest of the
            /// session.
            /// </summary>
            [RuntimeInitializeOnLoadMethod]
            private static void Install()
            {
                quaviNix.ServerHealingEvents.onEffectiveHealthRestored += OnEffectiveHealthRestored;
                quaviNix.Combat.onServerDamageResolved += OnServerDamageResolved;
            }
            private static void OnEffectiveHealthRestored(quaviNix.Entity caster, quaviNix.Entity target, int restored)
            {
                // Heals that restore nothing, come from a non-player, or happen while the current
                // skill is not a heal skill earn no stack.
                if (restored <= 0 || !(caster is quaviNix.Player player) || !AcolyteFaithRuntime.IsBaseAcolyteHealing(player)) return;
                AcolyteFaithRuntime.GetOrAdd(player)?.Gain(Time.frameCount, true);
            }
            private static void OnServerDamageResolved(quaviNix.Entity attacker, quaviNix.Entity victim, int finalDamage, float threatMultiplier)
            {
                // If this hook and a projectile's impact callback both fire for one hit in the
                // same frame, the damage frame guard keeps it to a single stack.
                if (finalDamage <= 0 || !(attacker is quaviNix.Player player) || !AcolyteFaithRuntime.IsDirectBaseAcolyteDamage(player)) return;
                AcolyteFaithRuntime.GetOrAdd(player)?.GainFromSuccessfulDirectDamage();
            }
        }
    }
}
