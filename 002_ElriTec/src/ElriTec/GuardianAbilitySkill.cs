/*
 * Implements several Guardian shield abilities in one skill asset, with the mode field choosing
 * targeting, range rules and effect. Casting needs a Guardian player with a shield equipped. Area
 * modes center on the caster and skip range checks, Cover needs a party ally, and Counterstrike
 * needs the Counter Ready buff. Apply dispatches on mode: damage goes through Damage, area and
 * chain modes pick nearby enemies through Enemies, and buffs are added or removed by name through
 * GuardianRuntime, which finds buff skills by the stable hash of their name in
 * ScriptableSkill.All.
 */
using System.Collections.Generic;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    [CreateAssetMenu(menuName = "Wandering Tales Skill/Guardian Ability")]
    public sealed class GuardianAbilitySkill : DamageSkill
    {
        public GuardianAbilityMode mode;
        [Min(0f)] public float weaponDamageMultiplier = 1f;
        [Min(0f)] public float radius = 4f;
        [Min(1)] public int maximumTargets = 5;
        [Min(0f)] public float coverStoppingDistance = 2.25f;
        public GameObject presentationVfx;
        private static bool IsGuardian(Entity caster) =>
            caster is Player player && player.specialization == SpecializationId.Guardian;

        public override bool CheckSelf(Entity caster, int skillLevel)
        {
            if (IsGuardian(caster) && caster.equipment is PlayerEquipment equipment && equipment.HasEquippedShieldItem())
                return base.CheckSelf(caster, skillLevel);
            return false;
        }

        public override bool CheckTarget(Entity caster)
        {
            Entity targeted = caster != null ? caster.target : null;
            // Area modes need only a living caster, since they hit whatever surrounds it.
            if (mode == GuardianAbilityMode.SweepingGuard || mode == GuardianAbilityMode.Groundbreaker ||
                mode == GuardianAbilityMode.ChallengingShout) return caster != null && caster.health.current > 0;
            if (mode == GuardianAbilityMode.Cover)
            {
                // Cover needs both sides to be players, an ally other than the caster, and the
                // caster in a party; membership is checked by the ally's name in the party member
                // list.
                if (!(caster is Player player) || !(targeted is Player ally) || ally == player || !player.party.InParty()) return false;
                return player.party.party.Contains(ally.name);
            }
            // Counterstrike is allowed only while the caster has the Counter Ready buff; Apply
            // removes that buff after striking.
            if (mode == GuardianAbilityMode.Counterstrike && !GuardianRuntime.HasBuff(caster, GuardianRuntime.CounterReady)) return false;
            return targeted != null && caster.CanAttack(targeted);
        }
        public override bool CheckDistance(Entity caster, int skillLevel, out Vector3 destination)
        {
            // Area modes act where the caster stands, so the range check always passes.
            if (mode == GuardianAbilityMode.SweepingGuard || mode == GuardianAbilityMode.Groundbreaker ||
                mode == GuardianAbilityMode.ChallengingShout)
            { destination = caster.transform.position; return true; }
            destination = caster.target != null ? Utils.ClosestPoint(caster.target, caster.transform.position) : caster.transform.position;
            return caster.target != null && Utils.ClosestDistance(caster, caster.target) <= castRange.Get(skillLevel);
        }

        public override void GetTotalDamageRange(Entity caster, int skillLevel, out int minimumDamage, out int maximumDamage)
        {
            base.GetTotalDamageRange(caster, skillLevel, out minimumDamage, out maximumDamage);
            // Scales the base range by weaponDamageMultiplier with a floor of 1: 10 to 20 at 1.5
            // becomes 15 to 30, and 0 to 1 at 0.3 becomes 1 to 1.
            minimumDamage = Mathf.Max(1, Mathf.RoundToInt(minimumDamage * weaponDamageMultiplier));
            maximumDamage = Mathf.Max(1, Mathf.RoundToInt(maximumDamage * weaponDamageMultiplier));
        }

        private int WeaponDamage(Entity caster, int level) => GetCoefficientDamage(caster, level, weaponDamageMultiplier);
        /// <summary>
        /// Every hit uses the asset's stunChance and stunTime for the given level.
        /// </summary>
        private void Damage(Entity caster, Entity target, int level) =>
            caster.combat.DealDamageAt(target, WeaponDamage(caster, level), stunChance.Get(level),
                stunTime.Get(level), threatMultiplier, false);

        private List<Entity> Enemies(Entity caster, Vector3 origin, bool frontOnly)
        {
            Collider[] colliders = Physics.OverlapSphere(origin, radius, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            HashSet<Entity> unique = new HashSet<Entity>();
            foreach (Collider collider in colliders)
            {
                Entity target = collider.GetComponentInParent<Entity>();
                if (target == null || target == caster || target.health.current <= 0 || !caster.CanAttack(target)) continue;
                if (frontOnly)
                {
                    // The front test ignores height. It keeps targets whose direction has a dot
                    // product of at least 0.2 with the caster's forward, about 78 degrees either
                    // side. Targets almost on top of the caster pass, because their direction is
                    // too short to normalize.
                    Vector3 direction = target.transform.position - caster.transform.position; direction.y = 0f;
                    if (direction.sqrMagnitude > .001f && Vector3.Dot(caster.transform.forward, direction.normalized) < .2f)
                        continue;
                }
                // The HashSet drops entities reached through more than one collider.
                unique.Add(target);
            }
            List<Entity> ordered = new List<Entity>(unique);
            // Sorted nearest first by squared distance to origin, then trimmed to maximumTargets.
            ordered.Sort((a,b)=>Vector3.SqrMagnitude(a.transform.position-origin).CompareTo(Vector3.SqrMagnitude(b.transform.position-origin)));
            if (ordered.Count > maximumTargets) ordered.RemoveRange(maximumTargets, ordered.Count - maximumTargets);
            return ordered;
        }

        public override void Apply(Entity caster, int level)
        {
            switch (mode)
            {
                case GuardianAbilityMode.ShieldCrush:
                    // ShieldCrush hits the current target once and refreshes Guarded on the
                    // caster.
                    Damage(caster, caster.target, level);
                    GuardianRuntime.Refresh(caster, GuardianRuntime.Guarded);
                    WTSkillVfx.PlayOnBody(presentationVfx, caster, caster.target);
                    break;
                case GuardianAbilityMode.SweepingGuard:
                    foreach (Entity target in Enemies(caster, caster.transform.position, true)) Damage(caster, target, level);
                    break;
                case GuardianAbilityMode.Counterstrike:
                    Damage(caster, caster.target, level);
                    // The list is trimmed before the primary target is skipped. So when the
                    // primary is among the nearest it uses one of the maximumTargets slots, and at
                    // most maximumTargets minus one others take splash damage.
                    foreach (Entity target in Enemies(caster, caster.target.transform.position, false))
                        if (target != caster.target) Damage(caster, target, level);
                    // Removes the buff CheckTarget required, so another Counterstrike waits until
                    // Counter Ready is applied again.
                    GuardianRuntime.Consume(caster, GuardianRuntime.CounterReady);
                    break;
                case GuardianAbilityMode.ShieldToss:
                    Entity current = caster.target;                   HashSet<Entity>hit=new HashSet<Entity>(); List<Entity>route=new List<Entity>();
                    // Each hop searches within radius of the last target hit and takes the nearest
                    // enemy not yet hit; with maximumTargets 5 the chain stops after five hits or
                    // when no new enemy is in reach.
                    while (current != null && hit.Count < maximumTargets)
                    {
                        hit.Add(current); route.Add(current); Damage(caster, current, level);
                        // Enemies is itself trimmed to maximumTargets, so the next hop is chosen
                        // only from those nearest entries.
                        current = Enemies(caster, current.transform.position, false).Find(e => !hit.Contains(e));
                    }
                    WTChainTossPresentation.Play(caster, route);
                    break;
                case GuardianAbilityMode.Provoke:
                    MonsterThreatController.TryTaunt(caster.target, caster);
                    break;
                case GuardianAbilityMode.Groundbreaker:
                    foreach (Entity target in Enemies(caster, caster.transform.position, false)) Damage(caster, target, level);
                    WTSkillVfx.PlayGround(presentationVfx, caster, caster.transform.position);
                    break;
                case GuardianAbilityMode.ChallengingShout:
                    // ChallengingShout taunts every enemy found around the caster but deals no
                    // damage.
                    foreach (Entity target in Enemies(caster, caster.transform.position, false)) MonsterThreatController.TryTaunt(target, caster);
                    break;
                case GuardianAbilityMode.Cover:
                    Player guardian=(Player)caster;
                    // Horizontal offset from the ally to the guardian; the guardian moves only
                    // when farther away than coverStoppingDistance.
                    Vector3 approach=caster.transform.position-caster.target.transform.position;approach.y=0f;
                    if(approach.sqrMagnitude>coverStoppingDistance*coverStoppingDistance)
                    {
                        // Aims for the point coverStoppingDistance from the ally on the guardian's
                        // side, then snaps it to a valid spot; a guardian 10 m away with 2.25
                        // stops 2.25 m from the ally.
                        Vector3 requested=caster.target.transform.position+approach.normalized*coverStoppingDistance;
                        Vector3 destination=guardian.movement.NearestValidDestination(requested);
                        if(guardian.movement.IsValidSpawnPoint(destination))
                        { WTAlphaCombatVfx.PlayMovement(name,guardian,guardian.transform.position,destination);
                            guardian.movement.Warp(destination);}
                    }
                    // Covered is refreshed on the ally whether or not the guardian moved.
                    GuardianRuntime.Refresh(caster.target, GuardianRuntime.Covered); break;
            }
        }
    }

    public static class GuardianRuntime
    {
        public const string Guarded = "Guarded";
        public const string CounterReady = "Counter Ready";
        public const string Covered = "Covered";

        /// <summary>
        /// Looks up the skill by the stable hash of its name and returns null if it is absent or
        /// not a BuffSkill; callers then skip the buff.
        /// </summary>
        private static BuffSkill Find(string name)
        {
            ScriptableSkill skill;
            return ScriptableSkill.All.TryGetValue(name.GetStableHashCode(), out skill) ? skill as BuffSkill : null;
        }
        public static bool HasBuff(Entity entity, string name) => entity != null && entity.skills != null && entity.skills.GetBuffIndexByName(name) >= 0;
        public static void Refresh(Entity entity, string name)
        { BuffSkill buff = Find(name); if (buff != null && entity != null && entity.skills != null) entity.skills.AddOrRefreshBuff(new Buff(buff, 1)); }
        public static void Consume(Entity entity, string name)
        { int index = entity?.skills?.GetBuffIndexByName(name) ?? -1; if (index >= 0) entity.skills.buffs.RemoveAt(index); }
    }
}
