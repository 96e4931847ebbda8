/*
 * Places and runs a server-side snare trap for a player. Throw starts a delayed release on the
 * owner, Place builds a trigger sphere at the chosen point, and the trap then waits for a target
 * until it expires or its owner dies. A ScoutSnareTrapOwner component on the player holds that
 * player's single active trap, so placing a new one destroys the old one. The first living entity
 * that the owner can attack, whether it is found by an enter event or by the per-frame scan,
 * consumes the trap: it gets a stun and a slow buff, and the trap object is destroyed.
 */
using System.Collections;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Server-side snare trap. A small non-networked trigger watches for
    /// living non-caster Entities the caster can attack; the first one
    /// consumes the trap.
    /// </summary>
    internal sealed class ScoutSnareTrapRuntime : MonoBehaviour
    {
        /// <summary>
        /// One buffer is reused by every trap's scan. OverlapSphereNonAlloc fills at most 16
        /// colliders, and any further overlaps in a scan are not seen.
        /// </summary>
        static readonly Collider[] hits = new Collider[16];

        Player owner;
        ScoutSnareTrapSkill skill;
        int skillLevel;
        double expireTime;
        bool consumed;
        GameObject presentation;

        /// <summary>
        /// Delegates to a ScoutSnareTrapThrow on the owner, adding it the first time, so the trap
        /// appears only after the throw animation's release delay.
        /// </summary>
        public static void Throw(
            Player owner,
            ScoutSnareTrapSkill skill,
            int skillLevel,
            Vector3 worldPoint)
        {
            ScoutSnareTrapThrow throwRuntime = owner.GetComponent<ScoutSnareTrapThrow>();
            if (throwRuntime == null) throwRuntime = owner.gameObject.AddComponent<ScoutSnareTrapThrow>();
            throwRuntime.Begin(owner, skill, skillLevel, worldPoint);
        }

        /// <summary>
        /// Runs after the throw delay. The previous trap is destroyed first, which keeps at most
        /// one active trap per owner. Visuals, the owner's visual flag and the owner's active
        /// reference are set only after all runtime fields are filled.
        /// </summary>
        public static void Place(
            Player owner,
            ScoutSnareTrapSkill skill,
            int skillLevel,
            Vector3 worldPoint)
        {
            ScoutSnareTrapRuntime previous =
                owner.GetComponent<ScoutSnareTrapOwner>()?.active;
            if (previous != null) previous.DestroyTrap();

            GameObject trapObject = new GameObject("WT_SnareTrap");
            trapObject.transform.position = worldPoint;
            var collider = trapObject.AddComponent<SphereCollider>();
            collider.isTrigger = true;
            collider.radius = skill.triggerRadius;
            // Unity sends trigger messages only when one of the colliders has a Rigidbody. A
            // kinematic body without gravity meets that need and keeps the trap still at
            // worldPoint.
            var body = trapObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;

            ScoutSnareTrapRuntime runtime =
                trapObject.AddComponent<ScoutSnareTrapRuntime>();
            runtime.owner = owner;
            runtime.skill = skill;
            runtime.skillLevel = skillLevel;
            // Expiry uses network time. With lifetime 30, a trap placed at time 100 is removed in
            // the first LateUpdate at or after 130.
            runtime.expireTime = NetworkTime.time + skill.lifetime;
            var vfxCatalog = WTAlphaBuiltVfxCatalog.Load();
            runtime.presentation = WTSkillVfx.PlayGround(
                vfxCatalog != null ? vfxCatalog.batchBCaltrops : null,
                owner,
                worldPoint,
                true,
                0f);
            owner.SetScoutSnareTrapVisual(true, worldPoint);
            ScoutSnareTrapOwner trapOwner = owner.GetComponent<ScoutSnareTrapOwner>();
            if (trapOwner == null) trapOwner = owner.gameObject.AddComponent<ScoutSnareTrapOwner>();
            trapOwner.active = runtime;
        }

        /// <summary>
        /// Works only on the server. It expires the trap if the owner is gone or dead, and
        /// otherwise scans every frame. The scan catches entities that stay inside the radius
        /// without raising a new enter event, for example one that was not attackable when it
        /// entered.
        /// </summary>
        void LateUpdate()
        {
            if (!NetworkServer.active || consumed) return;
            if (owner == null || owner.health == null ||
                owner.health.current <= 0 ||
                NetworkTime.time >= expireTime) { DestroyTrap(); return; }
            TryTrigger();
        }

        void OnTriggerEnter(Collider other)
        {
            if (!NetworkServer.active || consumed || other == null) return;
            TryConsume(other.GetComponentInParent<Entity>());
        }

        void TryTrigger()
        {
            if (skill == null) return;
            int count = Physics.OverlapSphereNonAlloc(
                transform.position,
                skill.triggerRadius,
                hits,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; ++i)
            {
                Entity candidate = hits[i] != null
                    ? hits[i].GetComponentInParent<Entity>() : null;
                if (TryConsume(candidate)) return;
            }
        }

        /// <summary>
        /// The filter excludes consumed traps, the owner, dead or healthless entities, and anything
        /// the owner cannot attack. consumed is set before any effect runs, so a second call in the
        /// same frame, from the scan or an enter event, returns false.
        /// </summary>
        bool TryConsume(Entity candidate)
        {
            if (consumed || owner == null || candidate == null ||
                candidate == owner || candidate.health == null ||
                candidate.health.current <= 0 || !owner.CanAttack(candidate))
                return false;
            consumed = true;
            var triggerCatalog = WTAlphaBuiltVfxCatalog.Load();
            WTSkillVfx.PlayOnBody(
                triggerCatalog != null ? triggerCatalog.batchBDebuffFeet : null,
                owner,
                candidate,
                false,
                WTVfxAnchor.BodyCenter);
            RacialAbilityRules.ApplyStun(candidate, skill.stunDuration);
            // A slow asset set on the skill takes priority. Otherwise the skill loads the named
            // resource, and if neither exists only the stun is applied.
            BuffSkill slowStatus = skill.slowStatus != null
                ? skill.slowStatus
                : Resources.Load<BuffSkill>("Skills/Scout/Snare Trap Slow");
            if (slowStatus != null && candidate.skills != null)
                candidate.skills.AddOrRefreshBuff(new Buff(slowStatus, 1));
            DestroyTrap();
            return true;
        }

        /// <summary>
        /// The owner's active field is cleared only when it still points to this trap, so a
        /// reference to a newer trap is left in place. Destroy takes effect at the end of the
        /// frame.
        /// </summary>
        void DestroyTrap()
        {
            if (owner != null) owner.SetScoutSnareTrapVisual(false, transform.position);
            ScoutSnareTrapOwner ownerRuntime = owner != null
                ? owner.GetComponent<ScoutSnareTrapOwner>() : null;
            if (ownerRuntime != null && ownerRuntime.active == this)
                ownerRuntime.active = null;
            Destroy(gameObject);
        }

        /// <summary>
        /// Stopping the presentation here covers every destroy path: expiry, consumption,
        /// replacement, or the object being destroyed elsewhere.
        /// </summary>
        void OnDestroy()
        {
            WTSkillVfx.Stop(presentation);
            presentation = null;
        }
    }

    internal sealed class ScoutSnareTrapThrow : MonoBehaviour
    {
        public void Begin(
            Player owner,
            ScoutSnareTrapSkill skill,
            int skillLevel,
            Vector3 worldPoint)
        {
            // Stopping earlier coroutines means a new throw before the previous release cancels
            // the pending placement, and only the latest throw places a trap.
            StopAllCoroutines();
            StartCoroutine(Release(owner, skill, skillLevel, worldPoint));
        }

        IEnumerator Release(
            Player owner,
            ScoutSnareTrapSkill skill,
            int skillLevel,
            Vector3 worldPoint)
        {
            // The release is tied to the throw clip when one is available. A 1.2 s clip gives
            // 1.2*0.45-0.05 = 0.49 s. A 0.1 s clip gives -0.005, which is clamped to 0.05 s. With
            // no usable clip the delay stays 0.5 s.
            float releaseDelay = 0.5f;
            var clip = WTSkillClipCatalog.Load()?.Clip(
                WTSkillClipId.ItemThrow2);
            if (clip != null && clip.length > 0.05f)
                releaseDelay = Mathf.Max(0.05f,
                    clip.length * 0.45f - 0.05f);
            yield return new WaitForSeconds(releaseDelay);
            // The owner can die or despawn during the delay, and then no trap is placed.
            if (owner == null || owner.health == null ||
                owner.health.current <= 0 || skill == null) yield break;
            ScoutSnareTrapRuntime.Place(owner, skill, skillLevel, worldPoint);
        }
    }

    internal sealed class ScoutSnareTrapOwner : MonoBehaviour
    {
        public ScoutSnareTrapRuntime active;
    }
}
