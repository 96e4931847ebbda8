using UnityEngine;
using UnityEngine.Serialization;

namespace quaviNix
{
    public class PetSkills : Skills
    {

        /// <summary>
        /// -1 means no skill used yet, so NextSkill starts its search at index 0.
        /// </summary>
        [HideInInspector] public int lastSkill = -1;

        public override void OnStartServer()
        {
            // initialize skills from templates
            foreach (ScriptableSkill template in skillTemplates)
            {
                skills.Add(new Skill(template));
            }
        }

        // helper function to get the current cast range
        public float CurrentCastRange()
        {
            // any skill active?
            // (otherwise skill index out of range happens)
            if (0 <= currentSkill && currentSkill < skills.Count)
                return skills[currentSkill].castRange;
            return 0;
        }

        // helper function to check all skills for the next castable one
        public int NextSkill()
        {
            // cycle through all skills
            for (int i = 0; i < skills.Count; ++i)
            {
                // try the next one (one after lastSkill)
                int next = (lastSkill + 1 + i) % skills.Count;
                if (CastCheckSelf(skills[next], true))
                    return next;
            }

            // if no good skill found then just return -1
            return -1;
        }
    }
}
