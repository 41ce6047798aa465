/*
 * Runs a sea mirage effect: a heat haze around the observer and, at most once per natural day or
 * once per preview window, a distant ship that sails across the view and fades as it is
 * approached. Draw runs every frame and decides whether the effect should be active. It can run
 * because a manual window from the console command, StartScheduled or StartShared is still open,
 * or because the player is in the Ocean biome during a day the schedule hash selects. Ship state
 * is kept in fields shared by Draw and TryPlaceShip. SyncWorld resets the per-day guards when the
 * world changes, and Stop clears all running state.
 */
using System;
using UnityEngine;

namespace OceanPhenomena;

internal sealed class OceanMirage : IDisposable {
    private const float Lifetime = 130f;
    private const float ManualDuration = 140f;
    private const float ShipDistance = 300f;
    private const float EntryDelay = 2.5f;
    private const float EarliestTod = 0.50f;
    private const float LatestTod = 0.63f;
    private const float BlurDistance = 145f;
    private const float VanishDistance = 40f;
    private const float SailingSpeed = 2.45f;
    private readonly MirageVisual visual;
    private readonly MirageHeat heat = new MirageHeat();
    private readonly Action onPreviewStarted;
    private World world;
    /// <summary>
    /// Day on which the "stop" command switched natural mirages off. int.MinValue means no day is
    /// blocked.
    /// </summary>
    private int blockedDay = int.MinValue;
    /// <summary>
    /// Allows at most one natural ship per in-game day; manual windows use manualShipAttempted
    /// instead.
    /// </summary>
    private int lastNaturalShipDay = int.MinValue;
    /// <summary>
    /// Time.time deadline of a manual, scheduled or shared window. While now is below it, the biome
    /// and schedule checks are skipped.
    /// </summary>
    private float manualUntil;
    private float nextShipAttempt;
    /// <summary>
    /// Time.time from which ship motion is measured. It can lie in the future during the entry
    /// delay, and Draw draws no ship until it is reached.
    /// </summary>
    private float started;
    private Vector3 origin;
    private Vector3 velocity;
    /// <summary>
    /// Smallest hull distance seen so far. It only shrinks, so the ship never sharpens again after
    /// the observer has come close.
    /// </summary>
    private float closest;
    private float heatIntensity;
    private bool active;
    private bool shipActive;
    private bool manualShipAttempted;
    private bool sharedPlacement;
    private Vector3 sharedObserver;
    private Vector3 sharedHeading;
    private int sharedSeed;
    private float sharedElapsed;

    public bool HasActive => active;

    /// <summary>
    /// Registers the ocean_mirage console command when constructed, so each instance adds its own
    /// command.
    /// </summary>
    public OceanMirage(Shader shader, Action onPreviewStarted) {
        visual = new MirageVisual(shader);
        this.onPreviewStarted = onPreviewStarted;
        new Terminal.ConsoleCommand("ocean_mirage", "[start|stop] - preview a sea mirage.",
            args => RunCommand(args),
            optionsFetcher: () => new System.Collections.Generic.List<string> { "start", "stop" });
    }

