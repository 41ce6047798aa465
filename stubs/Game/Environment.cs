// Stand-in for the game's world around the player: WaterVolume tiles and Floating (the water
// level), EnvMan and EnvSetup (environments, day and night, wind), ZoneSystem (water level and
// global keys), WorldGenerator (terrain height and biome), Heightmap, AudioMan, and the few small
// components and helpers the plug-in looks for.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public enum LiquidType { Water, Tar, Lava }

public enum GlobalKeys { defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking, defeated_queen, KilledTroll, killed_surtling, GraveCaveDefeated }

public static class Utils
{
    public static float DistanceXZ(Vector3 first, Vector3 second)
    {
        float x = first.x - second.x, z = first.z - second.z;
        return Mathf.Sqrt(x * x + z * z);
    }
}

/// <summary>A square tile of water whose surface renderer shows it and whose level rolls gently.</summary>
public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();
    public MeshRenderer m_waterSurface;
    public bool m_useGlobalWind = true;
    public float m_surfaceOffset;
    public float m_size = 64f;
    public LiquidType m_liquidType = LiquidType.Water;

    private void Awake() { Instances.Add(this); }
    private void OnDestroy() { Instances.Remove(this); }

    public LiquidType GetLiquidType() { return m_liquidType; }

    public bool Contains(Vector3 point)
    {
        Vector3 center = transform.position;
        return Mathf.Abs(point.x - center.x) <= m_size * 0.5f && Mathf.Abs(point.z - center.z) <= m_size * 0.5f;
    }

    /// <summary>The surface height at a point: the tile's level plus its wind waves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float level = transform.position.y + m_surfaceOffset;
        if (!m_useGlobalWind) return level;
        float time = ZNet.instance ? (float)(ZNet.instance.GetTimeSeconds() % 3600.0) : Time.time;
        float wave = 0.25f * Mathf.Sin(point.x * 0.11f + time * 1.1f) + 0.15f * Mathf.Sin(point.z * 0.17f - time * 0.9f);
        return level + wave * waveFactor;
    }
}

public class Floating : MonoBehaviour
{
    /// <summary>The water level at a point, from the tile under it (the one given first), or
    /// -10000 where no water is.</summary>
    public static float GetWaterLevel(Vector3 point, ref WaterVolume previousAndOut)
    {
        if (!previousAndOut || !previousAndOut.isActiveAndEnabled || !previousAndOut.Contains(point))
        {
            previousAndOut = null;
            foreach (WaterVolume volume in WaterVolume.Instances)
                if (volume && volume.isActiveAndEnabled && volume.Contains(point)) { previousAndOut = volume; break; }
        }
        return previousAndOut ? previousAndOut.GetWaterSurface(point, 1f) : -10000f;
    }
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public Color m_fogColorNight, m_fogColorMorning, m_fogColorDay, m_fogColorEvening;
    public Color m_fogColorSunNight, m_fogColorSunMorning, m_fogColorSunDay, m_fogColorSunEvening;
    public float m_fogDensityNight = 0.01f, m_fogDensityMorning = 0.01f, m_fogDensityDay = 0.01f, m_fogDensityEvening = 0.01f;
    public float m_lightIntensityDay = 1.2f;
    public float m_windMin;
    public float m_windMax = 1f;
    public float m_rainCloudAlpha;
    public float m_cloudOpacityNight = 1f, m_cloudOpacityMorning = 1f, m_cloudOpacityDay = 1f, m_cloudOpacityEvening = 1f;
    public GameObject m_envObject;
    public GameObject[] m_psystems;

    public EnvSetup Clone() { return (EnvSetup)MemberwiseClone(); }
}

