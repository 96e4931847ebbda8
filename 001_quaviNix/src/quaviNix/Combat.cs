using System;
using Mirror;
using TMPro;
using UnityEngine;
using ElriTec;

namespace quaviNix
{
    /// <summary>
    /// Damage, defense, block and critical hits of an entity, and the server's damage pipeline:
    /// skill damage bonus, outgoing modifiers, critical hit, armor, player-versus-player
    /// softening, incoming modifiers (barriers, shields), deferral, then health.
    /// </summary>
    [DisallowMultipleComponent]
    public class Combat : NetworkBehaviour
    {
        [Header("Components")]
        public Entity entity;

        [Header("Stats")]
        [SyncVar] public bool invincible = false; // GMs, npcs, ...
        public LinearInt baseDamage = new LinearInt { baseValue = 1 };
        public LinearInt baseDefense = new LinearInt { baseValue = 1 };
        public LinearFloat baseBlockChance;
        public LinearFloat baseCriticalChance;

        [Header("Damage Popup")]
        public GameObject damagePopup;

        [Header("Events")]
        public UnityEventEntity onDamageDealtTo = new UnityEventEntity();
        public UnityEventEntity onKilledEnemy = new UnityEventEntity();
        public UnityEventEntityInt onServerReceivedDamage = new UnityEventEntityInt();
        public UnityEventIntDamageType onClientReceivedDamage = new UnityEventIntDamageType();

        /// <summary>(attacker, victim, health damage dealt, threat multiplier) after every hit.</summary>
        public static Action<Entity, Entity, int, float> onServerDamageResolved;
        /// <summary>(attacker, victim, health damage taken, blocked) after every hit.</summary>
        public static Action<Entity, Entity, int, bool> onServerIncomingDamageResolved;
        /// <summary>(healed combat, HealImpactPresentation) when a heal arrives on a client.</summary>
        public static Action<Combat, byte> onClientHealImpact;
        /// <summary>Runs before a victim's incoming modifiers are read, so they can attach first.</summary>
        public static Action<Entity> prepareVictimCombatModifiers;

        // When the last popup of this entity appeared; quick follow-ups are drawn smaller.
        double lastPopupTime = double.MinValue;
        const float RepeatedPopupWindow = 0.25f;

        // stats with the bonuses of all components (equipment, buffs, ...) ///////
        public int damage
        {
            get
            {
                int bonus = 0;
                foreach (ICombatBonus component in GetComponents<ICombatBonus>())
                    bonus += component.GetDamageBonus();
                return baseDamage.Get(entity.level.current) + bonus;
            }
        }

        public int defense
        {
            get
            {
                int bonus = 0;
                foreach (ICombatBonus component in GetComponents<ICombatBonus>())
                    bonus += component.GetDefenseBonus();
                return baseDefense.Get(entity.level.current) + bonus;
            }
        }

        public float blockChance
        {
            get
            {
                float bonus = 0;
                foreach (ICombatBonus component in GetComponents<ICombatBonus>())
                    bonus += component.GetBlockChanceBonus();
                return baseBlockChance.Get(entity.level.current) + bonus;
            }
        }

        public float criticalChance
        {
            get
            {
                float bonus = 0;
                foreach (ICombatBonus component in GetComponents<ICombatBonus>())
                    bonus += component.GetCriticalChanceBonus();
                return baseCriticalChance.Get(entity.level.current) + bonus;
            }
        }

        // the share of a hit that armor takes off against an attacker of the same level
        public float armorDamageReduction => WTResourceLoop.ArmorMitigation(defense, entity.level.current);

