/*
 * Draws, on each Draw call, one dynamic mesh of glowing spark quads around a point on the sea,
 * moves four point lights and tints nearby water materials. Draw stores the camera and centre. It
 * clears the shared vertex, uv, colour and index lists. The tint, wave-cell, plankton-light and
 * wake passes then append quads through AddQuad, and the lists are uploaded to the mesh in one
 * step. PlaceOnWater snaps every point to the sampled surface, and RangeFade dims points toward
 * the lens edge. Clear and Dispose hide the root and restore the water tint.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace OceanPhenomena;

/// <summary>Bounded billboard lens for living bioluminescence above and below water.</summary>
internal sealed class OceanGlow : System.IDisposable
{
  /// <summary>
  /// Points fade over the last 9 units before Radius 34. CellRange 7 around the centre cell of size
  /// 5 spans 15 by 15 cells, which reaches at least 35 units each way and so covers the whole lens.
  /// </summary>
  private const float Radius = 34f, CellSize = 5f;
  private const int CellRange = 7;
  private const float MaxSparkHeight = 7f;
  private const int PlanktonLightCount = 4;
  private static readonly Color SparkColor = new(0.55f, 0.83f, 1f);
  private static readonly Color SubmergedSparkColor = new(0.12f, 0.43f, 0.72f);

  private readonly GameObject root;
  private readonly Mesh mesh;
  private readonly Material material;
  private readonly Texture2D texture;
  /// <summary>
  /// Capacities are only starting sizes in the 4:6 vertex-to-index ratio of a quad. The lists are
  /// cleared and refilled on every Draw.
  /// </summary>
  private readonly List<Vector3> vertices = new(3600 * 2);
  private readonly List<Vector2> uvs = new(3600 * 2);
  private readonly List<Color32> colors = new(3600 * 2);
  private readonly List<int> indices = new(5400 * 2);
  private readonly Light[] planktonLights = new Light[PlanktonLightCount];
  /// <summary>
  /// Both helpers are owned here and are cleared together with this object.
  /// </summary>
  private readonly AzureWaterTint waterTint = new();
  private readonly AzureWake wake = new();
  /// <summary>
  /// Set at the start of Draw and read by every pass. hasCamera gates all submerged sparks.
  /// </summary>
  private Vector3 cameraPosition;
  private bool hasCamera;
  private Vector3 sparkUp, sparkRight;
  /// <summary>
  /// Passed by ref to Floating.GetWaterLevel on every placement and reset to null by Clear.
  /// </summary>
  private WaterVolume? water;
  private Vector3 center;
  private float seaLevel;

  public OceanGlow(Shader shader)
  {
    // The root is hidden from the hierarchy and kept across scene loads. It stays inactive until a
    // Draw produces vertices.
    root = new("PerfectOceanExperience - Azure Breeze") { hideFlags = HideFlags.HideAndDontSave };
    Object.DontDestroyOnLoad(root);
    root.SetActive(false);

    // The spark sprite's alpha is (1 - r²)³, clamped at 0. For example, r = 0.5 gives 0.75³ ≈
    // 0.42, or about 107 of 255, and r ≥ 1, including the corners, is fully transparent.
    texture = new(32, 32, TextureFormat.RGBA32, mipChain: false) { wrapMode = TextureWrapMode.Clamp };
    Color32[] pixels = new Color32[32 * 32];
    for (int y = 0; y < 32; y++)
    {
      for (int x = 0; x < 32; x++)
      {
        // Maps pixel indices to roughly -1..1, centred between pixels 15 and 16.
        float fx = (x - 15.5f) / 15.5f, fy = (y - 15.5f) / 15.5f;
        float alpha = Mathf.Clamp01(1f - fx * fx - fy * fy);
        pixels[y * 32 + x] = new(255, 255, 255, (byte)(255 * alpha * alpha * alpha));
      }
    }
    texture.SetPixels32(pixels);
    // Drops the CPU copy, so the pixels cannot be read back afterwards.
    texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
    // Queue 3100 renders after Unity's default transparent queue of 3000.
    material = new(shader) { mainTexture = texture, renderQueue = 3100, enableInstancing = false };

    mesh = new() { name = "Bioluminescent water" };
    // The mesh is rebuilt on every Draw.
    mesh.MarkDynamic();
    root.AddComponent<MeshFilter>().sharedMesh = mesh;
    MeshRenderer renderer = root.AddComponent<MeshRenderer>();
    renderer.sharedMaterial = material;
    renderer.shadowCastingMode = ShadowCastingMode.Off;
    renderer.receiveShadows = false;
    renderer.lightProbeUsage = LightProbeUsage.Off;
    renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;

    // The lights are children of root, so they are hidden together with the mesh when root is
    // deactivated.
    for (int i = 0; i < planktonLights.Length; i++)
    {
      GameObject lamp = new("Submerged plankton light");
      lamp.transform.SetParent(root.transform, false);
      Light light = lamp.AddComponent<Light>();
      light.type = LightType.Point;
      light.range = 8f;
      light.shadows = LightShadows.None;
      planktonLights[i] = light;
    }
  }

  public void Draw(Vector3 origin, Ship? ship, float waterLevel, Color tint, float intensity)
  {
    // Root sits at the centre, and AddQuad subtracts the same centre, so vertices stay small local
    // offsets.
    center = new(origin.x, waterLevel, origin.z);
    seaLevel = waterLevel;
    root.transform.position = center;
    Camera? camera = Camera.main;
    hasCamera = camera;
    cameraPosition = camera ? camera.transform.position : origin;
    // Without a camera, billboards face fixed world axes, and hasCamera = false skips all
    // submerged sparks.
    sparkUp = camera ? camera.transform.up : Vector3.forward;
    sparkRight = camera ? camera.transform.right : Vector3.right;

    float now = Time.time;
    vertices.Clear();
    uvs.Clear();
    colors.Clear();
    indices.Clear();
    waterTint.Draw(tint, intensity);
    DrawWaves(tint, intensity, now);
    DrawPlanktonLights(tint, intensity, now);
    DrawWake(ship, tint, intensity, now);

    // Clearing first keeps old triangle indices from pointing past the new, possibly shorter
    // vertex list. An empty frame deactivates root, which also hides the lights.
    mesh.Clear();
    if (vertices.Count > 0)
    {
      mesh.SetVertices(vertices);
      mesh.SetUVs(0, uvs);
      mesh.SetColors(colors);
      mesh.SetTriangles(indices, 0);
    }
    root.SetActive(vertices.Count > 0);
  }

  private void DrawWaves(Color tint, float intensity, float now)
  {
    // Each cell is keyed by its integer coordinates, so its jittered point and phase are the same
    // every frame. Only the small 0.25-unit sine and cosine loop moves it.
    int centerX = Mathf.FloorToInt(center.x / CellSize), centerZ = Mathf.FloorToInt(center.z / CellSize);
    for (int z = centerZ - CellRange; z <= centerZ + CellRange; z++)
    {
      for (int x = centerX - CellRange; x <= centerX + CellRange; x++)
      {
        // Unchecked multiplication lets negative cell indices wrap into the key without overflow
        // errors.
        uint key = unchecked((uint)x * 0x9E3779B9u ^ (uint)z * 0x85EBCA6Bu);
        float phase = UnitHash(key ^ 0xC2B2AE35u);
        Vector3 point = new((x + UnitHash(key)) * CellSize + 0.25f * Mathf.Sin(now * 0.7f + phase * 10f),
          seaLevel, (z + UnitHash(key ^ 0x27D4EB2Fu)) * CellSize + 0.25f * Mathf.Cos(now * 0.6f + phase * 10f));
        float fade = RangeFade(point);
        if (fade <= 0f || !PlaceOnWater(ref point)) continue;
        // Only cells whose key has a nonzero low two bits get a crest, which is about three of
        // every four cells.
        if ((key & 3u) != 0) DrawCrest(point, phase, tint, fade * intensity, now);
        DrawAirborneSparks(point, key, fade * intensity, now);
        DrawWaterColumn(point, key, fade * intensity, now);
      }
    }
  }

  // Samples both surface axes so interactive ripples direct the crest without changing seabed depth.
  private void DrawCrest(Vector3 point, float phase, Color tint, float intensity, float now)
  {
    const float Offset = 0.7f;
    Vector3 west = point + Vector3.left * Offset, east = point + Vector3.right * Offset;
    Vector3 south = point + Vector3.forward * Offset, north = point + Vector3.back * Offset;
    if (!PlaceOnWater(ref west) || !PlaceOnWater(ref east) || !PlaceOnWater(ref south) || !PlaceOnWater(ref north)) return;
    // Positive when the point stands above the average of its four neighbours 0.7 units away, that
    // is, on a local peak.
    float disturbance = point.y - (west.y + east.y + south.y + north.y) * 0.25f;
    // The crest fades in between a rise of 0.006 and 0.15. For example, 0.078 gives InverseLerp
    // 0.5, and SmoothStep keeps it at 0.5.
    float activity = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.006f, 0.15f, disturbance));
    if (activity <= 0f) return;

    Vector3 rippleGradient = new(east.y - west.y, 0f, south.y - north.y);
    // A slope below 0.05 across the 1.4-unit span (squared 0.0025) gives no usable heading, so
    // forward is used.
    Vector3 direction = rippleGradient.sqrMagnitude > 0.0025f ? rippleGradient.normalized : Vector3.forward;
    Vector3 side = Vector3.Cross(Vector3.up, direction);
    // y is set after side is computed, so side stays horizontal while the crest tilts with the
    // slope.
    direction.y = rippleGradient.magnitude / 1.4f;
    point.y += 0.06f;
    float flicker = 0.62f + 0.38f * Mathf.Sin(now * (1.3f + phase) + phase * 14f);
    AddQuad(point, side * (0.65f + 1.3f * phase), direction * (0.12f + 0.24f * phase),
      Color.Lerp(tint, SparkColor, 0.37f), intensity * activity * flicker * 0.29f);
  }

  private void DrawWake(Ship? ship, Color tint, float intensity, float now)
  {
    // Wake advances its own spark list before it is read here.
    wake.Update(ship, now);
    Color wakeColor = Color.Lerp(tint, SparkColor, 0.4f);
    foreach (AzureWake.Spark spark in wake.Sparks)
    {
      float age = now - spark.Born;
      float life = age / spark.Lifetime;
      // Drift slows with age. After 10 s, the spark has moved 10 / 1.75 ≈ 5.7 times its drift
      // vector instead of 10.
      Vector3 point = spark.Origin + spark.Drift * (age / (1f + 0.075f * age));
      float fade = RangeFade(point);
      if (fade <= 0f || !PlaceOnWater(ref point)) continue;
      // Fades in over the first 1/6 s. The squared dim then fades the spark out toward the end of
      // its lifetime.
      float appear = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age * 6f));
      float dim = 1f - life;
      float breath = 0.7f + 0.3f * Mathf.Sin(now * 6.1f + 23f * spark.Phase);
      float opacity = fade * intensity * spark.Brightness * appear * dim * dim * breath;
      float radius = spark.Size * (1f + 0.75f * life);
      // A streak stretched along the drift, 3.1 times longer than wide, that grows 75% wider over
      // its life.
      AddQuad(point, spark.Drift.normalized, radius * 3.1f, radius, wakeColor, opacity * 0.82f);
      // Only sparks with Phase above 0.73 get an extra billboard. It is lifted by up to 0.3 at
      // mid-life.
      if (spark.Phase > 0.73f)
      {
        point.y += 0.08f + 0.22f * Mathf.Sin(life * Mathf.PI);
        AddQuad(point, sparkUp * radius, sparkRight * radius, wakeColor, opacity * 0.93f);
      }
    }
  }

  private void DrawWaterColumn(Vector3 point, uint cellKey, float intensity, float now)
  {
    if (!hasCamera) return;
    // Seabed height comes from a loaded heightmap and otherwise from the world generator. With
    // neither, nothing is drawn.
    if (!Heightmap.GetHeight(point, out float seabed))
    {
      WorldGenerator? generator = WorldGenerator.instance;
      if (generator is null) return;
      seabed = generator.GetHeight(point);
    }
    // Water shallower than 1.5 units gets no column.
    if (point.y - seabed < 1.5f) return;

    for (int layer = 2; layer >= 0; layer--)
    {
      uint key = cellKey ^ unchecked((uint)(layer + 1) * 0xC2B2AE35u);
      float phase = UnitHash(key);
      float cycle = now * (0.36f + 0.4f * phase) + phase * 22f;
      float ascent = 0.5f + 0.5f * Mathf.Sin(cycle);
      // Each layer orbits independently, but the horizontal motion stays local to the visible lens.
      Vector3 columnPoint = point + new Vector3(
        3.4f * (UnitHash(key ^ 0x27D4EB2Fu) - 0.5f) + 0.8f * Mathf.Sin(cycle),
        0f,
        3.4f * (UnitHash(key ^ 0x85EBCA6Bu) - 0.5f) + 0.8f * Mathf.Cos(cycle));
      if (!PlaceOnWater(ref columnPoint)) continue;
      float surfaceHeight = columnPoint.y;
      float seaDepth = surfaceHeight - seabed;
      // Layer 0 sits at 6–16% of depth and is capped at 4, layer 1 at 32–54% and capped at 23, and
      // layer 2 just above the seabed. With a depth of 20, phase 0.5 and ascent 0.5, this gives
      // about 2.3, 8.7 and 18.7 below the surface.
      float depthFraction = layer == 0 ? 0.06f + 0.1f * phase : 0.32f + 0.22f * phase;
      float sparkDepth = layer == 2 ? seaDepth - (0.45f + 1.1f * phase + 0.6f * ascent)
        : Mathf.Min(seaDepth * depthFraction + 0.22f * ascent, layer == 0 ? 4f : 23f);
      // Sparks shallower than 0.22 would sit in the surface itself and are skipped.
      if (sparkDepth < 0.22f) continue;
      columnPoint.y -= sparkDepth;
      // Size grows 1.2% per unit of depth, up to depth 60 (×1.72).
      float size = (0.075f + 0.1f * phase) * (1f + Mathf.Min(sparkDepth, 60f) * 0.012f);
      float flicker = 0.5f + 0.5f * Mathf.Sin(cycle * 1.45f);
      // Deeper layers lean further toward the submerged colour: 25%, 55% and 85%.
      Color layerColor = Color.Lerp(SparkColor, SubmergedSparkColor, 0.25f + 0.3f * layer);
      // Clarity is 1.0 at the surface and about 0.66 at depth 10, and it never falls below 0.26.
      float clarity = 0.26f + 0.74f / (1f + 0.085f * sparkDepth);
      float opacity = intensity * clarity * (0.4f + 0.49f * flicker);
      DrawSubmergedSpark(columnPoint, surfaceHeight, layerColor, size, opacity);
    }
  }

  private void DrawAirborneSparks(Vector3 point, uint cellKey, float intensity, float now)
  {
    // Three sparks per cell, one for each third of the 0.3–7 height band.
    for (uint offset = 0; offset < 3; offset++)
    {
      uint key = cellKey ^ (offset + 1) * 0x9E3779B9;
      float phase = UnitHash(key);
      float cycle = now * (0.6f + 0.45f * phase) + phase * 19f;
      float flicker = 0.5f + 0.5f * Mathf.Sin(cycle);
      // The offset picks the band, and phase and flicker move the spark within it. Offset 0 with
      // phase 0 and flicker 0 gives about 0.43, and offset 2 with phase 1 and flicker 1 gives
      // exactly 7.
      float altitude = 0.3f + (MaxSparkHeight - 0.3f) * ((float)offset + 0.06f + 0.68f * phase + 0.26f * flicker) / 3f;
      Vector3 sparkPoint = point + new Vector3(3.5f * (UnitHash(key ^ 0x27D4EB2Fu) - 0.5f) + 0.9f * Mathf.Cos(cycle), altitude,
        3.5f * (UnitHash(key ^ 0x85EBCA6Bu) - 0.5f) + 0.9f * Mathf.Sin(cycle));
      float size = 0.03f + 0.07f * phase;
      float breath = 0.5f + 0.5f * Mathf.Sin(cycle * 2.1f);
      AddQuad(sparkPoint, sparkUp * size, sparkRight * size, SparkColor,
        intensity * (0.08f + 0.56f * breath * breath));
    }
  }

  /// <summary>Keeps the live point lights local and matches them to the visible submerged spark trails.</summary>
  private void DrawPlanktonLights(Color tint, float intensity, float now)
  {
    for (int i = 0; i < planktonLights.Length; i++)
    {
      Light light = planktonLights[i];
      // The four lights start 90° apart and wobble by ±0.28 rad on a radius of 4.6–6.4 around the
      // centre.
      float phase = i * Mathf.PI * 0.5f;
      float azimuth = phase + 0.28f * Mathf.Sin(now * 0.31f + phase);
      float radius = 5.5f + 0.9f * Mathf.Sin(now * 0.43f + phase);
      Vector3 lampPoint = center + new Vector3(Mathf.Cos(azimuth) * radius, 0f, Mathf.Sin(azimuth) * radius);
      // A light whose spot fails placement is switched off rather than left at a stale position.
      bool visible = PlaceOnWater(ref lampPoint);
      light.enabled = visible;
      if (!visible) continue;
      float surfaceHeight = lampPoint.y;
      float pulse = 0.5f + 0.5f * Mathf.Sin(now * 1.25f + phase);
      // The light hangs 2.25–3.05 units below the local surface.
      lampPoint.y -= 2.25f + 0.8f * pulse;
      Color lampColor = Color.Lerp(tint, SparkColor, 0.6f);
      light.transform.position = lampPoint;
      light.color = lampColor;
      // The base intensity is capped at 1.5 before the 1.2–1.8 pulse is applied.
      light.intensity = Mathf.Min(intensity, 1.5f) * (1.2f + 0.6f * pulse);
      DrawSubmergedSpark(lampPoint, surfaceHeight, lampColor, 0.2f, intensity * (0.45f + 0.34f * pulse));
    }
  }

  // A three-pass surface projection reaches the actual meniscus from below without discarding the submerged spark.
  private void DrawSubmergedSpark(Vector3 point, float surfaceHeight, Color tint, float size, float opacity)
  {
    if (!hasCamera) return;
    float depth = surfaceHeight - point.y;
    Vector3 target = point;
    target.y = surfaceHeight - depth * 0.75f; // refract the camera ray: apparent depth is shallower than true depth
    Vector3 ray = target - cameraPosition;
    // Only a camera looking down at the apparent point, that is, one above the water, can see the
    // spark through the surface.
    if (ray.y >= -0.01f) return;

    float aimHeight = surfaceHeight;
    Vector3 surfacePoint = point;
    float parameter = 0f;
    for (int i = 0; i < 3; i++)
    {
      // Intersects the camera ray with the current aim height, resamples the wave there and
      // repeats. For example, with the camera at y 10, the surface at 0 and the target at -3, the
      // parameter is 10/13 ≈ 0.77.
      parameter = (aimHeight - cameraPosition.y) / ray.y;
      // The crossing must lie between the camera and the target and not right at the camera.
      // Otherwise the spark is dropped.
      if (parameter <= 0.015f || parameter >= 1f) return;
      surfacePoint = cameraPosition + ray * parameter;
      if (!PlaceOnWater(ref surfacePoint)) return;
      aimHeight = surfacePoint.y;
    }

    // Size shrinks with the fraction of the ray that lies above the surface.
    float disc = size * parameter;
    surfacePoint.y += 0.14f + disc; // lift the spark just above the ocean mesh
    float rayDistance = ray.magnitude;
    // Opacity fades by up to 48% for ray lengths between 38 and 125.
    opacity *= 1f - Mathf.InverseLerp(38f, 125f, rayDistance) * 0.48f;
    // A wide, faint halo at 2.4 times the size and 33% opacity is drawn under the brighter core.
    AddQuad(surfacePoint, sparkUp * (disc * 2.4f), sparkRight * (disc * 2.4f), tint, opacity * 0.33f);
    AddQuad(surfacePoint, sparkUp * disc, sparkRight * disc, Color.Lerp(tint, SparkColor, 0.4f), opacity);
  }

  private float RangeFade(Vector3 point)
  {
    Vector3 delta = point - center;
    // Uses horizontal distance only. Full strength is inside 25 units, zero at 34, and 29.5 gives
    // 0.5.
    return Mathf.Clamp01((Radius - Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z)) / 9f);
  }

  private bool PlaceOnWater(ref Vector3 point)
  {
    // y is reset to sea level before sampling, so callers must apply vertical offsets after
    // placement.
    point.y = seaLevel;
    float waterLevel = Floating.GetWaterLevel(point, ref water);
    // Any sample more than 20 units below sea level is rejected.
    if (waterLevel < seaLevel - 20f) return false;
    point.y = waterLevel + 0.1f;
    return true;
  }

  private void AddQuad(Vector3 point, Vector3 direction, float halfLength, float halfWidth, Color tint, float opacity)
  {
    Vector3 along = direction * halfLength;
    // The width axis is the horizontal perpendicular of direction. For example, (1,0,0) gives
    // (0,0,-1).
    Vector3 across = new Vector3(direction.z, 0f, -direction.x) * halfWidth;
    AddQuad(point, along, across, tint, opacity);
  }

  private void AddQuad(Vector3 point, Vector3 length, Vector3 width, Color tint, float opacity)
  {
    // Converts to root-local space because root is positioned at the centre.
    point -= center;
    int start = vertices.Count;
    vertices.Add(point - length - width); vertices.Add(point - length + width);
    vertices.Add(point + length + width); vertices.Add(point + length - width);
    uvs.Add(new(0f, 0f)); uvs.Add(new(1f, 0f)); uvs.Add(new(1f, 1f)); uvs.Add(new(0f, 1f));
    // Opacity goes only into alpha and is clamped to 0..1 before the Color32 conversion.
    tint.a = Mathf.Clamp01(opacity);
    Color32 color = tint;
    for (int i = 0; i < 4; i++) colors.Add(color);
    indices.Add(start); indices.Add(start + 2); indices.Add(start + 1);
    indices.Add(start); indices.Add(start + 3); indices.Add(start + 2);
  }

  internal static uint Hash(uint value)
  {
    // Integer bit mixer. Shifts and multiplies spread every input bit across the output.
    value ^= value >> 16; value *= 0x7FEB352Du;
    value ^= value >> 15; value *= 0x846CA68Bu;
    return value ^ (value >> 16);
  }

  /// <summary>
  /// Keeps the top 24 bits, which a float holds exactly, so the result lies in [0, 1) and never
  /// reaches 1.
  /// </summary>
  internal static float UnitHash(uint value) => (Hash(value) >> 8) * (1f / 16777216f);

  public void Clear()
  {
    root.SetActive(false);
    // Forgets the cached water volume so the next sampling starts fresh.
    water = null;
    waterTint.Clear();
    wake.Clear();
  }

  public void Dispose()
  {
    // Clear runs first so tinted water materials are restored before the objects are destroyed.
    Clear();
    Object.Destroy(root);
    Object.Destroy(mesh);
    Object.Destroy(material);
    Object.Destroy(texture);
  }
}

/// <summary>Shader tint for the visible ocean water surfaces, restored when a surface leaves view.</summary>
internal sealed class AzureWaterTint
{
  /// <summary>
  /// The tint is only applied to materials that expose all four of these colours.
  /// </summary>
  private static readonly int Surface = Shader.PropertyToID("_SurfaceColor");
  private static readonly int Top = Shader.PropertyToID("_ColorTop");
  private static readonly int Shallow = Shader.PropertyToID("_ColorBottomShallow");
  private static readonly int Deep = Shader.PropertyToID("_ColorBottom");
  private sealed class WaterTile
  {
    public Material? Material;
    public Color Surface, Top, Shallow, Deep;
    /// <summary>
    /// Stamped with updateCount on each pass. Tiles whose stamp lags behind were not seen and get
    /// restored.
    /// </summary>
    public int LastSeen;
    /// <summary>
    /// The renderer's own overrides from before tinting, reapplied on restore.
    /// </summary>
    public readonly MaterialPropertyBlock Original = new();
  }
  private readonly Dictionary<MeshRenderer, WaterTile> tiles = new();
  private readonly List<MeshRenderer> removed = new();
  private readonly MaterialPropertyBlock working = new();
  private float nextUpdate;
  private int updateCount;

  public void Draw(Color tint, float intensity)
  {
    // Throttled to every 0.12 s of unscaled time. Clear resets nextUpdate so the next call applies
    // at once.
    if (Time.unscaledTime < nextUpdate) return;
    nextUpdate = Time.unscaledTime + 0.12f;
    updateCount++;
    // Intensity 1 blends surface and top by 0.82, shallow by about 0.62 and deep by about 0.43.
    float amount = Mathf.Clamp01(intensity * 0.82f);
    foreach (WaterVolume? volume in WaterVolume.Instances)
    {
      if (!volume || !volume.isActiveAndEnabled || volume.GetLiquidType() != LiquidType.Water || !volume.m_waterSurface) continue;
      MeshRenderer renderer = volume.m_waterSurface; Material material = renderer.sharedMaterial;
      if (!material || !material.HasProperty(Surface) || !material.HasProperty(Top) || !material.HasProperty(Shallow) || !material.HasProperty(Deep)) continue;
      // A new renderer, or a material swap, recaptures the originals after first restoring the old
      // ones.
      if (!tiles.TryGetValue(renderer, out WaterTile? tile) || tile.Material != material)
      {
        if (tile is not null) Restore(renderer, tile);
        tile = new() { Material = material };
        renderer.GetPropertyBlock(tile.Original);
        tile.Surface = GetColor(tile, Surface); tile.Top = GetColor(tile, Top);
        tile.Shallow = GetColor(tile, Shallow); tile.Deep = GetColor(tile, Deep);
        tiles[renderer] = tile;
      }
      tile.LastSeen = updateCount;
      // Starts from the renderer's current block so unrelated overrides survive.
      renderer.GetPropertyBlock(working);
      working.SetColor(Surface, Blend(tile.Surface, tint * 2.55f, amount));
      working.SetColor(Top, Blend(tile.Top, tint * 2.1f, amount));
      working.SetColor(Shallow, Blend(tile.Shallow, tint * 1.32f, amount * 0.76f));
      working.SetColor(Deep, Blend(tile.Deep, tint * 0.55f, amount * 0.52f));
      renderer.SetPropertyBlock(working);
    }
    removed.Clear();
    // Destroyed or unseen renderers are collected first because a dictionary cannot be changed
    // while it is enumerated.
    foreach (var pair in tiles) if (!pair.Key || pair.Value.LastSeen != updateCount) { Restore(pair.Key, pair.Value); removed.Add(pair.Key); }
    foreach (MeshRenderer renderer in removed) tiles.Remove(renderer);
  }

  private static Color GetColor(WaterTile tile, int property) => tile.Original.HasColor(property) ? tile.Original.GetColor(property) : tile.Material!.GetColor(property);
  private static Color Blend(Color source, Color tint, float weight) { Color color = Color.Lerp(source, tint, weight); color.a = source.a; return color; }
  /// <summary>
  /// An empty original is applied as null so no leftover block stays attached.
  /// </summary>
  private static void Restore(MeshRenderer renderer, WaterTile tile) { if (renderer) renderer.SetPropertyBlock(tile.Original.isEmpty ? null : tile.Original); }
  public void Clear() { foreach (var pair in tiles) Restore(pair.Key, pair.Value); tiles.Clear(); removed.Clear(); nextUpdate = 0f; }
}
