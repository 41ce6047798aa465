/*
 * Draws a heat haze and, when placement succeeds, a ghost ship on open sea while the local player
 * is in the Ocean biome and either a timed window or the daily hash schedule is open. Draw runs
 * every frame: it syncs the world, decides whether a window is open, ramps the haze, retries ship
 * placement every 5 seconds, then moves the ship in a straight line and fades it by age and by how
 * close the player has come. TryPlaceShip searches a fan of headings for deep water along both the
 * sight line and the whole course. Stop resets per-window state, and SyncWorld also clears the
 * per-day bookkeeping whenever the World object changes.
 */
using System;
using UnityEngine;

namespace OceanPhenomena;

/// <summary>
/// A ship sails through a transient sea mirage in the Ocean biome. Natural
/// mirages follow a world-seeded daily schedule between 50% and 63% of the day,
/// with at most one ship per day; a console command previews one. The ship fades
/// out as the observer closes in and vanishes within 40 m of its hull. Shared
/// events carry the observer, heading and seed so each peer draws the same ship.
/// </summary>
internal sealed class OceanMirage : IDisposable
{
    /// <summary>
    /// Seconds from a ship's start time (entry delay included) until it despawns; also the span
    /// over which its whole course is checked for deep water.
    /// </summary>
    private const float Lifetime = 130f;
    /// <summary>
    /// Upper bound on the length of any timed window: console preview, scheduled start or shared
    /// start.
    /// </summary>
    private const float ManualDuration = 140f;
    private const float ShipDistance = 300f;
    private const float EntryDelay = 2.5f;
    private const float EarliestTod = .50f;
    private const float LatestTod = .63f;
    private const float BlurDistance = 145f;
    private const float VanishDistance = 40f;
    private const float SailingSpeed = 2.45f;
    private readonly MirageVisual visual;
    private readonly MirageHeat heat = new();
    private readonly Action onPreviewStarted;
    private World? world;
    /// <summary>
    /// manualUntil is the Time.time at which the timed window closes, and 0 after Stop. started is
    /// the Time.time at which the ship's age is zero; it lies in the future during the entry delay,
    /// or in the past for a resumed shared ship.
    /// </summary>
    private float manualUntil, nextShipAttempt, started;
    /// <summary>
    /// int.MinValue means no day is blocked and no natural ship has appeared yet.
    /// </summary>
    private int blockedDay = int.MinValue, lastNaturalShipDay = int.MinValue;
    private Vector3 origin, velocity;
    /// <summary>
    /// Running minimum of the hull distance for the current ship, so its fade never recovers if the
    /// player backs away again.
    /// </summary>
    private float closest = float.PositiveInfinity;
    private float heatIntensity;
    private bool shipActive, manualShipAttempted, active, scheduledWindow;
    private bool sharedPlacement;
    private Vector3 sharedObserver, sharedHeading;
    private int sharedSeed;
    private float sharedElapsed;

    public bool HasActive => active;

    public OceanMirage(Shader shader, Action onPreviewStarted)
    {
        visual = new MirageVisual(shader);
        this.onPreviewStarted = onPreviewStarted;
        new Terminal.ConsoleCommand("ocean_mirage", "[start|stop] - preview a sea mirage.",
            args =>
            {
                var player = Player.m_localPlayer;
                var environment = EnvMan.instance;
                if (!ZNet.instance || ZNet.World == null || !player || !environment)
                {
                    args.Context.AddString("Join a world to use ocean_mirage.");
                    return;
                }
                SyncWorld(ZNet.World);
                if (args.Length == 2 && string.Equals(args[1], "stop", StringComparison.OrdinalIgnoreCase))
                {
                    // Blocking today keeps both the hash schedule in Draw and CanStartScheduled
                    // from reopening a window right after the stop.
                    blockedDay = environment.GetDay();
                    Stop();
                    args.Context.AddString("Ocean mirage cleared.");
                    return;
                }
                if (args.Length == 2 && string.Equals(args[1], "start", StringComparison.OrdinalIgnoreCase))
                {
                    if (player.GetCurrentBiome() != Heightmap.Biome.Ocean)
                    {
                        args.Context.AddString("Enter the Ocean biome to preview the mirage weather.");
                        return;
                    }
                    // Stop clears any running ship and resets manualShipAttempted, so the preview
                    // gets a fresh placement.
                    Stop();
                    manualUntil = Time.time + ManualDuration;
                    active = true;
                    nextShipAttempt = Time.time;
                    this.onPreviewStarted();
                    args.Context.AddString("Ocean haze is rolling in. Look toward open water for the ship.");
                    return;
                }
                args.Context.AddString("Usage: ocean_mirage start|stop");
            }, optionsFetcher: () => new System.Collections.Generic.List<string> { "start", "stop" });
    }

