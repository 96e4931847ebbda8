// Stand-in for the engine: time. Every frame advances by the same step (EngineLoop.FrameStep), so runs
// repeat exactly; realtimeSinceStartup follows the same clock.
namespace UnityEngine
{
    public static class Time
    {
        static float s_TimeScale = 1f;

        internal static bool inFixedTimeStep;
        internal static float s_Time, s_UnscaledTime, s_DeltaTime, s_UnscaledDeltaTime, s_FixedTime;
        internal static int s_FrameCount;

        public static float time => inFixedTimeStep ? s_FixedTime : s_Time;
        public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float realtimeSinceStartup => s_UnscaledTime;
        public static int frameCount => s_FrameCount;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = value < 0f ? 0f : value; }
        }

        internal static void Advance(float step)
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = step;
            s_UnscaledTime += step;
            // In Unity, deltaTime is capped by Time.maximumDeltaTime. This stub takes the scaled
            // step as it is, with no cap.
            s_DeltaTime = step * s_TimeScale;
            s_Time += s_DeltaTime;
        }

        internal static void Reset()
        {
            s_Time = s_UnscaledTime = s_DeltaTime = s_UnscaledDeltaTime = s_FixedTime = 0f;
            s_FrameCount = 0;
            s_TimeScale = 1f;
            fixedDeltaTime = 0.02f;
            inFixedTimeStep = false;
        }
    }
}
