/*
 * Compares two economy states of a character and reports gold, association and per-item changes,
 * then renders that report as text. Compare indexes both item lists by instance id, records items
 * that are new, changed or gone, and fills the gold and reputation deltas; Format turns the result
 * into one line per change and skips anything unchanged. A null state counts as zero values and no
 * items.
 */
using System;
using System.Collections.Generic;
using System.Text;
using quaviNix;

namespace ElriTec
{
    // GM inspect before/after → human-readable change list.
    public static class WTEconomyDiff
    {
        /// <summary>
        /// Deltas are after minus before: gold going from 100 to 250 gives +150, and from 250 to
        /// 100 gives -150.
        /// </summary>
        public static WTEconomyDiffResult Compare(WTEconomyState before, WTEconomyState after)
        {
            WTEconomyDiffResult result = new WTEconomyDiffResult
            {
                goldBefore = before != null ? before.gold : 0,
                goldAfter = after != null ? after.gold : 0,
                associationReputationBefore = before != null ? before.associationReputation : 0,
                associationReputationAfter = after != null ? after.associationReputation : 0,
                associationRankBefore = before != null ? before.associationRank : 0,
                associationRankAfter = after != null ? after.associationRank : 0
            };
            result.goldDelta = result.goldAfter - result.goldBefore;
            result.associationReputationDelta = result.associationReputationAfter - result.associationReputationBefore;

            // Items without an instance id cannot be matched, so they are left out of both maps.
            Dictionary<string, WTEconomyItemState> old = Index(before);
            Dictionary<string, WTEconomyItemState> fresh = Index(after);

            // Walks the after items in dictionary order; an item found in both states is checked
            // field by field, and each differing field adds its own line, so one item can yield
            // several.
            foreach (KeyValuePair<string, WTEconomyItemState> pair in fresh)
            {
                WTEconomyItemState now = pair.Value;
                WTEconomyItemState was;
                if (!old.TryGetValue(pair.Key, out was))
                {
                    result.items.Add(Line(now, "added " + now.container + " x" + now.amount));
                    continue;
                }
                // A container change is reported as a move and hides any slot change; a slot
                // change is reported only within the same container.
                if (was.container != now.container) result.items.Add(Line(now, "moved " + was.container + " -> " + now.container));
                else if (was.slot != now.slot) result.items.Add(Line(now, "slot " + was.slot + " -> " + now.slot));
                if (was.amount != now.amount) result.items.Add(Line(now, was.amount + " -> " + now.amount));
                if (was.upgradeLevel != now.upgradeLevel) result.items.Add(Line(now, "Enhancement +" + was.upgradeLevel + " -> +" + now.upgradeLevel));
                if (was.durability != now.durability) result.items.Add(Line(now, "Durability " + was.durability + " -> " + now.durability));
                if (was.isBound != now.isBound) result.items.Add(Line(now, now.isBound ? "became bound" : "binding cleared"));
                if (was.templateName != now.templateName) result.items.Add(Line(now, "template " + was.templateName + " -> " + now.templateName));
                // Summoned health, level and experience are folded into a single line.
                if (was.summonedHealth != now.summonedHealth || was.summonedLevel != now.summonedLevel || was.summonedExperience != now.summonedExperience)
                    result.items.Add(Line(now, "summoned state changed"));
                // Enchantments and stat profiles are compared by hash only, so the line says that
                // they changed, not how.
                if (was.enchantmentHash != now.enchantmentHash) result.items.Add(Line(now, "enchantment changed"));
                if (was.statProfileHash != now.statProfileHash) result.items.Add(Line(now, "stat profile changed"));
                if (SecondaryChanged(was, now)) result.items.Add(Line(now, "secondary stats changed"));
                if (was.starterGift != now.starterGift) result.items.Add(Line(now, now.starterGift ? "starter gift set" : "starter gift cleared"));
            }
            // Ids present before but missing after are reported as removed, after all added and
            // changed lines.
            foreach (KeyValuePair<string, WTEconomyItemState> pair in old)
            {
                if (!fresh.ContainsKey(pair.Key))
                    result.items.Add(Line(pair.Value, "removed"));
            }
            return result;
        }

