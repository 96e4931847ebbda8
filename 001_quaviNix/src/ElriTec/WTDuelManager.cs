/*
 * Runs one-on-one duels between players on the server: a challenge is requested, then accepted or
 * declined, counted down, fought, and ended by a lethal hit, a cancellation, expiry, or loss of
 * eligibility. Each duel record is stored twice in a shared map, keyed by both participants'
 * network ids, so either side can find it and no player can hold two duels. Request and Respond
 * move a duel from pending to countdown. A MonoBehaviour created on demand calls Tick every frame
 * to expire challenges, start fights when the countdown ends, and cancel duels whose players left
 * or became ineligible. Combat code asks WouldDealLethalDuelDamage before applying a hit and calls
 * ResolveLethalDuelDamage to end the duel instead of killing, and End clears both map entries and
 * each player's duel display.
 */
using System.Collections.Generic;
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    public static class WTDuelManager
    {
        /// <summary>
        /// Maximum distance in world units between the two players, checked both when a challenge
        /// is made and when it is accepted; AreClose compares squared lengths, so 15 becomes 225.
        /// </summary>
        public const float ChallengeDistance = 15f;
        /// <summary>
        /// Seconds a pending challenge stays open; Tick ends it once network time reaches expiry,
        /// but only while no countdown has started.
        /// </summary>
        public const float ChallengeExpiry = 20f;
        /// <summary>
        /// Seconds between acceptance and the fight going live; the "DUEL STARTING: 3" message text
        /// repeats the same number separately.
        /// </summary>
        public const float CountdownSeconds = 3f;
        /// <summary>
        /// Fraction of max health both players are lifted to when a duel ends by a lethal hit; with
        /// max 90 the floor is CeilToInt(22.5) = 23.
        /// </summary>
        public const float PostDuelHealthFloor = 0.25f;

        /// <summary>
        /// Both participants map to the same Duel object, so a lookup by either id finds it, and
        /// the ContainsKey checks in Request block anyone already challenging, challenged or
        /// fighting. Entries are added and removed in pairs.
        /// </summary>
        static readonly Dictionary<uint, Duel> byParticipant =
            new Dictionary<uint, Duel>();
        /// <summary>
        /// Scene object whose Update drives Tick; found or created lazily by EnsureRuntime on the
        /// first Request.
        /// </summary>
        static WTDuelServerRuntime runtime;

        /// <summary>
        /// One duel's state. Pending: countdownEnd is 0 and active is false. Countdown:
        /// countdownEnd is set and active is still false. Fighting: active is true.
        /// </summary>
        sealed class Duel
        {
            public uint challenger;
            public uint challenged;
            public double expiry;
            /// <summary>
            /// Stays 0 until the challenge is accepted; Tick treats a value above zero as a
            /// countdown rather than a pending challenge.
            /// </summary>
            public double countdownEnd;
            public bool active;
        }

        /// <summary>
        /// Reuses a runtime already in the scene before creating one, so a single Update loop ticks
        /// duels; does nothing off the server. DontDestroyOnLoad keeps the object across scene
        /// loads during play.
        /// </summary>
        static void EnsureRuntime()
        {
            if (runtime != null || !NetworkServer.active) return;
            runtime = Object.FindAnyObjectByType<WTDuelServerRuntime>();
            if (runtime != null) return;
            GameObject obj = new GameObject("WT Duel Server Runtime");
            if (Application.isPlaying) Object.DontDestroyOnLoad(obj);
            runtime = obj.AddComponent<WTDuelServerRuntime>();
        }

        /// <summary>
        /// Resolves a network id to a spawned Player. Id 0, an unknown id, or an identity without a
        /// Player component give false with player left null.
        /// </summary>
        static bool TryGetPlayer(uint netId, out Player player)
        {
            player = null;
            if (netId != 0 && NetworkServer.spawned.TryGetValue(
                    netId, out NetworkIdentity identity) && identity != null)
                return (player = identity.GetComponent<Player>()) != null;
            return false;
        }

        /// <summary>
        /// A player can duel only while alive and outside both safe zones and PvP zones; Tick
        /// re-checks this every frame, so stepping into either kind of zone cancels the duel.
        /// </summary>
        static bool IsEligible(Player player)
        {
            return player != null && player.netIdentity != null &&
                player.health != null && player.health.current > 0 &&
                !player.inSafeZone && !player.InPvPZone;
        }

        static bool AreClose(Player a, Player b)
        {
            return (a.transform.position - b.transform.position).sqrMagnitude <=
                ChallengeDistance * ChallengeDistance;
        }

        /// <summary>
        /// True only when a's duel has gone live and b is one of its two participants; pending and
        /// counting-down duels give false, so combat rules refuse early attacks.
        /// </summary>
        public static bool IsActivePair(Player a, Player b)
        {
            if (a == null || b == null || a.netIdentity == null ||
                b.netIdentity == null || !byParticipant.TryGetValue(
                    a.netIdentity.netId, out Duel duel)) return false;
            return duel.active && (duel.challenger == b.netIdentity.netId ||
                duel.challenged == b.netIdentity.netId);
        }

        /// <summary>
        /// True while the player's duel is live, not during the challenge or countdown.
        /// </summary>
        public static bool IsActiveParticipant(Player player)
        {
            return player != null && player.netIdentity != null &&
                byParticipant.TryGetValue(player.netIdentity.netId, out Duel d)
                && d.active;
        }

        [Server]
        public static void Request(Player challenger, uint targetNetId)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ElriTec.WTDuelManager::Request(quaviNix.Player,System.UInt32)' called when server was not active");
                return;
            }
            // The runtime is created here so pending challenges can expire even if no duel is ever
            // accepted.
            EnsureRuntime();
            // The request is silently ignored if the target isn't a spawned player, is the
            // challenger, either side is already in any duel, either is ineligible, they are more
            // than ChallengeDistance apart, or they are party allies.
            if (!TryGetPlayer(targetNetId, out Player challenged) ||
                challenger == challenged || challenger == null ||
                challenger.netIdentity == null ||
                byParticipant.ContainsKey(challenger.netIdentity.netId) ||
                byParticipant.ContainsKey(targetNetId) ||
                !IsEligible(challenger) || !IsEligible(challenged) ||
                !AreClose(challenger, challenged) ||
                WTPvPRules.ArePartyAllies(challenger, challenged)) return;
            Duel duel = new Duel {
                challenger = challenger.netIdentity.netId,
                challenged = targetNetId,
                expiry = NetworkTime.time + ChallengeExpiry
            };
            // Registering under both ids lets either player find the duel and blocks both from new
            // challenges.
            byParticipant[duel.challenger] = duel;
            byParticipant[duel.challenged] = duel;
            // Each player's synced presentation records the duel stage and the opponent;
            // PlayersMayFight reads the same fields on clients.
            challenger.ServerSetDuelPresentation(
                WTDuelPresentation.PendingOutgoing, challenged);
            challenged.ServerSetDuelPresentation(
                WTDuelPresentation.PendingIncoming, challenger);
            if (challenger.connectionToClient != null)
                challenger.TargetRpcDuelMessage(challenger.connectionToClient,
                    "Duel request sent to " + challenged.name + ".");
            if (challenged.connectionToClient != null)
                challenged.TargetRpcDuelMessage(challenged.connectionToClient,
                    challenger.name + " challenges you to a duel.");
        }

        [Server]
        public static void Respond(Player challenged, bool accept)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ElriTec.WTDuelManager::Respond(quaviNix.Player,System.Boolean)' called when server was not active");
                return;
            }
            // Only the challenged player of a duel that isn't live yet may respond; a challenger
            // calling this, or a challenger no longer spawned, makes it do nothing.
            if (challenged == null || challenged.netIdentity == null ||
                !byParticipant.TryGetValue(
                    challenged.netIdentity.netId, out Duel duel) ||
                duel.challenged != challenged.netIdentity.netId || duel.active ||
                !TryGetPlayer(duel.challenger, out Player challenger)) return;
            // A decline, or an acceptance after either player became ineligible or moved out of
            // range, ends the duel for both with the same message and no health change.
            if (!accept || !IsEligible(challenger) || !IsEligible(challenged) ||
                !AreClose(challenger, challenged))
            {
                End(duel, "Duel declined.", false);
                return;
            }
            // Setting countdownEnd above zero moves the duel from pending to countdown; Tick makes
            // it active once network time reaches this value, so acceptance at time 100.0 starts
            // the fight at 103.0.
            duel.countdownEnd = NetworkTime.time + CountdownSeconds;
            challenger.ServerSetDuelPresentation(WTDuelPresentation.Countdown,
                challenged);
            challenged.ServerSetDuelPresentation(WTDuelPresentation.Countdown,
                challenger);
            // Both clients receive the same end time so their countdown displays agree.
            challenger.ServerSetDuelCountdownEnd(duel.countdownEnd);
            challenged.ServerSetDuelCountdownEnd(duel.countdownEnd);
            if (challenger.connectionToClient != null)
                challenger.TargetRpcDuelMessage(challenger.connectionToClient,
                    "DUEL STARTING: 3");
            if (challenged.connectionToClient != null)
                challenged.TargetRpcDuelMessage(challenged.connectionToClient,
                    "DUEL STARTING: 3");
        }

        /// <summary>
        /// Ends whatever duel the player is in, pending, counting down or live, without restoring
        /// health; both players get the reason text.
        /// </summary>
        [Server]
        public static void CancelFor(Player player, string reason = "Duel cancelled.")
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ElriTec.WTDuelManager::CancelFor(quaviNix.Player,System.String)' called when server was not active");
                return;
            }
            if (player != null && player.netIdentity != null &&
                byParticipant.TryGetValue(player.netIdentity.netId, out Duel duel))
                End(duel, reason, false);
        }

        /// <summary>
        /// Lets combat code ask, before applying a hit, whether it would kill a live duel opponent.
        /// A summon's hit counts as its owner's; a victim at 40 health hit for 40 gives true, for
        /// 39 false.
        /// </summary>
        [Server]
        public static bool WouldDealLethalDuelDamage(Entity attacker,
            Entity victim, int damage)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Boolean ElriTec.WTDuelManager::WouldDealLethalDuelDamage(quaviNix.Entity,quaviNix.Entity,System.Int32)' called when server was not active");
                return default;
            }
            Player winner = WTPvPRules.ResolveOwningPlayer(attacker);
            Player loser = victim as Player;
            return loser != null && winner != null && damage >= victim.health.current
                && IsActivePair(winner, loser);
        }

        /// <summary>
        /// Ends a live duel as a win for the attacker's owning player instead of a death; each side
        /// gets a message from its own point of view and both are lifted to the health floor.
        /// </summary>
        [Server]
        public static void ResolveLethalDuelDamage(Entity attacker, Entity victim)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ElriTec.WTDuelManager::ResolveLethalDuelDamage(quaviNix.Entity,quaviNix.Entity)' called when server was not active");
                return;
            }
            Player winner = WTPvPRules.ResolveOwningPlayer(attacker);
            Player loser = victim as Player;
            if (loser == null || winner == null ||
                !byParticipant.TryGetValue(
                    winner.netIdentity.netId, out Duel duel) ||
                !IsActivePair(winner, loser)) return;
            // Chooses which side reads "You won the duel." and which reads the winner's name.
            bool challengerWon = duel.challenger == winner.netIdentity.netId;
            End(duel, challengerWon ? "You won the duel." : winner.name + " won the duel.",
                challengerWon ? winner.name + " won the duel." : "You won the duel.", true);
        }

        /// <summary>
        /// Sends the same message to both players.
        /// </summary>
        [Server]
        static void End(Duel duel, string message, bool restoreHealth)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ElriTec.WTDuelManager::End(ElriTec.WTDuelManager/Duel,System.String,System.Boolean)' called when server was not active");
                return;
            }
            End(duel, message, message, restoreHealth);
        }

        /// <summary>
        /// Both map entries are removed before any player is touched, so IsActivePair and
        /// IsActiveParticipant already give false during cleanup. A participant no longer spawned
        /// comes back null and each helper skips it.
        /// </summary>
        [Server]
        static void End(Duel duel, string challengerMessage, string challengedMessage,
            bool restoreHealth)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ElriTec.WTDuelManager::End(ElriTec.WTDuelManager/Duel,System.String,System.String,System.Boolean)' called when server was not active");
                return;
            }
            byParticipant.Remove(duel.challenger);
            byParticipant.Remove(duel.challenged);
            TryGetPlayer(duel.challenger, out Player challenger);
            TryGetPlayer(duel.challenged, out Player challenged);
            if (restoreHealth)
            {
                RestoreFloor(challenger);
                RestoreFloor(challenged);
            }
            // Clears combat damage held back during the duel on both players, whichever way the
            // duel ended.
            ClearDeferredDuelDamage(challenger);
            ClearDeferredDuelDamage(challenged);
            ClearPresentation(challenger, challengerMessage);
            ClearPresentation(challenged, challengedMessage);
        }

        /// <summary>
        /// Finds the cleanup interface by type on the player; a player without such a component is
        /// left alone.
        /// </summary>
        static void ClearDeferredDuelDamage(Player player)
        {
            if (player == null) return;
            (player.GetComponent(typeof(ICombatDuelStrainCleanup))
                as ICombatDuelStrainCleanup)?.ClearDuelDeferredDamage();
        }

        /// <summary>
        /// Only raises health, never lowers it: with max 100 the floor is CeilToInt(25) = 25, so a
        /// player at 10 goes to 25 and one at 60 stays at 60.
        /// </summary>
        static void RestoreFloor(Player player)
        {
            if (player == null || player.health == null) return;
            int floor = Mathf.CeilToInt(player.health.max * PostDuelHealthFloor);
            player.health.current = Mathf.Max(player.health.current, floor);
        }

        /// <summary>
        /// Resets the synced duel state to None with no opponent, then sends the message only if
        /// the player still has a client connection.
        /// </summary>
        static void ClearPresentation(Player player, string message)
        {
            if (player == null) return;
            player.ServerSetDuelPresentation(WTDuelPresentation.None, null);
            if (player.connectionToClient != null)
                player.TargetRpcDuelMessage(player.connectionToClient, message);
        }

        /// <summary>
        /// Iterates a HashSet copy of the map's values because each duel appears there twice and
        /// removals happen during the loop.
        /// </summary>
        [Server]
        internal static void Tick()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ElriTec.WTDuelManager::Tick()' called when server was not active");
                return;
            }
            foreach (Duel duel in new HashSet<Duel>(byParticipant.Values))
            {
                bool challengerAlive = TryGetPlayer(
                    duel.challenger, out Player challenger);
                bool challengedAlive = TryGetPlayer(
                    duel.challenged, out Player challenged);
                // When a participant is no longer spawned, the duel is cancelled without restoring
                // health and whichever player remains gets the message.
                if (!challengerAlive || !challengedAlive)
                {
                    byParticipant.Remove(duel.challenger);
                    byParticipant.Remove(duel.challenged);
                    ClearDeferredDuelDamage(challenger);
                    ClearDeferredDuelDamage(challenged);
                    ClearPresentation(challenger, "Duel cancelled.");
                    ClearPresentation(challenged, "Duel cancelled.");
                    continue;
                }
                // Checks run in order: losing eligibility or becoming party allies cancels at any
                // stage, a pending challenge past expiry lapses, and a countdown that has reached
                // its end goes live.
                if (!IsEligible(challenger) || !IsEligible(challenged) ||
                    WTPvPRules.ArePartyAllies(challenger, challenged)) End(duel,
                        "Duel cancelled.", false);
                else if (!duel.active && duel.countdownEnd <= 0 &&
                    NetworkTime.time >= duel.expiry)
                    End(duel, "Duel challenge expired.", false);
                else if (!duel.active && duel.countdownEnd > 0 &&
                    NetworkTime.time >= duel.countdownEnd)
                {
                    // From here IsActivePair gives true, so PlayersMayFight lets the two damage
                    // each other.
                    duel.active = true;
                    challenger.ServerSetDuelPresentation(
                        WTDuelPresentation.Active, challenged);
                    challenged.ServerSetDuelPresentation(
                        WTDuelPresentation.Active, challenger);
                    if (challenger.connectionToClient != null)
                        challenger.TargetRpcDuelMessage(
                            challenger.connectionToClient,
                            "DUEL: " + challenged.name);
                    if (challenged.connectionToClient != null)
                        challenged.TargetRpcDuelMessage(
                            challenged.connectionToClient,
                            "DUEL: " + challenger.name);
                }
            }
        }
    }

    /// <summary>
    /// Unity calls Update every frame, and each call ticks duels while the server runs.
    /// </summary>
    internal sealed class WTDuelServerRuntime : MonoBehaviour
    {
        void Update()
        {
            if (NetworkServer.active) WTDuelManager.Tick();
        }
    }
}
