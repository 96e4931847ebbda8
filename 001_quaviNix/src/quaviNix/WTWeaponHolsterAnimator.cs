/*
 * Plays holster clips on an Animator, either one clip on a shared upper layer or a pair of clips
 * on separate left and right layers. It finds three layers by name, sets their weights and speed
 * float parameters, and jumps each layer to a state named after its clip. Every public method
 * calls CacheLayers first, so the layer indices follow whatever controller is currently assigned;
 * NotifyControllerApplied does the same on request. Each play attempt is summarised as text in
 * LastPlayDump, and DescribeLive builds a fuller snapshot of the live layers and states. StopAll
 * returns every found layer to the idle state with zero weight.
 */
using System.Text;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Drives weapon-draw clips through runtime holster layers.
    /// The speed parameter is set before Play, so reverse playback starts near the end of the clip.
    /// </summary>
    public sealed class WTWeaponHolsterAnimator
    {
        /// <summary>
        /// Layer names must match Animator.GetLayerName exactly; a layer that is not found keeps
        /// index -1, and the code that would touch it is skipped.
        /// </summary>
        public const string LayerUpper = "WT_Holster_Upper";
        public const string LayerLeft = "WT_Holster_L";
        public const string LayerRight = "WT_Holster_R";
        public const string StateIdle = "HolsterIdle";
        /// <summary>
        /// SetSpeed writes these float parameters only when the controller declares a parameter
        /// with that exact name.
        /// </summary>
        public const string SpeedUpper = "WT_HolsterSpeed_Upper";
        public const string SpeedLeft = "WT_HolsterSpeed_L";
        public const string SpeedRight = "WT_HolsterSpeed_R";

        private readonly Animator animator;
        /// <summary>
        /// An index of -1 means the layer was not found on the current controller.
        /// </summary>
        private int layerUpper = -1;
        private int layerLeft = -1;
        private int layerRight = -1;

        /// <summary>
        /// PlaySingle sets this text on every path, including its two early exits, while PlayDual
        /// with a null animator leaves the previous value in place.
        /// </summary>
        public string LastPlayDump { get; private set; }

        public WTWeaponHolsterAnimator(Animator animator)
        {
            this.animator = animator;
            CacheLayers();
        }

        /// <summary>
        /// Only the upper layer is checked, so the left and right layers may still be missing while
        /// this returns true.
        /// </summary>
        public bool HasHolsterLayers { get { return layerUpper >= 0; } }

        public void NotifyControllerApplied()
        {
            CacheLayers();
        }

        public void PlaySingle(bool leftSide, AnimationClip clip, bool reverse)
        {
            // The layers are looked up again here because the controller may have been swapped
            // since the last call.
            CacheLayers();
            if (animator == null || clip == null || layerUpper < 0)
            {
                LastPlayDump = "PlaySingle skipped animator=" + (animator != null) + " clip=" + (clip != null ? clip.name : "null") + " layerUpper=" + layerUpper;
                return;
            }

            // With reverse=true, speed is -1 and the start time is 0.999 (normalized), so the clip
            // runs from almost its end back toward 0; with reverse=false it is speed 1 from time
            // 0.
            float speed = reverse ? -1f : 1f;
            float time = reverse ? 0.999f : 0f;

            // The state is found by the hash of the clip's name, so the upper layer needs a state
            // named exactly like the clip.
            int upperHash = Animator.StringToHash(clip.name);

            // This return comes before SetLayerWeights runs, so a missing state leaves every layer
            // weight as it was.
            if (!animator.HasState(layerUpper, upperHash))
            {
                LastPlayDump = "MISSING STATE " + clip.name + " on WT_Holster_Upper ctrl=" + ControllerName()
                    + " human=" + clip.isHumanMotion;
                Debug.LogError(LastPlayDump);
                return;
            }

            // Only the upper layer is turned on, and both hand layers are turned off.
            SetLayerWeights(1f, 0f, 0f);
            SetSpeed(SpeedUpper, speed);
            animator.Play(clip.name, layerUpper, time);
            // A zero-length Update applies the Play call now, so the state info read next shows
            // the new state and not the previous frame's.
            animator.Update(0f);

            AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(layerUpper);
            LastPlayDump = "single clip=" + clip.name + " human=" + clip.isHumanMotion
                + " reverse=" + reverse + " layer=" + layerUpper
                + " weight=" + animator.GetLayerWeight(layerUpper).ToString("0.00")
                + " state=" + StateName(info) + " n=" + info.normalizedTime.ToString("0.00")
                + " speed=" + info.speed.ToString("0.00")
                + " paramSpeed=" + (HasParameter(SpeedUpper) ? animator.GetFloat(SpeedUpper).ToString("0.00") : "-")
                + " len=" + info.length.ToString("0.00")
                + " ctrl=" + ControllerName();
        }

        public void PlayDual(AnimationClip leftClip, AnimationClip rightClip, bool reverse)
        {
            CacheLayers();
            if (animator == null)
            {
                return;
            }

            float speed = reverse ? -1f : 1f;
            float time = reverse ? 0.999f : 0f;
            // Both hand layers get weight 1 even when only one clip is given, and the upper layer
            // is turned off.
            SetLayerWeights(0f, 1f, 1f);
            SetSpeed(SpeedLeft, speed);
            SetSpeed(SpeedRight, speed);
            // Each side is skipped on its own when its clip is null or its layer is missing, and
            // unlike PlaySingle there is no HasState check before Play.
            if (leftClip != null && layerLeft >= 0)
            {
                animator.Play(leftClip.name, layerLeft, time);
            }
            if (rightClip != null && layerRight >= 0)
            {
                animator.Play(rightClip.name, layerRight, time);
            }
            animator.Update(0f);
            LastPlayDump = "dual L=" + (leftClip != null ? leftClip.name : "null") + " R=" + (rightClip != null ? rightClip.name : "null")
                + " reverse=" + reverse + " wL=" + (layerLeft >= 0 ? animator.GetLayerWeight(layerLeft).ToString("0.00") : "-")
                + " wR=" + (layerRight >= 0 ? animator.GetLayerWeight(layerRight).ToString("0.00") : "-")
                + " ctrl=" + ControllerName();
        }

        /// <summary>
        /// Each found layer needs a state named HolsterIdle for Stop to land on it.
        /// </summary>
        public void StopAll()
        {
            CacheLayers();
            SetLayerWeights(0f, 0f, 0f);
            Stop(layerUpper);
            Stop(layerLeft);
            Stop(layerRight);
        }

        /// <summary>Full dump of the live animator state, for troubleshooting only.</summary>
        public string DescribeLive()
        {
            CacheLayers();
            if (animator == null)
            {
                return "no animator";
            }

            return "ctrl=" + ControllerName()
                + " avatar=" + (animator.avatar != null ? animator.avatar.name : "none")
                + " human=" + animator.isHuman
                + " layers=" + DescribeLayers()
                + " upper=" + layerUpper + "@" + Weight(layerUpper)
                + " L=" + layerLeft + "@" + Weight(layerLeft)
                + " R=" + layerRight + "@" + Weight(layerRight)
                + " upperState=" + DescribeState(layerUpper)
                + " leftState=" + DescribeState(layerLeft)
                + " rightState=" + DescribeState(layerRight);
        }

        private string DescribeLayers()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < animator.layerCount; i++)
            {
                if (i > 0) sb.Append('|');
                sb.Append(i).Append(':').Append(animator.GetLayerName(i)).Append('@').Append(animator.GetLayerWeight(i).ToString("0.00"));
            }
            return sb.ToString();
        }

        private string DescribeState(int layer)
        {
            // A missing layer is shown as "-" and is not queried.
            if (layer < 0)
            {
                return "-";
            }
            AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(layer);
            return StateName(info) + " n=" + info.normalizedTime.ToString("0.00") + " spd=" + info.speed.ToString("0.00") + " mul=" + info.speedMultiplier.ToString("0.00");
        }

        private void CacheLayers()
        {
            layerUpper = Index(LayerUpper);
            layerLeft = Index(LayerLeft);
            layerRight = Index(LayerRight);
        }

        private int Index(string layerName)
        {
            if (animator == null)
            {
                return -1;
            }
            // When two layers share a name, the lowest index wins.
            for (int i = 0; i < animator.layerCount; ++i)
            {
                if (animator.GetLayerName(i) == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        private void SetLayerWeights(float upper, float left, float right)
        {
            // Only layers that were found get a weight, so a missing layer is silently left out.
            if (layerUpper >= 0) animator.SetLayerWeight(layerUpper, upper);
            if (layerLeft >= 0) animator.SetLayerWeight(layerLeft, left);
            if (layerRight >= 0) animator.SetLayerWeight(layerRight, right);
        }

        private void SetSpeed(string parameter, float speed)
        {
            if (animator != null && HasParameter(parameter))
            {
                animator.SetFloat(parameter, speed);
            }
        }

        private void Stop(int layer)
        {
            if (layer < 0 || animator == null)
            {
                return;
            }
            // The layer is jumped to the idle state at time 0 and then weighted out.
            animator.Play(StateIdle, layer, 0f);
            animator.SetLayerWeight(layer, 0f);
        }

        private string Weight(int layer)
        {
            if (layer < 0)
            {
                return "-";
            }
            return animator.GetLayerWeight(layer).ToString("0.00");
        }

        private string ControllerName()
        {
            return animator != null && animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "none";
        }

        private static string StateName(AnimatorStateInfo info)
        {
            // The idle name is tried first, then each take-out name in array order. If none match,
            // the short name hash is shown as a number.
            if (info.IsName(StateIdle))
            {
                return StateIdle;
            }
            for (int i = 0; i < TakeOutStateNames.Length; ++i)
            {
                if (info.IsName(TakeOutStateNames[i]))
                {
                    return TakeOutStateNames[i];
                }
            }
            return info.shortNameHash.ToString();
        }

        private bool HasParameter(string name)
        {
            // The parameters are scanned linearly on every call; callers make sure the animator is
            // non-null first.
            AnimatorControllerParameter[] parameters = animator.parameters;
            for (int i = 0; i < parameters.Length; ++i)
            {
                if (parameters[i].name == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// These are the only take-out state names StateName can report by name; any other state
        /// appears as its hash.
        /// </summary>
        private static readonly string[] TakeOutStateNames =
        {
            "Item_TakeOut_L_1", "Item_TakeOut_R_1",
            "Item_TakeOut_L_2", "Item_TakeOut_R_2",
            "Item_TakeOut_L_3", "Item_TakeOut_R_3",
            "Item_TakeOut_L_4", "Item_TakeOut_R_4"
        };
    }
}
