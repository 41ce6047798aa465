/*
 * Rebuilds one dynamic mesh every frame around a root placed at the water surface under the
 * vortex. Submesh 0 holds foam ribbons on the water, and submesh 1 holds camera-facing cloud quads
 * near the funnel top. Draw clears all buffers and lets the particle mist draw. It then queues the
 * cloud wisps, sorts them back to front and appends them. Next it adds the foam, lets the fish and
 * debris layers draw, and finally uploads the lists. FunnelAxis and FunnelRadius define the funnel
 * shape that the mist and fish code also sample. Hide deactivates everything, and Dispose destroys
 * the root, mesh, materials and generated textures.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace OceanPhenomena;

/// <summary>Myst, molntak och skumband för ett skydrag.</summary>
internal sealed class WaterspoutVisual : System.IDisposable
{
    internal const float FunnelHeight = 150f;
    private const int TextureSize = 64;
    private readonly GameObject root;
    private readonly Mesh mesh;
    private readonly Material material;
    private readonly Texture2D texture;
    private readonly Material foamMaterial;
    private readonly Texture2D foamTexture;
    private readonly Material fallbackMistMaterial;
    private readonly WaterspoutMist mist;
    private readonly WaterspoutFlyingObjects fishShoal;
    private readonly WaterspoutFlyingObjects flyingDebris;
    /// <summary>
    /// Vertex, UV and colour lists stay index-aligned, and both index lists point into them.
    /// </summary>
    private readonly List<Vector3> vertices = new(3900);
    private readonly List<Vector2> uvs = new(3900);
    private readonly List<Color32> colors = new(3900);
    private readonly List<int> indices = new(3100);
    private readonly List<int> foamIndices = new(2600);
    private readonly List<Wisp> wisps = new(512);
    private WaterVolume? water;
    /// <summary>
    /// Camera axes are cached per Draw. QueueWisp uses them for depth and AddWisp uses them for
    /// billboarding.
    /// </summary>
    private Vector3 right;
    private Vector3 up;
    private Vector3 forward;

    public WaterspoutVisual(Shader shader)
    {
        // The root is hidden from the hierarchy, never saved, kept across scene loads, and
        // inactive until the first Draw.
        root = new GameObject("Ocean Phenomena - Waterspout") { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(root);
        root.SetActive(false);
        fishShoal = new WaterspoutFlyingObjects(root.transform, debris: false);
        flyingDebris = new WaterspoutFlyingObjects(root.transform, debris: true);
        texture = CreateMistTexture();
        foamTexture = CreateFoamTexture();
        material = new Material(shader) { mainTexture = texture, renderQueue = 3110 };
        foamMaterial = new Material(shader) { mainTexture = foamTexture, renderQueue = 3090 };
        fallbackMistMaterial = new Material(shader) { mainTexture = texture, renderQueue = 3105 };
        mist = new WaterspoutMist(root.transform, fallbackMistMaterial);
        mesh = new Mesh { name = "Waterspout mist" };
        mesh.MarkDynamic();
        root.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = root.AddComponent<MeshRenderer>();
        // Material slots match submesh indices: slot 0 is foam and slot 1 is wisps. Their queues
        // (3090, 3110) draw the foam first.
        renderer.sharedMaterials = new[] { foamMaterial, material };
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
    }

    public void Draw(Vector3 position, Vector3 velocity, float seaLevel, float age,
        float strength, uint seed, bool night)
    {
        Camera? camera = Camera.main;
        if (!camera)
        {
            Hide();
            return;
        }
        position.y = seaLevel;
        float water_level = Floating.GetWaterLevel(position, ref water);
        // Uses the local water surface unless it lies more than 8 m below sea level. In that case
        // the root stays at seaLevel.
        if (water_level > seaLevel - 8f) position.y = water_level;
        root.transform.position = position;
        right = camera.transform.right;
        up = camera.transform.up;
        forward = camera.transform.forward;
        vertices.Clear();
        uvs.Clear();
        colors.Clear();
        indices.Clear();
        foamIndices.Clear();
        wisps.Clear();
        float phase = OceanGlow.UnitHash(seed) * 11f;
        float spin = (seed & 1u) == 0u ? 1f : -1f;
        root.SetActive(true);
        // Passes the camera position relative to the root because the mist particles simulate in
        // local space.
        mist.Draw(camera.transform.position - position, age, strength, phase, spin);
        DrawCloudDeck(age, strength, phase, spin, night);
        // Sorts by descending depth along the camera's forward axis, so far wisps are appended,
        // and therefore drawn, before near ones.
        wisps.Sort((Wisp first, Wisp second) => second.Depth.CompareTo(first.Depth));
        foreach (Wisp wisp in wisps) AddWisp(wisp);
        DrawFoam(position, velocity, seaLevel, age, strength, phase, spin);
        fishShoal.Draw(age, strength, phase, spin, seed);
        flyingDebris.Draw(age, strength, phase, spin, seed ^ 0xA341316Cu);
        // Clearing first keeps the previous frame's indices from referring past the new vertex
        // count.
        mesh.Clear();
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetColors(colors);
        mesh.subMeshCount = 2;
        // Passing false skips per-call bounds work, because bounds are recomputed once below.
        mesh.SetTriangles(foamIndices, 0, false);
        mesh.SetTriangles(indices, 1, false);
        mesh.RecalculateBounds();
    }

    private void DrawCloudDeck(float age, float strength, float phase, float spin, bool night)
    {
        Color low = night ? new Color(0.16f, 0.20f, 0.28f) : new Color(0.22f, 0.27f, 0.31f);
        Color high = night ? new Color(0.33f, 0.40f, 0.49f) : new Color(0.49f, 0.56f, 0.61f);
        const int LayerCount = 36;
        // Cloud layers circle a point 147 m up the 150 m axis.
        Vector3 top = FunnelAxis(147f, age, phase);
        for (uint layer = 0u; layer < LayerCount; layer++)
        {
            float jitter = OceanGlow.UnitHash(layer ^ 0xE120FC15u); float angle = layer * 2.399963f + phase + spin * age * (0.18f + 0.09f * jitter);
            // The square root spreads layers from 5 m to 49 m. For example, layer 0 gives
            // sqrt(0.5/36) ≈ 0.118, so 5 + 44·0.118 ≈ 10.2 m.
            float basePolar = Mathf.Lerp(5f, 49f, Mathf.Sqrt((layer + 0.5f) / LayerCount));
            // Lays the layers on an ellipse, with x stretched by 1.18 and z squashed by 0.83, and
            // lifts each by its hash.
            Vector3 point = top + new Vector3(Mathf.Cos(angle) * basePolar * 1.18f,
                (jitter - 0.33f) * 14f, Mathf.Sin(angle) * basePolar * .83f);
            // Layers beyond 28 m fade toward zero at 62 m. For example, the outermost layer near
            // 49 m keeps a factor of 1 − 21/34 ≈ 0.38.
            float visibility = (1f - Mathf.InverseLerp(28f, 62f, basePolar)) * (0.29f + 0.18f * jitter);
            QueueWisp(point, 9.5f + 11.5f * jitter, 4.5f + 4.1f * jitter, (jitter - 0.5f) * .45f,
                Color.Lerp(low, high, jitter), strength * visibility);
        }
    }

    /// <summary>
    /// Axis sway grows with height, up to t·10.5 m in x and t·8 m in z. At the water (t = 0) the
    /// offset is zero, so the base stays on the root while the top drifts with age and phase.
    /// </summary>
    internal static Vector3 FunnelAxis(float altitude, float age, float phase)
    {
        float t = altitude / FunnelHeight;
        return new Vector3(Mathf.Sin(t * 2.7f + phase + age * .33f) * (t * 10.5f), altitude,
            Mathf.Cos(t * 2.2f + phase + age * .28f) * (t * 8f));
    }
    /// <summary>
    /// Radius grows from 5.8 m at the base to 27.3 m at 150 m. For example, at 37.5 m (t = 0.25) it
    /// is 5.8 + 6.5 + 0.53 ≈ 12.8 m.
    /// </summary>
    internal static float FunnelRadius(float altitude)
    {
        float t = altitude / FunnelHeight;
        return 5.8f + 13f * Mathf.Sqrt(t) + 8.5f * t * t;
    }

    private void DrawFoam(Vector3 position, Vector3 velocity, float seaLevel, float age,
        float strength, float phase, float spin)
    {
        // Draws one closed ring around the base, then three trailing spiral arms.
        DrawFoamBand(position, velocity, seaLevel, age, strength, phase, spin, 0, true);
        for (int arm = 0; arm < 3; arm++)
            DrawFoamBand(position, velocity, seaLevel, age, strength, phase, spin, arm, false);
    }

    private void DrawFoamBand(Vector3 position, Vector3 velocity, float seaLevel, float age,
        float strength, float phase, float spin, int arm, bool ring)
    {
        const int Steps = 50;
        // The ring uses 64 segments and each arm uses 50. The loop runs segments + 1 steps, so the
        // ring closes because t = 1 lands a full turn after t = 0.
        int segments = ring ? 64 : Steps;
        // Arms are spaced 2.09 rad apart, roughly a third of a turn.
        float armOffset = arm * 2.09f;
        // Arm opacity is full until age 12, then falls linearly to 38% at age 40 and stays there.
        float ageFade = 1f - .62f * Mathf.InverseLerp(12f, 40f, age);
        int previous = -1;
        for (int step = 0; step <= segments; step++)
        {
            float t = step / (float)segments;
            float angle = ring
                ? phase + spin * age * 4.35f + t * Mathf.PI * 2f
                : phase + armOffset + spin * (age * (2.025f + arm * .165f) - t * (4.8f + arm * .55f));
            var radial = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            float noise = Mathf.PerlinNoise(7.2f + radial.x * 2.3f + arm * 5f,
                8.3f + radial.z * 2.3f + age * .17f);
            float polar = ring
                ? 8.8f + 2.6f * (noise - .5f)
                : 8.3f + (21f + 2.7f * arm) * Mathf.Pow(t, 1.22f) + 3.4f * (noise - .5f);
            float width = (ring ? 2.7f : Mathf.Lerp(2.65f, 1.5f, t)) * (.68f + .65f * noise);
            // Later arm points are shifted back against the drift velocity, by up to 13 s worth at
            // the tip, so the arms trail behind a moving vortex.
            Vector3 origin = ring ? position : position - velocity * (Mathf.Min(age, 13f) * t * t);
            Vector3 inner = origin + radial * (polar - width);
            Vector3 center = origin + radial * polar;
            Vector3 outer = origin + radial * (polar + width);
            // A point with no water under it breaks the ribbon. Resetting previous means no quads
            // bridge the gap.
            if (!PlaceFoam(ref inner, seaLevel) || !PlaceFoam(ref center, seaLevel) || !PlaceFoam(ref outer, seaLevel))
            {
                previous = -1;
                continue;
            }
            float opacity = ring ? .64f : Mathf.Sin(t * Mathf.PI) * ageFade * (.57f - t * .24f);
            float breakup = Mathf.PerlinNoise(18f + t * 14f + arm * 3f, phase + age * .34f);
            opacity *= ring ? Mathf.Lerp(.38f, 1f, Mathf.InverseLerp(.2f, .76f, noise))
                : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.36f, .68f, breakup));
            Color32 color = new Color(.76f, .84f, .85f, opacity * strength);
            int index = vertices.Count;
            // Stores vertices relative to the root, which sits at position.
            vertices.Add(inner - position);
            vertices.Add(center - position);
            vertices.Add(outer - position);
            // The ring's U coordinate scrolls against the spin, and the arms' U coordinate scrolls
            // outward with age. V runs across the band, from inner (0) to outer (1).
            float scroll = ring ? t * 5f - age * .57f * spin : t * 4.5f + age * .93f + arm * .31f;
            uvs.Add(new Vector2(scroll, 0f));
            uvs.Add(new Vector2(scroll, .5f));
            uvs.Add(new Vector2(scroll, 1f));
            colors.Add(color);
            colors.Add(color);
            colors.Add(color);
            if (previous >= 0)
            {
                // Emits two quads per step, inner to centre and centre to outer, each as two
                // triangles linking the previous triple to this one.
                for (int segment = 0; segment < 2; segment++)
                {
                    foamIndices.Add(previous + segment); foamIndices.Add(index + segment); foamIndices.Add(index + segment + 1);
                    foamIndices.Add(previous + segment); foamIndices.Add(index + segment + 1); foamIndices.Add(previous + segment + 1);
                }
            }
            previous = index;
        }
    }

    private bool PlaceFoam(ref Vector3 point, float seaLevel)
    {
        point.y = seaLevel;
        float level = Floating.GetWaterLevel(point, ref water);
        // More than 8 m below sea level counts as no water. Otherwise the point sits 0.13 m above
        // the surface to avoid clipping into it.
        if (level < seaLevel - 8f) return false;
        point.y = level + .13f;
        return true;
    }

    private void QueueWisp(Vector3 point, float width, float height, float angle, Color color, float opacity)
    {
        color.a = Mathf.Clamp01(opacity);
        wisps.Add(new Wisp { Point = point, Width = width, Height = height, Angle = angle, Color = color,
            Depth = Vector3.Dot(point, forward) });
    }

    private void AddWisp(Wisp wisp)
    {
        float c = Mathf.Cos(wisp.Angle), s = Mathf.Sin(wisp.Angle);
        // Quad axes are the camera's right and up vectors rotated by Angle in the view plane, so
        // each wisp faces the camera with a tilt.
        Vector3 r = (right * c + up * s) * wisp.Width;
        Vector3 u = (up * c - right * s) * wisp.Height;
        Vector3 center = wisp.Point;
        int first = vertices.Count;
        vertices.Add(center - r - u);
        vertices.Add(center + r - u);
        vertices.Add(center + r + u);
        vertices.Add(center - r + u);
        uvs.Add(new Vector2(0f, 0f));
        uvs.Add(new Vector2(1f, 0f));
        uvs.Add(new Vector2(1f, 1f));
        uvs.Add(new Vector2(0f, 1f));
        Color32 color = wisp.Color;
        for (int i = 0; i < 4; i++) colors.Add(color);
        indices.Add(first); indices.Add(first + 1); indices.Add(first + 2);
        indices.Add(first); indices.Add(first + 2); indices.Add(first + 3);
    }

    internal static Texture2D CreateMistTexture()
    {
        Texture2D texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        Color32[] pixels = new Color32[TextureSize * TextureSize];
        for (int y = 0; y < TextureSize; y++)
        {
            for (int x = 0; x < TextureSize; x++)
            {
                float u = x / (TextureSize - 1f), v = y / (TextureSize - 1f);
                float dx = 2f * u - 1f, dy = 2f * v - 1f;
                // Circular falloff is 1 at the centre and 0 at and beyond the edge of the
                // inscribed circle. Squaring it below softens the rim.
                float circle = Mathf.Clamp01(1f - dx * dx - dy * dy);
                float noise = .62f * Mathf.PerlinNoise(8.6f + u * 4.4f, 5.8f + v * 5.7f) +
                    .38f * Mathf.PerlinNoise(22.4f + u * 12f, 13.2f + v * 14f);
                // Noise below 0.22 leaves the pixel fully transparent, which breaks the disc into
                // patches.
                float alpha = circle * circle * Mathf.SmoothStep(.22f, 1f, noise);
                pixels[y * TextureSize + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        }
        texture.SetPixels32(pixels);
        // Passing true for makeNoLongerReadable releases the CPU-side pixel copy after upload.
        texture.Apply(false, true);
        return texture;
    }

    internal static Texture2D CreateFoamTexture()
    {
        const int Width = 128, Height = 64;
        Texture2D texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
        {
            wrapModeU = TextureWrapMode.Repeat,
            wrapModeV = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        Color32[] pixels = new Color32[Width * Height];
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                float u = x / (Width - 1f), v = y / (Height - 1f);
                // Samples noise around a circle in u, so the left and right edges match. This
                // matches Repeat wrapping on U and the scrolling foam UVs.
                float angle = u * Mathf.PI * 2f;
                float looped_x = Mathf.Cos(angle), looped_y = Mathf.Sin(angle);
                float coarse = Mathf.PerlinNoise(8f + looped_x * 1.3f, 7f + looped_y * 1.3f + v * 9f);
                float edge = Mathf.PerlinNoise(22f + looped_x * 2.6f, 20f + looped_y * 2.6f + v * 21f + coarse);
                float breakup = Mathf.PerlinNoise(30f + looped_x * 6f, 13f + looped_y * 6f + v * 29f);
                // Fades the top and bottom edges. Opacity is full from v ≈ 0.22 to 0.78, since
                // 1/4.6 ≈ 0.22.
                float vertical = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(v, 1f - v) * 4.6f));
                float froth = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.31f, .72f,
                    coarse * .46f + edge * .43f + breakup * .11f));
                pixels[y * Width + x] = new Color32(255, 255, 255, (byte)(vertical * froth * 255f));
            }
        }
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Also drops the cached water volume, so the next Draw looks it up again.
    /// </summary>
    public void Hide()
    {
        root.SetActive(false);
        fishShoal.Hide();
        flyingDebris.Hide();
        water = null;
    }

    /// <summary>
    /// Destroys the root, which also destroys its renderer and the child mist and flying-object
    /// objects. Then it destroys the separately created assets, including the mist's copied
    /// material.
    /// </summary>
    public void Dispose()
    {
        Object.Destroy(root);
        Object.Destroy(mesh);
        Object.Destroy(material);
        Object.Destroy(texture);
        Object.Destroy(foamMaterial);
        Object.Destroy(foamTexture);
        mist.Dispose();
        Object.Destroy(fallbackMistMaterial);
    }

    private struct Wisp { public Vector3 Point; public float Width, Height, Angle, Depth; public Color Color; }
}
