/*
 * Drives a 384-particle system by hand. Emission and shape are off, and each Draw recomputes every
 * particle's position, size and alpha from a fixed per-particle Puff and the vortex age, then
 * replaces the whole particle buffer. Puffs rise along the funnel axis, wrap back to the base and
 * spiral with the shared phase and spin. The renderer starts on a fallback material and, at most
 * every two seconds, tries to swap in a white copy of a ParticleMist renderer's material. Once
 * that copy exists, no further lookups run. Dispose destroys only the copied material.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace OceanPhenomena;

/// <summary>White ParticleMist rendering from Mistlands, fitted as the waterspout's volume layer.</summary>
internal sealed class WaterspoutMist : System.IDisposable
{
    private const int Count = 384;
    private readonly ParticleSystem system;
    private readonly ParticleSystemRenderer renderer;
    private readonly Puff[] puffs = new Puff[Count];
    private readonly ParticleSystem.Particle[] particles = new ParticleSystem.Particle[Count];
    private Material? nativeMaterial;
    private float nextLookup;

    /// <summary>
    /// Local simulation space means the positions written in Draw are relative to the parent root.
    /// </summary>
    public WaterspoutMist(Transform parent, Material fallback)
    {
        GameObject source = new GameObject("Waterspout - white mist");
        source.transform.SetParent(parent, false);
        system = source.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = system.main;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.maxParticles = Count;
        ParticleSystem.EmissionModule emission = system.emission;
        emission.enabled = false;
        ParticleSystem.ShapeModule shape = system.shape;
        shape.enabled = false;
        renderer = source.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = fallback;
        renderer.sortMode = ParticleSystemSortMode.Distance;
        // maxParticleSize is a fraction of the viewport, so a value of 1 lets near puffs grow up
        // to screen size.
        renderer.maxParticleSize = 1f;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        for (int i = 0; i < puffs.Length; i++)
        {
            uint salt = (uint)i * 0x9E3779B9u;
            puffs[i] = new Puff
            {
                HeightOffset = (i + OceanGlow.UnitHash(salt)) / Count,
                RiseSpeed = 7f + 3f * OceanGlow.UnitHash(salt ^ 0x85EBCA6Bu),
                Radius = .88f * Mathf.Sqrt(OceanGlow.UnitHash(salt ^ 0xC2B2AE35u)),
                Angle = i * 2.399963f,
                Size = .79f + .39f * OceanGlow.UnitHash(salt ^ 0x27D4EB2Fu)
            };
        }
    }

    public void Draw(Vector3 camera, float age, float strength, float phase, float spin)
    {
        UseMistlandsMaterial();
        // Play(false) starts this system without touching any children.
        if (!system.isPlaying) system.Play(false);
        float height = WaterspoutVisual.FunnelHeight;
        for (int i = 0; i < particles.Length; i++)
        {
            Puff puff = puffs[i];
            // t is the puff's height fraction and wraps to 0 after the top. For example, RiseSpeed
            // 8 over the 150 m funnel advances t by about 0.053 per second of age.
            float t = Mathf.Repeat(puff.HeightOffset + age * puff.RiseSpeed / height, 1f);
            float altitude = t * height;
            float plume = WaterspoutVisual.FunnelRadius(altitude);
            float angle = puff.Angle + phase + spin * (age * 4.05f + t * 6f);
            var radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 point = WaterspoutVisual.FunnelAxis(altitude, age, phase) +
                radial * (puff.Radius * plume);
            float puffSize = (6f + .63f * plume) * puff.Size;
            // Fades in over the lowest 5 m of height and fades out over the top fifth (t from 0.8
            // to 1).
            float heightFade = Mathf.SmoothStep(0f, 1f, altitude / 5f) *
                (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.8f, 1f, t)));
            // The camera argument is relative to the root, matching the local particle positions.
            // A puff is invisible within 15% of its size from the camera and fully visible beyond
            // 66%.
            float cameraFade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(puffSize * .15f,
                puffSize * .66f, Vector3.Distance(camera, point)));
            // Puffs farther out are thinner. For example, radius 0.5 gives a density of 0.355.
            float coreDensity = .51f - puff.Radius * .31f;
            particles[i] = new ParticleSystem.Particle
            {
                position = point,
                startSize = puffSize,
                rotation = angle * Mathf.Rad2Deg * .23f,
                startColor = new Color(1f, 1f, 1f, strength * coreDensity * heightFade * cameraFade),
                startLifetime = 2f,
                remainingLifetime = 1f,
                randomSeed = (uint)(i + 1)
            };
        }
        system.SetParticles(particles, particles.Length);
    }

    private void UseMistlandsMaterial()
    {
        // Skips the search once a copy exists. Otherwise it retries at most every 2 s of unscaled
        // time.
        if (nativeMaterial || Time.unscaledTime < nextLookup) return;
        nextLookup = Time.unscaledTime + 2f;
        nativeMaterial = UseWhiteMistlandsMaterial(renderer);
    }

    /// <summary>
    /// Prefers the ParticleMist singleton and otherwise takes any loaded ParticleMist, inactive
    /// ones included, that has a particle renderer. Returns null and leaves the renderer unchanged
    /// when no usable renderer, material or supported shader is found.
    /// </summary>
    internal static Material? UseWhiteMistlandsMaterial(ParticleSystemRenderer renderer)
    {
        ParticleMist source = ParticleMist.instance;
        if (!source)
        {
            foreach (ParticleMist candidate in Resources.FindObjectsOfTypeAll<ParticleMist>())
            {
                if (candidate.GetComponent<ParticleSystemRenderer>()) { source = candidate; break; }
            }
        }
        ParticleSystemRenderer? sourceRenderer = source ? source.GetComponent<ParticleSystemRenderer>() : null;
        if (!sourceRenderer || !sourceRenderer.sharedMaterial ||
            !sourceRenderer.sharedMaterial.shader.isSupported) return null;
        // The copy keeps the white tint changes below off the source material. Queue 3105 sits
        // between the foam (3090) and the mesh wisps (3110).
        Material material = new Material(sourceRenderer.sharedMaterial) { renderQueue = 3105 };
        if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
        if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
        var streams = new System.Collections.Generic.List<ParticleSystemVertexStream>();
        sourceRenderer.GetActiveVertexStreams(streams);
        // Copies the source's vertex streams so this renderer feeds the copied shader the same
        // per-particle data layout.
        renderer.SetActiveVertexStreams(streams);
        renderer.sharedMaterial = material;
        return material;
    }

    public void Dispose()
    {
        Object.Destroy(nativeMaterial);
    }

    private struct Puff { public float HeightOffset, RiseSpeed, Radius, Angle, Size; }
}
