using Mirror;
using UnityEngine;

namespace quaviNix
{
    // A monster's skills: it knows all its templates and uses them in turn.
    [DisallowMultipleComponent]
    public class MonsterSkills : Skills
    {
        // the skill used last; the next one is searched after it
        [HideInInspector] public int lastSkill = -1;

        public override void OnStartServer()
        {
            // a restarted server keeps the list it already has
            if (skills.Count > 0) return;
            foreach (ScriptableSkill template in skillTemplates)
            {
                Skill skill = new Skill(template);
                skill.level = 1;
                skills.Add(skill);
            }
        }

        // the next skill after lastSkill that can be cast now, -1 if none is ready
        public int NextSkill()
        {
            for (int i = 0; i < skills.Count; ++i)
            {
                int next = (lastSkill + 1 + i) % skills.Count;
                if (CastCheckSelf(skills[next]))
                    return next;
            }
            return -1;
        }

        /// <summary>
        /// The skill whose range the monster closes in to: the requested one, else the next one
        /// it could cast even if it is still cooling down, so the chase goes on meanwhile.
        /// </summary>
        public bool TryGetPursuitSkill(out Skill skill)
        {
            if (0 <= currentSkill && currentSkill < skills.Count)
            {
                skill = skills[currentSkill];
                return true;
            }
            for (int i = 0; i < skills.Count; ++i)
            {
                int next = (lastSkill + 1 + i) % skills.Count;
                if (CastCheckSelf(skills[next], false))
                {
                    skill = skills[next];
                    return true;
                }
            }
            skill = default;
            return false;
        }
    }
}
