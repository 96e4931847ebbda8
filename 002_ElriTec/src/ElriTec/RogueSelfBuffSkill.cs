/*
 * Rogue self-buff that adds or refreshes itself on the caster. When the buff asset is named Feint
 * and the caster is VeilMaster, it also attaches DirtyFighterFeintWatcher. That watcher subscribes
 * to the player's server damage event and grants a Riposte against valid attackers while the Feint
 * buff is present. It removes itself once the buff ends, the player dies or the specialization
 * changes.
 */
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenuAttribute(menuName="Wandering Tales Skill/Rogue Self Buff")]
    public sealed class RogueSelfBuffSkill : BuffSkill
    {
        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            Player player = caster as Player;
            return player != null && player.baseClass == PlayerBaseClass.Rogue && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            return caster != null && caster.health.current > 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : Vector3.zero;
            return caster != null;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            // The buff level follows the cast level.
            caster.skills.AddOrRefreshBuff(new Buff(this, skillLevel));
            if (name == "Feint")
            {
                var player = caster as Player;
                if (player != null && player.specialization == SpecializationId.VeilMaster)
                    DirtyFighterFeintWatcher.Ensure(player);
            }
            SpawnEffect(caster, caster);
        }
    }

    // Watches damage received while Feint is active and grants a Riposte
    // against each valid attacker. It listens to Combat.onServerReceivedDamage.
    internal sealed class DirtyFighterFeintWatcher : MonoBehaviour
    {
        private Player player;

        public static void Ensure(Player player)
        {
            // Adds at most one watcher, so recasting Feint refreshes the buff without stacking
            // listeners.
            if (player.GetComponent<DirtyFighterFeintWatcher>() == null)
                player.gameObject.AddComponent<DirtyFighterFeintWatcher>();
        }

        private void Awake()
        {
            player = GetComponent<Player>();
            // Subscribing in Awake and unsubscribing in OnDestroy ties the listener to the
            // component's lifetime, so Destroy(this) in Update also detaches it.
            player.combat.onServerReceivedDamage.AddListener(OnProtectedHit);
        }

        private void OnDestroy()
        {
            if (player != null)
                player.combat.onServerReceivedDamage.RemoveListener(OnProtectedHit);
        }

        [ServerCallback]
        private void Update()
        {
            if (!NetworkServer.active) return;
            // Buff expiry, death or a respec all end the protection.
            if (player == null || player.health.current <= 0 ||
                player.specialization != SpecializationId.VeilMaster ||
                player.skills.GetBuffIndexByName("Feint") < 0)
                Destroy(this);
        }

        private void OnProtectedHit(Entity attacker, int damage)
        {
            // The Feint buff is checked again here because a hit can arrive before Update removes
            // the watcher.
            if (player == null || attacker == null || attacker == player ||
                attacker.health.current <= 0 || !player.CanAttack(attacker) ||
                player.skills.GetBuffIndexByName("Feint") < 0) return;
            DirtyFighterRuntime.GrantRiposte(player, attacker);
        }
    }
}
