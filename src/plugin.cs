/*
 * Deforms nearby ocean surface meshes into a spiralling funnel with drifting foam, and runs it as
 * a timed event that can also pull ships and change the water heights the physics reads.
 * WhirlpoolSystem starts an event from a console command or from shared state, and then calls
 * WhirlpoolSurface.DrawWater each frame with a depth and strength that ease in and out. DrawWater
 * swaps editable copies into the water tiles, bakes funnel and weighted native waves into their
 * vertices, and gives back the original meshes when tiles leave range. The Harmony postfix on
 * WaterVolume.GetWaterSurface applies the same height formula for physics, but only to captured
 * tiles, only when playing alone, and never while DrawWater is itself sampling native heights. The
 * static current field links the running instance to the postfix and ApplyForce; Stop clears it
 * and releases every tile.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace OceanPhenomena
{
    /// <summary>
    /// Owns the editable mesh copies swapped into water renderers, keyed by renderer, and a hidden
    /// foam object; Clear and Dispose hand the original meshes and property blocks back.
    /// </summary>
    internal sealed class WhirlpoolSurface : IDisposable
    {
        /// <summary>
        /// Funnel radius in metres: Displacement is zero at or beyond it, tiles farther than this
        /// from the center are left alone, and foam parcels start inside it.
        /// </summary>
        internal const float Radius = 28f;
        /// <summary>
        /// Largest funnel depth: culling bounds are extended by it and GetAvailableDepth never
        /// returns more.
        /// </summary>
        internal const float Depth = 12f;

        /// <summary>
        /// Set to 0 in each captured renderer's property block; the block saved beforehand is put
        /// back in Remove.
        /// </summary>
        private static readonly int GlobalWind = Shader.PropertyToID("_UseGlobalWind");

        /// <summary>
        /// Per-renderer record: Source is the game's mesh, Surface the copy shown in its place,
        /// Flat the undisplaced local vertices, Displaced a reused output buffer, and Seen marks
        /// tiles reached during the current DrawWater pass.
        /// </summary>
        private sealed class Tile
        {
            public WaterVolume Volume;
            public MeshRenderer Renderer;
            public MaterialPropertyBlock OriginalProperties;
            public Bounds WorldBounds;
            public MeshFilter Filter;
            public Mesh Source, Surface; public Vector3[] Flat, Displaced; public bool Seen;
        }

        readonly GameObject foamObject;
        readonly Mesh foamMesh;
        readonly Material foamMaterial;
        readonly Texture2D foamTexture;
        readonly Dictionary<MeshRenderer, Tile> tiles = new Dictionary<MeshRenderer, Tile>();
        /// <summary>
        /// Scratch list so tiles can be removed after the dictionary loop rather than during it.
        /// </summary>
        readonly List<MeshRenderer> removed = new List<MeshRenderer>();
        readonly MaterialPropertyBlock working = new MaterialPropertyBlock();
        /// <summary>
        /// Sized for the foam's worst case: 150 parcels times 5 samples times 2 vertices is 1500,
        /// and 150 times 4 quads times 6 indices is 3600.
        /// </summary>
        readonly List<Vector3> foamVertices = new List<Vector3>(1500);
        readonly List<Vector2> foamUvs = new List<Vector2>(1500);
        readonly List<Color32> foamColors = new List<Color32>(1500);
        readonly List<int> foamIndices = new List<int>(3600);

        /// <summary>
        /// Builds the foam object hidden, kept across scene loads and inactive until DrawFoam has
        /// geometry; the shader comes from the caller.
        /// </summary>
        public WhirlpoolSurface(Shader shader)
        {
            foamObject = new GameObject("PerfectOceanExperience Whirlpool foam") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(foamObject);
            foamObject.SetActive(false);
            foamMesh = new Mesh { name = "Whirlpool foam" };
            foamMesh.MarkDynamic();
            foamTexture = WaterspoutVisual.CreateFoamTexture();
            foamMaterial = new Material(shader)
            {
                mainTexture = foamTexture,
                renderQueue = 3090
            };
            foamObject.AddComponent<MeshFilter>().sharedMesh = foamMesh;
            var renderer = foamObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = foamMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
        /// <summary>
        /// Scale for the game's own wave height near the funnel: 1 keeps it, 0 flattens it.
        /// InverseLerp clamps, so with strength 1 a squared radius up to 415.52 gives fade 0 and
        /// weight 0, while 784 or more gives weight 1; strength 0 gives 1 everywhere.
        /// </summary>
        public static float StockWaveWeight(float radiusSquared, float strength)
        {
            float fade = Mathf.InverseLerp(415.52f, Radius * Radius, radiusSquared);
            return 1f - strength * (1f - Mathf.SmoothStep(0f, 1f, fade));
        }
        /// <summary>
        /// Smooth bowl that is deepest at the center and falls to zero at Radius as the fourth
        /// power of one minus squared distance over squared Radius. At 14 m, fade is 1 - 196/784 =
        /// .75, so a 12 m depth gives about 3.8 m.
        /// </summary>
        public static float Depression(float distanceSquared, float depth)
        {
            float fade = Mathf.Clamp01(1f - distanceSquared / (Radius * Radius));
            return depth * fade * fade * fade * fade;
        }
        /// <summary>
        /// Downward displacement in metres, which callers subtract from or move along down. On top
        /// of the bowl, a three-armed spiral ripple (angle times 3) scrolls with age. Its size is
        /// scaled by sin² of the radial fraction, so it vanishes at center and rim. Its peak is
        /// about .16 × 1.18 ≈ .19 of depth, the figure GetAvailableDepth allows for. A spin of -1
        /// mirrors the angle.
        /// </summary>
        public static float Displacement(Vector3 offset, float depth, float age, float spin)
        {
            float distanceSquared = offset.x * offset.x + offset.z * offset.z;
            if (distanceSquared >= Radius * Radius) return 0f;
            float radial = Mathf.Sqrt(distanceSquared) / Radius;
            float angle = Mathf.Atan2(offset.z, offset.x) * spin;
            float edge = Mathf.Sin(radial * Mathf.PI); edge *= edge;
            float spiralPhase = angle * 3f + radial * 11f - age * 1.9f;
            float arm = radial * 19f + age * 2.9f;
            float spiral = Mathf.Sin(spiralPhase) * (.72f + .28f * Mathf.Cos(arm));
            float cap = Mathf.Sin(spiralPhase * 2f + arm) * .18f;
            return Depression(distanceSquared, depth) +
                depth * .16f * edge * (spiral + cap);
        }
        /// <summary>
        /// False for a destroyed or null renderer as well as for one that is not captured.
        /// </summary>
        public bool Contains(MeshRenderer renderer)
        {
            return renderer && tiles.ContainsKey(renderer);
        }
        /// <summary>
        /// Runs once per frame while an event is shown, and once per candidate as a probe from
        /// RunCommand with depth and strength 0. It captures and displaces every water tile whose
        /// bounds come within Radius of the center and restores the rest. It returns true only when
        /// the center lies inside some tile's horizontal bounds; otherwise everything is cleared.
        /// </summary>
        public bool DrawWater(Vector3 center, float depth, float age = 0f, float spin = 1f,
            float strength = 0f)
        {
            bool centered = false;
            foreach (Tile tile in tiles.Values) tile.Seen = false;
            foreach (WaterVolume volume in WaterVolume.Instances)
            {
                // Only active water volumes with global wind enabled are touched.
                if (!volume || !volume.isActiveAndEnabled || volume.GetLiquidType() != LiquidType.Water || !volume.m_useGlobalWind) continue;
                MeshRenderer renderer = volume.m_waterSurface;
                if (!renderer) continue;
                var filter = renderer.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) continue;
                tiles.TryGetValue(renderer, out var existing);
                // If the filter still shows this class's copy, the stored original stands in, so
                // bounds and any new copy come from undisplaced geometry.
                Mesh source = existing != null && filter.sharedMesh == existing.Surface ? existing.Source : filter.sharedMesh;
                if (source.subMeshCount == 0) continue;
                Bounds geometry = GetGeometryBounds(source);
                Matrix4x4 toWorld = filter.transform.localToWorldMatrix;
                Bounds bounds = WorldBounds(geometry, toWorld);
                // Clamping the center into the bounds gives the nearest bounds point, so x and z
                // are zero when the center lies inside. A tile 30 m off in x is skipped, because
                // 900 ≥ 784.
                float x = Mathf.Clamp(center.x, bounds.min.x, bounds.max.x) - center.x;
                float z = Mathf.Clamp(center.z, bounds.min.z, bounds.max.z) - center.z;
                if (x * x + z * z >= Radius * Radius) continue;
                // The game replaced the mesh since capture: the old record is released and the
                // tile captured again from the new mesh.
                if (existing != null && filter.sharedMesh != existing.Surface)
                {
                    Remove(existing);
                    tiles.Remove(renderer);
                    existing = null;
                }
                if (existing == null)
                {
                    existing = Create(filter, source, geometry, bounds);
                    // Tiles rejected by Create stay untouched and uncaptured.
                    if (existing == null) continue;
                    existing.Volume = volume;
                    existing.Renderer = renderer;
                    existing.OriginalProperties = new MaterialPropertyBlock();
                    // The original block is read before the wind override is written, so Remove
                    // can restore it.
                    renderer.GetPropertyBlock(existing.OriginalProperties);
                    renderer.GetPropertyBlock(working);
                    working.SetFloat(GlobalWind, 0f);
                    renderer.SetPropertyBlock(working);
                    tiles.Add(renderer, existing);
                }
                existing.Seen = true;
                existing.WorldBounds = bounds;
                // Only a tile that contains the center counts toward the result; tiles that merely
                // overlap the radius do not.
                centered |= x == 0f && z == 0f;
                // The world down direction in the filter's local space, so displacements stay in
                // world metres despite the tile's scale or rotation.
                Vector3 down = filter.transform.InverseTransformVector(Vector3.down);
                float baseLevel = BaseLevel(volume);
                for (int i = 0; i < existing.Flat.Length; ++i)
                {
                    Vector3 point = toWorld.MultiplyPoint3x4(existing.Flat[i]);
                    Vector3 offset = point - center;
                    float weight = StockWaveWeight(offset.x * offset.x + offset.z * offset.z, strength);
                    float nativeWave = NativeWave(volume, point, baseLevel, weight);
                    // Adds the weighted native wave height above base, then lowers by the funnel,
                    // so each vertex ends at base + weighted native wave - funnel. The Postfix
                    // rebuilds this same sum for physics.
                    existing.Displaced[i] = existing.Flat[i] + down * (Displacement(offset, depth, age, spin) - nativeWave);
                }
                existing.Surface.vertices = existing.Displaced;
                // Normals follow the new shape for lighting.
                existing.Surface.RecalculateNormals();
            }
            removed.Clear();
            // Tiles not reached this pass, or whose renderer is gone, are restored and dropped.
            foreach (var entry in tiles)
                if (!entry.Key || !entry.Value.Seen) { Remove(entry.Value); removed.Add(entry.Key); }
            foreach (var renderer in removed) tiles.Remove(renderer);
            // Foam is drawn only while the funnel has strength; a probe hides it.
            if (!centered) Clear();
            else if (strength > 0f) DrawFoam(center, depth, age, spin, strength);
            else foamObject.SetActive(false);
            return centered;
        }
        public static float BaseLevel(WaterVolume volume)
        {
            return volume.transform.position.y + volume.m_surfaceOffset;
        }
        /// <summary>
        /// Native height above base, scaled by weight; a weight of zero or NaN skips the sample.
        /// The call passes through the Postfix, which leaves it unchanged while samplingNativeWater
        /// is set.
        /// </summary>
        static float NativeWave(WaterVolume volume, Vector3 point, float level, float weight)
        {
            if (!(weight > 0f)) return 0f;
            return (volume.GetWaterSurface(point, 1f) - level) * weight;
        }
        /// <summary>
        /// Union of all submesh bounds in mesh space; DrawWater skips meshes with no submeshes
        /// before calling this.
        /// </summary>
        internal static Bounds GetGeometryBounds(Mesh mesh)
        {
            Bounds bounds = mesh.GetSubMesh(0).bounds;
            for (int i = 1; i < mesh.subMeshCount; ++i) bounds.Encapsulate(mesh.GetSubMesh(i).bounds);
            return bounds;
        }
        /// <summary>
        /// Axis-aligned world bounds of the eight transformed corners; bits 0, 1 and 2 of i pick
        /// max or min for x, y and z.
        /// </summary>
        internal static Bounds WorldBounds(Bounds local, Matrix4x4 toWorld)
        {
            Bounds world = new Bounds(toWorld.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; ++i)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                world.Encapsulate(toWorld.MultiplyPoint3x4(corner));
            }
            return world;
        }
        /// <summary>
        /// Rejects tiles under 4 m or over 128 m on a horizontal side, or thicker than .1 m. The
        /// source is copied if it is readable and has at least .85 vertices per square metre: a 64
        /// × 64 m tile needs 3482. Otherwise a grid of at most 1.25 m cells is built (52 × 52 cells
        /// there). The copy replaces the filter's mesh, and the caller fills the Volume, Renderer
        /// and OriginalProperties fields.
        /// </summary>
        static Tile Create(MeshFilter filter, Mesh source, Bounds geometry, Bounds bounds)
        {
            float width = bounds.size.x, depthSpan = bounds.size.z;
            if (width < 4f || depthSpan < 4f || width > 128f || depthSpan > 128f || bounds.size.y > .1f) return null;
            Mesh surface;
            if (source.isReadable && source.vertexCount >= width * depthSpan * .85f)
                surface = UnityEngine.Object.Instantiate(source);
            else
                surface = CreateGrid(bounds, filter.transform.worldToLocalMatrix,
                    Mathf.CeilToInt(width / 1.25f), Mathf.CeilToInt(depthSpan / 1.25f));
            surface.name = "Whirlpool water tile";
            surface.MarkDynamic();
            // The funnel reaches below the source mesh bounds. Extend the tile
            // by the full depth so it is not culled while displaced.
            Bounds swept = source.bounds;
            swept.Encapsulate(geometry);
            Vector3 downSpan = filter.transform.InverseTransformVector(Vector3.down * Depth);
            swept.Encapsulate(geometry.min + downSpan);
            swept.Encapsulate(geometry.max + downSpan);
            surface.bounds = swept;
            // Captured before any displacement, so every frame displaces from the flat shape
            // rather than compounding.
            Vector3[] flat = surface.vertices;
            filter.sharedMesh = surface;
            return new Tile { Filter = filter, Source = source, Surface = surface,
                Flat = flat, Displaced = new Vector3[flat.Length] };
        }
        /// <summary>
        /// Flat grid at the bounds' mid height, laid out in world space and stored in the filter's
        /// local space. Index is row times (columns + 1) plus column, with two triangles per cell
        /// and UVs from 0 to 1. Two columns by one row gives 6 vertices and 12 indices.
        /// </summary>
        internal static Mesh CreateGrid(Bounds bounds, Matrix4x4 toLocal,
            int columns, int rows)
        {
            int stride = columns + 1;
            Vector3[] vertices = new Vector3[stride * (rows + 1)];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[columns * rows * 6];
            int t = 0;
            for (int z = 0; z <= rows; ++z)
                for (int x = 0; x <= columns; ++x)
                {
                    float u = x / (float)columns, v = z / (float)rows;
                    int i = z * stride + x;
                    uvs[i] = new Vector2(u, v);
                    vertices[i] = toLocal.MultiplyPoint3x4(new Vector3(
                        Mathf.Lerp(bounds.min.x, bounds.max.x, u), bounds.center.y,
                        Mathf.Lerp(bounds.min.z, bounds.max.z, v)));
                    // The last column and row only supply vertices; cells start from the
                    // lower-left corner.
                    if (x == columns || z == rows) continue;
                    triangles[t++] = i; triangles[t++] = i + stride; triangles[t++] = i + 1;
                    triangles[t++] = i + 1; triangles[t++] = i + stride; triangles[t++] = i + stride + 1;
                }
            var mesh = new Mesh { vertices = vertices, uv = uvs, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            return mesh;
        }
        /// <summary>
        /// Rebuilds the foam mesh each frame from 150 parcels. Each parcel spirals inward from its
        /// outer fraction of Radius to .08 over a cycle of 6.5 to 10.5 s and fades in and out with
        /// sin(π × parcelAge). Fixed hashes of the index give each parcel its own size, phase,
        /// offset and width.
        /// </summary>
        void DrawFoam(Vector3 center, float depth, float age, float spin, float strength)
        {
            foamVertices.Clear();
            foamUvs.Clear();
            foamColors.Clear();
            foamIndices.Clear();
            for (uint i = 0; i < 150; ++i)
            {
                float scale = OceanGlow.UnitHash(i ^ 0xA341316Cu);
                float cycle = Mathf.Lerp(6.5f, 10.5f, scale);
                float parcelAge = Mathf.Repeat(age / cycle + OceanGlow.UnitHash(i ^ 0xC8013EA4u), 1f);
                float angleOffset = (OceanGlow.UnitHash(i ^ 0x7E95761Eu) - .5f) * .84f;
                float outer = Mathf.Lerp(.82f, .99f, OceanGlow.UnitHash(i ^ 0xAD90777Du));
                float radius = Radius * Mathf.Lerp(outer, .08f, parcelAge);
                // Chosen so that 3 × angle + 11 × radius / Radius - 1.9 × age equals -π/2 in
                // Displacement, where the spiral term is -1. That puts the parcel on the highest
                // line of an arm, with i % 3 picking the arm and angleOffset allowing up to ±.42
                // rad.
                float spiralClock = (age * 1.9f - radius / Radius * 11f - Mathf.PI * .5f) / 3f +
                    (i % 3u) * (Mathf.PI * 2f / 3f) + angleOffset;
                float angle = spin * spiralClock;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 tangent = new Vector3(-outward.z, 0f, outward.x) * spin;
                // Radius shrinks at this rate; spiralDangle is the matching angle rate from
                // differentiating spiralClock. Together they make heading follow the parcel's
                // actual motion.
                float inwardSpeed = Radius * (outer - .08f) / cycle;
                float spiralDangle = (1.9f + inwardSpeed * 11f / Radius) / 3f;
                Vector3 heading = (tangent * (radius * spiralDangle) - outward * inwardSpeed).normalized;
                Vector3 across = new Vector3(-heading.z, 0f, heading.x);
                // Trails run .95 to 3.7 m long and shrink to 48 % by the end of the cycle.
                float length = Mathf.Lerp(.95f, 3.7f, scale) *
                    Mathf.Lerp(1f, .48f, parcelAge);
                float width = Mathf.Lerp(.31f, 1.15f, OceanGlow.UnitHash(i ^ 0x9E3779B9u));
                float alpha = strength * Mathf.Sin(parcelAge * Mathf.PI) *
                    Mathf.Lerp(.5f, .94f, scale);
                int previousPair = -1;
                const int sampleCount = 5;
                for (int sampleIndex = 0; sampleIndex < sampleCount; ++sampleIndex)
                {
                    float trailU = sampleIndex / (sampleCount - 1f);
                    Vector3 segmentCenter = center + outward * radius +
                        heading * ((trailU - .5f) * length);
                    // The strip narrows toward both ends but keeps 18 % of its width.
                    float taper = Mathf.Max(.18f,
                        Mathf.Sin(trailU * Mathf.PI));
                    Vector3 leftEdge = segmentCenter - across * (width * taper * .5f);
                    Vector3 rightEdge = segmentCenter + across * (width * taper * .5f);
                    // A sample off every captured tile breaks the strip, so no quad bridges the
                    // gap.
                    if (!PlaceFoam(ref leftEdge, center, depth, age, spin, strength) ||
                        !PlaceFoam(ref rightEdge, center, depth, age, spin, strength))
                    { previousPair = -1; continue; }
                    int pair = foamVertices.Count;
                    // Stored relative to center, since the foam object is moved to center below.
                    foamVertices.Add(leftEdge - center);
                    foamVertices.Add(rightEdge - center);
                    foamUvs.Add(new Vector2(trailU * .85f + scale, 0f));
                    foamUvs.Add(new Vector2(trailU * .85f + scale, 1f));
                    Color32 piece = (Color32)new Color(.9f, .97f, .99f, alpha *
                        Mathf.Sin(trailU * Mathf.PI));
                    foamColors.Add(piece); foamColors.Add(piece);
                    if (previousPair >= 0)
                    {
                        // Two triangles join this edge pair to the previous one.
                        foamIndices.Add(previousPair); foamIndices.Add(pair + 1); foamIndices.Add(pair);
                        foamIndices.Add(previousPair); foamIndices.Add(previousPair + 1); foamIndices.Add(pair + 1);
                    }
                    previousPair = pair;
                }
            }
            foamMesh.Clear();
            foamMesh.SetVertices(foamVertices);
            foamMesh.SetUVs(0, foamUvs);
            foamMesh.SetColors(foamColors);
            foamMesh.SetTriangles(foamIndices, 0);
            foamObject.transform.position = center;
            foamObject.SetActive(foamIndices.Count != 0);
        }
        /// <summary>
        /// Lifts the point onto the first tile whose horizontal bounds contain it, at that tile's
        /// mid height plus weighted native wave minus funnel, .18 m above the water. Returns false
        /// if no tile contains it.
        /// </summary>
        bool PlaceFoam(ref Vector3 point, Vector3 center, float depth, float age,
            float spin, float strength)
        {
            foreach (Tile tile in tiles.Values)
            {
                Bounds bounds = tile.WorldBounds;
                if (point.x < bounds.min.x || point.x > bounds.max.x ||
                    point.z < bounds.min.z || point.z > bounds.max.z)
                    continue;
                Vector3 offset = point - center;
                float weight = StockWaveWeight(offset.x * offset.x + offset.z * offset.z, strength);
                float nativeWave = NativeWave(tile.Volume, point,
                    BaseLevel(tile.Volume), weight);
                point.y = bounds.center.y + nativeWave -
                    Displacement(offset, depth, age, spin) + .18f;
                return true;
            }
            return false;
        }
        static void Remove(Tile tile)
        {
            // Restore the mesh only if our copy is still shown. If the game swapped the mesh, its
            // mesh is kept. The original block is restored either way, an empty one as null to
            // clear overrides.
            if (tile.Filter && tile.Filter.sharedMesh == tile.Surface)
                tile.Filter.sharedMesh = tile.Source;
            if (tile.Renderer)
                tile.Renderer.SetPropertyBlock(tile.OriginalProperties.isEmpty ? null : tile.OriginalProperties);
            // The copy is destroyed in both cases; callers also remove the record from tiles.
            UnityEngine.Object.Destroy(tile.Surface);
        }
        public void Clear()
        {
            foreach (Tile tile in tiles.Values) Remove(tile);
            tiles.Clear();
            foamObject.SetActive(false);
        }
        /// <summary>
        /// Clear runs first, so the tiles get their meshes back before the foam resources go.
        /// </summary>
        public void Dispose()
        {
            Clear();
            UnityEngine.Object.Destroy(foamObject);
            UnityEngine.Object.Destroy(foamMesh);
            UnityEngine.Object.Destroy(foamMaterial);
            UnityEngine.Object.Destroy(foamTexture);
        }
    }
    /// <summary>
    /// Harmony applies the static Postfix below to WaterVolume.GetWaterSurface; the same class also
    /// runs the timed event.
    /// </summary>
    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface))]
    internal sealed class WhirlpoolSystem : IDisposable
    {
        private const float Duration = 120f;
        /// <summary>
        /// Horizontal reach of the ship currents, wider than the visible funnel.
        /// </summary>
        private const float CurrentRadius = 38f;
        private const float MinimumDepth = 4f;
        private const float SeabedClearance = 2.5f;
        /// <summary>
        /// Order in which placement distances are tried; scoring favours 62 m.
        /// </summary>
        private static readonly float[] PlacementDistances = { 62f, 45f, 82f, 32f, 104f };

        /// <summary>
        /// Rings on which the seabed is checked, out to WhirlpoolSurface.Radius.
        /// </summary>
        private static readonly float[] DepthSampleRadii = { 8f, 16f, 23f, 28f };
        /// <summary>
        /// The one running event that Postfix and ApplyForce act for; set on start and cleared by
        /// Stop.
        /// </summary>
        static WhirlpoolSystem current;
        readonly WhirlpoolSurface surface;
        readonly Action onStart;
        World world;
        Vector3 center;
        /// <summary>
        /// Time.time at start; every age is measured from it.
        /// </summary>
        float started;
        // Eased activation and decay over the timed event.
        float strength;

        /// <summary>
        /// Full funnel depth; the shown and physical depth is depth times strength.
        /// </summary>
        float depth;
        // One spin direction persists for the whole timed event.
        float spin;
        /// <summary>
        /// Set from IsSolo on each successful Draw; StartShared clears it, so shared events stay
        /// visual until the next check.
        /// </summary>
        bool physical;

        /// <summary>
        /// True only during DrawWater, so Postfix returns native heights while the surface samples
        /// them.
        /// </summary>
        bool samplingNativeWater;
        /// <summary>
        /// Registers the ocean_whirlpool console command; onStart runs when a start command finds a
        /// site.
        /// </summary>
        public WhirlpoolSystem(Shader shader,
            Action onStart)
        {
            surface = new WhirlpoolSurface(shader);
            this.onStart = onStart;
            new Terminal.ConsoleCommand("ocean_whirlpool",
                "[start|stop] - preview a whirlpool in open water.", RunCommand, false, false,
                false, false, false, false, () => new List<string> { "start", "stop" });
        }
        /// <summary>
        /// Stops and returns false if no event is running, the world changed, 120 s have passed,
        /// the player is over 260 m away horizontally, or the center is on no loaded tile.
        /// </summary>
        public bool Draw(World currentWorld, Player player)
        {
            float age = Time.time - started;
            if (world == null || world != currentWorld || age >= Duration ||
                HorizontalOffset(player.transform.position).sqrMagnitude >
                260f * 260f)
            {
                Stop();
                return false;
            }
            // A 5 s smooth ease-in times an 8 s ease-out: at age 2.5, Clamp01 gives .5 and
            // SmoothStep .5; at age 116, (120 - 116) / 8 is .5 and also gives .5.
            strength = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 5f)) *
                Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Duration - age) / 8f));
            samplingNativeWater = true;
            bool drawn;
            // The finally resets the flag even if drawing throws, so Postfix cannot stay disabled.
            try { drawn = surface.DrawWater(center, depth * strength, age, spin, strength); }
            finally { samplingNativeWater = false; }
            if (!drawn) { Stop(); return false; }
            physical = IsSolo();
            return true;
        }
        /// <summary>
        /// Full depth and spin sign for another instance's StartShared; age is not included and
        /// goes as StartShared's elapsed.
        /// </summary>
        internal void ExportState(out Vector3 position, out float funnelDepth,
            out int direction)
        {
            position = center;
            funnelDepth = depth;
            direction = spin < 0f ? -1 : 1;
        }
        /// <summary>
        /// Stops any running event, then backdates started by elapsed so age and ease match the
        /// sender; negative values clamp to 0.
        /// </summary>
        internal void StartShared(World currentWorld, Vector3 position,
            float funnelDepth, int direction, float elapsed)
        {
            Stop();
            center = position;
            depth = Mathf.Max(0f, funnelDepth);
            spin = direction < 0 ? -1f : 1f;
            started = Time.time - Mathf.Max(0f, elapsed);
            strength = 0f;
            physical = false;
            world = currentWorld;
            current = this;
        }
        // Currents only act on owned ships when playing alone.
        public void ApplyForce()
        {
            if (current != this || strength <= 0f || !IsSolo() || world != ZNet.World)
                return;
            foreach (IMonoUpdater updater in Ship.Instances)
                if (updater is Ship ship && ship && ship.IsOwner())
                {
                    Vector3 offset = HorizontalOffset(ship.transform.position);
                    float sqrDistance = offset.sqrMagnitude;
                    if (sqrDistance >= CurrentRadius * CurrentRadius ||
                        Mathf.Abs(ship.transform.position.y - center.y) > 16f)
                        continue;
                    var body = ship.GetComponent<Rigidbody>();
                    if (!body || body.isKinematic) continue;
                    float distance = Mathf.Sqrt(sqrDistance);
                    // Dividing by at least 2 shortens the direction inside 2 m instead of dividing
                    // by near zero.
                    Vector3 radialDirection = offset / Mathf.Max(2f, distance);
                    Vector3 tangent = new Vector3(-radialDirection.z, 0f, radialDirection.x);
                    float proximity = strength *
                        Mathf.SmoothStep(0f, 1f, 1f - distance / CurrentRadius);
                    Vector3 target = -radialDirection * (3f + 4f * proximity) +
                        tangent * (spin * (3f + 3f * proximity));
                    Vector3 velocity = body.linearVelocity; velocity.y = 0f;
                    // Acceleration is the velocity error times 1.65, capped at 12, then scaled by
                    // proximity; vertical motion is not steered.
                    body.AddForce(Vector3.ClampMagnitude((target - velocity) * 1.65f, 12f) *
                        proximity, ForceMode.Acceleration);
                }
        }

        void RunCommand(Terminal.ConsoleEventArgs args)
        {
            // Exactly one argument is read; anything else prints usage.
            string command = args.Length == 2 ? args[1].ToLowerInvariant() : "";
            if (command == "stop") { Stop(); args.Context.AddString("Whirlpool cleared."); return; }
            if (command != "start") { args.Context.AddString("Usage: ocean_whirlpool start|stop"); return; }
            Player player = Player.m_localPlayer;
            ZoneSystem zones = ZoneSystem.instance;
            WorldGenerator generator = WorldGenerator.instance;
            if (!ZNet.instance || ZNet.World == null || !player || !zones || generator == null ||
                player.IsDead() || player.IsTeleporting())
            {
                args.Context.AddString("Join a world to use ocean_whirlpool.");
                return;
            }
            Ship ship = Ship.GetLocalShip();
            // Placement is measured from the local ship if any, else the player; a near-vertical
            // forward falls back to world forward.
            Transform anchor = ship ? ship.transform : player.transform;
            Vector3 forward = anchor.forward; forward.y = 0f;
            forward = forward.sqrMagnitude > .01f ? forward.normalized : Vector3.forward;
            // Clears any running event before the probes below capture tiles.
            Stop();
            // Prefer the spot just ahead of the ship or player, then to either
            // side, as long as the water is deep enough for a funnel.
            List<(Vector3 point, float depth, float score, int side)> candidates =
                new List<(Vector3, float, float, int)>();
            foreach (float distance in PlacementDistances)
            {
                // Twelve rays alternating left and right of the heading.
                // Scoring below balances depth against nearness to the
                // preferred distance and heading.
                for (int step = 0; step < 12; ++step)
                {
                    // The side sequence is 0, 1, -1, 2, -2, … 6, which at 30° steps ends directly
                    // behind, taken once.
                    int side = ((step + 1) / 2) * (step % 2 == 0 ? -1 : 1);
                    // A positive side turns clockwise seen from above, reported as right.
                    Vector3 direction = Quaternion.Euler(0f, side * 30f, 0f) * forward;
                    Vector3 point = anchor.position + direction * distance;
                    // Candidates sit at sea level, so GetAvailableDepth measures water above the
                    // seabed.
                    point.y = zones.m_waterLevel;
                    float available = GetAvailableDepth(generator, point);
                    if (available < MinimumDepth) continue;
                    // Depth counts most, minus .045 per metre from 62 m and .38 per 30° step. With
                    // 12 m of water, 62 m ahead scores 12, while 45 m at side 1 scores 12 - .765 -
                    // .38 = 10.855.
                    float score = available -
                        Mathf.Abs(distance - 62f) * .045f -
                        Mathf.Abs(side) * .38f;
                    candidates.Add((point, available, score, side));
                }
            }
            candidates.Sort((first, second) => second.score.CompareTo(first.score));
            foreach (var candidate in candidates)
            {
                // A zero-depth probe: it succeeds only if the point lies on a loaded, deformable
                // tile. Failure clears what it captured; success leaves the tiles captured for
                // Draw.
                if (surface.DrawWater(candidate.point, 0f))
                {
                    onStart();
                    center = candidate.point;
                    depth = candidate.depth;
                    started = Time.time;
                    spin = UnityEngine.Random.value < .5f ? 1f : -1f;
                    world = ZNet.World;
                    current = this;
                    string bearing = candidate.side == 0 ? "ahead" :
                        Mathf.Abs(candidate.side) == 6 ? "behind" :
                        $"{Mathf.Abs(candidate.side) * 30} degrees {(candidate.side > 0 ? "right" : "left")}";
                    // center is already set, so this is the distance from the ship or player to
                    // the chosen site.
                    int distance = Mathf.RoundToInt(HorizontalOffset(anchor.position).magnitude);
                    string result = $"Whirlpool {distance} m {bearing}. Funnel depth: {depth:0.#} m.";
                    args.Context.AddString(IsSolo() ? result :
                        result + " Visual preview in multiplayer.");
                    return;
                }
            }
            args.Context.AddString(candidates.Count == 0 ?
                "Not enough open water within 104 m. Try farther from shore." :
                "Open water found, but its surface mesh is not loaded or could not be deformed.");
        }
        /// <summary>
        /// Gives the funnel depth the seabed allows, capped at 12, or 0 if under 4 m. The first cap
        /// is water depth at the center minus the 2.5 m clearance. Each ring point then limits
        /// depth to its clearance divided by the share of depth it needs.
        /// </summary>
        static float GetAvailableDepth(WorldGenerator generator, Vector3 center)
        {
            float available = Mathf.Min(WhirlpoolSurface.Depth,
                center.y - generator.GetHeight(center) - SeabedClearance);
            if (available < MinimumDepth) return 0f;
            foreach (float radius in DepthSampleRadii)
            {
                float edge = Mathf.Sin(radius / WhirlpoolSurface.Radius * Mathf.PI);
                // The bowl's share of depth at this radius plus the largest ripple, .19 × sin²,
                // matching Displacement.
                float required = WhirlpoolSurface.Depression(radius * radius, 1f) +
                    .19f * edge * edge;
                for (int step = 0; step < 12; ++step)
                {
                    float angle = step * (Mathf.PI * 2f / 12f);
                    Vector3 offset = new Vector3(Mathf.Cos(angle) * radius, 0f,
                        Mathf.Sin(angle) * radius);
                    float clearance = center.y - generator.GetHeight(center + offset) -
                        SeabedClearance;
                    // A ring point whose water cannot hold a 4 m funnel rejects the site.
                    // Otherwise depth is limited to what that point allows: at 8 m, required ≈ .83,
                    // so 9 m of water caps the depth near 10.9 m.
                    if (clearance < required * MinimumDepth || clearance < 0f) return 0f;
                    if (required > 0f) available = Mathf.Min(available, clearance / required);
                }
            }
            return available;
        }
        Vector3 HorizontalOffset(Vector3 position)
        {
            Vector3 offset = position - center;
            offset.y = 0f;
            return offset;
        }
        /// <summary>
        /// __0 is the sampled position. Heights already more than 8 m below the funnel's center
        /// level are left alone. Otherwise the result becomes base + (native - base) × weight -
        /// funnel, the same sum DrawWater writes into the mesh, so physics and visuals agree.
        /// </summary>
        static void Postfix(WaterVolume __instance,
            Vector3 __0, ref float __result)
        {
            var active = current;
            if (active != null && !active.samplingNativeWater && active.strength > 0f &&
                active.physical && __result > active.center.y - 8f &&
                active.surface.Contains(__instance.m_waterSurface))
            {
                Vector3 offset = active.HorizontalOffset(__0);
                float weight = WhirlpoolSurface.StockWaveWeight(offset.sqrMagnitude,
                    active.strength);
                float displacement = WhirlpoolSurface.Displacement(offset,
                    active.depth * active.strength, Time.time - active.started, active.spin);
                __result = Mathf.Lerp(WhirlpoolSurface.BaseLevel(__instance), __result, weight) - displacement;
            }
        }
        /// <summary>
        /// Alone means hosting as server with no peer connections.
        /// </summary>
        static bool IsSolo()
        {
            return ZNet.instance && ZNet.instance.IsServer() &&
                ZNet.instance.GetPeerConnections() == 0;
        }
        /// <summary>
        /// Does nothing when no event is running; otherwise releases the static link and every
        /// captured tile.
        /// </summary>
        public void Stop()
        {
            if (world == null) return;
            if (current == this) current = null;
            world = null;
            strength = 0f;
            surface.Clear();
        }
        /// <summary>
        /// Stops first so tiles are restored before the surface frees its resources.
        /// </summary>
        public void Dispose() { Stop(); surface.Dispose(); }
    }
}
