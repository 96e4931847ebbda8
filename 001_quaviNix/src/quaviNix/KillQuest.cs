/*
 * Counts monster kills toward a quest. OnKilled receives each kill, Counts decides by kill
 * identity whether the victim is the target or a family member, and the new progress is clamped by
 * the contract tiers before it is written back into the player's quest list by index. IsFulfilled
 * and ToolTip read that stored progress. They use either the plain killAmount or the tier
 * thresholds, depending on whether the contract uses thresholds.
 */
using System.Text;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Kill a number of one monster kind, or of any member of a monster family. Adventurer Guild
    /// contracts may set rising Minimum/Goal/Maximum kill counts, each with its own reward; the
    /// contract can be handed in from Minimum on and counts no further than Maximum.
    /// </summary>
    [CreateAssetMenu(menuName = "quaviNix Quest/Kill Quest", order = 999)]
    public class KillQuest : ScriptableQuest
    {
        [Header("Fulfillment")]
        public Monster killTarget;
        [Tooltip("Optional: kills of any member count as well.")]
        public WTMonsterFamily family;
        public int killAmount = 1;

        [Header("Adventurer Guild Contract")]
        [Tooltip("Level the contract is meant for. 0 uses the family's level.")]
        public int contractLevel;
        public AdventurerGuildContractTierReward minimumCompletion;
        public AdventurerGuildContractTierReward goalCompletion;
        public AdventurerGuildContractTierReward maximumCompletion;

        /// <summary>
        /// For example, a contractLevel of 0 with a family at level 20 gives 20. With neither set
        /// it gives 0.
        /// </summary>
        public int EffectiveContractLevel => contractLevel > 0 ? contractLevel : family != null ? family.contractLevel : 0;

        /// <summary>
        /// Association contracts are listed at their contract level; other quests are listed at
        /// requiredLevel.
        /// </summary>
        public override int GuildCatalogueLevel => IsAssociationContract ? EffectiveContractLevel : requiredLevel;

        public bool Counts(Monster monster)
        {
            // A match on the direct target is checked first, and a family match is enough
            // otherwise. With neither set, no kill counts.
            WTQuestKillIdentity.Read(monster, out uint victimId, out string victimName);
            if (killTarget != null)
            {
                WTQuestKillIdentity.Read(killTarget, out uint targetId, out string targetName);
                if (WTQuestKillIdentity.Matches(victimId, victimName, targetId, targetName)) return true;
            }
            return family != null && family.Contains(victimId, victimName);
        }

        public override void OnKilled(Player player, int questIndex, Entity victim)
        {
            Quest quest = player.quests.quests[questIndex];
            // Kills on completed quests, kills of victims that are not monsters, and kills of
            // non-matching monsters change nothing.
            if (quest.completed || !(victim is Monster monster) || !Counts(monster)) return;
            // Progress stops at Maximum, or at killAmount for a plain quest.
            int progress = AdventurerGuildContractTiers.ClampProgress(this, quest.progress + 1);
            // If clamping leaves progress where it was, for example once Maximum is reached, the
            // quest list is not written.
            if (progress == quest.progress) return;
            quest.progress = progress;
            // The changed copy has to be assigned back by index for the list to hold the new
            // progress.
            player.quests.quests[questIndex] = quest;
        }

        public override bool IsFulfilled(Player player, Quest quest)
        {
            // With tiers, the contract is fulfilled from the Minimum count on. For example, with
            // Minimum 10 and Goal 20, ten kills are enough.
            return AdventurerGuildContractTiers.UsesThresholds(this)
                ? quest.progress >= minimumCompletion.killAmount
                : quest.progress >= killAmount;
        }

        public override string ToolTip(Player player, Quest quest)
        {
            StringBuilder tip = new StringBuilder(base.ToolTip(player, quest));
            // Uses the monster's name, then the family id, and an empty string when neither is
            // set.
            string target = killTarget != null ? killTarget.name : family != null ? family.familyId : "";
            tip.Replace("{KILLTARGET}", target);
            tip.Replace("{KILLAMOUNT}", killAmount.ToString());
            tip.Replace("{KILLED}", quest.progress.ToString());

            if (AdventurerGuildContractTiers.UsesThresholds(this))
            {
                // The first-Maximum bonus is offered until this character has claimed it for the
                // monster.
                bool claimed = false;
                int tokens = 0;
                // Without a monster asset id, the presentation gets claimed = false and 0 tokens.
                if (WTAdventurerTokens.TryMonsterAssetId(this, out uint assetId))
                {
                    claimed = WTAdventurerTokens.HasLocalClaim(player, assetId);
                    tokens = claimed ? 0 : WTAdventurerTokens.FirstMaximumAmount(RequiredAssociationRank);
                }
                tip.Append("\n").Append(AdventurerGuildContractTiers.FormatPresentation(this, quest.progress, claimed, tokens));
            }
            else
            {
                // Plain quests show a progress line such as "3/5" after the display name.
                tip.Append("\n").Append(DisplayName).Append(": ").Append(quest.progress).Append("/").Append(killAmount);
            }
            return tip.ToString();
        }
    }
}
