/*
 * Mirrors the contract board's offers onto a networked NPC and merges offered and in-progress
 * association contracts into a player's visible quest list. On server start the component
 * registers with WTAdventurerGuildContractBoard and copies its refresh time, pool id and active
 * contract ids into synced fields. A connected client reads those synced copies, while the server
 * or a session with no active client reads the static board directly. AppendVisibleQuests and
 * HasAcceptableOffer both read offers through OfferIds, so they work the same on either side.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    public class NpcAdventurerGuildBoard : NetworkBehaviour
    {
        public AdventurerGuildContractPool pool;

        [SyncVar]
        public long nextRefreshUnixMs;

        public readonly SyncList<string> offeredContractIds = new SyncList<string>();
        [SyncVar]
        public string poolId = "";

        public override void OnStartServer()
        {
            base.OnStartServer();
            WTAdventurerGuildContractBoard.Register(this);
            PublishServerOffers();
        }

        public override void OnStopServer()
        {
            WTAdventurerGuildContractBoard.Unregister(this);
            base.OnStopServer();
        }

        public long DisplayedNextRefreshUnixMs
        {
            get
            {
                // A host or an offline session reads the live board, and only a connected client
                // with no server relies on the synced value.
                if (isServer || !NetworkClient.active)
                {
                    return WTAdventurerGuildContractBoard.NextRefreshUnixMs;
                }

                return nextRefreshUnixMs;
            }
        }

        public void PublishServerOffers()
        {
            nextRefreshUnixMs = WTAdventurerGuildContractBoard.NextRefreshUnixMs;
            poolId = WTAdventurerGuildContractBoard.PoolId ?? "";

            // The two SyncVar assignments above still run when this guard returns early; only the
            // list rebuild needs an active server and a spawned identity with a nonzero netId.
            if (!NetworkServer.active || netIdentity == null || netIdentity.netId == 0)
            {
                return;
            }

            // Clearing before re-adding replaces the whole synced list, so ids dropped from the
            // board do not linger on clients.
            offeredContractIds.Clear();
            IReadOnlyList<string> offers = WTAdventurerGuildContractBoard.ActiveContractIds;
            for (int i = 0; i < offers.Count; i++)
            {
                offeredContractIds.Add(offers[i]);
            }
        }

        /// <summary>
        /// Entries already in visible seed the seen set, then offers are added, then the player's
        /// uncompleted known quests, each only if it resolves to an association contract with an
        /// unseen StableId. Example: visible holds A, offers are A and B, and the player has C in
        /// progress, so the result is A, B, C.
        /// </summary>
        public void AppendVisibleQuests(Player player, List<ScriptableQuest> visible)
        {
            if (player == null || player.quests == null || visible == null)
            {
                return;
            }

            HashSet<string> seen = new HashSet<string>();
            for (int i = 0; i < visible.Count; i++)
            {
                if (visible[i] != null)
                {
                    seen.Add(visible[i].StableId);
                }
            }

            IReadOnlyList<string> offers = OfferIds();
            for (int i = 0; i < offers.Count; i++)
            {
                AddResolved(offers[i], seen, visible);
            }

            for (int i = 0; i < player.quests.quests.Count; i++)
            {
                Quest entry = player.quests.quests[i];
                // Completed entries are skipped, and so are entries whose hash is not in
                // ScriptableQuest.All; when that table is null, no quest entry is added.
                if (entry.completed || ScriptableQuest.All == null || !ScriptableQuest.All.ContainsKey(entry.hash))
                {
                    continue;
                }

                AddResolved(entry.name, seen, visible);
            }
        }

        /// <summary>
        /// Returns on the first offer that resolves and passes CanAccept; ids that do not resolve
        /// are skipped.
        /// </summary>
        public bool HasAcceptableOffer(PlayerQuests quests)
        {
            if (quests == null)
            {
                return false;
            }

            IReadOnlyList<string> offers = OfferIds();
            for (int i = 0; i < offers.Count; i++)
            {
                ScriptableQuest quest = WTAdventurerGuildContractBoard.ResolveQuest(offers[i]);
                if (quest != null && quests.CanAccept(quest))
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasCompletableContract(PlayerQuests quests)
        {
            return false;
        }

        private IReadOnlyList<string> OfferIds()
        {
            if (isServer || !NetworkClient.active)
            {
                return WTAdventurerGuildContractBoard.ActiveContractIds;
            }

            return offeredContractIds;
        }

        /// <summary>
        /// seen.Add returns false for a StableId already present, so each contract is appended at
        /// most once, and resolved quests that are not association contracts are dropped.
        /// </summary>
        private static void AddResolved(string stableId, HashSet<string> seen, List<ScriptableQuest> visible)
        {
            ScriptableQuest quest = WTAdventurerGuildContractBoard.ResolveQuest(stableId);
            if (quest == null || !quest.IsAssociationContract)
            {
                return;
            }

            if (seen.Add(quest.StableId))
            {
                visible.Add(quest);
            }
        }
    }
}
