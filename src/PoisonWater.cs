/*
 * Runs a patch of poisonous sea that drifts with the wind, fades in and out over a 155-second
 * life, and harms the player inside it. Draw is the per-frame entry point. It follows world
 * changes, ends expired or distant events, may roll a natural spawn while the player is in the
 * ocean and the unlock key is set, and then draws the patch and applies exposure. Events can also
 * start from the console command, from a schedule, or from shared data. ExportState,
 * PublishScheduled, StartShared and FollowScheduled carry the origin, drift and seed across,
 * together with the elapsed time, so that everyone sees the same patch. Stop clears the event and
 * hides the visual.
 */
using UnityEngine;

namespace OceanPhenomena
{
    internal sealed class PoisonWater : System.IDisposable
    {
        /// <summary>
        /// The lifetime is in seconds. Grace is the continuous exposure needed before the first
        /// dose, and DoseInterval is the time between doses.
        /// </summary>
        private const float Lifetime = 155f;
        private const float Grace = 2.5f;
        private const float DoseInterval = 10f;
        private const float NaturalChance = 0.5f;
        /// <summary>
        /// This is a horizontal radius used by Contains.
        /// </summary>
        internal const float Radius = 300f;

        private readonly PoisonWaterVisual visual;
        private readonly System.Action onPreviewStarted;
        private World world;
        private Vector3 origin;
        private Vector3 travel;
        private Vector3 axis;
        private float started;
        private float nextNatural;
        private float exposure;
        private float nextDose;
        private uint seed;
        private WaterVolume water;

        public bool HasActive { get; private set; }

        public PoisonWater(Shader shader, System.Action onPreviewStarted)
        {
            visual = new PoisonWaterVisual(shader);
            this.onPreviewStarted = onPreviewStarted;
            // The command works only once a world, a local player, the environment and the zone
            // system all exist.
            new Terminal.ConsoleCommand("ocean_poisonwater", "[start|stop] - preview drifting poison water.", args =>
            {
                Player player = Player.m_localPlayer;
                EnvMan environment = EnvMan.instance;
                ZoneSystem zones = ZoneSystem.instance;
                if (!ZNet.instance || ZNet.World == null || !player || !environment || !zones)
                {
                    args.Context.AddString("Join a world to use ocean_poisonwater.");
                    return;
                }
                SyncWorld(ZNet.World);
                string action = args.Length == 2 ? args[1].ToLowerInvariant() : "";
                if (action == "stop")
                {
                    Stop();
                    // Stopping by hand also pushes natural spawns back by 420 seconds.
                    nextNatural = Time.time + 420f;
                    args.Context.AddString("Poison water cleared.");
                }
                else if (action == "start")
                {
                    // A preview is placed 415 units out, while natural and scheduled events use
                    // 435.
                    bool placed = TryPlace(player, Ship.GetLocalShip(), environment, zones.m_waterLevel, 415f);
                    if (placed)
                        onPreviewStarted.Invoke();
                    args.Context.AddString(placed ? "Poison water ahead. Look for green haze beyond the bow." :
                        "No clear stretch of water nearby. Try farther offshore.");
                }
                else
                    args.Context.AddString("Usage: ocean_poisonwater start|stop");
            }, optionsFetcher: () => new System.Collections.Generic.List<string> { "start", "stop" });
        }

