/*
 * Applies race-dependent changes to vendor prices, monster gold and experience, inventory size,
 * teleport cost, scroll cast time, movement speed and crowd control, and runs a channelled rest
 * that restores health and mana. Race is compared as an integer from 0 to 4. A rest goes through
 * RestCast: Begin attaches or reuses a RestChannel component on the player, Advance or Tick pay
 * out recovery while the channel is active, and ShouldBreak ends it on damage, movement, new
 * combat, airborne state or a queued skill. RacialSkillGrant loads the shared Rest skill plus each
 * race's own pair of skills from Resources. Hellstep kill credit keeps per-player timing in a
 * RacialKillThrottle component that is added on first use.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    public static class RacialAbilityRules
    {
        public const float RestOutOfCombatSeconds=10f;
        public const float RestChannelSeconds=15f;
        public const float RestCooldownSeconds=60f;
        /// <summary>
        /// At 4% of max per second, this 60% cap is reached in exactly 15 seconds, the channel
        /// length; Grant also tops up to this fraction when the channel finishes.
        /// </summary>
        public const float RestRecoverFraction=.6f;
        public const float RestRecoverPerSecond=.04f;
        public const float RallySpeedMultiplier=1.35f;
        public const float RallySpeedSeconds=6f;
        public const float RallyCooldownSeconds=90f;
        /// <summary>
        /// Race 0 pays 90% when buying and gets 110% when selling, but AdjustNpcSellPrice still
        /// caps the sale below the adjusted buy price.
        /// </summary>
        public const int HagglerBuyPercent=90;
        public const int HagglerSellPercent=110;
        public const float HellstepDistance=8f;
        public const float HellstepCooldownSeconds=60f;
        public const float RelentlessMoveMultiplier=1.05f;
        public const float HellstepCooldownReductionSeconds=3f;
        /// <summary>
        /// Minimum server seconds between two kill-based Hellstep reductions for one player.
        /// </summary>
        public const float HellstepReductionThrottleSeconds=2f;
        public const float DraconicRoarRange=8f;
        public const float DraconicRoarHalfAngle=70f;
        public const float DraconicRoarSlowMultiplier=.7f;
        public const float DraconicRoarSlowSeconds=3f;
        public const float DraconicRoarCooldownSeconds=90f;
        public const int HoarderInventorySlots=5;
        public const int HoarderGoldPercent=103;
        public const float GravebindRange=25f;
        public const float GravebindSlowMultiplier=.6f;
        public const float GravebindSlowSeconds=5f;
        public const float GravebindCooldownSeconds=75f;
        public const int SoulEaterExperiencePercent=105;
        public const float StoneFormSeconds=6f;
        public const float StoneFormCooldownSeconds=120f;
        public const float StoneFormMoveMultiplier=.8f;
        public const float StoneFormCcDurationMultiplier=.6f;
        public const int WaystoneTeleportPercent=75;
        public const float WaystoneReturnScrollMultiplier=.8f;
        public const string ReturnScrollSkillName="Return Scroll";
        public const string StoneFormBuffName="Stone Form";
        public const string HellstepSkillName="Hellstep";
        public const string RallySpeedBuffName="Rally Speed";
        /// <summary>
        /// Rounds half up in integer arithmetic and returns 0 for a non-positive value or percent;
        /// e.g. 15 at 110 percent is (1650+50)/100 = 17, and 1000 at 90 is 900.
        /// </summary>
        public static long ApplyPercent(long value,int percent)=>value<=0||percent<=0?0:(value*percent+50)/100;
        public static long AdjustNpcBuyPrice(int race,long price)=>race==0?ApplyPercent(price,HagglerBuyPercent):Math.Max(0,price);
        /// <summary>
        /// Keeps a sale strictly below the effective buy price: for race 0, raw sell 95 and raw buy
        /// 100 give effectiveBuy 90 and sell 105, which is cut to 89. An effectiveBuy of 0 disables
        /// the cap.
        /// </summary>
        public static long AdjustNpcSellPrice(int race,long rawSell,long effectiveBuy)
        {
            long sell=Math.Max(0,rawSell);
            if(race==0)sell=ApplyPercent(sell,HagglerSellPercent);
            if(effectiveBuy>0&&sell>=effectiveBuy)sell=effectiveBuy-1;
            return Math.Max(0,sell);
        }
        public static long NpcBuyPrice(Player player,Item item)
        {
            long raw=EquipmentVendorValue.ResolveNpcBuyPrice(item);
            return AdjustNpcBuyPrice(player!=null?player.race:0,raw);
        }
        public static long NpcSellPrice(Player player,Item item)
        {
            // A missing player gets race -1, which matches no race branch, and the buy price used
            // for the cap is adjusted with that same race.
            int race=player!=null?player.race:-1;
            long rawSell=EquipmentVendorValue.ResolveNpcSellPrice(item);
            long effectiveBuy=AdjustNpcBuyPrice(race,EquipmentVendorValue.ResolveNpcBuyPrice(item));
            return AdjustNpcSellPrice(race,rawSell,effectiveBuy);
        }
        public static long AdjustMonsterGold(int race,long amount)=>race==2?ApplyPercent(amount,HoarderGoldPercent):Math.Max(0,amount);
        public static long AdjustMonsterExperience(int race,long experience)=>race==3?ApplyPercent(experience,SoulEaterExperiencePercent):Math.Max(0,experience);
        public static int BonusInventorySlots(int race)=>race==2?HoarderInventorySlots:0;
        /// <summary>
        /// Race 4 pays 75%: a 200 gold teleport costs 150. Non-positive costs return 0.
        /// </summary>
        public static long AdjustGuildTeleportGold(int race,long cost)=>cost<=0||race!=4?Math.Max(0,cost):ApplyPercent(cost,WaystoneTeleportPercent);
        /// <summary>
        /// Race 4 casts in 80% of the time: 10 seconds becomes 8. Non-positive times return 0.
        /// </summary>
        public static float AdjustReturnScrollCast(int race,float seconds)=>seconds<=0||race!=4?Mathf.Max(0,seconds):seconds*WaystoneReturnScrollMultiplier;
        public static float OutOfCombatMoveMultiplier(Player player)
        {
            // Only race 1 gets the bonus, and only after combat has been idle for the grace
            // period.
            if(player==null||player.race!=1)return 1;
            return IsOutOfCombat(player,CombatGraceSeconds(player))?RelentlessMoveMultiplier:1;
        }
        /// <summary>
        /// Negative buff and out-of-combat factors become 0; a control modifier above 1 passes
        /// through, while others clamp to 0..1. E.g. 1.35 × 1.05 × 0.8 = 1.134.
        /// </summary>
        public static float CombineMoveMultiplier(float buffProduct,float outOfCombat,float controlModifier)
        {
            float buffs=Mathf.Max(0,buffProduct);
            float rest=Mathf.Max(0,outOfCombat);
            float control=controlModifier>1?controlModifier:Mathf.Clamp01(controlModifier);
            return buffs*rest*control;
        }
        /// <summary>
        /// A lastCombatTime of 0 or less counts as never in combat; otherwise the whole grace
        /// period must have passed since the last combat time.
        /// </summary>
        public static bool IsOutOfCombat(Player player,float graceSeconds)=>player!=null&&(player.lastCombatTime<=0||NetworkTime.time>=player.lastCombatTime+graceSeconds);
        public static float CombatGraceSeconds(Player player)
        {
            var manager=NetworkManager.singleton as NetworkManagerMMO;
            // Falls back to 5 seconds when the active manager is not a NetworkManagerMMO.
            return manager!=null?manager.combatLogoutDelay:5;
        }
        public static bool HasStoneForm(Entity entity)
        {
            if(entity==null||entity.skills==null)return false;
            int index=entity.skills.GetBuffIndexByName(StoneFormBuffName);
            // A Stone Form buff counts only while its remaining time is above zero.
            return index>=0&&entity.skills.buffs[index].BuffTimeRemaining()>0;
        }
        /// <summary>
        /// A 5 second effect on a Stone Form target lasts 5 × 0.6 = 3 seconds.
        /// </summary>
        public static float ScaleIncomingCcDuration(Entity target,float duration)=>duration<=0||!HasStoneForm(target)?Mathf.Max(0,duration):duration*StoneFormCcDurationMultiplier;
        public static void ApplyStun(Entity target,float duration)
        {
            if(target==null||duration<=0)return;
            duration=ScaleIncomingCcDuration(target,duration);
            double end=NetworkTime.time+duration;
            // Only extends the stun, so a shorter new stun never cuts an existing longer one.
            if(end>target.stunTimeEnd)target.stunTimeEnd=end;
        }
        public static bool BlocksOrdinaryInterrupt(Entity target)=>HasStoneForm(target);
        public static bool IsCrowdControlImmune(Entity target)
        {
            if(target==null)return false;
            var reward=target.GetComponent<WTMonsterRewardMetadata>();
            // Immunity comes only from reward metadata graded Boss or RaidBoss, so entities
            // without that component are never immune.
            return reward!=null&&(reward.grade==MonsterRewardGrade.Boss||reward.grade==MonsterRewardGrade.RaidBoss);
        }
        public static bool IsEligibleMonsterKill(Entity victim)
        {
            var monster=victim as Monster;
            if(monster==null||monster.health==null)return false;
            // Rejects by component type name, a Pet component, or a name containing any of the
            // three words in any case; a null name is treated as empty.
            foreach(var behaviour in monster.GetComponents<MonoBehaviour>())
                if(behaviour!=null&&behaviour.GetType().Name=="WTTargetDummy")return false;
            if(monster.GetComponent<Pet>()!=null)return false;
            string name=monster.name??"";
            if(name.IndexOf("Dummy",StringComparison.OrdinalIgnoreCase)>=0||
                name.IndexOf("Summon",StringComparison.OrdinalIgnoreCase)>=0||
                name.IndexOf("Pet",StringComparison.OrdinalIgnoreCase)>=0)
                return false;
            return true;
        }
        /// <summary>
        /// Lets race 1 take 3 seconds off a running Hellstep cooldown per eligible kill, at most
        /// once per 2 seconds.
        /// </summary>
        [Server]
        public static void OnMonsterKillCredit(Player player,Entity victim)
        {
            if(player==null||player.race!=1)return;
            if(!IsEligibleMonsterKill(victim))return;
            var throttle=player.GetComponent<RacialKillThrottle>();
            if(throttle==null)throttle=player.gameObject.AddComponent<RacialKillThrottle>();
            if(NetworkTime.time<throttle.nextHellstepReduction)return;
            // The window restarts on any eligible kill outside it, even when later checks find no
            // skill or no cooldown to reduce.
            throttle.nextHellstepReduction=NetworkTime.time+HellstepReductionThrottleSeconds;
            if(player.skills==null)return;
            int index=player.skills.GetSkillIndexByName(HellstepSkillName);
            if(index<0)return;
            var skill=player.skills.skills[index];
            double remaining=skill.CooldownRemaining();
            if(remaining<=0)return;
            // Clamped at now: a cooldown ending at t=100 with now at 98 gives max(98, 97) = 98, so
            // the skill is ready.
            skill.cooldownEnd=Math.Max(NetworkTime.time,skill.cooldownEnd-HellstepCooldownReductionSeconds);
            // The changed skill is stored back into the list so that the new cooldown is kept.
            player.skills.skills[index]=skill;
        }
        /// <summary>
        /// Accepts only a horizontal offset within 60 degrees of the flattened forward (dot above
        /// 0.5), longer than about 0.03 units and no farther than maxDistance plus 0.1, with the
        /// line unblocked; at 8 units, 8.05 passes and 8.2 fails.
        /// </summary>
        public static bool AcceptForwardDash(Vector3 origin,Vector3 forward,float maxDistance,Vector3 candidate,bool lineBlocked){forward.y=0;if(forward.sqrMagnitude<=.001f)return false;forward.Normalize();Vector3 delta=candidate-origin;delta.y=0;if(delta.sqrMagnitude<=.001f)return false;if(Vector3.Dot(delta.normalized,forward)<=.5f)return false;if(delta.magnitude>maxDistance+.1f)return false;return!lineBlocked;}
    }
    /// <summary>
    /// Holds the server time before which kill credit can't reduce Hellstep again; it starts at 0,
    /// so the first kill passes.
    /// </summary>
    public sealed class RacialKillThrottle : MonoBehaviour { public double nextHellstepReduction; }
    public sealed class RestChannel : MonoBehaviour
    {
        /// <summary>
        /// Granted counts track points paid against each target, remainders carry fractional points
        /// between ticks, and damaged, moveRequested and replacementSkill (-1 for none) are break
        /// requests read by ShouldBreak; replacementTarget 0 means no target.
        /// </summary>
        public bool active;public double startedAt,lastTick;public Vector3 origin;public int hpGranted,manaGranted,hpTarget,manaTarget;public float hpRemainder,manaRemainder;public bool damaged,moveRequested;public int replacementSkill=-1;public uint replacementTarget;
        public void Begin(Player player)
        {
            // Every field is reset so that a reused component carries nothing over from an earlier
            // rest.
            active=true;startedAt=NetworkTime.time;lastTick=startedAt;origin=player.transform.position;hpGranted=0;manaGranted=0;hpRemainder=0;manaRemainder=0;damaged=false;moveRequested=false;replacementSkill=-1;replacementTarget=0;
            // Targets are fixed at the start: max health 1250 gives 750.
            hpTarget=player.health!=null?Mathf.RoundToInt(player.health.max*RacialAbilityRules.RestRecoverFraction):0;
            manaTarget=player.mana!=null?Mathf.RoundToInt(player.mana.max*RacialAbilityRules.RestRecoverFraction):0;
            // Removing before adding keeps a single subscription when Begin runs again on the same
            // component.
            if(player.combat!=null){player.combat.onServerReceivedDamage.RemoveListener(OnDamaged);player.combat.onServerReceivedDamage.AddListener(OnDamaged);}
        }
        public void Stop(Player player)
        {
            active=false;replacementSkill=-1;
            if(player!=null&&player.combat!=null)player.combat.onServerReceivedDamage.RemoveListener(OnDamaged);
        }
        void OnDamaged(Entity a,int amount){if(amount>0)damaged=true;}
        /// <summary>
        /// Unsubscribes on destroy so that the combat event no longer calls into this component.
        /// </summary>
        void OnDestroy(){Player p=GetComponent<Player>();if(p!=null&&p.combat!=null)p.combat.onServerReceivedDamage.RemoveListener(OnDamaged);}    }
    public static class RestCast
    {
        public static void Begin(Player player){if(player==null)return;RestChannel channel=player.GetComponent<RestChannel>();if(channel==null)channel=player.gameObject.AddComponent<RestChannel>();channel.Begin(player);}
        /// <summary>
        /// The player must be in CASTING state with an in-range current skill whose data is flagged
        /// IsRestChannel.
        /// </summary>
        public static bool IsChanneling(Entity entity){Player player=entity as Player;if(player==null||player.state!="CASTING"||player.skills==null)return false;int index=player.skills.currentSkill;return index>=0&&index<player.skills.skills.Count&&player.skills.skills[index].data!=null&&player.skills.skills[index].data.IsRestChannel;}
        /// <summary>
        /// Ignored without an active channel; a later call overwrites an earlier queued skill.
        /// </summary>
        public static void QueueBreak(Entity entity,int skillIndex,uint targetNetId){Player player=entity as Player;if(player==null)return;RestChannel channel=player.GetComponent<RestChannel>();if(channel==null||!channel.active)return;channel.replacementSkill=skillIndex;channel.replacementTarget=targetNetId;}
        public static void RequestMoveCancel(Player player){if(player==null)return;RestChannel channel=player.GetComponent<RestChannel>();if(channel==null||!channel.active)return;channel.moveRequested=true;}
        public static bool ShouldBreak(Player player,out int replacementSkill)
        {
            // Returns false with nothing changed unless an active channel exists and the player is
            // still channeling.
            replacementSkill=-1;if(player==null)return false;RestChannel c=player.GetComponent<RestChannel>();if(c==null||!c.active)return false;if(!IsChanneling(player))return false;
            bool stop=c.damaged||c.moveRequested||c.replacementSkill>=0;
            // Combat after the rest began breaks it; a startedAt of 0 skips this test.
            if(!stop&&c.startedAt>0&&player.lastCombatTime>c.startedAt)stop=true;
            if(!stop&&player.movement!=null&&player.movement.IsMoving())stop=true;
            if(!stop&&Moved(player,c.origin))stop=true;
            PlayerCharacterControllerMovement cc=player.GetComponent<PlayerCharacterControllerMovement>();
            if(!stop&&cc!=null&&(cc.state==MoveState.AIRBORNE||cc.state==MoveState.MOUNTED_AIRBORNE))stop=true;
            if(!stop)return false;
            replacementSkill=c.replacementSkill;
            // The queued skill is read before Stop resets it, and the intent starts only if the
            // queued target is still spawned and has an Entity.
            if(c.replacementTarget!=0&&NetworkServer.spawned.TryGetValue(c.replacementTarget,out NetworkIdentity identity)&&identity!=null){Entity target=identity.GetComponent<Entity>();if(target!=null)player.BeginSkillIntent(target);}c.Stop(player);return true;
        }
        public static void Advance(Player player,bool finishing)
        {
            if(player==null)return;
            RestChannel channel=player.GetComponent<RestChannel>();
            if(channel==null||!channel.active)return;
            // A clock that went backwards yields a delta of 0, and lastTick moves forward before
            // the payout so the next call counts from now.
            float delta=Mathf.Max(0,(float)(NetworkTime.time-channel.lastTick));
            channel.lastTick=NetworkTime.time;
            Tick(player,delta,finishing);
        }
        public static void Tick(Player player,float delta,bool finishing)
        {
            // A zero delta does nothing unless finishing, which still tops up and stops.
            if(player==null||(delta<=0&&!finishing))return;RestChannel c=player.GetComponent<RestChannel>();if(c==null||!c.active)return;
            Grant(player.health,ref c.hpRemainder,ref c.hpGranted,c.hpTarget,delta,finishing);
            Grant(player.mana,ref c.manaRemainder,ref c.manaGranted,c.manaTarget,delta,finishing);
            // Stops only after granting so the final top-up runs while the channel is still
            // active.
            if(finishing)c.Stop(player);
        }
        static void Grant(Energy energy,ref float remainder,ref int granted,int target,float delta,bool finishing)
        {
            if(energy==null||granted>=target)return;
            // Accumulates max × 4% × delta as a float: max 250 and delta 0.13 give 1.3, so 1 point
            // is paid and 0.3 is carried.
            remainder+=energy.max*RacialAbilityRules.RestRecoverPerSecond*delta;
            int whole=Mathf.FloorToInt(remainder);
            if(whole>0)
            {
                remainder-=whole;
                // Payment is capped at what remains of the target, and current is capped at max,
                // but granted counts the full payment.
                int send=Mathf.Min(whole,target-granted);
                granted+=send;
                energy.current=Mathf.Min(energy.max,energy.current+send);
            }
            if(!finishing||granted>=target)return;
            // When finishing, whatever remains is paid at once, so granted reaches the target.
            int finalWhole=target-granted;
            granted+=finalWhole;
            energy.current=Mathf.Min(energy.max,energy.current+finalWhole);
        }
        /// <summary>
        /// Height is ignored, and drift above 0.4 horizontal units (0.16 squared) counts as moving.
        /// </summary>
        static bool Moved(Player player,Vector3 origin){Vector3 delta=player.transform.position-origin;delta.y=0;return delta.sqrMagnitude>.16f;}
    }
    public static class RacialSkillGrant
    {
        /// <summary>
        /// Paths are relative to a Resources folder and are loaded by Add.
        /// </summary>
        public const string RestPath="Skills/Racial/Rest",RallyPath="Skills/Racial/Rally",HagglerPath="Skills/Racial/Haggler",HellstepPath="Skills/Racial/Hellstep",RelentlessPath="Skills/Racial/Relentless",RoarPath="Skills/Racial/Draconic Roar",HoarderPath="Skills/Racial/Hoarder",GravebindPath="Skills/Racial/Gravebind",SoulEaterPath="Skills/Racial/Soul Eater",StoneFormPath="Skills/Racial/Stone Form",WaystonePath="Skills/Racial/Waystone Affinity";
        public static void Append(Player player,List<ScriptableSkill> result)
        {
            if(player==null||result==null)return;
            // Every player gets Rest; races 0 to 4 each add two more, and other race values get
            // Rest alone. Nothing checks for skills already in result.
            Add(result,RestPath);
            switch(player.race)
            {
                case 0:Add(result,RallyPath);Add(result,HagglerPath);break;
                case 1:Add(result,HellstepPath);Add(result,RelentlessPath);break;
                case 2:Add(result,RoarPath);Add(result,HoarderPath);break;
                case 3:Add(result,GravebindPath);Add(result,SoulEaterPath);break;
                case 4:Add(result,StoneFormPath);Add(result,WaystonePath);break;
            }
        }
        static void Add(List<ScriptableSkill> result,string path)
        {
            var skill=Resources.Load<ScriptableSkill>(path);
            // A missing asset is logged and skipped, so the list lacks that skill.
            if(skill==null){Debug.LogWarning("Racial skill missing at Resources/"+path+".");return;}
            result.Add(skill);
        }
    }
}
