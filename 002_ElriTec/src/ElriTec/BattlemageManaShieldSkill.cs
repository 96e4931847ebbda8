/*
 * Self-targeted buff skill for eligible Battlemages. Apply adds or refreshes the buff, makes sure
 * the mana-shield runtime is attached and spawns the effect. Redirection happens only while the
 * runtime finds a buff named "Mana Shield" with time remaining.
 */
namespace ElriTec
{
    [UnityEngine.CreateAssetMenu(menuName = "Wandering Tales Skill/Battlemage Mana Shield")]
    public sealed class BattlemageManaShieldSkill : quaviNix.BuffSkill
    {
        static bool HasBattlemageEstoc(quaviNix.Entity caster)
        {
            return caster is quaviNix.Player player && BattlemageElementalStanceRuntime.IsEligible(player);
        }

        public override bool CheckSelf(quaviNix.Entity caster, int skillLevel) =>
            HasBattlemageEstoc(caster) && base.CheckSelf(caster, skillLevel);
        public override bool CheckTarget(quaviNix.Entity caster) =>
            caster != null && caster.health.current > 0;
        public override bool CheckDistance(quaviNix.Entity caster, int skillLevel, out UnityEngine.Vector3 destination)
        {
            destination = caster != null ? caster.transform.position : UnityEngine.Vector3.zero;
            return caster != null;
        }
        public override void Apply(quaviNix.Entity caster, int skillLevel)
        {
            if (!(caster is quaviNix.Player player)) return;
            player.skills.AddOrRefreshBuff(new quaviNix.Buff(this, skillLevel));
            // Repeat casts reuse the existing component.
            BattlemageManaShieldRuntime.GetOrAdd(player);
            SpawnEffect(caster, caster);
        }
    }
}