        public void Draw(World current, Player player, Ship ship, EnvMan environment, float seaLevel, bool natural)
        {
            SyncWorld(current);
            bool unlocked = Unlocked(ZoneSystem.instance);
            // While locked, the schedule is cleared, so the first roll after unlocking waits a
            // fresh delay.
            if (!unlocked)
                nextNatural = 0f;
            float now = Time.time;
            if (HasActive && now - started >= Lifetime)
                Stop();
            if (!HasActive && natural && unlocked && player.GetCurrentBiome() == Heightmap.Biome.Ocean)
            {
                // The first frame in the ocean arms a delay of 360 to 540 seconds. When it runs
                // out, the delay is rearmed at 420 to 660 seconds, and placement is tried half the
                // time.
                if (nextNatural <= 0f)
                    nextNatural = now + Random.Range(360f, 540f);
                else if (now >= nextNatural)
                {
                    nextNatural = now + Random.Range(420f, 660f);
                    if (Random.value < NaturalChance)
                        TryPlace(player, ship, environment, seaLevel, 435f);
                }
            }
            if (!HasActive)
                return;

            float age = now - started;
            Vector3 center = origin + travel * age;
            // 608400 is 780 squared, so the event ends once the player is more than 780 units from
            // its moving centre.
            if ((player.transform.position - center).sqrMagnitude > 608400f)
            {
                Stop();
                return;
            }
            // Fades in over the first 5 seconds and out over the last 12. For example, at age 2.5
            // the fade-in factor is SmoothStep at 0.5, which is 0.5, and in mid-life the strength
            // is 1.
            float strength = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 5f)) *
                Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Lifetime - age) / 12f));
            visual.Draw(center, axis, seaLevel, age, strength, seed);
            ApplyExposure(player, center, seaLevel, strength, now);
        }

        private void ApplyExposure(Player player, Vector3 center, float seaLevel, float strength, float now)
        {
            Vector3 position = player.transform.position;
            // A faint patch, a position outside the radius, an interior or the intro all reset
            // exposure, so the grace period starts over.
            if (strength < 0.23f || !Contains(center, position) || player.InInterior() || player.InIntro())
            {
                exposure = 0f;
                return;
            }
            float waterLevel = Floating.GetWaterLevel(new Vector3(position.x, seaLevel, position.z), ref water);
            float above = position.y - waterLevel;
            // Only counts a player between 1.8 below and 7 above the local water surface.
            if (above < -1.8f || above > 7f)
            {
                exposure = 0f;
                return;
            }
            exposure += Time.deltaTime;
            // Leaving resets exposure but not nextDose. If a dose landed at t, the player left and
            // then came back, the next dose comes at the later of entry plus 2.5 and t plus 10.
            if (exposure < Grace || now < nextDose)
                return;
            nextDose = now + DoseInterval;
            // Each dose is 8 poison damage, and it cannot be blocked or dodged.
            player.Damage(new HitData { m_point = position, m_blockable = false, m_dodgeable = false, m_damage = new HitData.DamageTypes { m_poison = 8f } });
        }

        internal static bool Contains(Vector3 center, Vector3 position)
        {
            Vector3 offset = position - center;
            // Height is ignored; only the x and z distance counts.
            return offset.x * offset.x + offset.z * offset.z <= Radius * Radius;
        }

        internal static bool Unlocked(ZoneSystem zones)
        {
            return zones && zones.GetGlobalKey(GlobalKeys.GraveCaveDefeated);
        }

        internal bool StartScheduled(World current, Player player, Ship ship, EnvMan environment, float seaLevel)
        {
            SyncWorld(current);
            return Unlocked(ZoneSystem.instance) && TryPlace(player, ship, environment, seaLevel, 435f);
        }
        internal void ExportState(out Vector3 eventOrigin, out Vector3 eventMotion, out int eventSeed)
        { eventOrigin = origin; eventMotion = travel; eventSeed = (int)seed; }
        internal void StartShared(World current, Vector3 eventOrigin, Vector3 eventMotion, uint eventSeed, float elapsed)
        {
            SyncWorld(current);
            Stop();
            origin = eventOrigin;
            travel = eventMotion;
            // Falls back to a forward axis when the drift is nearly zero.
            axis = travel.sqrMagnitude > .001f ? travel.normalized : Vector3.forward;
            seed = eventSeed;
            // Backdating started keeps the age in step with the sender; a negative elapsed is
            // treated as zero.
            started = Time.time - Mathf.Max(0f, elapsed);
            HasActive = true;
        }
        internal void PublishScheduled(ZDO data)
        {
            data.Set("poe_hazard_origin", origin);
            data.Set("poe_hazard_drift", travel);
            data.Set("poe_hazard_seed", (int)seed);
        }
        internal void FollowScheduled(World current, ZDO data, float elapsed)
        {
            SyncWorld(current);
            Stop();
            // Missing keys read as zero.
            origin = data.GetVec3("poe_hazard_origin", Vector3.zero);
            travel = data.GetVec3("poe_hazard_drift", Vector3.zero);
            axis = travel.normalized;
            seed = (uint)data.GetInt("poe_hazard_seed");
            started = Time.time - elapsed;
            HasActive = true;
        }

        // A small bidirectional fan avoids shallow spots and islands.
        private bool TryPlace(Player player, Ship ship, EnvMan environment, float seaLevel, float distance)
        {
            WorldGenerator generator = WorldGenerator.instance;
            if (generator == null)
                return false;
            Transform reference = ship ? ship.transform : player.transform;
            Camera camera = Camera.main;
            // Without a ship the camera's view direction is used when available, so the patch
            // appears where the player is looking.
            Vector3 forward = !ship && camera ? camera.transform.forward : reference.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > .01f ? forward.normalized : Vector3.forward;
            Vector3 windDirection = environment.GetWindDir();
            windDirection.y = 0f;
            windDirection = windDirection.sqrMagnitude > .01f ? windDirection.normalized : forward;
            // The drift speed runs from 0.28 to 0.98 units per second with wind intensity, so over
            // one lifetime the patch moves up to about 152 units.
            Vector3 drift = windDirection * (0.28f + Mathf.Clamp01(environment.GetWindIntensity()) * 0.7f);
            for (int step = 0; step < 7; ++step)
            {
                // The offsets come out as 0, 1, -1, 2, -2, 3 and -3, so the candidates lie at 0,
                // +25, -25, +50, -50, +75 and -75 degrees, in that order.
                int offset = (step + 1) / 2 * (step % 2 == 0 ? -1 : 1);
                Vector3 direction = Quaternion.Euler(0f, offset * 25f, 0f) * forward;
                Vector3 candidate = reference.position + direction * distance;
                candidate.y = seaLevel;
                if (OpenWater(generator, candidate, drift, seaLevel))
                {
                    Stop();
                    origin = candidate;
                    axis = windDirection;
                    travel = drift;
                    started = Time.time;
                    // The seed hashes the world id with the current time in hundredths of a
                    // second.
                    seed = OceanGlow.Hash((uint)world.m_uid ^ (uint)(Time.time * 100f));
                    HasActive = true;
                    // The natural timer is rearmed after any placement, whether from a natural
                    // roll, a preview or a schedule.
                    nextNatural = started + Random.Range(420f, 660f);
                    return true;
                }
            }
            return false;
        }

        private static bool OpenWater(WorldGenerator generator, Vector3 point, Vector3 drift, float seaLevel)
        {
            for (int step = 0; step <= 7; ++step)
            {
                // Eight samples run from the start point to where the drift will have carried the
                // patch by the end of its life; every sample must lie at least 3 below sea level.
                Vector3 sample = point + drift * (Lifetime * step / 7f);
                if (generator.GetHeight(sample) > seaLevel - 3f)
                    return false;
            }
            return true;
        }

        private void SyncWorld(World current)
        {
            // On a world change the event and the natural schedule are both cleared.
            if (world == current)
                return;
            Stop();
            world = current;
            nextNatural = 0f;
        }

        public void Stop()
        {
            HasActive = false;
            exposure = 0f;
            nextDose = 0f;
            water = null;
            visual.Hide();
        }

        public void Dispose()
        {
            Stop();
            visual.Dispose();
        }
    }
}
