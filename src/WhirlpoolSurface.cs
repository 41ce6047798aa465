/*
 * Sinks the game's water surface meshes near a point into a spinning spiral funnel and draws foam
 * streaks on top. Each DrawWater call takes over nearby water renderers as Tiles. A tile's shared
 * mesh is swapped for a writable copy or a generated grid, and its global-wind shader flag is
 * switched off through a property block. Its vertices are then rewritten from the flat copy,
 * holding part of the stock wave plus the funnel. Tiles not reached in a call are restored and
 * dropped, and Clear restores all of them. The static height functions are shared with
 * WhirlpoolSystem's water-height patch so physics and visuals agree.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace OceanPhenomena
{
    sealed class WhirlpoolSurface : System.IDisposable
    {
        /// <summary>
        /// Per-renderer state: what Remove must put back (Source, OriginalProperties) and the
        /// replacement mesh with its undisplaced vertices (Flat) and a reused buffer of the same
        /// length (Displaced).
        /// </summary>
        sealed class Tile
        {
            public WaterVolume Volume;
            public MeshRenderer Renderer;
            public MaterialPropertyBlock OriginalProperties;
            /// <summary>
            /// XZ extent that PlaceFoam tests foam points against, refreshed on each DrawWater
            /// pass.
            /// </summary>
            public Bounds WorldBounds;
            public MeshFilter Filter;
            public Mesh Source;
            public Mesh Surface;
            /// <summary>
            /// Local-space vertices taken when the tile was made; each frame starts from these, so
            /// displacement never accumulates.
            /// </summary>
            public Vector3[] Flat;
            public Vector3[] Displaced;
            /// <summary>
            /// Cleared at the start of DrawWater and set for every tile still in range; unset tiles
            /// are restored afterwards.
            /// </summary>
            public bool Seen;
        }

        /// <summary>
        /// Horizontal reach in metres: Displacement is zero at or beyond it, and tiles whose
        /// nearest XZ point is farther away are skipped.
        /// </summary>
        internal const float Radius = 28f;
        /// <summary>
        /// Largest funnel depth; Create lowers each mesh's bounds by this much so culling keeps the
        /// sunken surface.
        /// </summary>
        internal const float Depth = 12f;
        static readonly int GlobalWind = Shader.PropertyToID("_UseGlobalWind");
        readonly GameObject foamObject;
        readonly Mesh foamMesh;
        readonly Material foamMaterial;
        readonly Texture2D foamTexture;
        readonly Dictionary<MeshRenderer, Tile> tiles = new Dictionary<MeshRenderer, Tile>();
        /// <summary>
        /// Scratch list so tiles can be removed after iterating the dictionary rather than during
        /// it.
        /// </summary>
        readonly List<MeshRenderer> removed = new List<MeshRenderer>();
        /// <summary>
        /// Reused block for writing the global-wind override without allocating.
        /// </summary>
        readonly MaterialPropertyBlock working = new MaterialPropertyBlock();
        /// <summary>
        /// Capacity for 150 streaks of 5 segments with 2 vertices each; indices are 150 × 4 joins ×
        /// 6.
        /// </summary>
        readonly List<Vector3> foamVertices = new List<Vector3>(150 * 10);
        readonly List<Vector2> foamUvs = new List<Vector2>(150 * 10);
        readonly List<Color32> foamColors = new List<Color32>(150 * 10);
        readonly List<int> foamIndices = new List<int>(150 * 24);

        public WhirlpoolSurface(Shader shader)
        {
            foamObject = new GameObject("PerfectOceanExperience Whirlpool foam")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            // Hidden and kept across scene loads; stays inactive until DrawFoam produces
            // triangles.
            Object.DontDestroyOnLoad(foamObject);
            foamObject.SetActive(false);
            foamMesh = new Mesh { name = "Whirlpool foam" };
            // Marked dynamic because DrawFoam rebuilds it every frame.
            foamMesh.MarkDynamic();
            foamTexture = WaterspoutVisual.CreateFoamTexture();
            // A render queue above the default transparent 3000 makes foam draw after ordinary
            // transparent geometry.
            foamMaterial = new Material(shader) { mainTexture = foamTexture, renderQueue = 3090 };
            foamObject.AddComponent<MeshFilter>().sharedMesh = foamMesh;
            MeshRenderer renderer = foamObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = foamMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Fraction of the stock wave to keep: 1 − strength out to a squared radius of 415.52,
        /// easing back to 1 at Radius. With strength 1 and radiusSquared 600, fade is about 0.50,
        /// SmoothStep about 0.50, so weight is about 0.50. Strength 0 always gives 1.
        /// </summary>
        public static float StockWaveWeight(float radiusSquared, float strength)
        {
            const float InnerSquared = 415.52f;
            const float OuterSquared = Radius * Radius;
            float fade = Mathf.InverseLerp(InnerSquared, OuterSquared, radiusSquared);
            return 1f - strength * (1f - Mathf.SmoothStep(0f, 1f, fade));
        }

        /// <summary>
        /// Funnel drop depth × (1 − d²/R²)⁴, zero at and beyond Radius. At 14 m (d² 196) the factor
        /// is 0.75⁴ ≈ 0.316, so depth 12 sinks 3.8 m.
        /// </summary>
        public static float Depression(float distanceSquared, float depth)
        {
            float fade = Mathf.Clamp01(1f - distanceSquared / (Radius * Radius));
            return depth * fade * fade * fade * fade;
        }

        /// <summary>
        /// Positive results are downward; callers subtract them from heights. Adds spiral ripples
        /// scaled by sin²(π·r/R), so they vanish at the centre and rim. Their peak is 0.16 × depth
        /// × 1.18. A spin of −1 mirrors the spiral, and age turns the arms over time.
        /// </summary>
        public static float Displacement(Vector3 offset, float depth, float age, float spin)
        {
            float distanceSquared = offset.x * offset.x + offset.z * offset.z;
            if (distanceSquared >= Radius * Radius)
            {
                return 0f;
            }
            float radial = Mathf.Sqrt(distanceSquared) / Radius;
            float angle = Mathf.Atan2(offset.z, offset.x) * spin;
            float edge = Mathf.Sin(radial * Mathf.PI);
            edge *= edge;
            float spiral = angle * 3f + radial * 11f - age * 1.9f;
            float modulation = radial * 19f + age * 2.9f;
            float ripple = Mathf.Sin(spiral) * (0.72f + 0.28f * Mathf.Cos(modulation));
            float filament = Mathf.Sin(spiral * 2f + modulation) * 0.18f;
            return Depression(distanceSquared, depth) + depth * 0.16f * edge * (ripple + filament);
        }

        /// <summary>
        /// Lets the height patch check whether a water volume's surface is currently one of these
        /// tiles.
        /// </summary>
        public bool Contains(MeshRenderer renderer) { return renderer && tiles.ContainsKey(renderer); }

        /// <summary>
        /// Returns true only when center lies inside some tile's XZ bounds. With the default
        /// strength 0 it adopts and shapes tiles but draws no foam, which lets callers use it as a
        /// placement probe.
        /// </summary>
        public bool DrawWater(Vector3 center, float depth, float age = 0f, float spin = 1f,
            float strength = 0f)
        {
            bool centered = false;
            foreach (Tile tile in tiles.Values)
            {
                tile.Seen = false;
            }

            foreach (WaterVolume volume in WaterVolume.Instances)
            {
                // Only active water volumes that use global wind are taken over, since the
                // override switches that wind off.
                if (!volume || !volume.isActiveAndEnabled ||
                    volume.GetLiquidType() != LiquidType.Water || !volume.m_useGlobalWind)
                {
                    continue;
                }
                MeshRenderer renderer = volume.m_waterSurface;
                MeshFilter filter = renderer ? renderer.GetComponent<MeshFilter>() : null;
                if (!filter || !filter.sharedMesh)
                {
                    continue;
                }

                Tile existing;
                tiles.TryGetValue(renderer, out existing);
                // When the filter still shows the tile's copy, bounds and grids are taken from the
                // stored original rather than the displaced mesh.
                Mesh source = existing != null && filter.sharedMesh == existing.Surface
                    ? existing.Source : filter.sharedMesh;
                if (source.subMeshCount == 0)
                {
                    continue;
                }
                Bounds geometry = GetGeometryBounds(source);
                Matrix4x4 localToWorld = filter.transform.localToWorldMatrix;
                Bounds bounds = WorldBounds(geometry, localToWorld);
                // XZ offset from center to the closest point of the tile's box, zero when center
                // is inside. Center x 10 against bounds 0..8 gives −2 on x.
                Vector2 nearest = new Vector2(
                    Mathf.Clamp(center.x, bounds.min.x, bounds.max.x) - center.x,
                    Mathf.Clamp(center.z, bounds.min.z, bounds.max.z) - center.z);
                if (nearest.sqrMagnitude >= Radius * Radius)
                {
                    continue;
                }

                // The filter's mesh was replaced elsewhere, so the old tile is dropped (Remove
                // leaves that mesh alone) and a new one is built from it.
                if (existing != null && filter.sharedMesh != existing.Surface)
                {
                    Remove(existing);
                    tiles.Remove(renderer);
                    existing = null;
                }
                if (existing == null)
                {
                    // Create refuses unsuitable tiles before touching the filter, so a skipped
                    // volume keeps its mesh.
                    existing = Create(filter, source, geometry, bounds);
                    if (existing == null)
                    {
                        continue;
                    }
                    existing.Volume = volume;
                    existing.Renderer = renderer;
                    // The renderer's own block is captured before the override so Remove can put
                    // it back.
                    existing.OriginalProperties = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(existing.OriginalProperties);
                    // Reading the current block first keeps every other property and changes only
                    // global wind.
                    renderer.GetPropertyBlock(working);
                    working.SetFloat(GlobalWind, 0f);
                    renderer.SetPropertyBlock(working);
                    tiles.Add(renderer, existing);
                }
                existing.Seen = true;
                existing.WorldBounds = bounds;
                centered |= nearest.x == 0f && nearest.y == 0f;

                // World down expressed in the filter's local space, scale included, so metre
                // displacements land correctly on scaled meshes.
                Vector3 down = filter.transform.InverseTransformVector(Vector3.down);
                float level = BaseLevel(volume);
                for (int i = 0; i < existing.Flat.Length; i++)
                {
                    Vector3 worldPoint = localToWorld.MultiplyPoint3x4(existing.Flat[i]);
                    Vector3 offset = worldPoint - center;
                    // The shader's wind wave is now off, so the mesh carries the weighted stock
                    // wave itself: with no funnel, each vertex rises by exactly the native wave
                    // height.
                    float nativeDisplacement = NativeWave(volume, worldPoint, level,
                        StockWaveWeight(offset.x * offset.x + offset.z * offset.z, strength));
                    existing.Displaced[i] = existing.Flat[i] + down
                        * (Displacement(offset, depth, age, spin) - nativeDisplacement);
                }
                existing.Surface.vertices = existing.Displaced;
                // Normals are rebuilt because the vertices moved.
                existing.Surface.RecalculateNormals();
            }

            removed.Clear();
            foreach (KeyValuePair<MeshRenderer, Tile> pair in tiles)
            {
                // Tiles whose renderer was destroyed or that fell out of range are restored.
                if (!pair.Key || !pair.Value.Seen)
                {
                    Remove(pair.Value);
                    removed.Add(pair.Key);
                }
            }
            foreach (MeshRenderer renderer in removed)
            {
                tiles.Remove(renderer);
            }
            // No tile covers the centre, so every tile is restored and the call reports failure.
            if (!centered)
            {
                Clear();
            }
            else
            {
                if (strength > 0f)
                {
                    DrawFoam(center, depth, age, spin, strength);
                }
                else
                {
                    foamObject.SetActive(false);
                }
            }
            return centered;
        }

        public static float BaseLevel(WaterVolume volume)
        {
            return volume.transform.position.y + volume.m_surfaceOffset;
        }

        /// <summary>
        /// !(weight &gt; 0) also skips NaN weights. Otherwise returns the stock wave height above
        /// the base level times weight.
        /// </summary>
        static float NativeWave(WaterVolume volume, Vector3 point, float level, float weight)
        {
            if (!(weight > 0f))
            {
                return 0f;
            }
            return (volume.GetWaterSurface(point, 1f) - level) * weight;
        }

        /// <summary>
        /// Union of all submesh bounds; the caller has already rejected meshes with no submeshes.
        /// </summary>
        internal static Bounds GetGeometryBounds(Mesh mesh)
        {
            Bounds bounds = mesh.GetSubMesh(0).bounds;
            for (int i = 1; i < mesh.subMeshCount; i++)
            {
                bounds.Encapsulate(mesh.GetSubMesh(i).bounds);
            }
            return bounds;
        }

        /// <summary>
        /// Transforms all eight corners so a rotated or scaled box is still fully enclosed by the
        /// axis-aligned world box.
        /// </summary>
        internal static Bounds WorldBounds(Bounds local, Matrix4x4 toWorld)
        {
            Bounds bounds = new Bounds(toWorld.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 point = new Vector3(
                    (i & 1) == 0 ? local.min.x : local.max.x,
                    (i & 2) == 0 ? local.min.y : local.max.y,
                    (i & 4) == 0 ? local.min.z : local.max.z);
                bounds.Encapsulate(toWorld.MultiplyPoint3x4(point));
            }
            return bounds;
        }

        /// <summary>
        /// Returns null unless the tile is flat (world height 0.1 m or less) and 4–128 m on both X
        /// and Z. A readable mesh with at least 0.85 vertices per m² is copied; otherwise a grid of
        /// about 1.25 m cells is built. For 64 × 64 m that means 3481.6 vertices are needed, else a
        /// 52 × 52-cell grid.
        /// </summary>
        static Tile Create(MeshFilter filter, Mesh source, Bounds geometry, Bounds bounds)
        {
            float width = bounds.size.x, depth = bounds.size.z;
            if (width < 4f || depth < 4f || width > 128f || depth > 128f ||
                bounds.size.y > 0.1f)
            {
                return null;
            }
            Mesh mesh;
            if (source.isReadable && source.vertexCount >= width * depth * 0.85f)
            {
                mesh = Object.Instantiate(source);
            }
            else
            {
                mesh = CreateGrid(bounds, filter.transform.worldToLocalMatrix,
                    Mathf.CeilToInt(width / 1.25f), Mathf.CeilToInt(depth / 1.25f));
            }
            mesh.name = "Whirlpool water tile";
            mesh.MarkDynamic();
            // Bounds include the source, its geometry and both corners lowered by Depth, so the
            // sunken surface is not culled.
            Bounds expanded = source.bounds;
            expanded.Encapsulate(geometry);
            Vector3 offset = filter.transform.InverseTransformVector(Vector3.down * Depth);
            expanded.Encapsulate(geometry.min + offset);
            expanded.Encapsulate(geometry.max + offset);
            mesh.bounds = expanded;
            // Flat is read from the new mesh before the filter takes it, and Displaced matches its
            // length.
            Vector3[] flat = mesh.vertices;
            filter.sharedMesh = mesh;
            return new Tile
            {
                Filter = filter,
                Source = source,
                Surface = mesh,
                Flat = flat,
                Displaced = new Vector3[flat.Length]
            };
        }

        /// <summary>
        /// Builds (columns+1) × (rows+1) vertices spanning the bounds' XZ at their centre height,
        /// converted to local space, with UVs 0..1 and two triangles per cell.
        /// </summary>
        internal static Mesh CreateGrid(Bounds bounds, Matrix4x4 toLocal, int columns, int rows)
        {
            int stride = columns + 1;
            Vector3[] vertices = new Vector3[stride * (rows + 1)];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[columns * rows * 6];
            int offset = 0;
            for (int row = 0; row <= rows; row++)
            {
                for (int column = 0; column <= columns; column++)
                {
                    float u = column / (float)columns;
                    float v = row / (float)rows;
                    int i = row * stride + column;
                    uvs[i] = new Vector2(u, v);
                    vertices[i] = toLocal.MultiplyPoint3x4(new Vector3(
                        Mathf.Lerp(bounds.min.x, bounds.max.x, u), bounds.center.y,
                        Mathf.Lerp(bounds.min.z, bounds.max.z, v)));
                    if (column != columns && row != rows)
                    {
                        triangles[offset++] = i;
                        triangles[offset++] = i + stride;
                        triangles[offset++] = i + 1;
                        triangles[offset++] = i + 1;
                        triangles[offset++] = i + stride;
                        triangles[offset++] = i + stride + 1;
                    }
                }
            }
            Mesh mesh = new Mesh { vertices = vertices, uv = uvs, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            return mesh;
        }
        /// <summary>
        /// Builds 150 foam streaks. Each one drifts inward from 0.82–0.99 × Radius to 0.08 × Radius
        /// over a hashed lifetime of 6.5–10.5 s, then wraps. Each is a 5-point strip placed on the
        /// tiles; the mesh is rebuilt from scratch every call.
        /// </summary>
        void DrawFoam(Vector3 center, float depth, float age, float spin, float strength)
        {
            foamVertices.Clear();
            foamUvs.Clear();
            foamColors.Clear();
            foamIndices.Clear();
            for (uint index = 0; index < 150u; index++)
            {
                float scale = OceanGlow.UnitHash(index ^ 0xA341316Cu);
                float lifetime = Mathf.Lerp(6.5f, 10.5f, scale);
                float life = Mathf.Repeat(age / lifetime + OceanGlow.UnitHash(index ^ 0xC8013EA4u), 1f);
                float startRadius = Mathf.Lerp(0.82f, 0.99f, OceanGlow.UnitHash(index ^ 0xAD90777Du));
                float radius = Radius * Mathf.Lerp(startRadius, 0.08f, life);
                float phaseOffset = (OceanGlow.UnitHash(index ^ 0x7E95761Eu) - 0.5f) * 0.84f;
                // Puts each streak where sin(spiral) in Displacement is −1, the ripple's highest
                // surface. index % 3 picks one of three arms 120° apart, and phaseOffset scatters
                // streaks by up to ±0.42 rad.
                float angle = spin * ((age * 1.9f - radius / Radius * 11f - Mathf.PI * 0.5f) / 3f
                    + (index % 3u) * (Mathf.PI * 2f / 3f) + phaseOffset);
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 flowTangent = new Vector3(-outward.z, 0f, outward.x) * spin;
                float inwardSpeed = Radius * (startRadius - 0.08f) / lifetime;
                float slopeScale = (1.9f + inwardSpeed * 11f / Radius) / 3f;
                // Tangential speed is radius × the angle's rate of change and inward speed is
                // inwardSpeed, so direction follows each streak's actual path.
                Vector3 direction = (flowTangent * (radius * slopeScale) - outward * inwardSpeed)
                    .normalized;
                Vector3 across = new Vector3(-direction.z, 0f, direction.x);
                // Width is the streak's length along its path, shrinking to 48% by the end of
                // life. Alpha rises and falls with sin(life·π).
                float width = Mathf.Lerp(0.95f, 3.7f, scale) * Mathf.Lerp(1f, 0.48f, life);
                float thickness = Mathf.Lerp(0.31f, 1.15f, OceanGlow.UnitHash(index ^ 0x9E3779B9u));
                float alpha = strength * Mathf.Sin(life * Mathf.PI)
                    * Mathf.Lerp(0.50f, 0.94f, scale);
                int previous = -1;
                for (int segment = 0; segment < 5; segment++)
                {
                    float segmentLife = segment * 0.25f;
                    // The five points sit at 0, 0.25 … 1 of the width and are centred on the
                    // streak position. Taper narrows the ends to 18% of thickness.
                    Vector3 segmentCenter = center + outward * radius + direction * ((segmentLife - 0.5f) * width);
                    float taper = Mathf.Max(0.18f, Mathf.Sin(segmentLife * Mathf.PI));
                    Vector3 left = segmentCenter - across * (thickness * taper * 0.5f);
                    Vector3 right = segmentCenter + across * (thickness * taper * 0.5f);
                    if (!PlaceFoam(ref left, center, depth, age, spin, strength)
                        || !PlaceFoam(ref right, center, depth, age, spin, strength))
                    {
                        // If either edge falls off every tile, the strip breaks here so no quad
                        // bridges the gap.
                        previous = -1;
                        continue;
                    }
                    int vertex = foamVertices.Count;
                    // Vertices are stored relative to center because the foam object is moved
                    // there below.
                    foamVertices.Add(left - center);
                    foamVertices.Add(right - center);
                    foamUvs.Add(new Vector2(segmentLife * 0.85f + scale, 0f));
                    foamUvs.Add(new Vector2(segmentLife * 0.85f + scale, 1f));
                    // Alpha follows sin along the strip, so both end pairs are fully transparent.
                    Color32 color = new Color(0.90f, 0.97f, 0.99f,
                        alpha * Mathf.Sin(segmentLife * Mathf.PI));
                    foamColors.Add(color);
                    foamColors.Add(color);
                    if (previous >= 0)
                    {
                        foamIndices.Add(previous);
                        foamIndices.Add(vertex + 1);
                        foamIndices.Add(vertex);
                        foamIndices.Add(previous);
                        foamIndices.Add(previous + 1);
                        foamIndices.Add(vertex + 1);
                    }
                    previous = vertex;
                }
            }
            foamMesh.Clear();
            foamMesh.SetVertices(foamVertices);
            foamMesh.SetUVs(0, foamUvs);
            foamMesh.SetColors(foamColors);
            foamMesh.SetTriangles(foamIndices, 0);
            foamObject.transform.position = center;
            // Hidden when nothing could be placed.
            foamObject.SetActive(foamIndices.Count != 0);
        }

        /// <summary>
        /// Uses the first tile whose XZ bounds hold the point and sets its height from that tile's
        /// level plus the weighted stock wave minus the funnel, matching the vertex formula in
        /// DrawWater. The 0.18 m lift keeps foam above the water. Returns false and leaves the
        /// point unchanged when no tile covers it.
        /// </summary>
        bool PlaceFoam(ref Vector3 point, Vector3 center, float depth, float age, float spin, float strength)
        {
            foreach (Tile tile in tiles.Values)
            {
                Bounds bounds = tile.WorldBounds;
                if (point.x < bounds.min.x || point.x > bounds.max.x ||
                    point.z < bounds.min.z || point.z > bounds.max.z)
                {
                    continue;
                }
                Vector3 offset = point - center;
                float weight = StockWaveWeight(offset.x * offset.x + offset.z * offset.z, strength);
                float native = NativeWave(tile.Volume, point, BaseLevel(tile.Volume), weight);
                point.y = bounds.center.y + native - Displacement(offset, depth, age,
                    spin) + 0.18f;
                return true;
            }
            return false;
        }

        static void Remove(Tile tile)
        {
            // Puts the source back only if the filter still holds our copy; a mesh set elsewhere
            // is left in place. The captured block is put back either way.
            if (tile.Filter && tile.Filter.sharedMesh == tile.Surface)
            {
                tile.Filter.sharedMesh = tile.Source;
            }
            if (tile.Renderer)
            {
                // An empty captured block clears the override with null rather than setting an
                // empty block.
                tile.Renderer.SetPropertyBlock(tile.OriginalProperties.isEmpty ? null
                    : tile.OriginalProperties);
            }
            // The tile owns its Surface mesh, so it is destroyed here.
            Object.Destroy(tile.Surface);
        }

        /// <summary>
        /// Restores every tile and hides the foam; also used when a whirlpool stops.
        /// </summary>
        public void Clear()
        {
            foreach (Tile tile in tiles.Values)
            {
                Remove(tile);
            }
            tiles.Clear();
            foamObject.SetActive(false);
        }

        public void Dispose()
        {
            // Owns the foam object, mesh, material and texture, which are destroyed after the
            // tiles are restored.
            Clear();
            Object.Destroy(foamObject);
            Object.Destroy(foamMesh);
            Object.Destroy(foamMaterial);
            Object.Destroy(foamTexture);
        }
    }
}
