/*
 * Builds one dynamic mesh each frame for poisoned water: a haze of camera-facing puffs plus rising
 * bubbles and flat ripple rings, split into three submeshes drawn by three materials. Draw clears
 * the shared vertex, uv, color and index lists, records the camera's flattened offset from the
 * centre, and then DrawMist and DrawBubbles append geometry through Quad and SoftPuff before
 * everything is uploaded at once. Vertex positions are local to the root object, which is moved to
 * the centre at sea level. Water heights come from a per-frame cache that SampleWave and WaveAt
 * fill lazily, keyed by waveFrame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace OceanPhenomena;

/// <summary>
/// Camera-space haze and rise-and-fall bubbles for poisoned water.
/// </summary>
internal sealed class PoisonWaterVisual: IDisposable
{
    /// <summary>
    /// Used both as submesh and material indices and as the texture kind passed to MakeTexture.
    /// </summary>
    private const int Mist = 0, Ripple = 1, Bubble = 2;
    /// <summary>
    /// 97 samples spaced 2 units apart span 192 units, with index 48 at the eye.
    /// </summary>
    private const int WaterGrid = 97;
    private const float WaterStep = 2f;

    private readonly GameObject root;
    private readonly Mesh mesh;
    private readonly Material[] materials = new Material[3];
    private readonly Texture2D[] textures = new Texture2D[3];
    private readonly List<Vector3> vertices = new(4300);
    private readonly List<Vector2> uv = new(4300);
    private readonly List<Color32> colors = new(4300);
    /// <summary>
    /// One index list per submesh, ordered Mist, Ripple, Bubble to match the material array.
    /// </summary>
    private readonly List<int>[] triangles = {
        new(13 * 200 * 6), new(150), new(250)
    };
    /// <summary>
    /// Reused every frame so puffs can be sorted before any geometry is emitted.
    /// </summary>
    private readonly List<Puff> mist = new(320);
    private readonly float[] waveHeights = new float[WaterGrid * WaterGrid];
    /// <summary>
    /// A height is valid only while its stamp equals waveFrame. Stamps start at 0 and Draw raises
    /// waveFrame before sampling, so the first frame always refetches.
    /// </summary>
    private readonly int[] waveSamples = new int[WaterGrid * WaterGrid];
    /// <summary>
    /// Passed by ref to every water query; Hide resets it to null.
    /// </summary>
    private WaterVolume water;
    private int waveFrame;
    private Vector3 waveOrigin;
    private Vector3 eyeOffset;

    public PoisonWaterVisual(Shader shader)
    {
        // HideAndDontSave plus DontDestroyOnLoad keeps the object across scene loads, so only
        // Dispose removes it.
        root = new GameObject("PerfectOceanExperience - Poison Water") {
            hideFlags = HideFlags.HideAndDontSave
        };
        UnityEngine.Object.DontDestroyOnLoad(root);
        root.SetActive(false);
        mesh = new Mesh { name = "Poison water haze and bubbles" };
        mesh.MarkDynamic();
        root.AddComponent<MeshFilter>().sharedMesh = mesh;

        var renderer = root.AddComponent<MeshRenderer>();
        for (int i = 0; i < materials.Length; i++) {
            textures[i] = MakeTexture(i);
            // Ripples get queue 3096 and bubbles 3097, while mist gets 3106, so the haze blends
            // over both.
            materials[i] = new(shader) {
                mainTexture = textures[i],
                renderQueue = i == Mist ? 3106 : 3095 + i
            };
        }

        renderer.sharedMaterials = materials;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
    }

    /// <summary>
    /// An absent main camera or zero strength hides the effect. Otherwise age drives every
    /// animation, seed fixes the layout, and side is the horizontal perpendicular to axis.
    /// </summary>
    public void Draw(Vector3 center, Vector3 axis, float seaLevel, float age, float strength, uint seed)
    {
        var camera = Camera.main;
        if (!camera || strength <= 0f) {
            Hide();
            return;
        }

        center.y = seaLevel;
        root.transform.position = center;
        vertices.Clear();
        uv.Clear();
        colors.Clear();
        mist.Clear();
        foreach (var layer in triangles) {
            layer.Clear();
        }
        var side = Vector3.Cross(Vector3.up, axis);
        var right = camera.transform.right;
        var up = camera.transform.up;
        eyeOffset = camera.transform.position - center;
        eyeOffset.y = 0f;
        waveOrigin = center + eyeOffset;
        // Raising the frame stamp invalidates every cached wave height at once.
        waveFrame++;

        DrawMist(center, axis, side, camera.transform, age, strength, seed);
        DrawBubbles(center, side, right, up, age, strength, seed);

        // Clearing first stops the old index lists from pointing past a shorter new vertex list.
        // Bounds are then recalculated once, after all submeshes are set.
        mesh.Clear();
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uv);
        mesh.SetColors(colors);
        mesh.subMeshCount = triangles.Length;
        for (int i = 0; i < triangles.Length; i++) {
            mesh.SetTriangles(triangles[i], i, false);
        }
        mesh.RecalculateBounds();
        root.SetActive(vertices.Count > 0);
    }

    private void DrawMist(Vector3 center, Vector3 axis, Vector3 side, Transform camera, float age, float strength,
        uint seed)
    {
        bool night = EnvMan.IsNight();
        var dark = night ? new Color(0.23f, 0.4f, 0.24f) : new Color(0.34f, 0.53f, 0.26f);
        var light = night ? new Color(0.42f, 0.61f, 0.37f) : new Color(0.54f, 0.69f, 0.4f);
        // A golden-angle spiral with square-root radius spreads 196 large puffs evenly over a
        // disc. For example, i = 0 sits at about 14.4 units and i = 195 at about 285.6.
        for (uint i = 0; i < 196; i++) {
            float h = OceanGlow.UnitHash(Key(seed, i));
            float distance = Mathf.Sqrt((i + 0.5f) / 196f) * 286f;
            float angle = i * 2.399963f + h * 0.13f;
            var position = axis * (Mathf.Cos(angle) * distance + 5f * Mathf.Sin(age * 0.12f + h * 13f))
                           + side * (Mathf.Sin(angle) * distance);
            // Large puffs are invisible within 45 units of the eye and reach full strength at 96,
            // leaving the near field to the detailed puffs.
            float farFade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(45f, 96f, (position - eyeOffset).magnitude));
            position.y = 7f + 8f * h;
            var color = Color.Lerp(dark, light, h);
            color.a = strength * farFade * (0.33f + 0.16f * h);
            mist.Add(new() {
                Position = position,
                Size = new(34f + 22f * h, 4.8f + 7f * h),
                Color = color,
                Depth = Vector3.Dot(position, camera.forward)
            });
        }

        // A 13 x 13 block of 12-unit cells around the eye, each holding one jittered, heaving
        // detailed puff. These vanish beyond about 306 units from the centre and fade out between
        // 46 and 86 units from the eye.
        int cellX = Mathf.FloorToInt(eyeOffset.x / 12f);
        int cellZ = Mathf.FloorToInt(eyeOffset.z / 12f);
        for (int z = cellZ - 6; z <= cellZ + 6; z++) {
            for (int x = cellX - 6; x <= cellX + 6; x++) {
                uint cell = CellKey(seed, x, z);
                float h = OceanGlow.UnitHash(cell);
                float heave = Mathf.Sin(age * 0.16f + 19f * h);
                var position = new Vector3((x + h) * 12f, 0f, (z + OceanGlow.UnitHash(cell ^ 0x85EBCA6Bu)) * 12f);
                position += axis * (2.7f * heave);
                float edgeFade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(272f, 306f, position.magnitude));
                float nearFade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(46f, 86f,
                    (position - eyeOffset).magnitude));
                if (edgeFade * nearFade <= 0.01f) {
                    continue;
                }
                position.y = 1.9f + 3.6f * h + 0.48f * heave;
                var color = Color.Lerp(dark, light, h);
                color.a = strength * edgeFade * nearFade * (0.4f + 0.19f * h);
                mist.Add(new() {
                    Position = position,
                    Size = new(9.5f + 6.5f * h, 2.1f + 2.05f * h),
                    Color = color,
                    Depth = Vector3.Dot(position, camera.forward),
                    Detailed = true
                });
            }
        }

        // Sorted far to near along the camera's forward axis so blended puffs draw back to front.
        mist.Sort((a, b) => b.Depth.CompareTo(a.Depth));
        foreach (var puff in mist) {
            if (puff.Detailed) {
                // The eye is passed relative to the centre because puff positions are local.
                SoftPuff(puff, camera.position - center, camera.right, camera.up, camera.forward);
            } else if (puff.Color.a > 0.006f) {
                Quad(puff.Position, camera.right * puff.Size.x, camera.up * puff.Size.y, puff.Color, Mist);
            }
        }
    }

    /// <summary>
    /// Draws a puff as a 7 x 5 vertex grid that fades out near the water surface and near the camera.
    /// </summary>
    private void SoftPuff(Puff puff, Vector3 eye, Vector3 right, Vector3 up, Vector3 forward)
    {
        // u and v run from 0 to 1 across the grid, so vertices span plus or minus Size around the
        // puff centre.
        const int Columns = 7, Rows = 5;
        const float MinimumClearance = 0.37f;
        var layer = triangles[Mist];
        for (int y = 0; y < Rows; y++) {
            for (int x = 0; x < Columns; x++) {
                float u = x / (float)(Columns - 1);
                float v = y / (float)(Rows - 1);
                var position = puff.Position
                               + right * ((2f * u - 1f) * puff.Size.x)
                               + up * ((2f * v - 1f) * puff.Size.y);
                // Height above the interpolated wave surface. The vertex is fully hidden below
                // 0.37 and fully shown above 1.9.
                float clearance = position.y - SampleWave(position - eyeOffset);
                float waveFade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(MinimumClearance, 1.9f, clearance));
                float depth = Vector3.Dot(position - eye, forward);
                // Fades vertices closer than 0.65 units in front of the eye and keeps them whole
                // beyond 3.5 units.
                float cameraFade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.65f, 3.5f, depth));
                var color = puff.Color;
                color.a *= waveFade * cameraFade;
                // Each cell is closed by this vertex together with its neighbours in the previous
                // row and column.
                int first = vertices.Count;
                vertices.Add(position);
                uv.Add(new(u, v));
                colors.Add(color);
                // Skip cells whose four corners are all fully transparent.
                if (y != 0 && x != 0 && ((colors[first - Columns - 1].a | colors[first - Columns].a
                        | colors[first - 1].a | colors[first].a) != 0)) {
                    layer.Add(first - Columns - 1);
                    layer.Add(first - Columns);
                    layer.Add(first);
                    layer.Add(first - Columns - 1);
                    layer.Add(first);
                    layer.Add(first - 1);
                }
            }
        }
    }

    /// <summary>
    /// Bilinearly interpolates the water height around the eye from a 97 x 97 grid sampled once per frame.
    /// </summary>
    private float SampleWave(Vector3 point)
    {
        // Converts the offset from the eye into grid units centred on 48. For example, x = 3 gives
        // column 49.5, so left is 49 and the blend is 0.5. Clamping to 95.999 keeps left + 1
        // inside the grid, so farther points take the edge height.
        float column = Mathf.Clamp(point.x / WaterStep + (WaterGrid - 1) / 2f, 0f, WaterGrid - 1.001f);
        float row = Mathf.Clamp(point.z / WaterStep + (WaterGrid - 1) / 2f, 0f, WaterGrid - 1.001f);
        int left = Mathf.FloorToInt(column), lower = Mathf.FloorToInt(row);
        float bottom = Mathf.Lerp(WaveAt(left, lower), WaveAt(left + 1, lower), column - left);
        float top = Mathf.Lerp(WaveAt(left, lower + 1), WaveAt(left + 1, lower + 1), column - left);
        return Mathf.Lerp(bottom, top, row - lower);
    }

    private float WaveAt(int column, int row)
    {
        int index = row * WaterGrid + column;
        // Only cells that are actually touched are queried, at most once per frame.
        if (waveSamples[index] != waveFrame) {
            float level = Floating.GetWaterLevel(waveOrigin + new Vector3((column - 48) * WaterStep, 0f,
                (row - 48) * WaterStep), ref water);
            // Stored relative to sea level. Any level more than 8 units below it counts as 0.
            waveHeights[index] = level > waveOrigin.y - 8f ? level - waveOrigin.y : 0f;
            waveSamples[index] = waveFrame;
        }
        return waveHeights[index];
    }

    private void DrawBubbles(Vector3 center, Vector3 side, Vector3 right, Vector3 up, float age, float strength, uint seed)
    {
        // A 7 x 7 block of 15-unit cells around the eye. The seed is XORed so this layout is
        // independent of the mist cells.
        int cellX = Mathf.FloorToInt(eyeOffset.x / 15f);
        int cellZ = Mathf.FloorToInt(eyeOffset.z / 15f);
        for (int z = cellZ - 3; z <= cellZ + 3; z++) {
            for (int x = cellX - 3; x <= cellX + 3; x++) {
                uint cell = CellKey(seed ^ 0xC2B2AE35u, x, z);
                float randomPhase = OceanGlow.UnitHash(cell);
                var position = new Vector3((x + randomPhase) * 15f, 0f,
                    (z + OceanGlow.UnitHash(cell ^ 0x27D4EB2Fu)) * 15f);
                // Cells more than 300 units from the centre or 52 from the eye are dropped before
                // any water query is made.
                if (position.sqrMagnitude > 300f * 300f || (position - eyeOffset).sqrMagnitude > 52f * 52f) {
                    continue;
                }
                // One water query per surviving cell; the three lanes share its height.
                float surface = Floating.GetWaterLevel(center + position, ref water);
                if (surface < center.y - 8f) {
                    continue;
                }
                // Local height, set slightly above the surface.
                position.y = surface - center.y + 0.08f;

                // A per-cell phase in [0, 1) with its own speed and offset, so cells are out of
                // step.
                float phase = Mathf.Repeat(age * (0.16f + 0.13f * randomPhase)
                              + OceanGlow.UnitHash(cell ^ 0x85EBCA6Bu), 1f);
                for (int lane = 0; lane < 3; lane++) {
                    // Three bubbles per cell start 0.105 of a cycle apart. Each rises while life
                    // is below 0.42, then spreads as a ring until 0.65, and is hidden for the rest
                    // of the cycle. A cycle lasts 1 / (0.16 + 0.13 * randomPhase) units of age,
                    // e.g. 6.25 at randomPhase 0.
                    float life = Mathf.Repeat(phase + lane * 0.105f, 1f);
                    if (life >= 0.65f) {
                        continue;
                    }
                    float rise = Mathf.Clamp01(life / 0.42f);
                    // Lanes 0, 1 and 2 sit left of, on and right of the cell point along side.
                    var point = position + side * ((lane - 1) * (0.43f + randomPhase * 0.46f));
                    if (life < 0.42f) {
                        // Rises from 0.24 below the surface to between 0.68 and 1.0 above it. The
                        // sin term makes the bubble fade in and out at both ends of its rise.
                        point.y += Mathf.Lerp(-0.24f, 0.68f + randomPhase * 0.32f, rise);
                        float size = 0.13f + 0.13f * randomPhase + 0.09f * lane;
                        var color = new Color(0.68f, 0.7f, 0.36f,
                            strength * Mathf.Sin(rise * Mathf.PI) * 0.78f);
                        Quad(point, right * size, up * size, color, Bubble);
                    } else {
                        // For example, life 0.535 gives burst 0.5 and alpha strength times 0.275.
                        float burst = Mathf.InverseLerp(0.42f, 0.65f, life);
                        float ringRadius = 0.24f + burst * (0.82f + 0.56f * randomPhase);
                        var color = new Color(0.64f, 0.65f, 0.39f,
                            strength * (1f - burst) * 0.55f);
                        // World right and forward axes make the ring lie flat on the water instead
                        // of facing the camera.
                        Quad(point, Vector3.right * ringRadius, Vector3.forward * ringRadius, color, Ripple);
                    }
                }
            }
        }
    }

    private static uint Key(uint seed, uint index)
    {
        // Multiplication binds tighter than XOR. The + 1 keeps index 0 from returning the seed
        // unchanged.
        return seed ^ (index + 1u) * 0x9E3779B9u;
    }

    private static uint CellKey(uint seed, int x, int z)
    {
        // Both products wrap on overflow instead of throwing, for any cell coordinate.
        return seed ^ unchecked((uint)(x * unchecked((int)0x9E3779B9))
            ^ unchecked((uint)(z * unchecked((int)0x85EBCA6B))));
    }

    /// <summary>
    /// x and y are half-extents, so the quad spans point plus or minus each of them; corners go
    /// anticlockwise from bottom-left.
    /// </summary>
    private void Quad(Vector3 point, Vector3 x, Vector3 y, Color32 color, int material)
    {
        int first = vertices.Count;
        vertices.Add(point - x - y);
        vertices.Add(point + x - y);
        vertices.Add(point + x + y);
        vertices.Add(point - x + y);
        uv.Add(new(0f, 0f));
        uv.Add(new(1f, 0f));
        uv.Add(new(1f, 1f));
        uv.Add(new(0f, 1f));
        for (int i = 0; i < 4; i++) {
            colors.Add(color);
        }
        var layer = triangles[material];
        layer.Add(first);
        layer.Add(first + 1);
        layer.Add(first + 2);
        layer.Add(first);
        layer.Add(first + 2);
        layer.Add(first + 3);
    }

    /// <summary>
    /// Builds an alpha-only 64 x 64 sprite with white RGB. Mist is a soft disc shaded by a fixed
    /// Perlin patch, so every puff shares one pattern. Ripples and bubbles are rings at radius
    /// 0.74, 0.16 and 0.19 wide. Bubbles also brighten toward the top: v = -1 scales alpha by 0.21,
    /// and v = 1 by 1.
    /// </summary>
    private static Texture2D MakeTexture(int kind)
    {
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        var pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++) {
            for (int x = 0; x < 64; x++) {
                float u = x * 2f / 63f - 1f;
                float v = y * 2f / 63f - 1f;
                float radius = Mathf.Sqrt(u * u + v * v);
                float alpha;
                if (kind == Mist) {
                    float edge = Mathf.Clamp01(1f - radius * radius);
                    float clot = Mathf.PerlinNoise(8f + u * 2.7f, 14f + v * 3.2f);
                    alpha = edge * edge * (0.49f + 0.45f * clot);
                } else {
                    float ring = Mathf.Clamp01(1f - Mathf.Abs(radius - 0.74f) / (kind == Ripple ? 0.16f : 0.19f));
                    alpha = ring * ring * (kind == Ripple ? 0.84f : Mathf.Clamp01(0.69f + v * 0.48f));
                }
                pixels[y * 64 + x] = new(255, 255, 255, (byte)(alpha * 255f));
            }
        }
        texture.SetPixels32(pixels);
        // Passing true drops the CPU copy of the pixels after upload.
        texture.Apply(false, true);
        return texture;
    }

    public void Hide()
    {
        if (root.activeSelf) {
            root.SetActive(false);
        }
        // Clearing the cached volume makes the next water query start afresh.
        water = null;
    }

    public void Dispose()
    {
        // Destroys the root and every object it owns: the mesh, three materials and three
        // textures.
        UnityEngine.Object.Destroy(root);
        UnityEngine.Object.Destroy(mesh);
        foreach (var material in materials) {
            UnityEngine.Object.Destroy(material);
        }
        foreach (var texture in textures) {
            UnityEngine.Object.Destroy(texture);
        }
    }

    /// <summary>
    /// Detailed puffs are drawn as SoftPuff grids; the others are drawn as single quads.
    /// </summary>
    private struct Puff
    {
        public Vector3 Position;
        public Vector2 Size;
        public Color Color;
        public float Depth;
        public bool Detailed;
    }
}
