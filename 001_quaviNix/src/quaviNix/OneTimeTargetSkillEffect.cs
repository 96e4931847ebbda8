/*
 * Moves a one-shot particle effect onto its target's collider centre each frame; the server
 * destroys it when the target is gone or the particles finish.
 */
using UnityEngine;
using Mirror;

namespace quaviNix
{
    public class OneTimeTargetSkillEffect : SkillEffect
    {
        void Update()
        {
            if (target != null)
                transform.position = target.collider.bounds.center;

            if (isServer)
            {
                if (target == null || !GetComponent<ParticleSystem>().IsAlive())
                    NetworkServer.Destroy(gameObject);
            }
        }
    }
}
