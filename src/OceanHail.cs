using System;
using System.Collections.Generic;
using UnityEngine;

namespace OceanPhenomena
{
  internal sealed class OceanHail : IDisposable
  {
    private const float Cell = 5.0f;
    private const int Reach = 7;
    private const uint Stones = 3;
    private const float Drop = 40.0f;
    private const float FallSpeed = 24.0f;
    private const float SplashTime = 0.45f;
    private const float Fade = 6.0f;
    private readonly Action onStart;
    private readonly GameObject root;
    private readonly Mesh mesh;
    private readonly Material material;
    private readonly Texture2D texture;
    // 15 x 15 cells of 3 stones each: 4 vertices and 6 indices per stone or ring.
    private readonly List<Vector3> vertices = new List<Vector3>(675 * 4);
    private readonly List<Vector2> uv = new List<Vector2>(675 * 4);
    private readonly List<Color32> colors = new List<Color32>(675 * 4);
    private readonly List<int> triangles = new List<int>(675 * 6);
    private WaterVolume water;
    private World world;
    private double began;
    private double end;
    private uint seed;
    private bool running;

    public OceanHail(Shader shader, Action onStart)
    {
      this.onStart = onStart;
      // Hidden, kept across scene loads, and inactive until Draw produces a stone.
      root = new GameObject("PerfectOceanExperience sea hail") { hideFlags = HideFlags.HideAndDontSave };
      UnityEngine.Object.DontDestroyOnLoad(root); root.SetActive(false);
      mesh = new Mesh { name = "Sea hail stones and splashes" }; mesh.MarkDynamic();
      texture = MakeTexture();
      material = new Material(shader) { mainTexture = texture, renderQueue = 3102 };
      root.AddComponent<MeshFilter>().sharedMesh = mesh;
      MeshRenderer renderer = root.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
      new Terminal.ConsoleCommand("ocean_hail", "[start|stop] - test the ocean sea hail.", RunCommand, optionsFetcher: () => new List<string> { "start", "stop" });
    }