/// <summary>The environments: the one in force (the debug choice or the default), the day from
/// network time, and the wind.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public string m_debugEnv = "";
    public long m_dayLengthSec = 1200L;
    /// <summary>Seconds a smooth change of environment takes.</summary>
    public float m_transitionDuration = 2f;
    private EnvSetup current;
    private EnvSetup next;
    private float switchAt;
    private float windAngle = 35f;

    private void Awake() { instance = this; current = Target(); }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>A change of environment takes effect after the transition.</summary>
    private void Update()
    {
        EnvSetup wanted = Target();
        if (wanted != current && wanted != next) { next = wanted; switchAt = Time.time + m_transitionDuration; }
        if (next != null && Time.time >= switchAt) { current = next; next = null; }
        windAngle += Time.deltaTime * 0.5f;
        RenderSettings.fogDensity = current != null ? current.m_fogDensityDay : 0f;
    }

    private EnvSetup Target()
    {
        EnvSetup chosen = string.IsNullOrEmpty(m_debugEnv) ? null : m_environments.Find(setup => setup.m_name == m_debugEnv);
        return chosen ?? m_environments.Find(setup => setup.m_default) ?? (m_environments.Count > 0 ? m_environments[0] : null);
    }

    public EnvSetup GetCurrentEnvironment() { return current; }

    public void ForceInstantEnvironmentSwitch() { current = Target(); next = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetWindDir() { return Quaternion.Euler(0f, windAngle, 0f) * Vector3.forward; }

    public float GetWindIntensity() { return current != null ? (current.m_windMin + current.m_windMax) * 0.5f : 0f; }

    private static double Now() { return ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time; }

    public int GetDay() { return GetDay(Now()); }
    public int GetDay(double time) { return (int)(time / m_dayLengthSec); }
    public float GetDayFraction() { return (float)(Now() % m_dayLengthSec / m_dayLengthSec); }

    /// <summary>Night is the first and last quarter of the day.</summary>
    public static bool IsNight()
    {
        if (!instance) return false;
        float fraction = instance.GetDayFraction();
        return fraction < 0.25f || fraction > 0.75f;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private readonly HashSet<string> globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(GlobalKeys key) { return globalKeys.Contains(key.ToString()); }
    public bool GetGlobalKey(string name) { return globalKeys.Contains(name); }
    public void SetGlobalKey(string name) { globalKeys.Add(name); }
}

/// <summary>The world's terrain: an island around the origin, deep open ocean beyond.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly float waterLevel;

    public WorldGenerator(float waterLevel) { this.waterLevel = waterLevel; }

    /// <summary>45 m above the water within 300 m of the origin, sloping to 60 m below it from 700 m out.</summary>
    public float GetHeight(Vector3 point)
    {
        float distance = Mathf.Sqrt(point.x * point.x + point.z * point.z);
        float slope = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(300f, 700f, distance));
        return waterLevel + Mathf.Lerp(45f, -60f, slope);
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return GetHeight(point) < waterLevel - 5f ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
    }
}

/// <summary>A loaded terrain chunk: the terrain's height where the chunk covers a point.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly List<Heightmap> Loaded = new List<Heightmap>();
    public float m_width = 64f;

    private void Awake() { Loaded.Add(this); }
    private void OnDestroy() { Loaded.Remove(this); }

    public static bool GetHeight(Vector3 point, out float height)
    {
        foreach (Heightmap chunk in Loaded)
        {
            Vector3 center = chunk.transform.position;
            if (WorldGenerator.instance == null || Mathf.Abs(point.x - center.x) > chunk.m_width * 0.5f || Mathf.Abs(point.z - center.z) > chunk.m_width * 0.5f) continue;
            height = WorldGenerator.instance.GetHeight(point);
            return true;
        }
        height = 0f;
        return false;
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;
    public static float m_sfxVolume = 1f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static float GetSFXVolume() { return m_sfxVolume; }
}

/// <summary>Keeps its object at the local player.</summary>
public class FollowPlayer : MonoBehaviour
{
    private void LateUpdate()
    {
        if (Player.m_localPlayer) transform.position = Player.m_localPlayer.transform.position;
    }
}

/// <summary>The mist of the misty lands, drawn by its particle renderer.</summary>
public class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}
