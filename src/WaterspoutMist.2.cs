/*
 * Draws the white mist column of the waterspout by computing all 384 particles on each call
 * instead of letting the particle system emit or simulate them. The constructor fixes each puff's
 * height offset, rise speed, radius, angle and size once. Draw moves every puff up the funnel,
 * wrapping at the top, and passes the array to SetParticles. A copy of a ParticleMist renderer's
 * material replaces the fallback once one can be found, and Dispose destroys that copy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OceanPhenomena
{
    internal sealed class WaterspoutMist : IDisposable
    {
        private const int Count = 384;
        private struct Puff { public float HeightOffset, RiseSpeed, Radius, Angle, Size; }
        private readonly ParticleSystem system;
        private readonly ParticleSystemRenderer renderer;
        private readonly Puff[] puffs = new Puff[Count];
        private Material nativeMaterial;
        private float nextLookup;
        private readonly ParticleSystem.Particle[] particles = new ParticleSystem.Particle[Count];

        public WaterspoutMist(Transform parent, Material fallback)
        {
            GameObject gameObject = new GameObject("Waterspout - white mist");
            gameObject.transform.SetParent(parent, false);
            system = gameObject.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule mainModule = system.main;
            mainModule.playOnAwake = false;
            mainModule.simulationSpace = ParticleSystemSimulationSpace.Local;
            mainModule.maxParticles = Count;
            ParticleSystem.EmissionModule emissionModule = system.emission;
            // Emission and shape are off and positions are local to the parent, since Draw places
            // every particle itself.
            emissionModule.enabled = false;
            ParticleSystem.ShapeModule shapeModule = system.shape;
            shapeModule.enabled = false;
            renderer = gameObject.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = fallback;
            renderer.sortMode = ParticleSystemSortMode.Distance;
            renderer.maxParticleSize = 1f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            for (int i = 0; i < puffs.Length; i++)
            {
                uint hash = (uint)(i * unchecked((int)2654435769u));
                // Height offsets are stratified as (i + hash) / 384, so puffs spread evenly up the
                // column. The square root raises small hash values for Radius, which pushes puffs
                // outward.
                puffs[i] = new Puff
                {
                    HeightOffset = (i + OceanGlow.UnitHash(hash)) / Count,
                    RiseSpeed = 7f + 3f * OceanGlow.UnitHash(hash ^ 2246822507u),
                    Radius = 0.88f * Mathf.Sqrt(OceanGlow.UnitHash(hash ^ 3266489909u)),
                    Angle = i * 2.399963f,
                    Size = Mathf.Lerp(0.79f, 1.18f, OceanGlow.UnitHash(hash ^ 668265263u))
                };
            }
        }

        public void Draw(Vector3 camera, float age, float strength, float phase, float spin)
        {
            UseMistlandsMaterial();
            if (!system.isPlaying) system.Play(false);
            float height = WaterspoutVisual.FunnelHeight;
            for (int i = 0; i < particles.Length; i++)
            {
                Puff puff = puffs[i];
                // Repeat wraps progress, so a puff that passes the top reappears at the base;
                // RiseSpeed divided by height turns meters per second into a fraction of the
                // column.
                float progress = Mathf.Repeat(puff.HeightOffset + age * puff.RiseSpeed / height, 1f);
                float y = progress * height;
                float radius = WaterspoutVisual.FunnelRadius(y);
                // spin scales both the turn over time and a twist of 6 radians from base to top.
                float angle = puff.Angle + phase + spin * (age * 2.7f + progress * 6f);
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 position = WaterspoutVisual.FunnelAxis(y, age, phase) + direction * (puff.Radius * radius);
                float size = (6f + 0.63f * radius) * puff.Size;
                // enter fades puffs in over the first 5 m of height, and exit fades them out over
                // the last 20 percent of the rise.
                float enter = Mathf.SmoothStep(0f, 1f, y / 5f);
                float exit = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.8f, 1f, progress));
                // Fades a puff out as the camera nears it: gone within 0.15 of its size, fully
                // shown beyond 0.66 of it.
                float close = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                                                          size * 0.15f,
                                                          size * 0.66f,
                                                          Vector3.Distance(camera,
                                                              position)));
                // Puffs near the axis are denser: Radius 0 gives 0.51 and the 0.88 maximum gives
                // about 0.24, before strength and the fades.
                float alpha = strength * (0.51f - puff.Radius * 0.31f) * enter * exit * close;
                particles[i] = new ParticleSystem.Particle
                {
                    position = position, startSize = size, rotation = angle * Mathf.Rad2Deg * 0.23f,
                    startColor = new Color(1f, 1f, 1f, alpha), startLifetime = 2f,
                    remainingLifetime = 1f, randomSeed = (uint)(i + 1)
                };
            }
            system.SetParticles(particles, particles.Length);
        }

        private void UseMistlandsMaterial()
        {
            // Once a copy exists nothing more is looked up; until then a failed lookup is retried
            // every 2 seconds.
            if (nativeMaterial || Time.unscaledTime < nextLookup) return;
            nextLookup = Time.unscaledTime + 2f;
            nativeMaterial = UseWhiteMistlandsMaterial(renderer);
        }

        internal static Material UseWhiteMistlandsMaterial(ParticleSystemRenderer renderer)
        {
            ParticleMist mist = ParticleMist.instance;
            if (!mist)
                foreach (ParticleMist candidate in Resources.FindObjectsOfTypeAll<ParticleMist>())
                    if (candidate.GetComponent<ParticleSystemRenderer>())
                    {
                        mist = candidate;
                        break;
                    }

            ParticleSystemRenderer mistRenderer = mist ? mist.GetComponent<ParticleSystemRenderer>() : null;
            // Returns null without touching the renderer when no usable material is found, so the
            // fallback stays.
            if (!mistRenderer || !mistRenderer.sharedMaterial || !mistRenderer.sharedMaterial.shader.isSupported)
                return null;

            // The copy gets render queue 3105 and a white tint; the source material itself is not
            // modified.
            Material material = new Material(mistRenderer.sharedMaterial) { renderQueue = 3105 };
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
            List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream>();
            // The vertex streams are copied so the borrowed shader receives the per-particle data
            // it was set up for.
            mistRenderer.GetActiveVertexStreams(streams);
            renderer.SetActiveVertexStreams(streams);
            renderer.sharedMaterial = material;
            return material;
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(nativeMaterial);
        }
    }
}
