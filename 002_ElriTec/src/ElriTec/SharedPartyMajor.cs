/*
 * Grants the shared major buff pair, Fervor plus Exhaustion, to the caster and to online party
 * members within 20 meters. It works only from server-side state. Both buffs are loaded from
 * Resources once and cached. Holding either buff locks a player, which blocks casting and also
 * stops them from receiving the pair again.
 */
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Resolves the two server-owned buffs created for each major.
    /// Party identity, co-presence, the single-major hold, and the
    /// replacement Exhaustion are server facts; display data is not trusted.
    /// </summary>
    public static class SharedPartyMajor
    {
        public const string FervorName = "Heroic Fervor";
        public const string ExhaustionName = "Major Exhaustion";
        public const string FervorResourcePath = "Skills/Shared/Heroic Fervor";
        public const string ExhaustionResourcePath = "Skills/Shared/Major Exhaustion";
        public const float RadiusMeters = 20f;

        static BuffSkill fervor;
        static BuffSkill exhaustion;
        /// <summary>
        /// The cache is filled on first access. If the load returns null, it is retried on each
        /// access.
        /// </summary>
        public static BuffSkill Fervor => fervor != null ? fervor
            : fervor = Resources.Load<BuffSkill>(FervorResourcePath);
        public static BuffSkill Exhaustion => exhaustion != null ? exhaustion
            : exhaustion = Resources.Load<BuffSkill>(ExhaustionResourcePath);

        public static bool HasNamedBuff(Player player, string buffName) {
            return player != null && player.skills != null &&
                   !string.IsNullOrEmpty(buffName) &&
                   player.skills.GetBuffIndexByName(buffName) >= 0;
        }
        public static bool IsLocked(Player player) =>
            HasNamedBuff(player, FervorName) ||
            HasNamedBuff(player, ExhaustionName);
        public static bool CanCast(Player player) =>
            player != null && !IsLocked(player);

        /// <summary>
        /// The range test compares squared distances. The limit is 20*20 = 400, so a member 15 m
        /// away (225) qualifies and one 21 m away (441) does not.
        /// </summary>
        public static bool IsEligibleRecipient(Player caster, Player candidate) {
            if (caster == null || candidate == null || candidate.health == null ||
                candidate.health.current <= 0 || candidate.skills == null)
                return false;
            if (IsLocked(candidate)) return false;
            float delta = (candidate.transform.position -
                           caster.transform.position).sqrMagnitude;
            return delta <= RadiusMeters * RadiusMeters;
        }

        public static void Apply(Player caster) {
            BuffSkill major = Fervor;
            BuffSkill exhaustionSkill = Exhaustion;
            if (caster == null || major == null || exhaustionSkill == null) return;
            // Starting the set with the caster and adding members by reference means a caster who
            // is also listed among the members receives the buffs only once.
            var recipients = new HashSet<Player> { caster };
            if (caster.party != null && caster.party.InParty() &&
                caster.party.party.members != null) {
                foreach (string memberName in caster.party.party.members) {
                    // Members are found by name among online players, so offline members are
                    // skipped.
                    if (Player.onlinePlayers.TryGetValue(
                        memberName, out Player member) && member != null)
                        recipients.Add(member);
                }
            }
            // Party membership alone does not define co-presence; the
            // eligibility filter below applies the radius rule.
            foreach (Player recipient in recipients) {
                // The caster also goes through this filter. A locked or dead caster gets nothing
                // even though Apply itself never calls CanCast.
                if (!IsEligibleRecipient(caster, recipient)) continue;
                recipient.skills.AddOrRefreshBuff(new Buff(major, 1));
                // Exhaustion is added together with Fervor, so every recipient is locked out of
                // the next major at once.
                recipient.skills.AddOrRefreshBuff(new Buff(exhaustionSkill, 1));
            }
        }
    }
}