        // combat //////////////////////////////////////////////////////////////
        /// <summary>
        /// Deals a hit to the victim: rolls block and critical, applies all modifiers and armor,
        /// lowers health, rolls the stun and raises the events. Over-time damage (ticks) can
        /// neither be blocked nor crit.
        /// </summary>
        [Server]
        public virtual void DealDamageAt(Entity victim, int amount, float stunChance = 0, float stunTime = 0, float threatMultiplier = 1, bool damagesOverTime = false)
        {
            if (victim == null || victim.combat == null || victim.health.current <= 0)
                return;
            Combat victimCombat = victim.combat;
            prepareVictimCombatModifiers?.Invoke(victim);

            int damageDealt = 0;
            DamageType damageType = DamageType.Normal;
            bool blocked = false;

            if (!victimCombat.invincible)
            {
                if (!damagesOverTime && amount > 0 && UnityEngine.Random.value < victimCombat.blockChance)
                {
                    // a block stops the whole hit, stun included
                    damageType = DamageType.Block;
                    blocked = true;
                }
                else
                {
                    damageDealt = ResolveDamage(victim, amount, damagesOverTime, out bool critical);
                    if (critical) damageType = DamageType.Crit;
                }
            }

            // player damage marks the victim for the durability rule before any death
            if (victim is Player victimPlayer)
                victimPlayer.NoteDamageSource(entity);

            if (!blocked && damageDealt > 0 &&
                WTDuelManager.WouldDealLethalDuelDamage(entity, victim, damageDealt))
            {
                // A duel never kills: the lethal hit ends it and both keep a health floor.
                WTDuelManager.ResolveLethalDuelDamage(entity, victim);
                damageDealt = 0;
            }
            else if (damageDealt > 0)
            {
                damageDealt = DeferFinalDamage(entity, victim, damageDealt);
                victim.health.current -= damageDealt;
            }

            // the stun is rolled even for hits that deal no damage, but not for blocks
            if (!blocked && !victimCombat.invincible && victim.health.current > 0 &&
                stunTime > 0 && UnityEngine.Random.value < stunChance &&
                !RacialAbilityRules.IsCrowdControlImmune(victim))
                RacialAbilityRules.ApplyStun(victim, stunTime);

            FinishHit(victim, damageDealt, damageType, threatMultiplier, blocked);
        }

        // The amount after the skill damage bonus, modifiers, critical hit, armor and the
        // player-versus-player rules.
        int ResolveDamage(Entity victim, int amount, bool damagesOverTime, out bool critical)
        {
            critical = false;
            if (amount <= 0) return 0;

            int scaled = PlayerSkillDamage.ScaleOutgoing(entity, victim, amount);
            float multiplier = 1;
            foreach (ICombatDamageModifier modifier in GetComponents<ICombatDamageModifier>())
                multiplier *= modifier.GetDamageMultiplier(entity, victim);
            // Champion and Giant monsters hit harder.
            if (GetComponent(typeof(IWTMonsterVariantState)) is IWTMonsterVariantState variant)
                multiplier *= variant.OutgoingMonsterDamageMultiplier;

            if (!damagesOverTime && UnityEngine.Random.value < criticalChance)
            {
                critical = true;
                multiplier *= 2;
            }

            // Armor is weighed against the attacker's level, e.g. 1376 armor against a level 60
            // attacker takes off about 44%.
            float mitigation = WTResourceLoop.ArmorMitigation(victim.combat.defense, entity.level.current);
            float mitigated = scaled * multiplier * (1 - mitigation);
            // A hit that lands always does at least 1 damage.
            int result = Mathf.Max(1, Mathf.RoundToInt(mitigated));
            result = WTPvPRules.ApplyPlayerVersusPlayerDamage(entity, victim, result);

            foreach (ICombatIncomingDamageModifier modifier in victim.GetComponents<ICombatIncomingDamageModifier>())
                result = Mathf.Max(0, modifier.ModifyIncomingDamage(entity, victim, result));
            return result;
        }

        // Lets the victim's deferral (e.g. strain) postpone part of the final health damage.
        static int DeferFinalDamage(Entity attacker, Entity victim, int finalDamage)
        {
            foreach (ICombatResolvedDamageDeferral deferral in victim.GetComponents<ICombatResolvedDamageDeferral>())
                finalDamage = Mathf.Max(0, deferral.DeferFinalHpDamage(attacker, finalDamage));
            return finalDamage;
        }

