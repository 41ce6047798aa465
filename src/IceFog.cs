using System;
using System.Collections.Generic;
using UnityEngine;

namespace OceanPhenomena
{
  internal sealed class IceFog : IDisposable
  {
    private const float Cell = 16.0f;
    private const int Reach = 6;
    private const float Fade = 10.0f;
    private readonly Action onStart;
    private readonly GameObject root;
    private readonly Mesh mesh;
    private readonly Material material;
    private readonly Texture2D texture;
    // 13 x 13 cells of one puff each: 4 vertices and 6 indices per puff.
    private readonly List<Vector3> vertices = new List<Vector3>(169 * 4);
    private readonly List<Vector2> uv = new List<Vector2>(169 * 4);
    private readonly List<Color32> colors = new List<Color32>(169 * 4);
    private readonly List<int> triangles = new List<int>(169 * 6);
    private WaterVolume water;
    private World world;
    private double began;
    private double end;
    private uint seed;
    private bool running;

    public IceFog(Shader shader, Action onStart)
    {
      this.onStart = onStart;
      // Hidden, kept across scene loads, and inactive until Draw produces a puff.
      root = new GameObject("PerfectOceanExperience ice fog") { hideFlags = HideFlags.HideAndDontSave };
      UnityEngine.Object.DontDestroyOnLoad(root); root.SetActive(false);
      mesh = new Mesh { name = "Ice fog puffs" }; mesh.MarkDynamic();
      texture = MakeTexture();
      material = new Material(shader) { mainTexture = texture, renderQueue = 3104 };
      root.AddComponent<MeshFilter>().sharedMesh = mesh;
      MeshRenderer renderer = root.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
      new Terminal.ConsoleCommand("ocean_icefog", "[start|stop] - test the ocean ice fog.", RunCommand, optionsFetcher: () => new List<string> { "start", "stop" });
    }

