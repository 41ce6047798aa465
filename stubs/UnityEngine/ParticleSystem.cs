// Stand-in for UnityEngine.ParticleSystem: its main, emission and shape settings, play state and live particles, aged by game time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        // Settings of particles the system emits itself; particles set through SetParticles carry their own.
        private const float EmittedLifetime = 5f, EmittedSize = 1f;

        private bool playOnAwake = true;
        private ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        private int maxParticles = 1000;
        private bool emissionEnabled = true;
        private float rateOverTime = 10f;
        private bool shapeEnabled = true;

        private Particle[] particles = new Particle[0];
        private int count;
        private bool playing;
        private bool stopping;
        private float lastUpdate;
        private float emissionDebt;
        private uint nextSeed = 1;

        // Added with playOnAwake on, the system starts playing at once, as the engine's does.
        public ParticleSystem()
        {
            lastUpdate = Time.time;
            playing = playOnAwake;
        }

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }

        public bool isPlaying { get { return playing; } }

        public void Play() { Play(true); }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.Advance();
                system.playing = true;
                system.stopping = false;
            }
        }

        public void Stop() { Stop(true); }

        public void Stop(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.Advance();
                system.stopping = system.playing || system.stopping;
                system.playing = false;
            }
        }

        // Runs t seconds of emission and ageing at once, then leaves the system paused until Play.
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.Advance();
                if (restart) { system.count = 0; system.emissionDebt = 0f; }
                system.Step(t, true);
                system.playing = system.stopping = false;
            }
        }

        public void SetParticles(Particle[] particles, int size)
        {
            Advance();
            count = Math.Max(0, Math.Min(Math.Min(size, particles.Length), maxParticles));
            this.particles = new Particle[count];
            Array.Copy(particles, this.particles, count);
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        // Brings the particles up to the current game time while the system plays or its last particles die out.
        private void Advance()
        {
            float now = Time.time;
            if (playing || stopping) Step(now - lastUpdate, playing);
            lastUpdate = now;
        }

        private void Step(float seconds, bool emit)
        {
            if (seconds <= 0f) return;
            int kept = 0;
            for (int index = 0; index < count; index++)
            {
                Particle particle = particles[index];
                particle.remainingLifetime -= seconds;
                if (particle.remainingLifetime > 0f) particles[kept++] = particle;
            }
            count = kept;
            if (emit && emissionEnabled)
            {
                emissionDebt += rateOverTime * seconds;
                int emitted = (int)emissionDebt;
                emissionDebt -= emitted;
                // Every emitted particle starts at this single point. The shape settings are
                // stored but never used, unlike Unity, whose shape module spreads particles out.
                Vector3 origin = simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero;
                for (int index = 0; index < emitted && count < maxParticles; index++)
                {
                    if (count == particles.Length) Array.Resize(ref particles, Math.Max(16, particles.Length * 2));
                    particles[count++] = new Particle
                    {
                        position = origin, startSize = EmittedSize, startColor = new Color32(255, 255, 255, 255),
                        startLifetime = EmittedLifetime, remainingLifetime = EmittedLifetime, randomSeed = nextSeed++
                    };
                }
            }
            if (count == 0) stopping = false;
        }

        internal override Object Copy()
        {
            ParticleSystem copy = (ParticleSystem)base.Copy();
            copy.particles = (Particle[])particles.Clone();
            return copy;
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public float startSize { get; set; }
            public float rotation { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public uint randomSeed { get; set; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            public bool playOnAwake { get { return system.playOnAwake; } set { system.playOnAwake = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return system.simulationSpace; } set { system.simulationSpace = value; } }

            public int maxParticles
            {
                get { return system.maxParticles; }
                set
                {
                    system.Advance();
                    system.maxParticles = Math.Max(0, value);
                    system.count = Math.Min(system.count, system.maxParticles);
                }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system) { this.system = system; }

            public bool enabled { get { return system.emissionEnabled; } set { system.emissionEnabled = value; } }
            public float rateOverTimeMultiplier { get { return system.rateOverTime; } set { system.rateOverTime = value; } }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;

            internal ShapeModule(ParticleSystem system) { this.system = system; }

            public bool enabled { get { return system.shapeEnabled; } set { system.shapeEnabled = value; } }
        }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }

    public enum ParticleSystemVertexStream { Position, Normal, Tangent, Color, UV, UV2, Custom1, Custom2 }
}