        /// <summary>
        /// Returns an empty string for null and a fixed message when nothing differs. Zero deltas
        /// and an unchanged rank print nothing; a positive delta gets an explicit plus, while a
        /// negative one already carries its minus.
        /// </summary>
        public static string Format(WTEconomyDiffResult diff)
        {
            if (diff == null) return "";
            StringBuilder builder = new StringBuilder();
            if (diff.goldDelta != 0)
                builder.Append("Gold: ").Append(diff.goldBefore).Append(" -> ").Append(diff.goldAfter)
                    .Append(" (").Append(diff.goldDelta > 0 ? "+" : "").Append(diff.goldDelta).AppendLine(")");
            if (diff.associationReputationDelta != 0)
                builder.Append("Association reputation: ").Append(diff.associationReputationBefore).Append(" -> ")
                    .Append(diff.associationReputationAfter).Append(" (")
                    .Append(diff.associationReputationDelta > 0 ? "+" : "").Append(diff.associationReputationDelta)
                    .AppendLine(")");
            if (diff.associationRankBefore != diff.associationRankAfter)
                builder.Append("Association rank: ")
                    .Append(quaviNix.WTAssociationProgression.RankLabel(diff.associationRankBefore)).Append(" -> ")
                    .Append(quaviNix.WTAssociationProgression.RankLabel(diff.associationRankAfter)).AppendLine();
            // Each item line shows the shortened id and the template name of the after state, or
            // of the before state for removed items.
            foreach (WTItemChange item in diff.items)
                builder.Append("Item ").Append(ShortId(item.itemInstanceId)).Append(' ')
                    .Append(item.templateName).Append(": ").AppendLine(item.summary);
            if (builder.Length == 0) return "No economy differences.";
            // TrimEnd drops the newline after the last line.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Maps instance id to item; a repeated id keeps the last entry.
        /// </summary>
        static Dictionary<string, WTEconomyItemState> Index(WTEconomyState state)
        {
            Dictionary<string, WTEconomyItemState> map = new Dictionary<string, WTEconomyItemState>();
            if (state == null) return map;
            foreach (WTEconomyItemState item in state.items)
            {
                if (!string.IsNullOrEmpty(item.itemInstanceId))
                    map[item.itemInstanceId] = item;
            }
            return map;
        }

        static bool SecondaryChanged(WTEconomyItemState left, WTEconomyItemState right)
        {
            return left.secondaryStat1 != right.secondaryStat1 || left.secondaryStat1RerollCount != right.secondaryStat1RerollCount
                || left.secondaryStat2 != right.secondaryStat2 || left.secondaryStat2RerollCount != right.secondaryStat2RerollCount
                || left.secondaryStat3 != right.secondaryStat3 || left.secondaryStat3RerollCount != right.secondaryStat3RerollCount
                || left.secondaryRerollMode != right.secondaryRerollMode
                || left.secondaryRerollActionsUsed != right.secondaryRerollActionsUsed
                || left.secondaryFullReforgeCount != right.secondaryFullReforgeCount;
        }

        static WTItemChange Line(WTEconomyItemState item, string summary)
        {
            return new WTItemChange { itemInstanceId = item.itemInstanceId, templateName = item.templateName, summary = summary };
        }

        /// <summary>
        /// Shows the first four characters plus "...", so abcdef12 becomes abcd...; ids of four or
        /// fewer characters are returned whole, and null becomes empty.
        /// </summary>
        static string ShortId(string itemInstanceId)
        {
            if (string.IsNullOrEmpty(itemInstanceId) || itemInstanceId.Length <= 4) return itemInstanceId ?? "";
            return itemInstanceId.Substring(0, 4) + "...";
        }
    }
}
