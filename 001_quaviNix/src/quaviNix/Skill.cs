using System;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// A skill as an entity owns it: which asset (by hash), its level and its timers. It is a
    /// struct in a SyncList, so changes must be written back into the list to sync.
    /// </summary>
    [Serializable]
    public struct Skill
    {
        public int hash;
        public int level;           // 0 = not learned yet
        public double castTimeEnd;  // NetworkTime when the current cast finishes
        public double cooldownEnd;  // NetworkTime when it may be cast again

        public Skill(ScriptableSkill data)
        {
            hash = data.name.GetStableHashCode();
            level = 0;
            castTimeEnd = 0;
            cooldownEnd = 0;
        }

        // the asset, or null if it is not in Resources (anymore)
        public ScriptableSkill data => ScriptableSkill.All.TryGetValue(hash, out ScriptableSkill skill) ? skill : null;

        // Values of an unlearned skill (monster and pet templates) are read as level 1.
        int statLevel => Mathf.Max(1, level);

        public string name => data.name;
        public string displayName => data.DisplayName;
        public float castTime => data.castTime.Get(statLevel);
        public float cooldown => data.cooldown.Get(statLevel);
        public float castRange => data.castRange.Get(statLevel);
        // one full use: the cast and the cooldown after it
        public float totalCastDuration => castTime + cooldown;
        public bool cancelCastIfTargetDied => data.cancelCastIfTargetDied;
        public bool allowMovement => data.allowMovement;
        public Sprite image => data.image;
        public int maxLevel => data.maxLevel;
        public ScriptableSkill predecessor => data.predecessor;
        public int predecessorLevel => data.predecessorLevel;
        // requirements for the next level
        public int upgradeRequiredLevel => data.requiredLevel.Get(level + 1);
        public long upgradeRequiredSkillExperience => data.requiredSkillExperience.Get(level + 1);

        public int ManaCostFor(Entity caster)
        {
            return data.GetManaCost(statLevel, ScriptableSkill.CharacterLevel(caster));
        }

        public void Apply(Entity caster)
        {
            data.Apply(caster, statLevel);
        }

        public string ToolTip()
        {
            return data.ToolTip(statLevel);
        }

        // exactly 0 once the cast is done, which the state machines test for
        public float CastTimeRemaining()
        {
            return NetworkTime.time >= castTimeEnd ? 0 : (float)(castTimeEnd - NetworkTime.time);
        }

        public bool IsCasting()
        {
            return CastTimeRemaining() > 0;
        }

        public float CooldownRemaining()
        {
            return NetworkTime.time >= cooldownEnd ? 0 : (float)(cooldownEnd - NetworkTime.time);
        }

        public bool IsReady()
        {
            return CooldownRemaining() == 0;
        }
    }
}
