/*
 * Applies this skill's buff to a Ward Keeper caster and to living party members within radius.
 * Casting requires the Acolyte Ward Keeper specialization and weapons that
 * WardKeeperAbilitySkill.HasRequiredWeapons accepts. Apply gathers recipients in a shared static
 * list, caster first, then buffs each one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>Ward Sentinel buff that covers the caster and nearby living party members,
    /// up to a fixed number of allies.</summary>
    [CreateAssetMenu(menuName="Wandering Tales Skill/Ward Keeper Sanctuary")]
    public sealed class WardKeeperSanctuarySkill : BuffSkill
    {
        /// <summary>
        /// The cap includes the caster, so at most seven others are buffed.
        /// </summary>
        const int AllyCap = 8;
        public float radius = 15f;
        /// <summary>
        /// These buffers are shared across casts: at most 32 colliders are examined per cast, and
        /// the list is cleared at the start of every Apply.
        /// </summary>
        static readonly Collider[] hits = new Collider[32];
        static readonly List<Player> allies = new List<Player>(AllyCap);

        static bool Eligible(Entity caster)
        {
            Player wc = caster as Player;
            return wc != null && wc.baseClass == PlayerBaseClass.Acolyte && wc.specialization == SpecializationId.WardKeeper &&
                   wc.equipment != null && wc.GetComponent<PlayerEquipment>() != null &&
                   WardKeeperAbilitySkill.HasRequiredWeapons(wc.equipment.GetEquippedWeaponCategory(), wc.GetComponent<PlayerEquipment>().HasEquippedShieldItem());
        }

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            return Eligible(caster) && base.CheckSelf(caster, skillLevel);
        }

        public override bool CheckTarget(Entity caster)
        {
            return caster != null && caster.health != null && caster.health.current > 0;
        }

        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            destination = caster.transform.position;
            return true;
        }

        public override void Apply(Entity caster, int skillLevel)
        {
            Player wc = caster as Player;
            if (wc == null) return;
            allies.Clear();
            allies.Add(wc);
            int hitCount = Physics.OverlapSphereNonAlloc(caster.transform.position, radius, hits, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount && allies.Count < AllyCap; i++)
            {
                Player candidate = hits[i] != null ? hits[i].GetComponentInParent<Player>() : null;
                if (candidate == null || candidate.health == null || candidate.health.current <= 0 || allies.Contains(candidate)) continue;
                // Party membership is matched by the candidate's name in the caster's party member
                // array. A caster with no party buffs only itself.
                if (candidate == wc || (wc.party != null && wc.party.InParty() && Array.IndexOf(wc.party.party.members, candidate.name) >= 0))
                    allies.Add(candidate);
            }
            for (int i = 0; i < allies.Count; i++)
                allies[i].skills.AddOrRefreshBuff(new Buff(this, skillLevel));
        }
    }
}
