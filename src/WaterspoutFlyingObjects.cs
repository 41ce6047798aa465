/*
 * Animates copies of fish or debris models spiralling up a waterspout funnel. Each item's
 * position, rotation and size come only from age, spawn index and seed, so the animation needs no
 * per-item state. A fixed pool of clones is reused as a ring: one item is launched every interval,
 * and each slot walks back from the newest launch. The pool is built lazily once ZNetScene and the
 * listed prefabs are available, retrying once per second.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OceanPhenomena;

internal sealed class WaterspoutFlyingObjects {
    private static readonly string[] FishPrefabs = { "Fish1", "Fish2", "Fish3" };
    private static readonly string[] DebrisPrefabs = { "Wood", "Stone", "Flint" };

    private readonly Transform parent;
    private readonly bool debris;
    private readonly float lifetime;
    private readonly float interval;
    /// <summary>
    /// Ring of clones, sized so that all items alive within one lifetime fit.
    /// </summary>
    private readonly List<GameObject> pool = new List<GameObject>();
    private float nextLookup;

    public WaterspoutFlyingObjects(Transform parent, bool debris = false) {
        this.parent = parent;
        this.debris = debris;
        // Fish use 16.4 and 0.72, giving a pool of ceil(22.78) + 1 = 24. Debris uses 18.5 and
        // 0.24, giving ceil(77.08) + 1 = 79.
        lifetime = debris ? 18.5f : 16.4f;
        interval = debris ? 0.24f : 0.72f;
    }

    /// <summary>
    /// Items are hidden while strength is 0.07 or lower.
    /// </summary>
    public void Draw(float age, float strength, float phase, float spin, uint seed) {
        if (pool.Count == 0 && Time.unscaledTime >= nextLookup) {
            nextLookup = Time.unscaledTime + 1f;
            CreatePool();
        }

        // Index of the latest launch; for example, age 3.0 with interval 0.72 gives 4.
        int newest = Mathf.FloorToInt(age / interval);
        for (int slot = 0; slot < pool.Count; slot++) {
            int spawned = newest - slot;
            // Adding Count keeps the index non-negative when spawned is slightly negative.
            GameObject item = pool[(spawned + pool.Count) % pool.Count];
            float life = age - spawned * interval;
            if (spawned < 0 || life >= lifetime || strength <= 0.07f) {
                if (item.activeSelf) {
                    item.SetActive(false);
                }
                continue;
            }
            // Keyed by spawn index, so an item keeps its variation across frames.
            float variation = OceanGlow.UnitHash(seed ^ (uint)(spawned * unchecked((int)0x9E3779B9)));
            // Climb stays 0 until a life of 0.45 and reaches 1 at 0.7 before the end. The power of
            // 1.13 slows the early rise from -1.65 up to the funnel top.
            float climb = Mathf.InverseLerp(0.45f, lifetime - 0.7f, life);
            float heightValue = Mathf.Lerp(-1.65f, WaterspoutVisual.FunnelHeight, Mathf.Pow(climb, 1.13f));
            float angle = phase + variation * Mathf.PI * 2f + spin * life * (3.75f + variation * 0.675f);
            // Items start 11 to 17 out from the axis and ease onto the funnel wall, scaled by 0.89
            // to 1.15, over their first 3 seconds.
            float radialOffset = Mathf.Lerp(11f + variation * 6f,
                WaterspoutVisual.FunnelRadius(Mathf.Max(0f, heightValue)) * (0.89f + variation * 0.26f),
                Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(life / 3f)));
            Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 funnel = WaterspoutVisual.FunnelAxis(Mathf.Max(0f, heightValue), age, phase);
            item.transform.localPosition = new Vector3(funnel.x, heightValue, funnel.z) + radial * radialOffset;

            Vector3 tangent = new Vector3(-radial.z, 0.33f + variation * 0.19f, radial.x) * spin;
            // The vertical part is taken as absolute, so items keep pointing upward whatever the
            // spin sign.
            tangent.y = Mathf.Abs(tangent.y);
            Quaternion tumble = debris
                ? Quaternion.Euler(life * (160f + variation * 140f), variation * 360f, life * (105f + variation * 175f))
                : Quaternion.Euler(13f * Mathf.Sin(life * 5f), 0f, 45f * Mathf.Sin(life * 2.8f + variation));
            item.transform.localRotation = Quaternion.LookRotation(tangent, Vector3.up) * tumble;
            // Items shrink to nothing over the final 0.65 seconds, and all of them scale with
            // strength.
            float visible = Mathf.Clamp01((lifetime - life) / 0.65f) * Mathf.SmoothStep(0f, 1f, strength);
            float size = debris ? Mathf.Lerp(1.45f, 2.2f, variation) : 1.25f + variation * 0.5f;
            item.transform.localScale = Vector3.one * (visible * size);
            if (!item.activeSelf) {
                item.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Leaves the pool empty when the scene or every model is missing, so Draw tries again later.
    /// The temporary models are destroyed after cloning.
    /// </summary>
    private void CreatePool() {
        ZNetScene scene = ZNetScene.instance;
        if (!scene) {
            return;
        }

        List<GameObject> models = new List<GameObject>();
        foreach (string name in debris ? DebrisPrefabs : FishPrefabs) {
            GameObject source = scene.GetPrefab(name);
            if (source) {
                GameObject model = CreateModel(source);
                if (model) {
                    models.Add(model);
                }
            }
        }
        if (models.Count == 0) {
            return;
        }

        int count = Mathf.CeilToInt(lifetime / interval) + 1;
        for (int index = 0; index < count; index++) {
            pool.Add(Object.Instantiate(models[index % models.Count], parent));
        }
        foreach (GameObject model in models) {
            Object.Destroy(model);
        }
    }

    /// <summary>
    /// Copies only the meshes of the first LOD, or of all renderers when there is no LOD group,
    /// into plain mesh objects with shadows off. No other components are copied. Returns null if no
    /// mesh was found.
    /// </summary>
    private GameObject CreateModel(GameObject prefab) {
        GameObject root = new GameObject("Waterspout " + prefab.name);
        // The root is inactive, so clones start hidden until Draw turns them on.
        root.SetActive(false);
        root.transform.SetParent(parent, false);
        LODGroup group = prefab.GetComponentInChildren<LODGroup>(true);
        LOD[] lods = group ? group.GetLODs() : null;
        Renderer[] renderers = lods != null && lods.Length > 0 ? lods[0].renderers : prefab.GetComponentsInChildren<Renderer>(true);
        int copied = 0;
        foreach (Renderer renderer in renderers) {
            if (!renderer) {
                continue;
            }
            Mesh mesh = null;
            if (renderer is SkinnedMeshRenderer skinned) {
                mesh = skinned.sharedMesh;
            } else if (renderer is MeshRenderer && renderer.TryGetComponent(out MeshFilter filter)) {
                mesh = filter.sharedMesh;
            }
            if (!mesh) {
                continue;
            }

            GameObject child = new GameObject(renderer.name);
            child.transform.SetParent(root.transform, false);
            // Places each mesh relative to the prefab root, which flattens the original hierarchy.
            child.transform.localPosition = prefab.transform.InverseTransformPoint(renderer.transform.position);
            child.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * renderer.transform.rotation;
            child.transform.localScale = renderer.transform.lossyScale;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer output = child.AddComponent<MeshRenderer>();
            output.sharedMaterials = renderer.sharedMaterials;
            output.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            copied++;
        }

        if (copied == 0) {
            Object.Destroy(root);
            return null;
        }
        return root;
    }

    public void Hide() {
        foreach (GameObject item in pool) {
            if (item.activeSelf) {
                item.SetActive(false);
            }
        }
    }
}
