/*
 * Drives ocean waterspouts. Each frame, Draw works out which vortex the local player can see,
 * taken from a preview or from a rain schedule hashed per world. It feeds the wind callbacks and
 * the funnel visual, then stores that vortex in active. ApplyForce passes the same vortex's
 * centre, drift, age, strength, start and seed to the rider, fish and captured-ship helpers.
 * Natural spouts are never stored long term: FindNearby rebuilds them from hashes of world id,
 * cycle and grid cell, so the same inputs always yield the same spouts. SyncWorld runs first in
 * every entry point so that a change of world wipes all cached state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OceanPhenomena;

/// <summary>
/// Holds at most one preview vortex and one active vortex. All timing uses ZNet network seconds,
/// except the search throttle, which uses Unity's unscaled time.
/// </summary>
internal sealed class WaterspoutSystem : IDisposable
{
    /// <summary>
    /// Lifetime of every vortex in seconds. Position clamps age to it, Strength reaches zero at it,
    /// and the console's "10 minutes" equals it.
    /// </summary>
    private const float Duration = 600f;
    /// <summary>
    /// One natural weather cycle. GetRainStart allows at most one rain window per cycle.
    /// </summary>
    private const float CycleSeconds = 2400f;
    private const float RainDuration = 720f;
    private const float RainChance = 0.33f;
    /// <summary>
    /// Natural spouts start between RainLead and RainLead plus SpawnSpread seconds after rain
    /// begins.
    /// </summary>
    private const float RainLead = 45f;
    private const float EncounterDelay = 20f;
    private const float SpawnSpread = 40f;
    /// <summary>
    /// Side of the square grid cell that can hold one natural spout candidate.
    /// </summary>
    private const float CellSize = 192f;
    /// <summary>
    /// Per-cell spawn probability. Draw also uses this value as the wind gain for plain rain.
    /// </summary>
    private const float NaturalChance = 0.08f;
    private const float TravelSpeed = 2.2f;
    private const float SightRange = 240f;
    private readonly WaterspoutVisual visual;
    private readonly WaterspoutShips capturedShips;
    private readonly Action onPreviewStarted;
    private readonly Action<float, float>? playWind;
    private readonly Action? stopWind;
    private readonly Action<Vector3, float, float>? playVortexWind;
    /// <summary>
    /// World the cached state belongs to. SyncWorld compares it by reference.
    /// </summary>
    private World? world;
    private Vortex? preview;
    private Vortex? active;
    /// <summary>
    /// Network time the player was first found in rainy ocean. It is null whenever they are not, so
    /// leaving and re-entering restarts EncounterDelay.
    /// </summary>
    private double? enteredRainAt;
    /// <summary>
    /// Start of a forced rain window. When set, it replaces both the hashed rain start and the
    /// cycle key used for cell hashes.
    /// </summary>
    private double? scheduledRain;
    /// <summary>
    /// When the wind bed began. It drives the 5 s fade-in and tells Hide whether stopWind must be
    /// called.
    /// </summary>
    private double? windStarted;
    private float windDistanceGain;
    private float nextSearch;
    public bool HasActive { get; private set; }
    private readonly WaterspoutFish fish = new();
    private readonly WaterspoutRiders riders = new();
    /// <summary>
    /// Natural candidates from the last search. The list is cleared whenever witnessing is
    /// impossible.
    /// </summary>
    private readonly List<Vortex> nearby = [];
    /// <summary>
    /// PathIsWater results per cell hash for routeCycle. A candidate's route is fixed by its hash,
    /// so terrain is sampled once instead of every 0.75 s.
    /// </summary>
    private readonly Dictionary<uint, bool> checkedRoutes = [];
    /// <summary>
    /// long.MinValue matches no cycle, so the first search always resets the cache.
    /// </summary>
    private long routeCycle = long.MinValue;
    public WaterspoutSystem(
        Shader shader,
        Action onPreviewStarted,
        Action<float, float>? playWind = null,
        Action? stopWind = null,
        Action<Vector3, float, float>? playVortexWind = null)
    {
        visual = new WaterspoutVisual(shader);
        capturedShips = new WaterspoutShips(new WaterspoutDebris());
        this.onPreviewStarted = onPreviewStarted;
        this.playWind = playWind;
        this.stopWind = stopWind;
        this.playVortexWind = playVortexWind;
        // Registers the console command with start and stop as completion options. RunCommand does
        // the parsing.
        _ = new Terminal.ConsoleCommand("ocean_tornado", "[start|stop] - preview a local waterspout.", RunCommand, optionsFetcher: () => ["start", "stop"]);
    }

    /// <summary>
    /// Forces a rain window beginning now and counts the player as already in rain. A spout becomes
    /// visible after EncounterDelay and RainLead, provided Draw finds the player in ocean.
    /// </summary>
    internal void StartScheduled(World currentWorld, double now)
    {
        SyncWorld(currentWorld);
        scheduledRain = now;
        enteredRainAt = now;
    }
    internal void ExportPreview(out Vector3 origin, out Vector3 velocity, out float turnRadius, out int vortexSeed)
    {
        // With no preview this yields a default Vortex, so every output is zero.
        var value = preview.GetValueOrDefault();
        origin = value.Origin;
        velocity = value.Velocity;
        turnRadius = value.TurnRadius;
        vortexSeed = (int)value.Seed;
    }

    /// <summary>
    /// Replaces any preview with one built from the given values and start time, so Position and
    /// Strength depend only on network time. Forced rain is dropped and the wind fade-in restarts.
    /// </summary>
    internal void StartSharedPreview(
        World currentWorld,
        Vector3 origin,
        Vector3 velocity,
        float turnRadius,
        double beganAt,
        uint seed)
    {
        SyncWorld(currentWorld);
        scheduledRain = null;
        preview = new Vortex
        {
            Origin = origin,
            Velocity = velocity,
            TurnRadius = turnRadius,
            Start = beganAt,
            Seed = seed
        };
        enteredRainAt = null;
        windStarted = null;
    }

    /// <summary>
    /// The order matters. It expires timers, derives the rain window, gates witnessing, manages
    /// wind, refreshes candidates, picks the active vortex, and then renders. ApplyForce acts on
    /// the active vortex this leaves behind.
    /// </summary>
    public void Draw(World currentWorld, Player player, Ship? localShip, ZNet network, float seaLevel, bool naturalEnabled)
    {
        SyncWorld(currentWorld);
        var now = network.GetTimeSeconds();
        // Previews and forced rain expire on their own timers, even if nothing else changes.
        if (preview.HasValue && now >= preview.Value.Start + Duration)
            preview = null;
        if (scheduledRain.HasValue && now >= scheduledRain.Value + RainDuration)
            scheduledRain = null;

        // Distances are measured from the local ship when there is one, otherwise from the player.
        var observer = localShip ? localShip.transform.position : player.transform.position;
        // Example: now = 5000 gives cycle 2, which covers 4800 to 7200 s.
        var cycle = (long)Math.Floor(now / CycleSeconds);
        // Forced rain overrides the hash. With natural spouts off and no forced rain,
        // PositiveInfinity keeps inRain and canWitness false.
        var rainStart = scheduledRain ?? (naturalEnabled
            ? GetRainStart(world.m_uid, cycle)
            : double.PositiveInfinity);
        // While rain is forced, its truncated start time becomes the cycle key for cell hashes and
        // the route cache.
        if (scheduledRain.HasValue)
            cycle = (long)scheduledRain.Value;
        var inRain = player.GetCurrentBiome() == Heightmap.Biome.Ocean
            && now >= rainStart
            && now < rainStart + RainDuration;
        // Keeps the first time the player was found in rain, and drops it the moment they are not.
        enteredRainAt = inRain ? enteredRainAt ?? now : null;
        // Example: rain starting at 8040 and entry at 8050 give 8070 from the delay and 8085 from
        // the lead, so witnessing begins at 8085.
        var canWitness = enteredRainAt.HasValue
            && now >= enteredRainAt.Value + EncounterDelay
            && now >= rainStart + RainLead;
        // Wind plays for the whole rain window or preview, even with no spout in sight.
        HasActive = preview.HasValue || inRain;
        if (HasActive)
        {
            // Only the first start time is kept, so elapsed wind time keeps growing.
            windStarted ??= now;
        }
        else if (windStarted.HasValue)
        {
            stopWind?.Invoke();
            windStarted = null;
            windDistanceGain = 0f;
        }
        // Candidates are rebuilt at most every 0.75 s; between searches the previous list is
        // reused.
        if (canWitness && Time.unscaledTime >= nextSearch)
        {
            nextSearch = Time.unscaledTime + 0.75f;
            FindNearby(observer, seaLevel, now, cycle, rainStart);
        }
        if (!canWitness)
            nearby.Clear();
        // While the player rides a natural vortex that still has strength, active is left
        // unchanged, so a nearer candidate cannot take over mid-ride. Otherwise a preview wins
        // over natural spouts.
        if (preview == null && canWitness && riders.IsLifting && active is { } heldVortex && heldVortex.Strength(now) > 0f)
        {
        }
        else
        {
            active = preview ?? (canWitness ? FindNearest(observer, now) : null);
        }

        // Base wind gain is 0.08 in natural rain and 0.015 otherwise, for example a preview
        // outside rain.
        var targetWindGain = inRain ? NaturalChance : 0.015f;
        if (active is { } nearestVortex && nearestVortex.Strength(now) > 0f)
        {
            var horizontal = Mathf.Sqrt(HorizontalDistanceSquared(observer, nearestVortex.Position(now)));
            // Proximity is 1 within 20 units and 0 beyond 210, eased by SmoothStep. Example: 115
            // units gives 0.5, so the gain is lerp(0.025, 1, 0.5) = 0.5125 times strength.
            var proximity = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((210f - horizontal) / 190f));
            targetWindGain = Mathf.Lerp(0.025f, 1f, proximity) * nearestVortex.Strength(now);
        }
        // Gain moves by at most 1.25 per second, so a switch of target fades instead of cutting.
        windDistanceGain = Mathf.MoveTowards(
            windDistanceGain,
            targetWindGain,
            Time.deltaTime * 1.25f);

        if (HasActive && windStarted.HasValue)
        {
            // Wind ends with the preview if there is one, otherwise with the rain window.
            var windEnd = (preview?.Start + Duration) ?? (rainStart + RainDuration);
            var remaining = (float)(windEnd - now);
            // The first argument is elapsed wind time. Volume is gain times a 5 s fade-in times an
            // 8 s fade-out before windEnd.
            playWind?.Invoke(
                (float)(now - windStarted.Value),
                windDistanceGain
                * Mathf.Clamp01((float)(now - windStarted.Value) / 5f)
                * Mathf.Clamp01(remaining / 8f));
            // The positional voice follows the active vortex and scales with its strength and the
            // same fade-out.
            if (active is { } voiceVortex)
                playVortexWind?.Invoke(voiceVortex.Position(now), (float)(now - windStarted.Value),
                    voiceVortex.Strength(now) * Mathf.Clamp01(remaining / 8f));
            else if (playVortexWind != null)
                stopWind?.Invoke();
        }

        // Nothing is rendered when there is no vortex or it has faded to zero strength.
        if (active is not { } vortex || vortex.Strength(now) <= 0f)
        {
            visual.Hide();
            return;
        }

        var center = vortex.Position(now);
        var strength = vortex.Strength(now);
        visual.Draw(center, vortex.VelocityAt(now), seaLevel, (float)(now - vortex.Start), strength, vortex.Seed, EnvMan.IsNight());
    }

    /// <summary>
    /// Cycles whose first hash fraction is below 0.33 get rain. The start is then offset by the
    /// fraction times (CycleSeconds − RainDuration), so a fraction below 1 keeps the 720 s window
    /// inside its cycle. Example: cycle 3 with fraction 0.5 gives 7200 + 840 = 8040, ending at
    /// 8760, before 9600.
    /// </summary>
    internal static double GetRainStart(long worldId, long cycle)
    {
        // Folds both halves of the 64-bit world id in with the cycle. The unchecked product wraps
        // instead of throwing.
        var hash = (uint)worldId ^ (uint)(worldId >> 32) ^ unchecked((uint)cycle * 0xC2B2AE35u) ^ 0xB5297A4Du;
        if (OceanGlow.UnitHash(hash) >= RainChance)
            return double.PositiveInfinity;
        return cycle * CycleSeconds + OceanGlow.UnitHash(hash ^ 0x68E31DA4u) * (CycleSeconds - RainDuration);
    }

    /// <summary>
    /// With no active vortex, no network, or a changed world, it releases the rider and clears fish
    /// and ships. Otherwise all three receive identical vortex state for this moment.
    /// </summary>
    public void ApplyForce()
    {
        var network = ZNet.instance;
        if (active == null || !network || world != ZNet.World)
        {
            riders.Release();
            fish.Clear();
            capturedShips.Clear();
            return;
        }

        var vortex = active.Value;
        var now = network.GetTimeSeconds();
        var strength = vortex.Strength(now);
        var center = vortex.Position(now);
        var drift = vortex.VelocityAt(now);
        var age = (float)(now - vortex.Start);
        riders.UpdateLift(center, drift, age, strength, vortex.Start, vortex.Seed);
        fish.Update(center, drift, age, strength, vortex.Start, vortex.Seed);
        capturedShips.Apply(center, drift, age, strength, vortex.Start, vortex.Seed);
    }

    /// <summary>
    /// Rebuilds the natural spouts of this cycle that are alive now, within 244 units of the
    /// observer, and on an all-ocean route. Each cell's hash decides whether it spawns, when it
    /// starts, its heading and its origin.
    /// </summary>
    private void FindNearby(Vector3 observer, float seaLevel, double now, long cycle, double rainStart)
    {
        nearby.Clear();
        if (WorldGenerator.instance is not { } generator)
            return;
        if (cycle != routeCycle)
        {
            checkedRoutes.Clear();
            routeCycle = cycle;
        }

        var cellX = Mathf.FloorToInt(observer.x / CellSize);
        var cellZ = Mathf.FloorToInt(observer.z / CellSize);
        // Covers cells from which a spout could travel its full 1320-unit route and still come
        // within 244 units. (600 × 2.2 + 244) / 192 rounds up to 9, so 19 × 19 cells are scanned.
        var radius = Mathf.CeilToInt((Duration * TravelSpeed + 244f) / CellSize);
        for (var z = cellZ - radius; z <= cellZ + radius; z++)
        {
            for (var x = cellX - radius; x <= cellX + radius; x++)
            {
                // Mixes world id, cycle and cell coordinates, so the same inputs always give the
                // same candidate.
                var hash = (uint)world.m_uid ^ (uint)(world.m_uid >> 32) ^ unchecked((uint)cycle * 0xC2B2AE35u) ^ unchecked((uint)(x * unchecked((int)0x9E3779B9u))) ^ unchecked((uint)(z * unchecked((int)0x85EBCA6Bu)));
                if (OceanGlow.UnitHash(hash) >= NaturalChance)
                    continue;
                // Example: rain at 8040 and a fraction of 0.25 give a start of 8040 + 45 + 10 =
                // 8095.
                var start = rainStart + RainLead + OceanGlow.UnitHash(hash ^ 0x27D4EB2Fu) * SpawnSpread;
                if (now < start || now >= start + Duration)
                    continue;

                var angle = OceanGlow.UnitHash(hash ^ 0xD1B54A35u) * Mathf.PI * 2f;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // For fractions from 0 to 1, the origin lies between 18% and 82% across the cell
                // on each axis, at sea level.
                var origin = new Vector3(
                    (x + 0.18f + 0.64f * OceanGlow.UnitHash(hash ^ 0xCA5A826Bu)) * CellSize,
                    seaLevel,
                    (z + 0.18f + 0.64f * OceanGlow.UnitHash(hash ^ 0x8DA6B343u)) * CellSize);
                var candidate = new Vortex
                {
                    Origin = origin,
                    Velocity = direction * TravelSpeed,
                    Start = start,
                    Seed = OceanGlow.Hash(hash)
                };
                // Distance is tested before the route check, so out-of-range cells never sample
                // terrain.
                if (HorizontalDistanceSquared(observer, candidate.Position(now)) > 244f * 244f)
                    continue;

                // Each route is sampled once per cycle key, and the result is cached whether clear
                // or blocked.
                if (!checkedRoutes.TryGetValue(hash, out var routeIsClear))
                {
                    routeIsClear = PathIsWater(generator, candidate, seaLevel, true);
                    checkedRoutes.Add(hash, routeIsClear);
                }
                if (routeIsClear)
                    nearby.Add(candidate);
            }
        }
    }

    /// <summary>
    /// Returns the nearest candidate that still has strength and is strictly within 240 units, or
    /// null. Candidates between 240 and 244 units stay in nearby but are not chosen.
    /// </summary>
    private Vortex? FindNearest(Vector3 observer, double now)
    {
        Vortex? nearestVortex = null;
        var nearest = SightRange * SightRange;
        foreach (var vortex in nearby)
        {
            if (vortex.Strength(now) <= 0f)
                continue;
            var distance = HorizontalDistanceSquared(observer, vortex.Position(now));
            if (distance < nearest)
            {
                nearestVortex = vortex;
                nearest = distance;
            }
        }
        return nearestVortex;
    }

    /// <summary>
    /// Requires the network, a world, a local player, the zone system and the world generator
    /// before doing anything.
    /// </summary>
    private void RunCommand(Terminal.ConsoleEventArgs args)
    {
        var network = ZNet.instance;
        var player = Player.m_localPlayer;
        var zones = ZoneSystem.instance;
        var generator = WorldGenerator.instance;
        if (!network || ZNet.World == null || !player || !zones || generator == null)
        {
            args.Context.AddString("Join a world to use ocean_tornado.");
            return;
        }

        SyncWorld(ZNet.World);
        // "stop" clears the preview and active vortex. Hide also ends forced rain and wind.
        if (args.Length == 2 && string.Equals(args[1], "stop", StringComparison.OrdinalIgnoreCase))
        {
            preview = null;
            active = null;
            Hide();
            args.Context.AddString("Waterspout preview stopped.");
            return;
        }
        if (args.Length != 2 || !string.Equals(args[1], "start", StringComparison.OrdinalIgnoreCase))
        {
            args.Context.AddString("Usage: ocean_tornado start|stop");
            return;
        }

        // Tries eight headings 45° apart around the flattened forward of the ship or player, 36
        // units out at water level, each moving back toward the start. Pass 0 uses a 28-unit turn
        // radius and pass 1 a tighter 17. The first route that stays in deep water becomes the
        // preview.
        var ship = Ship.GetLocalShip();
        var origin = ship ? ship.transform : player.transform;
        var forward = origin.forward;
        forward.y = 0f;
        forward.Normalize();
        const int attempts = 8;
        var now = network.GetTimeSeconds();
        for (var pass = 0; pass < 2; pass++)
        {
            for (var i = 0; i < attempts; i++)
            {
                var spawnDirection = Quaternion.Euler(0f, i * (360f / attempts), 0f) * forward;
                var point = origin.position + spawnDirection * 36f;
                point.y = zones.m_waterLevel;
                var candidate = new Vortex
                {
                    Origin = point,
                    Velocity = -spawnDirection * TravelSpeed,
                    TurnRadius = pass == 0 ? 28f : 17f,
                    Start = now,
                    Seed = OceanGlow.Hash((uint)(now * 10.0))
                };
                // Unlike natural spouts, the preview route needs deep water but not the ocean
                // biome.
                if (!PathIsWater(generator, candidate, zones.m_waterLevel, false))
                    continue;
                preview = candidate;
                onPreviewStarted();
                args.Context.AddString("Waterspout spawned nearby for 10 minutes. Ship forces are applied by each ship's network owner.");
                return;
            }
        }
        args.Context.AddString("No clear water nearby. Try again farther offshore.");
    }

    /// <summary>
    /// Samples the path at even time steps, about one per 13 units of travel. It fails if a
    /// sample's height is above seaLevel − 3 or, with oceanOnly, outside the ocean biome. A turning
    /// path repeats, so one loop (capped at Duration) is checked; a straight one is checked for the
    /// whole Duration. Example: radius 28 at speed 2.2 loops in about 80 s, giving 14 steps and 15
    /// samples.
    /// </summary>
    private static bool PathIsWater(
        WorldGenerator generator,
        Vortex vortex,
        float seaLevel,
        bool oceanOnly)
    {
        var scanned = vortex.TurnRadius <= 0f
            ? Duration // no radius: a straight line
            : Mathf.Min(Duration, Mathf.PI * 2f * vortex.TurnRadius / vortex.Velocity.magnitude);
        var steps = Mathf.Max(1, Mathf.CeilToInt(scanned * vortex.Velocity.magnitude / 13f));
        for (var step = 0; step <= steps; step++)
        {
            // step runs through steps inclusive, so both ends of the path are checked.
            var point = vortex.Position(vortex.Start + scanned * step / steps);
            if (oceanOnly && generator.GetBiome(point) != Heightmap.Biome.Ocean)
                return false;
            if (generator.GetHeight(point) > seaLevel - 3f)
                return false;
        }
        return true;
    }

    private static float HorizontalDistanceSquared(Vector3 a, Vector3 b)
    {
        var x = a.x - b.x;
        var z = a.z - b.z;
        return x * x + z * z;
    }

    /// <summary>
    /// A different World object wipes all state, including the preview and route cache, before the
    /// new world is stored.
    /// </summary>
    private void SyncWorld(World currentWorld)
    {
        if (ReferenceEquals(world, currentWorld))
            return;
        Clear();
        world = currentWorld;
    }

    /// <summary>
    /// Ends the encounter but keeps the preview, world and search caches, so the next Draw can
    /// select the preview again.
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
        if (windStarted.HasValue)
            stopWind?.Invoke();
        windStarted = null;
        windDistanceGain = 0f;
        visual.Hide();
    }

    /// <summary>
    /// Full reset: Hide, plus forgetting the world, preview, candidates and route cache, and
    /// allowing an immediate search.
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

    /// <summary>
    /// Describes a spout purely as a function of time: a start, origin and velocity, optionally
    /// bent into a circle by TurnRadius.
    /// </summary>
    private struct Vortex
    {
        public Vector3 Origin;
        public Vector3 Velocity;
        public float TurnRadius;
        public double Start;
        public uint Seed;

        /// <summary>
        /// Age is clamped to 0–600, so the spout stays at its end points outside its life. With a
        /// radius, it circles a centre that lies TurnRadius toward Cross(up, direction), Unity's
        /// right-hand side. Example: radius 28 at 2.2 units/s makes a quarter turn in about 20 s
        /// and is then 28 ahead and 28 to that side.
        /// </summary>
        public Vector3 Position(double time)
        {
            var age = Mathf.Clamp((float)(time - Start), 0f, Duration);
            if (TurnRadius <= 0f)
                return Origin + Velocity * age;
            var direction = Velocity.normalized;
            var side = Vector3.Cross(Vector3.up, direction);
            var angle = age * Velocity.magnitude / TurnRadius;
            return Origin + (direction * Mathf.Sin(angle) + side * (1f - Mathf.Cos(angle))) * TurnRadius;
        }

        /// <summary>
        /// Derivative of Position: the initial velocity rotated by the angle turned so far.
        /// </summary>
        public Vector3 VelocityAt(double time)
        {
            if (TurnRadius <= 0f) return Velocity;
            var angle = (float)(time - Start) * Velocity.magnitude / TurnRadius;
            return Velocity * Mathf.Cos(angle)
                + Vector3.Cross(Vector3.up, Velocity) * Mathf.Sin(angle);
        }

        /// <summary>
        /// Eases from 0 to 1 over the first 5 s and back to 0 over the last 8 s, and is 0 before
        /// start and after 600 s. Example: age 2.5 gives SmoothStep at 0.5, which is 0.5.
        /// </summary>
        public float Strength(double time)
        {
            var age = (float)(time - Start);
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 5f))
                * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Duration - age) / 8f));
        }
    }
}

/// <summary>
/// Lifts the local player up the funnel in a rising spiral, damages them each second and throws
/// them out at height 140. Its Harmony patches hold the pose after Character.UpdateMotion,
/// replicate a faster lift animation through a ZDO flag, and block primary attacks during the ride.
/// </summary>
[HarmonyPatch(typeof(Character), "UpdateMotion")]
internal sealed class WaterspoutRiders
{
    private const float CaptureRadius = 10f;
    private const float RiseSpeed = 10f;
    private const float OrbitSpeed = 2.7f;
    private const float DamagePerTick = 5f;
    private const float DamageInterval = 1f;
    private const float LiftAnimationSpeed = 2f;
    private const string LiftAnimationKey = "PerfectOceanExperience_WaterspoutLift";
    private static readonly int InWater = Animator.StringToHash("inWater");
    private static readonly int OnGround = Animator.StringToHash("onGround");
    private static readonly int Falling = Animator.StringToHash("falling");
    private static readonly int Forward = Animator.StringToHash("forward_speed");
    private static readonly int Sideways = Animator.StringToHash("sideway_speed");
    private static readonly int Turning = Animator.StringToHash("turn_speed");
    /// <summary>
    /// The instance whose player is currently lifted, read by the static patch methods.
    /// </summary>
    private static WaterspoutRiders? currentLift;
    private Player? lifted;
    private ZSyncAnimation? animation;
    private ZNetView? liftedView;
    /// <summary>
    /// Animator speed before the lift, restored by Release.
    /// </summary>
    private float previousSpeed;
    private Vector3 targetVelocity;
    /// <summary>
    /// Vortex age at capture; held time is measured from it.
    /// </summary>
    private float caughtAt;
    private float nextDamageAt;
    private float initialAltitude;
    private float initialRadius;
    private float initialAngle;
    /// <summary>
    /// Identify the capturing vortex; a different start or seed releases the player.
    /// </summary>
    private double vortexStart;
    private uint vortexSeed;

    /// <summary>
    /// Uses Unity object truthiness: false when nobody is held or the held player was destroyed.
    /// </summary>
    public bool IsLifting => lifted;

    public void UpdateLift(Vector3 center, Vector3 drift, float age, float strength,
        double start, uint seed)
    {
        var player = Player.m_localPlayer;
        // Any of these states, or a vortex strength below 0.2, ends or prevents a lift.
        if (!player || player.IsDead() || player.GetHealth() <= 0f
            || player.IsTeleporting() || player.InCutscene()
            || player.IsDebugFlying()
            || player.IsAttachedToShip() || player.IsAttached()
            || strength < 0.2f)
        {
            Release();
            return;
        }
        if (lifted)
        {
            // A different player or vortex drops the old lift; the capture test below may then
            // take hold again in the same call.
            if (lifted != player || vortexStart != start || vortexSeed != seed)
                Release();
        }

        var relative = player.transform.position - center;
        if (lifted == null)
        {
            var horizontalSqr = relative.x * relative.x + relative.z * relative.z;
            // Capture zone: within 10 units horizontally, and from 3 below to 9 above the vortex
            // centre.
            if (relative.y < -3f || relative.y > 9f || horizontalSqr > CaptureRadius * CaptureRadius)
                return;
            var zAnim = player.GetZAnim();
            var animator = zAnim ? zAnim.GetComponentInChildren<Animator>() : null;
            if (!animator)
                return;
            lifted = player;
            animation = zAnim;
            liftedView = player.GetComponent<ZNetView>();
            previousSpeed = animator.speed;
            // Baseline height, radius and angle relative to the centre; the whole ride is computed
            // from these.
            caughtAt = age;
            nextDamageAt = age + DamageInterval;
            initialAltitude = relative.y;
            initialRadius = Mathf.Sqrt(horizontalSqr);
            initialAngle = Mathf.Atan2(relative.z, relative.x);
            vortexStart = start;
            vortexSeed = seed;
            currentLift = this;
            SetNetworkLiftAnimation(true);
        }

        var held = age - caughtAt;
        // Example: caught at relative height 2, the player reaches 140 and is thrown after 13.8 s.
        var altitude = initialAltitude + held * RiseSpeed;
        // The seed's lowest bit picks the orbit direction.
        var spin = (seed & 1u) == 0 ? 1f : -1f;
        var angle = initialAngle + spin * held * OrbitSpeed;
        var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        var tangent = new Vector3(-outward.z, 0f, outward.x) * spin;
        if (altitude >= 140f)
        {
            Release();
            // Exit velocity is the vortex drift plus 12 along the orbit, 4 outward and 3 up.
            player.SetVelocity(drift + tangent * 12f + outward * 4f + Vector3.up * 3f);
            return;
        }
        // One 5-point impact hit with no stagger per second of vortex age. A hit that leaves no
        // health releases the player.
        if (age >= nextDamageAt)
        {
            nextDamageAt = age + DamageInterval;
            player.ApplyDamage(new HitData
            {
                m_point = player.GetCenterPoint(),
                m_hitType = HitData.HitType.Impact,
                m_staggerMultiplier = 0f,
                m_damage = new HitData.DamageTypes { m_damage = DamagePerTick }
            }, true, false, HitData.DamageModifier.Normal);
            if (player.GetHealth() <= 0f)
            {
                Release();
                return;
            }
        }
        // Over the first 2 s, the radius eases from the capture radius to half the funnel radius
        // at that height, and the axis from straight up to the funnel's bent axis, so capture does
        // not snap the player.
        var settle = Mathf.Clamp01(held * 0.5f);
        var radius = Mathf.Lerp(initialRadius, WaterspoutVisual.FunnelRadius(Mathf.Max(0f, altitude)) * 0.5f, settle);
        // Use the same deterministic axis phase as the visible funnel so
        // the rider is never hidden by an unsynchronized vortex path.
        var phase = OceanGlow.UnitHash(seed) * 11f;
        var axis = Vector3.Lerp(
            Vector3.up * altitude,
            WaterspoutVisual.FunnelAxis(altitude, age, phase),
            settle);
        var target = center + outward * radius + axis;
        // Sums drift, the 10 units/s rise and orbit speed radius × 2.7, plus 4 × the position
        // error (capped at 16) that pulls the player onto the target.
        targetVelocity = drift + Vector3.up * RiseSpeed + tangent * (radius * OrbitSpeed)
            + Vector3.ClampMagnitude((target - player.transform.position) * 4f, 16f);
        ApplyPoseAndVelocity();
    }

    public void Release()
    {
        // Must run while liftedView is still set, before it is cleared below.
        SetNetworkLiftAnimation(false);
        if (animation)
        {
            animation.SetSpeed(previousSpeed);
            // inWater is reset from whether the held player is swimming and off the ground.
            animation.SetBool(InWater, lifted && lifted.IsSwimming() && !lifted.IsOnGround());
        }
        if (ReferenceEquals(currentLift, this))
            currentLift = null;
        animation = null;
        liftedView = null;
        lifted = null;
    }

    /// <summary>
    /// Only a valid owner of the player's ZNetView writes the replicated flag.
    /// </summary>
    private void SetNetworkLiftAnimation(bool enabled)
    {
        if (liftedView && liftedView.IsValid() && liftedView.IsOwner())
            liftedView.GetZDO().Set(LiftAnimationKey, enabled);
    }

    /// <summary>
    /// Also called from Postfix after the game's motion update, so the lift velocity and
    /// swimming-style animation flags are the last ones set.
    /// </summary>
    private void ApplyPoseAndVelocity()
    {
        lifted!.SetVelocity(targetVelocity);
        animation!.SetBool(InWater, true);
        animation.SetBool(OnGround, false);
        animation.SetBool(Falling, false);
        animation.SetFloat(Forward, 0f);
        animation.SetFloat(Sideways, 0f);
        animation.SetFloat(Turning, 0f);
        animation.SetSpeed(LiftAnimationSpeed);
    }

    private static void Postfix(Character __instance)
    {
        if (currentLift != null && currentLift.lifted == __instance && currentLift.animation)
        {
            currentLift.ApplyPoseAndVelocity();
        }
    }
    /// <summary>
    /// Applies the UpdateMotion postfix on this class and the four nested patch classes.
    /// </summary>
    public static void InstallPatches(Harmony harmony)
    {
        harmony.PatchAll(typeof(WaterspoutRiders));
        harmony.PatchAll(typeof(AnimationSpeed));
        harmony.PatchAll(typeof(AttackInput));
        harmony.PatchAll(typeof(AttackStart));
        harmony.PatchAll(typeof(AttackHit));
    }
    private static bool IsLifted(Character character)
        => currentLift != null && currentLift.lifted == character;

    [HarmonyPatch]
    private static class AnimationSpeed
    {
        /// <summary>
        /// Targets both the fixed-update and Speed methods of CharacterAnimEvent.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return typeof(CharacterAnimEvent).GetMethod("CustomFixedUpdate");
            yield return typeof(CharacterAnimEvent).GetMethod("Speed");
        }

        private static void Postfix(
            Character ___m_character,
            Animator ___m_animator,
            ZNetView ___m_nview)
        {
            if (!___m_animator) return;
            if (___m_character is not Player player) return;
            // Other players' lift state comes from the replicated ZDO flag; the local player is
            // checked through currentLift instead.
            var replicatedLift = player != Player.m_localPlayer
                && ___m_nview
                && ___m_nview.IsValid()
                && ___m_nview.GetZDO().GetBool(LiftAnimationKey);
            if (player == Player.m_localPlayer ? IsLifted(player) : replicatedLift)
            {
                ___m_animator.speed = LiftAnimationSpeed;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    /// <summary>Prevents initial and held attack input from firing useless melee swings.</summary>
    private static class AttackInput
    {
        /// <summary>
        /// Runs before SetControls uses its inputs, so a lifted player's attack flags arrive false
        /// while other inputs pass through.
        /// </summary>
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold)
        {
            if (!IsLifted(__instance)) return;
            attack = false;
            attackHold = false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    private static class AttackStart
    {
        /// <summary>
        /// Returning false skips the game's StartAttack. Secondary attacks are still allowed while
        /// lifted.
        /// </summary>
        private static bool Prefix(Humanoid __instance, bool secondaryAttack)
            => secondaryAttack || !IsLifted(__instance);
    }

    [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
    private static class AttackHit
    {
        /// <summary>
        /// The same rule applies when an attack's hit trigger fires, so a primary attack already
        /// under way deals no hit while lifted.
        /// </summary>
        private static bool Prefix(Humanoid __instance, bool ___m_currentAttackIsSecondary)
            => ___m_currentAttackIsSecondary || !IsLifted(__instance);
    }
}
