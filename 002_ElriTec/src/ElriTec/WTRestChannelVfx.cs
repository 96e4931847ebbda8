/*
 * Plays a repeating gold aura on a caster for as long as it stays in the cast phase of a named
 * skill. Begin attaches or reuses one component per caster and restarts its coroutine. The
 * coroutine first waits up to 0.6 seconds for the cast to start, then spawns an aura pulse every
 * 2.2 seconds until the channel ends.
 */
using System.Collections;
using Mirror;
using quaviNix;
using UnityEngine;

namespace ElriTec
{
    // Authority-owned restoration aura. The marker is server-only and observes
    // the same Entity/Skills state synchronized to clients.
    public sealed class WTRestChannelVfx : MonoBehaviour
    {
        public const float PulseSeconds = 2.2f;
        const float StartGraceSeconds = 0.6f;
        Coroutine routine;

        public static void Begin(Entity caster, string skillName)
        {
            if (caster == null || !NetworkServer.active) return;
            WTRestChannelVfx active = caster.GetComponent<WTRestChannelVfx>();
            if (active == null) active = caster.gameObject.AddComponent<WTRestChannelVfx>();
            active.Restart(caster, skillName);
        }

        /// <summary>
        /// True only for a living entity in the CASTING state whose current skill index is in range
        /// and names the given skill.
        /// </summary>
        public static bool IsChannelling(Entity entity, string skillName)
        {
            if (entity == null || entity.health == null || entity.health.current <= 0 ||
                entity.skills == null || entity.state != "CASTING") return false;
            int index = entity.skills.currentSkill;
            return index >= 0 && index < entity.skills.skills.Count &&
                   entity.skills.skills[index].name == skillName;
        }

        void Restart(Entity caster, string skillName)
        {
            if (routine != null) StopCoroutine(routine);
            routine = StartCoroutine(Pulse(caster, skillName));
        }

        IEnumerator Pulse(Entity caster, string skillName)
        {
            float waited = 0f;
            // The grace loop counts frame time, so if the cast never starts within 0.6 seconds the
            // pulse loop below runs zero times.
            while (!IsChannelling(caster, skillName) && waited < StartGraceSeconds)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            // Restart only while the exact skill remains in its cast phase; the
            // final spawned pulse may outlive this short marker component.
            while (IsChannelling(caster, skillName))
            {
                WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
                if (catalog != null)
                    WTSkillVfx.PlayOnBody(catalog.batchAAuraGold, caster, caster, true, WTAlphaCombatVfx.AnchorFor(WTAlphaCombatVfx.Kind.BatchAAuraGold));
                yield return new WaitForSeconds(PulseSeconds);
            }
            // Clearing the handle lets a later Restart skip StopCoroutine on a finished routine.
            routine = null;
        }
    }
}
