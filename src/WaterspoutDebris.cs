/*
 * Pulls the fragments of ships destroyed near a waterspout up into a spiralling funnel. Watch
 * records a wreck for 3 seconds: its position, the meshes of the ship and its fragment roots, and
 * the gibber prefab names from its destruction effect. Apply, once per physics step, drops expired
 * wrecks, rescans at most every 0.15 s while any wreck is pending, and steers every captured
 * rigidbody toward a moving point on the funnel. Scan matches effect-layer debris by mesh and
 * gibbers by prefab name within 20 units, captures up to 64 bodies and extends their despawn
 * timers to 19 seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OceanPhenomena;

// A destroyed ship's physical transform and gibs are separate global objects.
// Signature: exact reassembly of that ship's own mesh layout. Effect gibs add
// their generated prefab name only in that same ship's burst. No collider or
// hierarchy matching: floating terrain can touch the sphere without joining.
internal sealed class WaterspoutDebris
{
    private sealed class Wreck
    {
        public Vector3 Position;
        public readonly HashSet<Mesh> Meshes = new HashSet<Mesh>();
        public readonly HashSet<string> Effects =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Fixed time after which no new fragments match this wreck; bodies already captured keep
        /// being driven.
        /// </summary>
        public float Expires;
    }

    /// <summary>
    /// Phase and RadiusScale come from the body's instance id, so a body keeps the same slot on the
    /// funnel for as long as it is captured.
    /// </summary>
    private struct Fragment
    {
        public Rigidbody Body;
        public float Captured;
        public float Phase;
        public float RadiusScale;
    }

    private readonly List<Wreck> wrecks = new List<Wreck>();
    private readonly List<Fragment> fragments = new List<Fragment>();
    /// <summary>
    /// Stops one body from being captured twice across scans or overlapping wrecks.
    /// </summary>
    private readonly HashSet<Rigidbody> tracked = new HashSet<Rigidbody>();
    /// <summary>
    /// Each gibber's timer is extended at most once; the set is emptied only by Clear.
    /// </summary>
    private readonly HashSet<Gibber> retimedGibbers = new HashSet<Gibber>();
    private const float CaptureWindow = 3f;
    private const float RiseTime = 16f;
    /// <summary>
    /// 400 is 20 squared, compared against squared distances.
    /// </summary>
    private const float SearchRadiusSquared = 400f;
    private const int Limit = 64;

    private float nextScan;

    public void Watch(Ship ship, WearNTear wear, EffectList effects, Vector3 point)
    {
        Wreck wreck = new Wreck
        {
            Position = point,
            Expires = Time.fixedTime + CaptureWindow
        };
        if (ship) AddMeshes(wreck, ship.gameObject);
        if (wear && wear.m_fragmentRoots != null)
            foreach (GameObject root in wear.m_fragmentRoots)
                if (root) AddMeshes(wreck, root);
        if (effects?.m_effectPrefabs != null)
            foreach (EffectList.EffectData data in effects.m_effectPrefabs)
                if (data.m_prefab)
                {
                    Gibber gibber = data.m_prefab
                        .GetComponentInChildren<Gibber>(true);
                    if (gibber)
                        wreck.Effects.Add(PrefabName(gibber.gameObject.name));
                }
        wrecks.Add(wreck);
        // Resetting nextScan makes the next Apply scan at once instead of waiting up to 0.15 s.
        nextScan = 0f;
    }

    private static void AddMeshes(Wreck wreck, GameObject root)
    {
        // The true argument includes inactive children, so hidden fragment meshes are registered
        // too.
        foreach (MeshFilter filter in
            root.GetComponentsInChildren<MeshFilter>(true))
            if (filter.sharedMesh) wreck.Meshes.Add(filter.sharedMesh);
    }

    public void Apply(Vector3 center, Vector3 travel, float age, uint seed)
    {
        float now = Time.fixedTime;
        // Iterating backwards keeps RemoveAt from skipping the element after each removal.
        for (int i = wrecks.Count - 1; i >= 0; i--)
            if (wrecks[i].Expires <= now) wrecks.RemoveAt(i);
        if (wrecks.Count > 0 && now >= nextScan)
        {
            nextScan = now + 0.15f;
            Scan(now);
        }

        // Even seeds turn one way and odd seeds the other, by the same rule WaterspoutShips uses
        // for hulls.
        float sense = (seed & 1u) == 0u ? 1f : -1f;
        float wander = OceanGlow.UnitHash(seed) * 11f;
        for (int i = fragments.Count - 1; i >= 0; i--)
        {
            Fragment fragment = fragments[i];
            Rigidbody body = fragment.Body;
            float life = now - fragment.Captured;
            // A fragment is released 17.3 s after capture, or as soon as its body is gone or
            // kinematic.
            if (!body || body.isKinematic || life > RiseTime + 1.3f)
            {
                tracked.Remove(body);
                fragments.RemoveAt(i);
                continue;
            }
            // Example: 8 s after capture t is 0.5, so the target height is FunnelHeight × 0.5^1.1,
            // about 0.47 of the funnel.
            float t = Mathf.Clamp01(life / RiseTime);
            float height = WaterspoutVisual.FunnelHeight * Mathf.Pow(t, 1.1f);
            // Angular speed is 0.18 × 11.25 = 2.025 rad/s around the axis.
            float angle = fragment.Phase + sense * life * 0.18f * 11.25f;
            float swirl = WaterspoutVisual.FunnelRadius(height) *
                fragment.RadiusScale;
            Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 target = center + WaterspoutVisual.FunnelAxis(
                height, age, wander) + radial * swirl;
            Vector3 spin = new Vector3(-radial.z, 0f, radial.x) *
                (sense * swirl * 0.18f * 11.25f);
            // Upward speed is 10.3125 × t^0.1, close to full right after capture (about 6.5 at t =
            // 0.01), and zero once the rise time is over.
            float lift = life < RiseTime ? 0.55f * 18.75f *
                Mathf.Pow(t, 0.1f) : 0f;
            // Desired velocity minus current velocity, times a gain of 4.6. The pull toward the
            // target is 2.3 per unit of distance, capped at 25.
            Vector3 flow = (travel + spin + Vector3.up * lift +
                Vector3.ClampMagnitude((target - body.position) * 2.3f, 25f) -
                body.linearVelocity) * 4.6f;
            // Cancels gravity so only the flow decides the fragment's motion.
            if (body.useGravity) flow -= Physics.gravity;
            body.AddForce(Vector3.ClampMagnitude(flow, 62f), ForceMode.Acceleration);
        }
    }

    private void Scan(float now)
    {
        int layer = LayerMask.NameToLayer("effect");
        foreach (TimedDestruction timed in
            UnityEngine.Object.FindObjectsByType<TimedDestruction>(
                FindObjectsSortMode.None))
        {
            if (fragments.Count >= Limit) break;
            if (!timed ||
                timed.gameObject.layer != layer ||
                !timed.TryGetComponent<MeshFilter>(out MeshFilter filter) ||
                !filter.sharedMesh ||
                !timed.TryGetComponent<Rigidbody>(out Rigidbody body))
                continue;
            foreach (Wreck wreck in wrecks)
            {
                if ((body.position - wreck.Position).sqrMagnitude >
                        SearchRadiusSquared ||
                    !wreck.Meshes.Contains(filter.sharedMesh)) continue;
                // A Rigidbody has no lifetime. Retime only the exact timer
                // which owns that fragment, never the generic destruction layer.
                if (!Capture(body, now)) break;
                timed.CancelInvoke("DestroyNow");
                timed.Trigger(19f);
                break;
            }
        }

        foreach (Gibber gibber in UnityEngine.Object.FindObjectsByType<Gibber>(
                     FindObjectsSortMode.None))
        {
            if (fragments.Count >= Limit) break;
            if (!gibber) continue;
            ZNetView netView = gibber.GetComponentInParent<ZNetView>();
            // Gibbers whose network view belongs to another peer are skipped; unnetworked ones
            // still count.
            if (netView && netView.IsValid() && !netView.IsOwner()) continue;
            foreach (Wreck wreck in wrecks)
            {
                if ((gibber.transform.position - wreck.Position)
                        .sqrMagnitude > SearchRadiusSquared ||
                    !wreck.Effects.Contains(
                        PrefabName(gibber.gameObject.name))) continue;
                bool captured = false;
                foreach (Rigidbody body in
                    gibber.GetComponentsInChildren<Rigidbody>())
                {
                    if (fragments.Count >= Limit) break;
                    // The |= keeps the loop going, so every child body gets captured, not just the
                    // first.
                    captured |= Capture(body, now);
                }
                // DestroyAll retimes every child together. A second ship burst
                // whose effect is the same generated prefab keeps its own
                // timer, even when its ring coincides with this awaited one.
                if (!captured || !retimedGibbers.Add(gibber)) break;
                gibber.CancelInvoke("DestroyAll");
                gibber.Invoke("DestroyAll", 19f);
                break;
            }
        }
    }

    /// <summary>
    /// Rejects missing or kinematic bodies, item drops, anything under a Ship and bodies already
    /// tracked. If UnitHash returns values from 0 to 1, Phase spans a full turn and RadiusScale
    /// spans 0.53 to 0.98.
    /// </summary>
    private bool Capture(Rigidbody body, float now)
    {
        if (!body || body.isKinematic ||
            body.GetComponentInParent<ItemDrop>() ||
            body.GetComponentInParent<Ship>() ||
            !tracked.Add(body)) return false;
        uint seed = (uint)body.GetInstanceID();
        float unit = OceanGlow.UnitHash(seed);
        fragments.Add(new Fragment
        {
            Body = body,
            Captured = now,
            Phase = unit * 2f * Mathf.PI,
            RadiusScale = 0.53f + 0.45f *
                OceanGlow.UnitHash(seed ^ 0x85ebca6bu)
        });
        // Waking the body makes a sleeping rigidbody respond to the forces added later.
        body.WakeUp();
        return true;
    }

    /// <summary>
    /// Cuts everything from the first '(' onward, so "Gibs(Clone)" and "Gibs" compare equal.
    /// </summary>
    private static string PrefabName(string name)
    {
        int suffix = name.IndexOf('(');
        return suffix < 0 ? name : name.Substring(0, suffix);
    }

    public void Clear()
    {
        wrecks.Clear();
        fragments.Clear();
        tracked.Clear();
        retimedGibbers.Clear();
        nextScan = 0f;
    }
}
