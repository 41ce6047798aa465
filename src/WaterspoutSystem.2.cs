/*
 * Decides when and where waterspouts exist, shows the active one, and passes its forces to riders,
 * fish and ships. Rain windows and natural spouts come from hashes of the world id, a 2400-second
 * cycle and map grid cells, so every client gets the same ones. The ocean_tornado command, a
 * scheduled start, or a shared start received from elsewhere can override them. Each frame, Draw
 * picks the vortex to show and stores it in the active field. ApplyForce then reads that field, so
 * Draw has to run first. SyncWorld wipes all state whenever the world object changes.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace OceanPhenomena
{
    internal sealed class WaterspoutSystem : IDisposable
    {
        const float Duration = 600f;
        const float CycleSeconds = 2400f;
        const float RainDuration = 720f;
        const float RainChance = 0.33f;
        const float RainLead = 45f;
        const float EncounterDelay = 20f;
        const float SpawnSpread = 40f;
        const float CellSize = 192f;
        const float NaturalChance = 0.08f;
        const float TravelSpeed = 1.1f;
        const float SightRange = 240f;
        readonly WaterspoutVisual visual;
        readonly WaterspoutFish fish = new WaterspoutFish();
        readonly WaterspoutRiders riders = new WaterspoutRiders();
        readonly WaterspoutShips capturedShips;
        readonly Action onPreviewStarted;
        readonly List<Vortex> nearby = new List<Vortex>(24);
        /// <summary>
        /// Caches the water check for each natural candidate, keyed by its hash. It is cleared when
        /// the cycle changes.
        /// </summary>
        readonly Dictionary<uint, bool> checkedRoutes = new Dictionary<uint, bool>();
        World world;
        Vortex? preview;
        Vortex? active;
        double? enteredRainAt;
        double? scheduledRain;
        double? windStarted;
        /// <summary>
        /// Starts at MinValue so the first search always counts as a new cycle.
        /// </summary>
        long routeCycle = long.MinValue;
        float nextSearch;
        readonly Action<float, float> playWind;
        readonly Action stopWind;

        public bool HasActive { get; private set; }

        struct Vortex
        {
            public Vector3 Origin;
            public Vector3 Velocity;
            public float TurnRadius;
            public double Start;
            public uint Seed;
            /// <summary>
            /// With no turn radius the vortex moves in a straight line. Otherwise it follows a
            /// circle that bends to the left of its heading. After a quarter turn it is one radius
            /// ahead and one radius to the side. Time is held between 0 and Duration, so the vortex
            /// stops at its end point.
            /// </summary>
            public Vector3 Position(double time)
            {
                float t = Mathf.Clamp((float)(time - Start), 0f, Duration);
                if (TurnRadius <= 0f) return Origin + Velocity * t;
                Vector3 heading = Velocity.normalized;
                Vector3 side = Vector3.Cross(Vector3.up, heading);
                float angle = t * Velocity.magnitude / TurnRadius;
                return Origin + (heading * Mathf.Sin(angle) + side * (1f - Mathf.Cos(angle))) * TurnRadius;
            }

            public Vector3 VelocityAt(double time)
            {
                if (TurnRadius <= 0f) return Velocity;
                float angle = (float)(time - Start) * Velocity.magnitude / TurnRadius;
                return Velocity * Mathf.Cos(angle) + Vector3.Cross(Vector3.up, Velocity) * Mathf.Sin(angle);
            }

            /// <summary>
            /// Rises smoothly over the first 5 seconds and falls over the last 8 seconds. It is 0
            /// before Start and from Duration on. At 2.5 seconds it is 0.5.
            /// </summary>
            public float Strength(double time)
            {
                float t = (float)(time - Start);
                return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 5f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Duration - t) / 8f));
            }
        }

        public WaterspoutSystem(Shader shader, Action onPreviewStarted, Action<float, float> playWind = null, Action stopWind = null)
        {
            visual = new WaterspoutVisual(shader);
            capturedShips = new WaterspoutShips(new WaterspoutDebris());
            this.onPreviewStarted = onPreviewStarted;
            this.playWind = playWind;
            this.stopWind = stopWind;
            // Both arguments are checked before the world is touched. The command therefore
            // replies rather than throwing when used from the main menu.
            new Terminal.ConsoleCommand("ocean_tornado", "[start|stop] - preview a local waterspout.", args =>
            {
                var player = Player.m_localPlayer;
                var zones = ZoneSystem.instance;
                var generator = WorldGenerator.instance;
                if (!ZNet.instance || ZNet.World == null || !player || !zones || generator == null)
                    { args.Context.AddString("Join a world to use ocean_tornado."); return; }
                SyncWorld(ZNet.World);
                if (args.Length == 2 && string.Equals(args[1], "stop", StringComparison.OrdinalIgnoreCase))
                {
                    preview = null;
                    active = null;
                    Hide();
                    args.Context.AddString("Waterspout preview stopped.");
                    return;
                }

                if (args.Length != 2 || !string.Equals(args[1], "start", StringComparison.OrdinalIgnoreCase))
                    { args.Context.AddString("Usage: ocean_tornado start|stop"); return; }

                var ship = Ship.GetLocalShip();
                Transform origin = ship ? ship.transform : player.transform;
                Vector3 flat = origin.forward;
                flat.y = 0f;
                flat.Normalize();
                double now = ZNet.instance.GetTimeSeconds();
                // Tries eight directions 45 degrees apart, 36 m out, with each vortex heading back
                // toward the caller. The first ring uses a 28 m turn radius, and the tighter 17 m
                // ring is tried only if all eight fail.
                for (int ringIndex = 0; ringIndex < 2; ++ringIndex)
                for (int attempt = 0; attempt < 8; ++attempt)
                {
                    Vector3 direction = Quaternion.Euler(0f, attempt * RainLead, 0f) * flat;
                    Vector3 spawn = origin.position + direction * 36f;
                    spawn.y = zones.m_waterLevel;
                    var candidate = new Vortex
                    {
                        Origin = spawn, Velocity = -direction * TravelSpeed, TurnRadius = ringIndex == 0 ? 28f : 17f, Start = now,
                        Seed = OceanGlow.Hash((uint)(now * 10.0))
                    };
                    if (!PathIsWater(generator, candidate, zones.m_waterLevel, false)) continue;
                    preview = candidate;
                    onPreviewStarted();
                    // This check matches the one in ApplyForce. Fish and ships are only moved
                    // during a preview on a server with no peers, so the message warns about ship
                    // damage only then.
                    bool serverOnlyParty = ZNet.instance.IsServer() && ZNet.instance.GetPeerConnections() == 0;
                    args.Context.AddString(serverOnlyParty
                        ? "Waterspout spawned nearby for 10 minutes. It can destroy ships in its core."
                        : "Waterspout spawned nearby for 10 minutes. Only your player can be lifted in this preview.");
                    return;
                }
                args.Context.AddString("No clear water nearby. Try again farther offshore.");
            }, optionsFetcher: () => new List<string> { "start", "stop" });
        }

        internal void StartScheduled(World currentWorld, double now)
        {
            SyncWorld(currentWorld);
            // The scheduled time replaces the hashed rain start in Draw until RainDuration has
            // passed.
            scheduledRain = now;
        }

        internal void ExportPreview(out Vector3 origin, out Vector3 velocity, out float turnRadius, out int vortexSeed)
        {
            // With no preview, this exports zeros.
            Vortex value = preview.GetValueOrDefault();
            origin = value.Origin;
            velocity = value.Velocity;
            turnRadius = value.TurnRadius;
            vortexSeed = (int)value.Seed;
        }

        internal void StartSharedPreview(World currentWorld, Vector3 origin, Vector3 velocity,
            float turnRadius, double beganAt, uint seed)
        {
            SyncWorld(currentWorld);
            scheduledRain = null;
            preview = new Vortex { Origin = origin, Velocity = velocity, TurnRadius = turnRadius, Start = beganAt, Seed = seed };
            // Resetting these makes the wind ramp start over from zero for the shared spout.
            enteredRainAt = null;
            windStarted = null;
        }

        public void Draw(World currentWorld, Player player, Ship localShip, ZNet network, float seaLevel, bool naturalEnabled)
        {
            SyncWorld(currentWorld);
            double now = network.GetTimeSeconds();
            if (preview.HasValue && now >= preview.Value.Start + Duration) preview = null;
            if (scheduledRain.HasValue && now >= scheduledRain.Value + RainDuration) scheduledRain = null;
            Vector3 observer = localShip ? localShip.transform.position : player.transform.position;
            long cycle = (long)Math.Floor(now / CycleSeconds);
            double start = scheduledRain ?? (naturalEnabled
                ? GetRainStart(world.m_uid, cycle)
                : double.PositiveInfinity);
            // A scheduled rain uses its own start time as the cycle key. Its grid spouts and route
            // cache are then kept apart from those of the natural cycles.
            if (scheduledRain.HasValue) cycle = (long)scheduledRain.Value;
            bool raining = player.GetCurrentBiome() == Heightmap.Biome.Ocean && now >= start && now < start + RainDuration;
            // Remembers the first frame the player was in rain. Leaving the ocean or the window
            // resets it, so the encounter delay starts again.
            enteredRainAt = raining ? (enteredRainAt ?? now) : (double?)null;
            // Natural spouts appear only after 20 seconds of unbroken rain for this player, and no
            // sooner than 45 seconds after the rain began.
            bool eligible = enteredRainAt.HasValue && now >= enteredRainAt.Value + EncounterDelay && now >= start + RainLead;
            HasActive = preview.HasValue || raining;
            if (HasActive)
            {
                windStarted = windStarted ?? now;
                float remaining = (float)((preview.HasValue ? preview.Value.Start + Duration : start + RainDuration) - now);
                // The first value is the seconds since the wind started. The second fades in over
                // 5 seconds and out over the last 8 seconds of the preview or the rain window.
                playWind?.Invoke((float)(now - windStarted.Value),
                    Mathf.Clamp01((float)(now - windStarted.Value) / 5f) * Mathf.Clamp01(remaining / 8f));
            }
            else if (windStarted.HasValue)
            {
                stopWind?.Invoke();
                windStarted = null;
            }
            if (eligible && Time.unscaledTime >= nextSearch)
            {
                // Uses unscaled time, so the grid scan runs at most every 0.75 s even when the
                // game is paused or slowed.
                nextSearch = Time.unscaledTime + 0.75f;
                FindNearby(observer, seaLevel, now, cycle, start);
            }
            if (!eligible) nearby.Clear();
            // A preview always wins. Otherwise, while riders are being lifted, the current spout
            // is kept even if another comes closer, so they are not dropped mid-lift. Only when no
            // rider is lifting is the nearest spout chosen.
            active = preview ?? (eligible && riders.IsLifting && active.HasValue && active.Value.Strength(now) > 0f
                ? active : eligible ? FindNearest(observer, now) : null);
            if (!active.HasValue || active.Value.Strength(now) <= 0f)
            {
                visual.Hide();
                return;
            }
            Vortex vortex = active.Value;
            visual.Draw(vortex.Position(now), vortex.VelocityAt(now), seaLevel, (float)(now - vortex.Start),
                vortex.Strength(now), vortex.Seed, EnvMan.IsNight());
        }

        internal static double GetRainStart(long worldId, long cycle)
        {
            uint chooser = (uint)worldId ^ (uint)(worldId >> 32) ^ (uint)cycle * 0xC2B2AE35u ^ 0xB5297A4Du;
            if (OceanGlow.UnitHash(chooser) >= RainChance) return double.PositiveInfinity;
            // The window is placed so that it ends inside its cycle. For example, cycle 3 with a
            // hash of 0.5 gives 7200 + 0.5 × 1680 = 8040, and the window ends at 8760, before
            // 9600.
            return cycle * (double)CycleSeconds + OceanGlow.UnitHash(chooser ^ 0x68E31DA4u) * (CycleSeconds - RainDuration);
        }

        public void ApplyForce()
        {
            var network = ZNet.instance;
            // A missing network or a changed world drops everything held by the current vortex.
            if (!active.HasValue || !network || !ReferenceEquals(world, ZNet.World))
            { riders.Release(); fish.Clear(); capturedShips.Clear(); return; }
            Vortex vortex = active.Value;
            double now = network.GetTimeSeconds();
            float strength = vortex.Strength(now);
            Vector3 position = vortex.Position(now);
            Vector3 velocity = vortex.VelocityAt(now);
            float localTime = (float)(now - vortex.Start);
            riders.UpdateLift(position, velocity, localTime, strength, vortex.Start, vortex.Seed);
            // Riders are updated in every case above. During a preview, fish and ships are moved
            // only on a server with no peers.
            if (preview.HasValue && (!network.IsServer() || network.GetPeerConnections() != 0))
            { fish.Clear(); capturedShips.Clear(); return; }
            fish.Update(position, velocity, localTime, strength, vortex.Start, vortex.Seed);
            capturedShips.Apply(position, velocity, localTime, strength, vortex.Start, vortex.Seed);
        }

        void FindNearby(Vector3 observer, float seaLevel, double now, long cycle, double rainStart)
        {
            nearby.Clear();
            var generator = WorldGenerator.instance;
            if (generator == null) return;
            if (cycle != routeCycle)
            {
                checkedRoutes.Clear();
                routeCycle = cycle;
            }
            const float reach = SightRange + 4f;
            int x = Mathf.FloorToInt(observer.x / CellSize), z = Mathf.FloorToInt(observer.z / CellSize);
            // The scan radius covers sight range plus the longest possible straight drift:
            // ceil((244 + 660) / 192) = 5. That gives an 11 × 11 block of cells.
            int cells = Mathf.CeilToInt((reach + Duration * TravelSpeed) / CellSize);
            for (int gz = z - cells; gz <= z + cells; ++gz)
            for (int gx = x - cells; gx <= x + cells; ++gx)
            {
                // Each cell's hash depends on the world, the cycle and the cell. The same cell
                // therefore gives the same spout on every client during a cycle.
                uint chooser = (uint)world.m_uid ^ (uint)(world.m_uid >> 32) ^ (uint)cycle * 0xC2B2AE35u ^ (uint)(gx * unchecked((int)0x9E3779B9)) ^ (uint)(gz * unchecked((int)0x85EBCA6B));
                if (OceanGlow.UnitHash(chooser) >= NaturalChance) continue;
                // Spouts appear between 45 and 85 seconds after rain start, spread by a second
                // hash.
                double spawn = rainStart + RainLead + OceanGlow.UnitHash(chooser ^ 0x27D4EB2Fu) * SpawnSpread;
                if (now < spawn || now >= spawn + Duration) continue;
                float angle = OceanGlow.UnitHash(chooser ^ 0xD1B54A35u) * Mathf.PI * 2f;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var candidate = new Vortex
                {
                    Origin = new Vector3((gx + 0.18f + 0.64f * OceanGlow.UnitHash(chooser ^ 0xCA5A826Bu)) * CellSize, seaLevel,
                        (gz + 0.18f + 0.64f * OceanGlow.UnitHash(chooser ^ 0x8DA6B343u)) * CellSize),
                    Velocity = direction * TravelSpeed, Start = spawn, Seed = OceanGlow.Hash(chooser),
                };
                if (HorizontalDistanceSquared(observer, candidate.Position(now)) > reach * reach) continue;
                // The route check is costly, so each cell's result is reused until the cycle
                // changes.
                if (!checkedRoutes.TryGetValue(chooser, out bool clear))
                {
                    clear = PathIsWater(generator, candidate, seaLevel, true);
                    checkedRoutes.Add(chooser, clear);
                }
                if (clear) nearby.Add(candidate);
            }
        }

        Vortex? FindNearest(Vector3 observer, double now)
        {
            Vortex? closest = null;
            float closestDistance = SightRange * SightRange;
            foreach (var vortex in nearby)
            {
                if (vortex.Strength(now) <= 0f) continue;
                float distance = HorizontalDistanceSquared(observer, vortex.Position(now));
                // Only spouts strictly closer than 240 m can be chosen.
                if (distance >= closestDistance) continue;
                closest = vortex;
                closestDistance = distance;
            }
            return closest;
        }

        static bool PathIsWater(WorldGenerator generator, Vortex vortex, float seaLevel, bool oceanOnly)
        {
            // Turning paths are checked for one full circle at most, since they repeat after that.
            // A 28 m radius at 1.1 m/s gives about 160 s and 176 m.
            float duration = vortex.TurnRadius > 0f
                ? Mathf.Min(Duration, 2f * Mathf.PI * vortex.TurnRadius / vortex.Velocity.magnitude)
                : Duration;
            // Checks are made about every 13 m, with both ends included. The example above makes
            // 14 steps and 15 samples. A 600 s straight path makes 51 steps.
            int checks = Mathf.Max(1, Mathf.CeilToInt(duration * vortex.Velocity.magnitude / 13f));
            for (int index = 0; index <= checks; ++index)
            {
                Vector3 point = vortex.Position(vortex.Start + duration * index / checks);
                if (oceanOnly && generator.GetBiome(point) != Heightmap.Biome.Ocean) return false;
                // The ground must lie at least 3 m below sea level at every sample.
                if (generator.GetHeight(point) > seaLevel - 3f) return false;
            }
            return true;
        }

        static float HorizontalDistanceSquared(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        void SyncWorld(World currentWorld)
        {
            if (ReferenceEquals(world, currentWorld)) return;
            Clear();
            world = currentWorld;
        }

        /// <summary>
        /// Stops the current encounter but keeps the preview and the world. A preview that has not
        /// expired can therefore become active again on the next Draw.
        /// </summary>
        public void Hide()
        {
            riders.Release();
            active = null;
            fish.Clear();
            capturedShips.Clear();
            HasActive = false;
            enteredRainAt = null;
            scheduledRain = null;
            if (windStarted.HasValue) stopWind?.Invoke();
            windStarted = null;
            visual.Hide();
        }

        /// <summary>
        /// Unlike Hide, this also forgets the world, the preview and all search caches. The next
        /// SyncWorld or Draw then starts fresh.
        /// </summary>
        public void Clear()
        {
            Hide();
            world = null;
            preview = null;
            nearby.Clear();
            checkedRoutes.Clear();
            routeCycle = long.MinValue;
            nextSearch = 0f;
        }

        public void Dispose()
        {
            Clear();
            visual.Dispose();
        }
    }
}
