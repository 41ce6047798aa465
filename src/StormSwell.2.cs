/*
 * Lifts ocean surface meshes near an observer into moving storm swells and makes water-level
 * queries match them. Each Draw replaces the shared mesh of every flat, tile-sized sea-level water
 * surface within range with a dynamic copy or generated grid and rewrites its vertices from
 * Height; tiles not reached in a call are restored and destroyed. The static active field points
 * at the last instance that drew, and the Harmony postfix on WaterVolume.GetWaterSurface adds the
 * same Height to patched tiles' results, so floating objects follow the visible waves. Clear
 * restores every mesh and detaches active.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OceanPhenomena
{
    [HarmonyPatch(typeof(WaterVolume), "GetWaterSurface")]
    sealed class StormSwell
    {
        /// <summary>
        /// Radius of influence in the horizontal plane; Height fades waves out between 105 and this
        /// distance.
        /// </summary>
        const float Range = 205;
        static StormSwell active;
        /// <summary>
        /// Original is restored on release, Rest holds the undisplaced vertices, and Points is a
        /// reused output buffer.
        /// </summary>
        sealed class Tile
        {
            public Mesh Original, Mesh;
            public Vector3[] Rest, Points;
            public bool Seen;
        }

        readonly Dictionary<MeshFilter, Tile> tiles = new Dictionary<MeshFilter, Tile>();
        readonly List<MeshFilter> unloaded = new List<MeshFilter>();
        Vector3 observer;
        Vector3 axis;
        Vector3 cross;
        float phase;
        float strength;
        float seaLevel;

        public void Draw(Vector3 center, Vector3 wind, double time, float level, float intensity)
        {
            active = this;
            observer = center;
            wind.y = 0;
            // Falls back to forward when the wind is nearly zero or vertical.
            axis = wind.sqrMagnitude > 0.01f ? wind.normalized : Vector3.forward;
            cross = new Vector3(-axis.z, 0, axis.x);
            // Wrapping the phase to one turn keeps the float small as the clock grows; whole turns
            // leave the sines in Height unchanged.
            phase = (float)(time * 0.34 % (Math.PI * 2));
            strength = intensity;
            seaLevel = level;
            // Tiles still unmarked after the loop are released below.
            foreach (Tile tile in tiles.Values) tile.Seen = false;
            foreach (WaterVolume volume in WaterVolume.Instances)
            {
                // Only enabled volumes using global wind whose surface lies within 1 unit of sea
                // level are shaped.
                if (!volume || !volume.isActiveAndEnabled || !volume.m_useGlobalWind || !volume.m_waterSurface ||
                    Mathf.Abs(volume.transform.position.y + volume.m_surfaceOffset - level) > 1f) continue;
                MeshFilter filter = volume.m_waterSurface.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) continue;
                tiles.TryGetValue(filter, out Tile tile);
                // Something else replaced the surface mesh, so the copy is dropped and rebuilt
                // from the new mesh.
                if (tile != null && filter.sharedMesh != tile.Mesh)
                {
                    Release(filter, tile);
                    tiles.Remove(filter);
                    tile = null;
                }
                Mesh source = tile != null ? tile.Original : filter.sharedMesh;
                if (!source || source.subMeshCount == 0) continue;
                Bounds sourceBounds = WhirlpoolSurface.GetGeometryBounds(source);
                Matrix4x4 localToWorld = filter.transform.localToWorldMatrix;
                Bounds world = WhirlpoolSurface.WorldBounds(sourceBounds, localToWorld);
                float dx = Mathf.Clamp(center.x, world.min.x, world.max.x) - center.x;
                float dz = Mathf.Clamp(center.z, world.min.z, world.max.z) - center.z;
                // Measures from the observer to the nearest point of the tile's bounds, so large
                // tiles partly in range still count.
                if (dx * dx + dz * dz >= Range * Range) continue;
                if (tile == null)
                {
                    // New tiles must be flat and 4 to 128 units on each side.
                    if (world.size.x < 4 || world.size.z < 4 ||
                        world.size.x > 128 || world.size.z > 128 ||
                        world.size.y > 0.1f) continue;
                    // Readable meshes are copied only if dense enough, for example a 64 × 64 tile
                    // needs at least 738 vertices; otherwise a grid with roughly 2-unit spacing
                    // replaces it.
                    Mesh copy = source.isReadable && source.vertexCount >= world.size.x * world.size.z * 0.18f
                        ? UnityEngine.Object.Instantiate(source)
                        : WhirlpoolSurface.CreateGrid(world, filter.transform.worldToLocalMatrix,
                            Mathf.CeilToInt(world.size.x / 2), Mathf.CeilToInt(world.size.z / 2));
                    copy.name = "Ocean storm swell";
                    copy.MarkDynamic();
                    // Bounds grow 7 units up and down so culling keeps displaced vertices, whose
                    // height peaks near 4.6 + 1.8 + 0.325 ≈ 6.7.
                    Bounds expanded = source.bounds;
                    Vector3 localLift = filter.transform.InverseTransformVector(Vector3.up * 7f);
                    expanded.Encapsulate(sourceBounds.min - localLift);
                    expanded.Encapsulate(sourceBounds.max + localLift);
                    copy.bounds = expanded;
                    Vector3[] rest = copy.vertices;
                    tile = new Tile { Original = source, Mesh = copy, Rest = rest, Points = new Vector3[rest.Length] };
                    tiles.Add(filter, tile);
                    filter.sharedMesh = copy;
                }
                tile.Seen = true;
                // World up converted to local space keeps the displacement vertical even under
                // rotated or scaled tiles.
                Vector3 up = filter.transform.InverseTransformVector(Vector3.up);
                for (int i = 0; i < tile.Rest.Length; i++)
                    tile.Points[i] = tile.Rest[i] + up * Height(localToWorld.MultiplyPoint3x4(tile.Rest[i]));
                tile.Mesh.vertices = tile.Points;
                tile.Mesh.RecalculateNormals();
            }
            unloaded.Clear();
            foreach (KeyValuePair<MeshFilter, Tile> item in tiles)
                if (!item.Key || !item.Value.Seen) { Release(item.Key, item.Value); unloaded.Add(item.Key); }
            foreach (MeshFilter filter in unloaded) tiles.Remove(filter);
        }

        float Height(Vector3 point)
        {
            float dx = point.x - observer.x;
            float dz = point.z - observer.z;
            // Full waves within 105 units, none beyond 205, smoothed in between by squared
            // distance.
            float envelope = 1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(105 * 105, Range * Range, dx * dx + dz * dz));
            if (envelope <= 0) return 0;
            float travelling = Vector3.Dot(point, axis);
            float crossing = Vector3.Dot(point, cross);
            float leadingSwell = Mathf.Sin(travelling * 0.091f + crossing * 0.018f - phase * 2f);
            float crossSea = Mathf.Sin(travelling * 0.136f - crossing * 0.073f - phase * 3f);
            // Adds a symmetric bump of ±0.325 that sharpens the leading swell's crests and
            // troughs.
            float nearBuildUp = 0.65f * (leadingSwell * leadingSwell - 0.5f);
            return strength * envelope * (4.6f * leadingSwell + 1.8f * crossSea + nearBuildUp);
        }

        /// <summary>
        /// __0 is the queried position; results more than 14 below sea level and surfaces without a
        /// patched tile keep their original value.
        /// </summary>
        static void Postfix(WaterVolume __instance, Vector3 __0, ref float __result)
        {
            StormSwell storm = active;
            if (storm == null || __result < storm.seaLevel - 14 || !__instance.m_waterSurface)
                return;
            MeshFilter filter = __instance.m_waterSurface.GetComponent<MeshFilter>();
            if (filter && storm.tiles.ContainsKey(filter)) __result += storm.Height(__0);
        }

        /// <summary>
        /// Restores the original only if the filter still shows this copy, but always destroys the
        /// copy.
        /// </summary>
        static void Release(MeshFilter filter, Tile tile)
        {
            if (filter && filter.sharedMesh == tile.Mesh) filter.sharedMesh = tile.Original;
            UnityEngine.Object.Destroy(tile.Mesh);
        }

        public void Clear()
        {
            if (active == this) active = null;
            foreach (KeyValuePair<MeshFilter, Tile> item in tiles) Release(item.Key, item.Value);
            tiles.Clear();
        }
    }
}