    public bool Draw(World currentWorld, Player player, Ship ship, ZNet network, float seaLevel, bool natural)
    {
      SyncWorld(currentWorld);
      double now = network.GetTimeSeconds();
      if (running && now >= end) Stop();
      if (!running) return false;
      Camera camera = Camera.main;
      if (!camera) { root.SetActive(false); return true; }
      float age = (float)(now - began);
      // Ramps from 0 to 1 over the first 6 s and back to 0 over the last 6 s.
      float envelope = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01(age / Fade)) * Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01((float)(end - now) / Fade));
      Vector3 center = ship ? ship.transform.position : player.transform.position; center.y = seaLevel;
      // A hashed wind slants every stone the same way, 0.22 m sideways per metre of fall.
      float heading = OceanGlow.UnitHash(seed ^ 0x27D4EB2Fu) * Mathf.PI * 2.0f;
      Vector3 fall = new Vector3(Mathf.Cos(heading) * 0.22f, -1.0f, Mathf.Sin(heading) * 0.22f);
      Vector3 right = camera.transform.right;
      float brightness = EnvMan.IsNight() ? 0.45f : 1.0f;
      // A stone falls 40 m at 24 m/s, about 1.67 s, then its ring spreads for 0.45 s.
      float period = Drop / FallSpeed + SplashTime;
      vertices.Clear(); uv.Clear(); colors.Clear(); triangles.Clear();
      // The cells are fixed in the world, so stones do not slide along with a moving ship.
      int cellX = Mathf.FloorToInt(center.x / Cell), cellZ = Mathf.FloorToInt(center.z / Cell);
      for (int z = cellZ - Reach; z <= cellZ + Reach; z++)
      {
        for (int x = cellX - Reach; x <= cellX + Reach; x++)
        {
          Vector3 middle = new Vector3((x + 0.5f) * Cell, seaLevel, (z + 0.5f) * Cell);
          float dx = middle.x - center.x, dz = middle.z - center.z;
          // Thins out between 26 and 35 m from the centre, inside the grid's 35 m reach.
          float edge = 1.0f - Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(26.0f, 35.0f, Mathf.Sqrt(dx * dx + dz * dz)));
          if (edge <= 0.0f) continue;
          // One water sample per cell serves all its stones. Cells over land or without water get
          // no hail.
          float level = Floating.GetWaterLevel(middle, ref water);
          if (level < seaLevel - 8.0f) continue;
          uint cell = unchecked(seed ^ (uint)(x * -1640531527) ^ (uint)(z * -2048144789));
          for (uint slot = 0; slot < Stones; slot++)
          {
            uint stone = unchecked(cell ^ (slot + 1u) * 0x9E3779B9u);
            // Each stone repeats every period with its own phase. The cycle number reseeds its
            // landing spot, so each drop lands somewhere new in the cell.
            float clock = age + OceanGlow.UnitHash(stone) * period;
            int cycle = Mathf.FloorToInt(clock / period);
            float t = clock - cycle * period;
            uint drop = OceanGlow.Hash(unchecked(stone ^ (uint)cycle * 0xC2B2AE35u));
            Vector3 land = new Vector3((x + OceanGlow.UnitHash(drop)) * Cell, level, (z + OceanGlow.UnitHash(drop ^ 0x85EBCA6Bu)) * Cell);
            float height = Drop - t * FallSpeed;
            if (height > 0.0f)
            {
              // fall points down, so subtracting it lifts the stone and moves it upwind. The quad
              // is stretched 0.5 m along the fall as a motion streak.
              float size = 0.035f + 0.03f * OceanGlow.UnitHash(drop ^ 0x27D4EB2Fu);
              Quad(land - fall * height - center, right * size, fall * 0.25f, new Color(0.92f * brightness, 0.96f * brightness, brightness, envelope * edge * 0.85f), 0.0f);
            }
            else
            {
              // The ring lies flat on the water, grows from 0.1 to 0.65 m and fades as it grows.
              float burst = -height / (FallSpeed * SplashTime), radius = 0.1f + 0.55f * burst;
              Color ring = new Color(0.86f * brightness, 0.93f * brightness, 0.97f * brightness, envelope * edge * (1.0f - burst) * 0.7f);
              Quad(land + Vector3.up * 0.06f - center, Vector3.right * radius, Vector3.forward * radius, ring, 0.5f);
            }
          }
        }
      }
      mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0);
      root.transform.position = center; root.SetActive(triangles.Count > 0);
      return true;
    }

    internal void StartShared(World current, double started, double ends)
    {
      SyncWorld(current);
      ulong identifier = unchecked((ulong)world.m_uid);
      // Mixes both halves of the world uid with the start time in milliseconds, so peers given the
      // same world and start time draw the same stones.
      seed = OceanGlow.Hash(unchecked((uint)identifier ^ (uint)(identifier >> 32) ^ (uint)(long)(started * 1000.0)));
      running = true; began = started; end = ends;
    }

    // x and y are half-extents. u picks the half of the texture: 0 for a stone, 0.5 for a ring.
    private void Quad(Vector3 point, Vector3 x, Vector3 y, Color32 color, float u)
    {
      int first = vertices.Count;
      vertices.Add(point - x - y); vertices.Add(point + x - y); vertices.Add(point + x + y); vertices.Add(point - x + y);
      uv.Add(new Vector2(u, 0.0f)); uv.Add(new Vector2(u + 0.5f, 0.0f)); uv.Add(new Vector2(u + 0.5f, 1.0f)); uv.Add(new Vector2(u, 1.0f));
      for (int index = 0; index < 4; index++) colors.Add(color);
      triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
      triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 3);
    }

    private static Texture2D MakeTexture()
    {
      // The left half is a soft round stone and the right half a thin ring, so stones and splashes
      // share one material. Both are clear at their edges, so neither bleeds into the other.
      Texture2D result = new Texture2D(64, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
      Color32[] pixels = new Color32[64 * 32];
      for (int y = 0; y < 32; y++)
      {
        for (int x = 0; x < 64; x++)
        {
          float u = (x % 32) * 2.0f / 31.0f - 1.0f, v = y * 2.0f / 31.0f - 1.0f;
          float radius = Mathf.Sqrt(u * u + v * v);
          float alpha = x < 32 ? Mathf.Clamp01(1.0f - radius * radius) : Mathf.Clamp01(1.0f - Mathf.Abs(radius - 0.76f) / 0.16f);
          pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(alpha * alpha * 255.0f));
        }
      }
      // No mipmaps, and the CPU copy is released.
      result.SetPixels32(pixels); result.Apply(false, true);
      return result;
    }

    private void RunCommand(Terminal.ConsoleEventArgs args)
    {
      string action = args.Length == 2 ? args[1].ToLowerInvariant() : "";
      if (action != "start" && action != "stop") { args.Context.AddString("Usage: ocean_hail start|stop"); return; }
      if (!ZNet.instance || ZNet.World == null || !Player.m_localPlayer) { args.Context.AddString("Join a world to use ocean_hail."); return; }
      if (action == "stop") { Stop(); args.Context.AddString("Sea hail stopped."); return; }
      onStart(); double now = ZNet.instance.GetTimeSeconds();
      StartShared(ZNet.World, now, now + OceanEventState.DurationFor(8));
      args.Context.AddString("Sea hail started for two minutes.");
    }

    private void SyncWorld(World next)
    {
      // Changing worlds stops the hail.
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
