/*
 * Builds one dynamic mesh of glowing quads around a point on the sea each frame, tints nearby
 * water surface materials toward a colour, trails glowing sparks behind a ship, and can point the
 * wind along the local ship's heading. OceanGlow.Draw is the entry point: it empties the shared
 * vertex, uv, colour and index lists, then runs the tint, wave-cell, plankton-light and wake
 * passes, each adding quads through AddQuad. It then uploads the lists and shows the root only
 * when at least one quad was added. AzureWaterTint keeps each renderer's original colours so it
 * can restore them, and AzureWake keeps a capped spark list that OceanGlow reads. Dispose calls
 * Clear before destroying objects, so water colours are put back first.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace OceanPhenomena;

/// <summary>
/// Owns a hidden root object holding the mesh renderer and four child point lights; all geometry is
/// rebuilt on every Draw, with vertices stored relative to center.
/// </summary>
internal sealed class OceanGlow : IDisposable
{
    /// <summary>
    /// Quads are fully opaque within 25 units of center and fade to nothing at this distance (see
    /// RangeFade).
    /// </summary>
    private const float Radius = 34f;
    private const float CellSize = 5f;
    /// <summary>
    /// The grid spans 2*7+1 = 15 cells per axis (225 cells) of 5 units, reaching about 37.5 units
    /// out, so the outer cells fall in the fade band or past it.
    /// </summary>
    private const int CellRange = 7;
    private const float MaxSparkHeight = 7f;
    private readonly GameObject root;
    private readonly Mesh mesh;
    private readonly Material material;
    private readonly Texture2D texture;
    private Vector3 cameraPosition;
    private bool hasCamera;
    private Vector3 sparkUp;
    private Vector3 sparkRight;
    /// <summary>
    /// Handed by ref to Floating.GetWaterLevel on every query and reset in Clear.
    /// </summary>
    private WaterVolume? water;
    private float nextSeabedRefresh;
    private Vector3 center;
    private float seaLevel;
    /// <summary>
    /// The capacities match 1800 quads: 4 vertices and 6 indices each.
    /// </summary>
    private readonly List<Vector3> vertices = new(7200);
    private readonly List<Vector2> uvs = new(7200);
    private readonly List<Color32> colors = new(7200);
    private readonly List<int> indices = new(10800);
    /// <summary>
    /// Caches seabed height per grid cell; it is emptied every 2 seconds in DrawWaves and in Clear,
    /// so terrain lookups happen at most once per cell per period.
    /// </summary>
    private readonly Dictionary<(int X, int Z), float> seabedByCell = new();
    private readonly Light[] planktonLights = new Light[4];
    private readonly AzureWaterTint waterTint = new();
    private readonly AzureWake wake = new();
    private static readonly Color SparkColor = new(0.55f, 0.83f, 1f);
    private static readonly Color SubmergedSparkColor = new(0.12f, 0.43f, 0.72f);

    public OceanGlow(Shader shader)
    {
        root = new GameObject("PerfectOceanExperience - Azure Breeze") { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(root);
        root.SetActive(false);
        // Builds a round soft sprite: alpha = 255 * (1 - u² - v²)³ with u and v in [-1, 1]. A
        // centre pixel gives about 254, and any pixel with u = ±1 gives 0.
        texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp
        };
        var pixels = new Color32[32 * 32];
        for (var y = 0; y < 32; ++y)
        {
            for (var x = 0; x < 32; ++x)
            {
                var u = (x - 15.5f) / 15.5f;
                var v = (y - 15.5f) / 15.5f;
                var soft = Mathf.Clamp01(1f - u * u - v * v);
                pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)(255f * soft * soft * soft));
            }
        }
        texture.SetPixels32(pixels);
        // Uploads without mipmaps and drops the CPU-side copy, since the pixels are never read
        // again.
        texture.Apply(false, true);
        material = new Material(shader)
        {
            mainTexture = texture,
            renderQueue = 3100,
            enableInstancing = false
        };
        mesh = new Mesh { name = "Bioluminescent water" };
        mesh.MarkDynamic();
        root.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = root.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        // The lights are children of root, so hiding root when no quads exist also hides them.
        for (var i = 0; i < planktonLights.Length; ++i)
        {
            var child = new GameObject("Submerged plankton light");
            child.transform.SetParent(root.transform, false);
            var light = child.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 8f;
            light.shadows = LightShadows.None;
            planktonLights[i] = light;
        }
    }

    /// <summary>
    /// Centres everything on origin at sea level. AddQuad subtracts center, so the mesh stays small
    /// in local space while root follows the player. Without a main camera, hasCamera is false,
    /// submerged sparks are skipped, and billboards use world forward/right as axes.
    /// </summary>
    public void Draw(Vector3 origin, Ship? ship, float waterLevel, Color tint, float intensity)
    {
        center = new Vector3(origin.x, waterLevel, origin.z);
        seaLevel = waterLevel;
        root.transform.position = center;
        var camera = Camera.main;
        hasCamera = camera;
        cameraPosition = camera ? camera!.transform.position : origin;
        sparkUp = camera ? camera!.transform.up : Vector3.forward;
        sparkRight = camera ? camera!.transform.right : Vector3.right;
        var now = Time.time;
        // The lists must be emptied before the passes below, because each pass only appends.
        vertices.Clear();
        uvs.Clear();
        colors.Clear();
        indices.Clear();
        waterTint.Draw(tint, intensity);
        DrawWaves(tint, intensity, now);
        DrawPlanktonLights(tint, intensity, now);
        DrawWake(ship, tint, intensity, now);
        // The mesh is always cleared, so a frame with no quads never leaves the previous frame's
        // geometry behind.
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

    /// <summary>
    /// Gives each grid cell a seed built from its integer coordinates, so a cell's jittered point
    /// and timing stay the same from frame to frame as the grid slides with center.
    /// </summary>
    private void DrawWaves(Color tint, float intensity, float now)
    {
        if (now >= nextSeabedRefresh)
        {
            seabedByCell.Clear();
            nextSeabedRefresh = now + 2f;
        }
        var centerX = Mathf.FloorToInt(center.x / CellSize);
        var centerZ = Mathf.FloorToInt(center.z / CellSize);
        for (var z = centerZ - CellRange; z <= centerZ + CellRange; ++z)
        {
            for (var x = centerX - CellRange; x <= centerX + CellRange; ++x)
            {
                // Unchecked casts let negative cell indices wrap into uint instead of failing.
                var seed = unchecked((uint)x * 0x9E3779B9u ^ (uint)z * 0x85EBCA6Bu);
                var phase = UnitHash(seed ^ 0xC2B2AE35u);
                // The point is placed inside the cell by hash and sways by at most 0.25 units on
                // each axis over time.
                var point = new Vector3(
                    (x + UnitHash(seed)) * CellSize + 0.25f * Mathf.Sin(now * .7f + 10f * phase),
                    seaLevel,
                    (z + UnitHash(seed ^ 0x27D4EB2Fu)) * CellSize + 0.25f * Mathf.Cos(now * .6f + 10f * phase));
                var fade = RangeFade(point);
                if (fade <= 0f || !PlaceOnWater(ref point))
                {
                    continue;
                }
                // Cells whose seed has both low bits zero get no crest, only sparks and the water
                // column.
                if ((seed & 3u) != 0u)
                {
                    DrawCrest(point, phase, tint, fade * intensity, now);
                }
                DrawAirborneSparks(point, seed, fade * intensity, now);
                DrawWaterColumn(point, (x, z), seed, fade * intensity, now);
            }
        }
    }

    /// <summary>
    /// Draws a streak only on a local wave peak: disturbance is how far the centre sample stands
    /// above the mean of four samples 0.7 units away. If any sample finds no water, nothing is
    /// drawn. Example: disturbance 0.078 gives InverseLerp 0.5 and SmoothStep 0.5.
    /// </summary>
    private void DrawCrest(Vector3 point, float phase, Color tint, float intensity, float now)
    {
        const float span = .7f;
        var west = point + Vector3.left * span;
        var east = point + Vector3.right * span;
        var north = point + Vector3.forward * span;
        var south = point + Vector3.back * span;
        if (!PlaceOnWater(ref west) || !PlaceOnWater(ref east) || !PlaceOnWater(ref north) || !PlaceOnWater(ref south))
        {
            return;
        }
        var disturbance = point.y - (west.y + east.y + north.y + south.y) * .25f;
        var visibility = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.006f, .15f, disturbance));
        if (visibility <= 0f)
        {
            return;
        }
        var slope = new Vector3(east.y - west.y, 0f, north.y - south.y);
        // A horizontal slope under 0.05 has no reliable direction, so world forward is used
        // instead.
        var forward = slope.sqrMagnitude > .0025f ? slope.normalized : Vector3.forward;
        var side = Vector3.Cross(Vector3.up, forward);
        // Gives the narrow axis the surface gradient as its height, so the streak tilts with the
        // wave instead of lying flat.
        forward.y = slope.magnitude / (2f * span);
        point.y += .06f;
        // Brightness cycles between 0.24 and 1.0; phase in [0,1) also sets the streak's
        // half-length (0.65 to 1.95) and half-width (0.12 to 0.36).
        var brightness = .62f + .38f * Mathf.Sin(now * (1.3f + phase) + phase * 14f);
        AddQuad(
            point,
            side * (.65f + 1.3f * phase),
            forward * (.12f + .24f * phase),
            Color.Lerp(tint, SparkColor, .37f),
            intensity * visibility * brightness * .29f);
    }

    /// <summary>
    /// Updates the wake first so expired sparks are dropped and new ones exist before they are
    /// drawn.
    /// </summary>
    private void DrawWake(Ship? ship, Color tint, float intensity, float now)
    {
        wake.Update(ship, now);
        var wakeColor = Color.Lerp(tint, SparkColor, .4f);
        var sparks = wake.Sparks;
        for (var i = 0; i < sparks.Count; ++i)
        {
            var spark = sparks[i];
            var age = now - spark.Born;
            var life = age / spark.Lifetime;
            // Drift slows over time: at age 4 the spark has moved 4/1.3 ≈ 3.08 drift lengths
            // instead of 4.
            var point = spark.Origin + spark.Drift * (age / (1f + .075f * age));
            var fade = RangeFade(point);
            if (fade <= 0f || !PlaceOnWater(ref point))
            {
                continue;
            }
            // Fades in over the first 1/6 second and out with (1 - life)², which reaches zero at
            // Lifetime.
            var rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age * 6f));
            var decline = 1f - life;
            var glitter = .7f + .3f * Mathf.Sin(now * 6.1f + 23f * spark.Phase);
            var opacity = fade * intensity * spark.Brightness * rise * decline * decline * glitter;
            var span = spark.Size * (1f + .75f * life);
            // Drift always has zero height (AzureWake flattens its axes), so it is a valid
            // horizontal direction for the stretched streak.
            AddQuad(point, spark.Drift.normalized, span * 3.1f, span, wakeColor, opacity * .82f);
            // Sparks whose Phase exceeds 0.73 also get a small billboard that hops up to 0.3 units
            // above the surface once over their life.
            if (spark.Phase > .73f)
            {
                point.y += .08f + .22f * Mathf.Sin(life * Mathf.PI);
                AddQuad(point, sparkUp * span, sparkRight * span, wakeColor, opacity * .93f);
            }
        }
    }

    /// <summary>
    /// Scatters three sparks at different depths below the cell's point and projects them through
    /// the surface toward the camera. Item 0 stays shallow (capped at 4), item 1 is mid-water
    /// (capped at 23), and item 2 sits just above the seabed. Example: sea depth 10, randomOffset
    /// 0.5, ascent 0.5 gives depths 1.21, 4.41 and 8.7.
    /// </summary>
    private void DrawWaterColumn(Vector3 point, (int X, int Z) cell, uint cellKey, float intensity, float now)
    {
        if (!hasCamera)
        {
            return;
        }
        // The seabed comes from Heightmap first, then WorldGenerator. When neither is available
        // nothing is cached, so the lookup is tried again next frame.
        if (!seabedByCell.TryGetValue(cell, out var seabed))
        {
            if (!Heightmap.GetHeight(point, out seabed))
            {
                var generator = WorldGenerator.instance;
                if (generator == null)
                {
                    return;
                }
                seabed = generator.GetHeight(point);
            }
            seabedByCell.Add(cell, seabed);
        }
        // Water less than 1.5 units deep gets no column.
        if (point.y - seabed < 1.5f)
        {
            return;
        }
        // Items are appended deepest first, so shallower sparks come later in the index list.
        for (var item = 2; item >= 0; --item)
        {
            // Each item gets its own seed: the product is wrapped as int, then mixed with the cell
            // key.
            var itemSeed = cellKey ^ unchecked((uint)((item + 1) * unchecked((int)0xC2B2AE35)));
            var randomOffset = UnitHash(itemSeed);
            var cycle = now * (.36f + .4f * randomOffset) + 22f * randomOffset;
            var ascent = .5f + .5f * Mathf.Sin(cycle);
            var offset = new Vector3(
                3.4f * (UnitHash(itemSeed ^ 0x27D4EB2Fu) - .5f) + .8f * Mathf.Sin(cycle),
                0f,
                3.4f * (UnitHash(itemSeed ^ 0x85EBCA6Bu) - .5f) + .8f * Mathf.Cos(cycle));
            var position = point + offset;
            if (!PlaceOnWater(ref position))
            {
                continue;
            }
            var surface = position.y;
            var seaDepth = surface - seabed;
            var minimumFraction = item == 0 ? .06f + .1f * randomOffset : .32f + .22f * randomOffset;
            var depth = item == 2
                ? seaDepth - (.45f + 1.1f * randomOffset + .6f * ascent)
                : Mathf.Min(seaDepth * minimumFraction + .22f * ascent, item == 0 ? 4f : 23f);
            // Depths under 0.22 would sit at the surface, so those sparks are skipped.
            if (depth < .22f)
            {
                continue;
            }
            position.y -= depth;
            // Deeper sparks are drawn larger, by up to 72% at 60 units, to offset the projection
            // shrinking them.
            var size = (.075f + .1f * randomOffset) * (1f + Mathf.Min(depth, 60f) * .012f);
            var pulse = .5f + .5f * Mathf.Sin(cycle * 1.45f);
            var submergedColor = Color.Lerp(SparkColor, SubmergedSparkColor, .25f + .3f * item);
            // Depth dims the spark: 1.0 at the surface, about 0.66 at depth 10, and toward 0.26
            // far down.
            var depthCue = .26f + .74f / (1f + .085f * depth);
            var opacity = intensity * depthCue * (.4f + .49f * pulse);
            DrawSubmergedSpark(position, surface, submergedColor, size, opacity);
        }
    }

    /// <summary>
    /// Draws three billboards floating above each cell point, each in its own height band. Band i
    /// covers fractions i/3 + 0.02 to (i+1)/3 of the range, so heights run from about 0.43 up to
    /// MaxSparkHeight. These do not need a camera.
    /// </summary>
    private void DrawAirborneSparks(Vector3 point, uint cellKey, float intensity, float now)
    {
        for (uint i = 0; i < 3u; ++i)
        {
            var seed = cellKey ^ ((i + 1u) * 0x9E3779B9u);
            var randomOffset = UnitHash(seed);
            var cycle = now * (.6f + .45f * randomOffset) + 19f * randomOffset;
            var flicker = .5f + .5f * Mathf.Sin(cycle);
            var height = .3f + (MaxSparkHeight - .3f) * ((i + .06f + .68f * randomOffset + .26f * flicker) / 3f);
            var position = point + new Vector3(
                3.5f * (UnitHash(seed ^ 0x27D4EB2Fu) - .5f) + .9f * Mathf.Cos(cycle),
                height,
                3.5f * (UnitHash(seed ^ 0x85EBCA6Bu) - .5f) + .9f * Mathf.Sin(cycle));
            var size = .03f + .07f * randomOffset;
            var breath = .5f + .5f * Mathf.Sin(2.1f * cycle);
            AddQuad(position, sparkUp * size, sparkRight * size, SparkColor, intensity * (.08f + .56f * breath * breath));
        }
    }

    /// <summary>
    /// Places four lights a quarter turn apart, circling center at a radius of 4.6 to 6.4 units and
    /// swaying by ±0.28 rad. Each light sits 2.25 to 3.05 units below the local surface. A light is
    /// disabled for the frame when no water is found under it.
    /// </summary>
    private void DrawPlanktonLights(Color tint, float intensity, float now)
    {
        for (var i = 0; i < planktonLights.Length; ++i)
        {
            var light = planktonLights[i];
            const float slice = Mathf.PI * .5f;
            var baseAngle = i * slice;
            var angle = baseAngle + .28f * Mathf.Sin(now * .31f + baseAngle);
            var range = 5.5f + .9f * Mathf.Sin(now * .43f + baseAngle);
            var position = center + new Vector3(Mathf.Cos(angle) * range, 0f, Mathf.Sin(angle) * range);
            light.enabled = PlaceOnWater(ref position);
            if (!light.enabled)
            {
                continue;
            }
            var surface = position.y;
            var pulse = .5f + .5f * Mathf.Sin(now * 1.25f + baseAngle);
            position.y -= 2.25f + .8f * pulse;
            var plankton = Color.Lerp(tint, SparkColor, .6f);
            light.transform.position = position;
            light.color = plankton;
            // Input intensity is capped at 1.5, so light intensity peaks at 1.5 * 1.8 = 2.7.
            light.intensity = Mathf.Min(intensity, 1.5f) * (1.2f + .6f * pulse);
            DrawSubmergedSpark(position, surface, plankton, .2f, intensity * (.45f + .34f * pulse));
        }
    }

    /// <summary>
    /// Fakes refraction: the point is raised to 75% of its true depth, a ray is cast from the
    /// camera to it, and the quad is drawn where that ray crosses the surface. The camera must be
    /// above the point, and the crossing must lie between the camera and the target (distanceScale
    /// in 0.015 to 1).
    /// </summary>
    private void DrawSubmergedSpark(Vector3 point, float surfaceHeight, Color tint, float size, float opacity)
    {
        if (!hasCamera)
        {
            return;
        }
        var depth = surfaceHeight - point.y;
        var refraction = point;
        refraction.y = surfaceHeight - depth * .75f;
        var ray = refraction - cameraPosition;
        if (ray.y >= -.01f)
        {
            return;
        }
        var waterPlane = surfaceHeight;
        Vector3 surfacePoint = point;
        var distanceScale = 0f;
        // Each pass samples the wave height at the current hit and re-solves against that plane,
        // refining the crossing three times. Example: camera y 10, surface 0, target y -1.5 gives
        // distanceScale 10/11.5 ≈ 0.87.
        for (var pass = 0; pass < 3; ++pass)
        {
            distanceScale = (waterPlane - cameraPosition.y) / ray.y;
            if (distanceScale <= .015f || distanceScale >= 1f)
            {
                return;
            }
            surfacePoint = cameraPosition + ray * distanceScale;
            if (!PlaceOnWater(ref surfacePoint))
            {
                return;
            }
            waterPlane = surfacePoint.y;
        }
        // Scaling by distanceScale shrinks deep sparks the way the surface crossing nears the
        // camera.
        var apparentSize = size * distanceScale;
        surfacePoint.y += .14f + apparentSize;
        var distance = ray.magnitude;
        // Opacity drops linearly by up to 48% between 38 and 125 units from the camera.
        opacity *= 1f - Mathf.InverseLerp(38f, 125f, distance) * .48f;
        // A faint halo at 2.4x size and a third of the opacity is drawn under the bright core.
        AddQuad(surfacePoint, sparkUp * (apparentSize * 2.4f), sparkRight * (apparentSize * 2.4f), tint, opacity * .33f);
        AddQuad(
            surfacePoint,
            sparkUp * apparentSize,
            sparkRight * apparentSize,
            Color.Lerp(tint, SparkColor, .4f),
            opacity);
    }

    /// <summary>
    /// Example: at a horizontal distance of 29.5, (34 - 29.5)/9 = 0.5.
    /// </summary>
    private float RangeFade(Vector3 point)
    {
        var dx = point.x - center.x;
        var dz = point.z - center.z;
        return Mathf.Clamp01((Radius - Mathf.Sqrt(dx * dx + dz * dz)) / 9f);
    }

    /// <summary>
    /// Only x and z of the input matter, because y is reset to sea level before the query. A level
    /// more than 20 units below sea level counts as no water. On success the point sits 0.1 above
    /// the surface.
    /// </summary>
    private bool PlaceOnWater(ref Vector3 point)
    {
        point.y = seaLevel;
        var waterLevel = Floating.GetWaterLevel(point, ref water);
        if (waterLevel < seaLevel - 20f)
        {
            return false;
        }
        point.y = waterLevel + .1f;
        return true;
    }

    /// <summary>
    /// The width axis is direction turned 90° in the horizontal plane, e.g. (1,0,0) gives (0,0,-1),
    /// so it is horizontal even when direction tilts.
    /// </summary>
    private void AddQuad(Vector3 point, Vector3 direction, float halfLength, float halfWidth, Color tint, float opacity)
    {
        var length = direction * halfLength;
        var width = new Vector3(direction.z, 0f, -direction.x) * halfWidth;
        AddQuad(point, length, width, tint, opacity);
    }

    /// <summary>
    /// Appends four vertices relative to center, full-sprite UVs, one colour whose alpha is the
    /// clamped opacity, and two triangles sharing the first and third corners.
    /// </summary>
    private void AddQuad(Vector3 point, Vector3 length, Vector3 width, Color tint, float opacity)
    {
        point -= center;
        var first = vertices.Count;
        vertices.Add(point - length - width);
        vertices.Add(point - length + width);
        vertices.Add(point + length + width);
        vertices.Add(point + length - width);
        uvs.Add(new Vector2(0f, 0f));
        uvs.Add(new Vector2(1f, 0f));
        uvs.Add(new Vector2(1f, 1f));
        uvs.Add(new Vector2(0f, 1f));
        tint.a = Mathf.Clamp01(opacity);
        var color = (Color32)tint;
        for (var i = 0; i < 4; ++i)
        {
            colors.Add(color);
        }
        indices.Add(first);
        indices.Add(first + 2);
        indices.Add(first + 1);
        indices.Add(first);
        indices.Add(first + 3);
        indices.Add(first + 2);
    }

    /// <summary>
    /// Mixes bits with xor-shifts and multiplies, so nearby inputs give unrelated outputs.
    /// </summary>
    internal static uint Hash(uint value)
    {
        value ^= value >> 16;
        value *= 0x7FEB352Du;
        value ^= value >> 15;
        value *= 0x846CA68Bu;
        return value ^ (value >> 16);
    }

    /// <summary>
    /// Keeps the top 24 bits, which a float holds exactly, scaled into [0, 1); the largest result
    /// is 16777215/16777216.
    /// </summary>
    internal static float UnitHash(uint value)
        => (Hash(value) >> 8) * (1f / 16777216f);

    /// <summary>
    /// Restores water colours and forgets the wake and seabed cache. The mesh data stays but is
    /// hidden with root.
    /// </summary>
    public void Clear()
    {
        root.SetActive(false);
        water = null;
        seabedByCell.Clear();
        waterTint.Clear();
        wake.Clear();
    }

    public void Dispose()
    {
        Clear();
        UnityEngine.Object.Destroy(root);
        UnityEngine.Object.Destroy(mesh);
        UnityEngine.Object.Destroy(material);
        UnityEngine.Object.Destroy(texture);
    }
}

/// <summary>
/// Tints water surface renderers through property blocks, leaving shared materials untouched. Each
/// renderer's original block and colours are captured once and reapplied by Restore; a pass counter
/// marks which renderers are still present.
/// </summary>
internal sealed class AzureWaterTint
{
    private sealed class WaterTile
    {
        public Material Material = null!;
        public Color Surface;
        public Color Top;
        public Color Shallow;
        public Color Deep;
        public int LastSeen;
        public readonly MaterialPropertyBlock Original = new();
    }

    private readonly Dictionary<MeshRenderer, WaterTile> tiles = new();
    private readonly List<MeshRenderer> removed = new();
    private readonly MaterialPropertyBlock working = new();
    private static readonly int Surface = Shader.PropertyToID("_SurfaceColor");
    private static readonly int Top = Shader.PropertyToID("_ColorTop");
    private static readonly int Shallow = Shader.PropertyToID("_ColorBottomShallow");
    private static readonly int Deep = Shader.PropertyToID("_ColorBottom");
    private float nextUpdate;
    private int updateCount;

    /// <summary>
    /// Throttled to once per 0.12 s of unscaled time, so it keeps updating when the game's time
    /// scale is zero. With intensity 1, the surface moves 82% toward the tint, but the deep colour
    /// only about 43%.
    /// </summary>
    public void Draw(Color tint, float intensity)
    {
        if (Time.unscaledTime < nextUpdate)
        {
            return;
        }
        nextUpdate = Time.unscaledTime + .12f;
        ++updateCount;
        var strength = Mathf.Clamp01(intensity * .82f);
        foreach (var water in WaterVolume.Instances)
        {
            if (!water || !water!.isActiveAndEnabled || water.GetLiquidType() != LiquidType.Water)
            {
                continue;
            }
            var renderer = water!.m_waterSurface;
            if (!renderer)
            {
                continue;
            }
            var material = renderer!.sharedMaterial;
            if (!material || !material.HasProperty(Surface) || !material.HasProperty(Top) || !material.HasProperty(Shallow) || !material.HasProperty(Deep))
            {
                continue;
            }
            // A new renderer, or one whose shared material changed, gets a fresh record. The old
            // block is restored first, so the captured originals are untinted.
            if (!tiles.TryGetValue(renderer, out var tile) || tile.Material != material)
            {
                if (tile != null)
                {
                    Restore(renderer, tile);
                }
                tile = new WaterTile { Material = material };
                renderer.GetPropertyBlock(tile.Original);
                // A colour already set in the renderer's block wins over the material's value.
                tile.Surface = GetColor(tile, Surface);
                tile.Top = GetColor(tile, Top);
                tile.Shallow = GetColor(tile, Shallow);
                tile.Deep = GetColor(tile, Deep);
                tiles[renderer] = tile;
            }
            tile.LastSeen = updateCount;
            // Starts from the renderer's current block so other properties in it are kept.
            renderer.GetPropertyBlock(working);
            working.SetColor(Surface, Blend(tile.Surface, tint * 2.55f, strength));
            working.SetColor(Top, Blend(tile.Top, tint * 2.1f, strength));
            working.SetColor(Shallow, Blend(tile.Shallow, tint * 1.32f, strength * .76f));
            working.SetColor(Deep, Blend(tile.Deep, tint * .55f, strength * .52f));
            renderer.SetPropertyBlock(working);
        }
        // Renderers not seen in this pass, or destroyed, are restored and dropped. Keys are
        // gathered first because a dictionary cannot be changed while it is being enumerated.
        removed.Clear();
        foreach (var entry in tiles)
        {
            if (!entry.Key || entry.Value.LastSeen != updateCount)
            {
                Restore(entry.Key, entry.Value);
                removed.Add(entry.Key);
            }
        }
        foreach (var renderer in removed)
        {
            tiles.Remove(renderer);
        }
    }

    private static Color GetColor(WaterTile tile, int property)
        => tile.Original.HasColor(property) ? tile.Original.GetColor(property) : tile.Material.GetColor(property);

    /// <summary>
    /// Keeps the source alpha, because the scaled tint also scales alpha.
    /// </summary>
    private static Color Blend(Color source, Color tint, float weight)
    {
        var result = Color.Lerp(source, tint, weight);
        result.a = source.a;
        return result;
    }

    private static void Restore(MeshRenderer? renderer, WaterTile tile)
    {
        if (renderer)
        {
            // An empty original block is passed as null, which removes the renderer's block
            // entirely.
            renderer!.SetPropertyBlock(tile.Original.isEmpty ? null : tile.Original);
        }
    }

    public void Clear()
    {
        foreach (var entry in tiles)
        {
            Restore(entry.Key, entry.Value);
        }
        tiles.Clear();
        removed.Clear();
        // Zero makes the next Draw run at once.
        nextUpdate = 0f;
    }
}

/// <summary>
/// Drops spark pairs at fixed 0.52-unit steps along the path the bow travels. The leftover distance
/// is carried between frames, so spacing does not depend on frame rate.
/// </summary>
internal sealed class AzureWake
{
    public struct Spark
    {
        public Vector3 Origin;
        public Vector3 Drift;
        public float Born;
        public float Lifetime;
        public float Size;
        public float Brightness;
        public float Phase;
    }

    private const float Spacing = .52f;
    /// <summary>
    /// New sparks are refused once 448 exist.
    /// </summary>
    private const int Limit = 448;
    private readonly List<Spark> sparks = new(Limit);
    public IReadOnlyList<Spark> Sparks => sparks;
    private Ship? lastShip;
    private Vector3 lastBow;
    private Vector3 lastPosition;
    private float untilNext;
    /// <summary>
    /// Increments once per spark so each spark hashes to different values.
    /// </summary>
    private uint serial;

    public void Update(Ship? ship, float now)
    {
        // Expired sparks are swap-removed while walking backwards, so list order is not kept.
        for (var i = sparks.Count - 1; i >= 0; --i)
        {
            if (now - sparks[i].Born >= sparks[i].Lifetime)
            {
                sparks[i] = sparks[sparks.Count - 1];
                sparks.RemoveAt(sparks.Count - 1);
            }
        }
        // Forgetting the ship makes the next ship start with an initialising frame.
        if (!ship)
        {
            lastShip = null;
            return;
        }
        var shipPosition = ship!.transform.position;
        var collider = ship!.m_floatCollider;
        var shipTransform = collider != null ? collider!.transform : ship!.transform;
        var floatCenter = collider != null ? shipTransform.TransformPoint(collider!.center) : shipPosition;
        var forward = shipTransform.TransformVector(Vector3.forward * (collider != null ? collider!.size.z * .49f : 2.1f));
        var right = shipTransform.TransformVector(Vector3.right * (collider != null ? collider!.size.x * .5f : 1f));
        forward.y = right.y = 0f;
        // With a float collider, the bow is 0.91 * 0.49 ≈ 0.45 of the collider length ahead of its
        // centre; without one it is 1.911 units ahead.
        var bow = floatCenter + forward * .91f;
        // A new ship's first frame only records positions, so no streak is drawn from a stale
        // point.
        if (ship != lastShip)
        {
            lastShip = ship;
            lastBow = bow;
            lastPosition = shipPosition;
            untilNext = Spacing;
            return;
        }

        var movement = shipPosition - lastPosition;
        movement.y = 0f;
        var distance = movement.magnitude;
        var previousBow = lastBow;
        lastBow = bow;
        lastPosition = shipPosition;
        // A jump of over 10 units is treated as a teleport: the trail is dropped and not bridged.
        if (distance > 10f)
        {
            sparks.Clear();
            untilNext = Spacing;
            return;
        }
        var direction = forward.normalized;
        // Only forward motion counts, so reversing or drifting under 0.25 units/s spawns nothing.
        var speed = Vector3.Dot(movement, direction) / Mathf.Max(Time.deltaTime, .001f);
        if (speed < .25f || distance <= .001f)
        {
            return;
        }
        var beam = Mathf.Max(.45f, right.magnitude);
        var strength = Mathf.InverseLerp(.25f, 2.6f, speed);
        // Example: untilNext 0.52 and distance 1.2 spawn at 0.52 and 1.04, leaving 1.56 - 1.2 =
        // 0.36 for the next frame.
        while (untilNext <= distance)
        {
            var point = Vector3.Lerp(previousBow, bow, untilNext / distance);
            Spawn(point, direction, -right.normalized, beam, speed, now, strength);
            Spawn(point, direction, right.normalized, beam, speed, now, strength);
            untilNext += Spacing;
        }
        untilNext -= distance;
    }

    /// <summary>
    /// Adds up to three sparks for one side while under the cap. They start 22–70% of the beam out
    /// and up to 1.1 units behind the point, and drift outward faster with speed up to 5. Lifetime
    /// is 3.4–8.2 s and size 0.075–0.235.
    /// </summary>
    private void Spawn(Vector3 point, Vector3 forward, Vector3 side, float beam, float speed, float now, float strength)
    {
        for (var i = 0; i < 3 && sparks.Count < Limit; ++i)
        {
            var random = ++serial * 0x9E3779B9u;
            var outward = OceanGlow.UnitHash(random);
            var lengthwise = OceanGlow.UnitHash(random ^ 0x85EBCA6Bu);
            var timing = OceanGlow.UnitHash(random ^ 0x27D4EB2Fu);
            sparks.Add(new Spark
            {
                Origin = point + side * (beam * (.22f + .48f * outward))
                    - forward * (1.1f * lengthwise),
                Drift = side * (Spacing + .26f * Mathf.Min(speed, 5f)) * (.44f + .86f * outward)
                    + forward * ((lengthwise - .33f) * .46f),
                Born = now,
                Lifetime = 3.4f + 4.8f * timing,
                Size = .075f + .16f * lengthwise * lengthwise,
                Brightness = strength * (.25f + .65f * outward),
                Phase = timing
            });
        }
    }

    public void Clear()
    {
        sparks.Clear();
        lastShip = null;
        untilNext = 0f;
    }
}

/// <summary>
/// A postfix that replaces the wind direction with the local ship's horizontal heading while Active
/// is set and a local player exists.
/// </summary>
[HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetWindDir))]
internal static class AzureWind
{
    public static bool Active { get; set; }

    private static void Postfix(ref Vector3 __result)
    {
        if (!Active || !Player.m_localPlayer)
        {
            return;
        }
        var ship = Ship.GetLocalShip();
        if (!ship)
        {
            return;
        }
        var forward = ship!.transform.forward;
        forward.y = 0f;
        // A heading that is almost vertical has no usable horizontal direction, so the original
        // wind is kept.
        if (forward.sqrMagnitude > .0001f)
        {
            __result = forward.normalized;
        }
    }
}
