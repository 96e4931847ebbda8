using System;
using System.Collections.Generic;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
using Object = UnityEngine.Object;
#endif

namespace ElriTec.SkillStudio
{
    [Serializable]
    public class WT_SkillVfxEvent
    {
        public string displayName = "VFX";
        public GameObject sourcePrefab;
        public string sourceGuid = string.Empty;
        public string sourceField = string.Empty;
        public WT_SkillVfxOrigin origin;
        public WT_SkillVfxEventType eventType;
        public WT_SkillAttachment attachment;
        public string customTransformPath = string.Empty;
        public Vector3 localPosition;
        public Vector3 localEulerAngles;
        public Vector3 localScale = Vector3.one;
        public WT_SkillTriggerMode triggerMode;
        public float startTime;
        public float normalizedStart;
        public float duration = 0.5f;
        public float projectileTravelDuration = 0.6f;
        public bool useOriginalColour = true;
        public bool recolourWholeEffect = true;
        [ColorUsage(true, true)] public Color colour = Color.white;
        [Range(0f, 4f)] public float colourIntensity = 1f;
        public List<WT_SkillColourSource> colourSources = new List<WT_SkillColourSource>();
        public List<WT_SkillVfxMaterialSlotInfo> materialSlots = new List<WT_SkillVfxMaterialSlotInfo>();
        public WT_SkillRecolourStatus recolourStatus;

        public bool IsGameplayLocked => origin == WT_SkillVfxOrigin.GameplayLocked;
        public bool CanRemove => origin == WT_SkillVfxOrigin.NewSidecar;
        public bool CanReplaceSource => origin == WT_SkillVfxOrigin.NewSidecar;
        public string libraryStatus = string.Empty;
    }

    [CreateAssetMenu(menuName = "Wandering Tales/Skill Presentation", fileName = "WT_SkillPresentation")]
    public class WT_SkillPresentation : ScriptableObject
    {
        public string skillName = "New Skill";
        public string sourceSkillGuid = string.Empty;
        public string sourceSkillName = string.Empty;
        public string sourceSkillType = string.Empty;
        public quaviNix.PlayerBaseClass baseClass;
        public quaviNix.SpecializationId specialization;
        public GameObject characterPrefab;
        public bool characterAssignedByUser;
        public string characterGuid = string.Empty;
        public WT_SkillAnimationResolvedSource runtimeAnimationSource;
        public string runtimeAnimationParameter = string.Empty;
        public float runtimeAnimationPresentationDuration = 0.25f;
        public AnimationClip runtimeResolvedClip;
        public string runtimeResolvedClipGuid = string.Empty;
        public string animationResolutionWarning = string.Empty;
        public bool usePreviewAnimationOverride;
        public AnimationClip animationClip;
        public string animationGuid = string.Empty;
        public float animationPlaybackSpeed = 1f;
        public string animatorStateName = string.Empty;
        public string animationRouteDisplay = string.Empty;
        public float previewAnimationStartSeconds;

        /// <summary>Effective preview clip. Custom preview selections take precedence; resolved runtime clips are the default.</summary>
        public AnimationClip PreviewClip =>
            usePreviewAnimationOverride && animationClip != null ? animationClip : runtimeResolvedClip;

        /// <summary>
        /// Length of the preview's playable range in seconds. Without trim this is
        /// <c>clipLength</c>. With trim the end is <c>clipLength</c>;
        /// clamped so <c>0 &lt;= trimStart &lt;= trimEnd &lt;= clipLength</c>.
        /// </summary>
        public static float PreviewPlayableLength(float clipLength, float trimStartSeconds,
            bool useTrim)
        {
            return PreviewPlayableLength(clipLength, trimStartSeconds, clipLength, useTrim);
        }

        /// <summary>Two-sided trim: end <c>&lt;= 0</c> resolves to clip length; ordering and bounds clamped.</summary>
        public static float PreviewPlayableLength(float clipLength, float trimStartSeconds,
            float trimEndSeconds, bool useTrim)
        {
            if (clipLength <= 0f)
            {
                return 0f;
            }

            if (!useTrim)
            {
                return clipLength;
            }

            float start = Mathf.Clamp(trimStartSeconds, 0f, clipLength);
            float end = trimEndSeconds <= 0f ? clipLength : Mathf.Clamp(trimEndSeconds, 0f, clipLength);
            if (end < start)
            {
                end = start;
            }

            return Mathf.Max(0f, end - start);
        }

