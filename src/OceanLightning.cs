/*
 * Runs a timed lightning storm over the ocean. Each frame Draw decides whether a storm runs: a
 * natural one from a per-world hashed schedule, a preview from the console command, or one handed
 * in through StartScheduled. While a storm runs, Draw drives the swell, the wind audio, the flash
 * fade and a hashed sequence of water strikes. Strike builds bolt geometry in the shared
 * LineRenderers, lights a point flash that UpdateFlash fades, and plays thunder from a round-robin
 * pool of sources delayed by distance. Stop resets the running state, and Dispose releases loaded
 * clips and destroys the created objects.
 */
using System;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

namespace OceanPhenomena
{
  internal sealed class OceanLightning : IDisposable
  {
    /// <summary>
    /// Length of one natural-storm cycle in network seconds; attemptedCycle allows one natural
    /// start per cycle within a world.
    /// </summary>
    private const double Period = 1800.0;
    /// <summary>
    /// Storm length in seconds. The natural start is placed so the whole window fits inside its
    /// cycle.
    /// </summary>
    private const double Duration = 300.0;
    /// <summary>
    /// Compared against a key hash in Begin, so roughly 8% of storms with a target ship schedule a
    /// ship strike.
    /// </summary>
    private const float ShipStrikeChance = 0.08f;
    private readonly Action onStart;
    private readonly GameObject effect;
    private readonly Material material;
    /// <summary>
    /// Slot 0 is the main strand with 19 points; slots 1 to 3 are 7-point branches hung from it.
    /// </summary>
    private readonly LineRenderer[] bolts = new LineRenderer[4];
    private readonly Light flash;
    private readonly StormSwell swell = new StormSwell();
    private GameObject thunderObject;
    private AudioSource windSound;
    private SoftReferenceableAssets.SoftReference<AudioClip> thunderAsset;
    private SoftReferenceableAssets.SoftReference<AudioClip> windAsset;
    private AudioClip thunderClip;
    private bool lookedUpThunder;
    private bool lookedUpWind;
    private bool loadedWind;
    private Vector3 stormDirection;
    /// <summary>
    /// Used as a ring buffer through nextThunderSource, so up to six thunder claps can overlap.
    /// </summary>
    private AudioSource[] thunderSources = new AudioSource[6];
    private AudioSource vortexWind;
    private int nextThunderSource;
    private World world;
    /// <summary>
    /// end, began and nextStrike are network seconds from ZNet.GetTimeSeconds.
    /// </summary>
    private double end;
    private double began;
    private double nextStrike;
    private int nextStrikeIndex;
    private uint stormSeed;
    private Vector3 stormAnchor;
    private double lastSharedShipStrike;
    /// <summary>
    /// Starts at negative infinity so the first cycle seen is always eligible.
    /// </summary>
    private double attemptedCycle = double.NegativeInfinity;
    /// <summary>
    /// Network time of the pending ship strike; positive infinity means none is pending.
    /// </summary>
    private double shipStrike;
    private ZDOID targetShip = ZDOID.None;
    /// <summary>
    /// Local Time.time, unlike the network-time fields, because the flash fade runs on the local
    /// clock.
    /// </summary>
    private float flashedAt;
    /// <summary>
    /// Preview storms from the console are not stopped when the player leaves the Ocean biome.
    /// </summary>
    private bool manual;
    private bool running;

