using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// A timed buff or status. Most buffs only mark a state that runtimes look up by name; bonus
    /// fields apply while the buff lasts.
    /// </summary>
    public abstract class BuffSkill : ScriptableSkill
    {
        [Header("Buff")]
        public LinearFloat buffTime = new LinearFloat { baseValue = 60 };
        [Tooltip("Harmful statuses show as negative and may be cleansed.")]
        public bool isHarmful;
        [Tooltip("Whether a cleanse (e.g. Purify) may remove this harmful status.")]
        public bool cleanseable = true;
        [Tooltip("While active, the entity can neither cast nor attack (e.g. Silence).")]
        public bool blocksCasting;
        public LinearInt healthMaxBonus;

        [Header("Effect")]
        public BuffSkillEffect effect;

        // Shows the buff's effect on the target for as long as the buff lasts.
        [Server]
        public void SpawnEffect(Entity caster, Entity spawnTarget)
        {
            if (effect == null || spawnTarget == null) return;
            GameObject go = Instantiate(effect.gameObject, spawnTarget.transform.position, Quaternion.identity);
            BuffSkillEffect buffEffect = go.GetComponent<BuffSkillEffect>();
            buffEffect.Initialize(caster, spawnTarget);
            buffEffect.buffName = name;
            NetworkServer.Spawn(go);
        }

        public override string ToolTip(int skillLevel, bool showRequirements = false, int characterLevel = 1)
        {
            return base.ToolTip(skillLevel, showRequirements, characterLevel)
                .Replace("{BUFFTIME}", Utils.PrettySeconds(buffTime.Get(skillLevel)))
                .Replace("{HEALTHMAXBONUS}", healthMaxBonus.Get(skillLevel).ToString());
        }
    }
}