    public bool Draw(World currentWorld, Player player, ZNet network, float seaLevel, bool natural)
    {
      SyncWorld(currentWorld);
      double now = network.GetTimeSeconds();
      if (running && now >= end) Stop();
      if (!running) return false;
      Camera camera = Camera.main;
      if (!camera) { root.SetActive(false); return true; }
      float age = (float)(now - began);
      // Ramps from 0 to 1 over the first 10 s and back to 0 over the last 10 s.
      float envelope = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01(age / Fade)) * Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01((float)(end - now) / Fade));
      Vector3 center = player.transform.position; center.y = seaLevel;
      // The whole bank drifts at 1.4 m/s along a heading hashed from the seed, so the puffs depend
      // only on the world, the start time and the age.
      float heading = OceanGlow.UnitHash(seed ^ 0x27D4EB2Fu) * Mathf.PI * 2.0f;
      Vector3 drift = new Vector3(Mathf.Cos(heading), 0.0f, Mathf.Sin(heading)) * (age * 1.4f);
      Transform view = camera.transform;
      bool night = EnvMan.IsNight();
      vertices.Clear(); uv.Clear(); colors.Clear(); triangles.Clear();
      // Cells are fixed in the drifting frame, and the grid is centred on the player's cell there.
      int cellX = Mathf.FloorToInt((center.x - drift.x) / Cell), cellZ = Mathf.FloorToInt((center.z - drift.z) / Cell);
      for (int z = cellZ - Reach; z <= cellZ + Reach; z++)
      {
        for (int x = cellX - Reach; x <= cellX + Reach; x++)
        {
          uint cell = unchecked(seed ^ (uint)(x * -1640531527) ^ (uint)(z * -2048144789));
          float h = OceanGlow.UnitHash(cell);
          Vector3 point = new Vector3((x + h) * Cell, seaLevel, (z + OceanGlow.UnitHash(cell ^ 0x85EBCA6Bu)) * Cell) + drift;
          // Puffs thin out between 55 and 92 m from the player, inside the grid's 96 m reach, so
          // cells enter and leave the grid unseen.
          float dx = point.x - center.x, dz = point.z - center.z;
          float edge = 1.0f - Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(55.0f, 92.0f, Mathf.Sqrt(dx * dx + dz * dz)));
          if (edge <= 0.0f) continue;
          // Land, or a missing water volume, falls back to sea level.
          float level = Floating.GetWaterLevel(point, ref water);
          if (level < seaLevel - 8.0f) level = seaLevel;
          float width = 11.0f + 7.0f * h, height = 3.2f + 2.4f * OceanGlow.UnitHash(cell ^ 0xC2B2AE35u);
          // The centre sits 0.8 of the half-height up, so the faint lower rim of the puff meets the
          // water and the denser middle floats above it.
          point.y = level + 0.5f + 0.8f * height + 0.35f * Mathf.Sin(age * 0.21f + h * 17.0f);
          // Gone nearer than 1.5 m in front of the camera and full beyond 6 m, so the camera
          // never clips a puff face on. Points behind the camera vanish.
          float near = Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(1.5f, 6.0f, Vector3.Dot(point - view.position, view.forward)));
          Color color = night ? Color.Lerp(new Color(0.33f, 0.37f, 0.41f), new Color(0.39f, 0.41f, 0.45f), h) : Color.Lerp(new Color(0.78f, 0.86f, 0.93f), new Color(0.93f, 0.96f, 1.0f), h);
          color.a = envelope * edge * near * (0.3f + 0.18f * h);
          // Puffs share nearly one colour, so they are not sorted: the blend order barely shows.
          if (color.a > 0.004f) Quad(point - center, view.right * width, view.up * height, color);
        }
      }
      mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0);
      root.transform.position = center; root.SetActive(triangles.Count > 0);
      return true;
    }

    internal void StartScheduled(World current, double now)
    {
      SyncWorld(current);
      ulong identifier = unchecked((ulong)world.m_uid);
      // Mixes both halves of the world uid with the start time in milliseconds, so peers given the
      // same world and start time rebuild the same bank.
      seed = OceanGlow.Hash(unchecked((uint)identifier ^ (uint)(identifier >> 32) ^ (uint)(long)(now * 1000.0)));
      running = true; began = now; end = now + OceanEventState.DurationFor(7);
    }

    // x and y are half-extents, so the quad spans point ± x ± y.
    private void Quad(Vector3 point, Vector3 x, Vector3 y, Color32 color)
    {
      int first = vertices.Count;
      vertices.Add(point - x - y); vertices.Add(point + x - y); vertices.Add(point + x + y); vertices.Add(point - x + y);
      uv.Add(new Vector2(0.0f, 0.0f)); uv.Add(new Vector2(1.0f, 0.0f)); uv.Add(new Vector2(1.0f, 1.0f)); uv.Add(new Vector2(0.0f, 1.0f));
      for (int index = 0; index < 4; index++) colors.Add(color);
      triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
      triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 3);
    }

    private static Texture2D MakeTexture()
    {
      Texture2D result = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
      Color32[] pixels = new Color32[64 * 64];
      for (int y = 0; y < 64; y++)
      {
        for (int x = 0; x < 64; x++)
        {
          float u = x * 2.0f / 63.0f - 1.0f, v = y * 2.0f / 63.0f - 1.0f;
          // A soft disc broken up by Perlin noise. Texels are white, so the vertex colours set the tint.
          float edge = Mathf.Clamp01(1.0f - (u * u + v * v));
          float clot = Mathf.PerlinNoise(3.0f + u * 2.4f, 7.0f + v * 2.9f);
          pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(edge * edge * (0.5f + 0.45f * clot) * 255.0f));
        }
      }
      // No mipmaps, and the CPU copy is released.
      result.SetPixels32(pixels); result.Apply(false, true);
      return result;
    }

    private void RunCommand(Terminal.ConsoleEventArgs args)
    {
      string action = args.Length == 2 ? args[1].ToLowerInvariant() : "";
      if (action != "start" && action != "stop") { args.Context.AddString("Usage: ocean_icefog start|stop"); return; }
      if (!ZNet.instance || ZNet.World == null || !Player.m_localPlayer) { args.Context.AddString("Join a world to use ocean_icefog."); return; }
      if (action == "stop") { Stop(); args.Context.AddString("Ice fog cleared."); return; }
      onStart(); StartScheduled(ZNet.World, ZNet.instance.GetTimeSeconds());
      args.Context.AddString("Ice fog rolling in for four minutes.");
    }

    private void SyncWorld(World next)
    {
      // Changing worlds stops the fog.
      if (world == next) return; Stop(); world = next;
    }

    public void Stop()
    {
      running = false; root.SetActive(false);
      // Dropped so the next Draw looks up the water volume again.
      water = null;
    }

    public void Dispose()
    {
      // Destroying the root does not free the mesh, material or texture, so each goes separately.
      Stop(); UnityEngine.Object.Destroy(root);
      UnityEngine.Object.Destroy(mesh); UnityEngine.Object.Destroy(material); UnityEngine.Object.Destroy(texture);
    }
  }
}