    /// <summary>
    /// Builds hidden objects that survive scene loads, keeps the flash effect inactive until a
    /// strike, and registers the ocean_storm console command.
    /// </summary>
    public OceanLightning(Shader shader, Action onStart)
    {
      this.onStart = onStart;
      effect = new GameObject("PerfectOceanExperience ocean lightning") { hideFlags = HideFlags.HideAndDontSave };
      UnityEngine.Object.DontDestroyOnLoad(effect);
      // Queue 3100 draws the bolts after Unity's default transparent queue of 3000.
      material = new Material(shader) { renderQueue = 3100 };
      for (int index = 0; index < bolts.Length; index++)
      {
        GameObject strand = new GameObject("Lightning strand");
        strand.transform.SetParent(effect.transform, false);
        LineRenderer renderer = strand.AddComponent<LineRenderer>();
        renderer.sharedMaterial = material; renderer.useWorldSpace = true; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        // Width tapers from 1 to 0.35 along each strand. With 19 points on the main strand, Strike
        // can take branch starts at points 4, 8 and 12.
        renderer.widthCurve = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 0.35f); renderer.positionCount = index == 0 ? 19 : 7; bolts[index] = renderer;
      }
      flash = effect.AddComponent<Light>(); flash.type = LightType.Point; flash.color = new Color(0.64f, 0.78f, 1.0f); flash.range = 78.0f; effect.SetActive(false);
      thunderObject = new GameObject("PerfectOceanExperience ocean thunder") { hideFlags = HideFlags.HideAndDontSave };
      UnityEngine.Object.DontDestroyOnLoad(thunderObject); windSound = thunderObject.AddComponent<AudioSource>(); windSound.playOnAwake = false; windSound.loop = true; windSound.spatialBlend = 0f;
      // The vortex source is fully 3D with linear falloff from 20 to 240 m, unlike the 2D ambient
      // wind on windSound.
      GameObject vortexSound = new GameObject("Waterspout wind"); vortexSound.transform.SetParent(thunderObject.transform, false); vortexWind = vortexSound.AddComponent<AudioSource>(); vortexWind.playOnAwake = false; vortexWind.loop = true; vortexWind.spatialBlend = 1f; vortexWind.dopplerLevel = 0f; vortexWind.rolloffMode = AudioRolloffMode.Linear; vortexWind.minDistance = 20.0f; vortexWind.maxDistance = 240.0f;
      for (int index = 0; index < thunderSources.Length; index++)
      { GameObject source = new GameObject("Thunder voice"); source.transform.SetParent(thunderObject.transform, false); thunderSources[index] = source.AddComponent<AudioSource>(); thunderSources[index].playOnAwake = false; thunderSources[index].spatialBlend = 1.0f; thunderSources[index].rolloffMode = AudioRolloffMode.Linear; thunderSources[index].minDistance = 48.0f; thunderSources[index].maxDistance = 310.0f; thunderSources[index].volume = 0.78f; }
      new Terminal.ConsoleCommand("ocean_storm", "[start|stop] - test the ocean lightning storm.", RunCommand, optionsFetcher: () => new List<string> { "start", "stop" });
    }