        /// <summary>
        /// Applies damage that was already resolved elsewhere (e.g. deferred strain paid back
        /// later) to this entity, with the usual events and kill credit.
        /// </summary>
        [Server]
        public void ApplyResolvedDamage(int amount, Entity source, bool fromPlayer)
        {
            if (amount <= 0 || entity.health.current <= 0) return;
            if (entity is Player player)
                player.PreservePlayerDamageOrigin(fromPlayer);
            if (WTDuelManager.WouldDealLethalDuelDamage(source, entity, amount))
            {
                WTDuelManager.ResolveLethalDuelDamage(source, entity);
                return;
            }
            entity.health.current -= amount;
            if (source != null && source.combat != null)
                source.combat.FinishHit(entity, amount, DamageType.Normal, 1, false);
            else
                FinishReceivedHit(null, amount, DamageType.Normal, false);
        }

        // events, aggro and presentation of a resolved hit, from the attacker's side
        void FinishHit(Entity victim, int damageDealt, DamageType damageType, float threatMultiplier, bool blocked)
        {
            entity.lastCombatTime = NetworkTime.time;
            onDamageDealtTo.Invoke(victim);
            onServerDamageResolved?.Invoke(entity, victim, damageDealt, threatMultiplier);
            victim.combat.FinishReceivedHit(entity, damageDealt, damageType, blocked);
            // the listeners above may still rescue the victim, so the kill is checked last
            if (damageDealt > 0 && victim.health.current == 0)
                onKilledEnemy.Invoke(victim);
        }

        // events, aggro and presentation of a resolved hit, from the victim's side
        void FinishReceivedHit(Entity attacker, int damageTaken, DamageType damageType, bool blocked)
        {
            entity.lastCombatTime = NetworkTime.time;
            if (attacker != null)
                entity.OnAggro(attacker);
            onServerIncomingDamageResolved?.Invoke(attacker, entity, damageTaken, blocked);
            onServerReceivedDamage.Invoke(attacker, damageTaken);
            RpcOnReceivedDamage(damageTaken, damageType);
        }

        // client presentation ///////////////////////////////////////////////////
        [ClientRpc]
        void RpcOnReceivedDamage(int amount, DamageType damageType)
        {
            if (amount > 0 || damageType == DamageType.Block)
                ShowPopup(damageType == DamageType.Block ? "Block" : amount.ToString(), false, damageType);
            onClientReceivedDamage.Invoke(amount, damageType);
        }

        [ClientRpc]
        public void RpcOnReceivedHealed(int amount, bool critical, byte impact)
        {
            if (amount > 0)
                ShowPopup("+" + amount, true, critical ? DamageType.Crit : DamageType.Normal);
            onClientHealImpact?.Invoke(this, impact);
        }

        // A floating text above (monsters) or at the feet of (players) this entity.
        void ShowPopup(string text, bool healing, DamageType damageType)
        {
            if (damagePopup == null) return;
            bool onPlayer = entity is Player;
            Bounds bounds = entity.collider != null
                ? entity.collider.bounds
                : new Bounds(transform.position, Vector3.zero);
            float height = WTCombatPopupLook.AnchorHeight(onPlayer, bounds.min.y, bounds.max.y, transform.position.y);
            Camera camera = Camera.main;
            Vector3 position = onPlayer
                ? WTCombatPopupLook.PlayerAnchor(transform.position, height,
                    camera != null ? camera.transform.position - transform.position : Vector3.zero,
                    WTCombatPopupLook.PlayerForward)
                : new Vector3(bounds.center.x, height, bounds.center.z);

            bool repeated = NetworkTime.time - lastPopupTime < RepeatedPopupWindow;
            lastPopupTime = NetworkTime.time;

            GameObject popup = Instantiate(damagePopup, position, Quaternion.identity);
            TextMeshPro label = popup.GetComponentInChildren<TextMeshPro>();
            if (label != null)
            {
                label.text = text;
                label.color = WTCombatPopupLook.ColorFor(healing, onPlayer, damageType);
                label.fontSize = WTCombatPopupLook.FontSizeFor(damageType, repeated);
            }
            WTCombatPopupLook.Face(popup.transform, camera);
            if (popup.GetComponent<WTCombatPopupBillboard>() == null)
                popup.AddComponent<WTCombatPopupBillboard>();
            // it rises while it fades, then goes away
            Rigidbody body = popup.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.useGravity = false;
                body.linearVelocity = Vector3.up * WTCombatPopupLook.RiseSpeed;
            }
            Destroy(popup, WTCombatPopupLook.Lifetime);
        }
    }
}
