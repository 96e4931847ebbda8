/*
 * Builds the text of an ability tooltip from a Player and a Skill. Build writes a bold name line,
 * an unlock line for unlearned skills, cost and timing lines, combat values, a cleaned or
 * translated description body, and then mechanic and evolution notes, with newlines between the
 * blocks. The authored body goes through a fixed chain of strip steps, and afterwards a
 * translation keyed by asset name may replace it. Many lines depend on the skill's runtime type
 * and mode and on the player's specialization and character level; a null player falls back to
 * level 1 and no specialization. Fields that only some skill types declare are read by reflection
 * and count as zero when absent, and Build is installed as the skill bar's formatter at startup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// WTSkillTooltip rebuilds the native ability tooltip into a player-facing readout.
    /// It removes designer/debug details, localizes authored body strings, and adds the
    /// non-descriptive facts players need while choosing, pinning, and casting abilities.
    /// </summary>
    public static class WTSkillTooltip
    {
        /// <summary>
        /// Unity calls this at subsystem registration, before the first scene loads, so the skill
        /// bar's formatter is set before any tooltip can be requested. The formatter is a static
        /// delegate, so this assignment replaces whatever was assigned before.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void RegisterActionBarTooltips()
        {
            UISkillbar.FormatSkillTooltip = Build;
        }

        /// <summary>
        /// Passive skills are never cast, so they get no cast-time or Instant line. Null data also
        /// yields false. AppendCostAndTiming uses this to decide whether to write the timing line.
        /// </summary>
        public static bool ShowsCastTiming(ScriptableSkill data)
        {
            return data != null && !(data is PassiveSkill);
        }

        /// <summary>
        /// True only when the skill has a public healthCostPercent field above zero, read through
        /// ReadFloat. A Bloodbound base ability in Mend mode is excluded outright, and null data
        /// gives false. The Crimson Mend case in AppendCostAndTiming sets its own percentage
        /// whatever this returns.
        /// </summary>
        public static bool DisplaysHealthCost(ScriptableSkill data)
        {
            if (data != null)
            {
                // The cast yields null for any other skill type, which sends those skills straight
                // to the field check.
                var bloodmender = data as BloodboundBaseAbilitySkill;
                if (bloodmender == null || bloodmender.mode != BloodboundBaseAbilityMode.Mend)
                    return ReadFloat(data, "healthCostPercent") > 0f;
            }
            return false;
        }

        /// <summary>
        /// Assembles the whole tooltip in a fixed section order, and each helper ends its lines
        /// with a newline. Returns an empty string when the skill has no data. The skill level
        /// comes from skill.level, not from the player.
        /// </summary>
        public static string Build(Player player, Skill skill)
        {
            if (skill.data == null) return "";
            // Unlearned skills (level 0 or below) are shown with their level-1 values, so a
            // preview still lists real costs and numbers.
            int showLevel = Mathf.Max(skill.level, 1);
            // Without a player or level component the character level counts as 1, which keeps
            // every level-gated evolution below its threshold.
            int characterLevel = player != null && player.level != null ? Mathf.Max(1, player.level.current) : 1;
            var data = skill.data;
            // Crimson Mend is the evolved Blood Mend. A Bloodforged player at character level 22
            // or higher sees the new name here, the fixed health cost in AppendCostAndTiming and
            // the replacement description below. At level 21 the tooltip still shows Blood Mend.
            var bloodforgedMend = player != null && player.specialization == SpecializationId.Bloodforged && skill.name == "Blood Mend" && characterLevel >= 22;
            var displayName = bloodforgedMend ? WTLocalization.Get("skill.bloodforged.crimson_mend.name") : skill.displayName;

            StringBuilder tip = new StringBuilder(256);
            tip.Append("<b>").Append(displayName).Append("</b>");
            // The passive tag goes on the same line as the name, before the line break.
            if (data is PassiveSkill) tip.Append("  <color=#c8b57a>").Append(WTLocalization.Get("skill.passive")).Append("</color>");
            tip.Append('\n');
            // Unlearned skills show the level that unlocks them for the player's specialization.
            // With no player, no specialization (None) is used.
            if (skill.level <= 0) tip.Append("<color=#b0b0b0>").Append(WTLocalization.Get("skill.unlocks", PlayerSkills.RequiredUnlockLevel(player != null ? player.specialization : SpecializationId.None, data))).Append("</color>\n");

            // Cost and timing lines come before combat values. Both helpers write only values
            // above their small thresholds, so a free instant skill adds just an Instant line.
            AppendCostAndTiming(tip, player, skill, showLevel, characterLevel);
            AppendCombatValues(tip, player, skill, showLevel);

            // ToolTip gets the clamped showLevel and the character level. The result is then
            // cleaned in order: bolded name removed, placeholders removed, then generated stat
            // lines dropped because they duplicate lines already written above. Translation runs
            // last, so the cleaned authored body survives only when no translation exists.
            string body = Utils.UnescapeNewlines(data.ToolTip(showLevel, false, characterLevel));
            body = StripDuplicateName(body, data.name, displayName);
            body = StripPlaceholders(body);
            body = StripRedundantGeneratedLines(body);
            // The description lookup uses the asset name data.name, while the Crimson Mend check
            // below and the mechanic and evolution lookups use skill.name.
            body = LocalizedDescription(data, body, showLevel);
            // This override discards whatever LocalizedDescription returned, so evolved Crimson
            // Mend always shows its own description.
            if (player != null && player.specialization == SpecializationId.Bloodforged && skill.name == "Blood Mend" && characterLevel >= 22)
                body = WTLocalization.Get("skill.bloodforged.crimson_mend.evolved_desc");
            // A body that is empty after cleaning adds nothing, so no blank line is left between
            // the stat lines and the notes.
            if (!string.IsNullOrWhiteSpace(body))
            {
                tip.Append('\n');
                tip.Append(body.Trim());
                tip.Append('\n');
            }

            // Both helpers return an empty string when they have nothing for this skill, and then
            // no line is added. Evolution text always follows mechanic text.
            var mechanic = MechanicText(player, skill);
            var evolution = EvolutionText(player, skill, characterLevel);
            if (!string.IsNullOrEmpty(mechanic)) { tip.Append('\n'); tip.Append(mechanic); }
            if (!string.IsNullOrEmpty(evolution)) { tip.Append('\n'); tip.Append(evolution); }
            // Removes the trailing newline left by the last appended line.
            return tip.ToString().TrimEnd();
        }

        /// <summary>
        /// Writes mana, health cost, range, cast time, cooldown and equipment requirements in that
        /// order, one line each, skipping any that do not apply.
        /// </summary>
        static void AppendCostAndTiming(StringBuilder tip, Player player, Skill skill, int showLevel, int characterLevel)
        {
            var data = skill.data;
            // Mana cost can depend on character level as well as skill level.
            int mana = data.GetManaCost(showLevel, characterLevel);
            if (mana > 0) tip.Append(WTLocalization.Get("skill.mana", mana)).Append('\n');

            float healthPercent = DisplaysHealthCost(data) ? ReadFloat(data, "healthCostPercent") : 0f;
            // Crimson Mend's 3% cost is set here directly, whatever DisplaysHealthCost reported.
            if (player != null && player.specialization == SpecializationId.Bloodforged && skill.name == "Blood Mend" && characterLevel >= 22) healthPercent = 0.03f;
            // With no player or health component the HP line is skipped, since there is no maximum
            // to take a share of.
            if (healthPercent > 0f && player != null && player.health != null)
            {
                // The cost is a share of costBasisMaximum when that is set, otherwise of max
                // health, rounded up. Example: a basis of 250 at 0.03 gives 7.5, shown as 8 HP and
                // 3%.
                int basis = player.health.costBasisMaximum > 0 ? player.health.costBasisMaximum : player.health.max;
                int hp = Mathf.CeilToInt(basis * healthPercent);
                tip.Append(WTLocalization.Get("skill.hp", hp, Mathf.RoundToInt(healthPercent * 100f))).Append('\n');
            }

            float range = data.castRange.Get(showLevel);
            // With a player, ScoutAttackRange.Get supplies the range and replaces the castRange
            // value read above. Without a player, the raw castRange for the level is used.
            if (player != null) range = ScoutAttackRange.Get(player, data, showLevel);
            // Ranges of 0.01 or less are not listed. Skills whose cast range CastRangeIsAreaRadius
            // treats as an area size also get no range line.
            if (range > 0.01f && !CastRangeIsAreaRadius(data)) tip.Append(WTLocalization.Get("skill.range", FormatNumber(range))).Append('\n');

            if (ShowsCastTiming(data))
            {
                float cast = data.castTime.Get(showLevel);
                // Cast times of 0.01 seconds or less read as Instant. Passive skills skip this
                // block entirely.
                tip.Append(cast <= 0.01f ? WTLocalization.Get("skill.instant") + "\n" : WTLocalization.Get("skill.cast", Utils.PrettySeconds(cast)) + "\n");
            }
            float cooldown = data.cooldown.Get(showLevel);
            if (cooldown > 0.01f) tip.Append(WTLocalization.Get("skill.cooldown", Utils.PrettySeconds(cooldown))).Append('\n');
            // requiredWeaponCategory is passed whole to FormatRequiredWeapons, which builds the
            // readable weapon list.
            if (!string.IsNullOrWhiteSpace(data.requiredWeaponCategory)) tip.Append(WTLocalization.Get("skill.requires", WTLocalization.FormatRequiredWeapons(data.requiredWeaponCategory))).Append('\n');
            if (data.requiresShield) tip.Append(WTLocalization.Get("skill.requires_shield")).Append('\n');
        }

        /// <summary>
        /// Adds damage, stun, healing, buff duration, radius and barrier lines. A skill can match
        /// several of these type checks, so one tooltip can show damage and a barrier together.
        /// </summary>
        static void AppendCombatValues(StringBuilder tip, Player player, Skill skill, int showLevel)
        {
            var data = skill.data;
            var ward = data as WardKeeperAbilitySkill;
            var damage = data as DamageSkill;
            // Damage lines need a player, because the total range is computed from the player. A
            // Ward Keeper skill also needs one of its damaging modes.
            if (damage != null && player != null && (ward == null || WardDealsDamage(ward)))
            {
                damage.GetTotalDamageRange(player, showLevel, out int min, out int max);
                // Equal ends show one number, so 12 to 12 shows 12; otherwise a range such as 10
                // to 14 is shown. A max of 0 means no damage line at all.
                if (max > 0) tip.Append(min == max ? WTLocalization.Get("skill.damage", min) : WTLocalization.Get("skill.damage_range", min, max)).Append('\n');
                float stun = damage.stunTime.Get(showLevel);
                if (stun > 0.01f) tip.Append(WTLocalization.Get("skill.stun", FormatNumber(stun))).Append('\n');
                // Threat multipliers above 1.01 get a high-threat note; the value itself is not
                // shown.
                if (damage.threatMultiplier > 1.01f) tip.Append(WTLocalization.Get("skill.high_threat")).Append('\n');
            }
            var heal = data as HealSkill;
            if (heal != null)
            {
                // With a player, GetTotalHeal gives the full heal. Without one, only the authored
                // base for the level is shown.
                int health = player != null ? heal.GetTotalHeal(player, showLevel) : heal.healsHealth.Get(showLevel);
                int mana = heal.healsMana.Get(showLevel);
                if (health > 0) tip.Append(WTLocalization.Get("skill.healing", health)).Append('\n');
                if (mana > 0) tip.Append(WTLocalization.Get("skill.mana_restore", mana)).Append('\n');
            }
            var buff = data as BuffSkill;
            if (buff != null)
            {
                float duration = buff.buffTime.Get(showLevel);
                if (duration > 0.01f) tip.Append(WTLocalization.Get("skill.duration", Utils.PrettySeconds(duration))).Append('\n');
            }
            // Radius is considered for every non-Ward-Keeper skill, but among Ward Keeper skills
            // only for Ward Pulse. The next lines turn it off for Bloodmender offensive skills
            // other than Bloodburst, and for the Interrupt, Step and SelfPreservation Bloodmender
            // ability modes.
            bool wardUsesRadius = ward == null || ward.mode == WardKeeperAbilityMode.WardPulse;
            var bloodforgedOffense = data as BloodmenderOffensiveSkill;
            if (bloodforgedOffense != null && bloodforgedOffense.mode != BloodmenderOffensiveMode.Bloodburst) wardUsesRadius = false;
            var bloodforgedAbility = data as BloodmenderAbilitySkill;
            if (bloodforgedAbility != null && (bloodforgedAbility.mode == BloodmenderAbilityMode.Interrupt || bloodforgedAbility.mode == BloodmenderAbilityMode.Step || bloodforgedAbility.mode == BloodmenderAbilityMode.SelfPreservation)) wardUsesRadius = false;
            // ReadFloat returns 0 when the type has no public radius field, so skills without one
            // get no radius line.
            float radius = wardUsesRadius ? ReadFloat(data, "radius") : 0f;
            // A Warrior cleave reports its cast range as its radius. Because CastRangeIsAreaRadius
            // suppresses the range line for it, the value appears only once.
            if (data is WarriorCleaveSkill) radius = data.castRange.Get(showLevel);
            if (radius > 0.01f) tip.Append(WTLocalization.Get("skill.radius", FormatNumber(radius))).Append('\n');
            // The barrier comes from a public barrierAmount field. For Ward Keeper skills it is
            // read only in Runic Ward, Hammer Seal and Mirror Bastion modes.
            float barrier = ward == null || WardGrantsBarrier(ward) ? ReadFloat(data, "barrierAmount") : 0f;
            if (barrier > 0.01f)
            {
                tip.Append(WTLocalization.Get("skill.barrier", FormatNumber(barrier))).Append('\n');
                if (ward != null && ward.barrierDuration > 0.01f)
                    tip.Append(Text("skill.wardkeeper.barrier_duration", "Barrier lasts {0} seconds.").Replace("{0}", FormatNumber(ward.barrierDuration))).Append('\n');
            }
            // Ward Keeper threat is read from the ward's own threat field, separate from the
            // threatMultiplier checked in the damage block.
            if (ward != null && WardDealsDamage(ward) && ward.threat > 1.01f)
                tip.Append(WTLocalization.Get("skill.high_threat")).Append('\n');
        }

        /// <summary>
        /// True for every Warrior cleave and for Berserker abilities in Crescent Cleave, Shockwave
        /// or Intimidating Roar mode. Any other type or mode gives false.
        /// </summary>
        static bool CastRangeIsAreaRadius(ScriptableSkill data)
        {
            if (data is WarriorCleaveSkill) return true;
            var berserkerAbility = data as BerserkerAbilitySkill;
            return berserkerAbility != null && (berserkerAbility.mode == BerserkerAbilityMode.CrescentCleave || berserkerAbility.mode == BerserkerAbilityMode.Shockwave || berserkerAbility.mode == BerserkerAbilityMode.IntimidatingRoar);
        }

        /// <summary>
        /// The three Ward Keeper modes that deal damage. Only these show damage lines and the Ward
        /// Keeper high-threat note.
        /// </summary>
        static bool WardDealsDamage(WardKeeperAbilitySkill ward)
        {
            return ward.mode == WardKeeperAbilityMode.HammerSeal || ward.mode == WardKeeperAbilityMode.WardPulse || ward.mode == WardKeeperAbilityMode.MirrorBurst;
        }

        /// <summary>
        /// The three Ward Keeper modes that show a barrier. Hammer Seal is in both lists, so it
        /// shows damage and a barrier.
        /// </summary>
        static bool WardGrantsBarrier(WardKeeperAbilitySkill ward)
        {
            return ward.mode == WardKeeperAbilityMode.RunicWard || ward.mode == WardKeeperAbilityMode.HammerSeal || ward.mode == WardKeeperAbilityMode.MirrorBastion;
        }

        /// <summary>
        /// Returns the translated description for the asset name. It returns the cleaned authored
        /// body instead when the name has no key or the key has no translation.
        /// </summary>
        static string LocalizedDescription(ScriptableSkill data, string authored, int showLevel)
        {
            string key = DescriptionKey(data.name);
            if (string.IsNullOrEmpty(key)) return authored;
            string localized = WTLocalization.Get(key);
            // A lookup that returns the key itself is treated as missing, and the authored text is
            // kept.
            if (localized == key) return authored;
            // A {0} slot is filled from the skill's level-scaled fields, buff time first and then
            // maximum-health bonus. Example: a buff time of 8 fills the slot with
            // PrettySeconds(8). A health bonus of 24.6 with no buff time fills it with 25.
            if (localized.IndexOf("{0}", StringComparison.Ordinal) >= 0)
            {
                float buffTime = ReadLinear(data, "buffTime", showLevel);
                if (buffTime > 0f) return WTLocalization.Get(key, Utils.PrettySeconds(buffTime));
                float healthBonus = ReadLinear(data, "healthMaxBonus", showLevel);
                if (healthBonus > 0f) return WTLocalization.Get(key, Mathf.RoundToInt(healthBonus).ToString());
            }
            // Translations without a slot, or whose two fields are both zero or absent, are
            // returned as looked up.
            return localized;
        }

        /// <summary>
        /// Uses the translation when the key resolves, otherwise the given English text, so a note
        /// still shows when its key is missing.
        /// </summary>
        static string Text(string key, string english)
        {
            string value = WTLocalization.Get(key);
            return value == key ? english : value;
        }

        /// <summary>
        /// Maps an asset name to its description key, grouped by class or specialization. Unlisted
        /// names give null, so LocalizedDescription keeps the authored body. Prefixed names such as
        /// Bloodforged Blood Rebuke and Bloodbound Blood Rebuke are separate cases with separate
        /// keys.
        /// </summary>
        static string DescriptionKey(string skillName)
        {
            switch (skillName)
            {
            case "Rest": return "skill.racial.rest.desc";
            case "Rally": return "skill.racial.rally.desc";
            case "Haggler": return "skill.racial.haggler.desc";
            case "Hellstep": return "skill.racial.hellstep.desc";
            case "Relentless": return "skill.racial.relentless.desc";
            case "Draconic Roar": return "skill.racial.draconic_roar.desc";
            case "Hoarder": return "skill.racial.hoarder.desc";
            case "Gravebind": return "skill.racial.gravebind.desc";
            case "Soul Eater": return "skill.racial.soul_eater.desc";
            case "Stone Form": return "skill.racial.stone_form.desc";
            case "Waystone Affinity": return "skill.racial.waystone_affinity.desc";
            case "Shield Mastery": return "skill.guardian.shield_mastery.desc";
            case "Shield Crush": return "skill.guardian.shield_crush.desc";
            case "Sweeping Guard": return "skill.guardian.sweeping_guard.desc";
            case "Guard Charge": return "skill.guardian.guard_charge.desc";
            case "Shield Bash": return "skill.guardian.shield_bash.desc";
            case "Provoke": return "skill.guardian.provoke.desc";
            case "Iron Guard": return "skill.guardian.iron_guard.desc";
            case "Counterstrike": return "skill.guardian.counterstrike.desc";
            case "Shield Toss": return "skill.guardian.shield_toss.desc";
            case "Groundbreaker": return "skill.guardian.groundbreaker.desc";
            case "Challenging Shout": return "skill.guardian.challenging_shout.desc";
            case "Cover": return "skill.guardian.cover.desc";
            case "Battle Frenzy": return "skill.guardian.battle_frenzy.desc";
            case "Persistence": return "skill.guardian.persistence.desc";
            case "Berserker Rage": return "skill.berserker.berserker_rage.desc";
            case "Heavy Handed": return "skill.berserker.heavy_handed.desc";
            case "Ruthless Execution": return "skill.berserker.ruthless_execution.desc";
            case "Unstoppable Weight": return "skill.berserker.unstoppable_weight.desc";
            case "Savage Blow": return "skill.berserker.savage_blow.desc";
            case "Crescent Cleave": return "skill.berserker.crescent_cleave.desc";
            case "Blood Rush": return "skill.berserker.blood_rush.desc";
            case "Skullbreaker": return "skill.berserker.skullbreaker.desc";
            case "Crippling Blow": return "skill.berserker.crippling_blow.desc";
            case "Unyielding": return "skill.berserker.unyielding.desc";
            case "Overhead Smash": return "skill.berserker.overhead_smash.desc";
            case "Shockwave": return "skill.berserker.shockwave.desc";
            case "Intimidating Roar": return "skill.berserker.intimidating_roar.desc";
            case "Execution": return "skill.berserker.execution.desc";
            case "Rage Unbound": return "skill.berserker.rage_unbound.desc";
            case "Quick Cut": return "skill.cutthroat.quick_cut.desc";
            case "Raking Sweep": return "skill.cutthroat.raking_sweep.desc";
            case "Feint": return "skill.cutthroat.feint.desc";
            case "Throat Jab": return "skill.cutthroat.throat_jab.desc";
            case "Caltrops": return "skill.cutthroat.caltrops.desc";
            case "Precision Strike": return "skill.cutthroat.precision_strike.desc";
            case "Opportunist": return "skill.cutthroat.opportunist.desc";
            case "Low Slash": return "skill.cutthroat.low_slash.desc";
            case "Riposte": return "skill.cutthroat.riposte.desc";
            case "Powder Charge": return "skill.cutthroat.powder_charge.desc";
            case "Blinding Powder": return "skill.cutthroat.blinding_powder.desc";
            case "Disarm": return "skill.cutthroat.disarm.desc";
            case "Sidestep": return "skill.cutthroat.sidestep.desc";
            case "Fight Dirty": return "skill.cutthroat.fight_dirty.desc";
            case "No Rules": return "skill.cutthroat.no_rules.desc";
            case "Twin Slash": return "skill.frenzy.twin_slash.desc";
            case "Predator Rhythm": return "skill.frenzy.predator_rhythm.desc";
            case "Rake Through": return "skill.frenzy.rake_through.desc";
            case "Throat Rip": return "skill.frenzy.throat_rip.desc";
            case "Savage Rend": return "skill.frenzy.savage_rend.desc";
            case "Pounce": return "skill.frenzy.pounce.desc";
            case "Whirlclaw": return "skill.frenzy.whirlclaw.desc";
            case "Eviscerate": return "skill.frenzy.eviscerate.desc";
            case "Crippling Swipe": return "skill.frenzy.crippling_swipe.desc";
            case "Rending Dash": return "skill.frenzy.rending_dash.desc";
            case "Slip Away": return "skill.frenzy.slip_away.desc";
            case "Pack Hunter": return "skill.frenzy.pack_hunter.desc";
            case "Blood Scent": return "skill.frenzy.blood_scent.desc";
            case "Open Wounds": return "skill.frenzy.open_wounds.desc";
            case "Feral Rush": return "skill.frenzy.feral_rush.desc";
            case "Killing Flurry": return "skill.frenzy.killing_flurry.desc";
            case "Quick Shot": return "skill.scout.quick_shot.desc";
            case "Aimed Shot": return "skill.scout.aimed_shot.desc";
            case "Backstep": return "skill.scout.backstep.desc";
            case "Disrupting Shot": return "skill.scout.disrupting_shot.desc";
            case "Snare Trap": return "skill.scout.snare_trap.desc";
            case "Camouflage": return "skill.scout.camouflage.desc";
            case "Multi-Shot": return "skill.archer.multi_shot.desc";
            case "Arrow Rain": return "skill.archer.arrow_rain.desc";
            case "Storm of Arrows": return "skill.archer.storm_of_arrows.desc";
            case "Titan Arrow": return "skill.archer.titan_arrow.desc";
            case "Piercing Shot": return "skill.archer.piercing_shot.desc";
            case "Hawkeye": return "skill.archer.hawkeye.desc";
            case "Volley Mastery": return "skill.archer.volley_mastery.desc";
            case "Rapid Volley": return "skill.archer.rapid_volley.desc";
            case "Triple Bolt": return "skill.boltmaster.triple_bolt.desc";
            case "Lock-On": return "skill.boltmaster.lock_on.desc";
            case "Explosive Bolt": return "skill.boltmaster.explosive_bolt.desc";
            case "Shrapnel Bolt": return "skill.boltmaster.shrapnel_bolt.desc";
            case "Heavy Bolt": return "skill.boltmaster.heavy_bolt.desc";
            case "Deadeye": return "skill.boltmaster.deadeye.desc";
            case "Calibrated Mechanism": return "skill.boltmaster.calibrated_mechanism.desc";
            case "Rapid Reload": return "skill.boltmaster.rapid_reload.desc";
            case "Execution Bolt": return "skill.boltmaster.execution_bolt.desc";
            case "Ballista Barrage": return "skill.boltmaster.ballista_barrage.desc";
            case "Firebolt": return "skill.elementalist.firebolt.desc";
            case "Ice Bolt": return "skill.elementalist.ice_bolt.desc";
            case "Arc Lightning": return "skill.elementalist.arc_lightning.desc";
            case "Elemental Resonance": return "skill.elementalist.elemental_resonance.desc";
            case "Searing Lance": return "skill.elementalist.searing_lance.desc";
            case "Glacial Field": return "skill.elementalist.glacial_field.desc";
            case "Ice Prison": return "skill.elementalist.ice_prison.desc";
            case "Icicle Shower": return "skill.elementalist.icicle_shower.desc";
            case "Thunderstorm": return "skill.elementalist.thunderstorm.desc";
            case "Elemental Convergence": return "skill.elementalist.elemental_convergence.desc";
            case "Flame Stance": return "skill.battlemage.flame_stance.desc";
            case "Frost Stance": return "skill.battlemage.frost_stance.desc";
            case "Storm Stance": return "skill.battlemage.storm_stance.desc";
            case "Arcane Slash": return "skill.battlemage.arcane_slash.desc";
            case "Mana Shield": return "skill.battlemage.mana_shield.desc";
            case "Arcane Sweep": return "skill.battlemage.arcane_sweep.desc";
            case "Elemental Thrust": return "skill.battlemage.elemental_thrust.desc";
            case "Elemental Shock": return "skill.battlemage.elemental_shock.desc";
            case "Elemental Overdrive": return "skill.battlemage.elemental_overdrive.desc";
            case "Divine Light": return "skill.priest.divine_light.desc";
            case "Radiant Prayer": return "skill.priest.radiant_prayer.desc";
            case "Silence": return "skill.priest.silence.desc";
            case "Purify": return "skill.priest.purify.desc";
            case "Lightstep": return "skill.priest.lightstep.desc";
            case "Effigy": return "skill.priest.effigy.desc";
            case "Effigy of Salvation": return "skill.priest.effigy_of_salvation.desc";
            case "Divine Intervention": return "skill.priest.divine_intervention.desc";
            case "Hammer Seal": return "skill.wardkeeper.hammer_seal.desc";
            case "Runic Ward": return "skill.wardkeeper.runic_ward.desc";
            case "Ward Pulse": return "skill.wardkeeper.ward_pulse.desc";
            case "Mirror Burst": return "skill.wardkeeper.mirror_burst.desc";
            case "Rebuke": return "skill.wardkeeper.rebuke.desc";
            case "Sigil Step": return "skill.wardkeeper.sigil_step.desc";
            case "Mirror Bastion": return "skill.wardkeeper.mirror_bastion.desc";
            case "Sanctuary": return "skill.wardkeeper.sanctuary.desc";
            case "Godsend": return "skill.acolyte.godsend.desc";
            case "Hammering Blood": return "skill.bloodforged.hammering_blood.desc";
            case "Crimson Cleave": return "skill.bloodforged.crimson_cleave.desc";
            case "Blood Plague": return "skill.bloodforged.blood_plague.desc";
            case "Sanguine Ground": return "skill.bloodforged.sanguine_ground.desc";
            case "Bloodmark": return "skill.bloodforged.bloodmark.desc";
            case "Crimson Mend": return "skill.bloodforged.crimson_mend.desc";
            case "Bloodforged Blood Rebuke": return "skill.bloodforged.blood_rebuke.desc";
            case "Crimson Bulwark": return "skill.bloodforged.crimson_bulwark.desc";
            case "Sanguine Rush": return "skill.bloodforged.sanguine_rush.desc";
            case "Bloodlash": return "skill.bloodmender.bloodlash.desc";
            case "Bloodburst": return "skill.bloodmender.bloodburst.desc";
            case "Sanguine Brand": return "skill.bloodmender.sanguine_brand.desc";
            case "Vital Infusion": return "skill.bloodmender.vital_infusion.desc";
            case "Essence Purge": return "skill.bloodmender.essence_purge.desc";
            case "Blood Link": return "skill.bloodmender.blood_link.desc";
            case "Lifebloom": return "skill.bloodmender.lifebloom.desc";
            case "Bloodmender Blood Ward": return "skill.bloodmender.blood_ward.desc";
            case "Bloodbreak": return "skill.bloodmender.bloodbreak.desc";
            case "Vein Step": return "skill.bloodmender.vein_step.desc";
            case "Coagulate": return "skill.bloodmender.coagulate.desc";
            case "Blood Surge": return "skill.bloodbound.blood_surge.desc";
            case "Bloodcall": return "skill.bloodbound.bloodcall.desc";
            case "Static Nova": return "skill.mage.static_nova.desc";
            case "Arcane Disruption": return "skill.mage.arcane_disruption.desc";
            case "Fire Wave": return "skill.mage.fire_wave.desc";
            case "Blink": return "skill.mage.blink.desc";
            case "Arcane Ward": return "skill.mage.arcane_ward.desc";
            case "Ember": return "skill.mage.ember.desc";
            case "Frost Shard": return "skill.mage.frost_shard.desc";
            case "Spark": return "skill.mage.spark.desc";
            case "Mend": return "skill.acolyte.mend.desc";
            case "Smite": return "skill.acolyte.smite.desc";
            case "Blessing": return "skill.acolyte.blessing.desc";
            case "Radiant Burst": return "skill.acolyte.radiant_burst.desc";
            case "Prayer": return "skill.acolyte.prayer.desc";
            case "Sacred Ward": return "skill.acolyte.sacred_ward.desc";
            case "Faith": return "skill.acolyte.faith.desc";
            case "Blood Strike": return "skill.bloodbound.blood_strike.desc";
            case "Blood Sweep": return "skill.bloodbound.blood_sweep.desc";
            // Blood Mend keeps this Bloodbound key here. For an evolved Bloodforged Blood Mend,
            // Build replaces the body afterwards.
            case "Blood Mend": return "skill.bloodbound.blood_mend.desc";
            case "Bloodbound Blood Ward": return "skill.bloodbound.blood_ward.desc";
            case "Bloodbound Blood Rebuke": return "skill.bloodbound.blood_rebuke.desc";
            case "Bloodbound Blood Rush": return "skill.bloodbound.blood_rush.desc";
            case "Normal Attack (Mage)": return "skill.shared.normal_attack_mage.desc";
            case "Normal Attack (Bloodbound)": return "skill.shared.normal_attack_bloodbound.desc";
            case "Normal Attack (Bloodmender)": return "skill.shared.normal_attack_bloodmender.desc";
            case "Normal Attack (Rogue)": return "skill.shared.normal_attack_rogue.desc";
            case "Normal Attack (Scout)": return "skill.shared.normal_attack_scout.desc";
            case "Normal Attack (Acolyte)": return "skill.shared.normal_attack_acolyte.desc";
            case "Battle Hardened": return "skill.shared.battle_hardened.desc";
            case "Martial Training": return "skill.shared.martial_training.desc";
            case "Rage": return "skill.shared.rage.desc";
            case "Rogue Training": return "skill.shared.rogue_training.desc";
            case "Quickstep": return "skill.shared.quickstep.desc";
            case "Dust Toss": return "skill.shared.dust_toss.desc";
            case "Light Footwork": return "skill.shared.light_footwork.desc";
            case "Mage Training": return "skill.shared.mage_training.desc";
            case "Arcane Studies": return "skill.shared.arcane_studies.desc";
            case "Spellweave": return "skill.shared.spellweave.desc";
            case "Charge": return "skill.shared.charge.desc";
            case "Pummel": return "skill.shared.pummel.desc";
            case "Challenge": return "skill.shared.challenge.desc";
            default: return null;
            }
        }

        /// <summary>
        /// Returns one extra rules note for the skill's name, or an empty string. A few notes
        /// depend on the player's specialization or level, and most come through Text with an
        /// English fallback.
        /// </summary>
        static string MechanicText(Player player, Skill skill)
        {
            string name = skill.name;
            // Feint's note is shown only to the VeilMaster specialization, which reads the
            // cutthroat keys.
            bool cutthroat = player != null && player.specialization == SpecializationId.VeilMaster;
            switch (name)
            {
            case "Precision Strike": return Text("skill.cutthroat.precision_strike.mechanic", "Deals increased damage against a target with an Opening and consumes the Opening.");
            case "Powder Charge": return Text("skill.cutthroat.powder_charge.mechanic", "Attach a delayed charge. Activate Powder Charge again to detonate it early.");
            case "Feint": return cutthroat ? Text("skill.cutthroat.feint.mechanic", "If you are struck while Feint is active, you gain Riposte and an Opening.") : "";
            case "Low Slash": return Text("skill.cutthroat.low_slash.mechanic", "Creates an Opening on the target.");
            case "Savage Rend": return Text("skill.frenzy.savage_rend.mechanic", "Wounds the target, causing lingering bleed damage.");
            case "Deadeye": return Text("skill.boltmaster.deadeye.mechanic", "Aimed Shot deals 45% more damage against your Locked-On target at 3 stacks.");
            case "Heavy Bolt": return Text("skill.boltmaster.heavy_bolt.mechanic", "A slow, heavy Crossbow shot. A successful hit on your Locked-On target adds a stack.");
            // This reads player.level.current directly rather than the clamped character level, so
            // a player without a level component gets an empty note. Example: level 15 gives
            // nothing, and level 16 gives the resonance note.
            case "Sanguine Brand": return player != null && player.level != null && player.level.current >= 16 ? Text("skill.bloodmender.sanguine_brand.resonance", "At level 16, Bloodburst hitting your branded target triggers one additional healing pulse.") : "";
            case "Triple Bolt": return Text("skill.boltmaster.triple_bolt.mechanic", "Three bolts into the same target. The whole sequence adds at most one Lock-On stack.");
            case "Lock-On": return Text("skill.boltmaster.lock_on.mechanic", "You can Lock-On to one target at a time. Successful Crossbow shots on that target add a stack, up to 3. Each stack increases your direct damage against it by 4% for 7 seconds. Switching targets clears the lock.");
            case "Calibrated Mechanism": return Text("skill.boltmaster.calibrated_mechanism.mechanic", "At 3 Lock-On stacks, your direct Boltmaster abilities deal 5% more damage to that target.");
            // Archers get the 6-target wording. Every other specialization, and a null player,
            // gets the 4-target note.
            case "Multi-Shot": return player != null && player.specialization == SpecializationId.Archer ? Text("skill.archer.multi_shot.mechanic", "Hits enemies in a frontal cone, nearest first. Caps at 4 targets, or 6 with Volley Mastery.") : Text("skill.scout.multi_shot.mechanic", "Hits enemies in a frontal cone, nearest first, up to 4 targets.");
            case "Volley Mastery": return Text("skill.archer.volley_mastery.mechanic", "Your Bow Multi-Shot can strike up to 6 enemies instead of 4.");
            case "Hawkeye": return Text("skill.archer.hawkeye.mechanic", "Archer Bow attacks reach 19m. Multi-Shot keeps its shorter frontal cone.");
            case "Snare Trap": return Text("skill.scout.snare_trap.mechanic", "Choose a ground point and place a trap. The first enemy that enters is rooted briefly, then slowed. Only one trap can be active.");
            case "Backstep": return Text("skill.scout.backstep.mechanic", "After a successful retreat, you gain Evasive Footing: 20% less direct damage taken for 2 seconds.");
            // The Quick Shot note here and the Aimed Shot note below show only for Boltmaster;
            // other specializations get an empty string.
            case "Quick Shot": return player != null && player.specialization == SpecializationId.Boltmaster ? Text("skill.boltmaster.quick_shot.mechanic", "A short-cooldown Crossbow shot. A successful hit on your Locked-On target adds a stack.") : "";
            case "Aimed Shot": return player != null && player.specialization == SpecializationId.Boltmaster ? Text("skill.boltmaster.aimed_shot.mechanic", "A heavier aimed shot. A successful hit on your Locked-On target adds a stack. Deadeye empowers it at 3 stacks.") : "";
            case "Explosive Bolt": return Text("skill.boltmaster.explosive_bolt.mechanic", "A short load, then a bolt that explodes on impact. The primary bolt can add Lock-On. The explosion does not.");
            case "Shrapnel Bolt": return Text("skill.boltmaster.shrapnel_bolt.mechanic", "Choose a ground point and deal bounded fragment damage there. Does not build Lock-On.");
            case "Execution Bolt": return Text("skill.boltmaster.execution_bolt.mechanic", "A Crossbow finisher. A successful hit on your Locked-On target adds a stack.");
            case "Ballista Barrage": return Text("skill.boltmaster.ballista_barrage.mechanic", "A channeled barrage into the original target. Each shot that lands adds a Lock-On stack, up to 3.");
            case "Arrow Rain": return Text("skill.archer.arrow_rain.mechanic", "Persistent ground rain on the selected target's position.");
            case "Storm of Arrows": return Text("skill.archer.storm_of_arrows.mechanic", "A longer-cooldown rain over a larger area.");
            case "Titan Arrow": return Text("skill.archer.titan_arrow.mechanic", "Archer's heavy Bow shot.");
            case "Piercing Shot": return Text("skill.archer.piercing_shot.mechanic", "A line of Bow damage through enemies in front of you.");
            case "Elemental Burst": return "Spends built Elemental Resonance for a stronger payoff.";
            case "Elemental Convergence": return Text("skill.elementalist.elemental_convergence.mechanic", "Spends built Elemental Resonance for a stronger payoff.");
            // The three stances share one note through stacked case labels.
            case "Flame Stance":
            case "Frost Stance":
            case "Storm Stance": return Text("skill.battlemage.stance.mechanic", "A persistent stance. Your next weapon hits are empowered while it lasts. Only one stance at a time.");
            case "Runic Ward": return Text("skill.wardkeeper.runic_ward.mechanic", "Grants a barrier that absorbs incoming damage until it is spent or expires. Separately, Ward Keeper's Iron Maiden returns part of each hit you take to the attacker (10% plus 0.5% per Conviction, at most 50 damage). That reflection does not depend on the barrier.");
            case "Ward Pulse": return Text("skill.wardkeeper.ward_pulse.mechanic", "A pulse centered on you that damages up to 16 enemies inside the radius and builds threat. It grants no barrier.");
            case "Mirror Burst": return Text("skill.wardkeeper.mirror_burst.mechanic", "A single-target strike that builds high threat. It does not reflect damage and has no area.");
            case "Sacred Ward": return Text("skill.acolyte.sacred_ward.mechanic", "Surrounds you with a personal Ward that absorbs incoming damage. It does not heal, reflect, or protect allies.");
            case "Radiant Burst": return Text("skill.acolyte.radiant_burst.mechanic", "Damages up to 5 nearby enemies and slows their movement.");
            // Shield Crush and Cover share one key, read without an English fallback.
            case "Shield Crush":
            case "Cover": return WTLocalization.Get("skill.guardian.shield_use.desc");
            }
            return "";
        }

        /// <summary>
        /// Returns evolution or mastery lines for Bloodforged and Bloodmender skills, choosing an
        /// active or unlock key by character level. The integer argument is the unlock level while
        /// locked and an effect value once active. Other specializations, unlisted names, a null
        /// player or missing data give an empty string.
        /// </summary>
        static string EvolutionText(Player player, Skill skill, int characterLevel)
        {
            if (player == null || skill.data == null) return "";
            string name = skill.name;
            // The switch is the whole body of this if. A Bloodforged name that is not listed
            // passes to the Bloodmender check, which fails, and then to the empty result.
            if (player.specialization == SpecializationId.Bloodforged)
            switch (name)
            {
            // While locked, the unlock key is filled with 22; once active, the active key receives
            // 0.
            case "Blood Mend": return WTLocalization.Get(characterLevel >= 22 ? "skill.bloodforged.crimson_mend.evolution_active" : "skill.bloodforged.crimson_mend.evolution_unlock", characterLevel >= 22 ? 0 : 22);
            case "Bloodbound Blood Rebuke": return WTLocalization.Get(characterLevel >= 25 ? "skill.bloodforged.rebuke.evolution_active" : "skill.bloodforged.rebuke.evolution_unlock", characterLevel >= 25 ? 0 : 25);
            case "Crimson Bulwark": return WTLocalization.Get(characterLevel >= 28 ? "skill.bloodforged.bulwark.evolution_active" : "skill.bloodforged.bulwark.evolution_unlock", characterLevel >= 28 ? 0 : 28);
            // Below 34 the line shows the current target cap and the next threshold: 19 while
            // below level 19, otherwise 34. Example: at level 20 it names 34 and the cap for level
            // 20. From level 34 on, the max key shows the final cap.
            case "Sanguine Ground": return characterLevel < 34 ? WTLocalization.Get("skill.bloodforged.ground.evolution", WTAbilityEvolutionStage.SanguineGroundTargetCap(characterLevel), characterLevel < 19 ? 19 : 34) : WTLocalization.Get("skill.bloodforged.ground.evolution_max", WTAbilityEvolutionStage.SanguineGroundTargetCap(characterLevel));
            // Example: at level 40 the unlock key gets 46, and at 46 or above the active key gets
            // 75.
            case "Crimson Cleave": return WTLocalization.Get(characterLevel >= 46 ? "skill.bloodforged.cleave.evolution_active" : "skill.bloodforged.cleave.evolution_unlock", characterLevel >= 46 ? 75 : 46);
            case "Blood Plague": return WTLocalization.Get(characterLevel >= 55 ? "skill.bloodforged.plague_feast.active" : "skill.bloodforged.plague_feast.unlock", characterLevel >= 55 ? 3 : 55);
            // Below 42 the unlock key gets both 42 and 40. From 42 on, the active key takes no
            // arguments.
            case "Bloodmark": return characterLevel < 42 ? WTLocalization.Get("skill.bloodforged.bloodthirst.mastery_unlock", 42, 40) : WTLocalization.Get("skill.bloodforged.bloodthirst.mastery_active");
            case "Blood Surge": return WTLocalization.Get(characterLevel >= 60 ? "skill.bloodforged.surge_mastery.active" : "skill.bloodforged.surge_mastery.unlock", characterLevel >= 60 ? 10 : 60);
            }
            if (player.specialization == SpecializationId.Bloodmender)
            switch (name)
            {
            // Sanguine Brand appends the shared Hemocycle line after its own mastery line,
            // separated by a newline.
            case "Sanguine Brand": return WTLocalization.Get(characterLevel >= 55 ? "skill.bloodmender.brand.mastery_active" : "skill.bloodmender.brand.mastery_unlock", characterLevel >= 55 ? 3 : 55) + "\n" + HemocycleEvolutionText(characterLevel);
            case "Lifebloom": return WTLocalization.Get(characterLevel >= 19 ? "skill.bloodmender.lifebloom.triage_active" : "skill.bloodmender.lifebloom.triage_unlock", characterLevel >= 19 ? 20 : 19);
            case "Bloodbreak": return WTLocalization.Get(characterLevel >= 25 ? "skill.bloodmender.bloodbreak.vitality_active" : "skill.bloodmender.bloodbreak.vitality_unlock", characterLevel >= 25 ? 60 : 25);
            // These four names share the Hemocycle line and nothing else.
            case "Bloodlash":
            case "Bloodburst":
            case "Vital Infusion":
            case "Normal Attack (Bloodmender)": return HemocycleEvolutionText(characterLevel);
            // Blood Surge is matched again for Bloodmender with its own Hemocycle surge keys,
            // separate from the Bloodforged case above.
            case "Blood Surge": return characterLevel < 60 ? WTLocalization.Get("skill.bloodmender.hemocycle.surge_unlock", 60) : WTLocalization.Get("skill.bloodmender.hemocycle.surge_active");
            }
            return "";
        }

        /// <summary>
        /// Three stages by character level. Below 46 it gives the unlock line naming 46, from 46 to
        /// 59 the mastery line, and at 60 or more the surge line, which takes the mastery line's
        /// place.
        /// </summary>
        static string HemocycleEvolutionText(int characterLevel)
        {
            if (characterLevel >= 60) return WTLocalization.Get("skill.bloodmender.hemocycle.surge_active");
            if (characterLevel >= 46) return WTLocalization.Get("skill.bloodmender.hemocycle.mastery_active");
            return WTLocalization.Get("skill.bloodmender.hemocycle.mastery_unlock", 46);
        }

        /// <summary>
        /// Build already prints the name in bold, so every bolded copy of the asset name and of the
        /// display name is removed here. The leading newlines and spaces left behind are then
        /// trimmed. Null or empty input gives an empty string.
        /// </summary>
        static string StripDuplicateName(string body, string assetName, string displayName)
        {
            if (string.IsNullOrEmpty(body)) return "";
            body = body.Replace("<b>" + assetName + "</b>", "").Replace("<b>" + displayName + "</b>", "");
            return body.TrimStart('\n', ' ');
        }

        static string StripRedundantGeneratedLines(string body)
        {
            if (string.IsNullOrEmpty(body)) return "";
            // CRLF is folded to LF first, so Windows line ends split cleanly and no stray carriage
            // returns remain.
            string[] lines = body.Replace("\r\n", "\n").Split('\n');
            StringBuilder result = new StringBuilder(body.Length);
            for (int i = 0; i < lines.Length; ++i)
            {
                string trimmed = lines[i].Trim();
                // The test runs on the trimmed line, so indented stat lines are caught, while kept
                // lines keep their leading spaces.
                if (IsRedundantGeneratedLine(trimmed)) continue;
                // Newlines go only between kept lines, so dropped lines leave no gaps. Blank lines
                // are kept, and the final Trim removes any at either end.
                if (result.Length > 0) result.Append('\n');
                result.Append(lines[i].TrimEnd());
            }
            return result.ToString().Trim();
        }

        /// <summary>
        /// Matches, ignoring case, stat prefixes for values that the cost and combat helpers
        /// already write. Damage is matched only as a bare Damage: line, so a line such as Damage:
        /// 10 survives. Empty lines never match.
        /// </summary>
        static bool IsRedundantGeneratedLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            return StartsWithIgnoreCase(line, "Cast Time:") ||
                   StartsWithIgnoreCase(line, "Cast:") ||
                   StartsWithIgnoreCase(line, "Cooldown:") ||
                   StartsWithIgnoreCase(line, "Cast Range:") ||
                   StartsWithIgnoreCase(line, "Range:") ||
                   StartsWithIgnoreCase(line, "Mana Costs:") ||
                   StartsWithIgnoreCase(line, "Mana Cost:") ||
                   StartsWithIgnoreCase(line, "Mana:") ||
                   StartsWithIgnoreCase(line, "Heals Health:") ||
                   StartsWithIgnoreCase(line, "Healing:") ||
                   string.Equals(line, "Damage:", StringComparison.OrdinalIgnoreCase);
        }

        static bool StartsWithIgnoreCase(string line, string prefix)
        {
            return line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes each brace pair and everything inside it, searching again from the start after
        /// each removal. Example: "Deals {0} damage." becomes "Deals  damage." An opening brace
        /// with no closing brace after it stops the loop and stays in the text.
        /// </summary>
        static string StripPlaceholders(string body)
        {
            if (string.IsNullOrEmpty(body)) return "";
            for (int start = body.IndexOf('{'); start >= 0; start = body.IndexOf('{'))
            {
                // The close is the first brace after the open. Example: "a {b {c} d}" loses "{b
                // {c}" and becomes "a  d}", and with no further opening brace the loop ends.
                int end = body.IndexOf('}', start + 1);
                if (end < 0) break;
                body = body.Remove(start, end - start + 1);
            }
            return body;
        }

        /// <summary>
        /// Values that look whole print as integers, and others print with one decimal and a dot in
        /// every culture. Example: 2.97 is within 0.05 of 3 and prints 3, 2.5 prints 2.5, and 1.46
        /// prints 1.5.
        /// </summary>
        static string FormatNumber(float value)
        {
            if (Mathf.Abs(value - Mathf.Round(value)) < 0.05f) return Mathf.RoundToInt(value).ToString();
            return value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a public field, instance or static, by name through reflection and returns it as a
        /// float. A null target, a missing or non-public field, or a value that is neither float
        /// nor int gives 0. This lets shared code read fields that only some skill subclasses
        /// declare.
        /// </summary>
        static float ReadFloat(object target, string fieldName)
        {
            if (target == null) return 0f;
            var field = target.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            if (field == null) return 0f;
            object value = field.GetValue(target);
            // Boxed values are unboxed to their exact type, and an int value is widened to float.
            if (value is float) return (float)value;
            if (value is int) return (int)value;
            return 0f;
        }

        /// <summary>
        /// Works like ReadFloat, but the field holds a level-scaled object whose public Get(int)
        /// method is called with the level. A missing step, a null value or a non-numeric result
        /// gives 0.
        /// </summary>
        static float ReadLinear(object target, string fieldName, int level)
        {
            if (target == null) return 0f;
            var field = target.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            if (field == null) return 0f;
            object linear = field.GetValue(target);
            if (linear == null) return 0f;
            // Only an overload taking exactly one int is found; the field's type is not otherwise
            // checked.
            var get = linear.GetType().GetMethod("Get", new Type[] { typeof(int) });
            if (get == null) return 0f;
            object value = get.Invoke(linear, new object[] { level });
            if (value is float) return (float)value;
            if (value is int) return (int)value;
            return 0f;
        }
    }
}
