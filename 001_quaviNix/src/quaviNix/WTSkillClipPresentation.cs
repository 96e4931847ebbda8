/*
 * Static entry points resolve a skill name to a Mapping, and then find or add a presenter on the
 * Animator's GameObject to start one of three playback modes. Specialization and weapon overrides
 * are checked first and the static table second. Timed clips are sped up or slowed to fit a
 * duration taken from the cast, the mapping and sometimes the weapon's attack interval. Charged
 * bow shots run draw, held-aim and release phases, and the release is triggered by the Skills
 * cast-finished event; the hellstep sequence swaps three clips at fixed times. LateUpdate does all
 * per-frame work: weight fades, phase swaps, the backstep hop on the model root, and ending
 * playback. The graph is built lazily and rebuilt when the Animator's controller changes, which
 * ends any play in progress.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Events;
using UnityEngine.Playables;

namespace quaviNix
{
    // Plays a Humanoid clip over the hero model when a mapped combat skill fires.
    //
    // It owns its OWN PlayableGraph: AnimatorControllerPlayable -> LayerMixerPlayable
    // -> AnimationPlayableOutput. The skill clip sits on the last mixer input
    // (override, not additive), so it fades in over locomotion and then hands back.
    //
    // Spec-separate skills alias the SAME Humanoid clips; only the label and the
    // duration differ, so two specs can play one clip and still be two skills.
    [DisallowMultipleComponent]
    public sealed class WTSkillClipPresentation : MonoBehaviour
    {
        /// <summary>
        /// Fade times in seconds for a full weight change. Each frame the weight moves by deltaTime
        /// divided by one of these, so fading in takes about 0.06 s and fading out about 0.10 s.
        /// </summary>
        private const float FadeIn = 0.06f;
        /// <summary>
        /// Also sets where the fade-out starts: playDuration minus 0.10 s, so the weight reaches
        /// zero at about the end of playDuration.
        /// </summary>
        private const float FadeOut = 0.10f;
        /// <summary>
        /// Read as a fraction of clip length when Magic mappings align a clip, so that its 70%
        /// point lands on the cast end. Elsewhere it is read as seconds: the fixed backstep
        /// duration, the duration PlayBackstep passes, and the duration of some Instant entries.
        /// </summary>
        private const float CastReleaseNormalized = 0.7f;
        /// <summary>
        /// Used in three ways: as the share of the release clip shown inside the cast window, as
        /// the minimum cast length in BowChargeWindows, and as the seconds TickBowCharge waits for
        /// FinishCast after casting stops.
        /// </summary>
        private const float BowReleaseNormalized = 0.2f;
        private const string GraphName = "WTSkillClip";
        /// <summary>
        /// Used mostly as seconds: the duration of many Instant and ClawPair entries, the Magic and
        /// Swing instantDuration, and PlayMapping's fallback when a duration comes out under 0.08
        /// s.
        /// </summary>
        public const float SnareThrowReleaseNormalized = 0.45f;
        /// <summary>
        /// Keyed by skill asset name with the default ordinal comparer, so lookups are exact and
        /// case-sensitive. The table is static and shared by every presenter. TrySpecOverride is
        /// checked first, so Mend, Prayer, Smite, Radiant Burst and Blessing can be replaced for
        /// some specializations.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Mapping> Maps = new System.Collections.Generic.Dictionary<string, Mapping>
        {
            { "Smite", Magic(WTSkillClipId.Magic12) },
            { "Holy Spark", Magic(WTSkillClipId.Magic12) },
            { "Mend", Magic(WTSkillClipId.Magic4) },
            { "Prayer", Magic(WTSkillClipId.Magic4) },
            { "Divine Light", Magic(WTSkillClipId.MagicAttack12) },
            { "Blessing (Acolyte)", Instant(WTSkillClipId.Magic4, 0.60f) },
            { "Sacred Ward", Magic(WTSkillClipId.MagicAttack12) },
            { "Purify", Magic(WTSkillClipId.MagicAttack12) },
            { "Godsend", Instant(WTSkillClipId.Magic4, 0.60f) },
            { "Divine Intervention", Instant(WTSkillClipId.Magic4, CastReleaseNormalized) },
            { "Effigy", Magic(WTSkillClipId.MagicAttack12) },
            { "Radiant Prayer", Magic(WTSkillClipId.Magic14) },
            { "Firebolt", Magic(WTSkillClipId.MagicAttack12) },
            { "Ice Bolt", Magic(WTSkillClipId.MagicAttack12) },
            { "Searing Lance", Magic(WTSkillClipId.MagicAttack12) },
            { "Thunderstorm", Magic(WTSkillClipId.Magic2) },
            { "Icicle Shower", Magic(WTSkillClipId.Magic2) },
            { "Arrow Rain", Instant(WTSkillClipId.BowCFast, 0.90f, true) },
            { "Storm of Arrows", Instant(WTSkillClipId.BowCFast, 1.00f, true) },
            { "Titan Arrow", BowCharge() },
            { "Aimed Shot", BowCharge() },
            { "Disrupting Shot", SharedFastBow() },
            { "Snare Trap", ItemThrow() },
            { "Quick Shot", FastBow() },
            { "Multi-Shot", FastBow() },
            { "Normal Attack (Scout)", NormalAttackBow() },
            { "Backstep", BackstepJump() },
            { "Overhead Smash", Instant(WTSkillClipId.Overhead, CastReleaseNormalized) },
            { "Savage Blow", Instant(WTSkillClipId.BersSavage, 0.55f) },
            { "Crescent Cleave", Instant(WTSkillClipId.CrescentCleave, 0.60f) },
            { "Blood Rush", Instant(WTSkillClipId.TwoHandDash1, 0.80f) },
            { "Crimson Cleave", Instant(WTSkillClipId.CrescentCleave, 0.60f) },
            { "Blood Sweep", Instant(WTSkillClipId.CrescentCleave, 0.55f) },
            { "Sweeping Guard", Instant(WTSkillClipId.Sweep, 0.55f) },
            { "Arcane Sweep", Instant(WTSkillClipId.Sweep, 0.50f) },
            { "Arcane Slash", Instant(WTSkillClipId.Sweep, SnareThrowReleaseNormalized) },
            { "Elemental Thrust", Instant(WTSkillClipId.OneHandAttackA4, SnareThrowReleaseNormalized) },
            { "Elemental Shock", Instant(WTSkillClipId.OneHandAttackA4, SnareThrowReleaseNormalized) },
            { "Lifebloom", Magic(WTSkillClipId.Magic4) },
            { "Vital Infusion", Magic(WTSkillClipId.Magic4) },
            { "Shield Crush", Instant(WTSkillClipId.Sweep, 0.55f) },
            { "Shield Bash", Instant(WTSkillClipId.ShieldBash, 0.55f) },
            { "Quick Cut", Instant(WTSkillClipId.OneHandAttackA4, SnareThrowReleaseNormalized) },
            { "Raking Sweep", Instant(WTSkillClipId.Sweep, 0.55f) },
            { "Twin Slash", ClawPair(SnareThrowReleaseNormalized) },
            { "Rake Through", ClawPair(0.50f) },
            { "Hammer Seal", Instant(WTSkillClipId.Sweep, 0.55f) },
            { "Hammering Blood", Instant(WTSkillClipId.BersSavage, 0.55f) },
            { "Bloodlash", Instant(WTSkillClipId.OneHandAttackA4, SnareThrowReleaseNormalized) },
            { "Blood Mend", Magic(WTSkillClipId.Magic4) },
            { "Blink", Magic(WTSkillClipId.Magic12) },
            { "Provoke", Instant(WTSkillClipId.Magic4, SnareThrowReleaseNormalized) },
            { "Guard Charge", Instant(WTSkillClipId.OneHandAttackA4, 0.55f) },
            { "Counterstrike", Instant(WTSkillClipId.Counterstrike, SnareThrowReleaseNormalized) },
            { "Shield Toss", Instant(WTSkillClipId.ShieldTossLeft, 0.55f) },
            { "Skullbreaker", Instant(WTSkillClipId.BersSavage, 0.55f) },
            { "Crippling Blow", Instant(WTSkillClipId.CripplingBlow, 0.55f) },
            { "Shockwave", Instant(WTSkillClipId.Overhead, CastReleaseNormalized) },
            { "Throat Jab", Instant(WTSkillClipId.OneHandAttackA4, SnareThrowReleaseNormalized) },
            { "Low Slash", Instant(WTSkillClipId.OneHandAttackA4, SnareThrowReleaseNormalized) },
            { "Precision Strike", Instant(WTSkillClipId.OneHandAttackA4, SnareThrowReleaseNormalized) },
            { "Riposte", Instant(WTSkillClipId.Counterstrike, SnareThrowReleaseNormalized) },
            { "Caltrops", ItemThrow() },
            { "Powder Charge", ItemThrow() },
            { "Throat Rip", ClawPair(SnareThrowReleaseNormalized) },
            { "Savage Rend", ClawPair(SnareThrowReleaseNormalized) },
            { "Pounce", Instant(WTSkillClipId.OneHandAttackA4, SnareThrowReleaseNormalized) },
            { "Runic Ward", Instant(WTSkillClipId.Defensive15, 0.55f) },
            { "Rebuke", Instant(WTSkillClipId.Counterstrike, 0.50f) },
            { "Ward Pulse", Magic(WTSkillClipId.Magic4) },
            { "Mirror Burst", Magic(WTSkillClipId.Magic2) },
            { "Bloodbound Blood Rebuke", Instant(WTSkillClipId.CripplingBlow, 0.55f) },
            { "Blood Plague", Magic(WTSkillClipId.Magic4) },
            { "Bloodburst", Magic(WTSkillClipId.MagicAttack12) },
            { "Sanguine Brand", Magic(WTSkillClipId.MagicAttack12) },
            { "Arc Lightning", Magic(WTSkillClipId.MagicAttack12) },
            { "Glacial Field", Magic(WTSkillClipId.Magic3) },
            { "Radiant Burst", Magic(WTSkillClipId.Magic14) },
            { "Silence", Magic(WTSkillClipId.MagicAttack12) },
            { "Effigy of Salvation", Magic(WTSkillClipId.MagicAttack12) },
            { "Feint", Instant(WTSkillClipId.Defensive15, 0.55f) },
            { "Unyielding", Instant(WTSkillClipId.Defensive15, 0.55f) },
            { "Camouflage", Instant(WTSkillClipId.Defensive15, 0.55f) },
            { "Mana Shield", Instant(WTSkillClipId.Magic6, SnareThrowReleaseNormalized) },
            { "Arcane Ward", Instant(WTSkillClipId.Magic6, SnareThrowReleaseNormalized) },
            { "Hellstep", HellstepRoute() },
        };

        /// <summary>
        /// The graph's output writes to this Animator, and a change in its controller is what
        /// triggers a graph rebuild.
        /// </summary>
        private Animator animator;
        /// <summary>
        /// Supplies clips by id, the upper-body mask and the bow draw, aim and release clips. It is
        /// loaded in OnEnable and loaded again lazily in EnsureReady if still missing.
        /// </summary>
        private WTSkillClipCatalog catalog;
        /// <summary>
        /// Valid only between RebuildGraph and DestroyGraph; each play path goes through
        /// EnsureReady before touching playables.
        /// </summary>
        private PlayableGraph graph;
        /// <summary>
        /// Has two inputs: input 0 is the controller at weight 1, and input 1 is the current skill
        /// clip, whose weight follows overlayWeight.
        /// </summary>
        private AnimationLayerMixerPlayable mixer;
        private AnimatorControllerPlayable controllerPlayable;
        /// <summary>
        /// Replaced on every ConnectClip, which destroys the previous one. It becomes invalid when
        /// the graph is destroyed.
        /// </summary>
        private AnimationClipPlayable clipPlayable;
        /// <summary>
        /// The controller the graph was built from. If the Animator gets a different one, the graph
        /// is rebuilt: in LateUpdate only while nothing plays, and in EnsureReady at the start of a
        /// play.
        /// </summary>
        private RuntimeAnimatorController boundController;
        private AvatarMask fullBodyMask;
        /// <summary>
        /// Weight of mixer input 1, kept in 0..1 by MoveTowards. Playback ends only after it is
        /// back near zero.
        /// </summary>
        private float overlayWeight;
        /// <summary>
        /// Seconds the overlay lasts, including its fade-out tail. playElapsed advances only while
        /// playing, and for bow shots only while the cast is alive or the release is committed.
        /// </summary>
        private float playDuration;
        private float playElapsed;
        private bool playing;
        private bool graphCreated;
        /// <summary>
        /// Chooses whether input 1 uses the upper-body mask. It is reset from current movement at
        /// each play start and during a play only ever goes from false to true.
        /// </summary>
        private bool latchedUpperBody;
        /// <summary>
        /// Set for backstep and hellstep so that RefreshMovingOverlay keeps the full-body mask even
        /// when the player moves.
        /// </summary>
        private bool lockFullBody;
        /// <summary>
        /// Flips on every claw-pair play, across all claw-pair skills on this presenter, so
        /// consecutive hits alternate ClawA1 and ClawA2.
        /// </summary>
        private bool clawPairSecond;
        /// <summary>
        /// The next staff swing, from 0 to 2, advanced modulo 3 after each mage-staff normal
        /// attack.
        /// </summary>
        private int mageStaffCycleIndex;
        /// <summary>
        /// Backstep hop state: the model root being offset and its local position before the hop,
        /// which ClearBackstepVisual restores.
        /// </summary>
        private bool trackBackstep;
        private Transform backstepVisual;
        private Vector3 backstepVisualHome;
        private bool hellstepSequence;
        /// <summary>
        /// Goes 0 (step), 1 (stride held) and 2 (plant) as TickHellstepSequence passes its time
        /// marks.
        /// </summary>
        private int hellstepPhase;
        private AnimationClip lastClip;
        /// <summary>
        /// True for the whole charged-shot playback. While it is set, LateUpdate hands each frame
        /// to TickBowCharge instead of the timed-clip path.
        /// </summary>
        private bool bowCharging;
        /// <summary>
        /// Set by the cast-finished event. Once set, the shot plays out even after the player
        /// leaves the casting state.
        /// </summary>
        private bool bowReleaseCommitted;
        /// <summary>
        /// Seconds after the charge starts at which the draw ends; bowReleaseStart is when the
        /// release begins. Both come from BowChargeWindows.
        /// </summary>
        private float bowDrawEnd;
        /// <summary>
        /// Seconds spent waiting for FinishCast after casting stopped. It resets whenever casting
        /// is seen or the release commits.
        /// </summary>
        private float castLostFor;
        /// <summary>
        /// Kept so the listener can later be removed from the same Skills component.
        /// </summary>
        private Skills watchedSkills;
        private float bowReleaseStart;
        private float bowCastDuration;
        /// <summary>
        /// Playback speed of the release clip, chosen so that its first 20% fills the time between
        /// bowReleaseStart and bowCastDuration.
        /// </summary>
        private float bowEndSpeed;
        private AnimationClip bowStartClip;
        private AnimationClip bowAimClip;
        private AnimationClip bowEndClip;
        /// <summary>
        /// Draw-charge effect started in the hold phase. It is flashed and dropped on release, or
        /// stopped and hidden by StopBowCharge.
        /// </summary>
        private WTArcherDrawChargeVfx drawCharge;
        private BowPhase bowPhase;
        /// <summary>
        /// Also compared with the finished skill's name, so a FinishCast for a different skill does
        /// not release the bow.
        /// </summary>
        private string lastSkillName = "";

        /// <summary>
        /// Describes how a skill is presented; TryPlay and PlayMapping read the flags. The clip id
        /// is ignored on bow-charge and hellstep routes and replaced on claw-pair and mage-staff
        /// cycles.
        /// </summary>
        private struct Mapping
        {
            public WTSkillClipId clip;
            public bool upperBody;
            /// <summary>
            /// In seconds. Acts as the minimum play time, because PlayMapping takes the larger of
            /// this and the mechanical duration.
            /// </summary>
            public float instantDuration;
            /// <summary>
            /// When set, the clip's CastReleaseNormalized point is timed to land at the duration,
            /// and the rest of the clip plays after it.
            /// </summary>
            public bool alignReleaseToCast;
            /// <summary>
            /// Routes to PlayBowCharge's draw, hold and release clips. It also makes the skill
            /// require an Archer holding a scout bow.
            /// </summary>
            public bool bowCharge;
            /// <summary>
            /// Requires the Archer specialization with a WeaponScoutBow; otherwise TryPlay returns
            /// false.
            /// </summary>
            public bool archerBow;
            /// <summary>
            /// Replaces the duration with the equipped weapon's attack interval when that interval
            /// is above 0.05 s.
            /// </summary>
            public bool fitSwingInterval;
            /// <summary>
            /// TryPlay reports success without animating; the hop itself starts through
            /// PlayBackstep.
            /// </summary>
            public bool backstep;
            public bool clawPair;
            public bool mageStaffCycle;
            /// <summary>
            /// TryPlay arms WTHellstepPresentation instead of playing a clip; the animation runs
            /// through PlayHellstepSequence.
            /// </summary>
            public bool hellstep;
        }

        /// <summary>
        /// The mapping is resolved before any component lookup, so an unmapped skill returns false
        /// without adding a presenter. The presenter goes on the first Animator's GameObject, or
        /// the player root if there is none, and is added on first use. TryPlay then resolves again
        /// using its own parent Player.
        /// </summary>
        public static bool TryPlayOn(Player player, ScriptableSkill skill, float mechanicalDuration)
        {
            if (player == null || skill == null) return false;
            // Null when the player has no equipment; weapon-gated overrides then cannot match.
            string weaponCategory = player.equipment != null ? player.equipment.GetEquippedWeaponCategory() : null;
            if (!TryResolve(skill.name, player.specialization, weaponCategory, out Mapping mapping)) return false;
            Animator animator = player.GetComponentInChildren<Animator>(true);
            GameObject host = animator != null ? animator.gameObject : player.gameObject;
            WTSkillClipPresentation presenter = host.GetComponent<WTSkillClipPresentation>();
            if (presenter == null) presenter = host.AddComponent<WTSkillClipPresentation>();
            return presenter.TryPlay(skill, mechanicalDuration);
        }

        /// <summary>
        /// Checks only the static table. Names that resolve only through specialization overrides,
        /// such as the class normal attacks, return false here.
        /// </summary>
        public static bool HasMapping(string skillName)
        {
            return !string.IsNullOrEmpty(skillName) && Maps.ContainsKey(skillName);
        }

        // Assertion/debug handle: which clip and overlay state the presenter is in.
        public static string DebugState(Player player)
        {
            // Produces for example "PLAY Savage Blow clip=<clip name> w=0.50". The skill part is
            // empty before the first play, and the clip part is "?" if no clip has been connected.
            if (player == null) return "no-player";
            WTSkillClipPresentation presenter = player.GetComponentInChildren<WTSkillClipPresentation>(true);
            if (presenter == null) return "no-presenter";
            string clip = presenter.lastClip != null ? presenter.lastClip.name : "?";
            return (presenter.playing ? "PLAY" : "off") + " " + presenter.lastSkillName + " clip=" + clip
                + " w=" + presenter.overlayWeight.ToString("0.00");
        }

        /// <summary>
        /// Plays the Backstep entry directly, because TryPlay only acknowledges backstep. Any armed
        /// hellstep is cancelled first. Inside PlayMapping the duration argument is replaced by the
        /// fixed 0.7 s whenever the clip has length.
        /// </summary>
        public static void PlayBackstep(Player player)
        {
            if (player == null || !Maps.TryGetValue("Backstep", out Mapping mapping)) return;
            WTHellstepPresentation.Cancel(player);
            Animator animator = player.GetComponentInChildren<Animator>(true);
            GameObject host = animator != null ? animator.gameObject : player.gameObject;
            WTSkillClipPresentation presenter = host.GetComponent<WTSkillClipPresentation>();
            if (presenter == null) presenter = host.AddComponent<WTSkillClipPresentation>();
            presenter.PlayMapping("Backstep", mapping, CastReleaseNormalized);
        }

        /// <summary>
        /// Runs only on a client with an active player that has an Animator. Unlike TryPlayOn, it
        /// does not fall back to the player root.
        /// </summary>
        public static bool PlayHellstepSequence(Player player)
        {
            if (player == null || !player.isClient || !player.isActiveAndEnabled) return false;
            Animator animator = player.GetComponentInChildren<Animator>(true);
            if (animator == null) return false;
            WTSkillClipPresentation presenter = animator.gameObject.GetComponent<WTSkillClipPresentation>();
            if (presenter == null) presenter = animator.gameObject.AddComponent<WTSkillClipPresentation>();
            return presenter.BeginHellstepSequence();
        }

        /// <summary>
        /// Plays a fast step clip for the first 0.05 s, after which TickHellstepSequence swaps in
        /// the stride and plant clips. Fails if the graph cannot be readied, the catalog lacks the
        /// hellstep clips, or the step clip cannot connect.
        /// </summary>
        private bool BeginHellstepSequence()
        {
            if (!EnsureReady() || !WTHellstepPresentation.HasClips(catalog)) return false;
            AnimationClip step = catalog.Clip(WTSkillClipId.HellstepStep);
            if (!ConnectClip(step, false)) return false;
            // Cleared before playing is set, so LateUpdate does not send this sequence through
            // TickBowCharge.
            bowCharging = false;
            lockFullBody = true;
            latchedUpperBody = false;
            ClearBackstepVisual();
            clipPlayable.SetTime(0);
            // Plays 0.22 s of the step clip in 0.05 s, a speed of 4.4. A 0.10 s clip is clamped to
            // its own length, giving 0.10 / 0.05 = 2. Clips of 0.01 s or less play at speed 1.
            clipPlayable.SetSpeed(step.length > 0.01f ? Mathf.Clamp(0.22f, 0.01f, step.length) / 0.05f : 1f);
            playDuration = WTHellstepPresentation.VisualSeconds;
            playElapsed = 0f;
            playing = true;
            hellstepSequence = true;
            hellstepPhase = 0;
            // The overlay fades in from zero in LateUpdate; ConnectClip has already zeroed the
            // mixer input.
            overlayWeight = 0f;
            lastSkillName = "Hellstep";
            lastClip = step;
            animator.applyRootMotion = false;
            return true;
        }

        public static void CancelBackstepVisual(Player player)
        {
            FindPresenter(player)?.ClearBackstepVisual();
        }

        public static void CancelHellstepAnimation(Player player)
        {
            // Affects only a hellstep sequence; other overlays keep playing. Does nothing when the
            // player has no presenter.
            FindPresenter(player)?.StopHellstepSequence();
        }

        /// <summary>
        /// Searches the whole player hierarchy, inactive objects included, then the Animator's
        /// GameObject. Returns null when neither has a presenter.
        /// </summary>
        private static WTSkillClipPresentation FindPresenter(Player player)
        {
            if (player == null) return null;
            WTSkillClipPresentation presenter = player.GetComponentInChildren<WTSkillClipPresentation>(true);
            if (presenter != null) return presenter;
            Animator animator = player.GetComponentInChildren<Animator>(true);
            if (animator == null) return null;
            return animator.gameObject.GetComponent<WTSkillClipPresentation>();
        }

        /// <summary>
        /// Cuts the overlay to zero at once instead of fading, and releases the full-body lock.
        /// </summary>
        private void StopHellstepSequence()
        {
            if (!hellstepSequence) return;
            hellstepSequence = false;
            playing = false;
            playElapsed = 0f;
            overlayWeight = 0f;
            lockFullBody = false;
            if (mixer.IsValid()) mixer.SetInputWeight(1, 0f);
        }

        /// <summary>
        /// After resolving the mapping with the owner's specialization and weapon, picks a route in
        /// this order: hellstep arms WTHellstepPresentation, bow routes check for an archer bow,
        /// bow-charge runs PlayBowCharge, backstep only acknowledges, and everything else goes to
        /// PlayMapping.
        /// </summary>
        public bool TryPlay(ScriptableSkill skill, float mechanicalDuration)
        {
            Player player = GetComponentInParent<Player>();
            string weaponCategory = player != null && player.equipment != null
                ? player.equipment.GetEquippedWeaponCategory()
                : null;
            // Without a parent Player the specialization is None and the weapon is null, so only
            // the static table can match.
            if (skill == null || !TryResolve(skill.name, player != null ? player.specialization : SpecializationId.None, weaponCategory, out Mapping mapping)) return false;
            if (mapping.hellstep)
            {
                bowCharging = false;
                ClearBackstepVisual();
                return WTHellstepPresentation.Arm(player);
            }
            // Any non-hellstep skill cancels a hellstep still armed from an earlier cast.
            if (player != null) WTHellstepPresentation.Cancel(player);
            if (mapping.bowCharge || mapping.archerBow)
            {
                // Fast bow mappings continue to PlayMapping after this check; charged ones never
                // do.
                if (!HasArcherBow(GetComponentInParent<Player>())) return false;
                if (mapping.bowCharge) return PlayBowCharge(skill.name, mechanicalDuration);
            }
            if (mapping.backstep)
            {
                bowCharging = false;
                return true;
            }
            // Clearing this before PlayMapping keeps LateUpdate on the timed path.
            // OnBowCastFinished also ignores events while it is false.
            bowCharging = false;
            return PlayMapping(skill.name, mapping, mechanicalDuration);
        }

        /// <summary>
        /// Picks the clip, alternating or cycling where flagged, and derives a duration. It then
        /// sets a speed and presentation length for the case, chooses the body mask, connects the
        /// clip, and notifies the archer, holster and trail helpers. Returns false if the graph is
        /// not ready, the clip is missing or legacy, or the connect fails.
        /// </summary>
        private bool PlayMapping(string skillName, Mapping mapping, float mechanicalDuration)
        {
            // Cleared first so an unfinished hellstep does not keep swapping its phases over this
            // clip.
            hellstepSequence = false;
            if (!EnsureReady()) return false;
            WTSkillClipId clipId = mapping.clip;
            if (mapping.clawPair)
            {
                // The choice is made before the clip is checked, so a missing clip still flips the
                // alternation.
                clipId = clawPairSecond ? WTSkillClipId.ClawA2 : WTSkillClipId.ClawA1;
                clawPairSecond = !clawPairSecond;
            }
            else if (mapping.mageStaffCycle)
            {
                clipId = MageStaffClip(mageStaffCycleIndex);
                mageStaffCycleIndex = (mageStaffCycleIndex + 1) % 3;
            }
            AnimationClip clip = catalog.Clip(clipId);
            // A legacy clip is rejected the same way as a missing one.
            if (clip == null || clip.legacy)
            {
                Debug.LogWarning("WTSkillClipPresentation: missing Humanoid clip for " + skillName + ".");
                return false;
            }

            // Example: Savage Blow with a mechanical duration of 0 gives max(0, 0.55) = 0.55 s; a
            // 1.2 s cast raises it to 1.2 s.
            float duration = Mathf.Max(mechanicalDuration, mapping.instantDuration);
            // Reached only when both inputs are under 0.08 s. A positive instantDuration is then
            // kept; otherwise 0.45 s is used.
            if (duration < 0.08f) duration = mapping.instantDuration > 0f ? mapping.instantDuration : SnareThrowReleaseNormalized;
            Player owner = GetComponentInParent<Player>();
            if (mapping.fitSwingInterval && owner != null && owner.equipment != null)
            {
                float interval = owner.equipment.GetEquippedWeaponAttackInterval();
                // The interval replaces the earlier result whether it is longer or shorter; an
                // interval of 0.05 s or less leaves the result unchanged.
                if (interval > 0.05f) duration = interval;
            }

            // Only the name Snare Trap plays the throw at natural speed for the clip's full
            // length. Caltrops and Powder Charge use the same mapping but take the timed path.
            bool disruptionThrow = skillName == "Snare Trap" && clip.length > 0.01f;
            if (disruptionThrow) duration = clip.length;

            bool backstep = mapping.backstep && clip.length > 0.01f;
            // Backstep always lasts 0.7 s when its clip has length, whatever duration is passed
            // in.
            if (backstep) duration = CastReleaseNormalized;

            float speed;
            float presentationDuration;
            if (backstep)
            {
                // Puts the clip's 62% point at the end of the 0.7 s. A 1.4 s clip plays at 1.4 *
                // 0.62 / 0.7 = 1.24, and the part after 62% is never reached.
                speed = clip.length * BackstepTravelEnd / duration;
                presentationDuration = duration;
            }
            else if (disruptionThrow)
            {
                speed = 1f;
                presentationDuration = clip.length;
            }
            else if (mapping.alignReleaseToCast && clip.length > 0.01f)
            {
                // Example: a 2.0 s clip with a 1.0 s cast plays at 2.0 * 0.7 / 1.0 = 1.4. Its 70%
                // point lands at 1.0 s, and the whole clip lasts 2.0 / 1.4, about 1.43 s.
                speed = clip.length * CastReleaseNormalized / duration;
                presentationDuration = clip.length / speed;
            }
            else
            {
                // Stretches the clip to fill the duration exactly: a 1.1 s clip over 0.55 s plays
                // at speed 2. Clips of 0.01 s or less play at speed 1.
                speed = clip.length > 0.01f ? clip.length / duration : 1f;
                presentationDuration = duration;
            }

            // The mask must be chosen before ConnectClip, which applies it. Backstep locks full
            // body; other clips start with the upper-body mask only if the player is already
            // moving.
            if (mapping.backstep)
            {
                lockFullBody = true;
                latchedUpperBody = false;
            }
            else
            {
                lockFullBody = false;
                BeginOverlayBodyChoice();
            }
            if (!ConnectClip(clip, latchedUpperBody)) return false;
            clipPlayable.SetTime(0);
            clipPlayable.SetSpeed(speed);
            if (skillName == "Disrupting Shot")
            {
                // Each archer hook gets the real-time release delay implied by the clip length and
                // the speed just set.
                WTArcherFastShotPresentation.PresentInterrupt(owner, WTArcherFastShotPresentation.ReleaseDelay(clip.length, speed));
            }
            if (skillName == "Quick Shot" || skillName == "Multi-Shot")
            {
                WTArcherFastShotPresentation.Arm(owner, skillName, WTArcherFastShotPresentation.ReleaseDelay(clip.length, speed));
            }
            else if (mapping.fitSwingInterval)
            {
                // Reached by every fitSwingInterval mapping other than Quick Shot and Multi-Shot.
                WTArcherNormalAttackArrowTiming.NoteBowRelease(owner, clip, speed);
            }
            playDuration = presentationDuration;
            playElapsed = 0f;
            playing = true;
            // Every play restarts the fade from zero, including one that interrupts a running
            // overlay.
            overlayWeight = 0f;
            lastSkillName = skillName;
            lastClip = clip;
            animator.applyRootMotion = false;
            // Records the model root's home position for the hop; any other clip restores a
            // previous hop offset.
            if (mapping.backstep) BeginBackstepVisual(owner);
            else ClearBackstepVisual();
            owner?.GetComponent<WTWeaponHolsterPresentation>()?.CompleteDrawForAttack(skillName);
            // Trail timing uses the presentation length, which for aligned casts includes the tail
            // after the release.
            WTWeaponTrailDriver.NotifySkill(owner, skillName, presentationDuration);
            return true;
        }

        /// <summary>
        /// Only caches references. The graph is built lazily by EnsureReady, or by LateUpdate once
        /// a controller is present.
        /// </summary>
        private void OnEnable()
        {
            animator = GetComponentInChildren<Animator>(true);
            catalog = WTSkillClipCatalog.Load();
        }

        /// <summary>
        /// Destroys the graph and resets play state, so the presenter is idle again and rebuilds on
        /// its next play.
        /// </summary>
        private void OnDisable()
        {
            DestroyGraph();
        }

        /// <summary>
        /// Each frame it rebinds to a new controller while idle, fades leftover weight when idle,
        /// and defers to TickBowCharge for charged shots. Otherwise it advances the timed overlay
        /// in this order: hellstep phase swaps or the backstep hop, then the weight fade, then the
        /// end check.
        /// </summary>
        private void LateUpdate()
        {
            if (animator == null || catalog == null) return;
            // Not done while playing, because DestroyGraph would cut the current clip.
            if (animator.runtimeAnimatorController != null
                && animator.runtimeAnimatorController != boundController
                && !playing)
            {
                RebuildGraph();
            }
            if (!playing)
            {
                // While idle, any weight still on input 1 fades out at the fade-out rate.
                if (overlayWeight > 0f && mixer.IsValid())
                {
                    overlayWeight = Mathf.MoveTowards(overlayWeight, 0f, Time.deltaTime / FadeOut);
                    mixer.SetInputWeight(1, overlayWeight);
                }
                return;
            }
            // Charged bow shots hold a readable draw until the mechanical skill completes.
            // The release is committed only when PlayerSkills reports FinishCast.
            if (bowCharging)
            {
                TickBowCharge();
                return;
            }
            // Runs before the time step, so a player who starts moving switches to the upper-body
            // mask on this same frame.
            RefreshMovingOverlay();
            playElapsed += Time.deltaTime;
            if (hellstepSequence) TickHellstepSequence();
            else if (trackBackstep) TickBackstepVisual();
            // Example with playDuration 0.55: the target is 1 until 0.45 s, then 0. The weight
            // rises over about 0.06 s and falls over 0.10 s, reaching zero near 0.55 s. With
            // playDuration of 0.10 s or less, fadeAt is 0 and the target is 0 from the first
            // frame.
            float fadeAt = Mathf.Max(0f, playDuration - FadeOut);
            float target = playElapsed < fadeAt ? 1f : 0f;
            // The rate depends on elapsed time, not direction: the first 0.06 s moves at the
            // fade-in rate and everything after at the fade-out rate.
            float rate = playElapsed < FadeIn ? FadeIn : FadeOut;
            overlayWeight = Mathf.MoveTowards(overlayWeight, target, rate > 0f ? Time.deltaTime / rate : 1f);
            if (mixer.IsValid()) mixer.SetInputWeight(1, overlayWeight);
            // Ends only when the time is used up and the weight has also faded, so a late fade
            // still completes before state resets.
            if (playElapsed >= playDuration && overlayWeight <= 0.001f)
            {
                playing = false;
                hellstepSequence = false;
                overlayWeight = 0f;
                lockFullBody = false;
                if (mixer.IsValid()) mixer.SetInputWeight(1, 0f);
                ClearBackstepVisual();
            }
        }

        /// <summary>
        /// Loads the animator and catalog if missing, requires a controller, and rebuilds the graph
        /// when it is absent or bound to another controller. Unlike LateUpdate, it rebuilds even
        /// mid-play, and DestroyGraph then ends the running overlay before the new play starts.
        /// </summary>
        private bool EnsureReady()
        {
            if (animator == null) animator = GetComponentInChildren<Animator>(true);
            if (catalog == null) catalog = WTSkillClipCatalog.Load();
            if (animator == null || catalog == null)
            {
                Debug.LogWarning("WTSkillClipPresentation: animator/catalog not ready on " + name + ".");
                return false;
            }
            if (ActiveController() == null)
            {
                Debug.LogWarning("WTSkillClipPresentation: no AnimatorController on " + name + ".");
                return false;
            }
            // runtimeAnimatorController can arrive after the species rebinds the model.
            if (!graph.IsValid() || !mixer.IsValid()
                || (animator.runtimeAnimatorController != null
                    && animator.runtimeAnimatorController != boundController))
            {
                RebuildGraph();
            }
            return graph.IsValid() && mixer.IsValid();
        }

        /// <summary>
        /// Prefers the Animator's current controller and falls back to the last bound one, so the
        /// graph can still be rebuilt after the Animator loses its controller.
        /// </summary>
        private RuntimeAnimatorController ActiveController()
        {
            if (animator != null && animator.runtimeAnimatorController != null) return animator.runtimeAnimatorController;
            return boundController;
        }

        private bool ConnectClip(AnimationClip clip, bool upperBody)
        {
            return ConnectClip(clip, upperBody, true);
        }

        /// <summary>
        /// Swaps the clip on mixer input 1. The old weight is read before the disconnect so that
        /// resetInputWeight false can carry it over, which the hellstep phase swaps use; other
        /// callers restart from zero. The mask is the catalog's upper-body mask only when requested
        /// and present, otherwise full body, and the layer is always an override. Returns false
        /// only when the graph or mixer is invalid.
        /// </summary>
        private bool ConnectClip(AnimationClip clip, bool upperBody, bool resetInputWeight)
        {
            if (!graph.IsValid() || !mixer.IsValid()) return false;
            float preservedWeight = mixer.GetInputWeight(1);
            // After a graph rebuild the old handle is already invalid, so nothing is disconnected.
            if (clipPlayable.IsValid())
            {
                graph.Disconnect(mixer, 1);
                clipPlayable.Destroy();
            }
            clipPlayable = AnimationClipPlayable.Create(graph, clip);
            // The Humanoid clips can carry foot IK targets; without this the
            // feet get dragged sideways during the swing.
            clipPlayable.SetApplyFootIK(false);
            graph.Connect(clipPlayable, 0, mixer, 1);
            mixer.SetInputWeight(1, resetInputWeight ? 0f : preservedWeight);
            var mask = upperBody && catalog.upperBodyMask != null ? catalog.upperBodyMask : FullBodyMask();
            mixer.SetLayerMaskFromAvatarMask(1, mask);
            mixer.SetLayerAdditive(1, false);
            return true;
        }

        public static bool ShouldUseUpperBody(bool alreadyLatched, bool locomotionMoving)
        {
            // A pure rule: once latched, upper body stays; otherwise movement decides.
            return alreadyLatched || locomotionMoving;
        }

        private void BeginOverlayBodyChoice()
        {
            // Passes false for the latch, so each play decides again from current movement.
            latchedUpperBody = ShouldUseUpperBody(false, IsPlayerLocomoting());
        }

        /// <summary>
        /// Called on every timed or bow frame. It keeps root motion off, then switches a full-body
        /// overlay to upper body once the player starts moving. The switch lasts for the rest of
        /// the play.
        /// </summary>
        private void RefreshMovingOverlay()
        {
            if (animator != null) animator.applyRootMotion = false;
            if (lockFullBody) return;
            // Player movement is server-owned; use its actual velocity, never keyboard
            // input. Once latched, keep the upper-body mask until this overlay ends so
            // the legs do not pop when the player stops mid-skill.
            if (!ShouldUseUpperBody(latchedUpperBody, IsPlayerLocomoting()) || latchedUpperBody) return;
            // The latch is set even when the catalog has no upper-body mask; the overlay then
            // stays full body and the check is not repeated.
            latchedUpperBody = true;
            if (!mixer.IsValid() || catalog == null || catalog.upperBodyMask == null) return;
            mixer.SetLayerMaskFromAvatarMask(1, catalog.upperBodyMask);
        }

        /// <summary>
        /// Character-controller movement is judged from horizontal velocity through
        /// WTPlayerAnimationBridge. Other movement components answer through IsMoving, and a
        /// missing player counts as not moving.
        /// </summary>
        private bool IsPlayerLocomoting()
        {
            Player player = GetComponentInParent<Player>();
            if (player == null) return false;
            if (!(player.movement is PlayerCharacterControllerMovement movement))
                return player.movement != null && player.movement.IsMoving();
            Vector3 velocity = movement.GetVelocity();
            velocity.y = 0f;
            return WTPlayerAnimationBridge.IsLocomotionMoving(player, movement, velocity);
        }

        /// <summary>
        /// Builds controller, mixer and output on the Animator, updated in game time. The
        /// controller is read before DestroyGraph because DestroyGraph clears boundController,
        /// which ActiveController may fall back to. Nothing is built if the animator or a
        /// controller is missing.
        /// </summary>
        private void RebuildGraph()
        {
            RuntimeAnimatorController controller = ActiveController();
            DestroyGraph();
            if (animator == null || controller == null) return;
            graph = PlayableGraph.Create(GraphName);
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, GraphName, animator);
            controllerPlayable = AnimatorControllerPlayable.Create(graph, controller);
            // Input 1 stays empty at weight 0 until ConnectClip fills it.
            mixer = AnimationLayerMixerPlayable.Create(graph, 2);
            graph.Connect(controllerPlayable, 0, mixer, 0);
            mixer.SetInputWeight(0, 1f);
            mixer.SetInputWeight(1, 0f);
            output.SetSourcePlayable(mixer);
            graph.Play();
            boundController = controller;
            // If the Animator has no controller of its own, give it the bound one.
            if (animator.runtimeAnimatorController == null) animator.runtimeAnimatorController = controller;
            animator.applyRootMotion = false;
            graphCreated = true;
        }

        // Called after a new controller is assigned so the layer-mixer root and the
        // Animator's controller stay one coherent graph.
        public void NotifyAnimatorRebind()
        {
            // Does nothing before the first graph exists; the first play builds it lazily.
            if (graphCreated || graph.IsValid()) RebuildGraph();
        }

        /// <summary>
        /// Destroying the graph also destroys its playables, leaving clipPlayable invalid. Play
        /// flags and weight are reset and any hop offset is restored.
        /// </summary>
        private void DestroyGraph()
        {
            if (graph.IsValid()) graph.Destroy();
            graphCreated = false;
            boundController = null;
            playing = false;
            hellstepSequence = false;
            bowCharging = false;
            overlayWeight = 0f;
            lockFullBody = false;
            ClearBackstepVisual();
        }

        /// <summary>
        /// BackstepTravelEnd is the clip point where the backstep's travel ends, placed at the end
        /// of its 0.7 s. BackstepHopApex is the hop's peak height in the model root's local units.
        /// </summary>
        public const float BackstepTravelEnd = 0.62f;
        public const float BackstepHopApex = 0.40f;

        /// <summary>
        /// Has no clip id. Describe reports hasClipId false, and the bow clips come from the
        /// catalog.
        /// </summary>
        private static Mapping BowCharge() { return new Mapping { bowCharge = true, upperBody = true }; }
        /// <summary>
        /// Same clip as FastBow but without the archer-bow requirement.
        /// </summary>
        private static Mapping SharedFastBow() { return new Mapping { clip = WTSkillClipId.BowD2All, instantDuration = 0.55f }; }
        private static Mapping ItemThrow() { return new Mapping { clip = WTSkillClipId.ItemThrow2, instantDuration = 0.55f }; }
        private static Mapping FastBow() { return new Mapping { clip = WTSkillClipId.BowD2All, instantDuration = 0.55f, archerBow = true }; }
        /// <summary>
        /// fitSwingInterval lets the weapon's attack interval set the duration, and archerBow
        /// limits it to an Archer with a scout bow.
        /// </summary>
        private static Mapping NormalAttackBow() { return new Mapping { clip = WTSkillClipId.BowA1All, instantDuration = SnareThrowReleaseNormalized, archerBow = true, fitSwingInterval = true }; }
        /// <summary>
        /// instantDuration is 0, but PlayMapping replaces the duration with 0.7 s anyway.
        /// </summary>
        private static Mapping BackstepJump() { return new Mapping { clip = WTSkillClipId.BowJumpB, backstep = true }; }

        // Parabolic hop: zero at start and end, apex at the midpoint, for 0<=t<=1.
        public static float BackstepHop(float normalizedTime, float apex)
        {
            float u = Mathf.Clamp01(normalizedTime);
            // Example with apex 0.40: t = 0.5 gives 0.40 * 4 * 0.25 = 0.40, and t = 0.25 gives
            // 0.30. Values of t outside 0..1 are clamped, so the result is 0 at and beyond both
            // ends.
            return apex * 4*u*(1-u);
        }

        // Reused component: beginning a new presenter must never retain the prior body.
        private void BeginBackstepVisual(Player owner)
        {
            // Restores any earlier hop first so the home position is not captured while the root
            // is still raised.
            ClearBackstepVisual();
            if (owner == null) return;
            trackBackstep = true;
            // With no ChildRoot child the hop is skipped, because TickBackstepVisual returns early
            // on a null root.
            backstepVisual = FindChildRoot(owner.transform);
            backstepVisualHome = backstepVisual != null ? backstepVisual.localPosition : Vector3.zero;
        }

        // Presentation only: the hop offsets the model root, not the player transform.
        private void TickBackstepVisual()
        {
            if (backstepVisual == null) return;
            // With the 0.7 s backstep, t reaches 0.5 at 0.35 s and the root sits 0.40 above home;
            // x and z stay at home.
            float t = playDuration > 0.01f ? Mathf.Clamp01(playElapsed / playDuration) : 1f;
            backstepVisual.localPosition = new Vector3(
                backstepVisualHome.x,
                backstepVisualHome.y + BackstepHop(t, BackstepHopApex),
                backstepVisualHome.z);
        }

        private void ClearBackstepVisual()
        {
            // Once the root has been restored and released, further calls change nothing.
            if (backstepVisual != null) backstepVisual.localPosition = backstepVisualHome;
            backstepVisual = null;
            trackBackstep = false;
        }

        /// <summary>
        /// At 0.05 s the stride clip replaces the step, frozen at 0.30 s or at its end if shorter.
        /// At 0.35 s the plant clip starts at 0.90 s, at a speed that covers 0.90 to 1.20 in 0.12
        /// s, which is 2.5. Swaps keep the current input weight. Both checks run in one call, so a
        /// long frame can pass two phases at once.
        /// </summary>
        private void TickHellstepSequence()
        {
            float plantAt = 0.05f + 0.30f;
            if (hellstepPhase == 0 && playElapsed >= 0.05f)
            {
                AnimationClip stride = catalog.Clip(WTSkillClipId.HellstepStride);
                if (ConnectClip(stride, false, false))
                {
                    clipPlayable.SetTime(Mathf.Min(0.30f, stride.length));
                    clipPlayable.SetSpeed(0);
                    lastClip = stride;
                }
                // The phase advances even when the connect fails, so a failed swap is not retried.
                hellstepPhase = 1;
            }
            if (hellstepPhase == 1 && playElapsed >= plantAt)
            {
                AnimationClip plant = catalog.Clip(WTSkillClipId.HellstepPlant);
                if (ConnectClip(plant, false, false))
                {
                    float from = Mathf.Min(0.90f, plant.length);
                    float to = Mathf.Min(1.20f, plant.length);
                    clipPlayable.SetTime(from);
                    // A plant clip shorter than 0.90 s gives from = to = its length, and the 0.01
                    // floor then gives a speed of 0.01 / 0.12, about 0.083.
                    clipPlayable.SetSpeed(Mathf.Max(0.01f, to - from) / 0.12f);
                    lastClip = plant;
                }
                hellstepPhase = 2;
            }
        }

        // Shared ChildRoot lookup avoids hard-coding a family-specific model root.
        private static Transform FindChildRoot(Transform player)
        {
            for (int i = 0; i < player.childCount; i++)
            {
                Transform child = player.GetChild(i);
                if (child.name.StartsWith("ChildRoot")) return child;
            }
            return null;
        }

        private static bool HasArcherBow(Player player)
        {
            return player != null
                && player.specialization == SpecializationId.Archer
                && player.equipment != null
                && player.equipment.GetEquippedWeaponCategory() == "WeaponScoutBow";
        }

        // Boundaries: draw -> aim hold -> release.
        public static void BowChargeWindows(float castDuration, float startLength,
            float endLength, float releaseNormalized,
            out float drawEnd, out float releaseStart)
        {
            // Example: a 1.5 s cast with 1.0 s start and end clips and 0.2 requested gives release
            // = min(0.2, 0.33) = 0.2, drawEnd = min(0.51, 1.25) = 0.51, and releaseStart =
            // max(0.51, 1.3) = 1.3. A 0.3 s cast gives release 0.12, drawEnd 0.13 and releaseStart
            // 0.18. Casts under 0.2 s are raised to 0.2, and drawEnd never exceeds releaseStart.
            float cast = Mathf.Max(BowReleaseNormalized, castDuration);
            float requested = Mathf.Clamp(releaseNormalized, 0.05f, 0.85f);
            // The requested fraction is clamped to 0.05..0.85. The release is the shorter of that
            // share of the end clip and 22% of the cast, but at least 0.12 s for the cast part.
            float release = Mathf.Min(Mathf.Max(0.05f, endLength) * requested,
                Mathf.Max(0.12f, cast * 0.22f));
            float drawSearchLimit = Mathf.Max(0.05f, startLength);
            // The draw aims for 34% of the cast, at least 0.18 s. It is capped by the start clip's
            // length and must leave the release plus 0.05 s.
            float adaptiveDraw = Mathf.Min(drawSearchLimit, Mathf.Max(0.18f, cast * 0.34f));
            drawEnd = Mathf.Min(adaptiveDraw, Mathf.Max(0.05f, cast - release - 0.05f));
            releaseStart = Mathf.Max(drawEnd, cast - release);
        }

        /// <summary>
        /// Picks the draw clip, using the quick variant for Aimed Shot when present, and computes
        /// the windows and the release speed. It then subscribes to FinishCast and connects the
        /// draw clip, sped up to end at drawEnd. Example: a 1.0 s draw clip with drawEnd 0.51 plays
        /// at about 1.96.
        /// </summary>
        private bool PlayBowCharge(string skillName, float mechanicalDuration)
        {
            if (!EnsureReady()) return false;
            AnimationClip draw = skillName == "Aimed Shot" && catalog.bowDrawStartQuick != null
                ? catalog.bowDrawStartQuick : catalog.bowDrawStart;
            AnimationClip aim = catalog.bowDrawAim;
            AnimationClip release = catalog.bowDrawRelease;
            if (draw == null || aim == null || release == null || draw.legacy || aim.legacy || release.legacy)
            {
                Debug.LogWarning("WTSkillClipPresentation: missing bow draw/aim/release clips for " + skillName + ".");
                return false;
            }
            // The cast timer is fixed by PlayerSkills; every release uses the same
            // final 20% of the release clip.
            BowChargeWindows(mechanicalDuration, draw.length, release.length,
                BowReleaseNormalized, out bowDrawEnd, out bowReleaseStart);
            // Keeps at least 0.05 s between the release start and the end of the cast window, even
            // when the mechanical duration is shorter.
            bowCastDuration = Mathf.Max(mechanicalDuration, bowReleaseStart + 0.05f);
            float endVisualDuration = Mathf.Max(0.05f, bowCastDuration - bowReleaseStart);
            // Example: a 1.0 s release clip, a cast window ending at 1.5 and a release start of
            // 1.3 give 1.0 * 0.2 / 0.2 = 1.0, so the clip's first 20% spans the last 0.2 s of the
            // cast.
            bowEndSpeed = release.length * BowReleaseNormalized / endVisualDuration;
            bowStartClip = draw;
            bowAimClip = aim;
            bowEndClip = release;
            lockFullBody = false;
            ClearBackstepVisual();
            BeginOverlayBodyChoice();
            bowPhase = BowPhase.Draw;
            bowCharging = true;
            bowReleaseCommitted = false;
            castLostFor = 0f;
            playing = true;
            WatchCastFinished();
            playElapsed = 0f;
            // The short release visual keeps the tail outside the active cast duration.
            playDuration = bowCastDuration + release.length * 0.8f / Mathf.Max(0.01f, bowEndSpeed);
            overlayWeight = 0f;
            lastSkillName = skillName;
            lastClip = draw;
            float speed = draw.length / Mathf.Max(0.05f, bowDrawEnd);
            // The mask latch from BeginOverlayBodyChoice applies to this draw clip and to the aim
            // and release clips that follow.
            if (!ConnectClip(draw, latchedUpperBody)) return false;
            clipPlayable.SetTime(0);
            clipPlayable.SetSpeed(speed);
            animator.applyRootMotion = false;
            return true;
        }

        // PlayerSkills.FinishCast is the authoritative 100% event (including instant
        // casts). This releases the same clip immediately; no second clock advances it.
        private void WatchCastFinished()
        {
            // Removing any earlier subscription first keeps repeated shots from stacking handlers
            // on the same event.
            UnwatchCastFinished();
            Player player = GetComponentInParent<Player>();
            if (player == null || player.skills == null) return;
            watchedSkills = player.skills;
            watchedSkills.onSkillCastFinished.AddListener(OnBowCastFinished);
        }

        private void UnwatchCastFinished()
        {
            if (watchedSkills == null) return;
            watchedSkills.onSkillCastFinished.RemoveListener(OnBowCastFinished);
            watchedSkills = null;
        }

        /// <summary>
        /// Ignores the event unless a charge is running and the finished skill's name equals
        /// lastSkillName. Jumps straight to Release from the current phase, so a cast that finishes
        /// during the draw skips the hold.
        /// </summary>
        private void OnBowCastFinished(Skill skill)
        {
            if (!bowCharging || skill.data == null || skill.data.name != lastSkillName) return;
            bowReleaseCommitted = true;
            castLostFor = 0f;
            WTArcherProjectileVfx.NotifyRelease(GetComponentInParent<Player>(), skill.data.name);
            if (bowPhase != BowPhase.Release) EnterBowPhase(BowPhase.Release);
        }

        /// <summary>
        /// While the player is casting, or after the release is committed, it advances time, the
        /// weight fade and the phases. Otherwise it only counts lost time and does not advance
        /// playback.
        /// </summary>
        private void TickBowCharge()
        {
            Player localPlayer = GetComponentInParent<Player>();
            if (!(localPlayer != null && localPlayer.state == "CASTING") && !bowReleaseCommitted)
            {
                // Near the release point, wait briefly for FinishCast before giving up.
                castLostFor += Time.deltaTime;
                // Stops at once when casting ends more than 0.05 s before releaseStart, treating
                // that as an interruption. Closer to the release it waits up to 0.2 s for
                // FinishCast. Example with releaseStart 1.3: stopping at 1.0 s cancels
                // immediately, while stopping at 1.28 s waits.
                if (playElapsed + 0.05f < bowReleaseStart || castLostFor >= BowReleaseNormalized)
                {
                    StopBowCharge();
                }
                return;
            }
            castLostFor = 0f;
            RefreshMovingOverlay();
            playElapsed += Time.deltaTime;
            float fadeAt = Mathf.Max(0f, playDuration - FadeOut);
            float target = playElapsed < fadeAt ? 1f : 0f;
            float rate = playElapsed < FadeIn ? FadeIn : FadeOut;
            overlayWeight = Mathf.MoveTowards(overlayWeight, target, rate > 0f ? Time.deltaTime / rate : 1f);
            if (mixer.IsValid()) mixer.SetInputWeight(1, overlayWeight);
            // Once drawEnd is reached, the draw switches to the held aim pose.
            if (bowPhase == BowPhase.Draw && playElapsed >= bowDrawEnd) EnterBowPhase(BowPhase.Hold);
            if (bowPhase == BowPhase.Hold && bowReleaseCommitted && playElapsed >= bowReleaseStart)
                EnterBowPhase(BowPhase.Release);
            // Zero the clip speed instead of evaluating its draw tail; the mixer weight
            // still advances, so the hold pose fades in and out correctly.
            if (bowPhase == BowPhase.Hold && clipPlayable.IsValid())
            {
                clipPlayable.SetSpeed(0f);
                clipPlayable.SetTime(0.10f);
            }
            // As on the timed path, the shot ends only after its full duration and the fade-out.
            if (playElapsed >= playDuration && overlayWeight <= 0.001f)
            {
                StopBowCharge();
            }
        }

        /// <summary>
        /// In Hold it connects the aim clip frozen at 0.10 s and starts the draw-charge effect at
        /// the projectile mount, the weapon socket, the right hand or this transform, in that
        /// order. In Release it flashes and drops the effect, then plays the release clip from its
        /// start at bowEndSpeed. The phase is recorded before the connect, so a failed connect
        /// changes the phase but leaves the old clip in place.
        /// </summary>
        private void EnterBowPhase(BowPhase phase)
        {
            bowPhase = phase;
            if (phase == BowPhase.Hold)
            {
                if (!ConnectClip(bowAimClip, latchedUpperBody)) return;
                clipPlayable.SetTime(0.10f);
                clipPlayable.SetSpeed(0f);
                lastClip = bowAimClip;
                // Prefer the projectile mount, then the weapon socket, then Unity's
                // humanoid RightHand bone.
                Transform source = animator.GetBoneTransform(HumanBodyBones.RightHand);
                Transform mount = FindNamed(animator.transform, "WT_ProjectileMount");
                if (mount == null) mount = FindNamed(animator.transform,
                    "WeaponSocket_R");
                if (mount == null) mount = source != null ? source : transform;
                bool isTitan = lastSkillName == "Titan Arrow";
                // Time left until the release, at least 0.30 s. Example: releaseStart 1.3 at 0.51
                // s gives 0.79 s.
                float chargeEstimate = Mathf.Max(0.30f, bowReleaseStart - playElapsed);
                drawCharge = WTArcherDrawChargeVfx.Begin(mount, isTitan,
                    chargeEstimate);
            }
            else if (phase == BowPhase.Release)
            {
                drawCharge?.PlayReleaseFlash();
                drawCharge = null;
                if (!ConnectClip(bowEndClip, latchedUpperBody)) return;
                clipPlayable.SetTime(0);
                clipPlayable.SetSpeed(bowEndSpeed);
                lastClip = bowEndClip;
            }
        }

        /// <summary>
        /// Searches depth-first, parent before children, for an exact name match. Returns the first
        /// hit or null.
        /// </summary>
        private static Transform FindNamed(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var child = FindNamed(root.GetChild(i), name);
                if (child != null) return child;
            }
            return null;
        }

        /// <summary>
        /// Ends a charged shot at once with no fade: removes the cast listener, zeroes the weight,
        /// and stops and hides any draw effect. bowPhase is left as is; the next PlayBowCharge
        /// resets it.
        /// </summary>
        private void StopBowCharge()
        {
            UnwatchCastFinished();
            playing = false;
            bowCharging = false;
            bowReleaseCommitted = false;
            castLostFor = 0f;
            overlayWeight = 0f;
            if (mixer.IsValid()) mixer.SetInputWeight(1, 0f);
            drawCharge?.StopAndHide();
            drawCharge = null;
            animator.applyRootMotion = false;
        }

        private AvatarMask FullBodyMask()
        {
            // Built once per presenter with every humanoid body part enabled, then reused.
            if (fullBodyMask != null) return fullBodyMask;
            fullBodyMask = new AvatarMask { name = "WTSkillFullBody" };
            for (int i = 0; i < (int)AvatarMaskBodyPart.LastBodyPart; i++)
                fullBodyMask.SetHumanoidBodyPartActive((AvatarMaskBodyPart)i, true);
            return fullBodyMask;
        }

        /// <summary>
        /// The 0.45 s instantDuration is only a minimum. With a longer cast, the clip is timed so
        /// its 70% point lands at the cast end.
        /// </summary>
        private static Mapping Magic(WTSkillClipId clip)
        {
            // Align the clip's release beat with the cast release point.
            return new Mapping
            {
                clip = clip,
                upperBody = false,
                instantDuration = SnareThrowReleaseNormalized,
                alignReleaseToCast = true
            };
        }

        /// <summary>
        /// Only the hellstep flag matters to TryPlay; the clip id and 0.12 s are what Describe
        /// reports.
        /// </summary>
        private static Mapping HellstepRoute()
        {
            return new Mapping { clip = WTSkillClipId.HellstepPlant, instantDuration = 0.12f, hellstep = true };
        }

        /// <summary>
        /// duration is in seconds and sets the minimum play time. The clip is stretched or squeezed
        /// to fit it unless the mechanical duration is longer.
        /// </summary>
        private static Mapping Instant(WTSkillClipId clip, float duration,
            bool upperBody = false)
        {
            return new Mapping
            {
                clip = clip,
                upperBody = upperBody,
                instantDuration = duration,
                alignReleaseToCast = false
            };
        }

        /// <summary>
        /// A read-only summary of how a skill name resolves; the default value, with mapped false,
        /// means no route.
        /// </summary>
        public readonly struct RouteInfo
        {
            public readonly bool mapped;
            public readonly bool requiresArcherBow;
            public readonly bool bowCharge;
            public readonly bool backstep;
            public readonly bool hasClipId;
            public readonly WTSkillClipId clipId;
            // True when the route alternates the two claw clips.
            public readonly bool alternatesClaw;

            public RouteInfo(bool mapped, bool requiresArcherBow,
                bool bowCharge, bool backstep, bool hasClipId,
                WTSkillClipId clipId, bool alternatesClaw)
            {
                this.mapped = mapped;
                this.requiresArcherBow = requiresArcherBow;
                this.bowCharge = bowCharge;
                this.backstep = backstep;
                this.hasClipId = hasClipId;
                this.clipId = clipId;
                this.alternatesClaw = alternatesClaw;
            }
        }

        private enum BowPhase { Draw, Hold, Release }
        public static RouteInfo Describe(string skillName)
        {
            // With no specialization and no weapon, only the static table can match.
            return Describe(skillName, SpecializationId.None, null);
        }

        public static RouteInfo Describe(string skillName, SpecializationId specialization,
            string weaponCategory)
        {
            if (!TryResolve(skillName, specialization, weaponCategory, out Mapping mapping))
                return default(RouteInfo);
            // Bow-charge routes use the catalog's bow clips, so no clip id is reported. Claw pairs
            // report ClawA1 and mage-staff cycles report MageStaffA1, the first clip of each
            // rotation.
            bool hasClipId = !mapping.bowCharge;
            return new RouteInfo(true, mapping.archerBow || mapping.bowCharge,
                mapping.bowCharge, mapping.backstep, hasClipId, mapping.clip, mapping.clawPair);
        }

        private static bool TryResolve(string skillName,
            SpecializationId specialization, string weaponCategory,
            out Mapping mapping)
        {
            // Overrides win over the table, so a Priest's Mend resolves to MagicAttack12 instead
            // of the table's Magic4. A null or empty name resolves to nothing.
            if (TrySpecOverride(skillName, specialization, weaponCategory, out mapping))
                return true;
            return !string.IsNullOrEmpty(skillName) && Maps.TryGetValue(skillName, out mapping);
        }

        // Per specialization x weapon overrides; one shared catalog, no per-folder duplicates.
        private static bool TrySpecOverride(string skillName, SpecializationId specialization,
            string weaponCategory, out Mapping mapping)
        {
            // Stays default whenever no override applies. The class normal attacks need both the
            // specialization and the weapon category; the heal, blessing, burst and smite cases
            // check only the specialization.
            mapping = default(Mapping);
            switch (skillName)
            {
                // These normal-attack names have no table entry, so a wrong specialization or
                // weapon leaves them unmapped and TryPlay returns false.
                case "Normal Attack (Warrior)":
                    if (specialization == SpecializationId.Berserker
                        && weaponCategory == "WeaponWarriorTwoHandedAxe")
                    {
                        mapping = Swing(WTSkillClipId.BerserkerAuto);
                        return true;
                    }
                    return false;
                case "Normal Attack (Mage)":
                    if (specialization == SpecializationId.Elementalist
                        && weaponCategory == "WeaponMageStaff")
                    {
                        mapping = MageStaffCycle();
                        return true;
                    }
                    return false;
                case "Normal Attack (Acolyte)":
                    if (specialization == SpecializationId.Priest
                        && weaponCategory == "WeaponAcolyteHolyStaff")
                    {
                        mapping = Swing(WTSkillClipId.ElementalistAuto);
                        return true;
                    }
                    return false;
                case "Normal Attack (Bloodbound)":
                    if (specialization == SpecializationId.Bloodforged
                        && weaponCategory == "WeaponWarriorTwoHandedSword")
                    {
                        mapping = Swing(WTSkillClipId.BloodforgedAuto);
                        return true;
                    }
                    return false;
                case "Normal Attack (Rogue)":
                    if (specialization == SpecializationId.FrenzyClaws
                        && weaponCategory == "WeaponRogueClaws")
                    {
                        mapping = ClawPair(SnareThrowReleaseNormalized);
                        mapping.fitSwingInterval = true;
                        return true;
                    }
                    return false;
                case "Mend":
                case "Prayer":
                    if (specialization == SpecializationId.Priest)
                    {
                        mapping = Magic(WTSkillClipId.MagicAttack12);
                        return true;
                    }
                    return false;
                case "Blessing (Acolyte)":
                    if (specialization == SpecializationId.Priest)
                    {
                        mapping = Magic(WTSkillClipId.MagicAttack12);
                        return true;
                    }
                    // Any specialization other than Priest or WardKeeper falls back to the table's
                    // Magic4 entry with 0.60 s.
                    if (specialization == SpecializationId.WardKeeper)
                    {
                        mapping = Instant(WTSkillClipId.Defensive15, 0.60f);
                        return true;
                    }
                    return false;
                case "Radiant Burst":
                case "Smite":
                    if (specialization == SpecializationId.Priest)
                    {
                        mapping = Magic(WTSkillClipId.MagicAttack12);
                        return true;
                    }
                    return false;
                default:
                    return false;
            }
        }
        private static Mapping Swing(WTSkillClipId clip)
        {
            // Copies Instant's fields and adds fitSwingInterval. The weapon's attack interval then
            // sets the swing length when above 0.05 s; otherwise it lasts at least 0.45 s.
            Mapping mapping = Instant(clip, SnareThrowReleaseNormalized);
            // Fits the clip to the equipped weapon's attack interval.
            return new Mapping
            {
                clip = mapping.clip,
                upperBody = mapping.upperBody,
                instantDuration = mapping.instantDuration,
                alignReleaseToCast = mapping.alignReleaseToCast,
                fitSwingInterval = true
            };
        }

        private static Mapping MageStaffCycle()
        {
            // PlayMapping ignores the MageStaffA1 id set here and plays MageStaffClip for the
            // running index instead.
            Mapping mapping = Swing(WTSkillClipId.MageStaffA1);
            mapping.mageStaffCycle = true;
            return mapping;
        }

        private static WTSkillClipId MageStaffClip(int index)
        {
            // Index 0, and any value outside 1..2, maps to MageStaffA1.
            switch (index)
            {
                case 1:
                    return WTSkillClipId.MageStaffA2;
                case 2:
                    return WTSkillClipId.MageStaffA3;
                default:
                    return WTSkillClipId.MageStaffA1;
            }
        }

        private static Mapping ClawPair(float duration)
        {
            // ClawA1 is only the reported id; PlayMapping alternates ClawA1 and ClawA2 through
            // clawPairSecond.
            return new Mapping { clip = WTSkillClipId.ClawA1, instantDuration = duration, clawPair = true };
        }
    }
}
