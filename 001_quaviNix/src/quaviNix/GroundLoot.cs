/*
 * Networked ground pickup that holds either gold or an item, with looting protection on the server
 * and visuals and pickup requests on clients. On the server, OnStartServer sets a short delay
 * before gold can be picked up and schedules the object's destruction. SetOwner fills a list of
 * names (the owner and their party) and starts a protection window, which CanPickup, IsProtected
 * and ShouldShareGold then read. On clients, OnStartClient swaps in a visual and glimmer for the
 * loot's kind, Update sends throttled gold pickup commands while the local player is in range, and
 * clicking sends a pickup command for any kind.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace quaviNix {
    [DisallowMultipleComponent]
    public class GroundLoot : NetworkBehaviour {
        [Header("Loot")]
        [SyncVar]
        public GroundLootKind kind;
        [SyncVar]
        public Item item;
        [SyncVar]
        public int amount;
        [SyncVar]
        public long goldAmount;
        [SyncVar]
        public double protectionEndTime;
        /// <summary>
        /// Captured from the party setting when SetOwner runs, so later changes to the party's
        /// sharing choice don't affect this drop; server-only, never synchronized.
        /// </summary>
        bool shareGoldAtDrop;
        /// <summary>
        /// Gold spawned at network time 100.0 becomes eligible at 100.75, on both the server check
        /// and the client auto-pickup loop.
        /// </summary>
        const float GoldPickupGracePeriod = 0.75f;
        [SyncVar]
        public double pickupEligibleAt;

        [Header("Ownership")]
        public float protectionTime = 120f;
        /// <summary>
        /// Holds names, not player references; it lives only on the server, and AddProtectedPlayer
        /// keeps out empty and duplicate names.
        /// </summary>
        readonly List<string> protectedPlayers = new List<string>();

        [Header("Visuals")]
        public GameObject goldVisualPrefab;
        public GameObject itemBagVisualPrefab;
        public float goldVisualYOffset = 0f;
        [Tooltip("Client-only vertical glimmer. Not networked.")]
        public GameObject goldGlimmerPrefab;
        [Tooltip("Client-only vertical glimmer. Not networked.")]
        public GameObject itemBagGlimmerPrefab;
        GameObject spawnedVisual;
        GameObject spawnedGlimmer;

        [Header("Pickup")]
        public float goldAutoPickupRange = 2.5f;
        [Tooltip("When an item is clicked, identical nearby item drops within this radius may also be collected.")]
        public float sameItemPickupRadius = 2f;
        /// <summary>
        /// Local Time.time throttle for Update's auto-pickup requests, separate from network time.
        /// </summary>
        float nextGoldPickupRequest;
        public float itemBagVisualYOffset = -0.2f;

        [Header("Lifetime")]
        public float despawnTime = 180f;

        public override void OnStartServer() {
            base.OnStartServer();
            if (kind == GroundLootKind.Gold) {
                pickupEligibleAt = NetworkTime.time + GoldPickupGracePeriod;
            }
            // Scheduled once: the loot is destroyed across the network despawnTime seconds after
            // it starts on the server, whether or not protection has ended.
            Invoke(nameof(ServerDespawn), despawnTime);
        }

        [Server]
        public bool IsGoldPickupEligible() {
            // Items are always eligible; gold becomes eligible once network time reaches
            // pickupEligibleAt.
            return kind != GroundLootKind.Gold || NetworkTime.time >= pickupEligibleAt;
        }

        [Server]
        void ServerDespawn() {
            NetworkServer.Destroy(gameObject);
        }

        [Server]
        public void SetOwner(Entity owner) {
            // Clearing first means a second call replaces the protected set and sharing flag
            // instead of merging into them.
            protectedPlayers.Clear();
            shareGoldAtDrop = false;

            // A null or non-player owner leaves the list empty, which sets protectionEndTime to 0
            // and leaves the loot open to anyone.
            Player player = owner as Player;
            if (player != null) {
                AddProtectedPlayer(player.name);
                if (player.party.InParty()) {
                    shareGoldAtDrop = player.party.party.shareGold;
                    if (player.party.party.members != null) {
                        foreach (string member in player.party.party.members) {
                            AddProtectedPlayer(member);
                        }
                    }
                }
            }

            // With network time 500 and protectionTime 120, protection ends at 620.
            protectionEndTime = protectedPlayers.Count > 0 ? NetworkTime.time + protectionTime : 0;
        }

        [Server]
        void AddProtectedPlayer(string playerName) {
            if (!string.IsNullOrEmpty(playerName) && !protectedPlayers.Contains(playerName)) {
                protectedPlayers.Add(playerName);
            }
        }

        [Server]
        public bool IsProtected() {
            // Needs both a non-empty list and an unexpired timer; after expiry anyone passes
            // CanPickup.
            return protectedPlayers.Count > 0 && NetworkTime.time < protectionEndTime;
        }

        [Server]
        public bool CanPickup(Player player) {
            if (player == null) return false;
            if (!IsProtected()) return true;
            return protectedPlayers.Contains(player.name);
        }

        [Server]
        public bool ShouldShareGold() {
            // Sharing applies only to gold, only while protection lasts, and only if the owner's
            // party had sharing on when SetOwner ran.
            return kind == GroundLootKind.Gold && IsProtected() && shareGoldAtDrop;
        }

        [Server]
        public bool WasProtectedPlayer(Player player) {
            // Unlike CanPickup, this ignores expiry and still reports list membership after the
            // window closes.
            return player != null && protectedPlayers.Contains(player.name);
        }

        [ClientCallback]
        void Update() {
            if (!NetworkClient.active) return;
            if (kind != GroundLootKind.Gold) return;
            Player player = Player.localPlayer;
            if (player == null) return;

            // Mirrors the server's grace check so no request is sent early; the server still
            // decides whether the pickup happens.
            if (NetworkTime.time < pickupEligibleAt) return;
            if (Time.time < nextGoldPickupRequest) return;
            if (Vector3.Distance(player.transform.position, transform.position) <= goldAutoPickupRange) {
                // Allows at most one command every 0.25 seconds per loot object while the player
                // stays in range.
                nextGoldPickupRequest = Time.time + 0.25f;
                player.looting.CmdPickupGroundLoot(netId);
            }
        }

        public override void OnStartClient() {
            base.OnStartClient();
            RefreshVisual();
        }

        [Client]
        void RefreshVisual() {
            // Earlier copies are removed so repeated refreshes don't stack visuals.
            if (spawnedVisual != null) Destroy(spawnedVisual);
            if (spawnedGlimmer != null) Destroy(spawnedGlimmer);

            GameObject visual = null;
            if (kind == GroundLootKind.Gold) {
                visual = goldVisualPrefab;
            } else if (kind == GroundLootKind.Item) {
                visual = itemBagVisualPrefab;
            }

            Renderer baseRenderer = GetComponent<Renderer>();
            if (baseRenderer != null) {
                // The object's own renderer acts as a fallback, shown only when no prefab is set
                // for this kind or the kind is neither Gold nor Item.
                baseRenderer.enabled = visual == null;
            }

            if (visual != null) {
                spawnedVisual = Instantiate(visual, transform.position, transform.rotation);
                spawnedVisual.transform.SetParent(transform, true);
                // Only Gold and Item reach this line, so every non-gold case uses the bag offset.
                float yOffset = kind == GroundLootKind.Gold ? goldVisualYOffset : itemBagVisualYOffset;
                spawnedVisual.transform.position = transform.position + Vector3.up * yOffset;
                SpawnGlimmer();
            }
        }

        [Client]
        void SpawnGlimmer() {
            GameObject glimmerPrefab = kind == GroundLootKind.Gold ? goldGlimmerPrefab : itemBagGlimmerPrefab;
            if (glimmerPrefab == null) return;
            // Parented to the spawned visual when there is one, so the glimmer moves and is
            // destroyed along with it.
            Transform parent = spawnedVisual != null ? spawnedVisual.transform : transform;
            Vector3 glimmerPosition = parent.position + Vector3.up * 0.7f;
            spawnedGlimmer = Instantiate(glimmerPrefab, glimmerPosition, Quaternion.identity, parent);
            // Local scale is reset to one, so the glimmer still inherits its parent's scale; the
            // world position is then reapplied after parenting.
            spawnedGlimmer.transform.localScale = Vector3.one;
            spawnedGlimmer.transform.position = glimmerPosition;
        }

        [ClientCallback]
        void OnMouseDown() {
            if (!NetworkClient.active) return;
            // An optional hook can veto the click before anything is sent.
            if (Entity.BeforePointerSelect != null && !Entity.BeforePointerSelect(null)) return;
            Player player = Player.localPlayer;
            if (player == null) return;

            player.indicator.SetViaParent(transform);
            player.looting.CmdPickupGroundLoot(netId);
        }
    }
}
