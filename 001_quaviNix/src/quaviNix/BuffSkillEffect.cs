/*
 * Keeps an effect centred on its target while a named buff lasts; the server destroys it once the
 * target or buff is gone, or the buff's remaining time rises.
 */
using UnityEngine;
using Mirror;

namespace quaviNix
{
    public class BuffSkillEffect : SkillEffect
    {
        [SyncVar, HideInInspector] public string buffName;

        float lastRemainingTime = float.PositiveInfinity;

        void Update()
        {
            if (target != null)
            {
                int buffIndex = target.skills.GetBuffIndexByName(buffName);
                if (buffIndex != -1)
                {
                    Buff buff = target.skills.buffs[buffIndex];
                    // Remaining time should only shrink, so a rise (for example from 3 to 10 on a
                    // refresh) fails this check; starting at infinity lets the first frame pass.
                    if (lastRemainingTime >= buff.BuffTimeRemaining())
                    {
                        transform.position = target.collider.bounds.center;
                        lastRemainingTime = buff.BuffTimeRemaining();
                        return;
                    }
                }
            }

            // if no target, buff gone or buff refreshed, then destroy
            if (isServer) NetworkServer.Destroy(gameObject);
        }
    }
}
