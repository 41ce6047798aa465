/*
 * Runs a timed lightning storm over open ocean, driven by the network clock from a per-frame Draw
 * call that decides whether a storm starts or ends and then updates the swell, wind loop, flash
 * fade and strikes. Natural storms come from a hash of the world id and the number of the current
 * 1800-second cycle, so the start window depends only on the world and the clock; StartScheduled
 * and the ocean_storm console command start storms directly. Begin writes the timing state (began,
 * end, nextStrike, shipStrike) that Draw reads, and Stop clears the swell, hides the bolts and
 * silences all audio. Strike lays out the bolts, starts the flash that UpdateFlash fades, and
 * hands the point to PlayThunder. Both audio clips load lazily on first use and are released in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.Rendering;

namespace OceanPhenomena
{
    sealed class OceanLightning : IDisposable
    {
        /// <summary>
        /// Period is one natural-storm cycle and Duration one storm, both in network seconds;
        /// scaling the start offset by Period - Duration (1500) keeps every natural storm inside
        /// its own cycle.
        /// </summary>
        const double Period = 1800, Duration = 300;
        /// <summary>
        /// Per-storm chance that Begin schedules a ship strike, compared against a hashed sample
        /// rather than a fresh random value.
        /// </summary>
        const float ShipStrikeChance = 0.08f;
        readonly Action onStart;
        readonly GameObject effect;
        readonly Material material;
        /// <summary>
        /// Bolt 0 is the trunk with 19 points and the other three are 7-point branches that Strike
        /// hangs off the trunk.
        /// </summary>
        readonly LineRenderer[] bolts = new LineRenderer[4];
        readonly Light flash;
        readonly StormSwell swell = new StormSwell();
        readonly GameObject thunderObject;
        /// <summary>
        /// Voices are reused round-robin, so up to six thunder claps can overlap.
        /// </summary>
        readonly AudioSource[] thunderSources = new AudioSource[6];
        readonly AudioSource windSound;
        SoftReference<AudioClip> thunderAsset, windAsset;
        AudioClip thunderClip;
        /// <summary>
        /// The lookedUp flags make each asset lookup run once even when it fails; loadedWind
        /// records whether windAsset must be released.
        /// </summary>
        bool lookedUpThunder, lookedUpWind, loadedWind;
        Vector3 stormDirection;
        int nextThunderSource, burstRemaining;
        World world;
        /// <summary>
        /// All times are network seconds; shipStrike is PositiveInfinity whenever no ship strike is
        /// pending.
        /// </summary>
        double end, began, nextStrike, shipStrike;
        /// <summary>
        /// Cycle of the last natural or manual storm; a cycle equal to this never starts a natural
        /// storm, and NegativeInfinity allows any cycle.
        /// </summary>
        double attemptedCycle = double.NegativeInfinity;
        float flashedAt;
        bool manual, running;

        public OceanLightning(Shader shader, Action onStart)
        {
            this.onStart = onStart;
            // HideAndDontSave plus DontDestroyOnLoad keep the objects alive across scene loads, so
            // only Dispose removes them.
            effect = new GameObject("PerfectOceanExperience ocean lightning") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(effect);
            // Queue 3100 draws the bolts after the default transparent queue of 3000.
            material = new Material(shader) { renderQueue = 3100 };
            for (int i = 0; i < bolts.Length; i++)
            {
                GameObject strand = new GameObject("Lightning strand");
                strand.transform.SetParent(effect.transform, false);
                LineRenderer bolt = strand.AddComponent<LineRenderer>();
                bolt.sharedMaterial = material;
                bolt.useWorldSpace = true;
                bolt.shadowCastingMode = ShadowCastingMode.Off;
                bolt.receiveShadows = false;
                bolt.widthCurve = AnimationCurve.Linear(0, 1, 1, 0.35f);
                // Strike reads trunk points 4, 8 and 12 as branch roots, so the trunk needs at
                // least 13 points.
                bolt.positionCount = i == 0 ? 19 : 7;
                bolts[i] = bolt;
            }
            flash = effect.AddComponent<Light>();
            flash.type = LightType.Directional;
            flash.color = new Color(0.64f, 0.78f, 1f);
            flash.range = 78f;
            // The effect object stays hidden until a strike activates it, and UpdateFlash hides it
            // again.
            effect.SetActive(false);
            thunderObject = new GameObject("PerfectOceanExperience ocean thunder") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(thunderObject);
            // Wind plays non-spatially as a loop; thunder voices are fully 3D with linear falloff
            // between 48 and 310 units.
            windSound = thunderObject.AddComponent<AudioSource>();
            windSound.playOnAwake = false;
            windSound.loop = true;
            windSound.spatialBlend = 0;
            for (int i = 0; i < thunderSources.Length; i++)
            {
                GameObject voice = new GameObject("Thunder voice");
                voice.transform.SetParent(thunderObject.transform, false);
                AudioSource source = voice.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 1;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 48f;
                source.maxDistance = 310f;
                source.volume = 0.78f;
                thunderSources[i] = source;
            }
            // Registers the console command; the options fetcher offers start and stop as
            // completions.
            new Terminal.ConsoleCommand("ocean_storm", "[start|stop] - test the ocean lightning storm.", RunCommand,
                optionsFetcher: () => new List<string> { "start", "stop" });
        }

        /// <summary>
        /// Returns true while a storm runs; natural only controls whether a scheduled storm may
        /// start, not whether a running one continues.
        /// </summary>
        public bool Draw(World currentWorld, Player player, Ship ship, ZNet network, float seaLevel, bool natural)
        {
            // A changed world stops any running storm before timing is checked.
            SyncWorld(currentWorld);
            double now = network.GetTimeSeconds();
            bool openOcean = player.GetCurrentBiome() == Heightmap.Biome.Ocean;
            if (running)
                if (now >= end || (!manual && !openOcean)) Stop();
            if (!running && natural && openOcean)
            {
                // For example now = 4000 gives cycle 2, covering 3600 to 5400.
                double cycle = Math.Floor(now / Period);
                long seedSource = currentWorld.m_uid;
                // Mixes both halves of the world uid with the cycle index; unchecked lets the
                // multiply and casts wrap instead of throwing.
                uint seed = unchecked((uint)seedSource ^ (uint)(seedSource >> 32) ^ (uint)(long)cycle * 0xc2b2ae35u ^ 3092197799u);
                // If UnitHash gives 0.5, cycle 2 opens its window at 3600 + 0.5 × 1500 = 4350 and
                // closes it at 4650.
                double startAt = cycle * Period + OceanGlow.UnitHash(seed ^ 2246822507u) * (Period - Duration);
                // A cycle gets a storm only when its hash is below 0.22 and the game has a native
                // storm environment; arriving partway through the window still starts one, but it
                // keeps the window's end time and is shorter.
                if (cycle != attemptedCycle && now >= startAt && now < startAt + Duration && OceanGlow.UnitHash(seed) < 0.22f && OceanWeather.FindNativeStorm(EnvMan.instance) != null)
                {
                    // Marks the cycle before starting, so a storm stopped by leaving the ocean
                    // does not restart within the same cycle.
                    attemptedCycle = cycle;
                    Begin(now, startAt + Duration, seed, false);
                }
            }
            if (!running) return false;
            Vector3 origin = ship ? ship.transform.position : player.transform.position;
            // Fades in over the first 9 seconds and out over the last 9; at 4.5 seconds in,
            // SmoothStep(0.5) gives half strength.
            float stormStrength = Mathf.SmoothStep(0, 1, Mathf.Clamp01((float)(now - began) / 9f)) * Mathf.SmoothStep(0, 1, Mathf.Clamp01((float)(end - now) / 9f));
            swell.Draw(origin, stormDirection, now, seaLevel, stormStrength);
            UpdateWindSound((float)(now - began), stormStrength);
            UpdateFlash();
            if (now >= shipStrike)
            {
                // Cleared before trying, so the ship strike is attempted once even when StrikeShip
                // refuses.
                shipStrike = double.PositiveInfinity;
                // A successful ship strike pushes the next water strike back by a normal delay.
                if (ship && ship.IsOwner() && StrikeShip(ship, seaLevel)) nextStrike = now + NextStrikeDelay();
            }
            if (now >= nextStrike)
                nextStrike = now + (StrikeWater(origin, seaLevel) ? NextStrikeDelay() : 1.5f);
            return true;
        }

        /// <summary>
        /// With no burst pending, 32% of calls start a burst of 2 to 4 (Range's integer upper bound
        /// is exclusive); starting with 3 gives two short gaps of 0.85 to 1.55 s, then the count
        /// hits 1, resets to 0 and a normal 2.5 to 5.5 s gap follows.
        /// </summary>
        float NextStrikeDelay()
        {
            if (burstRemaining == 0 && UnityEngine.Random.value < 0.32f) burstRemaining = UnityEngine.Random.Range(2, 5);
            if (burstRemaining > 1) {
                burstRemaining--;
                return UnityEngine.Random.Range(0.85f, 1.55f);
            }
            burstRemaining = 0;
            return UnityEngine.Random.Range(2.5f, 5.5f);
        }

        /// <summary>
        /// Volume scales with storm strength; the two sines keep gust within 0.02 to 0.98, which
        /// maps to volume 0.39 to 0.77 times strength and pitch 0.88 to 1.10.
        /// </summary>
        internal void UpdateWindSound(float age, float strength)
        {
            if (!lookedUpWind)
            {
                lookedUpWind = true;
                if (AssetID.TryParse("7b5c3c22085904219bc771fabd01d4f9", out AssetID id))
                {
                    windAsset = new SoftReference<AudioClip>(id);
                    loadedWind = windAsset.Load() == LoadResult.Success;
                    if (loadedWind) windSound.clip = windAsset.Asset;
                }
            }
            // Without a loaded clip the method quietly does nothing on every later call.
            if (!windSound.clip) return;
            float gust = 0.5f + 0.29f * Mathf.Sin(age * 0.79f) + 0.19f * Mathf.Sin(age * 1.63f + 1.5f);
            windSound.volume = strength * Mathf.Lerp(0.39f, 0.77f, gust);
            windSound.pitch = Mathf.Lerp(0.88f, 1.10f, gust);
            if (!windSound.isPlaying) windSound.Play();
        }

        internal void StopWindSound()
        {
            windSound.Stop();
        }

        /// <summary>
        /// Starts a full-length storm now with the caller's seed, or returns false when no native
        /// storm environment exists; the first strike waits 12 seconds past the later of now and
        /// the current network time.
        /// </summary>
        internal bool StartScheduled(World current, double now, uint seed)
        {
            if (OceanWeather.FindNativeStorm(EnvMan.instance) == null) return false;
            SyncWorld(current);
            Begin(now, now + Duration, seed, false);
            nextStrike = Math.Max(now, ZNet.instance.GetTimeSeconds()) + 12;
            return true;
        }

        /// <summary>
        /// Samples up to 12 random points and strikes the first one that lies over terrain at least
        /// 3 units below sea level, is at least 15 units from every ship and has a water volume no
        /// more than 7 below sea level.
        /// </summary>
        bool StrikeWater(Vector3 origin, float seaLevel)
        {
            WorldGenerator generator = WorldGenerator.instance;
            if (generator == null) return false;
            for (int i = 0; i < 12; i++)
            {
                // Most strikes should be visibly near the sailor; the remainder give the storm
                // range of view without samples being wasted on distant unloaded chunks.
                float range = UnityEngine.Random.value < 0.65f ? UnityEngine.Random.Range(22f, 48f) : UnityEngine.Random.Range(48f, 125f);
                // Normalizing puts the sample on the circle at exactly the chosen range rather
                // than anywhere inside it.
                Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * range;
                Vector3 point = new Vector3(origin.x + offset.x, seaLevel, origin.z + offset.y);
                if (generator.GetHeight(point) > seaLevel - 3f) continue;
                bool clear = true;
                foreach (IMonoUpdater update in Ship.Instances)
                    if (update is Ship ship && ship && Utils.DistanceXZ(ship.transform.position, point) < 15f) { clear = false; break; }
                if (!clear) continue;
                WaterVolume volume = null;
                float waterLevel = Floating.GetWaterLevel(point, ref volume);
                if (!volume || waterLevel < seaLevel - 7f) continue;
                // The bolt ends at the actual water level, which includes any swell added by
                // StormSwell's postfix.
                point.y = waterLevel;
                Strike(point);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refuses ships more than 9 units off sea level and ships with neither damage component;
        /// otherwise it strikes 3 above the mast, or 1.5 above the ship when there is no mast.
        /// </summary>
        bool StrikeShip(Ship ship, float seaLevel)
        {
            if (Mathf.Abs(ship.transform.position.y - seaLevel) > 9f) return false;
            WearNTear pieces = ship.GetComponent<WearNTear>();
            Destructible hull = ship.GetComponent<Destructible>();
            if (!pieces && !hull) return false;
            Vector3 point = ship.m_mastObject ? ship.m_mastObject.transform.position + Vector3.up * 3f : ship.transform.position + Vector3.up * 1.5f;
            Strike(point);
            HitData hit = new HitData { m_point = ship.transform.position, m_dir = Vector3.down };
            // Damage is 15% of current health, with WearNTear preferred over Destructible, so
            // repeated hits shrink.
            hit.m_damage.m_damage = (pieces ? pieces.m_health : hull.m_health) * 0.15f;
            if (pieces) pieces.Damage(hit); else hull.Damage(hit);
            return true;
        }

        /// <summary>
        /// The trunk starts 130 to 195 units above the point, shifted up to 24 sideways; each
        /// branch starts at trunk point 4, 8 or 12 and drops 16 to 30 units.
        /// </summary>
        void Strike(Vector3 point)
        {
            Vector3 top = point + Vector3.up * UnityEngine.Random.Range(130f, 195f);
            top += new Vector3(UnityEngine.Random.Range(-24f, 24f), 0, UnityEngine.Random.Range(-24f, 24f));
            SetBolt(bolts[0], top, point, 5.8f);
            for (int i = 1; i < bolts.Length; i++)
            {
                Vector3 from = bolts[0].GetPosition(i * 4);
                Vector3 to = from + new Vector3(UnityEngine.Random.Range(-24f, 24f), UnityEngine.Random.Range(-30f, -16f), UnityEngine.Random.Range(-24f, 24f));
                SetBolt(bolts[i], from, to, 3.1f);
            }
            effect.transform.position = point + Vector3.up * 2f;
            // The flash is timed with frame time, not network time, so it fades by real seconds.
            flashedAt = UnityEngine.Time.time;
            effect.SetActive(true);
            // Called at once so the flash is bright on the strike frame itself.
            UpdateFlash();
            PlayThunder(point);
        }

        void PlayThunder(Vector3 point)
        {
            if (!lookedUpThunder)
            {
                lookedUpThunder = true;
                if (AssetID.TryParse("243b3f19357b44417be42bd21168e4d7", out AssetID id))
                {
                    thunderAsset = new SoftReference<AudioClip>(id);
                    if (thunderAsset.Load() == LoadResult.Success) thunderClip = thunderAsset.Asset;
                }
            }
            if (!thunderClip) return;
            AudioSource source = thunderSources[nextThunderSource];
            nextThunderSource = (nextThunderSource + 1) % thunderSources.Length;
            // Stopping the reused voice first lets a new clap cut off the oldest when all six are
            // busy.
            source.Stop();
            source.clip = thunderClip;
            source.transform.position = point;
            Camera main = Camera.main;
            // The delay grows with camera distance, for example 686 units gives 2 seconds; with no
            // main camera the clap plays at once.
            float delay = main ? Vector3.Distance(main.transform.position, point) / 343f : 0f;
            source.PlayDelayed(delay);
        }

        /// <summary>
        /// Ends are placed exactly; interior points sit on the straight line between them, shifted
        /// horizontally by up to jaggedness.
        /// </summary>
        static void SetBolt(LineRenderer line, Vector3 from, Vector3 to, float jaggedness)
        {
            line.SetPosition(0, from);
            for (int i = 1; i < line.positionCount - 1; i++)
            {
                float t = i / (float)(line.positionCount - 1);
                Vector2 jitter = UnityEngine.Random.insideUnitCircle * jaggedness;
                line.SetPosition(i, Vector3.Lerp(from, to, t) + new Vector3(jitter.x, 0, jitter.y));
            }
            line.SetPosition(line.positionCount - 1, to);
        }

        /// <summary>
        /// Brightness falls linearly to zero over 0.38 s and is full only during 0 to 0.075 s and
        /// 0.13 to 0.19 s, 27% otherwise; at 0.1 s it is (1 − 0.263) × 0.27 ≈ 0.2, giving light
        /// intensity about 4.6.
        /// </summary>
        void UpdateFlash()
        {
            if (!effect.activeSelf) return;
            float age = UnityEngine.Time.time - flashedAt;
            if (age >= 0.38f) { effect.SetActive(false); return; }
            float brightness = (1 - age / 0.38f) * ((age < 0.075f || (age > 0.13f && age < 0.19f)) ? 1 : 0.27f);
            for (int i = 0; i < bolts.Length; i++)
            {
                bolts[i].widthMultiplier = i == 0 ? 0.98f : 0.31f;
                bolts[i].startColor = new Color(0.73f, 0.86f, 1, brightness);
                bolts[i].endColor = new Color(0.94f, 0.98f, 1, brightness);
            }
            flash.intensity = 23f * brightness;
        }

        /// <summary>
        /// Resets the shared timing state for a new storm; preview marks it manual so leaving the
        /// ocean won't stop it.
        /// </summary>
        void Begin(double now, double expires, uint key, bool preview)
        {
            running = true;
            manual = preview;
            began = now;
            // The swell direction is fixed to the wind at the start of the storm.
            stormDirection = EnvMan.instance.GetWindDir();
            end = expires;
            nextStrike = now + 2;
            burstRemaining = 0;
            double shipSample = OceanGlow.UnitHash(key ^ 2654435769u);
            double shipStrikeTime = now + 20 + (expires - now - 40) * OceanGlow.UnitHash(key ^ 668265263u);
            // A ship strike is scheduled only for storms longer than 40 seconds, between 20
            // seconds after the start and 20 before the end; for a 300-second storm and hash 0.5
            // it lands 150 seconds in.
            shipStrike = expires - now > 40 && shipSample < ShipStrikeChance ? shipStrikeTime : double.PositiveInfinity;
        }

        void RunCommand(Terminal.ConsoleEventArgs args)
        {
            // Anything but exactly one argument becomes an empty action and prints usage.
            string action = args.Length == 2 ? args[1].ToLowerInvariant() : "";
            if (action == "stop")
            {
                Stop();
                args.Context.AddString("Ocean lightning storm stopped.");
                return;
            }
            if (action != "start")
            {
                args.Context.AddString("Usage: ocean_storm start|stop");
                return;
            }
            if (!Player.m_localPlayer || !ZNet.instance || ZNet.World == null || !EnvMan.instance || OceanWeather.FindNativeStorm(EnvMan.instance) == null)
            {
                args.Context.AddString("Join a world to start an ocean lightning storm.");
                return;
            }
            onStart();
            SyncWorld(ZNet.World);
            // Clears any storm already running before the manual one begins.
            Stop();
            double now = ZNet.instance.GetTimeSeconds();
            // Claims the current cycle so a natural storm does not start right after this manual
            // one ends within the same cycle.
            attemptedCycle = Math.Floor(now / Period);
            Begin(now, now + Duration, (uint)UnityEngine.Random.Range(1, int.MaxValue), true);
            args.Context.AddString("Ocean lightning storm started for five minutes.");
        }

        /// <summary>
        /// A new world reference stops the storm and forgets the attempted cycle, so the new world
        /// can start a natural storm at once.
        /// </summary>
        void SyncWorld(World next)
        {
            if (world == next) return;
            Stop();
            world = next;
            attemptedCycle = double.NegativeInfinity;
        }

        public void Stop()
        {
            running = false;
            swell.Clear();
            effect.SetActive(false);
            windSound.Stop();
            foreach (AudioSource source in thunderSources) source.Stop();
        }

        /// <summary>
        /// Releases only assets that actually loaded, clearing the sources' clips before releasing
        /// them.
        /// </summary>
        public void Dispose()
        {
            Stop();
            UnityEngine.Object.Destroy(effect);
            if (loadedWind)
            {
                windSound.clip = null;
                windAsset.Release();
            }
            if (thunderClip)
            {
                foreach (AudioSource source in thunderSources) source.clip = null;
                thunderAsset.Release();
            }
            UnityEngine.Object.Destroy(thunderObject);
            UnityEngine.Object.Destroy(material);
        }
    }
}
