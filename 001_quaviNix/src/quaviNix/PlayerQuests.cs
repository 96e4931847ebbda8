/*
 * Keeps a player's quests in a list that is synced to clients, and changes it on the server.
 * Client commands resolve a quest from its stable id and check the targeted Npc, then run
 * CanAccept or CanComplete before adding, resetting or finishing an entry. On completion a
 * finished copy is persisted first, when a Database exists. Only then is the list entry replaced,
 * rewards granted, the character saved and the owning client notified. Kill progress arrives
 * through the combat onKilledEnemy event, which is subscribed only while the server object runs.
 * Reputation audit rows wait in memory until the save code writes and clears them.
 */
using System;
using System.Collections.Generic;
using ElriTec;
using Mirror;
using SQLite;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// The quests a player holds. Quests are taken and handed in by identity at a quest-giving
    /// Npc in range; Adventurer Guild contracts also need registration, a current board offer and
    /// the guild rules, and pay experience, gold and reputation by the tier reached. A completion
    /// is made durable before any reward is paid, so one completion can never pay twice.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerQuests : NetworkBehaviour
    {
        [Header("Components")]
        public Player player;

        [Header("Quests")]
        [Tooltip("Unfinished quests a player may hold at once.")]
        public int activeQuestLimit = 10;

        /// <summary>
        /// Quest is a struct, so a changed copy must be assigned back by index, as in the repeat
        /// and completion paths, or the change is neither kept nor synced.
        /// </summary>
        public readonly SyncList<Quest> quests = new SyncList<Quest>();

        /// <summary>
        /// One reputation change awaiting its audit row: the values before and after, the delta,
        /// and the reason, context and correlation id of the reward.
        /// </summary>
        struct PendingReputationAudit
        {
            public int before;
            public int delta;
            public int after;
            public WTAssociationReputationReason reason;
            public string context;
            public string correlationId;
        }

        // Reputation audit rows wait here until a character save writes them in its transaction.
        readonly List<PendingReputationAudit> pendingReputationAudits = new List<PendingReputationAudit>();

        void Awake()
        {
            if (player == null) player = GetComponent<Player>();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Each quest sees kills only between server start and stop; OnStopServer removes the
            // same listener.
            player.combat.onKilledEnemy.AddListener(OnKilledEnemy);
        }

        public override void OnStopServer()
        {
            player.combat.onKilledEnemy.RemoveListener(OnKilledEnemy);
            base.OnStopServer();
        }

        // queries /////////////////////////////////////////////////////////////
        public int GetIndexByName(string questName)
        {
            // Linear scan that skips entries with hash 0 or a hash missing from
            // ScriptableQuest.All, so a quest with no data is never found and reads as -1; callers
            // pass a stable id.
            for (int i = 0; i < quests.Count; ++i)
                if (quests[i].hash != 0 && ScriptableQuest.All.ContainsKey(quests[i].hash) && quests[i].name == questName)
                    return i;
            return -1;
        }

        public bool HasActive(string questName)
        {
            int index = GetIndexByName(questName);
            // A completed entry is held but not active.
            return index != -1 && !quests[index].completed;
        }

        public int CountIncomplete()
        {
            int count = 0;
            foreach (Quest quest in quests)
                if (!quest.completed) ++count;
            return count;
        }

        public bool CanAccept(ScriptableQuest quest)
        {
            // With the limit at 10 and ten unfinished quests held, nothing more can be accepted.
            if (quest == null || CountIncomplete() >= activeQuestLimit) return false;
            if (player.level.current < quest.requiredLevel) return false;
            if (quest.predecessor != null)
            {
                // The predecessor must be held and already completed.
                int previous = GetIndexByName(quest.predecessor.StableId);
                if (previous == -1 || !quests[previous].completed) return false;
            }
            // A quest already held is only taken again once finished, if repeatable and off its
            // cooldown.
            int index = GetIndexByName(quest.StableId);
            if (index != -1)
            {
                Quest held = quests[index];
                if (!held.completed || quest.repeatPolicy != QuestRepeatPolicy.Repeatable) return false;
                // Example: a cooldown of 3600 seconds gives 3,600,000 ms, so a quest last
                // completed at time T reopens at T + 3,600,000.
                long readyAt = held.lastCompletionUnixMs + (long)(quest.repeatCooldownSeconds * 1000);
                if (WTQuestFoundation.UnixTimeMilliseconds() < readyAt) return false;
            }
            // Ordinary quests pass here; a contract also needs Classify to report no lock reason.
            return !quest.IsAssociationContract ||
                   WTGuildContractRules.Classify(player, quest) == WTGuildContractLockReason.None;
        }

        public bool CanComplete(string questName)
        {
            int index = GetIndexByName(questName);
            if (index == -1) return false;
            Quest quest = quests[index];
            if (quest.completed) return false;
            ScriptableQuest data = quest.data;
            // If the reward item cannot fit in the inventory, completion is refused, so the item
            // is never paid without a place to go.
            if (!data.IsFulfilled(player, quest)) return false;
            return data.rewardItem == null || player.inventory.CanAdd(new Item(data.rewardItem), 1);
        }

        // The quest-giving Npc the player talks to must list the quest. Contracts are handed in
        // at the reception only, never at the board.
        [Server]
        bool OfferedByTarget(ScriptableQuest quest, bool handIn)
        {
            // The player's target must be an Npc with a quest list and within interaction range.
            if (!(player.target is Npc npc) || npc.quests == null) return false;
            if (Utils.ClosestDistance(player, npc) > player.interactionRange) return false;
            if (handIn && quest.IsAssociationContract && npc.GetComponent<NpcAdventurerGuildReception>() == null) return false;
            // Only quests this Npc shows to this player count, so a hidden quest cannot be taken
            // by id.
            return npc.quests.QuestsVisibleFor(player).Contains(quest);
        }

        // accepting ///////////////////////////////////////////////////////////
        [Command]
        public void CmdAcceptByIdentity(string stableId)
        {
            if (player.health.current <= 0) return;
            ScriptableQuest quest = WTAdventurerGuildContractBoard.ResolveQuest(stableId);
            if (quest == null || !OfferedByTarget(quest, false))
            {
                player.chat.TargetMsgInfo(WTAdventurerGuildContractBoard.UnavailableMessage);
                return;
            }
            // Registration is checked before the offer's freshness, each failure with its own chat
            // message.
            if (quest.IsAssociationContract)
            {
                if (!player.associationMember)
                {
                    player.chat.TargetMsgInfo(WTAdventurerGuildContractBoard.RegisterFirstMessage);
                    return;
                }
                if (!WTAdventurerGuildContractBoard.IsCurrentlyOffered(stableId))
                {
                    player.chat.TargetMsgInfo(WTAdventurerGuildContractBoard.StaleOfferMessage);
                    return;
                }
            }
            if (!CanAccept(quest))
            {
                // Failing an ordinary quest's checks sends no message.
                if (quest.IsAssociationContract) player.chat.TargetMsgInfo(WTAdventurerGuildContractBoard.UnavailableMessage);
                return;
            }

            int index = GetIndexByName(stableId);
            if (index == -1)
            {
                quests.Add(new Quest(quest));
                return;
            }
            // A repeat keeps the completion history and starts the objective over.
            Quest repeat = quests[index];
            // Only the objective restarts; completionCount and lastCompletionUnixMs stay for the
            // cooldown and history.
            repeat.progress = 0;
            repeat.completed = false;
            quests[index] = repeat;
        }

        [Command]
        public void CmdRegisterAdventurer()
        {
            if (player.associationMember) return;
            // Registration needs the targeted Npc to carry the registration component and to be in
            // range.
            if (!(player.target is Npc npc) || npc.GetComponent<NpcAdventurerGuildRegistration>() == null ||
                Utils.ClosestDistance(player, npc) > player.interactionRange) return;
            player.associationMember = true;
            player.chat.TargetMsgInfo(WTAdventurerGuildContractBoard.RegisteredMessage);
        }

        // completing //////////////////////////////////////////////////////////
        [Command]
        public void CmdCompleteByIdentity(string stableId)
        {
            if (player.health.current <= 0) return;
            ScriptableQuest data = WTAdventurerGuildContractBoard.ResolveQuest(stableId);
            // handIn true makes contracts require the reception Npc.
            if (data == null || !OfferedByTarget(data, true) || !CanComplete(stableId)) return;

            int index = GetIndexByName(stableId);
            Quest quest = quests[index];
            // One correlation id ties this completion's persistence, gold, item, reputation and
            // token records together.
            string correlationId = Guid.NewGuid().ToString("N");
            long now = WTQuestFoundation.UnixTimeMilliseconds();
            Quest finished = quest;
            finished.completed = true;
            // A negative stored count is treated as zero, so -3 becomes 1.
            finished.completionCount = Math.Max(0, quest.completionCount) + 1;
            finished.lastCompletionUnixMs = now;
            finished.rewardCorrelationId = correlationId;

            // The completion row is written first: if it cannot be saved, nothing is paid.
            Database database = Database.singleton;
            // A failed write leaves the quest and the player unchanged; with no Database instance
            // the write is skipped and rewards still follow.
            if (database != null && !database.PersistQuestCompletion(name, stableId, finished.progress, true,
                    finished.completionCount, now, correlationId))
            {
                player.chat.TargetMsgInfo("The quest could not be completed right now.");
                return;
            }
            // The list changes only after the durable write, and rewards use the progress the
            // completion was judged on.
            quests[index] = finished;
            GrantRewards(data, quest.progress, correlationId);

            // Gold, experience and audits follow at once rather than with the next periodic save.
            if (database != null && database.connection != null)
                database.SaveCharacterImmediately(player, true);
            TargetQuestCompleted();
        }

        [Server]
        void GrantRewards(ScriptableQuest data, int progress, string correlationId)
        {
            // The quest's flat rewards are the defaults.
            long experience = data.rewardExperience;
            long gold = data.rewardGold;
            int reputation = data.rewardReputation;
            // Threshold contracts pay the reward of the tier reached instead.
            bool tiered = AdventurerGuildContractTiers.TrySelectReward(data, progress,
                out AdventurerGuildContractTierReward tierReward, out AdventurerGuildContractTier tier);
            if (tiered)
            {
                experience = tierReward.experience;
                gold = tierReward.gold;
                reputation = tierReward.reputation;
            }

            // Zero or negative experience and gold are not applied.
            if (experience > 0) player.experience.current += experience;
            if (gold > 0) player.ApplyDelta(gold, WTGoldReason.QuestReward, data.StableId, correlationId);
            if (data.rewardItem != null)
            {
                Item item = new Item(data.rewardItem);
                // The item is audited only when Add succeeds.
                if (player.inventory.Add(item, 1))
                    WTItemLifecycle.Note(item, WTItemAuditReason.QuestReward, "", player.name, 0, 1,
                        WTItemLocations.None, WTItemLocations.Inventory, data.StableId, correlationId);
            }

            // Reputation, tokens and promotion apply to contracts only.
            if (!data.IsAssociationContract) return;
            // Reputation is scaled using the contract's required rank and the player's current
            // rank; a result of zero or less is not applied.
            int scaled = WTGuildContractRules.ScaleLowerRankReputation(reputation, data.RequiredAssociationRank, player.associationRank);
            if (scaled > 0)
                WTAssociationProgression.ApplyAssociationReputation(player, scaled,
                    WTAssociationReputationReason.ContractReward, data.StableId, correlationId);
            // Tokens are considered only for a kill contract that reached the Maximum tier.
            if (tiered && tier == AdventurerGuildContractTier.Maximum && data is KillQuest kill)
                GrantFirstMaximumTokens(kill, correlationId);
            // Called after every contract completion, even when no reputation was added.
            WTAssociationProgression.TryPromoteOneRank(player);
        }

        // The first Maximum completion against a monster pays tokens once per character; the
        // claim table's unique index is the final guard.
        [Server]
        void GrantFirstMaximumTokens(KillQuest kill, string correlationId)
        {
            // The preview gives the token count and the monster asset id that the claim is keyed
            // on.
            int tokens = WTAdventurerTokens.PreviewFirstMaximum(player, kill, out uint monsterAssetId);
            Database database = Database.singleton;
            // Without a database connection no tokens are granted, since the claim cannot be
            // recorded.
            if (tokens <= 0 || database == null || database.connection == null) return;
            try
            {
                int granted = WTAdventurerTokens.TryCommitFirstMaximum(database.connection, name, player.account,
                    monsterAssetId, kill.StableId, kill.RequiredAssociationRank, tokens, correlationId);
                if (granted <= 0) return;
                // The in-memory balance grows only after the commit reports a positive grant.
                player.adventurerTokens += granted;
                WTAdventurerTokens.RememberLocalClaim(player, monsterAssetId);
            }
            catch (Exception exception)
            {
                // A failed grant is logged, and the quest completion and other rewards stand.
                Debug.LogError("Adventurer Token grant failed for " + name + ". " + exception.Message);
            }
        }

        [TargetRpc]
        void TargetQuestCompleted()
        {
            // Runs on the owning client only.
            WTGameplayPresentationEvents.RaiseQuestCompleted(player);
        }

        // progress ////////////////////////////////////////////////////////////
        [Server]
        public void OnKilledEnemy(Entity victim)
        {
            // Each unfinished quest with known data receives the kill together with its list
            // index, so its data can update that entry.
            for (int i = 0; i < quests.Count; ++i)
                if (!quests[i].completed && ScriptableQuest.All.ContainsKey(quests[i].hash))
                    quests[i].data.OnKilled(player, i, victim);
        }

        // reputation audits ///////////////////////////////////////////////////
        public void QueueAssociationReputationAudit(int before, int delta, int after,
            WTAssociationReputationReason reason, string context, string correlationId)
        {
            // Nothing is written here; the row waits for WritePendingRewardAudits inside a
            // character save.
            pendingReputationAudits.Add(new PendingReputationAudit
            {
                before = before,
                delta = delta,
                after = after,
                reason = reason,
                context = context,
                correlationId = correlationId
            });
        }

        public void WritePendingRewardAudits(SQLiteConnection connection)
        {
            // The queue is left intact, so calling this again before ClearPendingRewardAudits
            // writes the same rows twice.
            foreach (PendingReputationAudit audit in pendingReputationAudits)
                WTAssociationProgression.InsertReputationAudit(connection, name, player.account,
                    audit.before, audit.delta, audit.after, audit.reason, audit.context, audit.correlationId);
        }

        public void ClearPendingRewardAudits()
        {
            pendingReputationAudits.Clear();
        }
    }
}
