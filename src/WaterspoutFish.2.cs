/*
 * Lifts nearby fish out of the water into an orbit around the waterspout's base. Update resets
 * when the vortex start time or seed changes, and releases everything when strength is below 0.28
 * or the surface lies more than 8 m below the given position. Otherwise it searches for new fish
 * every 0.24 seconds and steers each caught body toward a point circling the funnel axis. Fish are
 * only taken and kept while this peer owns them and they are not hooked.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OceanPhenomena
{
    internal sealed class WaterspoutFish
    {
        private const int CaptureLimit = 12;
        private const float CaptureRadius = 11.0f;
        private const float OrbitSpeed = 3.05f;

        private struct Catch
        {
            public Fish Fish;
            public ZNetView View;
            public Rigidbody Body;
            public float CapturedAt;
            public float Angle;
            public float Altitude;
            public float Radius;
        }

        private readonly List<Catch> caught = new List<Catch>(CaptureLimit);
        private WaterVolume water;
        private float nextScan;
        private double vortexStart;
        private uint vortexSeed;

        public void Update(Vector3 position, Vector3 velocity, float age, float strength, double start, uint seed)
        {
            if (vortexStart != start || vortexSeed != seed)
            {
                Clear();
                vortexStart = start;
                vortexSeed = seed;
            }
            if (strength < 0.28f)
            {
                // The water body may already have been unregistered by the final
                // rundown, so release retained fish before the depth lookup.
                Clear();
                return;
            }
            float level = Floating.GetWaterLevel(position, ref water);
            if (level < position.y - 8f)
            {
                Clear();
                return;
            }
            // From here on heights are measured from the water surface, not from the vortex
            // position.
            position.y = level;
            if (Time.unscaledTime >= nextScan && caught.Count < CaptureLimit)
            {
                nextScan = Time.unscaledTime + 0.24f;
                FindFish(position, age);
            }
            float direction = (seed & 1u) == 0u ? 1f : -1f;
            float visualPhase = OceanGlow.UnitHash(seed) * 11f;
            for (int i = caught.Count - 1; i >= 0; i--)
            {
                Catch item = caught[i];
                // Released when any referenced object is gone, the body turns kinematic, this peer
                // loses ownership, the fish is hooked, or it drifts beyond 32 m of the surface
                // center.
                if (!item.Fish || !item.Body || item.Body.isKinematic || !item.View || !item.View.IsValid() ||
                    !item.View.IsOwner() || item.Fish.IsHooked() ||
                    (item.Body.position - position).sqrMagnitude > 32f * 32f)
                {
                    caught.RemoveAt(i);
                    continue;
                }
                float elapsed = age - item.CapturedAt;
                // Over the first 3.2 seconds the orbit eases from 0.65 m high and 3.9 m out to the
                // fish's own altitude and radius, with the altitude bobbing by 1.3 m.
                float enter = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 3.2f));
                float altitude = Mathf.Lerp(0.65f, item.Altitude + 1.3f * Mathf.Sin(elapsed * 1.4f + item.Angle),
                    enter);
                float angle = item.Angle + direction * elapsed * OrbitSpeed;
                float radius = Mathf.Lerp(3.9f, item.Radius, enter);
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 tangent = new Vector3(-outward.z, 0f, outward.x) * direction;
                Vector3 target = position + WaterspoutVisual.FunnelAxis(altitude, age, visualPhase) + outward * radius;
                // Swirl speed OrbitSpeed times radius matches the rate of the orbit angle; the
                // clamped result is scaled by strength, so fish are held more loosely as the
                // vortex weakens.
                Vector3 force = (velocity + tangent * (OrbitSpeed * radius) +
                                           Vector3.ClampMagnitude((target - item.Body.position) * 2.3f, 13f) -
                                           item.Body.linearVelocity) * 5.2f;
                if (item.Body.useGravity) force -= Physics.gravity;
                item.Body.AddForce(Vector3.ClampMagnitude(force, 46f) * strength,
                    ForceMode.Acceleration);
                // Rotation is only driven once the fish is 0.35 m above the surface, facing along
                // its path and rolled 32 plus or minus 18 degrees.
                if (item.Body.position.y > level + 0.35f)
                {
                    Quaternion rotation = Quaternion.LookRotation(tangent, Vector3.up) *
                                          Quaternion.Euler(10f * Mathf.Sin(angle), 0f,
                                              32f + 18f * Mathf.Sin(elapsed * 2.3f));
                    item.Body.MoveRotation(Quaternion.Slerp(
                        item.Body.rotation, rotation, Time.fixedDeltaTime * 6f));
                }
            }
        }

        private void FindFish(Vector3 position, float age)
        {
            foreach (IMonoUpdater updater in Fish.Instances)
            {
                if (caught.Count >= CaptureLimit) return;
                Fish fish = updater as Fish;
                if (fish == null || !fish) continue;
                Vector3 local = fish.transform.position - position;
                // Only fish from 7 m below to 0.7 m above the surface and within 11 m horizontally
                // (121 is 11 squared) are taken, each at most once.
                if (local.y < -7f || local.y > 0.7f || local.x * local.x + local.z * local.z > 121f ||
                    caught.Exists(item => item.Fish == fish) || fish.IsHooked()) continue;
                ZNetView view = fish.GetComponent<ZNetView>();
                Rigidbody body = fish.GetComponent<Rigidbody>();
                if (!view || !view.IsValid() || !view.IsOwner() || !body || body.isKinematic) continue;
                float h = OceanGlow.UnitHash((uint)fish.GetInstanceID());
                caught.Add(new Catch
                {
                    Fish = fish, View = view, Body = body, CapturedAt = age,
                    Angle = Mathf.Atan2(local.z, local.x), Altitude = 7f + 7f * h, Radius = 2.4f + 1.3f * h
                });
            }
        }

        public void Clear()
        {
            caught.Clear();
            water = null;
            nextScan = 0f;
        }
    }
}
