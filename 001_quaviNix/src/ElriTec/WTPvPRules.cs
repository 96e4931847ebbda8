/*
 * Decides who may hurt or help whom in player-versus-player play and how much player damage is
 * reduced. PlayersMayFight is the core rule: safe zones and party alliance forbid combat, a shared
 * PvP zone allows it, and otherwise only a live duel does, checked against WTDuelManager on the
 * server and against synced duel presentation on clients. Summons are treated as their owners
 * through ResolveOwningPlayer, both for legality and for damage scaling. WTPvPZone is the trigger
 * volume that tells players, on the server, when they enter or leave a zone.
 */
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    public static class WTPvPRules
    {
        // Player-versus-player damage is intentionally softened.
        // Only damage is affected by this rule.
        public const float PlayerVersusPlayerDamageMultiplier = 0.65f;

        /// <summary>
        /// Order matters: a safe zone or party alliance refuses combat even inside a PvP zone, and
        /// both players must be in a PvP zone for it to count; one inside and one outside falls
        /// through to the duel check.
        /// </summary>
        public static bool PlayersMayFight(Player attacker, Player target)
        {
            if (attacker == null || target == null || attacker == target)
                return false;
            if (attacker.inSafeZone || target.inSafeZone) return false;
            if (ArePartyAllies(attacker, target)) return false;
            if (attacker.InPvPZone && target.InPvPZone) return true;
            // Duels run only outside safe zones and PvP zones. The server owns
            // duel state; clients check the synced duel presentation.
            if (NetworkServer.active)
                return WTDuelManager.IsActivePair(attacker, target);
            // On a client both players must show Active and name each other as opponent, so a
            // stale state on either side refuses the hit.
            return attacker.DuelPresentation == WTDuelPresentation.Active &&
                target.DuelPresentation == WTDuelPresentation.Active &&
                attacker.DuelOpponentNetId == target.netIdentity.netId &&
                target.DuelOpponentNetId == attacker.netIdentity.netId;
        }

        /// <summary>
        /// Both players must currently be in a party, and membership is read from a's member list
        /// by b's name.
        /// </summary>
        public static bool ArePartyAllies(Player a, Player b)
        {
            if (a == null || b == null || a.party == null || b.party == null)
                return false;
            if (!a.party.InParty() || !b.party.InParty()) return false;
            return a.party.party.Contains(b.name);
        }

        /// <summary>
        /// A summon resolves to its owner, so its attacks and the damage it deals follow the
        /// owner's PvP rules; any other entity gives null.
        /// </summary>
        public static Player ResolveOwningPlayer(Entity entity)
        {
            if (entity is Player player) return player;
            if (entity is Summonable summon) return summon.Networkowner;
            return null;
        }

        /// <summary>
        /// A player can't attack their own summon or one without an owner; otherwise a summon may
        /// be attacked exactly when its owner may.
        /// </summary>
        public static bool MayAttackSummon(Player attacker, Summonable summon)
        {
            if (attacker == null || summon == null) return false;
            Player owner = summon.Networkowner;
            if (owner == null || owner == attacker) return false;
            return PlayersMayFight(attacker, owner);
        }

        /// <summary>
        /// Counts only hits landing on a player from a player or a player-owned summon.
        /// </summary>
        public static bool IsPlayerVersusPlayer(Entity attacker, Entity victim)
        {
            return victim is Player && ResolveOwningPlayer(attacker) != null;
        }

        /// <summary>
        /// Scales player-on-player damage by 0.65, then by the victim's equipped resolve reduction:
        /// 100 becomes 65, and with resolve 0.2 becomes RoundToInt(52) = 52. Zero or negative
        /// amounts and non-PvP hits come back unchanged; self-damage gets only the first reduction.
        /// </summary>
        public static int ApplyPlayerVersusPlayerDamage(Entity attacker, Entity victim, int amount)
        {
            if (amount <= 0 || !IsPlayerVersusPlayer(attacker, victim))
                return amount;
            int softened = Mathf.RoundToInt(amount * PlayerVersusPlayerDamageMultiplier);
            Player victimPlayer = victim as Player;
            Player attackerPlayer = ResolveOwningPlayer(attacker);
            if (victimPlayer == null || attackerPlayer == null ||
                attackerPlayer == victimPlayer)
                return softened;
            float resolve = EquipmentSecondaryStatEffects
                .GetEquippedResolvePvpReduction(victimPlayer.equipment);
            if (resolve <= 0f) return softened;
            // Clamped at zero so a resolve above 1 can't turn damage negative.
            return Mathf.Max(0, Mathf.RoundToInt(softened * (1f - resolve)));
        }

        /// <summary>
        /// Player victims use the fight rules and summons use their owner's; any other target gives
        /// false here.
        /// </summary>
        public static bool IsLegalOpenWorldPlayerCombat(Entity attacker, Entity victim)
        {
            Player attackerPlayer = ResolveOwningPlayer(attacker);
            if (attackerPlayer == null) return false;
            if (victim is Player victimPlayer)
                return PlayersMayFight(attackerPlayer, victimPlayer);
            if (victim is Summonable summon)
                return MayAttackSummon(attackerPlayer, summon);
            return false;
        }

        /// <summary>
        /// Gives true when the healer or target isn't a player, so this only restricts one player
        /// supporting another.
        /// </summary>
        public static bool MaySupport(Entity healer, Entity target)
        {
            Player helper = healer as Player;
            if (helper == null || !(target is Player player))
                return true;

            // Self-support and party support are allowed even inside a PvP zone or a live duel.
            if (helper == player || ArePartyAllies(helper, player))
                return true;

            // Any side of a PvP/duel encounter is ineligible for unrelated
            // healing or support while that encounter state is active.
            return !(helper.InPvPZone || player.InPvPZone ||
                WTDuelManager.IsActiveParticipant(helper) ||
                WTDuelManager.IsActiveParticipant(player));
        }
    }

    // Trigger volume that marks players inside it as being in a PvP zone.
    // Entering and leaving are tracked on the server only.
    [RequireComponent(typeof(BoxCollider))]
    public sealed class WTPvPZone : MonoBehaviour
    {
        /// <summary>
        /// Fill colour of the editor gizmo drawn over the box; gizmoWireColor is its outline.
        /// </summary>
        public Color gizmoColor = new Color(0.85f, 0.15f, 0.15f, 0.22f);
        public Color gizmoWireColor = new Color(1f, 0.45f, 0.45f, 0.85f);
        /// <summary>
        /// Cached collider; ContainsWorldPoint fetches it again if Awake hasn't run yet.
        /// </summary>
        private BoxCollider box;

        void Awake()
        {
            box = GetComponent<BoxCollider>();
            // Forced to a trigger so players pass through and only the enter and exit callbacks
            // fire.
            box.isTrigger = true;
        }

        void OnTriggerEnter(Collider other)
        {
            if (!NetworkServer.active) return;
            // The collider that touched the zone may belong to a child of the player, so the
            // lookup climbs parents.
            Player player = other != null ? other.GetComponentInParent<Player>() : null;
            if (player == null) return;
            player.ServerEnterPvPZone(this);
        }

        void OnTriggerExit(Collider other)
        {
            if (!NetworkServer.active) return;
            Player player = other != null ? other.GetComponentInParent<Player>() : null;
            if (player == null) return;
            player.ServerExitPvPZone(this);
        }

        void OnDisable()
        {
            // Release every online player from this zone when it is disabled.
            if (!NetworkServer.active) return;
            // Each online player gets the exit call with this zone, including players who never
            // entered it.
            foreach (Player player in Player.onlinePlayers.Values)
            {
                if (player != null) player.ServerExitPvPZone(this);
            }
        }

        public bool ContainsWorldPoint(Vector3 worldPoint)
        {
            if (box == null) box = GetComponent<BoxCollider>();
            if (box == null) return false;
            // ClosestPoint returns a point inside the box unchanged, so a gap under 0.01 units
            // (0.0001 squared) counts as inside, surface points included.
            return (box.ClosestPoint(worldPoint) - worldPoint).sqrMagnitude <= 0.0001f;
        }

        void OnDrawGizmos()
        {
            BoxCollider selected = GetComponent<BoxCollider>();
            if (selected == null) return;
            // The matrix maps the collider's local center and size into world space using
            // position, rotation and scale; it is reset afterwards so later gizmos draw
            // untransformed.
            Gizmos.matrix = Matrix4x4.TRS(transform.position,
                transform.rotation, transform.lossyScale);
            Gizmos.color = gizmoColor;
            Gizmos.DrawCube(selected.center, selected.size);
            Gizmos.color = gizmoWireColor;
            Gizmos.DrawWireCube(selected.center, selected.size);
            Gizmos.matrix = Matrix4x4.identity;
        }
    }
}
