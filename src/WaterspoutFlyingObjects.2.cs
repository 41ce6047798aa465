/*
 * Animates visual-only copies of fish or debris props spiralling up a waterspout funnel, launched
 * one after another at a fixed interval. Draw builds the pool lazily, retrying once a second until
 * the scene has the prefabs, then maps each pool slot to a launch index derived from age, so slots
 * recycle as older launches expire. Position, orbit, tumble and scale come from each launch's
 * hash, its elapsed life and WaterspoutVisual's funnel radius and axis. CreateModel copies only
 * meshes and materials into a new hierarchy; CreatePool instantiates those templates under the
 * parent and then destroys them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace OceanPhenomena;

/// <summary>
/// Uses local clones of existing Valheim asset models: fish or wood/stone/flint
/// debris carried up the funnel. Prefabs are looked up at draw time and copied
/// into a local visual-only pool so their own logic cannot run.
/// </summary>
internal sealed class WaterspoutFlyingObjects
{
    private static readonly string[] FishPrefabs = { "Fish1", "Fish2", "Fish3" };
    private static readonly string[] DebrisPrefabs = { "Wood", "Stone", "Flint" };
    private readonly Transform parent;
    private readonly bool debris;
    private readonly float lifetime;
    private readonly float interval;
    private readonly List<GameObject> pool = new();
    private float nextLookup;

    public WaterspoutFlyingObjects(Transform parent, bool debris = false)
    {
        this.parent = parent;
        this.debris = debris;
        // Debris launches every 0.24 s and lives 18.5 s; fish every 0.72 s for 16.4 s. These fix
        // the pool size in CreatePool.
        lifetime = debris ? 18.5f : 16.4f;
        interval = debris ? .24f : .72f;
    }

    public void Draw(float age, float strength, float phase, float spin, uint seed)
    {
        // While the pool is empty, lookup is retried at most once per second of unscaled time.
        if (pool.Count == 0 && Time.unscaledTime >= nextLookup)
        {
            nextLookup = Time.unscaledTime + 1.0f;
            CreatePool();
        }

        // Slot k shows launch newest − k. Fish at age 10 s give newest = 13, so the 24 slots cover
        // launches 13 down to −10, and negative ones stay hidden.
        int newest = Mathf.FloorToInt(age / interval);
        for (int k = 0; k < pool.Count; k++)
        {
            int launch = newest - k;
            // Adding Count keeps the index non-negative for shown launches, so each launch always
            // lands in slot launch mod Count.
            var item = pool[(launch + pool.Count) % pool.Count];
            float life = age - launch * interval;
            // Hides launches not yet begun, those past their lifetime, and everything when
            // strength is 0.07 or less.
            if (launch < 0 || life >= lifetime || strength <= .07f)
            {
                if (item.activeSelf) item.SetActive(false);
                continue;
            }
            // A hash fixed per launch, so an item keeps the same angle offset, size and speed from
            // frame to frame.
            float unit = OceanGlow.UnitHash(seed ^ (uint)(launch * -1640531527));
            // Climb runs from 0 at 0.45 s of life to 1 at 0.7 s before the end.
            float climb = Mathf.InverseLerp(.45f, lifetime - .7f, life);
            float height = Mathf.Lerp(-1.65f, WaterspoutVisual.FunnelHeight, Mathf.Pow(climb, 1.13f));
            float angle = phase + unit * Mathf.PI * 2f + spin * life * (2.5f + .45f * unit);
            float funnel = WaterspoutVisual.FunnelRadius(Mathf.Max(0f, height));
            // Radius eases from 11–17 m at launch to about the funnel radius over the first 3 s.
            float spawnRadius = Mathf.Lerp(11f + 6f * unit,
                funnel * (.89f + .26f * unit),
                Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(life / 3f)));
            var horizontal = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            var axis = WaterspoutVisual.FunnelAxis(Mathf.Max(0f, height), age, phase);
            item.transform.localPosition = new Vector3(axis.x, height, axis.z) + horizontal * spawnRadius;
            var orbit = new Vector3(-horizontal.z, .33f + .19f * unit, horizontal.x) * spin;
            // The absolute value keeps the facing direction tilted upward even when spin is
            // negative.
            orbit.y = Mathf.Abs(orbit.y);
            var tumble = debris
                ? Quaternion.Euler(life * (160f + unit * 140f), unit * 360f, life * (105f + unit * 175f))
                : Quaternion.Euler(13f * Mathf.Sin(life * 5.0f), 0f, 45f * Mathf.Sin(life * 2.8f + unit));
            item.transform.localRotation = Quaternion.LookRotation(orbit, Vector3.up) * tumble;
            // Fades over the last 0.65 s of life; the item is shown smaller rather than
            // transparent.
            float visibility = Mathf.Clamp01((lifetime - life) / .65f) * Mathf.SmoothStep(0f, 1f, strength);
            float scale = debris ? Mathf.Lerp(1.45f, 2.2f, unit) : 1.25f + .50f * unit;
            item.transform.localScale = Vector3.one * (visibility * scale);
            if (!item.activeSelf) item.SetActive(true);
        }
    }

    private void CreatePool()
    {
        var scene = ZNetScene.instance;
        if (!scene) return;
        var models = new List<GameObject>();
        foreach (string name in debris ? DebrisPrefabs : FishPrefabs)
        {
            var prefab = scene.GetPrefab(name);
            if (!prefab) continue;
            var model = CreateModel(prefab);
            if (model) models.Add(model);
        }
        if (models.Count == 0) return;
        // Enough slots for every launch alive at once plus one; debris gives ceil(18.5/0.24) + 1 =
        // 79, fish ceil(16.4/0.72) + 1 = 24.
        int count = Mathf.CeilToInt(lifetime / interval) + 1;
        for (int i = 0; i < count; i++) pool.Add(Object.Instantiate(models[i % models.Count], parent));
        // Templates are removed once copied; the instances keep their own mesh and material
        // references.
        foreach (var model in models) Object.Destroy(model);
    }

    /// <summary>Copies only rendering data, so no prefab logic runs on the
    /// borrowed props.</summary>
    private GameObject? CreateModel(GameObject prefab)
    {
        var root = new GameObject("Waterspout " + prefab.name);
        // The template starts inactive, so every instantiated copy is inactive too until Draw
        // shows it.
        root.SetActive(false);
        root.transform.SetParent(parent, false);
        var group = prefab.GetComponentInChildren<LODGroup>(true);
        var levels = group ? group.GetLODs() : null;
        // Uses the first LOD's renderers when a populated LOD group exists, otherwise every
        // renderer under the prefab.
        var sources = levels is { Length: > 0 } ? levels[0].renderers : prefab.GetComponentsInChildren<Renderer>(true);
        int copied = 0;
        foreach (var source in sources)
        {
            if (!source) continue;
            Mesh? mesh = null;
            if (source is SkinnedMeshRenderer skinned) mesh = skinned.sharedMesh;
            else if (source is MeshRenderer && source.TryGetComponent<MeshFilter>(out var filter)) mesh = filter.sharedMesh;
            if (!mesh) continue;
            var child = new GameObject(source.name);
            child.transform.SetParent(root.transform, false);
            // Places each mesh relative to the prefab root; scale uses the world scale, so the
            // root's own scale is included.
            child.transform.localPosition = prefab.transform.InverseTransformPoint(source.transform.position);
            child.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * source.transform.rotation;
            child.transform.localScale = source.transform.lossyScale;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = source.sharedMaterials;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            copied++;
        }
        // A template with no copyable mesh is destroyed and skipped.
        if (copied > 0) return root;
        Object.Destroy(root);
        return null;
    }

    public void Hide()
    {
        // Only deactivates items; the pool stays built for the next Draw.
        foreach (var item in pool) if (item.activeSelf) item.SetActive(false);
    }
}
