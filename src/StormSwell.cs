/*
 * Raises storm swell on nearby ocean water. Draw, called each frame, swaps each in-range water
 * surface mesh for a per-tile copy or generated grid whose vertices Height displaces. It restores
 * the original meshes of tiles not seen that frame. The Harmony postfix on
 * WaterVolume.GetWaterSurface adds the same Height to the reported surface, so floating checks
 * match the visible waves. The static active field links the patch to the instance that drew last,
 * and Clear unlinks it and restores every mesh.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OceanPhenomena
{
  [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface))]
  internal sealed class StormSwell
  {
    /// <summary>
    /// Tiles whose nearest edge lies 205 m or more from the observer horizontally are skipped.
    /// Height fades out between 105 m (11025 squared) and this range.
    /// </summary>
    private const float Range = 205.0f;
    private const float NormalUpdateInterval = 1.0f / 30.0f;
    private static StormSwell active;
    private readonly Dictionary<MeshFilter, Tile> tiles = new Dictionary<MeshFilter, Tile>();
    private readonly List<MeshFilter> unloaded = new List<MeshFilter>();
    private Vector3 observer;
    private Vector3 axis;
    private Vector3 cross;
    private float phase;
    private float strength;
    private float seaLevel;

    public void Draw(Vector3 center, Vector3 wind, double time, float level, float intensity)
    {
      // The wind is flattened to the horizontal plane, with forward used when it is nearly zero.
      active = this; observer = center; wind.y = 0.0f;
      axis = wind.sqrMagnitude > 0.01f ? wind.normalized : Vector3.forward; cross = new Vector3(-axis.z, 0.0f, axis.x);
      // Wrapping phase to [0, 2π) keeps the sine inputs small as network time grows.
      phase = (float)(time * 0.34 % (System.Math.PI * 2.0));
      strength = intensity; seaLevel = level;
      foreach (Tile tile in tiles.Values) tile.Seen = false;
      foreach (WaterVolume volume in WaterVolume.Instances)
      {
        // Takes enabled global-wind volumes whose surface lies within 1 m of sea level.
        if (!volume || !volume.isActiveAndEnabled || !volume.m_useGlobalWind || !volume.m_waterSurface || Mathf.Abs(volume.transform.position.y + volume.m_surfaceOffset - level) > 1.0f) continue;
        MeshFilter filter = volume.m_waterSurface.GetComponent<MeshFilter>(); if (!filter || !filter.sharedMesh) continue;
        Tile tile;
        tiles.TryGetValue(filter, out tile);
        // When another mesh has replaced the tile's copy, the tile is released and rebuilt from
        // the current mesh.
        if (tile != null && filter.sharedMesh != tile.Mesh) { Release(filter, tile); tiles.Remove(filter); tile = null; }
        Mesh source = tile != null ? tile.Original : filter.sharedMesh; if (!source || source.subMeshCount == 0) continue;
        Bounds localBounds = tile != null ? tile.Geometry : WhirlpoolSurface.GetGeometryBounds(source);
        Matrix4x4 model = filter.transform.localToWorldMatrix; Bounds worldBounds = WhirlpoolSurface.WorldBounds(localBounds, model);
        float dx = Mathf.Clamp(center.x, worldBounds.min.x, worldBounds.max.x) - center.x;
        float dz = Mathf.Clamp(center.z, worldBounds.min.z, worldBounds.max.z) - center.z;
        if (dx * dx + dz * dz >= Range * Range) continue;
        if (tile == null)
        {
          // Only flat tiles 4 to 128 m wide get a swell mesh.
          if (worldBounds.size.x < 4.0f || worldBounds.size.z < 4.0f || worldBounds.size.x > 128.0f || worldBounds.size.z > 128.0f || worldBounds.size.y > 0.1f) continue;
          // Copies the source when it is readable and has at least 0.18 vertices per square metre.
          // Otherwise it builds a grid of about 2 m cells; a 64 × 64 m tile needs 738 vertices or
          // gets a 32 × 32 grid.
          Mesh mesh = source.isReadable && source.vertexCount >= worldBounds.size.x * worldBounds.size.z * 0.18f ? UnityEngine.Object.Instantiate(source) : WhirlpoolSurface.CreateGrid(worldBounds, filter.transform.worldToLocalMatrix, Mathf.CeilToInt(worldBounds.size.x / 2.0f), Mathf.CeilToInt(worldBounds.size.z / 2.0f));
          mesh.name = "Ocean storm swell"; mesh.MarkDynamic();
          Bounds meshBounds = source.bounds; Vector3 surfaceReach = filter.transform.InverseTransformVector(Vector3.up * 7.0f);
          // Bounds grow 7 m up and down so culling never clips the raised surface; the swell peaks
          // near 6.7 m.
          meshBounds.Encapsulate(localBounds.min - surfaceReach); meshBounds.Encapsulate(localBounds.max + surfaceReach);
          mesh.bounds = meshBounds;
          Vector3[] vertices = mesh.vertices; tile = new Tile { Original = source, Mesh = mesh, Rest = vertices, Points = new Vector3[vertices.Length], Geometry = localBounds };
          tiles.Add(filter, tile); filter.sharedMesh = mesh;
        }
        tile.Seen = true; Vector3 localUp = filter.transform.InverseTransformVector(Vector3.up);
        // Offsets along local up so the tile's scale and rotation carry over.
        for (int index = 0; index < tile.Rest.Length; index++) tile.Points[index] = tile.Rest[index] + localUp * Height(model.MultiplyPoint3x4(tile.Rest[index]));
        tile.Mesh.SetVertices(tile.Points, 0, tile.Points.Length, UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
        // Normals are recalculated at most 30 times a second per tile.
        if (Time.unscaledTime >= tile.NextNormalUpdate) { tile.Mesh.RecalculateNormals(); tile.NextNormalUpdate = Time.unscaledTime + NormalUpdateInterval; }
      }
      // Removal waits until enumeration ends, since the dictionary cannot change while it is read.
      // Destroyed filters are released too.
      unloaded.Clear();
      foreach (KeyValuePair<MeshFilter, Tile> entry in tiles)
        if (!entry.Key || !entry.Value.Seen) { Release(entry.Key, entry.Value); unloaded.Add(entry.Key); }
      foreach (MeshFilter filter in unloaded) tiles.Remove(filter);
    }

    private float Height(Vector3 point)
    {
      float gx = point.x - observer.x, gz = point.z - observer.z;
      float falloff = 1.0f - Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(11025.0f, Range * Range, gx * gx + gz * gz));
      if (falloff <= 0.0f) return 0.0f;
      float q = Vector3.Dot(point, axis), t = Vector3.Dot(point, cross);
      float waveA = Mathf.Sin(q * 0.091f + t * 0.018f - phase * 2.0f), waveB = Mathf.Sin(q * 0.136f - t * 0.073f - phase * 3.0f);
      // At strength 1 the peak is 4.6 + 1.8 + 0.65 × 0.5 = 6.725 m.
      return strength * falloff * (4.6f * waveA + 1.8f * waveB + 0.65f * (waveA * waveA - 0.5f));
    }

    private static void Postfix(WaterVolume __instance, Vector3 __0, ref float __result)
    {
      // Skips results more than 14 m below sea level, and volumes whose surface is not a managed
      // tile.
      StormSwell current = active; if (current == null || __result < current.seaLevel - 14.0f || !__instance.m_waterSurface) return;
      MeshFilter filter = __instance.m_waterSurface.GetComponent<MeshFilter>(); if (filter && current.tiles.ContainsKey(filter)) __result += current.Height(__0);
    }

    private static void Release(MeshFilter filter, Tile tile)
    {
      // The original mesh is restored only if the filter still shows this tile's copy.
      if (filter && filter.sharedMesh == tile.Mesh) filter.sharedMesh = tile.Original;
      UnityEngine.Object.Destroy(tile.Mesh);
    }

    public void Clear()
    {
      if (active == this) active = null;
      foreach (KeyValuePair<MeshFilter, Tile> entry in tiles) Release(entry.Key, entry.Value); tiles.Clear();
    }

    private sealed class Tile
    {
      public Mesh Original, Mesh;
      public Vector3[] Rest, Points;
      public Bounds Geometry;
      public float NextNormalUpdate;
      public bool Seen;
    }
  }
}