    public void Draw(World currentWorld, Player player, Ship? ship, EnvMan environment, float seaLevel, bool natural)
    {
        SyncWorld(currentWorld);
        float now = Time.time;
        int day = environment.GetDay();
        // Every timed window sets manualUntil, so scheduled and shared starts also count as manual
        // here.
        bool manual = now < manualUntil;
        bool scheduled = natural && day != blockedDay &&
            IsWeatherScheduled(world!.m_uid, day, environment.GetDayFraction());
        if (player.GetCurrentBiome() != Heightmap.Biome.Ocean || (!manual && !scheduled))
        {
            Stop();
            return;
        }
        if (!active)
        {
            active = true;
            nextShipAttempt = now;
        }

        // The haze and the ship's distance limit are centred on the boat when sailing, otherwise
        // on the player, at sea level.
        Vector3 point = ship ? ship.transform.position : player.transform.position;
        point.y = seaLevel;
        // At 1.25 per second the haze goes from 0 to full in 0.8 s.
        heatIntensity = Mathf.MoveTowards(heatIntensity, 1f, Time.deltaTime * 1.25f);
        heat.Draw(point, heatIntensity);

        bool eligibleForShip = manual ? !manualShipAttempted : lastNaturalShipDay != day;
        if (!shipActive && eligibleForShip && now >= nextShipAttempt)
        {
            // A failed placement waits 5 s before the next try; a success is throttled by
            // shipActive instead.
            nextShipAttempt = now + 5f;
            if (TryPlaceShip(player, ship, seaLevel, now))
            {
                if (manual) manualShipAttempted = true;
                // A scheduled or shared window's ship is also the day's natural ship.
                if (!manual || scheduledWindow) lastNaturalShipDay = day;
            }
        }
        // During the entry delay started is still ahead, so nothing is drawn yet.
        if (!shipActive || now < started) return;

        float age = now - started;
        var current = origin + velocity * age;
        var along = current - point;
        along.y = 0f;
        float bodyDistance = visual.DistanceToHull(player.transform.position, current, velocity);
        closest = Mathf.Min(closest, bodyDistance);
        // The ship ends when its lifetime is over, the player has come within 40 m of the hull, or
        // it has drifted more than 520 m horizontally from the observer point.
        if (age >= Lifetime || closest <= VanishDistance || along.sqrMagnitude > 520f * 520f)
        {
            shipActive = false;
            visual.Hide();
            return;
        }
        // Example: closest 92.5 m gives InverseLerp(40, 145) = 0.5, so blur 0.5; at 145 m or
        // farther blur is 0.
        float blur = 1f - Mathf.InverseLerp(VanishDistance, BlurDistance, closest);
        // Three fades multiply: in over the first 4 s, out over the last 10 s, and out as the
        // closest approach shrinks from 114 m to 40 m.
        float visibility = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 4f)) *
                           Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Lifetime - age) / 10f)) *
                           Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(VanishDistance, 114f, closest));
        visual.Draw(current, velocity, seaLevel, age, visibility, blur);
    }

    /// <summary>Shared world-local daily draw: on half of all days, starting
    /// within the first 5.5% of the day after 50% ToD and ending at 63%.</summary>
    internal static bool IsWeatherScheduled(long worldId, int day, float tod)
    {
        // Outside 50% to 63% of the day no schedule applies at all.
        if (tod < EarliestTod || tod > LatestTod) return false;
        // Mixes both 32-bit halves of the world id with a scaled day number, so each world and day
        // get their own seed.
        uint seed = unchecked((uint)worldId ^ (uint)(worldId >> 32) ^
            (uint)(day * unchecked((int)2654435761u)) ^ 0xac4c1b51u);
        // Start time lies between 50% and 55.5% of the day; a hash of 0.4 gives 0.522.
        float start = EarliestTod + OceanGlow.UnitHash(seed ^ 0x85ebca6bu) * .055f;
        return OceanGlow.UnitHash(seed) < .5f && tod >= start;
    }

    internal bool CanStartScheduled(EnvMan environment)
    {
        float tod = environment.GetDayFraction();
        // Checks only the time window and the blocked day, not the hash schedule or the biome.
        return tod >= EarliestTod && tod <= LatestTod && environment.GetDay() != blockedDay;
    }

    internal void StartScheduled(World current, EnvMan environment)
    {
        SyncWorld(current);
        Stop();
        // Seconds left until 63% of the day; at 60% with a 1800 s day that is 0.03 × 1800 = 54 s,
        // clamped to 0..140.
        float remaining = (LatestTod - environment.GetDayFraction()) * environment.m_dayLengthSec;
        manualUntil = Time.time + Mathf.Clamp(remaining, 0f, ManualDuration);
        // Marks this window's ship as the day's natural ship. active is left for Draw to set once
        // the player is in the Ocean biome.
        scheduledWindow = true;
    }

    /// <summary>Starts a ship placed from a shared observer, heading and seed so
    /// peers do not draw different tracks; the elapsed time resumes its age.</summary>
    internal void StartShared(World current, EnvMan environment, Vector3 observer,
        Vector3 heading, int seed, float elapsed)
    {
        StartScheduled(current, environment);
        sharedPlacement = true;
        sharedObserver = observer;
        sharedHeading = heading;
        sharedSeed = seed;
        sharedElapsed = Mathf.Max(0f, elapsed);
        // Overrides the end set by StartScheduled so peers share one window length; elapsed 30 s
        // leaves 110 s.
        manualUntil = Time.time + Mathf.Max(0f, ManualDuration - Mathf.Max(0f, elapsed));
        active = true;
        nextShipAttempt = Time.time;
    }

    private bool TryPlaceShip(Player player, Ship? ship, float seaLevel, float now)
    {
        var generator = WorldGenerator.instance;
        // Fails until the world generator and the ship visual are ready; Draw retries after 5 s.
        if (generator == null || !visual.PrepareShip()) return false;
        var reference = ship ? ship.transform : player.transform;
        var observer = sharedPlacement ? sharedObserver : reference.position;
        var camera = Camera.main;
        // The heading is the shared one if given, the camera's view when on foot, otherwise the
        // boat's or player's forward.
        var forward = sharedPlacement
            ? sharedHeading
            : !ship && camera ? camera.transform.forward : reference.forward;
        forward.y = 0f;
        // A nearly vertical heading has no usable horizontal part, so world +Z is used instead.
        if (forward.sqrMagnitude < .02f) forward = Vector3.forward;
        forward.Normalize();
        // A synchronized event has one heading and shares its side/angle with
        // every observer. An offline preview keeps the local, varied sideline.
        float side = sharedPlacement ? (sharedSeed & 1) == 0 ? -1f : 1f :
            UnityEngine.Random.value < .5f ? -1f : 1f;
        // Seven headings fanning out from straight ahead: 0°, then side × 14°, −side × 14°, ±28°
        // and ±42° in the same alternation.
        for (int attempt = 0; attempt < 7; attempt++)
        {
            float yaw = side * ((attempt + 1) / 2) * 14f * (attempt % 2 == 0 ? -1f : 1f);
            var direction = Quaternion.Euler(0f, yaw, 0f) * forward;
            var candidate = observer + direction * ShipDistance;
            candidate.y = seaLevel;
            var lateral = Vector3.Cross(Vector3.up, direction);
            // The course crosses the sight line sideways at 2.45 m/s, away from the chosen side,
            // drifting 0.32 m/s toward the observer.
            var course = lateral * (-side * SailingSpeed) - direction * .32f;
            // Both the sight line (18 samples) and the full course over the lifetime (21 samples)
            // must stay at least 2 m below sea level.
            if (ClearWater(generator, observer, candidate, seaLevel, 18) &&
                ClearWater(generator, candidate, candidate + course * Lifetime, seaLevel, 21))
            {
                origin = candidate;
                velocity = course;
                // Peers have different clocks; resuming the elapsed age keeps
                // their synchronized ships drawn at the same world position.
                started = now + EntryDelay - (sharedPlacement ? sharedElapsed : 0f);
                closest = float.PositiveInfinity;
                shipActive = true;
                return true;
            }
        }
        return false;
    }

    private static bool ClearWater(WorldGenerator generator, Vector3 from, Vector3 to,
        float seaLevel, int steps)
    {
        // Sampling starts at i = 1, so the start point itself is never tested; the end point
        // always is.
        for (int i = 1; i <= steps; i++)
            if (generator.GetHeight(Vector3.Lerp(from, to, i / (float)steps)) > seaLevel - 2f)
                return false;
        return true;
    }

    /// <summary>
    /// blockedDay and lastNaturalShipDay survive Stop, so per-day limits hold across windows.
    /// </summary>
    public void Stop()
    {
        active = false;
        shipActive = false;
        manualShipAttempted = false;
        scheduledWindow = false;
        sharedPlacement = false;
        sharedElapsed = 0f;
        manualUntil = 0f;
        heatIntensity = 0f;
        heat.Clear();
        visual.Hide();
    }

    private void SyncWorld(World currentWorld)
    {
        // Reference comparison; a new World object resets everything, including the per-day
        // limits.
        if (world == currentWorld) return;
        Stop();
        world = currentWorld;
        blockedDay = int.MinValue;
        lastNaturalShipDay = int.MinValue;
    }

    public void Dispose()
    {
        // Stop hides the haze and ship before their resources are released.
        Stop();
        visual.Dispose();
        heat.Dispose();
    }
}
