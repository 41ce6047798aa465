/*
 * Drags owned ships near the waterspout into a swirl, damages those in its core and hands their
 * wrecks to the debris code. Apply resets on a new vortex and releases everything when strength is
 * at most 0.02. Otherwise it runs the debris step, then adds force and torque to each nearby Raft,
 * Karve or VikingShip. Register subscribes each target's OnDestroyed handler and Unregister
 * removes it; a frame counter finds targets missed in a call so they are unregistered at its end.
 * Clear resets the debris as well.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OceanPhenomena
{
    internal sealed class WaterspoutShips
    {
        private const float CaptureRadius = 36.0f;
        private const float CoreRadius = 9.0f;

        private sealed class Target
        {
            public Rigidbody Body;
            public WearNTear Wear;
            public Destructible Structure;
            public Action OnDestroyed;
            public float DamageFraction;
            public int Seen;
            /// <summary>
            /// Negative infinity lets the first core hit land at once and stops OnDestroyed from
            /// reporting a ship never damaged here.
            /// </summary>
            public float LastDamage = float.NegativeInfinity;
        }

        private readonly WaterspoutDebris debris;
        private readonly Dictionary<Ship, Target> targets = new Dictionary<Ship, Target>();
        private readonly List<Ship> nearby = new List<Ship>();
        private readonly List<Ship> removed = new List<Ship>();
        private int frame;
        /// <summary>
        /// NaN compares unequal to any start time, so the first Apply always resets state.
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
            if (strength <= 0.02f)
            {
                ReleaseTargets();
                return;
            }
            debris.Apply(center, travel, age, seed);
            ++frame;
            nearby.Clear();
            foreach (IMonoUpdater updater in Ship.Instances)
            {
                Ship ship = updater as Ship;
                if (ship == null || !ship || !ship.IsOwner()) continue;
                Vector3 local = ship.transform.position - center;
                // Coarse filter: within 12 m vertically and 39 m horizontally, slightly wider than
                // the 36 m capture radius checked below.
                if (Mathf.Abs(local.y) >= 12f || local.x * local.x + local.z * local.z >= 39f * 39f) continue;
                nearby.Add(ship);
            }
            foreach (Ship ship in nearby)
            {
                if (!ship || !ship.IsOwner()) continue;
                if (!targets.TryGetValue(ship, out Target target))
                {
                    target = Register(ship);
                    // Unsupported ship types return null and are not stored, so Register runs
                    // again on every call while they stay nearby.
                    if (target == null) continue;
                    targets.Add(ship, target);
                }
                if (!target.Body || target.Body.isKinematic) continue;
                Vector3 toCore = center - target.Body.worldCenterOfMass;
                toCore.y = 0f;
                float distance = toCore.magnitude;
                if (distance >= CaptureRadius) continue;
                // Seen is only set after the range and kinematic checks, so targets failing them
                // are unregistered at the end of this call.
                target.Seen = frame;
                // For example at 18 m, 1 - 18/36 = 0.5 and SmoothStep keeps 0.5, so capture is
                // half the strength.
                float capture = strength * Mathf.SmoothStep(0f, 1f, 1f - distance / CaptureRadius);
                float direction = (seed & 1u) == 0u ? 1f : -1f;
                // Dividing by at least 2.8 shrinks the inward vector near the center instead of
                // normalizing it; at 1 m its length is about 0.36.
                Vector3 inward = toCore / Mathf.Max(distance, 2.8f);
                Vector3 tangent = Vector3.Cross(Vector3.up, inward) * direction;
                // Let some inflow pull the hull off-axis before damage. The
                // swirl remains dominant, so the funnel keeps its cylindrical
                // shape as it passes through, rather than becoming a spray arm.
                Vector3 desired = travel + inward * (2.7f + 4.2f * capture) +
                                  tangent * (1.4f + 1.2f * capture);
                Vector3 lateral = target.Body.linearVelocity;
                lateral.y = 0f;
                Vector3 correction = Vector3.ClampMagnitude((desired - lateral) * 2.1f, 9f);
                target.Body.AddForce(correction * capture, ForceMode.Acceleration);
                // A hull should complete a visibly coherent carousel rather
                // than an ever-faster centrifugal fold. Ease off as angular
                // speed approaches the native Valheim cap; reduce only the
                // same-direction component so a touched raft stays responsive.
                float carousel = 1f - Mathf.InverseLerp(0.30f, 0.75f,
                                                         target.Body.angularVelocity.y * direction);
                target.Body.AddTorque(Vector3.up * (direction * capture * carousel * 0.53f),
                    ForceMode.Acceleration);
                // A core hit needs 9 m range, strength of at least 0.35 and a full second since
                // the last hit.
                if (distance <= CoreRadius && strength >= 0.35f && Time.fixedTime - target.LastDamage >= 1.0f)
                    Damage(target, inward);
            }
            removed.Clear();
            foreach (KeyValuePair<Ship, Target> item in targets)
            {
                if (!item.Key || item.Value.Seen != frame)
                {
                    Unregister(item.Value);
                    removed.Add(item.Key);
                }
            }
            foreach (Ship ship in removed) targets.Remove(ship);
        }

        private Target Register(Ship ship)
        {
            string name = ship.gameObject.name;
            int suffix = name.IndexOf('(');
            // "Karve(Clone)" becomes "Karve", which takes 0.12 of current health per hit.
            if (suffix >= 0) name = name.Substring(0, suffix);
            float fraction;
            switch (name)
            {
            case "Raft":
                fraction = 0.16f;
                break;
            case "Karve":
                fraction = 0.12f;
                break;
            case "VikingShip":
                fraction = 0.09f;
                break;
            default:
                return null;
            }
            Target target = new Target
            {
                Body = ship.GetComponent<Rigidbody>(),
                Wear = ship.GetComponent<WearNTear>(),
                Structure = ship.GetComponent<Destructible>(),
                DamageFraction = fraction
            };
            if (!target.Body || (!target.Wear && !target.Structure)) return null;
            target.OnDestroyed = () =>
            {
                // The wreck is only passed to the debris code when destruction comes within 1.1
                // seconds of a core hit.
                if (!target.Body || Time.fixedTime - target.LastDamage > 1.1f) return;
                EffectList effects = target.Wear ? target.Wear.m_destroyedEffect : target.Structure.m_destroyedEffect;
                debris.Watch(ship, target.Wear, effects, target.Body.worldCenterOfMass);
            };
            if (target.Wear) target.Wear.m_onDestroyed += target.OnDestroyed;
            else target.Structure.m_onDestroyed += target.OnDestroyed;
            return target;
        }

        private static void Damage(Target target, Vector3 inward)
        {
            // The fraction applies to current health, so hits shrink: a Raft at 300 takes 48, then
            // about 40.
            float health = target.Wear ? target.Wear.m_health :
                           target.Structure ? target.Structure.m_health : 0f;
            if (health <= 0f) return;
            target.LastDamage = Time.fixedTime;
            HitData hit = new HitData
            {
                m_point = target.Body.worldCenterOfMass,
                m_dir = inward,
                m_damage = new HitData.DamageTypes { m_damage = health * target.DamageFraction }
            };
            if (target.Wear) target.Wear.Damage(hit);
            else if (target.Structure) target.Structure.Damage(hit);
        }

        private static void Unregister(Target target)
        {
            // Uses the same Wear-first choice as Register, so the handler is removed from the
            // object it was added to.
            if (target.Wear) target.Wear.m_onDestroyed -= target.OnDestroyed;
            else if (target.Structure) target.Structure.m_onDestroyed -= target.OnDestroyed;
        }

        private void ReleaseTargets()
        {
            foreach (Target target in targets.Values) Unregister(target);
            targets.Clear();
            nearby.Clear();
            removed.Clear();
        }

        public void Clear()
        {
            ReleaseTargets();
            debris.Clear();
            vortexStart = double.NaN;
        }
    }
}