        /// <summary>
        /// Map a playable-range timeline time (in <c>[0, playableLength]</c>) to source-clip seconds
        /// using left-only trim. Without trim returns <paramref name="timelineTime"/> clamped to
        /// <c>[0, clipLength]</c>.
        /// </summary>
        public static float PreviewSampleTime(float clipLength, float timelineTime,
            float trimStartSeconds, bool useTrim)
        {
            return PreviewSampleTime(clipLength, timelineTime, trimStartSeconds, clipLength, useTrim);
        }

        /// <summary>Two-sided mapping honours left offset and keeps source inside <c>[trimStart, trimEnd]</c>.</summary>
        public static float PreviewSampleTime(float clipLength, float timelineTime,
            float trimStartSeconds, float trimEndSeconds, bool useTrim)
        {
            if (clipLength <= 0f)
            {
                return 0f;
            }

            if (!useTrim)
            {
                return Mathf.Clamp(timelineTime, 0f, clipLength);
            }

            float start = Mathf.Clamp(trimStartSeconds, 0f, clipLength);
            float end = trimEndSeconds <= 0f ? clipLength : Mathf.Clamp(trimEndSeconds, start, clipLength);
            float playable = Mathf.Max(0f, end - start);
            float t = Mathf.Clamp(timelineTime, 0f, playable);
            return Mathf.Clamp(start + t, start, end);
        }
        public const string PreviewTrimNotice = "PREVIEW ONLY — not applied to gameplay.";
        public GameObject presentationPrefab;
        public string presentationPrefabGuid = string.Empty;
        public Vector3 previewTargetPosition = new Vector3(0f, 1f, 5f);
        public List<WT_SkillVfxEvent> vfxEvents = new List<WT_SkillVfxEvent>();

        #region Frame-based preview time mapping

        /// <summary>Integer preview frame for a seconds value at <paramref name="frameRate"/>; clamps to <c>&gt;= 0</c>.</summary>
        public static int FrameAtTime(float time, float frameRate)
        {
            float fps = frameRate > 0f ? frameRate : 30f;
            return Mathf.Max(0, Mathf.RoundToInt(time * fps));
        }

        /// <summary><c>frame / frameRate</c>, clamped to <c>&gt;= 0</c>. Frame is interpreted at the supplied frame rate.</summary>
        public static float TimeAtFrame(int frame, float frameRate)
        {
            float fps = frameRate > 0f ? frameRate : 30f;
            return Mathf.Max(0, frame) / fps;
        }

        /// <summary>Per-event source start in seconds (trim not applied).</summary>
        public static float PreviewEventSourceStart(WT_SkillVfxEvent evt, IList<WT_SkillVfxEvent> events,
            float clipLength)
        {
            if (evt == null)
            {
                return 0f;
            }

            if (evt.triggerMode == WT_SkillTriggerMode.NormalizedAnimationTime)
            {
                return evt.normalizedStart * Mathf.Max(0f, clipLength);
            }

            if (evt.triggerMode == WT_SkillTriggerMode.OnPreviewImpact)
            {
                return PreviewImpactSourceTime(events, clipLength);
            }

            return evt.startTime;
        }

        /// <summary>Latest projectile landing time in source-clip seconds: <c>max(source start + travel)</c>.</summary>
        public static float PreviewImpactSourceTime(IList<WT_SkillVfxEvent> events, float clipLength)
        {
            float impact = 0f;
            if (events == null)
            {
                return impact;
            }

            float clip = Mathf.Max(0f, clipLength);
            for (int i = 0; i < events.Count; i++)
            {
                WT_SkillVfxEvent evt = events[i];
                if (evt == null || evt.eventType != WT_SkillVfxEventType.Projectile)
                {
                    continue;
                }

                float eventStart = evt.triggerMode == WT_SkillTriggerMode.NormalizedAnimationTime
                    ? evt.normalizedStart * clip
                    : evt.startTime;
                impact = Mathf.Max(impact, eventStart + evt.projectileTravelDuration);
            }

            return impact;
        }

        /// <summary>Preview timeline position for a source-clip time after applying left trim.</summary>
        public static float PreviewEventTimelineTime(float sourceTime, float trimSeconds, bool useTrim)
        {
            if (!useTrim)
            {
                return sourceTime;
            }

            return sourceTime - Mathf.Max(0f, trimSeconds);
        }
        #endregion
    }
}
