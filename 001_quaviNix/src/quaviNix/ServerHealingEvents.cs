/*
 * Applies a heal on the caster's behalf: input checks, the PvP support check, the caster's healing
 * modifiers, an optional critical doubling, then the health change, an event and a client RPC.
 */
using System;
using UnityEngine;

namespace quaviNix
{
    public static class ServerHealingEvents
    {
        public static event Action<Entity, Entity, int> onEffectiveHealthRestored;

        public static int RestoreHealth(
            Entity caster,
            Entity target,
            int amount,
            bool canCrit = false,
            HealImpactPresentation impact = HealImpactPresentation.Standard)
        {
            if (caster == null || target == null || amount <= 0)
                return 0;

            if (!ElriTec.WTPvPRules.MaySupport(caster, target))
                return 0;

            var modifiers = caster.GetComponents<IHealingModifier>();
            for (int i = 0; i < modifiers.Length; ++i)
            {
                // Modifiers run in GetComponents order, each one seeing the previous result; a
                // negative result clamps to 0.
                amount = Math.Max(0, modifiers[i].ModifyHealing(caster, target, amount));
            }

            if (amount <= 0)
                return 0;

            bool wasCritical = false;
            if (canCrit && caster.combat != null)
            {
                float roll = UnityEngine.Random.value;
                if (roll < caster.combat.criticalChance)
                {
                    // For example, 40 after the modifiers becomes 80 on a crit.
                    amount *= 2;
                    wasCritical = true;
                }
            }

            int oldHealth = target.health.current;
            target.health.current += amount;
            // Measured as the actual change, so if the health component caps current health,
            // restored can be below amount.
            int restored = target.health.current - oldHealth;

            if (restored > 0)
                onEffectiveHealthRestored?.Invoke(caster, target, restored);

            // Sent even when restored is 0, unlike the event above.
            if (Mirror.NetworkServer.active && target.combat != null)
                target.combat.RpcOnReceivedHealed(restored, wasCritical, (byte)impact);

            return restored;
        }
    }
}
