/*
 * Turns a resolved skill into visual effects on the server. The inputs are the skill's name, the
 * caster's specialization and the equipped weapon category. Describe maps these to a Kind, with
 * WeaponSlashKind refining weapon skills. Present then works through the cases in order: friendly
 * heal prefabs taken from the skill itself, area and bubble visuals through PresentArea,
 * per-victim melee hits through PresentMeleeHits, and finally a switch over built catalog prefabs
 * placed on the caster, its target or the ground. The separate public Play methods cover dashes,
 * blinks, single-target hits, pulses, Smite impacts, the glacial field and stance bursts. Each
 * spawning entry point returns early unless NetworkServer.active is true.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    // Maps an ability to its built combat VFX prefabs and spawns them on the server.
    public static class WTAlphaCombatVfx
    {
        /// <summary>
        /// Result type of FollowFor, describing how a Kind's effect relates to a moving body.
        /// </summary>
        public enum Follow { None, Body, Weapon }

        /// <summary>
        /// Presentation categories produced by Describe and dispatched by Present and
        /// PresentMeleeHits; None means Present draws nothing.
        /// </summary>
        public enum Kind
        {
            None,
            PhysicalSlash,
            BloodSlash,
            BloodHit,
            BuffSelf,
            BuffTarget,
            RadiantBurst,
            WardPulse,
            Shockwave,
            FireWave,
            StanceSlash,
            MendFriendly,
            DivineFriendly,
            SmiteOnImpact,
            SmiteOnTarget,
            GlacialField,
            HeavyAxeSlash,
            ClawSlash,
            HammerImpact,
            Finisher,
            SteelImpact,
            Whirlclaw,
            KillingFlurry,
            HolyInterrupt,
            BloodInterrupt,
            TauntImpact,
            LightningImpact,
            BatchAAuraGold,
            BatchAAuraRage,
            BatchAAuraBulwark,
            BatchAAuraBlood,
            BatchAGroupHoly,
            BatchAGroupSteel,
            BatchAGroupBlood,
            BatchAWardHoly,
            BatchAWardArcane,
            BatchAWardBlood,
            BatchAHealBlood,
            BatchASpeedBuff,
            BatchAStanceFlame,
            BatchAStanceFrost,
            BatchAStanceStorm,
            BatchAStaticNova,
            BatchAExecutionTarget,
            BatchAMarkBlood,
            BatchAMarkSteel,
            BatchAInterruptArcane,
            BatchAInterruptSteel,
            BatchABloodHit,
            BatchAOverdrive,
            /// <summary>
            /// Not tied to one prefab: Present routes this kind to PresentBatchB, which chooses
            /// what to draw by the skill's name.
            /// </summary>
            BatchB,
            DraconicRoar,
            Gravebind,
            StoneForm,
        }

        // Presentation scale of Smite's ground impact VFX.
        public const float SmiteGroundScale = 1.35f;

        /// <summary>
        /// Returns Body only for the buff, friendly heal, aura, ward, blood heal, speed and stance
        /// kinds listed. Every other kind, the explicitly listed slashes included, yields None.
        /// </summary>
        public static Follow FollowFor(Kind kind)
        {
            switch (kind)
            {
                case Kind.PhysicalSlash:
                case Kind.BloodSlash:
                case Kind.StanceSlash:
                case Kind.HeavyAxeSlash:
                case Kind.ClawSlash:
                case Kind.Finisher:
                    return Follow.None;
                case Kind.BuffSelf:
                case Kind.BuffTarget:
                case Kind.MendFriendly:
                case Kind.DivineFriendly:
                case Kind.BatchAAuraGold:
                case Kind.BatchAAuraRage:
                case Kind.BatchAAuraBulwark:
                case Kind.BatchAAuraBlood:
                case Kind.BatchAWardHoly:
                case Kind.BatchAWardArcane:
                case Kind.BatchAWardBlood:
                case Kind.BatchAHealBlood:
                case Kind.BatchASpeedBuff:
                case Kind.BatchAStanceFlame:
                case Kind.BatchAStanceFrost:
                case Kind.BatchAStanceStorm:
                    return Follow.Body;
                default:
                    return Follow.None;
            }
        }

        /// <summary>
        /// Picks Feet for the taunt, aura, ward, blood heal, speed, stance, mark and overdrive
        /// kinds, and BodyCenter for all others. Present reads this once into a local. Only the
        /// switch cases that pass that local use it; the others pass BodyCenter explicitly.
        /// </summary>
        public static WTVfxAnchor AnchorFor(Kind kind)
        {
            switch (kind)
            {
                case Kind.TauntImpact:
                case Kind.BatchAAuraGold:
                case Kind.BatchAAuraRage:
                case Kind.BatchAAuraBulwark:
                case Kind.BatchAAuraBlood:
                case Kind.BatchAWardHoly:
                case Kind.BatchAWardArcane:
                case Kind.BatchAWardBlood:
                case Kind.BatchAHealBlood:
                case Kind.BatchASpeedBuff:
                case Kind.BatchAStanceFlame:
                case Kind.BatchAStanceFrost:
                case Kind.BatchAStanceStorm:
                case Kind.BatchAMarkBlood:
                case Kind.BatchAMarkSteel:
                case Kind.BatchAOverdrive:
                    return WTVfxAnchor.Feet;
                default:
                    return WTVfxAnchor.BodyCenter;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against four names; null or any other name returns false.
        /// </summary>
        public static bool IsStationaryArea(string skillName)
        {
            return skillName == "Effigy"
                || skillName == "Effigy of Salvation"
                || skillName == "Sanctuary"
                || skillName == "Glacial Field";
        }

        /// <summary>
        /// Matching is by exact, case-sensitive skill name, and unlisted names fall through to
        /// None. Specialization and weapon category matter only for names routed to WeaponSlashKind
        /// or to the Eviscerate and Rebuke ternaries. For example, "Pounce" always gives ClawSlash,
        /// while "Quick Cut" depends on both specialization and weapon.
        /// </summary>
        public static Kind Describe(string skillName, SpecializationId specialization, string weaponCategory)
        {
            // A null or empty name yields None before the switch is reached.
            if (string.IsNullOrEmpty(skillName))
                return Kind.None;

            switch (skillName)
            {
                // These names all become BatchB, so the actual visual is picked per name in
                // PresentBatchB. Several of them draw nothing there. PlayMovement separately
                // recognizes Sidestep and Backstep by name.
                case "Effigy":
                case "Effigy of Salvation":
                case "Prayer":
                case "Radiant Prayer":
                case "Sanctuary":
                case "Sigil Step":
                case "Blood Plague":
                case "Sanguine Ground":
                case "Blood Link":
                case "Coagulate":
                case "Essence Purge":
                case "Lifebloom":
                case "Vein Step":
                case "Cover":
                case "Blink":
                case "Icicle Shower":
                case "Thunderstorm":
                case "Caltrops":
                case "Blinding Powder":
                case "Powder Charge":
                case "Sidestep":
                case "Blood Scent":
                case "Slip Away":
                case "Arrow Rain":
                case "Piercing Shot":
                case "Backstep":
                case "Snare Trap":
                case "Shrapnel Bolt":
                case "Storm of Arrows":
                case "Vital Infusion":
                    return Kind.BatchB;

                // Weapon-dependent melee skills. For example, a Berserker holding
                // "WeaponWarriorTwoHandedAxe" gets HeavyAxeSlash, and a non-FrenzyClaws caster
                // with a mace category gets HammerImpact.
                case "Sweeping Guard":
                case "Counterstrike":
                case "Savage Blow":
                case "Crescent Cleave":
                case "Skullbreaker":
                case "Crippling Blow":
                case "Quick Cut":
                case "Raking Sweep":
                case "Throat Jab":
                case "Low Slash":
                case "Precision Strike":
                case "Riposte":
                case "Twin Slash":
                case "Rake Through":
                case "Throat Rip":
                case "Savage Rend":
                    return WeaponSlashKind(specialization, weaponCategory);

                case "Heavy Strike":
                case "Cleave":
                case "Sweeping Strike":
                    return WeaponSlashKind(specialization, weaponCategory);

                case "Pummel":
                    return Kind.SteelImpact;

                // Shield Toss gets no presentation from Present.
                case "Shield Toss":
                    return Kind.None;

                case "Overhead Smash":
                case "Hammer Seal":
                    return Kind.HammerImpact;

                case "Execution":
                    return Kind.Finisher;
                case "Intimidating Roar":
                    return Kind.TauntImpact;
                // These names yield None, so Present returns without drawing anything.
                // PlayKillingFlurryPulse is a separate public entry that draws the Killing Flurry
                // ground effect.
                case "Charge":
                case "Guard Charge":
                case "Killing Flurry":
                    return Kind.None;

                case "Blood Rush":
                    return WeaponSlashKind(specialization, weaponCategory);
                case "Sanguine Rush":
                    return Kind.BloodSlash;
                case "Pounce":
                case "Rending Dash":
                    return Kind.ClawSlash;
                case "Feral Rush":
                    return Kind.BuffSelf;
                case "Whirlclaw":
                    return Kind.Whirlclaw;
                case "Eviscerate":
                case "Crippling Swipe":
                    // Only FrenzyClaws turns these into claw slashes. Any other specialization,
                    // including SpecializationId.None for non-players, gets PhysicalSlash.
                    return specialization == SpecializationId.FrenzyClaws ? Kind.ClawSlash : Kind.PhysicalSlash;

                case "Rebuke":
                    // WardKeeper casters get the holy interrupt burst on their target; everyone
                    // else gets a steel hit on collected melee victims.
                    return specialization == SpecializationId.WardKeeper ? Kind.HolyInterrupt : Kind.PhysicalSlash;
                case "Normal Attack (Warrior)":
                    return Kind.None;
                case "Hammering Blood":
                case "Crimson Cleave":
                    return Kind.BloodSlash;
                case "Blood Sweep":
                    return Kind.BloodSlash;
                case "Bloodbound Blood Rebuke":
                case "Bloodforged Blood Rebuke":
                    return Kind.BloodInterrupt;
                case "Normal Attack (Bloodbound)":
                case "Normal Attack (Rogue)":
                    return Kind.None;
                // The Bloodmender basic attack and these two skills share BatchABloodHit, which
                // PresentMeleeHits draws with the blood hit prefab, or the steel impact when that
                // is missing.
                case "Normal Attack (Bloodmender)":
                    return Kind.BatchABloodHit;
                case "Bloodlash":
                case "Bloodburst":
                    return Kind.BatchABloodHit;
                case "Sanguine Brand":
                    return Kind.BatchAMarkBlood;

                case "Shockwave":
                    return Kind.Shockwave;
                case "Elemental Shock":
                    return Kind.LightningImpact;
                case "Fire Wave":
                    return Kind.FireWave;
                case "Radiant Burst":
                    return Kind.RadiantBurst;
                case "Blessing (Acolyte)":
                    return Kind.BatchAAuraGold;
                case "Godsend":
                    return Kind.BatchAGroupHoly;
                case "Divine Intervention":
                case "Mirror Bastion":
                case "Sacred Ward":
                    return Kind.BatchAWardHoly;
                case "Purify":
                    return Kind.BatchAAuraGold;
                case "Runic Ward":
                case "Arcane Ward":
                case "Elemental Convergence":
                case "Mana Shield":
                    return Kind.BatchAWardArcane;
                case "Rage Unbound":
                case "No Rules":
                case "Predator Rhythm":
                    return Kind.BatchAAuraRage;
                case "Unyielding":
                case "Iron Guard":
                    return Kind.BatchAAuraBulwark;
                case "Blood Surge":
                    return Kind.BatchAAuraBlood;
                case "Bloodcall":
                    return Kind.BatchAGroupBlood;
                case "Blood Mend":
                case "Crimson Mend":
                    return Kind.BatchAHealBlood;
                case "Bloodmark":
                    return Kind.BatchAMarkBlood;
                case "Crimson Bulwark":
                case "Bloodbound Blood Ward":
                case "Bloodmender Blood Ward":
                    return Kind.BatchAWardBlood;
                case "Bloodbreak":
                    return Kind.BloodInterrupt;
                case "Battle Frenzy":
                    return Kind.BatchAGroupSteel;
                case "Challenging Shout":
                case "Provoke":
                    return Kind.TauntImpact;
                case "Arcane Disruption":
                    return Kind.BatchAInterruptArcane;
                case "Disrupting Shot":
                    return Kind.BatchAInterruptSteel;
                case "Execution Bolt":
                    return Kind.BatchAExecutionTarget;
                case "Static Nova":
                    return Kind.BatchAStaticNova;
                case "Elemental Overdrive":
                    return Kind.BatchAOverdrive;
                case "Flame Stance":
                    return Kind.BatchAStanceFlame;
                case "Frost Stance":
                    return Kind.BatchAStanceFrost;
                case "Storm Stance":
                    return Kind.BatchAStanceStorm;
                case "Disarm":
                    return Kind.BatchAMarkSteel;
                case "Feint":
                case "Rapid Volley":
                case "Rapid Reload":
                case "Lightstep":
                case "Rally":
                    return Kind.BatchASpeedBuff;
                case "Silence":
                    return Kind.HolyInterrupt;
                case "Ward Pulse":
                    return Kind.WardPulse;
                case "Arcane Sweep":
                    return Kind.StanceSlash;

                // SmiteOnImpact is skipped by Present; the ground impact comes from
                // PlaySmiteImpact instead.
                case "Smite":
                    return Kind.SmiteOnImpact;
                // Mirror Burst draws twice. PresentArea spawns a holy pulse under the target but
                // returns false, so the mirrorBurst prefab then also plays on the target.
                case "Mirror Burst":
                    return Kind.SmiteOnTarget;
                case "Draconic Roar":
                    return Kind.DraconicRoar;
                case "Gravebind":
                    return Kind.Gravebind;
                case "Stone Form":
                    return Kind.StoneForm;
                // GlacialField is skipped by Present; PlayGlacial is the entry point that draws
                // the field.
                case "Glacial Field":
                    return Kind.GlacialField;
                case "Mend":
                    return Kind.MendFriendly;
                case "Divine Light":
                    return Kind.DivineFriendly;
            }

            // Any name not matched above gets no presentation.
            return Kind.None;
        }

        /// <summary>
        /// The order of checks sets precedence. FrenzyClaws wins regardless of weapon. Next comes
        /// the Berserker check against the exact axe category string, then a case-sensitive
        /// substring test for "Hammer" or "Mace". For example, a Berserker with
        /// "WeaponWarriorTwoHandedHammer" fails the axe test but contains "Hammer", so it gets
        /// HammerImpact. A null category skips straight to PhysicalSlash.
        /// </summary>
        private static Kind WeaponSlashKind(SpecializationId specialization, string weaponCategory)
        {
            if (specialization == SpecializationId.FrenzyClaws)
                return Kind.ClawSlash;

            if (specialization == SpecializationId.Berserker && weaponCategory == "WeaponWarriorTwoHandedAxe")
                return Kind.HeavyAxeSlash;

            if (weaponCategory != null && (weaponCategory.Contains("Hammer") || weaponCategory.Contains("Mace")))
                return Kind.HammerImpact;

            return Kind.PhysicalSlash;
        }

        // Spawns the matching built VFX for a just-resolved skill. Server only.
        public static void Present(ScriptableSkill skill, Entity caster)
        {
            // Nothing is spawned off the server or without both a skill and a caster.
            if (skill == null || caster == null || !NetworkServer.active)
                return;

            // Non-player entities report SpecializationId.None, so every specialization test in
            // Describe takes its default branch for them.
            Player player = caster as Player;
            SpecializationId specialization = player != null ? player.specialization : SpecializationId.None;
            // Without equipment the weapon category is null, which WeaponSlashKind treats as a
            // plain physical slash.
            string weapon = caster.equipment != null ? caster.equipment.GetEquippedWeaponCategory() : null;
            Kind kind = Describe(skill.name, specialization, weapon);

            // These kinds are presented elsewhere or not at all.
            if (kind == Kind.None || kind == Kind.SmiteOnImpact || kind == Kind.GlacialField)
                return;

            // The friendly heal visuals come from a prefab field on the skill asset itself rather
            // than the catalog, so they are handled before the catalog load. Nothing is drawn when
            // IsHostileConversion reports that the heal was turned against the target. When there
            // is no target, the visual falls back to the caster.
            if (kind == Kind.MendFriendly)
            {
                if (PriestHolyStaffHealConversion.IsHostileConversion(caster, caster.target))
                    return;

                AcolyteMendSkill mend = skill as AcolyteMendSkill;
                if (mend != null)
                    WTSkillVfx.PlayOnBody(mend.friendlyPresentationVfx, caster, caster.target != null ? caster.target : caster, true, WTVfxAnchor.BodyCenter);
                return;
            }

            // Same handling as Mend, using the Divine Light skill's own friendly prefab.
            if (kind == Kind.DivineFriendly)
            {
                if (PriestHolyStaffHealConversion.IsHostileConversion(caster, caster.target))
                    return;

                PriestDivineLightSkill divine = skill as PriestDivineLightSkill;
                if (divine != null)
                    WTSkillVfx.PlayOnBody(divine.friendlyPresentationVfx, caster, caster.target != null ? caster.target : caster, true, WTVfxAnchor.BodyCenter);
                return;
            }

            // When an area visual owns this kind, the built-prefab presentation below is skipped
            // so the two are not doubled. SmiteOnTarget and Arcane Ward spawn here but still
            // return false, so they continue on.
            if (PresentArea(skill, caster, kind))
                return;

            // The catalog is fetched on every presentation; if it cannot be loaded, nothing
            // further is drawn.
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog == null)
                return;
            // Feet or body center according to AnchorFor; only the cases below that pass this
            // local use it.
            WTVfxAnchor anchor = AnchorFor(kind);

            // Melee kinds end here even when nothing was spawned, for a missing prefab or zero
            // collected victims, so the switch below never handles them.
            if (PresentMeleeHits(kind, skill, caster, player, catalog))
                return;

            // Kinds with no case here end with nothing drawn. This covers DraconicRoar, Gravebind
            // or StoneForm when PresentArea's spawn returned null.
            switch (kind)
            {
                case Kind.BatchB:
                    PresentBatchB(skill, caster, player, catalog);
                    break;
                case Kind.Whirlclaw:
                    WTSkillVfx.PlayGround(catalog.whirlclaw, caster, caster.transform.position, false, 0f);
                    break;
                case Kind.KillingFlurry:
                    PlayKillingFlurryPulse(caster);
                    break;
                case Kind.HolyInterrupt:
                    // Interrupt and lightning bursts play on the caster's current target at body
                    // center.
                    WTSkillVfx.PlayOnBody(catalog.interruptHoly, caster, caster.target, false, WTVfxAnchor.BodyCenter);
                    break;
                case Kind.BloodInterrupt:
                    WTSkillVfx.PlayOnBody(catalog.interruptBlood, caster, caster.target, false, WTVfxAnchor.BodyCenter);
                    break;
                case Kind.TauntImpact:
                    WTSkillVfx.PlayOnBody(catalog.tauntImpact, caster, caster, false, anchor);
                    break;
                case Kind.LightningImpact:
                    WTSkillVfx.PlayOnBody(catalog.lightningImpact, caster, caster.target, false, WTVfxAnchor.BodyCenter);
                    break;
                case Kind.BloodHit:
                    WTSkillVfx.PlayOnBody(catalog.bloodHit, caster, caster.target, false, WTVfxAnchor.BodyCenter);
                    break;
                case Kind.BatchAAuraGold:
                    // Blessing and Purify put the gold aura on the target when one is selected,
                    // otherwise on the caster.
                    WTSkillVfx.PlayOnBody(catalog.batchAAuraGold, caster, caster.target != null ? caster.target : caster, true, anchor);
                    break;
                case Kind.BatchAAuraRage:
                    WTSkillVfx.PlayOnBody(catalog.batchAAuraRage, caster, caster, true, anchor);
                    break;
                case Kind.BatchAAuraBulwark:
                    WTSkillVfx.PlayOnBody(catalog.batchAAuraBulwark, caster, caster, true, anchor);
                    break;
                case Kind.BatchAAuraBlood:
                    WTSkillVfx.PlayOnBody(catalog.batchAAuraBlood, caster, caster, true, anchor);
                    break;
                case Kind.BatchAGroupHoly:
                    WTSkillVfx.PlayGround(catalog.batchAGroupHoly, caster, caster.transform.position, false, 0f);
                    break;
                case Kind.BatchAGroupSteel:
                    WTSkillVfx.PlayGround(catalog.batchAGroupSteel, caster, caster.transform.position, false, 0f);
                    break;
                case Kind.BatchAGroupBlood:
                    WTSkillVfx.PlayGround(catalog.batchAGroupBlood, caster, caster.transform.position, false, 0f);
                    break;
                case Kind.BatchAWardHoly:
                    // Of the holy ward skills, only Divine Intervention goes onto a selected
                    // target; Mirror Bastion and Sacred Ward always use the caster.
                    WTSkillVfx.PlayOnBody(catalog.batchAWardHoly, caster, skill.name == "Divine Intervention" && caster.target != null ? caster.target : caster, true, anchor);
                    break;
                case Kind.BatchAWardArcane:
                    WTSkillVfx.PlayOnBody(catalog.batchAWardArcane, caster, caster, true, anchor);
                    break;
                case Kind.BatchAWardBlood:
                    // Only the Bloodmender variant of the blood ward is placed on a selected
                    // target; the other blood wards use the caster.
                    WTSkillVfx.PlayOnBody(catalog.batchAWardBlood, caster, skill.name == "Bloodmender Blood Ward" && caster.target != null ? caster.target : caster, true, anchor);
                    break;
                case Kind.BatchAHealBlood:
                    WTSkillVfx.PlayOnBody(catalog.batchAHealBlood, caster, caster, true, anchor);
                    break;
                case Kind.BatchASpeedBuff:
                    WTSkillVfx.PlayOnBody(catalog.batchASpeedBuff, caster, caster, true, anchor);
                    break;
                case Kind.BatchAStanceFlame:
                    WTSkillVfx.PlayOnBody(catalog.batchAStanceFlame, caster, caster, true, anchor);
                    break;
                case Kind.BatchAStanceFrost:
                    WTSkillVfx.PlayOnBody(catalog.batchAStanceFrost, caster, caster, true, anchor);
                    break;
                case Kind.BatchAStanceStorm:
                    WTSkillVfx.PlayOnBody(catalog.batchAStanceStorm, caster, caster, true, anchor);
                    break;
                case Kind.BatchAStaticNova:
                    WTSkillVfx.PlayGround(catalog.batchAStaticNova, caster, caster.transform.position, false, 0f);
                    break;
                case Kind.BatchAMarkBlood:
                    // Marks are placed on the target at the Feet anchor that AnchorFor gives these
                    // kinds.
                    WTSkillVfx.PlayOnBody(catalog.batchAMarkBlood, caster, caster.target, true, anchor);
                    break;
                case Kind.BatchAMarkSteel:
                    WTSkillVfx.PlayOnBody(catalog.batchAMarkSteel, caster, caster.target, true, anchor);
                    break;
                case Kind.BatchAInterruptArcane:
                    WTSkillVfx.PlayOnBody(catalog.batchAInterruptArcane, caster, caster.target, false, WTVfxAnchor.BodyCenter);
                    break;
                case Kind.BatchAInterruptSteel:
                    WTSkillVfx.PlayOnBody(catalog.batchAInterruptSteel, caster, caster.target, false, WTVfxAnchor.BodyCenter);
                    break;
                case Kind.BatchAOverdrive:
                    // The overdrive aura follows the caster's current elemental stance. With no
                    // recognized stance, SelectBatchAStance falls back to the arcane ward prefab.
                    WTSkillVfx.PlayOnBody(SelectBatchAStance(catalog, player), caster, caster, true, anchor);
                    break;
                case Kind.BuffSelf:
                    WTSkillVfx.PlayOnBody(catalog.buff, caster, caster, true, WTVfxAnchor.BodyCenter);
                    break;
                case Kind.BuffTarget:
                    WTSkillVfx.PlayOnBody(catalog.buff, caster, caster.target != null ? caster.target : caster, true, WTVfxAnchor.BodyCenter);
                    break;
                case Kind.RadiantBurst:
                    // Ground bursts centred on the caster, with explicit scales: 2.5 for Radiant
                    // Burst and 4 for Ward Pulse.
                    WTSkillVfx.PlayGround(catalog.radiantBurst, caster, caster.transform.position, false, 2.5f);
                    break;
                case Kind.WardPulse:
                    // Reached only when PresentArea's gold pulse spawn returned null.
                    WTSkillVfx.PlayGround(catalog.wardPulse, caster, caster.transform.position, false, 4f);
                    break;
                case Kind.Shockwave:
                    // Shockwave and Fire Wave are spawned at the caster, facing its flattened
                    // forward, with scales 2 and 1.
                    PlayForward(catalog.stoneShockwave, caster, 2f);
                    break;
                case Kind.FireWave:
                    // Reached only when the skill is not a MageFireWaveSkill or the cone area
                    // failed to spawn.
                    PlayForward(catalog.fireWave, caster, 1f);
                    break;
                case Kind.SmiteOnTarget:
                    WTSkillVfx.PlayOnBody(catalog.mirrorBurst, caster, caster.target, false, WTVfxAnchor.BodyCenter);
                    break;
            }
        }

        /// <summary>
        /// Plays the dash VFX of a movement skill between its start and end positions.
        /// </summary>
        public static void PlayMovement(string skillName, Entity caster, Vector3 start, Vector3 end)
        {
            // The dash prefab is picked by name. Pounce and Rending Dash get the claw dash,
            // Sanguine Rush the blood dash, and Sidestep and Backstep the shadow dash. Every other
            // name, null included, gets the steel dash.
            if (caster == null || !NetworkServer.active)
                return;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog == null)
                return;
            GameObject dash = skillName == "Pounce" || skillName == "Rending Dash"
                ? catalog.dashClaw
                : skillName == "Sanguine Rush"
                    ? catalog.batchBDashBlood
                    : skillName == "Sidestep" || skillName == "Backstep"
                        ? catalog.batchBDashShadow
                        : catalog.dashSteel;
            WTSkillVfx.PlayDash(dash, caster, start, end);
        }

        /// <summary>
        /// Two independent ground effects: the blink-out at the start position and the blink-in at
        /// the end position.
        /// </summary>
        public static void PlayTeleport(string skillName, Entity caster, Vector3 start, Vector3 end)
        {
            if (caster == null || !NetworkServer.active)
                return;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog == null)
                return;
            WTSkillVfx.PlayGround(catalog.batchBBlinkOut, caster, start, false, 0f);
            WTSkillVfx.PlayGround(catalog.batchBBlinkIn, caster, end, false, 0f);
        }

        /// <summary>
        /// The arrow impact plays on the target at body center. Nothing is drawn without both
        /// entities or a loaded catalog.
        /// </summary>
        public static void PlayPiercingHit(Entity caster, Entity target)
        {
            if (caster == null || target == null || !NetworkServer.active)
                return;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog != null)
                WTSkillVfx.PlayOnBody(catalog.batchBArrowImpact, caster, target, false, WTVfxAnchor.BodyCenter);
        }

        /// <summary>
        /// The holy heal plays at the target's feet.
        /// </summary>
        public static void PlayHolyHeal(Entity caster, Entity target)
        {
            if (caster == null || target == null || !NetworkServer.active)
                return;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog != null)
                WTSkillVfx.PlayOnBody(catalog.batchBHealHoly, caster, target, false, WTVfxAnchor.Feet);
        }

        /// <summary>
        /// A hostile Prayer hit reuses the smite impact prefab on the target's body center.
        /// </summary>
        public static void PlayPrayerHostileHit(Entity caster, Entity target)
        {
            if (caster == null || target == null || !NetworkServer.active)
                return;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog != null)
                WTSkillVfx.PlayOnBody(catalog.smiteImpact, caster, target, false, WTVfxAnchor.BodyCenter);
        }

        /// <summary>
        /// The blood heal uses the same prefab as the BatchAHealBlood aura, placed on the given
        /// target at the feet.
        /// </summary>
        public static void PlayBloodHeal(Entity caster, Entity target)
        {
            if (caster == null || target == null || !NetworkServer.active)
                return;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog != null)
                WTSkillVfx.PlayOnBody(catalog.batchAHealBlood, caster, target, false, WTVfxAnchor.Feet);
        }

        /// <summary>
        /// Uses the blood hit prefab when the catalog has one, otherwise the steel impact.
        /// </summary>
        public static void PlayBloodHostileHit(Entity caster, Entity target)
        {
            if (caster == null || target == null || !NetworkServer.active)
                return;

            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog != null)
                WTSkillVfx.PlayOnBody(catalog.bloodHit != null ? catalog.bloodHit : catalog.steelImpact, caster, target, false, WTVfxAnchor.BodyCenter);
        }

        /// <summary>
        /// Returns true only when the catalog, its effigy pulse prefab and the spawned object are
        /// all non-null, so the caller can tell whether a pulse actually appeared.
        /// </summary>
        public static bool PlayEffigyPulse(Entity caster, Vector3 position)
        {
            if (caster == null || !NetworkServer.active)
                return false;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            return catalog != null && catalog.batchBEffigyPulse != null && WTSkillVfx.PlayGround(catalog.batchBEffigyPulse, caster, position, false, 0f) != null;
        }

        /// <summary>
        /// Per-name presentation for BatchB skills. Many names break without spawning anything.
        /// Prayer is suppressed when its heal was converted to a hostile hit.
        /// </summary>
        private static void PresentBatchB(ScriptableSkill skill, Entity caster, Player player, WTAlphaBuiltVfxCatalog catalog)
        {
            switch (skill.name)
            {
                case "Effigy":
                case "Effigy of Salvation":
                    break;
                case "Prayer":
                case "Radiant Prayer":
                    if (PriestHolyStaffHealConversion.IsHostileConversion(caster, caster.target))
                        break;
                    WTSkillVfx.PlayGround(catalog.batchAGroupHoly, caster, caster.transform.position, false, 0f);
                    break;
                case "Sanctuary":
                    WTSkillVfx.PlayGround(catalog.batchBSanctuaryField, caster, caster.transform.position, false, 0f);
                    break;
                case "Sigil Step":
                    break;
                case "Blood Plague":
                case "Sanguine Ground":
                    break;
                case "Blood Link":
                    WTSkillVfx.PlayGround(catalog.batchAGroupBlood, caster, caster.transform.position, false, 0f);
                    break;
                case "Coagulate":
                    // SelfPreservation mode shows a blood ward on the caster. Otherwise, a blood
                    // heal appears on the target only when one exists and WTPvPRules.MaySupport
                    // allows it; in any other case nothing is drawn.
                    if (skill is BloodmenderAbilitySkill bleeding && bleeding.mode == BloodmenderAbilityMode.SelfPreservation)
                        WTSkillVfx.PlayOnBody(catalog.batchAWardBlood, caster, caster, true, WTVfxAnchor.Feet);
                    else if (caster.target != null && WTPvPRules.MaySupport(caster, caster.target))
                        WTSkillVfx.PlayOnBody(catalog.batchAHealBlood, caster, caster.target, false, WTVfxAnchor.Feet);
                    break;
                case "Essence Purge":
                    break;
                case "Lifebloom":
                    WTSkillVfx.PlayGround(catalog.batchAGroupBlood, caster, caster.transform.position, false, 0f);
                    break;
                case "Vein Step":
                    break;
                case "Cover":
                    // Cover shows the bulwark aura on the selected target, or on the caster when
                    // none is selected.
                    WTSkillVfx.PlayOnBody(catalog.batchAAuraBulwark, caster, caster.target != null ? caster.target : caster, true, WTVfxAnchor.Feet);
                    break;
                case "Blink":
                    break;
                case "Icicle Shower":
                case "Thunderstorm":
                    break;
                case "Caltrops":
                    break;
                case "Blinding Powder":
                    WTSkillVfx.PlayGround(catalog.batchBBlindingPowder, caster, caster.transform.position, false, 0f);
                    break;
                case "Powder Charge":
                    break;
                case "Sidestep":
                    break;
                case "Blood Scent":
                    WTSkillVfx.PlayOnBody(catalog.batchAAuraBlood, caster, caster, true, WTVfxAnchor.Feet);
                    break;
                case "Slip Away":
                    WTSkillVfx.PlayOnBody(catalog.batchAAuraBulwark, caster, caster, true, WTVfxAnchor.Feet);
                    break;
                case "Arrow Rain":
                case "Piercing Shot":
                    break;
                case "Backstep":
                    break;
                case "Snare Trap":
                case "Shrapnel Bolt":
                case "Storm of Arrows":
                    break;
                case "Vital Infusion":
                    break;
            }
        }

        /// <summary>
        /// One ground pulse at the caster's current position.
        /// </summary>
        public static void PlayKillingFlurryPulse(Entity caster)
        {
            if (caster == null || !NetworkServer.active)
                return;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog != null)
                WTSkillVfx.PlayGround(catalog.killingFlurry, caster, caster.transform.position, false, 0f);
        }

        /// <summary>
        /// Only the target is required. The projectile holy impact is preferred, with the smite
        /// impact as fallback, placed at the target's position at SmiteGroundScale (1.35).
        /// </summary>
        public static void PlaySmiteImpact(Entity caster, Entity target)
        {
            if (!NetworkServer.active)
                return;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog == null)
                return;
            if (target == null)
                return;
            WTSkillVfx.PlayGround(catalog.projectileHolyImpact != null ? catalog.projectileHolyImpact : catalog.smiteImpact, caster, target.transform.position, false, SmiteGroundScale);
        }

        /// <summary>
        /// Drops the vertical part of the caster's facing so cone visuals lie flat. If that leaves
        /// a near-zero vector (squared length under 0.0001, length under 0.01), world forward is
        /// used, which keeps LookRotation off a zero vector. For example, a facing of (0,1,0)
        /// flattens to zero and becomes (0,0,1).
        /// </summary>
        private static Quaternion FlatFacing(Entity caster)
        {
            Vector3 forward = caster.transform.forward;
            forward.y = 0.0f;
            if (forward.sqrMagnitude < 0.0001f)
                forward = Vector3.forward;
            return Quaternion.LookRotation(forward.normalized, Vector3.up);
        }

        /// <summary>
        /// Returns the level of the first learned skill whose name matches, raised to at least 1. A
        /// missing caster, a missing skill list or no match all give 1. For example, a stored level
        /// of 0 yields 1.
        /// </summary>
        private static int SkillLevel(Entity caster, string skillName)
        {
            if (caster == null || caster.skills == null)
                return 1;
            for (int i = 0; i < caster.skills.skills.Count; i++)
            {
                if (caster.skills.skills[i].name == skillName)
                    return Mathf.Max(1, caster.skills.skills[i].level);
            }
            return 1;
        }

        // Resolve-time area/bubble presentation. Returns true when one owns this skill, so
        // its built-prefab presentation is skipped and is never doubled.
        private static bool PresentArea(ScriptableSkill skill, Entity caster, Kind kind)
        {
            // Off the server or without a caster, nothing is claimed, so Present continues to the
            // prefab path.
            if (!NetworkServer.active || caster == null)
                return false;
            Vector3 at = caster.transform.position;

            switch (kind)
            {
                case Kind.WardPulse:
                    WardKeeperAbilitySkill ward = skill as WardKeeperAbilitySkill;
                    // The radius comes from the WardKeeper skill asset, or defaults to 8 for any
                    // other skill type.
                    float wardRadius = ward != null ? ward.radius : 8f;
                    return WTAreaVfx.Spawn(WTAreaStyle.PulseGold, caster, at, wardRadius) != null;

                case Kind.FireWave:
                    MageFireWaveSkill fire = skill as MageFireWaveSkill;
                    if (fire == null)
                        return false;
                    // minimumFacingDot is the cosine of the cone's half angle; the clamp keeps
                    // Acos in its valid domain. For example, a dot of 0.5 gives acos of 60°,
                    // passed as a 120° full cone.
                    float halfAngle = Mathf.Acos(Mathf.Clamp(fire.minimumFacingDot, -1f, 1f)) * Mathf.Rad2Deg;
                    return WTAreaVfx.Spawn(WTAreaStyle.ConeFire, caster, at, fire.radius, FlatFacing(caster), 0f, null, halfAngle * 2f) != null;

                case Kind.DraconicRoar:
                    DraconicRoarSkill roar = skill as DraconicRoarSkill;
                    // Defaults of range 8 and half angle 70 apply when the skill is not a
                    // DraconicRoarSkill, giving a 140° cone.
                    float roarRange = roar != null ? roar.range : 8f;
                    float roarHalf = roar != null ? roar.halfAngle : 70f;
                    return WTAreaVfx.Spawn(WTAreaStyle.ConeDragon, caster, at, roarRange, FlatFacing(caster), 0f, null, roarHalf * 2f) != null;

                case Kind.Gravebind:
                    // Gravebind needs a target. The bind spawns at the target's body center with
                    // radius 1.25 and 5 seconds, and also receives the target itself. Without a
                    // target, PresentArea returns false and the switch in Present has no case for
                    // this kind.
                    Entity anchor = caster.target;
                    if (anchor == null)
                        return false;
                    return WTAreaVfx.Spawn(WTAreaStyle.BindDark, caster, WTSkillVfx.BodyCenter(anchor), 1.25f, null, 5f, anchor) != null;

                case Kind.StoneForm:
                    float stoneSeconds;
                    BuffSkill stoneBuff = skill as BuffSkill;
                    // The stone bubble lasts the buff time at the caster's level for this skill,
                    // or 8 seconds if the skill is not a BuffSkill.
                    stoneSeconds = stoneBuff != null ? stoneBuff.buffTime.Get(SkillLevel(caster, skill.name)) : 8f;
                    return WTAreaVfx.Spawn(WTAreaStyle.BubbleStone, caster, WTSkillVfx.BodyCenter(caster), 1.2f, null, stoneSeconds, caster) != null;

                case Kind.SmiteOnTarget:
                    // The holy pulse at the target is extra: returning false lets Present also
                    // play the mirrorBurst prefab.
                    if (caster.target != null)
                        WTAreaVfx.Spawn(WTAreaStyle.PulseHoly, caster, caster.target.transform.position, 2.2f);
                    return false;

                case Kind.BatchAWardArcane:
                    // Only Arcane Ward among the arcane ward kinds gets a bubble, lasting its buff
                    // time at the caster's skill level. It returns false, so the arcane ward
                    // prefab also plays.
                    if (skill.name == "Arcane Ward")
                    {
                        BuffSkill arcane = skill as BuffSkill;
                        if (arcane != null)
                            WTAreaVfx.Spawn(WTAreaStyle.BubbleArcane, caster, WTSkillVfx.BodyCenter(caster), 1.2f, null, arcane.buffTime.Get(SkillLevel(caster, skill.name)), caster);
                    }
                    return false;
            }

            return false;
        }

        // Spawns a frost field area when a radius and duration are given; otherwise,
        // or if that fails, falls back to the built ground prefab.
        public static GameObject PlayGlacial(Entity caster, Vector3 point, float radius = 0f, float seconds = 0f)
        {
            // The timed frost area is used only when both radius and seconds are positive and the
            // spawn succeeds. Otherwise the built frost field prefab is used, or glacialField when
            // that is missing. Returns the spawned object, or null.
            if (!NetworkServer.active)
                return null;
            if (radius > 0f && seconds > 0f)
            {
                GameObject field = WTAreaVfx.Spawn(WTAreaStyle.FieldFrost, caster, point, radius, null, seconds);
                if (field != null)
                    return field;
            }

            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog == null)
                return null;
            return WTSkillVfx.PlayGround(catalog.batchBFrostField != null ? catalog.batchBFrostField : catalog.glacialField, caster, point, true, 0f);
        }

        /// <summary>
        /// Flattens facing the same way as FlatFacing, then spawns the prefab at the caster's
        /// position with that rotation and the given scale.
        /// </summary>
        private static void PlayForward(GameObject prefab, Entity caster, float scale)
        {
            Vector3 forward = caster.transform.forward;
            forward.y = 0.0f;
            if (forward.sqrMagnitude < 0.0001f)
                forward = Vector3.forward;
            Quaternion rotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
            WTSkillVfx.Play(prefab, caster, null, caster.transform.position, rotation, false, false, scale, false, false);
        }

        /// <summary>
        /// One list shared by every PresentMeleeHits call rather than allocated per call, with
        /// initial capacity 6. It is handed to WTMeleeHitFeedback.Collect each time.
        /// </summary>
        private static readonly List<Entity> MeleeVictims = new List<Entity>(6);

        /// <summary>
        /// Chooses a hit prefab for melee kinds and returns false for everything else, so Present
        /// goes on to its switch. Blood kinds prefer the blood hit and fall back to steel impact.
        /// Slash, claw, finisher, steel and execution kinds use steel impact, and hammers use the
        /// slam.
        /// </summary>
        private static bool PresentMeleeHits(Kind kind, ScriptableSkill skill, Entity caster, Player player, WTAlphaBuiltVfxCatalog catalog)
        {
            GameObject prefab;
            float scale = 0f;
            switch (kind)
            {
                case Kind.BloodSlash:
                case Kind.BatchABloodHit:
                    prefab = catalog.bloodHit != null ? catalog.bloodHit : catalog.steelImpact;
                    break;
                case Kind.PhysicalSlash:
                case Kind.HeavyAxeSlash:
                case Kind.ClawSlash:
                case Kind.Finisher:
                case Kind.SteelImpact:
                case Kind.BatchAExecutionTarget:
                    prefab = catalog.steelImpact;
                    break;
                case Kind.HammerImpact:
                    prefab = catalog.hammerSlam;
                    break;
                case Kind.StanceSlash:
                    prefab = StanceHitPrefab(player, catalog, out scale);
                    break;
                default:
                    return false;
            }

            // A missing prefab still returns true, so Present draws nothing else for this melee
            // kind.
            if (prefab == null)
                return true;

            List<Entity> victims = MeleeVictims;
            // Collect's count decides whether anything was struck; zero also ends presentation.
            if (WTMeleeHitFeedback.Collect(skill, caster, victims) == 0)
                return true;

            for (int i = 0; i < victims.Count; i++)
            {
                Entity victim = victims[i];
                if (victim == null)
                    continue;
                // Only StanceSlash sets a positive scale. Its burst spawns at each victim's body
                // center with that fixed scale and no rotation; other kinds use PlayOnBody.
                if (scale > 0f)
                    WTSkillVfx.Play(prefab, caster, null, WTSkillVfx.AnchorPoint(victim, WTVfxAnchor.BodyCenter), Quaternion.identity, false, false, scale, false, false);
                else
                    WTSkillVfx.PlayOnBody(prefab, caster, victim, false, WTVfxAnchor.BodyCenter);
            }

            return true;
        }

        /// <summary>
        /// Storm stance gives the lightning impact at scale 0.4. Every other stance reading, none
        /// included, gives the arcane interrupt burst at scale 0.3.
        /// </summary>
        private static GameObject StanceHitPrefab(Player player, WTAlphaBuiltVfxCatalog catalog, out float scale)
        {
            if (WTBattlemageStanceVfxSet.ReadStance(player) == BattlemageElementalStance.Storm)
            {
                scale = 0.4f;
                return catalog.lightningImpact;
            }
            scale = 0.3f;
            return catalog.batchAInterruptArcane;
        }

        // Shows the stance burst on a struck enemy.
        public static void PlayStanceHit(Entity caster, Player player, Entity victim)
        {
            // Draws one stance burst on a single struck victim, using the same prefab and scale
            // choice as StanceSlash melee hits.
            if (caster == null || victim == null || !NetworkServer.active)
                return;
            WTAlphaBuiltVfxCatalog catalog = WTAlphaBuiltVfxCatalog.Load();
            if (catalog == null)
                return;
            float scale;
            WTSkillVfx.Play(StanceHitPrefab(player, catalog, out scale), caster, null, WTSkillVfx.AnchorPoint(victim, WTVfxAnchor.BodyCenter), Quaternion.identity, false, false, scale, false, false);
        }

        /// <summary>
        /// Maps the current Battlemage stance to its matching stance aura prefab, falling back to
        /// the arcane ward prefab for any other reading.
        /// </summary>
        private static GameObject SelectBatchAStance(WTAlphaBuiltVfxCatalog catalog, Player player)
        {
            switch (WTBattlemageStanceVfxSet.ReadStance(player))
            {
                case BattlemageElementalStance.Flame:
                    return catalog.batchAStanceFlame;
                case BattlemageElementalStance.Frost:
                    return catalog.batchAStanceFrost;
                case BattlemageElementalStance.Storm:
                    return catalog.batchAStanceStorm;
                default:
                    return catalog.batchAWardArcane;
            }
        }
    }
}
