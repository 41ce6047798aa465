/*
 * Keeps up to twelve nearby fish whose rigidbodies this client owns and pulls each one, every
 * frame, toward an orbit point that climbs the funnel. Update clears the list in three cases: when
 * the vortex start or seed changes, when strength is weak, or when no water lies under the vortex.
 * It then rescans at most every 0.24 s of unscaled time and walks the list backwards, dropping
 * invalid entries and pushing the rest. FindFish only appends to the list. Clear empties it and
 * resets the cached water volume and scan timer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OceanPhenomena;

/// <summary>Capture real shoal fish near the vortex column and move each authoritative rigidbody around its bowl-shaped plume.</summary>
internal sealed class WaterspoutFish
{
    private const int CaptureLimit = 12;
    private const float CaptureRadius = 11f, OrbitSpeed = 4.575f;
    /// <summary>
    /// Orbit parameters fixed at capture. The start angle is the fish's bearing from the centre,
    /// and altitude and radius come from a hash of its instance ID.
    /// </summary>
    private struct Catch { public Fish Fish; public ZNetView View; public Rigidbody Body; public float CapturedAt, Angle, Altitude, Radius; }
    private readonly List<Catch> caught = new(CaptureLimit);
    private WaterVolume? water;
    private float nextScan;
    private double vortexStart;
    private uint vortexSeed;

    public void Update(Vector3 position, Vector3 velocity, float age, float strength, double start, uint seed)
    {
        // A different start time or seed means a different vortex, so fish held for the previous
        // one are released before the fields are overwritten.
        if (vortexStart != start || vortexSeed != seed) { Clear(); vortexStart = start; vortexSeed = seed; }
        if (strength < .28f) { Clear(); return; }
        float level = Floating.GetWaterLevel(position, ref water);
        // Water more than 8 m below the vortex counts as no water, so every fish is released.
        // Otherwise the centre is snapped to the surface.
        if (level < position.y - 8f) { Clear(); return; }
        position.y = level;
        if (Time.unscaledTime >= nextScan && caught.Count < CaptureLimit)
        {
            nextScan = Time.unscaledTime + .24f;
            FindFish(position, age);
        }
        float spiral = (seed & 1u) == 0u ? 1f : -1f;
        float phase = OceanGlow.UnitHash(seed) * 11f;
        // Iterating backwards keeps RemoveAt from skipping the entry that follows.
        for (int i = caught.Count - 1; i >= 0; i--)
        {
            Catch entry = caught[i];
            // Drops fish that are gone, kinematic, no longer owned here or hooked. Also drops fish
            // more than 32 m from the centre (1024 = 32²).
            if (!entry.Fish || !entry.Body || entry.Body.isKinematic || !entry.View || !entry.View.IsValid() ||
                !entry.View.IsOwner() || entry.Fish.IsHooked() ||
                (entry.Body.position - position).sqrMagnitude > 1024f)
            {
                caught.RemoveAt(i);
                continue;
            }
            float age_s = age - entry.CapturedAt;
            // Capture eases from 0 to 1 over 3.2 s. For example, 1.6 s after capture the clamp
            // gives 0.5 and SmoothStep keeps 0.5, so lift and radius sit halfway between the entry
            // values (0.65 m, 3.9 m) and the fish's own altitude and radius.
            float capture = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age_s / 3.2f));
            float lift = Mathf.Lerp(.65f, entry.Altitude + 1.3f * Mathf.Sin(age_s * 1.4f + entry.Angle), capture);
            float angle = entry.Angle + spiral * age_s * OrbitSpeed;
            float polar = Mathf.Lerp(3.9f, entry.Radius, capture);
            var radial = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            var tangent = new Vector3(-radial.z, 0, radial.x) * spiral;
            var target = position + WaterspoutVisual.FunnelAxis(lift, age, phase) + radial * polar;
            // Desired velocity is the vortex drift, plus the tangential orbit speed (4.575 rad/s
            // times radius), plus a pull toward the target that is capped at 13 m/s.
            var desired_velocity = velocity + tangent * (OrbitSpeed * polar) +
                Vector3.ClampMagnitude((target - entry.Body.position) * 2.3f, 13f);
            Vector3 force = (desired_velocity - entry.Body.linearVelocity) * 5.2f;
            // Cancels gravity so that only the steering acceleration decides vertical motion.
            if (entry.Body.useGravity) force -= Physics.gravity;
            // Acceleration mode ignores mass. The correction is capped at 46 and then scaled by
            // strength.
            entry.Body.AddForce(Vector3.ClampMagnitude(force, 46f) * strength, ForceMode.Acceleration);
            // Only fish above the surface are turned to face along the orbit, with a banking
            // wobble.
            if (entry.Body.position.y > level + .35f)
            {
                Quaternion rotation = Quaternion.LookRotation(tangent, Vector3.up) *
                    Quaternion.Euler(10f * Mathf.Sin(angle), 0f, 32f + 18f * Mathf.Sin(age_s * 2.3f));
                entry.Body.MoveRotation(Quaternion.Slerp(entry.Body.rotation, rotation, Time.fixedDeltaTime * 6f));
            }
        }
    }

    private void FindFish(Vector3 position, float age)
    {
        foreach (IMonoUpdater instance in Fish.Instances)
        {
            // Stops the scan as soon as the limit is reached.
            if (caught.Count >= CaptureLimit) return;
            if (instance is not Fish fish || !fish) continue;
            Vector3 offset = fish.transform.position - position;
            // A candidate must lie between 7 m below and 0.7 m above the surface and within 11 m
            // horizontally. Fish already caught or hooked are skipped.
            if (offset.y is < -7f or > .7f || offset.x * offset.x + offset.z * offset.z > CaptureRadius * CaptureRadius ||
                caught.Exists(item => item.Fish == fish) || fish.IsHooked()) continue;
            ZNetView view = fish.GetComponent<ZNetView>();
            Rigidbody body = fish.GetComponent<Rigidbody>();
            if (!view || !view.IsValid() || !view.IsOwner() || !body || body.isKinematic) continue;
            // The hash input is the instance ID, so each fish always gets the same altitude (7 +
            // 7·salt) and radius (2.4 + 1.3·salt).
            float salt = OceanGlow.UnitHash((uint)fish.GetInstanceID());
            caught.Add(new Catch
            {
                Fish = fish, View = view, Body = body, CapturedAt = age,
                Angle = Mathf.Atan2(offset.z, offset.x),
                Altitude = 7f + 7f * salt, Radius = 2.4f + 1.3f * salt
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
