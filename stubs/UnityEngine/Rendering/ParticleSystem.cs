// Stand-in for the engine: particle systems as plain data. Module settings and the play state are kept;
// particles are only counted, living their start lifetime after they are emitted.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        // Module settings; the module structs are views on these, as in the engine.
        internal class Settings
        {
            public float duration = 5f;
            public bool loop = true, prewarm, playOnAwake = true;
            public MinMaxCurve startDelay, startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
            public ParticleSystemCullingMode cullingMode;

            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance;
            public Burst[] bursts = new Burst[0];

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, radiusThickness = 1f, randomDirectionAmount;
            public Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;

            public bool collisionEnabled, lightsEnabled, trailsEnabled;
            public bool colorEnabled;
            public MinMaxGradient color = Color.white;
            public bool sizeEnabled;
            public MinMaxCurve size = 1f;
            public bool velocityEnabled;
            public MinMaxCurve x, y, z, orbitalX, orbitalY, radial;
            public ParticleSystemSimulationSpace velocitySpace;
            public bool noiseEnabled;
            public MinMaxCurve strength = 1f, scrollSpeed;
            public float frequency = 0.5f;
            public bool damping = true;
            public ParticleSystemNoiseQuality quality;
        }

        readonly Settings s = new Settings();
        bool playing;
        float playStart;
        float lastBorn = float.NegativeInfinity;

        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
        }

        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => s.bursts = bursts ?? new Burst[0];
        }

        public struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
            public float randomDirectionAmount { get => s.randomDirectionAmount; set => s.randomDirectionAmount = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        public struct CollisionModule
        {
            readonly Settings s;
            internal CollisionModule(Settings s) { this.s = s; }
            public bool enabled { get => s.collisionEnabled; set => s.collisionEnabled = value; }
        }

        public struct LightsModule
        {
            readonly Settings s;
            internal LightsModule(Settings s) { this.s = s; }
            public bool enabled { get => s.lightsEnabled; set => s.lightsEnabled = value; }
        }

        public struct TrailModule
        {
            readonly Settings s;
            internal TrailModule(Settings s) { this.s = s; }
            public bool enabled { get => s.trailsEnabled; set => s.trailsEnabled = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly Settings s;
            internal ColorOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly Settings s;
            internal SizeOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly Settings s;
            internal VelocityOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public MinMaxCurve x { get => s.x; set => s.x = value; }
            public MinMaxCurve y { get => s.y; set => s.y = value; }
            public MinMaxCurve z { get => s.z; set => s.z = value; }
            public MinMaxCurve orbitalX { get => s.orbitalX; set => s.orbitalX = value; }
            public MinMaxCurve orbitalY { get => s.orbitalY; set => s.orbitalY = value; }
            public MinMaxCurve radial { get => s.radial; set => s.radial = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
        }

        public struct NoiseModule
        {
            readonly Settings s;
            internal NoiseModule(Settings s) { this.s = s; }
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public MinMaxCurve strength { get => s.strength; set => s.strength = value; }
            public float frequency { get => s.frequency; set => s.frequency = value; }
            public MinMaxCurve scrollSpeed { get => s.scrollSpeed; set => s.scrollSpeed = value; }
            public bool damping { get => s.damping; set => s.damping = value; }
            public ParticleSystemNoiseQuality quality { get => s.quality; set => s.quality = value; }
        }

        public struct Burst
        {
            public float time { get; set; }
            public short count { get; set; }
            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
            }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMax = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            /// <summary>
            /// In Unity these colours and the gradient are public properties and the struct also
            /// has a mode. Here they can only be read inside this assembly, and no mode records
            /// which constructor was used.
            /// </summary>
            internal Color colorMin { get; set; }
            internal Color colorMax { get; set; }
            internal Gradient gradient { get; set; }

            public MinMaxGradient(Color color) : this() { colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public MainModule main => new MainModule(s);
        public EmissionModule emission => new EmissionModule(s);
        public ShapeModule shape => new ShapeModule(s);
        public CollisionModule collision => new CollisionModule(s);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(s);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(s);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(s);
        public NoiseModule noise => new NoiseModule(s);
        public LightsModule lights => new LightsModule(s);
        public TrailModule trails => new TrailModule(s);

        public bool isPlaying => playing && (s.loop || Time.time - playStart < s.duration);

        IEnumerable<ParticleSystem> Family(bool withChildren)
            => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        /// <summary>
        /// The main module's startDelay and prewarm are ignored here. Emission counts as starting
        /// at the moment of the call, while Unity first waits out startDelay and can start a
        /// prewarmed system as if one loop had already run.
        /// </summary>
        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem p in Family(withChildren))
            {
                p.playing = true;
                p.playStart = Time.time;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Family(withChildren))
            {
                if (p.isPlaying) p.lastBorn = Time.time;
                p.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.lastBorn = float.NegativeInfinity;
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (ParticleSystem p in Family(withChildren)) p.lastBorn = float.NegativeInfinity;
        }

        /// <summary>
        /// Only the moment of emission is recorded; the count matters only for being positive, so
        /// Emit(1) and Emit(500) leave the same state. Unity emits that many particles, and its
        /// maxParticles limit applies to them.
        /// </summary>
        public void Emit(int count)
        {
            if (count > 0) lastBorn = Time.time;
        }

        // Alive while it plays or while the last particles born, living the longest start lifetime, remain.
        public bool IsAlive(bool withChildren = true)
        {
            foreach (ParticleSystem p in Family(withChildren))
            {
                if (p.isPlaying) return true;
                // Example of a system that does not loop, with duration 5 and start lifetime 5,
                // played at time 0. isPlaying holds until time 5; after that the last births count
                // as at 5, so IsAlive stays true until time 10. Only startLifetime.constantMax is
                // used, whatever its mode, where Unity tracks each particle's own lifetime.
                float born = p.playing ? Mathf.Max(p.lastBorn, p.playStart + p.s.duration) : p.lastBorn;
                if (Time.time - born < p.s.startLifetime.constantMax) return true;
            }
            return false;
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    public enum ParticleSystemNoiseQuality { Low = 0 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemCullingMode { AlwaysSimulate = 3 }
    public enum ParticleSystemRenderSpace { View = 0 }
}
