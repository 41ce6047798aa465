/*
 * Places four copies of a heat-distortion particle effect around an observer and scales how much
 * they emit with an intensity value. The source effect is found among the environment's particle
 * systems by name prefix; if none is found, an asset is loaded by id. Lookups run at most once
 * every 2 seconds. Draw moves each copy to the observer plus a fixed offset, prewarms the
 * particles on the first frame after being hidden, and multiplies each system's recorded base rate
 * by the clamped intensity. Clear only hides the copies, while Dispose destroys them and releases
 * the asset if it was loaded.
 */
using System;
using SoftReferenceableAssets;
using UnityEngine;

namespace OceanPhenomena
{
    internal sealed class MirageHeat : IDisposable
    {
        /// <summary>
        /// Each copy sits 51 units out along one horizontal axis and 4 units up; the array length
        /// also sizes the three per-copy arrays below.
        /// </summary>
        private static readonly Vector3[] Offsets =
        {
            new Vector3(51f, 4f, 0f),
            new Vector3(-51f, 4f, 0f),
            new Vector3(0f, 4f, 51f),
            new Vector3(0f, 4f, -51f)
        };
        private const string NativeName = "vfx_Ashlands_HeatDistortion";
        private const string NativeAssetId = "c1ad7671e9a0a054db4a78c71209e98b";
        private GameObject root;
        private readonly GameObject[] fields = new GameObject[Offsets.Length];
        /// <summary>
        /// Parallel to rates and indexed [copy][system]; rates holds each system's emission
        /// multiplier as read during Prepare.
        /// </summary>
        private readonly ParticleSystem[][] particles = new ParticleSystem[Offsets.Length][];
        private readonly float[][] rates = new float[Offsets.Length][];
        private SoftReference<GameObject> asset;
        private bool loaded;
        /// <summary>
        /// Unscaled time before which Prepare will not search again.
        /// </summary>
        private float nextLookup;

        public void Draw(Vector3 observer, float intensity)
        {
            // At or below 0.015 intensity the haze is hidden instead of being drawn faintly.
            if (intensity <= 0.015f)
            {
                Clear();
                return;
            }
            if (!root && !Prepare())
                return;
            // Read before activation so that the first frame after being hidden gets the prewarm
            // and the higher rate floor.
            bool wasInactive = !root.activeSelf;
            for (int i = 0; i < fields.Length; ++i)
                fields[i].transform.position = observer + Offsets[i];
            if (wasInactive)
                root.SetActive(true);
            for (int group = 0; group < fields.Length; ++group)
            {
                for (int index = 0; index < particles[group].Length; ++index)
                {
                    ParticleSystem system = particles[group][index];
                    if (!system || !system.gameObject.activeInHierarchy)
                        continue;
                    var emission = system.emission;
                    emission.enabled = true;
                    // The floor is 0.58 on that first frame and 0.15 otherwise; for example,
                    // intensity 0.3 gives 0.58 just after showing and 0.3 after that.
                    float rateScale = Mathf.Clamp(intensity, wasInactive ? 0.58f : 0.15f, 1f);
                    emission.rateOverTimeMultiplier = rates[group][index] * rateScale;
                    if (wasInactive)
                    {
                        // Simulating 15 seconds with a restart makes the haze appear already
                        // filled in instead of growing from nothing.
                        system.Simulate(15f, false, true, true);
                        system.Play(false);
                    }
                }
            }
        }

        private bool Prepare()
        {
            if (Time.unscaledTime < nextLookup)
                return false;
            nextLookup = Time.unscaledTime + 2f;
            GameObject source = FindEnvironmentEffect(EnvMan.instance);
            if (!source)
            {
                // A failed load leaves loaded false, so the next attempt, 2 seconds later, tries
                // again; a successful load is never repeated.
                if (!loaded)
                {
                    if (!AssetID.TryParse(NativeAssetId, out AssetID id))
                        return false;
                    asset = new SoftReference<GameObject>(id);
                    loaded = asset.Load() == LoadResult.Success;
                }
                source = loaded ? asset.Asset : null;
            }
            if (!source)
                return false;
            root = new GameObject("PerfectOceanExperience - Ashlands air haze")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            UnityEngine.Object.DontDestroyOnLoad(root);
            // The root stays inactive until Draw has positioned the copies.
            root.SetActive(false);
            for (int group = 0; group < fields.Length; ++group)
            {
                var field = UnityEngine.Object.Instantiate(source, root.transform, false);
                fields[group] = field;
                field.SetActive(true);
                // Follow components are turned off so that each copy stays where Draw places it.
                foreach (FollowPlayer follower in field.GetComponentsInChildren<FollowPlayer>(true))
                    follower.enabled = false;
                particles[group] = field.GetComponentsInChildren<ParticleSystem>(true);
                rates[group] = new float[particles[group].Length];
                for (int index = 0; index < particles[group].Length; ++index)
                {
                    ParticleSystem.MainModule main = particles[group][index].main;
                    // Playback is left to Draw, and the current emission multiplier is kept as the
                    // base that intensity scales.
                    main.playOnAwake = false;
                    rates[group][index] = particles[group][index].emission.rateOverTimeMultiplier;
                }
            }
            return true;
        }

        private static GameObject FindEnvironmentEffect(EnvMan environment)
        {
            if (!environment)
                return null;
            foreach (EnvSetup setup in environment.m_environments)
            {
                if (setup.m_psystems == null)
                    continue;
                foreach (GameObject system in setup.m_psystems)
                {
                    if (system && system.name.StartsWith(NativeName, StringComparison.OrdinalIgnoreCase))
                        return system;
                }
            }
            return null;
        }

        public void Clear()
        {
            if (root && root.activeSelf)
                root.SetActive(false);
        }

        public void Dispose()
        {
            Clear();
            if (root)
                UnityEngine.Object.Destroy(root);
            // Release is called only when the earlier Load succeeded.
            if (loaded)
                asset.Release();
        }
    }
}
