/*
 * Drives the local player's cast bar each frame, choosing what to show in a fixed priority order.
 * A skill cast with a cast time comes first, then a Return Rune channel reported by the player,
 * then any recent feedback text as a bare line without the slider; with none of these the panel is
 * hidden. The feedback is static, so static callers can set it even when no bar instance is
 * active, and it expires on unscaled time.
 */
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    /// <summary>
    /// The local player's cast bar: the skill being cast, or the Return Rune channel that the
    /// server runs, and for a moment afterwards a short line of feedback (why a Return Rune could
    /// not start, or how it ended).
    /// </summary>
    public class UICastBar : MonoBehaviour
    {
        public GameObject panel;
        public Slider slider;
        public Text skillNameText;
        public Text progressText;
        public float feedbackSeconds = 2f;

        const string ReturnRuneName = "Return Rune";

        // Feedback outlives the bar object that shows it, so it is kept here.
        static string feedback;
        /// <summary>
        /// Compared with Time.unscaledTime, so the message lasts its real seconds even when the
        /// time scale changes.
        /// </summary>
        static float feedbackUntil;

        public static void ShowReturnRuneFeedback(string text)
        {
            feedback = text;
            feedbackUntil = Time.unscaledTime + FeedbackSeconds();
        }

        public static void ShowReturnRuneOutcome(bool completed)
        {
            ShowReturnRuneFeedback(completed ? ReturnRuneName + " complete" : ReturnRuneName + " interrupted");
        }

        static float FeedbackSeconds()
        {
            // Inactive bars are included so their configured duration is used; with no bar in the
            // scene at all, 2 seconds is used.
            UICastBar bar = FindAnyObjectByType<UICastBar>(FindObjectsInactive.Include);
            return bar != null ? bar.feedbackSeconds : 2f;
        }

        void Update()
        {
            Player player = Player.localPlayer;
            if (player == null)
            {
                panel.SetActive(false);
                return;
            }

            Skills skills = player.skills;
            // Requiring a cast time above zero skips instant casts and keeps the division below
            // from dividing by zero.
            if (player.state == "CASTING" && skills != null && 0 <= skills.currentSkill && skills.currentSkill < skills.skills.Count &&
                skills.skills[skills.currentSkill].castTime > 0f)
            {
                Skill skill = skills.skills[skills.currentSkill];
                float total = skill.castTime;
                float remaining = skill.CastTimeRemaining();
                // For example, a 2 second cast with 0.5 seconds left gives progress 0.75 and the
                // text "0.5s".
                Show(skill.name, (total - remaining) / total, remaining);
            }
            else if (player.WTTryGetReturnRuneProgress(out float normalized, out float secondsRemaining))
            {
                Show(ReturnRuneName, normalized, secondsRemaining);
            }
            else if (!string.IsNullOrEmpty(feedback) && Time.unscaledTime < feedbackUntil)
            {
                panel.SetActive(true);
                // Feedback shows only the text, so the slider is hidden.
                if (slider != null) slider.gameObject.SetActive(false);
                skillNameText.text = feedback;
                if (progressText != null) progressText.text = "";
            }
            else panel.SetActive(false);
        }

        void Show(string title, float progress, float secondsRemaining)
        {
            panel.SetActive(true);
            if (slider != null)
            {
                slider.gameObject.SetActive(true);
                // The slider expects a value from 0 to 1, so the progress is clamped to that
                // range.
                slider.value = Mathf.Clamp01(progress);
            }
            skillNameText.text = title;
            if (progressText != null) progressText.text = secondsRemaining.ToString("F1") + "s";
        }
    }
}
