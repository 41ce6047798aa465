/*
 * Drags owned ships near a waterspout toward and around its centre and damages those in its core.
 * Apply runs every physics step with the vortex parameters, and a new start time or seed resets
 * all state. Each call drives the shared debris, gathers owned ships within 39 horizontal and 12
 * vertical units, hooks a destruction callback into supported hulls, pushes them horizontally and
 * turns them, then unhooks ships not seen this call. A hull destroyed within 1.1 s of vortex
 * damage is handed to WaterspoutDebris as a wreck.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OceanPhenomena;

// The visual vortex and hull are deliberately separate. Only an owned captured
// vessel is pulled, and only its horizontal force/yaw are affected.
internal sealed class WaterspoutShips
{
    private const float CaptureRadius = 36f;
    private const float CoreRadius = 9f;

    private readonly WaterspoutDebris debris;
    private readonly Dictionary<Ship, Target> targets = new();
    private readonly List<Ship> nearby = new();
    private readonly List<Ship> removed = new();
    /// <summary>
    /// Incremented on each active Apply; a target whose Seen differs was not inside the capture
    /// radius this time.
    /// </summary>
    private int frame;
    /// <summary>
    /// NaN is unequal to every start value, so the first Apply after construction or Clear always
    /// resets.
    /// </summary>
    private double vortexStart = double.NaN;
    private uint vortexSeed;

    public WaterspoutShips(WaterspoutDebris debris)
    {
        this.debris = debris;
    }

    public void Apply(Vector3 center, Vector3 travel, float age, float strength, double start, uint seed)
    {
        if (vortexStart != start || vortexSeed != seed)
        {
            Clear();
            vortexStart = start;
            vortexSeed = seed;
        }

        // A weak vortex unhooks all ships but keeps its identity, and stops driving the debris.
        if (strength <= 0.02f)
        {
            ReleaseTargets();
            return;
        }

        debris.Apply(center, travel, age, seed);
        frame++;
        nearby.Clear();
        // Do not call FindObjectsOfType here: Ship.Awake, Destroy and
        // OnDestroyed mutate the global registry during the handlers below.
        foreach (IMonoUpdater updater in Ship.Instances)
        {
            if (updater is Ship found && found && found.IsOwner())
            {
                Vector3 delta = found.transform.position - center;
                // 1521 is 39 squared, slightly wider than CaptureRadius. This check uses the
                // transform; the later check uses the centre of mass.
                if (Mathf.Abs(delta.y) < 12f && delta.x * delta.x + delta.z * delta.z < 1521f)
                {
                    nearby.Add(found);
                }
            }
        }

        foreach (Ship ship in nearby)
        {
            // Checked again because the handlers can destroy ships or change ownership mid-loop.
            if (!ship || !ship.IsOwner()) continue;
            if (!targets.TryGetValue(ship, out Target target))
            {
                target = Register(ship);
                // Unsupported hulls are not cached, so Register runs for them on each call.
                if (target == null) continue;
                targets.Add(ship, target);
            }
            if (!target.Body || target.Body.isKinematic) continue;

            Vector3 delta = center - target.Body.worldCenterOfMass;
            delta.y = 0f;
            float distance = delta.magnitude;
            // Seen is set only inside the radius, so ships between 36 and 39 units are unhooked at
            // the end of this call.
            if (distance >= CaptureRadius) continue;
            target.Seen = frame;
            // Example: at 18 units, 1 − 18/36 = 0.5, SmoothStep gives 0.5, so pull is half of
            // strength.
            float pull = strength * Mathf.SmoothStep(0f, 1f, 1f - distance / CaptureRadius);
            float sense = (seed & 1u) == 0u ? 1f : -1f;
            // Dividing by at least 2.8 shortens the inward vector near the centre instead of
            // letting it grow without limit.
            Vector3 inward = delta / Mathf.Max(distance, 2.8f);
            Vector3 tangent = Vector3.Cross(Vector3.up, inward) * sense;
            Vector3 desired = travel + inward * (2.7f + 4.2f * pull) + tangent * (2.1f + 1.8f * pull);
            Vector3 horizontal = target.Body.linearVelocity;
            horizontal.y = 0f;
            Vector3 correction = Vector3.ClampMagnitude((desired - horizontal) * 2.1f, 9f);
            target.Body.AddForce(correction * pull, ForceMode.Acceleration);

            // Only add yaw in the direction the water already wants to turn.
            float helm = 1f - Mathf.InverseLerp(0.3f, 0.75f, target.Body.angularVelocity.y * sense);
            target.Body.AddTorque(Vector3.up * (sense * pull * helm * 0.53f), ForceMode.Acceleration);
            // Core damage needs the ship within 9 units, strength of at least 0.35, and a second
            // since the last hit.
            if (distance <= CoreRadius && strength >= 0.35f &&
                Time.fixedTime - target.LastDamage >= 1f)
            {
                Damage(target, inward);
            }
        }

        removed.Clear();
        // Removal waits for a second loop because a dictionary cannot change while it is being
        // enumerated.
        foreach (KeyValuePair<Ship, Target> pair in targets)
        {
            if (!pair.Key || pair.Value.Seen != frame)
            {
                Unregister(pair.Value);
                removed.Add(pair.Key);
            }
        }
        foreach (Ship ship in removed) targets.Remove(ship);
    }

    /// <summary>
    /// Accepts only Raft, Karve and VikingShip, which lose 16%, 12% and 9% of m_health per hit. A
    /// Rigidbody plus a WearNTear or Destructible is required, and WearNTear wins when both are
    /// present.
    /// </summary>
    private Target Register(Ship ship)
    {
        string prefab = ship.gameObject.name;
        int suffix = prefab.IndexOf('(');
        if (suffix >= 0) prefab = prefab.Substring(0, suffix);
        float fraction;
        switch (prefab)
        {
            case "Raft": fraction = 0.16f; break;
            case "Karve": fraction = 0.12f; break;
            case "VikingShip": fraction = 0.09f; break;
            default: return null;
        }
        Target target = new()
        {
            Body = ship.GetComponent<Rigidbody>(),
            Wear = ship.GetComponent<WearNTear>(),
            Structure = ship.GetComponent<Destructible>(),
            DamageFraction = fraction
        };
        if (!target.Body || (!target.Wear && !target.Structure)) return null;
        // The callback ignores destructions more than 1.1 s after our last hit, so other causes of
        // destruction leave no wreck to watch.
        target.OnDestroyed = () =>
        {
            if (!target.Body || Time.fixedTime - target.LastDamage > 1.1f) return;
            EffectList effects = target.Wear ? target.Wear.m_destroyedEffect : target.Structure.m_destroyedEffect;
            debris.Watch(ship, target.Wear, effects, target.Body.worldCenterOfMass);
        };
        if (target.Wear)
            target.Wear.m_onDestroyed += target.OnDestroyed;
        else
            target.Structure.m_onDestroyed += target.OnDestroyed;
        return target;
    }

    private static void Damage(Target target, Vector3 inward)
    {
        // Example: a Karve with m_health 1000 takes 120 per hit.
        float max = target.Wear ? target.Wear.m_health : target.Structure ? target.Structure.m_health : 0f;
        if (max <= 0f) return;
        // Set before Damage so the destroyed callback, if the hit sinks the hull, sees this hit as
        // recent.
        target.LastDamage = Time.fixedTime;
        // Keep native material, water, planting and repair/destruction checks.
        HitData hit = new()
        {
            m_point = target.Body.worldCenterOfMass,
            m_dir = inward,
            m_damage = new HitData.DamageTypes { m_damage = max * target.DamageFraction }
        };
        if (target.Wear)
            target.Wear.Damage(hit);
        else if (target.Structure)
            target.Structure.Damage(hit);
    }

    private static void Unregister(Target target)
    {
        if (target.Wear)
            target.Wear.m_onDestroyed -= target.OnDestroyed;
        else if (target.Structure)
            target.Structure.m_onDestroyed -= target.OnDestroyed;
    }

    /// <summary>
    /// Unhooking every callback before clearing keeps destroyed hulls from reporting to a vortex
    /// that is gone.
    /// </summary>
    private void ReleaseTargets()
    {
        foreach (Target target in targets.Values) Unregister(target);
        targets.Clear();
        nearby.Clear();
        removed.Clear();
    }

    /// <summary>
    /// Also empties the shared debris tracker and resets vortexStart to NaN, so the next Apply
    /// starts a fresh vortex.
    /// </summary>
    public void Clear()
    {
        ReleaseTargets();
        debris.Clear();
        vortexStart = double.NaN;
    }

    private sealed class Target
    {
        public Rigidbody Body;
        public WearNTear Wear;
        public Destructible Structure;
        public System.Action OnDestroyed;
        public float DamageFraction;
        public int Seen;
        /// <summary>
        /// Negative infinity allows an immediate first hit and makes the callback ignore
        /// destruction before any hit.
        /// </summary>
        public float LastDamage = float.NegativeInfinity;
    }
}
