/*
 * Runs a server-side state machine that keeps a combat pet near its owner, chooses its targets and
 * casts its skills. UpdateServer passes control to one handler per state. Each handler tests event
 * predicates in priority order (death, stun, target death, distance, cast readiness) and returns
 * the next state. OwnerSpot, the owner's pet destination, is the reference point for the return,
 * follow and teleport distances. Targets come from aggro or, with autoAttack, from the owner's
 * target, and both pass through CanAttack, which defers to the owner's own rules. Clients only
 * turn the pet toward its target while it casts.
 */
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// A fighting companion. It stays near its owner, attacks what the owner attacks (auto
    /// attack) or what attacks the owner (defend), never strays farther than followDistance from
    /// him and catches up by teleport when left far behind.
    /// </summary>
    [RequireComponent(typeof(PetSkills))]
    public class Pet : Summonable
    {
        [Header("Components")]
        public Experience experience;

        [Header("Movement")]
        [Tooltip("An idle pet walks back beside its owner once it is farther than this.")]
        public float returnDistance = 4;
        [Tooltip("A target farther than this from the owner is given up.")]
        public float followDistance = 20;
        [Tooltip("Left farther behind than this, the pet appears beside its owner.")]
        public float teleportDistance = 30;
        /// <summary>
        /// The pet stops approaching at this fraction of the skill's cast range. For example,
        /// castRange 10 with 0.8 stops at 8, which leaves a margin inside the range.
        /// </summary>
        [Range(0.1f, 1f)] public float attackToMoveRangeRatio = 0.8f;

        [Header("Behaviour")]
        [SyncVar] public bool defendOwner = true;
        [SyncVar] public bool autoAttack = true;

        /// <summary>
        /// Relies on skills being the PetSkills component, whose NextSkill and lastSkill the state
        /// machine uses.
        /// </summary>
        PetSkills petSkills => (PetSkills)skills;

        Vector3 OwnerSpot => owner.petControl.petDestination;

        public override void SyncToOwnerItem()
        {
            base.SyncToOwnerItem();
            // Index -1 means no owner item belongs to this pet, and then nothing is written.
            // Otherwise the slot is read, its experience set and the slot assigned back at the
            // same index.
            int index = OwnerItemIndex();
            if (index == -1) return;
            ItemSlot slot = owner.inventory.slots[index];
            slot.item.summonedExperience = experience.current;
            owner.inventory.slots[index] = slot;
        }

        [Command]
        public void CmdSetAutoAttack(bool value)
        {
            autoAttack = value;
        }

        [Command]
        public void CmdSetDefendOwner(bool value)
        {
            defendOwner = value;
        }

        public override bool CanAttack(Entity entity)
        {
            // The owner's rules decide, so a pet never starts a fight its owner could not.
            return base.CanAttack(entity) && owner != null && entity != owner && owner.CanAttack(entity);
        }

        [ServerCallback]
        public override void OnAggro(Entity entity)
        {
            base.OnAggro(entity);
            // Aggro sets a target only when the pet has none, so an ongoing fight is not switched
            // to a new attacker.
            if (target == null && entity != null && CanAttack(entity))
                target = entity;
        }

        // events //////////////////////////////////////////////////////////////
        bool EventTargetDisappeared() { return target == null; }
        /// <summary>
        /// Exactly zero health counts as dead, and a null target is not "died" but "disappeared".
        /// </summary>
        bool EventTargetDied() { return target != null && target.health.current == 0; }
        bool EventTargetTooFarToFollow()
        {
            // Measured from the owner's spot to the nearest point of the target's bounds, so a
            // large target counts from its edge. With followDistance 20, a target whose edge is 21
            // from that spot is given up.
            return target != null &&
                   Vector3.Distance(OwnerSpot, target.collider.ClosestPointOnBounds(transform.position)) > followDistance;
        }
        bool EventTargetTooFarToAttack()
        {
            // True only while a skill is selected and its range check fails. The destination that
            // CastCheckDistance returns is discarded.
            return target != null && EventSkillRequest() &&
                   !skills.CastCheckDistance(skills.skills[skills.currentSkill], out Vector3 _);
        }
        bool EventNeedReturnToOwner() { return target == null && Vector3.Distance(OwnerSpot, transform.position) > returnDistance; }
        /// <summary>
        /// This does not depend on a target, so it can end a fight.
        /// </summary>
        bool EventNeedTeleportToOwner() { return Vector3.Distance(OwnerSpot, transform.position) > teleportDistance; }
        bool EventAggro() { return target != null && target.health.current > 0; }
        /// <summary>
        /// A currentSkill of -1 or any out-of-range index means no cast is requested.
        /// </summary>
        bool EventSkillRequest() { return 0 <= skills.currentSkill && skills.currentSkill < skills.skills.Count; }
        bool EventSkillFinished() { return EventSkillRequest() && skills.skills[skills.currentSkill].CastTimeRemaining() == 0; }
        bool EventMoveEnd() { return state == "MOVING" && !movement.IsMoving(); }

        // With auto attack on, the owner's target becomes the pet's target.
        [Server]
        void AdoptOwnerTarget()
        {
            // The pet never adopts itself or a dead target, and an existing target is kept.
            if (autoAttack && target == null && owner.target != null && owner.target != this &&
                owner.target.health.current > 0 && CanAttack(owner.target))
                target = owner.target;
        }

        [Server]
        void ApproachTarget()
        {
            Skill skill = skills.skills[skills.currentSkill];
            Vector3 destination = Utils.ClosestPoint(target, transform.position);
            movement.Navigate(destination, skill.castRange * attackToMoveRangeRatio);
        }

        // What IDLE and MOVING do alike when the owner is left far behind or the target is out of
        // reach; null when neither applies.
        [Server]
        string KeepUpWithOwnerAndTarget()
        {
            // Teleport is checked first because it overrides chasing: the target is dropped and
            // the cast is cancelled before the warp.
            if (EventNeedTeleportToOwner())
            {
                target = null;
                skills.CancelCast();
                movement.Warp(OwnerSpot);
                return "IDLE";
            }
            if (EventTargetTooFarToFollow())
            {
                target = null;
                skills.CancelCast();
                movement.Navigate(OwnerSpot, 0);
                return "MOVING";
            }
            // Reached only within both owner limits. The pet then walks to castRange ×
            // attackToMoveRangeRatio of the target.
            if (EventTargetTooFarToAttack())
            {
                ApproachTarget();
                return "MOVING";
            }
            return null;
        }

        // finite state machine ////////////////////////////////////////////////
        [Server]
        protected override string UpdateServer()
        {
            // The owner logged out or was removed: the pet goes with him.
            if (EventOwnerDisappeared())
            {
                // Destroyed at once, and DEAD is returned for this last tick.
                NetworkServer.Destroy(gameObject);
                return "DEAD";
            }
            if (state == "IDLE") return UpdateServer_IDLE();
            if (state == "MOVING") return UpdateServer_MOVING();
            if (state == "CASTING") return UpdateServer_CASTING();
            if (state == "STUNNED") return UpdateServer_STUNNED();
            if (state == "DEAD") return UpdateServer_DEAD();
            // An unknown state is logged and reset to IDLE.
            Debug.LogError("invalid state:" + state);
            return "IDLE";
        }

        [Server]
        string UpdateServer_IDLE()
        {
            if (EventDied()) return "DEAD";
            if (EventStunned())
            {
                movement.Reset();
                return "STUNNED";
            }
            if (EventTargetDied())
            {
                target = null;
                skills.CancelCast();
                return "IDLE";
            }
            // Runs before the cast check, so a cast never starts while the pet is out of range or
            // too far from its owner.
            string keepUp = KeepUpWithOwnerAndTarget();
            if (keepUp != null) return keepUp;
            if (EventSkillRequest())
            {
                Skill skill = skills.skills[skills.currentSkill];
                if (skills.CastCheckSelf(skill) && skills.CastCheckTarget(skill))
                {
                    skills.StartCast(skill);
                    return "CASTING";
                }
                // The target became invalid or the skill cannot be cast: start over.
                skills.currentSkill = -1;
                // Clearing the request lets the next IDLE tick choose a target or skill again.
                return "IDLE";
            }
            // Only reached with no skill requested, so the owner's target is adopted only between
            // casts.
            AdoptOwnerTarget();
            if (EventAggro())
            {
                // Selecting a skill still returns IDLE. On the next tick, the skill-request branch
                // starts the cast, or KeepUpWithOwnerAndTarget moves the pet into range first.
                if (skills.skills.Count > 0) skills.currentSkill = petSkills.NextSkill();
                else Debug.LogError(name + " has no skills to attack with.");
                return "IDLE";
            }
            if (EventNeedReturnToOwner())
            {
                movement.Navigate(OwnerSpot, 0);
                return "MOVING";
            }
            return "IDLE";
        }

        [Server]
        string UpdateServer_MOVING()
        {
            if (EventDied())
            {
                movement.Reset();
                return "DEAD";
            }
            if (EventStunned())
            {
                movement.Reset();
                return "STUNNED";
            }
            if (EventTargetDied())
            {
                target = null;
                skills.CancelCast();
                movement.Reset();
                return "IDLE";
            }
            string keepUp = KeepUpWithOwnerAndTarget();
            if (keepUp != null) return keepUp;
            // In range of the target: stop and let IDLE start the cast.
            if (EventAggro() && EventSkillRequest())
            {
                // KeepUpWithOwnerAndTarget returned null, so the target is within cast range.
                movement.Reset();
                return "IDLE";
            }
            // The owner keeps walking, so the way back is planned anew.
            if (EventNeedReturnToOwner())
            {
                movement.Navigate(OwnerSpot, 0);
                return "MOVING";
            }
            // The path ended without any other event firing, so the pet falls back to IDLE.
            if (EventMoveEnd()) return "IDLE";
            AdoptOwnerTarget();
            // A skill can be picked while the pet walks, so it casts as soon as it stops in range.
            if (EventAggro() && skills.skills.Count > 0) skills.currentSkill = petSkills.NextSkill();
            return "MOVING";
        }

        [Server]
        string UpdateServer_CASTING()
        {
            if (target) movement.LookAtY(target.transform.position);
            if (EventDied()) return "DEAD";
            if (EventStunned())
            {
                skills.CancelCast();
                movement.Reset();
                return "STUNNED";
            }
            if (!EventSkillRequest())
            {
                skills.currentSkill = -1;
                target = null;
                return "IDLE";
            }
            Skill skill = skills.skills[skills.currentSkill];
            // If the skill does not cancel on target loss, the cast runs to its end anyway.
            if ((EventTargetDisappeared() || EventTargetDied()) && skill.cancelCastIfTargetDied)
            {
                skills.CancelCast();
                target = null;
                return "IDLE";
            }
            if (EventSkillFinished())
            {
                skills.FinishCast(skill);
                // A target this cast killed is dropped at once.
                if (target != null && target.health.current == 0) target = null;
                // lastSkill is set before currentSkill is reset to -1, because it copies that
                // index.
                petSkills.lastSkill = skills.currentSkill;
                skills.currentSkill = -1;
                return "IDLE";
            }
            return "CASTING";
        }

        [Server]
        string UpdateServer_STUNNED()
        {
            if (EventDied()) return "DEAD";
            // The pet stays stunned for as long as the stun lasts, then returns to IDLE.
            if (EventStunned()) return "STUNNED";
            return "IDLE";
        }

        [Server]
        string UpdateServer_DEAD()
        {
            // A dead pet leaves after its death time; its item keeps zero health until revived.
            if (EventDeathTimeElapsed())
            {
                // activePet is cleared only if it still refers to this pet.
                if (owner.petControl.activePet == this) owner.petControl.activePet = null;
                NetworkServer.Destroy(gameObject);
            }
            return "DEAD";
        }

        [Client]
        protected override void UpdateClient()
        {
            // face the target while casting, as the server does
            if (state == "CASTING" && target) movement.LookAtY(target.transform.position);
        }
    }
}
