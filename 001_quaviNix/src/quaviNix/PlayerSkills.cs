/*
 * Handles a player's skills on both sides of the network, on top of the shared Skills base. On the
 * local client, TryUse checks cooldowns, targets, range, ground placement and mouseover targets,
 * queues presses made near the end of a cast or global cooldown, and sends CmdUse, CmdUseOn or
 * CmdUseAt. The server rechecks state, readiness and the global cooldown in RequestUse or
 * RequestUseAt and then selects currentSkill. Basic attacks run as a separate server loop, driven
 * by the autoAttackIntent SyncVar, ticked from Update and paused by cast-time abilities or facing
 * failures. The server also unlocks core skills on level-up, rebuilds templates while keeping
 * progress, and spends skill experience on upgrades.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// The required Level is read for unlock and upgrade checks, and PlayerParty decides whether
    /// kills grant skill experience.
    /// </summary>
    [RequireComponent(typeof(Level))]
    [RequireComponent(typeof(Movement))]
    [RequireComponent(typeof(PlayerParty))]
    [DisallowMultipleComponent]
    public class PlayerSkills : Skills
    {
        [Header("Components")]
        public Level level;
        public Movement movement;
        /// <summary>
        /// Only read in OnKilledEnemy, where membership in an experience-sharing party withholds
        /// skill experience.
        /// </summary>
        public PlayerParty party;

        /// <summary>
        /// Server-owned skill experience, raised by OnKilledEnemy and reduced by CmdUpgrade by each
        /// upgrade's cost.
        /// </summary>
        [Header("Skill Experience")]
        [SyncVar] public long skillExperience;
        /// <summary>
        /// Plain get/set pair over skillExperience with no extra logic.
        /// </summary>
        public long NetworkskillExperience { get => skillExperience; set => skillExperience = value; }

        /// <summary>
        /// Owner-visible lock-on state, written through the setters further down and reset to zeros
        /// by ClearLockOnPresentation and OnStopServer.
        /// </summary>
        [Header("Boltmaster Lock-On (owner presentation)")]
        [SyncVar] public uint lockOnTargetNetId;
        [SyncVar] public int lockOnStacks;
        [SyncVar] public double lockOnEndTime;

        /// <summary>
        /// Blood plague targets and timing; the list is a SyncList, so only the server may change
        /// it, and ClearBloodPlaguePresentation empties it together with the end time and duration.
        /// </summary>
        [Header("Blood Plague (owner presentation)")]
        public readonly SyncList<uint> bloodPlagueNetIds = new SyncList<uint>();
        [SyncVar] public double bloodPlagueEnd;
        [SyncVar] public float bloodPlagueDuration;

        /// <summary>
        /// Set only on the server by ServerBeginAutoAttackIntent and ServerStopAutoAttack; clients
        /// read it so they send a stop command only while the server still reports intent.
        /// </summary>
        [Header("Auto Attack")]
        [SyncVar] public bool autoAttackIntent;
        /// <summary>
        /// NetworkTime of the next allowed basic swing; zero means no swing is scheduled, and
        /// PauseAutoAttackDeadline leaves a zero deadline unchanged.
        /// </summary>
        double nextAutoAttackAt;
        /// <summary>
        /// Set when a swing came due but was not eligible; a successful swing, a pause and a stop
        /// each clear it again.
        /// </summary>
        bool autoAttackCatchUpArmed;

        // While a cast-time ability is active, the next basic-attack swing is
        // pushed forward by +dt each server tick; once it is past due, it
        // resumes at now + this gap.
        public const float PostCastAutoResumeGap = 0.2f;

        /// <summary>
        /// Client-side: the entity the local player started basic attacks on; TryResumeAutoAttack
        /// drops it and sends a stop once the player retargets or it can no longer be attacked.
        /// </summary>
        Entity autoAttackTarget;
        /// <summary>
        /// Client-side: a target picked by TryAcquireNearestOffensiveTarget whose CmdSetTarget has
        /// not yet been mirrored back; Update holds the pending skill until entity.target matches
        /// it.
        /// </summary>
        Entity pendingAutoAcquiredTarget;

        /// <summary>
        /// Skills that use the global cooldown and have no positive override lock out every such
        /// skill for defaultGlobalCooldown seconds after StartGlobalCooldown.
        /// </summary>
        [Header("Global Cooldown")]
        [Min(0f)] public float defaultGlobalCooldown = 1f;
        [SyncVar] public double globalCooldownEnd;

        /// <summary>
        /// With the default 0.35, a press with 0.3 seconds of global cooldown or cast left is
        /// queued and replayed by Update; with 0.5 seconds of global cooldown left it gets a
        /// warning, and during a cast it is dropped.
        /// </summary>
        [Header("Input Queue")]
        [Tooltip("Skills pressed during the final part of a cast or global cooldown are queued.")]
        [Range(0f, 1f)] public float skillQueueWindow = 0.35f;

        /// <summary>
        /// Compared as a squared distance, so the default 5 admits candidates up to 25 squared
        /// units away.
        /// </summary>
        [Header("Target Continuation")]
        [Tooltip("Nearest-monster radius used only after the player presses or queues an offensive skill without a valid target.")]
        [Min(0f)] public float offensiveTargetAcquireRadius = 5f;
        /// <summary>
        /// Set to the index of each skill the client sends a use command for.
        /// </summary>
        int lastRequestedSkillIndex = -1;

        // Plays the Boltmaster crossbow shot animation on all clients.
        [ClientRpc]
        public void RpcPlayCrossbowShotPresentation(string skillName)
        {
            // Runs on every client; nothing plays unless this player is a Boltmaster scout holding
            // the crossbow weapon category and the skill name is one of the listed bolt shots.
            Player player = GetComponent<Player>();
            if (player == null ||
                player.baseClass != PlayerBaseClass.Scout ||
                player.specialization != SpecializationId.Boltmaster ||
                player.equipment == null ||
                player.equipment.GetEquippedWeaponCategory() != "WeaponScoutCrossbow" ||
                !IsBoltmasterShotPresentation(skillName)) return;

            // Only the name travels in the RPC, so the index is looked up locally; a name not
            // found gives -1 and ends the call.
            int index = GetSkillIndexByName(skillName);
            if (index < 0 || index >= skills.Count || skills[index].data == null) return;
            player.PlaySkillAnimation(skills[index].data);
        }

        /// <summary>
        /// Exact, case-sensitive comparison against the fixed list of shot skill names.
        /// </summary>
        static bool IsBoltmasterShotPresentation(string skillName)
        {
            return skillName == "Explosive Bolt" ||
                   skillName == "Shrapnel Bolt" ||
                   skillName == "Heavy Bolt" ||
                   skillName == "Execution Bolt" ||
                   skillName == "Ballista Barrage" ||
                   skillName == "Triple Bolt";
        }

        /// <summary>
        /// Used for ground-targeted skills; the client sends the point it picked and the server
        /// validates it.
        /// </summary>
        [Command]
        public void CmdUseAt(int skillIndex, Vector3 requestedWorldPoint) =>
            RequestUseAt(skillIndex, requestedWorldPoint);

        void RequestUseAt(int skillIndex, Vector3 requestedWorldPoint)
        {
            // Clearing the previous skill intent and server ground point first means a request
            // rejected by any later check leaves no old target or point behind.
            entity.ClearSkillIntent();
            Player player = entity as Player;
            player?.ClearServerGroundPoint();

            bool entityInPlayableState = entity.state == "IDLE" ||
                                         entity.state == "MOVING" ||
                                         entity.state == "CASTING";
            // Unlike RequestUse, there is no basic-attack exception here: every check below
            // applies to every index.
            if (player == null ||
                !entityInPlayableState ||
                skillIndex < 0 ||
                skillIndex >= skills.Count)
                return;

            Skill skill = skills[skillIndex];
            if (skill.level <= 0 ||
                skill.data == null ||
                !skill.data.RequiresGroundTarget ||
                !skill.IsReady() ||
                !IsGlobalCooldownReady(skill))
                return;

            // The point stored is the validated one returned by TryValidatePlacement, not the raw
            // requested point; a failed placement ends the request without selecting the skill.
            if (!WTGroundPoint.TryValidatePlacement(
                    player,
                    requestedWorldPoint,
                    skill.data.GetGroundPlacementRange(entity, skill.level),
                    out Vector3 validatedPoint))
                return;

            player.SetServerGroundPoint(skillIndex, validatedPoint);
            currentSkill = skillIndex;
        }

        /// <summary>
        /// Cancels any active local placement, but returns true only when it belonged to the same
        /// skill, so pressing that skill's key again backs out while a different key cancels the
        /// placement and lets the new press continue.
        /// </summary>
        [Client]
        bool TryCancelActiveGroundTargeting(int skillIndex)
        {
            if (!WTGroundTargetingController.IsActive)
                return false;

            int activeSkillIndex = WTGroundTargetingController.ActiveSkillIndex;
            WTGroundTargetingController.CancelLocal();
            return activeSkillIndex == skillIndex;
        }

        /// <summary>
        /// Returns true when the caller must stop because placement was opened, or at once when
        /// ignoreState is set; returns false when the skill isn't ground-targeted, a point is
        /// already chosen, or the skill can't be used yet.
        /// </summary>
        [Client]
        bool TryBeginGroundTargeting(int skillIndex, Skill skill, bool ignoreState)
        {
            if (!skill.data.RequiresGroundTarget)
                return false;

            Player player = (Player)entity;
            // A stored client point means placement already finished, so the use proceeds instead
            // of reopening targeting.
            if (player.HasClientGroundPoint(skillIndex))
                return false;

            if (ignoreState)
                return true;

            if (skill.level <= 0 ||
                !skill.IsReady() ||
                player.health.current <= 0)
                return false;

            // Placement opens when the self check passes or when mana is below the skill's cost; a
            // failed self check with enough mana returns false.
            bool selfReady = skill.data.CheckSelf(player, skill.level);
            bool lacksMana = !selfReady && player.mana.current < skill.ManaCostFor(player);
            if (!selfReady && !lacksMana)
                return false;

            WTGroundTargetingController.Begin(player, skillIndex);
            return true;
        }

        /// <summary>
        /// Stores the skill, its intended target and any client ground point on the Player so
        /// Update can replay the press through TryUse once the global cooldown allows.
        /// </summary>
        void QueuePendingSkill(int skillIndex, uint intendedTargetNetId)
        {
            Player player = (Player)entity;
            player.pendingSkill = skillIndex;
            player.pendingSkillIntentNetId = intendedTargetNetId;
            player.CopyClientGroundPointToPending(skillIndex);
        }

        /// <summary>
        /// A skill without data counts as not ground-targeted.
        /// </summary>
        static bool RequiresGround(Skill skill) =>
            skill.data != null && skill.data.RequiresGroundTarget;

        // presentation-only setters
        public void SetlockOnTargetNetId(uint value) { lockOnTargetNetId = value; }
        public void SetlockOnStacks(int value)       { lockOnStacks = value; }
        public void SetlockOnEndTime(double value)   { lockOnEndTime = value; }
        public void SetbloodPlagueEnd(double value)  { bloodPlagueEnd = value; }
        public void SetbloodPlagueDuration(float value) { bloodPlagueDuration = value; }

        public void ClearLockOnPresentation()
        {
            lockOnTargetNetId = 0;
            lockOnStacks = 0;
            lockOnEndTime = 0;
        }

        public void ClearBloodPlaguePresentation()
        {
            bloodPlagueNetIds.Clear();
            bloodPlagueEnd = 0;
            bloodPlagueDuration = 0;
        }

        /// <summary>
        /// Only the first component implementing IPlayerSkillTemplateResolver is asked; its result
        /// replaces skillTemplates only when non-empty with a non-null first entry, otherwise the
        /// current templates stay.
        /// </summary>
        public void ResolveSkillTemplates()
        {
            foreach (MonoBehaviour component in GetComponents<MonoBehaviour>())
            {
                if (!(component is IPlayerSkillTemplateResolver resolver))
                    continue;
                ScriptableSkill[] resolved = resolver.ResolveSkillTemplates(this);
                if (resolved != null && resolved.Length > 0 && resolved[0] != null)
                    skillTemplates = resolved;
                break;
            }
        }

        /// <summary>
        /// Keeps the larger of each live and saved value. The saved level is clamped to 1..maxLevel
        /// first, so a saved 0 still yields at least 1; live level 2, saved 5, max 3 gives 3. Saved
        /// remaining times become absolute ends: a saved cooldown of 4 at network time 100 gives
        /// 104 unless the live end is later. The merged skill is returned, so callers must store
        /// it.
        /// </summary>
        public static Skill MergeSavedSkillRow(Skill current, int savedLevel, double savedCastRemaining, double savedCooldownRemaining, double networkTime)
        {
            current.level = Mathf.Max(current.level, Mathf.Clamp(savedLevel, 1, current.maxLevel));
            current.castTimeEnd = Math.Max(current.castTimeEnd, networkTime + savedCastRemaining);
            current.cooldownEnd = Math.Max(current.cooldownEnd, networkTime + savedCooldownRemaining);
            return current;
        }

        /// <summary>
        /// Snapshots current skills by hash, re-resolves templates, then rebuilds the list in
        /// template order. A rebuilt skill whose hash matches an old one keeps its level, cast end
        /// and cooldown end; new templates start from the Skill constructor, and skills whose
        /// templates are gone are dropped. If two old skills share a hash, the later one wins.
        /// </summary>
        [Server]
        public void RebuildResolvedSkillTemplates()
        {
            var existing = new Dictionary<int, Skill>();
            foreach (Skill skill in skills) existing[skill.hash] = skill;
            ResolveSkillTemplates();
            skills.Clear();
            foreach (ScriptableSkill template in skillTemplates)
            {
                var rebuilt = new Skill(template);
                if (existing.TryGetValue(rebuilt.hash, out Skill old))
                {
                    rebuilt.level = old.level;
                    rebuilt.castTimeEnd = old.castTimeEnd;
                    rebuilt.cooldownEnd = old.cooldownEnd;
                }
                skills.Add(rebuilt);
            }
            // The announced pass immediately learns any rebuilt skill whose unlock level the
            // player already reached.
            ReconcileCoreSkills(true);
        }

        /// <summary>
        /// Sets every unlearned skill whose RequiredUnlockLevel the player has reached to level 1;
        /// with announce, the owning client receives the names. Without a Level component nothing
        /// happens.
        /// </summary>
        [Server]
        public void ReconcileCoreSkills(bool announce)
        {
            if (level == null) return;
            var learnedNow = new List<string>();
            int currentLevel = level.current;
            var currentPlayer = entity as Player;
            // Non-Player entities use SpecializationId.None, which never matches the Priest rule.
            SpecializationId specialization = currentPlayer != null ? currentPlayer.specialization : SpecializationId.None;
            for (int i = 0; i < skills.Count; ++i)
            {
                Skill skill = skills[i];
                if (skill.level <= 0 &&
                    skill.data != null &&
                    currentLevel >= RequiredUnlockLevel(specialization, skill.data))
                {
                    skill.level = 1;
                    // The skill is assigned back by index so the list holds the new level.
                    skills[i] = skill;
                    learnedNow.Add(skill.name);
                }
            }
            if (announce && learnedNow.Count > 0) TargetCoreSkillsLearned(learnedNow.ToArray());
        }

        /// <summary>
        /// Null data gives 0; Priests need level 10 for Prayer whatever its data says; every other
        /// skill uses requiredLevel at skill level 1.
        /// </summary>
        public static int RequiredUnlockLevel(SpecializationId specialization, ScriptableSkill skill)
        {
            if (skill == null)
                return 0;

            // Priests unlock Prayer at level 10.
            if (skill.name == "Prayer" && specialization == SpecializationId.Priest)
                return 10;

            return skill.requiredLevel.Get(1);
        }

        /// <summary>
        /// True for damage skills unless they implement IAutoAttackFollowupPolicy and it returns
        /// false; non-damage skills never start basic attacks afterwards.
        /// </summary>
        public static bool ShouldAutoAttackAfterAbility(ScriptableSkill data) =>
            data is DamageSkill && (!(data is IAutoAttackFollowupPolicy policy) || policy.AllowsAutoAttackFollowup);

        /// <summary>
        /// Static event raised on the owning client with the names of newly unlocked skills.
        /// </summary>
        public static event Action<string[]> ClientCoreSkillsLearned;
        [TargetRpc] void TargetCoreSkillsLearned(string[] skillNames) => ClientCoreSkillsLearned?.Invoke(skillNames);

        /// <summary>
        /// Level-ups re-run reconciliation with an announcement, while this first pass at server
        /// start is silent, so a loaded character gets no unlock messages for skills it already
        /// qualifies for.
        /// </summary>
        public override void OnStartServer()
        {
            if (entity is Player player && player.experience != null)
                player.experience.onLevelUp.AddListener(OnCoreSkillLevelUp);
            ReconcileCoreSkills(false);
        }

        public override void OnStopServer()
        {
            // Removes the listener added in OnStartServer so the experience component no longer
            // calls into this stopped object.
            if (entity is Player player && player.experience != null)
                player.experience.onLevelUp.RemoveListener(OnCoreSkillLevelUp);

            // clear all transient presentation state on the server (it is
            // [SyncVar]/[SyncList], so resetting here propagates to clients)
            // so a future owner/loader can never inherit a dead target
            lockOnTargetNetId = 0;
            lockOnStacks = 0;
            lockOnEndTime = 0;
            ClearBloodPlaguePresentation();
            (entity as Player)?.ClearGroundCastingState();
        }

        [Server]
        void OnCoreSkillLevelUp() => ReconcileCoreSkills(true);

        void Start()
        {
            // only on server or client
            if (!isServer && !isClient) return;

            // re-spawn all effects for saved buffs (if we just got loaded on
            // the server). Do not do this in OnStartServer, because at that
            // time the initiator NetworkIdentity isn't setup yet and we won't
            // be able to find it via NetworkIdentity.spawned[netId] in buff
            // skill.
            // note: this must not be called on client, otherwise buffs from
            //       monsters break for local players when they reenter range.
            if (isServer)
            {
                for (int i = 0; i < buffs.Count; ++i)
                {
                    if (buffs[i].BuffTimeRemaining() > 0)
                    {
                        // respawn the buff
                        buffs[i].data.SpawnEffect(entity, entity);
                    }
                }
            }
        }

        /// <summary>
        /// Server work runs first, then local-player input; on a host both halves run in the same
        /// frame.
        /// </summary>
        void Update()
        {
            if (isServer)
            {
                // note: not on client! only server is allowed to modify SyncLists
                CleanupBuffs();
                ServerTickAutoAttack();
            }

            // local player: key input and movement
            if (isClient && isLocalPlayer)
            {
                // While the player is placing a ground target, pending skills and basic-attack
                // upkeep both wait.
                if (WTGroundTargetingController.IsActive)
                    return;

                Player playerController = (Player)entity;
                // For an auto-acquired target: drop it and its pending skill if it died or became
                // unattackable, release it once the server's target change has reached
                // entity.target, and otherwise wait another frame.
                if (pendingAutoAcquiredTarget != null)
                {
                    if (pendingAutoAcquiredTarget.health.current <= 0 ||
                        !entity.CanAttack(pendingAutoAcquiredTarget))
                    {
                        pendingAutoAcquiredTarget = null;
                        playerController.ClearPendingSkill();
                    }
                    else if (entity.target == pendingAutoAcquiredTarget)
                    {
                        pendingAutoAcquiredTarget = null;
                    }
                    else
                    {
                        return;
                    }
                }

                // pending skill and not casting yet? then try to use it
                if (playerController.pendingSkill != -1 &&
                    !playerController.pendingDestinationValid &&
                    entity.state != "CASTING")
                {
                    // is the pending skill still valid?
                    int pendingSkillIndex = playerController.pendingSkill;
                    // The range check drops a pending index that no longer fits the skill list.
                    if (pendingSkillIndex < 0 || pendingSkillIndex >= skills.Count)
                    {
                        playerController.ClearPendingSkill();
                    }
                    else
                    {
                        Skill skill = skills[pendingSkillIndex];
                        // Only the global cooldown is checked here; the rest is left to TryUse,
                        // which may queue the skill again.
                        if (IsGlobalCooldownReady(skill))
                        {
                            uint pendingTarget = playerController.pendingSkillIntentNetId;
                            bool hasPendingGround = playerController.pendingSkillHasGroundPoint;
                            Vector3 pendingGround = playerController.pendingSkillGroundPoint;
                            // Target and ground point are read before the pending skill is
                            // cleared; the point is put back as a client point because TryUseBody
                            // only sends CmdUseAt when one exists.
                            playerController.ClearPendingSkill();
                            if (hasPendingGround)
                                playerController.SetClientGroundPoint(pendingSkillIndex, pendingGround);
                            TryUse(pendingSkillIndex, pendingTarget, false);
                        }
                    }
                }

                // keep basic-attack intent only while its target is still valid
                TryResumeAutoAttack();
            }
        }

        /// <summary>
        /// Only ever stops basic attacks: with no tracked target, or once the player retargets or
        /// the target dies or can't be attacked, it forgets the target and asks the server to stop.
        /// </summary>
        [Client]
        void TryResumeAutoAttack()
        {
            if (autoAttackTarget == null)
            {
                SyncClientAutoAttackStop();
                return;
            }

            // no longer targeting it, or it's dead or can't be attacked?
            // then stop basic-attack intent.
            if (entity.target != autoAttackTarget ||
                autoAttackTarget.health == null ||
                autoAttackTarget.health.current <= 0 ||
                !entity.CanAttack(autoAttackTarget))
            {
                autoAttackTarget = null;
                SyncClientAutoAttackStop();
            }
        }

        /// <summary>
        /// Checking the mirrored autoAttackIntent keeps this from sending a stop command every
        /// frame while nothing is running.
        /// </summary>
        [Client]
        void SyncClientAutoAttackStop()
        {
            // only send the stop command while the server still reports
            // basic-attack intent.
            if (autoAttackIntent)
                CmdStopAutoAttack();
        }

        [Command]
        public void CmdStopAutoAttack() => ServerStopAutoAttack();

        /// <summary>
        /// Starting fresh, or having no deadline, schedules the first swing one interval out: with
        /// a 2 second interval at network time 10, it is due at 12. Calling again while active
        /// keeps the existing deadline, so repeated presses don't push the next swing back.
        /// </summary>
        [Server]
        public void ServerBeginAutoAttackIntent()
        {
            if (entity == null || entity.health == null || entity.health.current <= 0)
            {
                ServerStopAutoAttack();
                return;
            }

            bool wasActive = autoAttackIntent;
            autoAttackIntent = true;
            if (!wasActive || nextAutoAttackAt <= 0)
            {
                nextAutoAttackAt = NetworkTime.time + GetNormalAttackSwingInterval();
                autoAttackCatchUpArmed = false;
            }
        }

        /// <summary>
        /// Resets the deadline to 0 so the next ServerBeginAutoAttackIntent schedules a fresh first
        /// swing, then releases the holster draw when that component exists.
        /// </summary>
        [Server]
        public void ServerStopAutoAttack()
        {
            autoAttackIntent = false;
            nextAutoAttackAt = 0;
            autoAttackCatchUpArmed = false;

            if (entity != null)
                entity.GetComponent<WTWeaponHolsterPresentation>()?.ServerReleaseAutoAttackDraw();
        }

        // Server-only independent tick. A current cast may delay the next
        // swing, but it never blocks or resets casting/global cooldown.
        [Server]
        public void ServerTickAutoAttack()
        {
            // Order matters: intent, own health and state, target validity, a running cast,
            // facing, then the due check. Each stop condition clears the intent, and the SyncVar
            // carries that to the client.
            if (!autoAttackIntent) return;

            if (entity == null || entity.health == null || entity.health.current <= 0)
            {
                ServerStopAutoAttack();
                return;
            }

            if (entity.state == "DEAD" ||
                entity.state == "TRADING" ||
                entity.state == "CRAFTING")
            {
                ServerStopAutoAttack();
                return;
            }

            // skills[0] is the basic attack, so an empty list just waits without stopping intent.
            if (skills.Count == 0) return;

            // The server's own entity.target is used; the client's autoAttackTarget plays no part
            // here.
            Entity attackTarget = entity.target;
            if (attackTarget == null || attackTarget.health == null ||
                attackTarget.health.current <= 0 || !entity.CanAttack(attackTarget))
            {
                ServerStopAutoAttack();
                return;
            }

            entity.GetComponent<WTWeaponHolsterPresentation>()
                ?.ServerMaintainAutoAttackDraw();

            // a cast-time ability delays the next swing instead of firing it
            if (IsCastTimeAbilityActive())
            {
                // Deadline 12, now 11.5 and a 0.02 frame give 12.02; a deadline of 11 at now 11.5
                // would give 11.02, which is behind, so it becomes 11.7 with the 0.2 gap.
                nextAutoAttackAt = PauseAutoAttackDeadline(
                    nextAutoAttackAt, NetworkTime.time, Time.deltaTime, PostCastAutoResumeGap);
                autoAttackCatchUpArmed = false;
                return;
            }

            Skill attack = skills[0];
            bool swingEligible = AutoAttackLegal(attack);
            double now = NetworkTime.time;

            // When the swing is rejected because the player isn't facing the
            // target, withhold the swing until the player turns toward their
            // target rather than firing it sideways. Keep pushing the next swing
            // forward (no catch-up swing banked) and skip the due check.
            if (!swingEligible && RejectedByHostileFacing(attack))
            {
                // Facing failures pause the deadline like a cast; other ineligibility falls
                // through to the due check below.
                nextAutoAttackAt = PauseAutoAttackDeadline(
                    nextAutoAttackAt, now, Time.deltaTime, PostCastAutoResumeGap);
                autoAttackCatchUpArmed = false;
                return;
            }

            // With a 1.5 second interval, now 20 and deadline 19.8, a legal swing runs and moves
            // the deadline to 21.5; an illegal one leaves it at 19.8, so the swing fires as soon
            // as it becomes legal.
            if (!TryTakeDueSwing(now, ref nextAutoAttackAt, swingEligible,
                                 GetNormalAttackSwingInterval()))
            {
                // Only an interval that was actually due (and withheld by
                // eligibility) may bank a single latent swing.
                if (now >= nextAutoAttackAt && !swingEligible)
                    autoAttackCatchUpArmed = true;

                return;
            }

            ExecuteIndependentAutoAttack(attack);
            autoAttackCatchUpArmed = false; // a successful swing clears queued catch-up
        }

        /// <summary>
        /// Only a skill other than slot 0 with a cast time above 0.01 seconds counts; currentSkill
        /// of 0 or -1 and near-instant skills never delay swings.
        /// </summary>
        [Server]
        bool IsCastTimeAbilityActive()
        {
            if (entity == null || entity.state != "CASTING") return false;
            if (currentSkill <= 0 || currentSkill >= skills.Count) return false;

            Skill casting = skills[currentSkill];
            return casting.castTime > 0.01f;
        }

        // Pushes a pending deadline forward by delta. A deadline that has fallen
        // behind now resumes at now + resumeGap; an unset deadline stays unset.
        public static double PauseAutoAttackDeadline(
            double nextAt, double now, float delta, float resumeGap)
        {
            // A zero or negative deadline means none is scheduled and is returned as is. A
            // negative delta counts as zero, and the resume gap is at least 0.05 seconds.
            if (nextAt <= 0) return nextAt;
            double candidate = nextAt + Mathf.Max(0f, delta);
            if (candidate < now)
                return now + Mathf.Max(0.05f, resumeGap);
            return candidate;
        }

        /// <summary>
        /// Swings only when the deadline has passed and the swing is legal; the next deadline is
        /// counted from now, not from the old deadline, so a late swing never triggers several
        /// back-to-back. Intervals below 0.05 seconds are raised to 0.05.
        /// </summary>
        public static bool TryTakeDueSwing(
            double now, ref double nextAt, bool legal, float interval)
        {
            if (now < nextAt) return false;
            if (!legal) return false;
            nextAt = now + Mathf.Max(0.05f, interval);
            return true;
        }

        /// <summary>
        /// Checks run in order: learned with data, casting blockers, stun, self, target, then
        /// distance; the first failure makes the swing ineligible.
        /// </summary>
        [Server]
        bool AutoAttackLegal(Skill attack)
        {
            if (attack.level <= 0 || attack.data == null) return false;
            if (HasCastingBlocker()) return false;

            if (entity.state == "STUNNED") return false;

            if (!CastCheckSelf(attack, false)) return false;
            if (!CastCheckTarget(attack)) return false;
            if (!CastCheckDistance(attack, out _)) return false;

            return true;
        }

        /// <summary>
        /// Apply and the AfterApply hook run inside both using scopes, which are disposed before
        /// the RPC goes to clients.
        /// </summary>
        [Server]
        void ExecuteIndependentAutoAttack(Skill attack)
        {
            using (CombatAutoAttack.Begin(attack.name))
            using (PlayerSkillDamage.BeginExecution(attack.data, entity))
            {
                attack.Apply(entity);
                WTSkillPresentationHook.AfterApply?.Invoke(attack.data, entity);
            }

            RpcIndependentAutoAttackSwing(attack);
        }

        // Client presentation only: plays the swing animation and, for warrior
        // melee weapons, the swing sound.
        [ClientRpc]
        void RpcIndependentAutoAttackSwing(Skill skill)
        {
            // the entity may have died between server send and client delivery —
            // do not run a stale animation/SFX.
            if (entity == null || entity.health == null || entity.health.current <= 0)
                return;
            Player player = entity as Player;
            if (player == null) return;
            if (entity.state == "CASTING") return; // the cast owns presentation
            // Without equipment an empty category is passed to the audio check.
            string weaponCategory = player.equipment != null
                ? player.equipment.GetEquippedWeaponCategory()
                : string.Empty;
            if (WTPlayerCombatAudio.IsWarriorMeleeSwingWeapon(player.baseClass, weaponCategory))
                WTPlayerCombatAudio.Play(player, WTPlayerCombatAudio.MeleeSwingClip());
            // The animation plays for every weapon; only the sound is limited to warrior melee
            // weapons.
            player.PlaySkillAnimation(skill.data);
        }

        // start basic attacks on the displayed target after an offensive ability
        [Client]
        void EnableAutoAttackFromCurrentTarget()
        {
            // Needs a displayed target this entity can attack; otherwise no basic attack starts.
            if (entity.DisplayedTarget == null || !entity.CanAttack(entity.DisplayedTarget))
                return;

            autoAttackTarget = entity.DisplayedTarget;
            CmdUse(0); // this enables server-side basic-attack intent
        }

        /// <summary>
        /// Only for skills that would be followed by basic attacks, and only when the current
        /// target is missing, dead or unattackable. Scans every active Entity and keeps the nearest
        /// living, attackable one with a collider inside the radius; on an exact distance tie the
        /// later candidate wins. On success it queues the skill, asks the server to set the target
        /// and returns true so the caller stops.
        /// </summary>
        [Client]
        bool TryAcquireNearestOffensiveTarget(int skillIndex, Skill skill)
        {
            if (!ShouldAutoAttackAfterAbility(skill.data) ||
                (entity.target != null && entity.target.health.current > 0 &&
                 entity.CanAttack(entity.target)))
                return false;

            Entity best = null;
            // Radius 5 gives 25; a candidate 3 units away (9) replaces it, and the bound shrinks
            // to 9.
            float bestSqr = offensiveTargetAcquireRadius * offensiveTargetAcquireRadius;
            foreach (Entity candidate in UnityEngine.Object.FindObjectsByType<Entity>(FindObjectsInactive.Exclude))
            {
                if (candidate == null || candidate.netIdentity == null || candidate == entity ||
                    candidate.health == null || candidate.health.current <= 0 ||
                    candidate.collider == null || !entity.CanAttack(candidate)) continue;
                Vector3 delta = candidate.transform.position - entity.transform.position;
                float sqr = delta.sqrMagnitude;
                if (sqr > bestSqr) continue;
                best = candidate;
                bestSqr = sqr;
            }
            if (best == null) return false;
            pendingAutoAcquiredTarget = best;

            Player player = (Player)entity;
            player.pendingSkill = skillIndex;
            // The skill replays without a ground point; both callers skip this path for
            // ground-targeted skills.
            player.pendingSkillHasGroundPoint = false;
            player.CmdSetTarget(best.netIdentity);
            return true;
        }

        /// <summary>
        /// Zero for skills that skip the global cooldown; otherwise the skill's positive override,
        /// else the default, the same value StartGlobalCooldown computes inline.
        /// </summary>
        public float GetGlobalCooldownDuration(Skill skill)
        {
            if (!skill.data.useGlobalCooldown) return 0;
            return skill.data.globalCooldownOverride > 0
                ? skill.data.globalCooldownOverride
                : defaultGlobalCooldown;
        }

        /// <summary>
        /// One shared end time for all skills, so every skill that uses the global cooldown is
        /// blocked until it passes; skills that don't use it always report zero.
        /// </summary>
        public float GlobalCooldownRemaining(Skill skill)
        {
            if (!skill.data.useGlobalCooldown) return 0;
            return NetworkTime.time < globalCooldownEnd ? (float)(globalCooldownEnd - NetworkTime.time) : 0f;
        }

        public bool IsGlobalCooldownReady(Skill skill) => GlobalCooldownRemaining(skill) <= 0;

        [Server]
        public void StartGlobalCooldown(Skill skill)
        {
            if (!skill.data.useGlobalCooldown) return;
            float duration = skill.data.globalCooldownOverride > 0
                ? skill.data.globalCooldownOverride
                : defaultGlobalCooldown;
            // A default below zero is clamped to zero, which ends the cooldown at once.
            globalCooldownEnd = NetworkTime.time + Mathf.Max(0f, duration);
        }

        /// <summary>
        /// A netId of 0 means no explicit target.
        /// </summary>
        [Command]
        public void CmdUse(int skillIndex) =>
            RequestUse(skillIndex, 0);

        [Command]
        public void CmdUseOn(int skillIndex, uint intendedTargetNetId) =>
            RequestUse(skillIndex, intendedTargetNetId);

        /// <summary>
        /// Ground skills are refused here and go through RequestUseAt. The basic attack at index 0
        /// skips the global cooldown and only turns on auto-attack intent; other skills need the
        /// global cooldown ready and, when given a target netId, a live target before currentSkill
        /// is selected. Nothing here starts the global cooldown.
        /// </summary>
        void RequestUse(int skillIndex, uint intendedTargetNetId)
        {
            // During a rest channel, a learned skill that is ready, or the basic attack without a
            // ready check, queues a break and ends the request.
            if (ElriTec.RestCast.IsChanneling(entity) &&
                0 <= skillIndex && skillIndex < skills.Count &&
                skills[skillIndex].level > 0 && (skillIndex == 0 || skills[skillIndex].IsReady()))
            {
                // while channeling a rest, a usable skill queues a break instead
                ElriTec.RestCast.QueueBreak(entity, skillIndex, intendedTargetNetId);
                return;
            }

            // attack hostile/self skills can be used in any casting state
            // (which allows smooth in-the-middle-of-cast skill transitioning)
            // otherwise only when idle/moving
            if (skillIndex != 0)
            {
                // The basic attack keeps any current skill intent and server ground point; every
                // other request clears them before validation.
                entity.ClearSkillIntent();
                (entity as Player)?.ClearServerGroundPoint();
            }

            bool entityInPlayableState = entity.state == "IDLE" ||
                                         entity.state == "MOVING" ||
                                         entity.state == "CASTING";
            if (entityInPlayableState &&
                0 <= skillIndex && skillIndex < skills.Count)
            {
                Skill skill = skills[skillIndex];
                // ground-targeted abilities are only resolved through CmdUseAt
                if (skill.data != null && skill.data.RequiresGroundTarget)
                    return;
                // A skill that isn't learned or isn't ready is ignored silently.
                if (skill.level > 0 && skill.IsReady())
                {
                    if (skillIndex == 0)
                    {
                        // Basic attack: no global cooldown; start repeating
                        // server-side auto-attack intent.
                        ServerBeginAutoAttackIntent();
                    }
                    else if (IsGlobalCooldownReady(skill))
                    {
                        // target-required abilities can execute even while the
                        // local client's mirrored entity.target is null. Begin
                        // this action's server target intent only after every
                        // non-target legality check has passed, so unresolvable
                        // requests never enter any target-derived path.
                        if (intendedTargetNetId != 0)
                        {
                            // An unresolvable target ends the request before currentSkill is set.
                            if (!TryBeginServerSkillIntent(intendedTargetNetId))
                                return;
                        }

                        currentSkill = skillIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Looks the netId up among server-spawned objects and needs an Entity with health above
        /// zero; attackability is not checked here.
        /// </summary>
        bool TryBeginServerSkillIntent(uint intendedTargetNetId)
        {
            if (!NetworkServer.spawned.TryGetValue(intendedTargetNetId, out NetworkIdentity identity) ||
                identity == null)
                return false;

            Entity target = identity.GetComponent<Entity>();
            if (target == null || target.health == null || target.health.current <= 0)
                return false;

            entity.BeginSkillIntent(target);
            return true;
        }

        [Client]
        public bool TryUse(int skillIndex, bool ignoreState = false)
        {
            // overload for callers without an explicit target
            return TryUse(skillIndex, 0, ignoreState);
        }

        /// <summary>
        /// A skill other than slot 0 without an explicit target may take one from the mouseover,
        /// and invalid-target warnings appear only when that mouseover target was used. The finally
        /// block ends any begun intent and clears the client ground point, so a placement serves
        /// one attempt whether TryUseBody succeeds, fails or throws.
        /// </summary>
        [Client]
        public bool TryUse(int skillIndex, uint intendedTargetNetId, bool ignoreState = false)
        {
            // a skill without an explicit target may resolve one from the
            // current mouseover.

            // note: we don't have to check if the skill is on cooldown here
            //       because the Skill component does that internally. but:
            //       a) this way we can show a notification
            //       b) we don't have to send a command for every key press
            bool usedExactMouseoverTarget = false;
            if (!WTMouseoverCastTarget.HasExplicitCastTarget(intendedTargetNetId) &&
                skillIndex > 0 && skillIndex < skills.Count &&
                entity is Player player)
            {
                usedExactMouseoverTarget = WTMouseoverCastTarget.TryResolve(
                    player, skills[skillIndex], out intendedTargetNetId);
            }
            Entity intendedTarget = null;
            if (WTMouseoverCastTarget.HasExplicitCastTarget(intendedTargetNetId))
            {
                if (!NetworkClient.spawned.TryGetValue(intendedTargetNetId, out NetworkIdentity identity) ||
                    identity == null)
                {
                    if (usedExactMouseoverTarget)
                        UICombatWarning.Show("Invalid target", CombatWarningType.InvalidTarget);
                    return false;
                }

                intendedTarget = identity.GetComponent<Entity>();
                if (intendedTarget == null || intendedTarget.health == null || intendedTarget.health.current <= 0)
                {
                    if (usedExactMouseoverTarget)
                        UICombatWarning.Show("Invalid target", CombatWarningType.InvalidTarget);
                    return false;
                }

                entity.BeginSkillIntent(intendedTarget);
            }

            bool usedSkill;
            try
            {
                usedSkill = TryUseBody(skillIndex, intendedTargetNetId, ignoreState);
            }
            finally
            {
                if (intendedTarget != null)
                    entity.EndSkillIntent();
                (entity as Player)?.ClearClientGroundPoint();
            }
            return usedSkill;
        }

        /// <summary>
        /// Returns true only when a use command was sent. Order: ground-targeting cancel or begin,
        /// basic-attack target capture, then either the casting queue or the chain of global
        /// cooldown, self, target, mana and distance checks.
        /// </summary>
        [Client]
        bool TryUseBody(int skillIndex, uint intendedTargetNetId, bool ignoreState)
        {
            Player player = (Player)entity;

            // Without a chosen point, pressing the key of the skill being placed cancels placement
            // and stops; a different skill's placement is cancelled and this press carries on.
            if (!player.HasClientGroundPoint(skillIndex) && TryCancelActiveGroundTargeting(skillIndex))
                return false;

            if (0 <= skillIndex && skillIndex < skills.Count)
            {
                Skill pendingGround = skills[skillIndex];
                // True means placement was opened or ignoreState is set; no command is sent for
                // this press.
                if (TryBeginGroundTargeting(skillIndex, pendingGround, ignoreState))
                    return false;
            }


            // A plain basic-attack press remembers the displayed target so TryResumeAutoAttack can
            // watch it.
            if (skillIndex == 0 &&
                !WTMouseoverCastTarget.HasExplicitCastTarget(intendedTargetNetId) &&
                !ignoreState && entity.DisplayedTarget != null && entity.CanAttack(entity.DisplayedTarget))
                autoAttackTarget = entity.DisplayedTarget;

            // can we cast a skill at all? (rules: see Entity.CanCast function)
            if (entity.state != "CASTING" || ignoreState || skillIndex == 0)
            {
                // This branch runs when not casting, when ignoreState is set, or for the basic
                // attack, which may be pressed mid-cast.
                Skill skill = skills[skillIndex];

                if (skillIndex != 0)
                {
                    float globalCooldown = GlobalCooldownRemaining(skill);
                    if (globalCooldown > 0)
                    {
                        // With global cooldown left, the press is queued inside skillQueueWindow
                        // and warned about outside it; either way no command is sent.
                        if (globalCooldown <= skillQueueWindow)
                            QueuePendingSkill(skillIndex, intendedTargetNetId);
                        else
                            UICombatWarning.Show("Global cooldown", CombatWarningType.GlobalCooldown);
                        return false;
                    }
                }

                bool selfReady = CastCheckSelf(skill, !ignoreState);
                // A missing or dead current target can be replaced by the nearest enemy even
                // before the target check, but only when the self check passed and no explicit
                // target was given.
                if (!WTMouseoverCastTarget.HasExplicitCastTarget(intendedTargetNetId) &&
                    !RequiresGround(skill) && selfReady &&
                    TryAcquireNearestOffensiveTarget(skillIndex, skill))
                    return false;

                if (!CastCheckTarget(skill))
                {
                    // A facing failure gets its own warning and never tries another target.
                    if (RejectedByHostileFacing(skill))
                    {
                        // facing failure gets its own warning and never falls
                        // back to acquiring another target
                        UICombatWarning.Show("Not facing target", CombatWarningType.InvalidTarget);
                        return false;
                    }

                    if (!WTMouseoverCastTarget.HasExplicitCastTarget(intendedTargetNetId) &&
                        !RequiresGround(skill) &&
                        TryAcquireNearestOffensiveTarget(skillIndex, skill)) return false;
                    UICombatWarning.Show("Invalid target", CombatWarningType.InvalidTarget);
                    return false;
                }

                // Only a shortfall in mana gets a warning; other self-check failures return
                // silently.
                if (!selfReady)
                {
                    int manaCost = skill.ManaCostFor(entity);
                    if (entity.mana.current < manaCost)
                        UICombatWarning.Show("Not enough mana", CombatWarningType.NotEnoughMana);
                    return false;
                }

                if (skillIndex == 0)
                    NotifyAutoAttackDrawIntent();

                // skillshots don't have a target yet, otherwise check distance
                if (CastCheckDistance(skill, out Vector3 destination))
                {
                    // After a passed range check, an offensive, untargeted, non-ground skill also
                    // starts basic attacks on the displayed target.
                    if (!WTMouseoverCastTarget.HasExplicitCastTarget(intendedTargetNetId) &&
                        !RequiresGround(skill) && ShouldAutoAttackAfterAbility(skill.data))
                        EnableAutoAttackFromCurrentTarget();

                    lastRequestedSkillIndex = skillIndex;
                    if (skill.data != null && skill.data.name == "Hellstep")
                        WTHellstepPresentation.NoteLocalIntent(player);
                    // A ground skill with a stored point uses CmdUseAt; no explicit target uses
                    // CmdUse; otherwise CmdUseOn carries the netId.
                    if (RequiresGround(skill) &&
                        player.TryGetClientGroundPoint(skillIndex, out Vector3 requestedWorldPoint))
                        CmdUseAt(skillIndex, requestedWorldPoint);
                    else if (!WTMouseoverCastTarget.HasExplicitCastTarget(intendedTargetNetId))
                        CmdUse(skillIndex);
                    else
                        CmdUseOn(skillIndex, intendedTargetNetId);
                    return true;
                }
                else
                {
                    // out of range: abort any skill approach before the
                    // basic-attack command and the warning.
                    player.ClearSkillApproach(true);
                    if (skillIndex == 0)
                        CmdUse(0); // basic attack: still request it on the server

                    UICombatWarning.Show("Out of range", CombatWarningType.OutOfRange);
                }
            }
            else
            {
                // casting: queue the skill if the current cast is about to end
                float remaining = float.MaxValue;
                // If currentSkill is out of range, remaining stays at float.MaxValue and nothing
                // is queued; with 0.2 seconds of cast left and the default 0.35 window, the press
                // is queued.
                if (0 <= currentSkill && currentSkill < skills.Count)
                {
                    Skill current = skills[currentSkill];
                    remaining = current.CastTimeRemaining();
                }
                if (remaining <= skillQueueWindow)
                    QueuePendingSkill(skillIndex, intendedTargetNetId);
            }

            // Every path that sends no command ends here as false.
            return false;
        }

        public bool HasLearned(string skillName) => HasLearnedWithLevel(skillName, 1);

        /// <summary>
        /// Linear scan by name; any entry at or above the level counts.
        /// </summary>
        public bool HasLearnedWithLevel(string skillName, int skillLevel)
        {
            foreach (Skill skill in skills)
                if (skill.level >= skillLevel && skill.name == skillName)
                    return true;
            return false;
        }

        // upgrading needs a free level, enough player level and skill
        // experience, and the predecessor learned at its required level
        public bool CanUpgrade(Skill skill) =>
            skill.level < skill.maxLevel &&
            level.current >= skill.upgradeRequiredLevel &&
            skillExperience >= skill.upgradeRequiredSkillExperience &&
            (skill.predecessor == null ||
             HasLearnedWithLevel(skill.predecessor.name, skill.predecessorLevel));

        /// <summary>
        /// The server rechecks state, index and CanUpgrade before spending; the cost is deducted,
        /// the level raised by one, and the skill assigned back by index.
        /// </summary>
        [Command]
        public void CmdUpgrade(int skillIndex)
        {
            bool entityInPlayableState = entity.state == "IDLE" ||
                                         entity.state == "MOVING" ||
                                         entity.state == "CASTING";
            if (!entityInPlayableState ||
                skillIndex < 0 || skillIndex >= skills.Count)
                return;

            Skill skill = skills[skillIndex];
            if (!CanUpgrade(skill))
                return;

            // CanUpgrade has already confirmed the balance covers the cost.
            skillExperience -= skill.upgradeRequiredSkillExperience;
            ++skill.level;
            skills[skillIndex] = skill;
        }

        [Client]
        void NotifyAutoAttackDrawIntent()
        {
            entity.GetComponent<WTWeaponHolsterPresentation>()?.NotifyAutoAttackIntent();
        }

        // server-side events //////////////////////////////////////////////////
        [Server]
        public void OnKilledEnemy(Entity victim)
        {
            // is it a monster?
            if (victim is Monster monster)
            {
                // not in party or party allows exp share?
                if (!(party.InParty() && party.party.shareExperience))
                {
                    // Only monster kills count, and only when the player is solo or in a party
                    // that doesn't share experience; the amount is the monster's skill-experience
                    // reward balanced by Experience.BalanceExperienceReward against the player's
                    // and monster's levels.
                    skillExperience += Experience.BalanceExperienceReward(
                        monster.rewardSkillExperience,
                        level.current, monster.level.current);
                }
            }
        }
    }
}
