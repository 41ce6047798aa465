/*
 * Keeps pieces of a ship wrecked by the waterspout in the air and swirls them up the funnel
 * instead of letting them drop. Watch records a wreck that lasts a few seconds, holding the meshes
 * of the hull and the gibber prefab names from its destruction effects. Apply is called through
 * the ship code and drops expired wrecks. While any wreck is live it calls Scan every 0.15 seconds
 * to capture matching loose rigidbodies within 20 m, then steers each captured body along a rising
 * belt around the funnel. Clear empties every list when a new vortex begins.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OceanPhenomena
{
    internal sealed class WaterspoutDebris
    {
        private sealed class Wreck
        {
            public Vector3 Position;
            public float Expires;
            public readonly HashSet<Mesh> Meshes = new HashSet<Mesh>();
            /// <summary>
            /// Names are stored and looked up through PrefabName, so a clone suffix never prevents
            /// a match.
            /// </summary>
            public readonly HashSet<String> Effects = new HashSet<String>(StringComparer.Ordinal);
        }

        private struct Fragment
        {
            public Rigidbody Body;
            public float Captured;
            public float Phase;
            public float RadiusScale;
        }

        private const float CaptureWindow = 3f;
        private const float RiseTime = 16f;
        private const float SearchRadiusSquared = 20f * 20f;
        private const int Limit = 64;

        private readonly List<Wreck> wrecks = new List<Wreck>();
        private readonly List<Fragment> fragments = new List<Fragment>();
        /// <summary>
        /// Mirrors the bodies in fragments; a failed Add in Capture is how a duplicate capture is
        /// refused.
        /// </summary>
        private readonly HashSet<Rigidbody> tracked = new HashSet<Rigidbody>();
        /// <summary>
        /// Each gibber's destroy timer is pushed back at most once, even when later scans capture
        /// more of its pieces.
        /// </summary>
        private readonly HashSet<Gibber> retimedGibbers = new HashSet<Gibber>();
        private float nextScan;

        public void Watch(Ship ship, WearNTear wear, EffectList effects, Vector3 point)
        {
            Wreck wreck = new Wreck { Position = point, Expires = Time.fixedTime + CaptureWindow };
            if (ship) AddMeshes(wreck, ship.gameObject);
            if (wear != null && wear.m_fragmentRoots != null)
                foreach (GameObject root in wear.m_fragmentRoots) if (root) AddMeshes(wreck, root);
            if (effects != null && effects.m_effectPrefabs != null)
                foreach (EffectList.EffectData effect in effects.m_effectPrefabs)
                    if (effect.m_prefab)
                    {
                        Gibber gibber = effect.m_prefab.GetComponentInChildren<Gibber>(true);
                        if (gibber) wreck.Effects.Add(PrefabName(gibber.gameObject.name));
                    }
            wrecks.Add(wreck);
            // Zeroing the timer makes the next Apply scan at once instead of waiting up to 0.15
            // seconds.
            nextScan = 0f;
        }

        private static void AddMeshes(Wreck wreck, GameObject root)
        {
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
                if (filter.sharedMesh) wreck.Meshes.Add(filter.sharedMesh);
        }

        public void Apply(Vector3 center, Vector3 travel, float age, uint seed)
        {
            float now = Time.fixedTime;
            for (int i = wrecks.Count - 1; i >= 0; --i) if (wrecks[i].Expires <= now) wrecks.RemoveAt(i);
            // Scan needs a live wreck to match against, so it is skipped entirely once every wreck
            // has passed its 3 second window.
            if (wrecks.Count > 0 && now >= nextScan)
            {
                nextScan = now + 0.15f;
                Scan(now);
            }
            float direction = (seed & 1u) == 0u ? 1f : -1f;
            float phase = OceanGlow.UnitHash(seed) * 11f;
            for (int i = fragments.Count - 1; i >= 0; --i)
            {
                Fragment item = fragments[i];
                Rigidbody body = item.Body;
                float elapsed = now - item.Captured;
                // A piece is released when destroyed, made kinematic, or tracked longer than 17.3
                // seconds (3 plus 14.3); removing it from tracked keeps both collections in step.
                if (!body || body.isKinematic || elapsed > CaptureWindow + 14.3f)
                {
                    tracked.Remove(body);
                    fragments.RemoveAt(i);
                    continue;
                }
                float t = Mathf.Clamp01(elapsed / RiseTime);
                float y = WaterspoutVisual.FunnelHeight * Mathf.Pow(t, 1.1f);
                float beltRadius = WaterspoutVisual.FunnelRadius(y) * item.RadiusScale;
                float angle = item.Phase + direction * elapsed * 1.35f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 target = center + WaterspoutVisual.FunnelAxis(y, age, phase) + outward * beltRadius;
                // The orbit angle advances 1.35 radians per second, so a tangential speed of
                // beltRadius times 1.35 matches the target's own motion around the belt.
                Vector3 tangent = new Vector3(-outward.z, 0, outward.x) * (direction * beltRadius * 1.35f);
                // About 10.3 m/s (165 / 16) times t to the power 0.1, which is near full almost at
                // once (t = 0.5 gives about 0.93) and drops to zero after the rise.
                float climb = elapsed < RiseTime ? 165f / RiseTime * Mathf.Pow(t, .1f) : 0f;
                // Velocity feedback: the wanted velocity (drift, swirl, climb and a pull toward
                // target capped at 25 m/s) minus the current one, times 4.6, becomes an
                // acceleration.
                Vector3 desired = (travel + tangent + Vector3.up * climb +
                                   Vector3.ClampMagnitude((target - body.position) * 2.3f, 25f) -
                                   body.linearVelocity) * 4.6f;
                // Cancelling gravity makes the desired acceleration the net one.
                if (body.useGravity) desired -= Physics.gravity;
                body.AddForce(Vector3.ClampMagnitude(desired, 62f), ForceMode.Acceleration);
            }
        }

        private void Scan(float now)
        {
            int effectLayer = LayerMask.NameToLayer("effect");
            foreach (TimedDestruction destruction in UnityEngine.Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None))
            {
                if (fragments.Count >= Limit) break;
                if (!destruction || destruction.gameObject.layer != effectLayer) continue;
                if (!destruction.TryGetComponent(out MeshFilter filter) || !filter.sharedMesh) continue;
                if (!destruction.TryGetComponent(out Rigidbody body)) continue;
                foreach (Wreck wreck in wrecks)
                {
                    if ((body.position - wreck.Position).sqrMagnitude > SearchRadiusSquared) continue;
                    if (!wreck.Meshes.Contains(filter.sharedMesh)) continue;
                    if (!Capture(body, now)) break;
                    // The pending DestroyNow invoke is dropped and Trigger is called with 19
                    // seconds, longer than the 17.3 second tracking limit in Apply.
                    destruction.CancelInvoke("DestroyNow");
                    destruction.Trigger(19f);
                    break;
                }
            }
            foreach (Gibber gibber in UnityEngine.Object.FindObjectsByType<Gibber>(FindObjectsSortMode.None))
            {
                if (fragments.Count >= Limit) break;
                if (!gibber) continue;
                ZNetView view = gibber.GetComponentInParent<ZNetView>();
                if (view && view.IsValid() && !view.IsOwner()) continue;
                foreach (Wreck wreck in wrecks)
                {
                    if ((gibber.transform.position - wreck.Position).sqrMagnitude > SearchRadiusSquared) continue;
                    if (!wreck.Effects.Contains(PrefabName(gibber.gameObject.name))) continue;
                    bool any = false;
                    foreach (Rigidbody body in gibber.GetComponentsInChildren<Rigidbody>())
                    {
                        if (fragments.Count >= Limit) break;
                        any |= Capture(body, now);
                    }
                    // Only a gibber that yielded at least one capture and was not retimed before
                    // has its DestroyAll moved to 19 seconds from now.
                    if (!any || !retimedGibbers.Add(gibber)) break;
                    gibber.CancelInvoke("DestroyAll");
                    gibber.Invoke("DestroyAll", 19f);
                    break;
                }
            }
        }

        private bool Capture(Rigidbody body, float now)
        {
            // Pickups and parts still under a Ship are never captured; tracked.Add fails for a
            // body already held.
            if (!body || body.isKinematic || body.GetComponentInParent<ItemDrop>() ||
                body.GetComponentInParent<Ship>() || !tracked.Add(body)) return false;
            uint h = (uint)body.GetInstanceID();
            float angle = OceanGlow.UnitHash(h) * 2f * Mathf.PI;
            fragments.Add(new Fragment
            {
                Body = body, Captured = now, Phase = angle,
                RadiusScale = 0.53f + 0.45f * OceanGlow.UnitHash(h ^ 2246822507u)
            });
            body.WakeUp();
            return true;
        }

        private static string PrefabName(string name)
        {
            // For example "Shard(Clone)" becomes "Shard"; a name without a parenthesis is returned
            // unchanged.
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
}
