/*
 * Leaves a trail of glowing sparks behind the local ship's bow, and can turn the game's wind to
 * follow the ship's heading. Update is called with the current ship and time each frame. It
 * expires old sparks, then fills the strip the bow crossed since the last call with evenly spaced
 * spark pairs, one on each side. The strip is measured from the float collider when the ship has
 * one. Renderers read the result through Sparks. AzureWind is a separate Harmony postfix that
 * shares no state with the trail.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OceanPhenomena
{
    internal sealed class AzureWake
    {
        public struct Spark
        {
            /// <summary>
            /// Origin is where the spark appears, and Drift is the direction and speed it moves
            /// after birth.
            /// </summary>
            public Vector3 Origin, Drift;
            public float Born, Lifetime, Size, Brightness, Phase;
        }

        const float Spacing = 0.52f;
        const int Limit = 448;

        /// <summary>
        /// Sparks are stored unordered, because expiry swaps the last element into the removed
        /// slot. The capacity is preset to Limit because Spawn never grows the list past it.
        /// </summary>
        readonly List<Spark> sparks = new List<Spark>(Limit);
        Ship lastShip;
        Vector3 lastBow, lastPosition;
        /// <summary>
        /// This is the distance still to travel along the bow path before the next pair is spawned.
        /// It carries over between frames, so the spacing stays even whatever the frame rate.
        /// </summary>
        float untilNext;
        uint serial;

        public IReadOnlyList<Spark> Sparks => sparks;

        public void Update(Ship ship, float now)
        {
            // The loop walks backwards, so the element swapped into the current index has already
            // been checked.
            for (int index = sparks.Count - 1; index >= 0; --index)
                if (now - sparks[index].Born >= sparks[index].Lifetime)
                { sparks[index] = sparks[sparks.Count - 1]; sparks.RemoveAt(sparks.Count - 1); }
            // Forgetting the ship makes the next non-null ship take the first-sight branch below
            // instead of joining a trail across the gap.
            if (!ship) { lastShip = null; return; }
            Vector3 position = ship.transform.position;
            var collider = ship.m_floatCollider;
            Transform local = collider ? collider.transform : ship.transform;
            Vector3 center = collider ? local.TransformPoint(collider.center) : position;
            // The half-lengths are scaled into world space so that the bow sits just inside the
            // hull's front. Without a collider, fixed sizes are used instead.
            Vector3 forward = local.TransformVector(Vector3.forward * (collider ? collider.size.z * 0.49f : 2.1f));
            Vector3 right = local.TransformVector(Vector3.right * (collider ? collider.size.x * 0.5f : 1f));
            forward.y = right.y = 0f;
            Vector3 bow = center + forward * 0.91f;
            // On the first frame with a ship, only reference points are recorded. There is no
            // earlier bow to draw a segment from.
            if (!ReferenceEquals(ship, lastShip))
            { lastShip = ship; lastBow = bow; lastPosition = position; untilNext = Spacing; return; }
            Vector3 run = position - lastPosition;
            run.y = 0f;
            float distance = run.magnitude;
            Vector3 start = lastBow;
            lastBow = bow;
            lastPosition = position;
            // A jump of more than 10 m in one frame is treated as a teleport. The trail is wiped
            // instead of being filled along the jump. The reference points were already updated
            // above, so tracking resumes from the new place.
            if (distance > 10f) { sparks.Clear(); untilNext = Spacing; return; }
            Vector3 pointing = forward.normalized;
            // This is the forward speed per second. Reversing gives a negative value, which the
            // check below rejects, so only forward motion leaves a wake.
            float speed = Vector3.Dot(run, pointing) / Mathf.Max(Time.deltaTime, 0.001f);
            if (speed < 0.25f || distance <= 0.001f) return;
            float beam = Mathf.Max(0.45f, right.magnitude);
            // Brightness scales with speed. It is 0 at 0.25 and 1 at 2.6 or above, so a speed of
            // 1.425 gives 0.5.
            float strength = Mathf.InverseLerp(0.25f, 2.6f, speed);
            // Example: untilNext is 0.52 and the bow moved 1.2. Pairs spawn at 0.52 and 1.04 along
            // the segment, untilNext reaches 1.56, and 0.36 carries into the next frame.
            while (untilNext <= distance)
            {
                Vector3 point = Vector3.Lerp(start, bow, untilNext / distance);
                Spawn(point, pointing, -right.normalized, beam, speed, now, strength);
                Spawn(point, pointing, right.normalized, beam, speed, now, strength);
                untilNext += Spacing;
            }
            untilNext -= distance;
        }

        void Spawn(Vector3 point, Vector3 forward, Vector3 side, float beam, float speed, float now, float strength)
        {
            // Each side gets up to three sparks, but none once the list holds Limit entries.
            for (int index = 0; index < 3 && sparks.Count < Limit; ++index)
            {
                // A running counter feeds the hash, so every spark gets different but repeatable
                // random values.
                uint seed = unchecked(++serial * 0x9E3779B9u);
                float outward = OceanGlow.UnitHash(seed), lengthwise = OceanGlow.UnitHash(seed ^ 0x85EBCA6Bu), timing = OceanGlow.UnitHash(seed ^ 0x27D4EB2Fu);
                sparks.Add(new Spark
                {
                    Origin = point + side * (beam * (0.22f + 0.48f * outward)) - forward * (1.1f * lengthwise),
                    Drift = side * (Spacing + 0.26f * Mathf.Min(speed, 5f)) * (0.44f + 0.86f * outward) + forward * ((lengthwise - 0.33f) * 0.46f),
                    Born = now, Lifetime = 3.4f + 4.8f * timing, Size = 0.075f + 0.16f * lengthwise * lengthwise, Brightness = strength * (0.25f + 0.65f * outward), Phase = timing,
                });
            }
        }

        public void Clear()
        {
            sparks.Clear();
            lastShip = null;
            // untilNext is set again to Spacing when the next ship is first seen, because lastShip
            // is now null.
            untilNext = 0f;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "GetWindDir")]
    static class AzureWind
    {
        public static bool Active { get; set; }
        /// <summary>
        /// While Active is set, this replaces the wind direction returned by EnvMan.GetWindDir with
        /// the local ship's horizontal heading. It changes nothing when there is no local player or
        /// ship, or when the ship points almost straight up or down.
        /// </summary>
        static void Postfix(ref Vector3 __result)
        {
            if (!Active || !Player.m_localPlayer) return;
            Ship ship = Ship.GetLocalShip();
            if (!ship) return;
            Vector3 pointing = ship.transform.forward;
            pointing.y = 0f;
            if (pointing.sqrMagnitude > 0.0001f) __result = pointing.normalized;
        }
    }
}
