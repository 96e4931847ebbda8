/*
 * Keeps three running tallies for the local player (damage dealt, healing done and damage taken)
 * and reports them. Install subscribes once to combat and healing resolution events, which hand
 * each hit to the involved Player with a skill label, the other side's display name and
 * NetworkTime.time. That Player's local hit events then feed the matching WTPersonalDpsSession and
 * refresh the meter window. Each session totals amounts, measures the span from first to last hit,
 * keeps per-skill rows and builds a plain-text report. Sessions are tied to the local player's
 * netId and cleared when it changes or on a chat command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Per-skill tally; minHit starts at int.MaxValue so the first recorded hit replaces it.
    /// </summary>
    public sealed class WTPersonalDpsAbilityRow
    {
        public long totalDamage;
        public int hits;
        public int minHit = int.MaxValue;
        public int maxHit;
        public double Average => hits > 0 ? totalDamage / (double)hits : 0d;
    }

    public sealed class WTPersonalDpsSession
    {
        public bool HasHits { get; private set; }
        public double FirstHitTime { get; private set; }
        public double LastHitTime { get; private set; }
        public long TotalDamage { get; private set; }
        public int TotalHits { get; private set; }
        /// <summary>
        /// Holds the one target seen so far; a second distinct name latches MultipleTargets and
        /// nulls this until Reset.
        /// </summary>
        public string SoleTarget { get; private set; }
        public bool MultipleTargets { get; private set; }
        /// <summary>
        /// Duration runs from the first to the last hit, so a single hit gives zero and Dps stays 0
        /// instead of dividing by almost nothing. For example, 100 damage at time 10 and 300 at
        /// time 14 give 4 s and 100 DPS.
        /// </summary>
        public double Duration => HasHits ? Math.Max(0d, LastHitTime - FirstHitTime) : 0d;
        public double Dps => Duration > 0.0000001d ? TotalDamage / Duration : 0d;
        readonly Dictionary<string, WTPersonalDpsAbilityRow> abilities = new Dictionary<string, WTPersonalDpsAbilityRow>();
        public IReadOnlyDictionary<string, WTPersonalDpsAbilityRow> Abilities => abilities;

        /// <summary>
        /// Blank labels and "Unattributed" collapse into one "Other" row.
        /// </summary>
        public static string NormalizeSkill(string skill)
        {
            return string.IsNullOrWhiteSpace(skill) || skill == "Unattributed" ? "Other" : skill;
        }

        /// <summary>
        /// Non-positive amounts are dropped entirely, so they neither start the clock nor count as
        /// hits; blank victims are tracked as "Unknown".
        /// </summary>
        public void Record(string skill, int damage, string victim, double serverTime)
        {
            if (damage <= 0) return;
            skill = NormalizeSkill(skill);
            if (!HasHits)
            {
                HasHits = true;
                FirstHitTime = serverTime;
            }
            LastHitTime = serverTime;
            TotalDamage += damage;
            ++TotalHits;
            var target = string.IsNullOrWhiteSpace(victim) ? "Unknown" : victim;
            if (!MultipleTargets)
            {
                if (SoleTarget == null) SoleTarget = target;
                else if (SoleTarget != target)
                {
                    MultipleTargets = true;
                    SoleTarget = null;
                }
            }
            if (!abilities.TryGetValue(skill, out var row))
            {
                row = new WTPersonalDpsAbilityRow();
                abilities[skill] = row;
            }
            row.totalDamage += damage;
            ++row.hits;
            if (damage < row.minHit) row.minHit = damage;
            if (damage > row.maxHit) row.maxHit = damage;
        }

        public void Reset()
        {
            abilities.Clear();
            HasHits = false;
            FirstHitTime = 0d;
            LastHitTime = 0d;
            TotalDamage = 0;
            TotalHits = 0;
            SoleTarget = null;
            MultipleTargets = false;
        }

        /// <summary>
        /// Returns a copy ordered by damage descending, with ties broken by ordinal name, so the
        /// report order is stable.
        /// </summary>
        public List<KeyValuePair<string, WTPersonalDpsAbilityRow>> SortedAbilities()
        {
            var rows = new List<KeyValuePair<string, WTPersonalDpsAbilityRow>>(abilities);
            rows.Sort((a, b) =>
            {
                var compare = b.Value.totalDamage.CompareTo(a.Value.totalDamage);
                return compare != 0 ? compare : string.CompareOrdinal(a.Key, b.Key);
            });
            return rows;
        }

        /// <summary>
        /// Formats with the invariant culture so separators do not vary by locale. A share is the
        /// row's damage over the session total, so 250 of 1,000 prints 25.0%. Avg uses Math.Round's
        /// default round-half-to-even, and TrimEnd drops the final line break.
        /// </summary>
        public string BuildReport(string characterName)
        {
            var invariant = CultureInfo.InvariantCulture;
            var report = new StringBuilder();
            report.AppendLine("WT DPS Report");
            report.Append("Character: ").AppendLine(string.IsNullOrWhiteSpace(characterName) ? "Unknown" : characterName);
            if (MultipleTargets) report.AppendLine("Targets: Multiple");
            else report.Append("Target: ").AppendLine(HasHits ? SoleTarget : "None");
            report.Append("Duration: ").Append(Duration.ToString("0.00", invariant)).AppendLine("s");
            report.Append("Total Damage: ").AppendLine(TotalDamage.ToString("#,0", invariant));
            report.Append("DPS: ").AppendLine(Dps.ToString("#,0.0", invariant));
            report.Append("Total Hits: ").AppendLine(TotalHits.ToString(invariant));
            report.AppendLine("");
            report.AppendLine("Ability Breakdown");
            var sorted = SortedAbilities();
            if (sorted.Count == 0)
            {
                report.AppendLine("(none)");
                return report.ToString().TrimEnd();
            }
            for (var index = 0; index < sorted.Count; ++index)
            {
                if (index > 0) report.AppendLine("");
                var ability = sorted[index];
                var row = ability.Value;
                var percent = TotalDamage > 0 ? row.totalDamage * 100d / TotalDamage : 0d;
                report.AppendLine(ability.Key);
                report.Append("  Damage: ").Append(row.totalDamage.ToString("#,0", invariant))
                    .Append(" (").Append(percent.ToString("0.0", invariant)).AppendLine("%)");
                report.Append("  Hits: ").AppendLine(row.hits.ToString(invariant));
                report.Append("  Avg: ").AppendLine(Math.Round(row.Average).ToString("#,0", invariant));
                report.Append("  Min: ").AppendLine(row.minHit.ToString("#,0", invariant));
                report.Append("  Max: ").AppendLine(row.maxHit.ToString("#,0", invariant));
            }
            return report.ToString().TrimEnd();
        }
    }

    public static class WTPersonalDpsMeter
    {
        /// <summary>
        /// Static sessions shared by the event handlers and the window; Session holds damage dealt.
        /// </summary>
        public static readonly WTPersonalDpsSession Session = new WTPersonalDpsSession();
        public static readonly WTPersonalDpsSession HealingSession = new WTPersonalDpsSession();
        public static readonly WTPersonalDpsSession DamageTakenSession = new WTPersonalDpsSession();

        static bool hooked;
        static uint boundNetId;

        /// <summary>
        /// Runs before the first scene loads; hooked stops a repeat call from subscribing the
        /// handlers twice.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            if (hooked) return;
            hooked = true;
            // Installs WTCombatAttribution.Push only when no scope is set, leaving an existing one
            // in place.
            if (ProjectileSkillEffect.DevelopmentSourceScope == null)
            {
                ProjectileSkillEffect.DevelopmentSourceScope = WTCombatAttribution.Push;
            }
            Combat.onServerDamageResolved += OnAuthoritativeDamage;
            ServerHealingEvents.onEffectiveHealthRestored += OnEffectiveHeal;
            Combat.onServerIncomingDamageResolved += OnIncomingDamage;
            Player.onLocalPersonalDpsHit += OnLocalHit;
            Player.onLocalPersonalHpsHit += OnLocalHeal;
            Player.onLocalPersonalDamageTaken += OnLocalDamageTaken;
            PlayerChat.onPersonalDpsCommand += OnCommand;
        }

        public static void ResetAll()
        {
            Session.Reset();
            HealingSession.Reset();
            DamageTakenSession.Reset();
        }

        /// <summary>
        /// Only player attackers with positive damage are passed on, labelled by SkillName at the
        /// moment of resolution.
        /// </summary>
        static void OnAuthoritativeDamage(Entity attacker, Entity victim, int damage, float threatMultiplier)
        {
            if (!(attacker is Player source) || damage <= 0) return;
            source.TargetPersonalDpsHit(SkillName(attacker), damage, MonsterDisplayName.For(victim), NetworkTime.time);
        }

        static void OnEffectiveHeal(Entity caster, Entity target, int restored)
        {
            if (!(caster is Player source) || restored <= 0) return;
            source.TargetPersonalHpsHit(SkillName(caster), restored, MonsterDisplayName.For(target), NetworkTime.time);
        }

        /// <summary>
        /// Follows the damage path but is keyed on the victim, labelling each hit with the
        /// attacker's display name.
        /// </summary>
        static void OnIncomingDamage(Entity attacker, Entity victim, int damage, bool blocked)
        {
            if (!(victim is Player defender) || damage <= 0) return;
            defender.TargetPersonalDamageTaken(MonsterDisplayName.For(attacker), damage, blocked, NetworkTime.time);
        }

        /// <summary>
        /// Label priority is an explicit WTCombatAttribution label first, then the auto-attack
        /// source (defaulting to "Normal Attack"), then the player's current skill if its index is
        /// in range, and otherwise "Other".
        /// </summary>
        public static string SkillName(Entity actor)
        {
            if (!string.IsNullOrEmpty(WTCombatAttribution.Current))
            {
                return WTPersonalDpsSession.NormalizeSkill(WTCombatAttribution.Current);
            }
            if (CombatAutoAttack.IsNormalAttackHit)
            {
                return WTPersonalDpsSession.NormalizeSkill(
                    string.IsNullOrEmpty(CombatAutoAttack.SourceName) ? "Normal Attack" : CombatAutoAttack.SourceName);
            }
            if (!(actor is Player player) || player.skills == null) return "Other";
            var currentSkill = player.skills.currentSkill;
            if (currentSkill < 0 || currentSkill >= player.skills.skills.Count) return "Other";
            return WTPersonalDpsSession.NormalizeSkill(player.skills.skills[currentSkill].name);
        }

        static void OnLocalHit(string skill, int damage, string victim, double serverTime)
        {
            NoteOwner();
            Session.Record(skill, damage, victim, serverTime);
            WTPersonalDpsMeterWindow.RefreshIfOpen();
        }

        static void OnLocalHeal(string skill, int restored, string target, double serverTime)
        {
            NoteOwner();
            HealingSession.Record(skill, restored, target, serverTime);
            WTPersonalDpsMeterWindow.RefreshIfOpen();
        }

        /// <summary>
        /// The source name serves as both skill and victim, so the breakdown groups damage taken by
        /// source and the target line names the source.
        /// </summary>
        static void OnLocalDamageTaken(string source, int damage, bool blocked, double serverTime)
        {
            NoteOwner();
            var label = string.IsNullOrWhiteSpace(source) ? "Unknown" : source;
            DamageTakenSession.Record(label, damage, label, serverTime);
            WTPersonalDpsMeterWindow.RefreshIfOpen();
        }

        /// <summary>
        /// Resets all sessions when the current local netId differs from the bound one, then binds
        /// a nonzero id. For example, bound 7 and now 9 resets and binds 9; with no local player
        /// the id reads 0, which also resets but leaves 7 bound.
        /// </summary>
        static void NoteOwner()
        {
            var player = Player.localPlayer;
            var netId = player != null ? player.netId : 0u;
            if (boundNetId != 0u && netId != boundNetId) ResetAll();
            if (netId != 0u) boundNetId = netId;
        }

        static void OnCommand(WTPersonalDpsChatCommand command)
        {
            if (command == WTPersonalDpsChatCommand.Reset)
            {
                ResetAll();
                // Rebinding to the current id keeps the next hit from triggering a second reset.
                boundNetId = Player.localPlayer != null ? Player.localPlayer.netId : 0u;
                WTPersonalDpsMeterWindow.RefreshIfOpen();
            }
            else if (command == WTPersonalDpsChatCommand.Toggle)
            {
                WTPersonalDpsMeterWindow.Toggle();
            }
        }

        /// <summary>
        /// Does nothing while unbound; otherwise clears the sessions and unbinds, so the next
        /// player starts fresh.
        /// </summary>
        public static void NoteLocalPlayerGone()
        {
            if (boundNetId == 0u) return;
            ResetAll();
            boundNetId = 0u;
            WTPersonalDpsMeterWindow.RefreshIfOpen();
        }
    }
}
