/*
 * Incoming-damage modifier that, while the owning player's Mana Shield buff has time left, takes
 * up to half of each hit from mana. It stays attached after the buff ends and checks the buff on
 * every hit.
 */
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    // Redirects half of the incoming damage to mana while the Mana Shield buff is active.
    public sealed class BattlemageManaShieldRuntime : MonoBehaviour, ICombatIncomingDamageModifier
    {
        const string ManaShieldBuffName = "Mana Shield";
        public const float RedirectFraction = 0.50f;

        Player player;

        void Awake() { player = GetComponent<Player>(); }

        public static BattlemageManaShieldRuntime GetOrAdd(Player player)
        {
            if (player == null) return null;
            BattlemageManaShieldRuntime runtime = player.GetComponent<BattlemageManaShieldRuntime>();
            return runtime != null ? runtime : player.gameObject.AddComponent<BattlemageManaShieldRuntime>();
        }

        bool IsActive()
        {
            if (player == null || player.skills == null) return false;
            int index = player.skills.GetBuffIndexByName(ManaShieldBuffName);
            return index >= 0 && player.skills.buffs[index].BuffTimeRemaining() > 0;
        }

        public int ModifyIncomingDamage(Entity attacker, Entity victim, int damage)
        {
            // Only damage aimed at this component's own player is changed.
            if (damage <= 0 || victim != player || !IsActive()) return damage;

            // For example, a 25-point hit gives floor(12.5) = 12. If the player has 5 mana, 5 is
            // consumed and 20 damage gets through. A 1-point hit gives 0 and passes unchanged.
            int manaDamage = Mathf.FloorToInt(damage * RedirectFraction);
            if (manaDamage <= 0) return damage;

            // Negative mana is treated as zero.
            int oldMana = Mathf.Max(0, player.mana.current);
            int consumed = Mathf.Min(manaDamage, oldMana);
            if (consumed <= 0) return damage;

            player.mana.current = oldMana - consumed;
            return damage - consumed;
        }
    }
}
