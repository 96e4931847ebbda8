using Mirror;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// An entity's skills and buffs, and casting: the checks, start, finish and cancel. The
    /// entity's state machine decides when; this component does the work.
    /// </summary>
    public abstract class Skills : NetworkBehaviour, IHealthBonus
    {
        [Header("Components")]
        public Entity entity;

        [Header("Effect Mount")]
        public Transform effectMount;

        [Header("Skills & Buffs")]
        public ScriptableSkill[] skillTemplates;
        public readonly SyncList<Skill> skills = new SyncList<Skill>();
        public readonly SyncList<Buff> buffs = new SyncList<Buff>();

        // the skill being cast or requested, -1 for none
        [SyncVar, HideInInspector] public int currentSkill = -1;

        [Header("Events")]
        public UnityEventSkill onSkillCastStarted = new UnityEventSkill();
        public UnityEventSkill onSkillCastFinished = new UnityEventSkill();

        // bonuses ////////////////////////////////////////////////////////////
        // learned passives and active buffs add their health bonus
        public int GetHealthBonus(int baseHealth)
        {
            int bonus = 0;
            foreach (Skill skill in skills)
                if (skill.level > 0 && skill.data is PassiveSkill passive)
                    bonus += passive.healthMaxBonus.Get(skill.level);
            foreach (Buff buff in buffs)
                if (buff.BuffTimeRemaining() > 0 && buff.data != null)
                    bonus += buff.data.healthMaxBonus.Get(buff.level);
            return bonus;
        }

        // skills and buffs carry no health recovery
        public float GetHealthRecoveryBonus() => 0;

        // lookups /////////////////////////////////////////////////////////////
        public int GetSkillIndexByName(string skillName)
        {
            for (int i = 0; i < skills.Count; ++i)
                if (skills[i].data != null && skills[i].name == skillName)
                    return i;
            return -1;
        }

        public int GetBuffIndexByName(string buffName)
        {
            for (int i = 0; i < buffs.Count; ++i)
                if (buffs[i].data != null && buffs[i].name == buffName)
                    return i;
            return -1;
        }

        // casting checks //////////////////////////////////////////////////////
        // Unlearned templates (monsters, pets) cast at level 1; players' requests check learning.
        static int CastLevel(Skill skill) => Mathf.Max(1, skill.level);

        // a harmful status that forbids casting and attacking, e.g. Silence
        protected bool HasCastingBlocker()
        {
            foreach (Buff buff in buffs)
                if (buff.BuffTimeRemaining() > 0 && buff.data != null && buff.data.blocksCasting)
                    return true;
            return false;
        }

        public bool CastCheckSelf(Skill skill, bool checkSkillReady = true)
        {
            return skill.data != null &&
                   (!checkSkillReady || skill.IsReady()) &&
                   !HasCastingBlocker() &&
                   skill.data.CheckSelf(entity, CastLevel(skill));
        }

        // A player must face the target of an attack aimed at it (front half, yaw only).
        protected bool RejectedByHostileFacing(Skill skill)
        {
            Entity target = entity.target;
            return entity is Player &&
                   (skill.data is TargetDamageSkill || skill.data is TargetProjectileSkill) &&
                   target != null && target != entity && entity.CanAttack(target) &&
                   !WTHostileFacing.IsFacing(entity, target);
        }

        public bool CastCheckTarget(Skill skill)
        {
            return skill.data != null &&
                   skill.data.CheckTarget(entity) &&
                   !RejectedByHostileFacing(skill);
        }

        public bool CastCheckDistance(Skill skill, out Vector3 destination)
        {
            if (skill.data == null)
            {
                destination = transform.position;
                return false;
            }
            return skill.data.CheckDistance(entity, CastLevel(skill), out destination);
        }

        // Seconds between two auto attack swings: the weapon's interval (shortened by Tempo),
        // or one full use of the basic attack without a weapon interval.
        protected float GetNormalAttackSwingInterval()
        {
            float interval = entity.equipment != null ? entity.equipment.GetEquippedWeaponAttackInterval() : 0;
            if (interval > 0 && entity.equipment is PlayerEquipment playerEquipment)
            {
                float tempo = EquipmentSecondaryStatEffects.GetTempoRawPercent(
                    playerEquipment.GetEquipmentSecondaryTotal(EquipmentSecondaryStatType.Tempo), entity.level.current);
                interval = EquipmentSecondaryStatEffects.ApplyTempoToDuration(interval, tempo, 1f);
            }
            if (interval <= 0 && skills.Count > 0 && skills[0].data != null)
                interval = skills[0].totalCastDuration;
            return interval;
        }

        int IndexOf(Skill skill)
        {
            if (0 <= currentSkill && currentSkill < skills.Count && skills[currentSkill].hash == skill.hash)
                return currentSkill;
            for (int i = 0; i < skills.Count; ++i)
                if (skills[i].hash == skill.hash)
                    return i;
            return -1;
        }

        // casting /////////////////////////////////////////////////////////////
        [Server]
        public void StartCast(Skill skill)
        {
            skill.castTimeEnd = NetworkTime.time + skill.castTime;
            // channels start their cooldown right away, so breaking them off does not reset it
            if (skill.data.BeginCooldownOnCastStart)
                skill.cooldownEnd = NetworkTime.time + skill.cooldown;
            int index = IndexOf(skill);
            if (index != -1)
                skills[index] = skill;

            skill.data.OnServerCastStarted(entity);
            // the global cooldown runs from the start of the cast
            (this as PlayerSkills)?.StartGlobalCooldown(skill);
            RpcCastStarted(skill);
        }

        [Server]
        public void FinishCast(Skill skill)
        {
            // The caster may have died, lost mana or its target during the cast. Facing only
            // matters when the cast starts.
            if (!CastCheckSelf(skill, false) || !skill.data.CheckTarget(entity))
                return;

            // The cost is paid when the effect goes off.
            entity.mana.current -= skill.ManaCostFor(entity);
            using (PlayerSkillDamage.BeginExecution(skill.data, entity))
            using (PlayerSkillDamage.Enter(entity, skill.data))
            {
                skill.Apply(entity);
                WTSkillPresentationHook.AfterApply?.Invoke(skill.data, entity);
            }

            // the cooldown runs from the end of the cast (channels started theirs already)
            if (!skill.data.BeginCooldownOnCastStart)
                skill.cooldownEnd = NetworkTime.time + skill.cooldown;
            int index = IndexOf(skill);
            if (index != -1)
                skills[index] = skill;
            RpcCastFinished(skill);
        }

        /// <summary>
        /// Stops the current cast. interrupted: an enemy broke it off, which costs the skill its
        /// cooldown as if it had been cast.
        /// </summary>
        public void CancelCast(bool resetCurrentSkill = true, bool interrupted = false)
        {
            if (0 <= currentSkill && currentSkill < skills.Count)
            {
                Skill skill = skills[currentSkill];
                // a skill waiting for its cast to start has nothing to cancel
                if (skill.castTimeEnd > NetworkTime.time)
                {
                    skill.castTimeEnd = NetworkTime.time;
                    if (interrupted && skill.data != null)
                        skill.cooldownEnd = System.Math.Max(skill.cooldownEnd, NetworkTime.time + skill.cooldown);
                    skills[currentSkill] = skill;
                }
                if (resetCurrentSkill)
                    currentSkill = -1;
            }
        }

        [ClientRpc]
        void RpcCastStarted(Skill skill)
        {
            onSkillCastStarted.Invoke(skill);
        }

        [ClientRpc]
        void RpcCastFinished(Skill skill)
        {
            onSkillCastFinished.Invoke(skill);
        }

        // buffs ///////////////////////////////////////////////////////////////
        [Server]
        public void AddOrRefreshBuff(Buff buff)
        {
            int index = GetBuffIndexByName(buff.name);
            if (index != -1) buffs[index] = buff;
            else buffs.Add(buff);
        }

        // Removes the harmful, cleanseable buff that was applied first; false if none.
        [Server]
        public bool TryRemoveOldestCleanseableHarmfulBuff()
        {
            int oldest = -1;
            double oldestStart = double.MaxValue;
            for (int i = 0; i < buffs.Count; ++i)
            {
                Buff buff = buffs[i];
                BuffSkill data = buff.data;
                if (data == null || !data.isHarmful || !data.cleanseable || buff.BuffTimeRemaining() <= 0) continue;
                double start = buff.buffTimeEnd - buff.buffTime;
                if (start < oldestStart)
                {
                    oldestStart = start;
                    oldest = i;
                }
            }
            if (oldest == -1) return false;
            buffs.RemoveAt(oldest);
            return true;
        }

        // removes expired buffs; only the server may change the list
        [Server]
        public void CleanupBuffs()
        {
            for (int i = 0; i < buffs.Count; ++i)
            {
                if (buffs[i].BuffTimeRemaining() == 0)
                {
                    buffs.RemoveAt(i);
                    --i;
                }
            }
        }

        void Update()
        {
            // Subclasses with their own Update (players) clean up themselves.
            if (isServer)
                CleanupBuffs();
        }
    }
}