    /// <summary>
    /// Returns true while a storm runs. Runs the per-frame steps in order: world sync, stop check,
    /// natural start check, then effects and strikes.
    /// </summary>
    public bool Draw(World currentWorld, Player player, Ship ship, ZNet network, float seaLevel, bool natural)
    {
      SyncWorld(currentWorld);
      double now = network.GetTimeSeconds();
      bool lightningBiome = player.GetCurrentBiome() == Heightmap.Biome.Ocean;
      // A storm ends at its end time. A non-manual storm also ends on a natural frame once the
      // player is no longer in the Ocean biome.
      if (running && (now >= end || (natural && !manual && !lightningBiome))) Stop();
      if (!running && natural && lightningBiome)
      {
        // Example: now = 5000 gives cycle 2, and stormStart = 3600 + h × 1500 for a hash h in [0,
        // 1]. The window therefore ends by 5400, where the cycle ends.
        double cycle = Math.Floor(now / Period);
        ulong identifier = unchecked((ulong)currentWorld.m_uid);
        uint key = (uint)identifier ^ (uint)(identifier >> 32) ^ (uint)(long)cycle * 0xC2B2AE35u ^ 0xB84F31A7u;
        double stormStart = cycle * Period + OceanGlow.UnitHash(key ^ 0x85EBCA6Bu) * (Period - Duration);
        // About 22% of cycles pass the key hash, and the native storm environment must be active.
        // Joining midway through the window still starts the storm, with only the remaining time.
        if (cycle != attemptedCycle && now >= stormStart && now < stormStart + Duration && OceanGlow.UnitHash(key) < 0.22f && OceanWeather.FindNativeStorm(EnvMan.instance) != null)
        {
          // Records the cycle before Begin, so a Stop later in the same cycle does not let the
          // storm restart.
          attemptedCycle = cycle;
          Begin(now, stormStart + Duration, key, false);
        }
      }
      if (!running) { return false; }
      // The swell centres on the ship when one is given, otherwise on the player.
      Vector3 watchpoint = ship ? ship.transform.position : player.transform.position;
      // Product of a 9-second smooth fade-in and fade-out. For example, 4.5 s after began the
      // first factor is SmoothStep at 0.5, which is 0.5.
      float envelope = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01((float)(now - began) / 9.0f)) * Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01((float)(end - now) / 9.0f));
      swell.Draw(watchpoint, stormDirection, now, seaLevel, envelope);
      UpdateWindSound((float)(now - began), envelope);
      float sfx = AudioMan.GetSFXVolume();
      // Refreshed every frame so unrouted sources follow the SFX volume setting.
      foreach (AudioSource source in thunderSources) source.volume = 0.78f * EffectsGain(source, sfx);
      UpdateFlash();
      // A ship strike fires at most once. Resetting shipStrike first, and requiring the strike to
      // be under 1.25 s old, means a long frame gap skips it.
      if (now >= shipStrike)
      {
        double strikeAge = now - shipStrike; shipStrike = double.PositiveInfinity;
        if (strikeAge < 1.25 && IsTargetShip(ship)) StrikeShip(ship, seaLevel);
      }
      int strikesThisFrame = 0;
      while (now - nextStrike > 0.8 && nextStrike < end && strikesThisFrame++ < 160) AdvanceStrike();
      if (now >= nextStrike && now - nextStrike <= 0.8 && nextStrike < end) { StrikeWater(stormAnchor, seaLevel, nextStrikeIndex); AdvanceStrike(); }
      return true;
    }

    /// <summary>
    /// Moves the schedule to the next strike index. The interval is derived from stormSeed and the
    /// index, so a given seed yields the same timing.
    /// </summary>
    private void AdvanceStrike()
    {
      nextStrikeIndex++;
      uint hash = stormSeed ^ unchecked((uint)(nextStrikeIndex * -1640531527));
      // About 27% of intervals are short, at 0.95 to 1.75 s; the rest are 2.5 to 5.5 s.
      float interval = OceanGlow.UnitHash(hash ^ 0x27D4EB2Fu) < 0.27f ? 0.95f + 0.8f * OceanGlow.UnitHash(hash ^ 0x85EBCA6Bu) : 2.5f + 3.0f * OceanGlow.UnitHash(hash ^ 0xB5297A4Du);
      nextStrike += interval;
    }

    /// <summary>
    /// Routes an unrouted source to the master mixer's group named SFX when one exists, and retries
    /// on each call while none is found. A routed source returns 1 because the mixer applies the
    /// volume; otherwise the fallback SFX volume is used as a gain.
    /// </summary>
    private static float EffectsGain(AudioSource source, float fallback)
    {
      if (!source.outputAudioMixerGroup && AudioMan.instance && AudioMan.instance.m_masterMixer)
        foreach (UnityEngine.Audio.AudioMixerGroup group in AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX"))
          if (string.Equals(group.name, "SFX", StringComparison.OrdinalIgnoreCase)) { source.outputAudioMixerGroup = group; break; }
      return source.outputAudioMixerGroup ? 1.0f : fallback;
    }

    internal void UpdateWindSound(float age, float strength)
    {
      UpdateWind(windSound, age, strength);
    }

    internal void UpdateVortexWind(Vector3 point, float age, float strength)
    { vortexWind.transform.position = point; UpdateWind(vortexWind, age, strength); }

    internal void StopVortexWind()
    {
      vortexWind.Stop();
    }

    /// <summary>
    /// The wind clip is looked up once, and the flag is set before the attempt, so a failed load is
    /// not retried. Both wind sources share the loaded clip.
    /// </summary>
    private void UpdateWind(AudioSource source, float age, float strength)
    {
      if (!lookedUpWind)
      {
        lookedUpWind = true; AssetID assetId;
        if (AssetID.TryParse("7b5c3c22085904219bc771fabd01d4f9", out assetId))
        {
          windAsset = new SoftReferenceableAssets.SoftReference<AudioClip>(assetId); loadedWind = windAsset.Load() == LoadResult.Success;
          if (loadedWind) { windSound.clip = windAsset.Asset; vortexWind.clip = windAsset.Asset; }
        }
      }
      if (!source.clip) return;
      // Two slow sines keep breath between about 0.02 and 0.98. At age 0 it is 0.5 + 0.19 ×
      // sin(1.5), about 0.69.
      float breath = 0.5f + 0.29f * Mathf.Sin(age * 0.79f) + 0.19f * Mathf.Sin(age * 1.63f + 1.5f);
      source.volume = strength * Mathf.Lerp(0.39f, 0.77f, breath) * EffectsGain(source, AudioMan.GetSFXVolume());
      // Starts playback only when the source is idle, so repeated per-frame calls just adjust
      // volume and pitch.
      source.pitch = Mathf.Lerp(0.88f, 1.10f, breath); if (!source.isPlaying) source.Play();
    }

    internal void StopWindSound()
    {
      windSound.Stop();
    }

    private bool IsTargetShip(Ship ship)
    {
      // Only a server with no peer connections that owns the ship applies the damage. The ship's
      // ZDO id must also equal targetShip.
      if (!ZNet.instance.IsServer() || ZNet.instance.GetPeerConnections() > 0 || !ship || !ship.IsOwner() || targetShip.IsNone()) return false;
      ZNetView view = ship.GetComponent<ZNetView>();
      return view && view.IsValid() && view.GetZDO() != null && view.GetZDO().m_uid == targetShip;
    }

    /// <summary>
    /// Shows a strike from shared state as a visual only, with no damage, and cancels any local
    /// pending ship strike. It ignores strikes not newer than the last one shown, strikes more than
    /// 0.25 s ahead, and strikes 2 s old or older. Its seed matches StrikeShip's, so the bolt shape
    /// is the same.
    /// </summary>
    internal void ShowSharedShipStrike(OceanEventState state, double now)
    {
      shipStrike = double.PositiveInfinity;
      double age = now - state.ShipStrikeAt;
      if (state.ShipStrikeAt <= lastSharedShipStrike || age < -0.25 || age >= 2.0) return;
      lastSharedShipStrike = state.ShipStrikeAt;
      Strike(state.ShipStrikePoint, stormSeed ^ 0x7F4A7C15u);
    }

    internal bool StartScheduled(World current, double now, uint seed, Vector3 anchor, ZDOID shipId)
    {
      if (OceanWeather.FindNativeStorm(EnvMan.instance) == null) { return false; }
      // targetShip must be set before Begin, which reads it. stormAnchor is set after Begin
      // because Begin overwrites it with the player position.
      SyncWorld(current); targetShip = shipId; Begin(now, now + Duration, seed, false); stormAnchor = anchor; return true;
    }

    /// <summary>
    /// Tries up to 12 hashed points around origin and returns false when all fail. Draw still
    /// advances the schedule either way.
    /// </summary>
    private bool StrikeWater(Vector3 origin, float seaLevel, int strikeIndex)
    {
      WorldGenerator generator = WorldGenerator.instance; if (generator == null) return false;
      for (int attempt = 0; attempt < 12; attempt++)
      {
        uint hash = unchecked(stormSeed ^ (uint)(strikeIndex * -2048144789) ^ (uint)(attempt * -1028477387));
        // 65% of candidates land 22 to 48 m away; the rest land 48 to 125 m away.
        float distance = OceanGlow.UnitHash(hash) < 0.65f ? 22.0f + 26.0f * OceanGlow.UnitHash(hash ^ 0x27D4EB2Fu) : 48.0f + 77.0f * OceanGlow.UnitHash(hash ^ 0x9E3779B9u);
        float angle = OceanGlow.UnitHash(hash ^ 0xB5297A4Du) * (float)Math.PI * 2.0f;
        Vector3 point = origin + new Vector3(Mathf.Cos(angle) * distance, 0.0f, Mathf.Sin(angle) * distance); point.y = seaLevel;
        // Rejects land or water shallower than 3 m, and points with no water volume or a water
        // level more than 7 m below sea level.
        if (generator.GetHeight(point) > seaLevel - 3.0f) continue;
        WaterVolume volume = null; float level = Floating.GetWaterLevel(point, ref volume); if (!volume || level < seaLevel - 7.0f) continue;
        point.y = level; Strike(point, hash); return true;
      }
      return false;
    }

    private bool StrikeShip(Ship ship, float seaLevel)
    {
      // Skips ships more than 9 m above or below sea level, and ships with neither damage
      // component.
      if (Mathf.Abs(ship.transform.position.y - seaLevel) > 9.0f) return false;
      WearNTear wear = ship.GetComponent<WearNTear>(); Destructible destructible = ship.GetComponent<Destructible>(); if (!wear && !destructible) return false;
      Vector3 strike = ship.m_mastObject ? ship.m_mastObject.transform.position + Vector3.up * 3.0f : ship.transform.position + Vector3.up * 1.5f;
      Strike(strike, stormSeed ^ 0x7F4A7C15u);
      HitData data = new HitData { m_point = ship.transform.position, m_dir = Vector3.down };
      // Damage is 15% of the WearNTear m_health value, or of the Destructible one when there is no
      // WearNTear.
      data.m_damage = new HitData.DamageTypes { m_damage = (wear ? wear.m_health : destructible.m_health) * 0.15f };
      if (wear) wear.Damage(data); else destructible.Damage(data); return true;
    }

    private void Strike(Vector3 point, uint seed)
    {
      // The seeded Random gives the same bolt shape for the same seed.
      System.Random random = new System.Random(unchecked((int)seed));
      Vector3 skyPoint = point + new Vector3(RandomRange(random, -24.0f, 24.0f), RandomRange(random, 130.0f, 195.0f), RandomRange(random, -24.0f, 24.0f));
      SetBolt(bolts[0], skyPoint, point, 5.8f, random);
      for (int index = 1; index < bolts.Length; index++)
      {
        Vector3 from = bolts[0].GetPosition(index * 4);
        // Each branch drops 16 to 30 m from its start point on the main strand and drifts up to 24
        // m sideways.
        Vector3 to = from + new Vector3(RandomRange(random, -24.0f, 24.0f), RandomRange(random, -30.0f, -16.0f), RandomRange(random, -24.0f, 24.0f));
        SetBolt(bolts[index], from, to, 3.1f, random);
      }
      effect.transform.position = point + Vector3.up * 2.0f; flashedAt = Time.time; effect.SetActive(true); UpdateFlash();
      PlayThunder(point);
    }

    /// <summary>
    /// The thunder clip is looked up once, like the wind clip. Sources are reused round-robin, so a
    /// seventh clap cuts off the oldest.
    /// </summary>
    private void PlayThunder(Vector3 point)
    {
      if (!lookedUpThunder)
      {
        lookedUpThunder = true;
        AssetID assetId;
        if (AssetID.TryParse("243b3f19357b44417be42bd21168e4d7", out assetId))
        {
          thunderAsset = new SoftReferenceableAssets.SoftReference<AudioClip>(assetId);
          if (thunderAsset.Load() == LoadResult.Success) thunderClip = thunderAsset.Asset;
        }
      }
      if (!thunderClip) return;
      AudioSource source = thunderSources[nextThunderSource]; nextThunderSource = (nextThunderSource + 1) % thunderSources.Length;
      source.Stop(); source.clip = thunderClip; source.volume = 0.78f * EffectsGain(source, AudioMan.GetSFXVolume()); source.transform.position = point;
      // Delays by distance over 343 m/s, the speed of sound, so a strike 686 m away is heard 2 s
      // later.
      Camera observer = Camera.main; source.PlayDelayed(observer ? Vector3.Distance(observer.transform.position, point) / 343.0f : 0.0f);
    }

    private static float RandomRange(System.Random random, float minimum, float maximum)
    {
      return Mathf.Lerp(minimum, maximum, (float)random.NextDouble());
    }

    /// <summary>
    /// Endpoints are exact; interior points lie on the straight line with horizontal jitter of up
    /// to ±jaggedness only.
    /// </summary>
    private static void SetBolt(LineRenderer line, Vector3 from, Vector3 to, float jaggedness, System.Random random)
    {
      line.SetPosition(0, from);
      for (int index = 1; index < line.positionCount - 1; index++)
      {
        float fraction = (float)index / (line.positionCount - 1);
        Vector3 offset = new Vector3(RandomRange(random, -jaggedness, jaggedness), 0.0f, RandomRange(random, -jaggedness, jaggedness));
        line.SetPosition(index, Vector3.Lerp(from, to, fraction) + offset);
      }
      line.SetPosition(line.positionCount - 1, to);
    }

    /// <summary>
    /// Fades the flash over 0.38 s and then hides it. Brightness is full during 0 to 0.075 s and
    /// 0.13 to 0.19 s, and 27% otherwise, all scaled by a linear fade.
    /// </summary>
    private void UpdateFlash()
    {
      if (!effect.activeSelf) return;
      float age = Time.time - flashedAt;
      if (age >= 0.38f) { effect.SetActive(false); return; }
      // Example: at age 0.15 the pulse is (1 − 0.395) × 1 ≈ 0.605, so the light intensity is about
      // 13.9.
      float pulse = (1.0f - age / 0.38f) * ((age < 0.075f || (age > 0.13f && age < 0.19f)) ? 1.0f : 0.27f);
      for (int index = 0; index < bolts.Length; index++)
      {
        bolts[index].widthMultiplier = index == 0 ? 0.98f : 0.31f;
        bolts[index].startColor = new Color(0.73f, 0.86f, 1.0f, pulse); bolts[index].endColor = new Color(0.94f, 0.98f, 1.0f, pulse);
      }
      flash.intensity = 23.0f * pulse;
    }

    private void Begin(double now, double expires, uint key, bool preview)
    {
      running = true; manual = preview; began = now;
      stormAnchor = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
      stormDirection = EnvMan.instance.GetWindDir(); end = expires;
      // The first strike comes 12 s after the start.
      stormSeed = key; nextStrike = now + 12.0; nextStrikeIndex = 0;
      // The ship strike falls between 20 s after the start and 20 s before expiry. For 300 s it is
      // now + 20 + 260 × hash. It needs a target ship and a window longer than 40 s.
      double shipStrikeTime = now + 20.0 + (expires - now - 40.0) * OceanGlow.UnitHash(key ^ 0x27D4EB2Fu);
      shipStrike = !targetShip.IsNone() && expires - now > 40.0 && OceanGlow.UnitHash(key ^ 0x9E3779B9u) < ShipStrikeChance ? shipStrikeTime : double.PositiveInfinity;
    }

    private void RunCommand(Terminal.ConsoleEventArgs args)
    {
      string action = args.Length == 2 ? args[1].ToLowerInvariant() : "";
      if (action == "stop") { Stop(); args.Context.AddString("Ocean lightning storm stopped."); return; }
      if (action != "start") { args.Context.AddString("Usage: ocean_storm start|stop"); return; }
      if (!Player.m_localPlayer || !ZNet.instance || ZNet.World == null || !EnvMan.instance || OceanWeather.FindNativeStorm(EnvMan.instance) == null) { args.Context.AddString("Join a world to start an ocean lightning storm."); return; }
      // Stops any running storm first. Marking the current cycle as attempted keeps a natural
      // storm from starting right after the preview.
      onStart(); SyncWorld(ZNet.World); Stop(); double now = ZNet.instance.GetTimeSeconds(); attemptedCycle = Math.Floor(now / Period);
      Ship ship = Ship.GetLocalShip(); ZNetView view = ship ? ship.GetComponent<ZNetView>() : null;
      targetShip = view && view.IsValid() && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
      // Starts a manual preview with a random seed, targeting the local ship's ZDO when there is
      // one.
      Begin(now, now + Duration, (uint)UnityEngine.Random.Range(1, int.MaxValue), true);
      args.Context.AddString("Ocean lightning storm started for five minutes.");
    }

    private void SyncWorld(World next)
    {
      // A world change stops the storm and clears the cycle record, so the new world's schedule
      // starts fresh.
      if (world == next) return; Stop(); world = next; attemptedCycle = double.NegativeInfinity;
    }

    public void Stop()
    {
      // The vortex wind is controlled separately through StopVortexWind.
      running = false; targetShip = ZDOID.None; swell.Clear(); effect.SetActive(false); windSound.Stop(); foreach (AudioSource source in thunderSources) source.Stop();
    }

    public void Dispose()
    {
      Stop(); UnityEngine.Object.Destroy(effect);
      // Releases only the assets whose loads succeeded.
      if (loadedWind) { windSound.clip = null; vortexWind.Stop(); vortexWind.clip = null; windAsset.Release(); }
      if (thunderClip) { foreach (AudioSource source in thunderSources) source.clip = null; thunderAsset.Release(); }
      UnityEngine.Object.Destroy(thunderObject);
      UnityEngine.Object.Destroy(material);
    }
  }
}
