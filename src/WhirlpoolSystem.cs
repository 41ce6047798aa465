/*
 * Runs one short-lived whirlpool, started from the ocean_whirlpool console command or from
 * StartShared using values another instance gave through ExportState. Starting tries scored
 * open-water spots around the local ship or player and keeps the first that WhirlpoolSurface
 * reports as lying on a water tile. Each frame Draw fades strength in over 5 s and out over the
 * final 8 s of 120, then redraws the surface. Draw also records whether the game is solo, because
 * only then do ApplyForce pull ships and the GetWaterSurface postfix report the sunken height. The
 * static current field is how the postfix finds the active instance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OceanPhenomena
{
    /// <summary>
    /// Harmony applies the static Postfix below to WaterVolume.GetWaterSurface; it does nothing
    /// unless current is set.
    /// </summary>
    [HarmonyPatch(typeof(WaterVolume), "GetWaterSurface")]
    sealed class WhirlpoolSystem : IDisposable
    {
        const float Duration = 120f;
        /// <summary>
        /// Ships feel the current out to 38 m, wider than the 28 m visual radius.
        /// </summary>
        const float CurrentRadius = 38f;
        const float MinimumDepth = 4f;
        /// <summary>
        /// Metres of water kept above the terrain when measuring available depth.
        /// </summary>
        const float SeabedClearance = 2.5f;
        /// <summary>
        /// Each distance is tried at 12 bearings 30° apart.
        /// </summary>
        static readonly float[] PlacementDistances = { 62f, 45f, 82f, 32f, 104f };
        /// <summary>
        /// Rings sampled by GetAvailableDepth; at 28 m the funnel drop is about zero, so that ring
        /// mainly checks the seabed is below the clearance.
        /// </summary>
        static readonly float[] DepthSampleRadii = { 8f, 16f, 23f, 28f };
        /// <summary>
        /// The single instance that the postfix and ApplyForce act on; Stop clears it.
        /// </summary>
        static WhirlpoolSystem current;

        readonly WhirlpoolSurface surface;
        readonly Action onStart;
        World world;
        Vector3 center;
        float started;
        float strength;
        float depth;
        float spin;
        /// <summary>
        /// Set from IsSolo on each successful Draw and read by the postfix.
        /// </summary>
        bool physical;
        /// <summary>
        /// True while DrawWater runs, so the postfix leaves GetWaterSurface alone while the surface
        /// samples the stock wave; otherwise the funnel would feed back into its own input.
        /// </summary>
        bool samplingNativeWater;

        public WhirlpoolSystem(Shader shader, Action onStart)
        {
            surface = new WhirlpoolSurface(shader);
            this.onStart = onStart;
            new Terminal.ConsoleCommand("ocean_whirlpool", "[start|stop] - preview a whirlpool in open water.",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // Any argument count other than two becomes an empty action and prints usage.
                    string action = args.Length == 2 ? args[1].ToLowerInvariant() : "";
                    if (action == "stop")
                    {
                        Stop();
                        args.Context.AddString("Whirlpool cleared.");
                        return;
                    }
                    if (action != "start")
                    {
                        args.Context.AddString("Usage: ocean_whirlpool start|stop");
                        return;
                    }
                    Player player = Player.m_localPlayer;
                    ZoneSystem zone = ZoneSystem.instance;
                    WorldGenerator generator = WorldGenerator.instance;
                    if (!ZNet.instance || ZNet.World == null || !player || !zone || generator == null ||
                        player.IsDead() || player.IsTeleporting())
                    {
                        args.Context.AddString("Join a world to use ocean_whirlpool.");
                        return;
                    }
                    Ship ship = Ship.GetLocalShip();
                    Transform reference = ship ? ship.transform : player.transform;
                    Vector3 forward = reference.forward;
                    forward.y = 0f;
                    // Flattened heading; falls back to world forward when the reference points
                    // nearly straight up or down.
                    forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
                    // An earlier whirlpool is stopped first so its tiles are restored before
                    // probing.
                    Stop();
                    List<Tuple<Vector3, float, float, int>> candidates =
                        new List<Tuple<Vector3, float, float, int>>();
                    foreach (float distance in PlacementDistances)
                    {
                        for (int bearing = 0; bearing < 12; bearing++)
                        {
                            // Bearings 0…11 map to sides 0, 1, −1, 2, −2 … 5, −5, 6, covering all
                            // 12 directions with 6 being straight behind.
                            int side = (bearing + 1) / 2 * (bearing % 2 == 0 ? -1 : 1);
                            Vector3 direction = Quaternion.Euler(0f, side * 30f, 0f) * forward;
                            Vector3 placement = reference.position + direction * distance;
                            placement.y = zone.m_waterLevel;
                            float depthAtCenter = GetAvailableDepth(generator, placement);
                            if (depthAtCenter < MinimumDepth)
                            {
                                continue;
                            }
                            // Prefer ahead and deep, while still accepting closer
                            // water when no whirlpool can fit in the wider ring.
                            float score = depthAtCenter
                                - Mathf.Abs(distance - 62f) * 0.045f
                                - Mathf.Abs(side) * 0.38f;
                            // Score example: depth 10 at 45 m and side 2 gives 10 − 17 × 0.045 − 2
                            // × 0.38 ≈ 8.48.
                            candidates.Add(new Tuple<Vector3, float, float, int>(placement,
                                depthAtCenter, score, side));
                        }
                    }
                    candidates.Sort(delegate (Tuple<Vector3, float, float, int> first,
                        Tuple<Vector3, float, float, int> second)
                    {
                        // Highest score first.
                        return second.Item3.CompareTo(first.Item3);
                    });
                    foreach (Tuple<Vector3, float, float, int> candidate in candidates)
                    {
                        // Depth 0 and the default zero strength make this a probe. A failed probe
                        // has already restored its tiles, and a successful one leaves them adopted
                        // for the next Draw.
                        if (surface.DrawWater(candidate.Item1, 0f))
                        {
                            onStart();
                            center = candidate.Item1;
                            depth = candidate.Item2;
                            started = Time.time;
                            // The spin direction is chosen at random.
                            spin = UnityEngine.Random.value < 0.5f ? 1f : -1f;
                            world = ZNet.World;
                            current = this;
                            string compass = candidate.Item4 == 0 ? "ahead"
                                : Mathf.Abs(candidate.Item4) == 6 ? "behind"
                                : string.Format("{0} degrees {1}", Mathf.Abs(candidate.Item4) * 30,
                                    candidate.Item4 > 0 ? "right" : "left");
                            // Horizontal distance from the reference to the chosen centre.
                            int distance = Mathf.RoundToInt(HorizontalOffset(reference.position).magnitude);
                            string message = string.Format("Whirlpool {0} m {1}. Funnel depth: {2:0.#} m.",
                                distance, compass, depth);
                            // Forces and height changes need solo play, so in multiplayer only the
                            // visuals appear.
                            args.Context.AddString(IsSolo() ? message
                                : message + " Visual preview in multiplayer.");
                            return;
                        }
                    }
                    args.Context.AddString(candidates.Count == 0
                        ? "Not enough open water within 104 m. Try farther from shore."
                        : "Open water found, but its surface mesh is not loaded or could not be deformed.");
                }, false, false, false, false, false, false,
                delegate { return new List<string> { "start", "stop" }; }, false, false, false);
        }

        /// <summary>
        /// Returns false after stopping when the world changed, 120 s passed, the player is over
        /// 260 m away horizontally, or the centre is no longer on a loaded tile. Strength is the
        /// product of two SmoothStep fades: at age 2.5 s or 116 s one factor is 0.5, and in between
        /// both are 1.
        /// </summary>
        public bool Draw(World currentWorld, Player player)
        {
            float age = Time.time - started;
            if (world == null || (object)world != (object)currentWorld || age >= Duration ||
                HorizontalOffset(player.transform.position).sqrMagnitude > 260f * 260f)
            {
                Stop();
                return false;
            }
            strength = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 5f))
                * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Duration - age) / 8f));
            samplingNativeWater = true;
            bool drawn;
            try
            {
                // Funnel depth scales with strength so it grows and shrinks with the fade; the
                // finally block resets the flag even if drawing throws.
                drawn = surface.DrawWater(center, depth * strength, age, spin, strength);
            }
            finally
            {
                samplingNativeWater = false;
            }
            if (!drawn)
            {
                Stop();
                return false;
            }
            physical = IsSolo();
            return true;
        }

        internal void ExportState(out Vector3 position, out float funnelDepth, out int direction)
        {
            position = center;
            funnelDepth = depth;
            direction = spin < 0f ? -1 : 1;
        }

        /// <summary>
        /// Starts a copied whirlpool with start time back-dated by elapsed, so fades continue where
        /// the source left off. Strength and physical stay off until the next Draw.
        /// </summary>
        internal void StartShared(World currentWorld, Vector3 position, float funnelDepth, int direction,
            float elapsed)
        {
            Stop();
            center = position;
            depth = Mathf.Max(0f, funnelDepth);
            spin = direction < 0 ? -1f : 1f;
            started = Time.time - Mathf.Max(0f, elapsed);
            strength = 0f;
            physical = false;
            world = currentWorld;
            current = this;
        }

        /// <summary>
        /// Pushes locally owned, non-kinematic ships within 38 m and 16 m vertically toward a
        /// swirling target velocity. Acceleration mode ignores mass. Inside 2 m the radial vector
        /// shrinks (length 0.5 at 1 m), easing the pull near the centre.
        /// </summary>
        public void ApplyForce()
        {
            if (!ReferenceEquals(current, this) || strength <= 0f || !IsSolo() ||
                !ReferenceEquals(world, ZNet.World))
            {
                return;
            }
            foreach (IMonoUpdater updater in Ship.Instances)
            {
                Ship ship = updater as Ship;
                if (!ship || !ship.IsOwner())
                {
                    continue;
                }
                Vector3 relative = HorizontalOffset(ship.transform.position);
                float distanceSquared = relative.sqrMagnitude;
                if (distanceSquared >= CurrentRadius * CurrentRadius ||
                    Mathf.Abs(ship.transform.position.y - center.y) > 16f)
                {
                    continue;
                }
                Rigidbody body = ship.GetComponent<Rigidbody>();
                if (!body || body.isKinematic)
                {
                    continue;
                }
                float distance = Mathf.Sqrt(distanceSquared);
                Vector3 radialDirection = relative / Mathf.Max(2f, distance);
                Vector3 tangent = new Vector3(-radialDirection.z, 0f, radialDirection.x);
                // proximity is strength at the centre and zero at CurrentRadius. At 19 m it is 0.5 ×
                // strength.
                float proximity = strength * Mathf.SmoothStep(0f, 1f, 1f - distance / CurrentRadius);
                // The target is 3–7 m/s inward plus 3–6 m/s around in the spin direction. The
                // correction ignores vertical speed and is capped at 12 m/s² before scaling by
                // proximity.
                Vector3 targetVelocity = -radialDirection * (3f + 4f * proximity)
                    + tangent * (spin * (3f + 3f * proximity));
                Vector3 velocity = body.linearVelocity;
                velocity.y = 0f;
                body.AddForce(Vector3.ClampMagnitude((targetVelocity - velocity) * 1.65f, 12f) * proximity,
                    ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// Returns the funnel depth the seabed allows at center, or 0 if unsuitable. It starts from
        /// the water depth minus 2.5 m, capped at 12. Each ring sample then needs clearance for the
        /// fraction of depth the surface drops there: the Depression factor plus 0.19 × edge²,
        /// which covers the ripple peak of 0.16 × 1.18. Depth is capped at clearance / required. At
        /// 8 m required ≈ 0.71 + 0.12 = 0.83, so 8 m of clearance caps depth near 9.7.
        /// </summary>
        static float GetAvailableDepth(WorldGenerator generator, Vector3 center)
        {
            float available = Mathf.Min(WhirlpoolSurface.Depth, center.y - generator.GetHeight(center) -
                SeabedClearance);
            if (available < MinimumDepth)
            {
                return 0f;
            }
            foreach (float radius in DepthSampleRadii)
            {
                float edge = Mathf.Sin(radius / WhirlpoolSurface.Radius * Mathf.PI);
                float required = WhirlpoolSurface.Depression(radius * radius, 1f) + 0.19f * edge * edge;
                for (int sample = 0; sample < 12; sample++)
                {
                    float angle = sample * (Mathf.PI * 2f / 12f);
                    Vector3 offset = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                    float clearance = center.y - generator.GetHeight(center + offset) - SeabedClearance;
                    // Rejects the spot if any sample cannot hold even the minimum 4 m funnel
                    // there.
                    if (clearance < required * MinimumDepth || clearance < 0f)
                    {
                        return 0f;
                    }
                    if (required > 0f)
                    {
                        available = Mathf.Min(available, clearance / required);
                    }
                }
            }
            return available;
        }

        /// <summary>
        /// XZ offset from the whirlpool centre, used for all range checks.
        /// </summary>
        Vector3 HorizontalOffset(Vector3 position)
        {
            Vector3 relative = position - center;
            relative.y = 0f;
            return relative;
        }

        /// <summary>
        /// Only when solo and active, lowers a tile volume's reported height at __0 to match the
        /// drawn mesh. The stock result is blended toward the base level by the same weight the
        /// mesh uses, then the funnel is subtracted. Results more than 8 m below the centre height
        /// are left as they are.
        /// </summary>
        static void Postfix(WaterVolume __instance, Vector3 __0, ref float __result)
        {
            WhirlpoolSystem whirlpool = current;
            if (whirlpool == null || whirlpool.samplingNativeWater ||
                whirlpool.strength <= 0f || !whirlpool.physical ||
                __result <= whirlpool.center.y - 8f ||
                !whirlpool.surface.Contains(__instance.m_waterSurface))
            {
                return;
            }
            Vector3 relative = whirlpool.HorizontalOffset(__0);
            float nativeWeight = WhirlpoolSurface.StockWaveWeight(relative.sqrMagnitude,
                whirlpool.strength);
            float displacement = WhirlpoolSurface.Displacement(relative,
                whirlpool.depth * whirlpool.strength, Time.time - whirlpool.started, whirlpool.spin);
            __result = Mathf.Lerp(WhirlpoolSurface.BaseLevel(__instance), __result, nativeWeight)
                - displacement;
        }

        static bool IsSolo()
        {
            // Solo means this process is the server with no peer connections.
            return ZNet.instance && ZNet.instance.IsServer() && ZNet.instance.GetPeerConnections() == 0;
        }

        /// <summary>
        /// No-op when not running; current is cleared only if it points here, and zero strength
        /// switches off forces and the postfix.
        /// </summary>
        public void Stop()
        {
            if (world == null)
            {
                return;
            }
            if (ReferenceEquals(current, this))
            {
                current = null;
            }
            world = null;
            strength = 0f;
            surface.Clear();
        }

        public void Dispose()
        {
            // Stops first so tiles are restored before the surface frees its foam resources.
            Stop();
            surface.Dispose();
        }
    }
}