    public void Draw(World currentWorld, Player player, Ship ship, EnvMan environment, float seaLevel, bool natural) {
        SyncWorld(currentWorld);
        float now = Time.time;
        int day = environment.GetDay();
        bool manual = now < manualUntil;
        bool scheduled = natural && day != blockedDay &&
            IsWeatherScheduled(world.m_uid, day, environment.GetDayFraction());
        // Manual windows skip the biome check; otherwise both the Ocean biome and the schedule are
        // required.
        if ((!manual && player.GetCurrentBiome() != Heightmap.Biome.Ocean) || (!manual && !scheduled)) {
            Stop();
            return;
        }
        // On the first active frame a ship attempt is made right away instead of after the usual 5
        // second spacing.
        if (!active) {
            active = true;
            nextShipAttempt = now;
        }
        Vector3 seaPoint = ship ? ship.transform.position : player.transform.position;
        seaPoint.y = seaLevel;
        // The haze ramps from 0 to 1 in 0.8 seconds (1.25 per second).
        heatIntensity = Mathf.MoveTowards(heatIntensity, 1f, Time.deltaTime * 1.25f);
        heat.Draw(seaPoint, heatIntensity);
        bool allowShip = manual ? !manualShipAttempted : lastNaturalShipDay != day;
        if (!shipActive && allowShip && now >= nextShipAttempt) {
            // The retry is spaced 5 seconds apart whether or not placement succeeds.
            nextShipAttempt = now + 5f;
            if (TryPlaceShip(player, ship, seaLevel, now)) {
                if (manual) {
                    manualShipAttempted = true;
                } else {
                    lastNaturalShipDay = day;
                }
            }
        }
        if (!shipActive || now < started) {
            return;
        }

        float elapsed = now - started;
        Vector3 shipPosition = origin + velocity * elapsed;
        Vector3 horizontal = shipPosition - seaPoint;
        horizontal.y = 0f;
        float actualDistance = visual.DistanceToHull(player.transform.position, shipPosition, velocity);
        closest = Mathf.Min(closest, actualDistance);
        // The ship ends when it reaches Lifetime, comes within 40 of the observer, or drifts more
        // than 520 horizontally from the sea point.
        if (elapsed >= Lifetime || closest <= VanishDistance || horizontal.sqrMagnitude > 520f * 520f) {
            shipActive = false;
            visual.Hide();
            return;
        }
        // Blur goes from 0 at a closest distance of 145 to 1 at 40; for example, 92.5 gives 0.5.
        float blur = 1f - Mathf.InverseLerp(VanishDistance, BlurDistance, closest);
        // Product of a fade-in over the first 4 seconds, a fade-out over the last 10, and an
        // approach fade between distances 40 and 114. For example, elapsed 2 gives a first factor
        // of SmoothStep at 0.5, which is 0.5.
        float emerge = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 4f)) *
            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Lifetime - elapsed) / 10f)) *
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(VanishDistance, BlurDistance - 31f, closest));
        visual.Draw(shipPosition, velocity, seaLevel, elapsed, emerge, blur);
    }

    /// <summary>
    /// The result depends only on world id, day and time of day, so every caller in the same world
    /// gets the same answer. Days whose hash falls below 0.5 qualify, starting between 0.50 and
    /// 0.555 of the day and ending at 0.63.
    /// </summary>
    internal static bool IsWeatherScheduled(long worldId, int day, float tod) {
        if (tod < EarliestTod || tod > LatestTod) {
            return false;
        }
        uint worldSeed = unchecked((uint)worldId ^ (uint)(worldId >> 32) ^
            (uint)(day * unchecked((int)0x9E3779B9)) ^ 0xAC4C1B51u);
        float startsAt = EarliestTod + OceanGlow.UnitHash(worldSeed ^ 0x85EBCA6Bu) * 0.055f;
        return OceanGlow.UnitHash(worldSeed) < 0.50f && tod >= startsAt;
    }

    /// <summary>
    /// Checks only the time window and the stop block, not the biome or the day hash.
    /// </summary>
    internal bool CanStartScheduled(EnvMan environment) {
        float tod = environment.GetDayFraction();
        return tod >= EarliestTod && tod <= LatestTod && environment.GetDay() != blockedDay;
    }

    /// <summary>
    /// Opens a window that lasts until LatestTod, capped at 140 seconds. For example, a day
    /// fraction of 0.60 with 1800 second days gives 0.03 × 1800 = 54 seconds. Draw then sets active
    /// on the next frame.
    /// </summary>
    internal void StartScheduled(World current, EnvMan environment) {
        SyncWorld(current);
        Stop();
        float remaining = (LatestTod - environment.GetDayFraction()) * environment.m_dayLengthSec;
        manualUntil = Time.time + Mathf.Clamp(remaining, 0f, ManualDuration);
    }

    /// <summary>
    /// Joins a mirage already under way. The window is shortened by the elapsed time (30 elapsed
    /// gives 110 seconds), and the stored observer, heading and seed reproduce the same ship
    /// placement.
    /// </summary>
    internal void StartShared(World current, EnvMan environment,
            Vector3 observer, Vector3 heading, int seed, float elapsed) {
        StartScheduled(current, environment);
        sharedPlacement = true;
        sharedObserver = observer;
        sharedHeading = heading;
        sharedSeed = seed;
        sharedElapsed = Mathf.Max(0f, elapsed);
        manualUntil = Time.time + Mathf.Max(0f, ManualDuration - Mathf.Max(0f, elapsed));
        active = true;
        nextShipAttempt = Time.time;
    }

    /// <summary>
    /// Tries up to 7 directions fanned out from the heading. The yaw angles are 0, ±14, ±28 and ±42
    /// degrees, and side picks which sign comes first. The first path whose sight line and full
    /// sailing path stay over water is kept.
    /// </summary>
    private bool TryPlaceShip(Player player, Ship ship, float seaLevel, float now) {
        WorldGenerator generator = WorldGenerator.instance;
        if (generator == null || !visual.PrepareShip()) {
            return false;
        }

        Transform observed = ship ? ship.transform : player.transform;
        Vector3 observer = sharedPlacement ? sharedObserver : observed.position;
        Camera cam = Camera.main;
        Vector3 heading = sharedPlacement ? sharedHeading :
            (!ship && cam ? cam.transform.forward : observed.forward);
        heading.y = 0f;
        // A heading that is almost vertical has no usable flat direction, so world forward is used
        // instead.
        if (heading.sqrMagnitude < 0.02f) {
            heading = Vector3.forward;
        }
        heading.Normalize();
        float side = sharedPlacement ? ((sharedSeed & 1) == 0 ? -1f : 1f) :
            (UnityEngine.Random.value < 0.5f ? -1f : 1f);
        for (int attempt = 0; attempt < 7; attempt++) {
            float yaw = side * ((attempt + 1) / 2) * 14f * (attempt % 2 == 0 ? -1f : 1f);
            Vector3 direction = Quaternion.Euler(0f, yaw, 0f) * heading;
            Vector3 entry = observer + direction * ShipDistance;
            entry.y = seaLevel;
            // The ship sails sideways at 2.45 per second, in a direction set by side, while
            // closing on the observer at 0.32 per second.
            Vector3 motion = Vector3.Cross(Vector3.up, direction) * (-side * SailingSpeed) -
                direction * 0.32f;
            if (ClearWater(generator, observer, entry, seaLevel, 18) &&
                    ClearWater(generator, entry, entry + motion * Lifetime, seaLevel, 21)) {
                origin = entry;
                velocity = motion;
                // With shared placement, the start is moved back by the elapsed time so the ship
                // appears where the others see it.
                started = now + EntryDelay - (sharedPlacement ? sharedElapsed : 0f);
                closest = float.PositiveInfinity;
                shipActive = true;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Samples the line at steps evenly spaced points, skipping `from` and including `to`. It fails
    /// if any sample has terrain higher than 2 below sea level.
    /// </summary>
    private static bool ClearWater(WorldGenerator generator, Vector3 from, Vector3 to,
            float seaLevel, int steps) {
        for (int step = 1; step <= steps; step++) {
            Vector3 sample = Vector3.Lerp(from, to, (float)step / steps);
            if (generator.GetHeight(sample) > seaLevel - 2f) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The "stop" command also blocks natural mirages for the rest of the current day. The "start"
    /// command ignores that block because manual windows skip the schedule.
    /// </summary>
    private void RunCommand(Terminal.ConsoleEventArgs args) {
        Player player = Player.m_localPlayer;
        EnvMan environment = EnvMan.instance;
        if (!ZNet.instance || ZNet.World == null || !player || !environment) {
            args.Context.AddString("Join a world to use ocean_mirage.");
            return;
        }
        SyncWorld(ZNet.World);
        if (args.Length == 2 && string.Equals(args[1], "stop", StringComparison.OrdinalIgnoreCase)) {
            blockedDay = environment.GetDay();
            Stop();
            args.Context.AddString("Ocean mirage cleared.");
            return;
        }
        if (args.Length == 2 && string.Equals(args[1], "start", StringComparison.OrdinalIgnoreCase)) {
            if (player.GetCurrentBiome() != Heightmap.Biome.Ocean) {
                args.Context.AddString("Enter the Ocean biome to preview the mirage weather.");
                return;
            }
            Stop();
            manualUntil = Time.time + ManualDuration;
            active = true;
            nextShipAttempt = Time.time;
            onPreviewStarted();
            args.Context.AddString("Ocean haze is rolling in. Look toward open water for the ship.");
            return;
        }
        args.Context.AddString("Usage: ocean_mirage start|stop");
    }

    /// <summary>
    /// A world change, compared by reference, clears the running effect and both per-day guards.
    /// </summary>
    private void SyncWorld(World currentWorld) {
        if (world == currentWorld) {
            return;
        }
        Stop();
        world = currentWorld;
        blockedDay = int.MinValue;
        lastNaturalShipDay = int.MinValue;
    }

    /// <summary>
    /// blockedDay and lastNaturalShipDay are left as they are, so the day guards survive a stop.
    /// </summary>
    public void Stop() {
        active = false;
        shipActive = false;
        manualShipAttempted = false;
        sharedPlacement = false;
        sharedElapsed = 0f;
        manualUntil = 0f;
        heatIntensity = 0f;
        heat.Clear();
        visual.Hide();
    }

    /// <summary>
    /// Stops first, so the visuals are hidden before their resources are released.
    /// </summary>
    public void Dispose() {
        Stop();
        visual.Dispose();
        heat.Dispose();
    }
}
