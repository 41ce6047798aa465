/*
 * Runs a Valheim plugin that keeps at most one ocean phenomenon active around the local player,
 * chosen by chance, by console command, or by a shared network event. Awake binds the settings,
 * installs Harmony patches and builds one renderer per phenomenon. If the Sprites/Default shader
 * is unusable it returns before creating `glow`, and LateUpdate then stops after the multiplayer
 * update. Each LateUpdate applies the shared event, draws the active phenomenon, publishes a
 * pending manual choice, and rolls a natural event when nothing is active. The `active` field is
 * the shared state, and most event ends set a 600-second cooldown.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OceanPhenomena;

[BepInPlugin("oceanphenomena.valheim", "NovaOceanExperience", "0.4.2")]
public sealed class OceanPhenomenaPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Auto lets the breeze follow the night schedule, On forces it regardless of time or biome,
    /// and Off suppresses it.
    /// </summary>
    private enum BreezeMode
    {
        Auto,
        On,
        Off
    }

    /// <summary>
    /// Values are sent as integers in the shared event state, and 0 (None) means no event, so their
    /// order must match on every peer.
    /// </summary>
    private enum Phenomenon
    {
        None,
        AzureBreeze,
        Waterspout,
        Mirage,
        PoisonWater,
        Whirlpool,
        LightningStorm,
        IceFog,
        SeaHail
    }

    private ConfigEntry<bool> enabledSetting = null!;
    private ConfigEntry<float> brightness = null!;
    private ConfigEntry<bool> naturalWaterspouts = null!;
    private ConfigEntry<bool> naturalMirages = null!;
    private ConfigEntry<bool> naturalPoisonWater = null!;
    private ConfigEntry<bool> naturalLightning = null!;
    private ConfigEntry<bool> naturalIceFog = null!;
    private OceanGlow? glow;
    private WaterspoutSystem? waterspouts;
    private OceanMirage? mirage;
    private PoisonWater? poisonWater;
    private WhirlpoolSystem? whirlpool;
    private OceanLightning? lightning;
    private IceFog? iceFog;
    private OceanHail? hail;
    private readonly OceanWeather weather = new();
    private Harmony? harmony;
    private World? currentWorld;
    private BreezeMode mode;
    private Phenomenon active;
    /// <summary>
    /// True when the current event was rolled or received as non-manual; it is passed to the
    /// weather update.
    /// </summary>
    private bool automaticActive;
    /// <summary>
    /// NaN marks the first check after a reset, so that check adds no sailing time.
    /// </summary>
    private double lastCheckTime = double.NaN;
    private float visibility;
    private Color color;
    /// <summary>
    /// Seconds of qualifying sailing, capped at 300; reaching the cap triggers one roll for a
    /// natural event.
    /// </summary>
    private double sailingTime;
    private double cooldownUntil;
    /// <summary>
    /// Weighted pool for the natural roll; a kind may appear several times.
    /// </summary>
    private readonly List<Phenomenon> eligible = [];
    private readonly OceanMultiplayer multiplayer = new();
    /// <summary>
    /// Sequence of the last shared event that was handled, so the same event is not restarted every
    /// frame.
    /// </summary>
    private long appliedNetworkSequence;
    private bool networkApplied;
    /// <summary>
    /// Set by SelectManual and consumed by the next LateUpdate, which publishes the manual event
    /// once it is active.
    /// </summary>
    private bool manualPending;
    /// <summary>
    /// True while this peer owns a published manual event; it keeps ClearCurrentEvent from
    /// resetting the breeze mode and triggers StopManual once the event ends.
    /// </summary>
    private bool manualIssuer;
    /// <summary>
    /// A non-server peer waits after publishing until the shared state confirms an event, or until
    /// 12 seconds pass.
    /// </summary>
    private bool waitingForServer;
    private double pendingSince;
    private Phenomenon pendingKind;

    private void Awake()
    {
        enabledSetting = Config.Bind("Bioluminescence", "Enabled", true,
            "Enable Azure Breeze.");
        brightness = Config.Bind("Bioluminescence", "Brightness", 1f,
            new ConfigDescription("Brightness of the glow, wake and sparks.",
                new AcceptableValueRange<float>(0f, 2f)));
        naturalWaterspouts = Config.Bind("Waterspouts", "NaturalSpawns", true,
            "Allow naturally occurring waterspouts in the Ocean biome.");
        naturalMirages = Config.Bind("OceanMirage", "NaturalSpawns", true,
            "Allow naturally occurring ship mirages in the Ocean biome.");
        naturalPoisonWater = Config.Bind("PoisonWater", "NaturalSpawns", true,
            "Allow naturally occurring poisonous haze in the Ocean biome.");
        naturalLightning = Config.Bind("LightningStorm", "NaturalSpawns", true,
            "Allow naturally occurring lightning storms in the Ocean biome.");
        naturalIceFog = Config.Bind("IceFog", "NaturalSpawns", true,
            "Allow naturally occurring ice fog in the Ocean biome.");

        harmony = new Harmony("oceanphenomena.valheim.azurewind");
        // Installed before the shader check, so it runs even when the rest of the plugin stays
        // inactive.
        OceanConnectionCheck.Install(harmony, Logger);
        var shader = Shader.Find("Sprites/Default");
        // Every renderer needs this shader; returning here leaves all systems null, and the null
        // checks in LateUpdate, FixedUpdate and the disable paths depend on that.
        if (!shader || !shader.isSupported)
        {
            Logger.LogError("Azure Breeze requires the supported Sprites/Default shader.");
            return;
        }
        glow = new OceanGlow(shader);
        harmony.PatchAll(typeof(AzureWind));
        WaterspoutRiders.InstallPatches(harmony);
        harmony.PatchAll(typeof(WhirlpoolSystem));
        harmony.PatchAll(typeof(StormSwell));
        // Each system gets a callback that its own console command invokes, so manual starts all
        // go through SelectManual.
        mirage = new OceanMirage(shader, () => SelectManual(Phenomenon.Mirage));
        poisonWater = new PoisonWater(shader, () => SelectManual(Phenomenon.PoisonWater));
        whirlpool = new WhirlpoolSystem(shader, () => SelectManual(Phenomenon.Whirlpool));
        lightning = new OceanLightning(shader, () => SelectManual(Phenomenon.LightningStorm));
        waterspouts = new WaterspoutSystem(shader, () => SelectManual(Phenomenon.Waterspout),
            lightning.UpdateWindSound, lightning.StopWindSound);
        iceFog = new IceFog(shader, () => SelectManual(Phenomenon.IceFog));
        hail = new OceanHail(shader, () => SelectManual(Phenomenon.SeaHail));
        _ = new Terminal.ConsoleCommand("azure_breeze",
            "[on|off|auto] - control the local Azure Breeze.", RunBreezeCommand,
            optionsFetcher: () => new List<string> { "on", "off", "auto" });
        Logger.LogInfo("Azure Breeze initialized. Console: azure_breeze on|off|auto.");
        Logger.LogInfo("Waterspouts initialized. Console: ocean_tornado start|stop.");
        Logger.LogInfo("Ocean Mirage initialized. Console: ocean_mirage start|stop.");
        Logger.LogInfo("Poison Water initialized. Console: ocean_poisonwater start|stop.");
        Logger.LogInfo("Whirlpool initialized. Console: ocean_whirlpool start|stop.");
        Logger.LogInfo("Lightning storms initialized. Console: ocean_storm start|stop.");
        Logger.LogInfo("Ice fog initialized. Console: ocean_icefog start|stop.");
        Logger.LogInfo("Sea hail initialized. Console: ocean_hail start|stop.");
    }

    private void LateUpdate()
    {
        var network = ZNet.instance;
        var networkWorld = network ? ZNet.World : null;
        // The shared state is updated even when rendering is inactive, so peers stay in sync.
        multiplayer.Update(networkWorld, network);
        if (glow == null)
            return;

        var player = Player.m_localPlayer;
        var environment = EnvMan.instance;
        var zones = ZoneSystem.instance;
        SyncWorld(networkWorld);
        // Leaving the world, dying or teleporting tears everything down and clears the network
        // bookkeeping, so the next valid frame reapplies any shared event from scratch.
        if (networkWorld == null || !environment || !zones || !player ||
            player.IsDead() || player.IsTeleporting())
        {
            ResetGlow();
            waterspouts!.Hide();
            mirage!.Stop();
            poisonWater!.Stop();
            whirlpool!.Stop();
            lightning!.Stop();
            iceFog!.Stop();
            hail!.Stop();
            weather.Clear();
            // The cooldown applies only if something was running and a network instance exists to
            // supply the time.
            if (active != Phenomenon.None && network)
                cooldownUntil = network.GetTimeSeconds() + 600d;
            active = Phenomenon.None;
            automaticActive = false;
            networkApplied = false;
            appliedNetworkSequence = 0;
            lastCheckTime = double.NaN;
            return;
        }

        var ship = Ship.GetLocalShip();
        var seaLevel = zones.m_waterLevel;
        var now = network.GetTimeSeconds();
        // The network event is applied before drawing, so a remote event replaces the local one in
        // the same frame.
        ApplyNetworkEvent(networkWorld, player, ship, environment, seaLevel, now);
        // A renderer that reports nothing left to draw ends the event and starts the 600-second
        // cooldown.
        if (active != Phenomenon.None &&
            !DrawPhenomenon(active, networkWorld, player, ship, network, environment, seaLevel))
        {
            active = Phenomenon.None;
            cooldownUntil = now + 600d;
            manualPending = false;
        }
        // The manual event is published only after it is confirmed active, one frame after
        // SelectManual.
        if (manualPending && active != Phenomenon.None)
        {
            PublishEvent(active, true, networkWorld, player, ship, now);
            manualIssuer = true;
            manualPending = false;
        }
        else if (manualIssuer && active == Phenomenon.None)
        {
            multiplayer.StopManual();
            manualIssuer = false;
        }
        if (active == Phenomenon.None)
            CheckForEvent(networkWorld, player, ship, environment, seaLevel, now);
        else
            lastCheckTime = now;

        // Whirlpool has no weather kind of its own and keeps the natural weather.
        var environmentKind = OceanWeather.Kind.Natural;
        if (active == Phenomenon.AzureBreeze)
            environmentKind = OceanWeather.Kind.AzureClear;
        else if (active == Phenomenon.Waterspout)
            environmentKind = OceanWeather.Kind.WaterspoutRain;
        else if (active == Phenomenon.Mirage)
            environmentKind = OceanWeather.Kind.MirageDry;
        else if (active == Phenomenon.LightningStorm)
            environmentKind = OceanWeather.Kind.LightningStorm;
        else if (active == Phenomenon.PoisonWater)
            environmentKind = OceanWeather.Kind.PoisonOvercast;
        else if (active == Phenomenon.IceFog)
            environmentKind = OceanWeather.Kind.IceFog;
        else if (active == Phenomenon.SeaHail)
            environmentKind = OceanWeather.Kind.SeaHail;
        AzureWind.Active = active == Phenomenon.AzureBreeze;
        weather.Update(environment, environmentKind, automaticActive);
    }

    private void CheckForEvent(World world, Player player, Ship? ship, EnvMan environment,
        float seaLevel, double now)
    {
        // The elapsed time is clamped to 0–2 seconds, so a 5-second stall adds only 2 seconds of
        // sailing time.
        var frameSeconds = double.IsNaN(lastCheckTime)
            ? 0d
            : System.Math.Max(0d, System.Math.Min(2d, now - lastCheckTime));
        lastCheckTime = now;
        // Sailing time only accumulates on a ship in the Ocean biome, outside interiors and the
        // intro.
        if (!ship || player.InInterior() || player.InIntro() ||
            player.GetCurrentBiome() != Heightmap.Biome.Ocean)
            return;

        sailingTime = System.Math.Min(300d, sailingTime + frameSeconds);
        var shared = multiplayer.Current;
        // While another peer's shared event is still running, no local roll happens, though
        // sailing time still accumulates.
        if (shared.Kind != 0 && now < shared.Ends)
            return;
        var view = ship.GetComponent<ZNetView>();
        // `&&` binds tighter than `||`, so a ship whose network view belongs to another peer
        // blocks the roll; a ship without a view does not.
        if (view && !view.IsOwner() || sailingTime < 300d || now < cooldownUntil)
            return;
        // Every full 300 seconds consumes one attempt, even if the open-ocean test or the 20%
        // chance then fails.
        sailingTime = 0d;
        if (!IsOpenOcean(ship.transform.position, seaLevel) || Random.value >= 0.2f)
            return;

        // Most kinds get five entries, but ice fog gets one. With breeze, waterspout and ice fog
        // eligible, the pool holds 11 entries and ice fog is picked 1 time in 11. Whirlpool and
        // sea hail are never rolled here.
        eligible.Clear();
        if (enabledSetting.Value && brightness.Value > 0f && mode == BreezeMode.Auto &&
            EnvMan.IsNight())
            AddEligible(Phenomenon.AzureBreeze);
        if (naturalWaterspouts.Value)
            AddEligible(Phenomenon.Waterspout);
        if (naturalMirages.Value && mirage!.CanStartScheduled(environment))
            AddEligible(Phenomenon.Mirage);
        if (naturalLightning.Value && OceanWeather.FindNativeStorm(environment) != null)
            AddEligible(Phenomenon.LightningStorm);
        if (naturalPoisonWater.Value && PoisonWater.Unlocked(ZoneSystem.instance))
            AddEligible(Phenomenon.PoisonWater);
        if (naturalIceFog.Value)
            eligible.Add(Phenomenon.IceFog);
        // A kind that fails to start is removed with all its copies, and the draw repeats until
        // one starts or the pool is empty.
        while (eligible.Count > 0)
        {
            var chosen = eligible[Random.Range(0, eligible.Count)];
            if (StartScheduled(chosen, world, player, ship, environment, seaLevel, now))
            {
                active = chosen;
                automaticActive = true;
                PublishEvent(chosen, false, world, player, ship, now);
                break;
            }
            eligible.RemoveAll(candidate => candidate == chosen);
        }
    }

    private void PublishEvent(Phenomenon kind, bool manual, World world, Player player,
        Ship? ship, double now)
    {
        // The event is anchored to the ship when there is one, otherwise to the player; receivers
        // use this point for the 650-unit range test.
        var reference = ship ? ship.transform : player.transform;
        var state = new OceanEventState
        {
            Kind = (int)kind,
            Manual = manual,
            Started = now,
            Anchor = reference.position,
            Heading = reference.forward,
            Seed = (int)OceanGlow.Hash((uint)world.m_uid ^ (uint)(now * 1000d))
        };
        if (kind == Phenomenon.PoisonWater)
            poisonWater!.ExportState(out state.Origin, out state.Motion, out state.Seed);
        else if (kind == Phenomenon.Whirlpool)
            whirlpool!.ExportState(out state.Origin, out state.Extra, out state.Seed);
        else if (kind == Phenomenon.Waterspout && manual)
            waterspouts!.ExportPreview(out state.Origin, out state.Motion, out state.Extra,
                out state.Seed);
        multiplayer.Publish(state);
        // The server's copy is authoritative, so a client records what it published and waits for
        // it to come back.
        if (ZNet.instance && !ZNet.instance.IsServer())
        {
            waitingForServer = true;
            pendingSince = now;
            pendingKind = kind;
        }
    }

    private void ApplyNetworkEvent(World world, Player player, Ship? ship, EnvMan environment,
        float seaLevel, double now)
    {
        var state = multiplayer.Current;
        if (waitingForServer)
        {
            // The wait ends when the shared state shows either this kind or any other live event
            // that started no more than 5 seconds before the publish.
            if (state.Kind == (int)pendingKind && state.Started >= pendingSince - 5d &&
                now < state.Ends)
                waitingForServer = false;
            else if (state.Kind != 0 && now < state.Ends && state.Started >= pendingSince - 5d)
                waitingForServer = false;
            else if (now - pendingSince > 12d)
            {
                ClearCurrentEvent();
                waitingForServer = false;
                manualIssuer = false;
                cooldownUntil = now + 600d;
            }
        }
        // Sequence 0 means no shared event has been received yet.
        if (state.Sequence == 0)
            return;
        // An ended shared event clears the local copy only if it was applied from the network, and
        // holds the cooldown at least 600 seconds past its end.
        if (state.Kind == 0 || now >= state.Ends)
        {
            if (networkApplied)
            {
                ClearCurrentEvent();
                networkApplied = false;
            }
            appliedNetworkSequence = state.Sequence;
            cooldownUntil = System.Math.Max(cooldownUntil, state.Ends + 600d);
            return;
        }

        var localPosition = ship ? ship.transform.position : player.transform.position;
        var inBiome = player.GetCurrentBiome() == Heightmap.Biome.Ocean &&
            !player.InInterior() && !player.InIntro();
        // Only peers within 650 units horizontally of the anchor join the event.
        var near = Utils.DistanceXZ(localPosition, state.Anchor) <= 650f;
        // Moving away clears the event and resets the sequence, so coming back in range restarts
        // it.
        if (!inBiome || !near)
        {
            if (networkApplied)
            {
                ClearCurrentEvent();
                networkApplied = false;
                appliedNetworkSequence = 0;
            }
            return;
        }
        if (networkApplied && appliedNetworkSequence == state.Sequence)
            return;

        // Any local event is cleared before the shared one starts. Receivers that start late pass
        // the elapsed time, so their effect lines up with the issuer's.
        ClearCurrentEvent();
        var kind = (Phenomenon)state.Kind;
        switch (kind)
        {
            case Phenomenon.AzureBreeze:
                if (state.Manual)
                    mode = BreezeMode.On;
                break;
            case Phenomenon.Waterspout:
                if (state.Manual)
                    waterspouts!.StartSharedPreview(world, state.Origin, state.Motion, state.Extra,
                        state.Started, (uint)state.Seed);
                else
                    waterspouts!.StartScheduled(world, state.Started);
                break;
            case Phenomenon.Mirage:
                mirage!.StartShared(world, environment, state.Anchor, state.Heading, state.Seed,
                    (float)System.Math.Max(0d, now - state.Started));
                break;
            case Phenomenon.PoisonWater:
                poisonWater!.StartShared(world, state.Origin, state.Motion, (uint)state.Seed,
                    (float)System.Math.Max(0d, now - state.Started));
                break;
            case Phenomenon.Whirlpool:
                whirlpool!.StartShared(world, state.Origin, state.Extra, state.Seed,
                    (float)System.Math.Max(0d, now - state.Started));
                break;
            case Phenomenon.LightningStorm:
                lightning!.StartScheduled(world, state.Started, (uint)state.Seed);
                break;
            case Phenomenon.IceFog:
                iceFog!.StartScheduled(world, state.Started);
                break;
            case Phenomenon.SeaHail:
                hail!.StartShared(world, state.Started, state.Ends);
                break;
            // An unknown kind returns after the clear and is not marked as applied, so it is
            // checked again on later frames.
            default:
                return;
        }
        active = kind;
        automaticActive = !state.Manual;
        appliedNetworkSequence = state.Sequence;
        networkApplied = true;
        // Joining a shared event restarts the 300-second count toward a local roll.
        sailingTime = 0d;
    }

    private void ClearCurrentEvent()
    {
        ResetGlow();
        waterspouts!.Hide();
        mirage!.Stop();
        poisonWater!.Stop();
        whirlpool!.Stop();
        lightning!.Stop();
        iceFog!.Stop();
        hail!.Stop();
        weather.Clear();
        active = Phenomenon.None;
        automaticActive = false;
        // A peer that issued a manual event keeps its breeze mode; other peers return to Auto.
        if (!manualIssuer)
            mode = BreezeMode.Auto;
    }

    private void AddEligible(Phenomenon phenomenon)
    {
        for (var copy = 0; copy < 5; copy++)
            eligible.Add(phenomenon);
    }

    private bool StartScheduled(Phenomenon phenomenon, World world, Player player, Ship? ship,
        EnvMan environment, float seaLevel, double now)
    {
        // Only lightning and poison water can report a failed start. The other kinds return true,
        // and the breeze has no start call because DrawBreeze begins it on the next frame.
        switch (phenomenon)
        {
            case Phenomenon.Waterspout:
                waterspouts!.StartScheduled(world, now);
                break;
            case Phenomenon.Mirage:
                mirage!.StartScheduled(world, environment);
                break;
            case Phenomenon.LightningStorm:
                return lightning!.StartScheduled(world, now, (uint)world.m_uid ^ (uint)now);
            case Phenomenon.IceFog:
                iceFog!.StartScheduled(world, now);
                break;
            case Phenomenon.PoisonWater:
                return poisonWater!.StartScheduled(world, player, ship, environment, seaLevel);
        }
        return true;
    }

    private static bool IsOpenOcean(Vector3 position, float seaLevel)
    {
        var generator = WorldGenerator.instance;
        if (generator == null)
            return false;
        // Samples 8 points, 45 degrees apart, on an 85-unit circle. Every point must lie more than
        // 3 units below sea level, so with sea level 30 each height must be under 27.
        for (var i = 0; i < 8; i++)
        {
            var angle = i * Mathf.PI / 4f;
            var sample = position + new Vector3(Mathf.Cos(angle) * 85f, 0f, Mathf.Sin(angle) * 85f);
            if (generator.GetHeight(sample) >= seaLevel - 3f)
                return false;
        }
        return true;
    }

    private bool DrawPhenomenon(Phenomenon phenomenon, World world, Player player, Ship? ship,
        ZNet network, EnvMan environment, float seaLevel)
    {
        // A false result ends the event in LateUpdate.
        switch (phenomenon)
        {
            case Phenomenon.AzureBreeze:
                return DrawBreeze(world, player, ship, network, environment, seaLevel);
            case Phenomenon.Waterspout:
                waterspouts!.Draw(world, player, ship, network, seaLevel);
                return waterspouts.HasActive;
            case Phenomenon.Mirage:
                mirage!.Draw(world, player, ship, environment, seaLevel);
                return mirage.HasActive;
            case Phenomenon.PoisonWater:
                poisonWater!.Draw(world, player, ship, environment, seaLevel);
                return poisonWater.HasActive;
            case Phenomenon.Whirlpool:
                return whirlpool!.Draw(world, player);
            case Phenomenon.LightningStorm:
                return lightning!.Draw(world, player, ship, network, seaLevel);
            case Phenomenon.IceFog:
                return iceFog!.Draw(world, player, network, seaLevel);
            case Phenomenon.SeaHail:
                return hail!.Draw(world, player, ship, network, seaLevel);
            default:
                return false;
        }
    }

    private bool DrawBreeze(World world, Player player, Ship? ship, ZNet network,
        EnvMan environment, float seaLevel)
    {
        // Off, or Auto with the setting disabled, ends the breeze immediately.
        if (mode == BreezeMode.Off || mode == BreezeMode.Auto && !enabledSetting.Value)
        {
            ResetGlow();
            return false;
        }

        var show = mode == BreezeMode.On;
        if (show || EnvMan.IsNight() && player.GetCurrentBiome() == Heightmap.Biome.Ocean)
        {
            // Half a day length is added before converting, which moves the point where the day
            // number changes by half a day.
            var dayNumber = environment.GetDay(network.GetTimeSeconds() +
                environment.m_dayLengthSec * 0.5d);
            // Both halves of the world id and the day number feed a hash, and its lowest bit picks
            // one of two blues, so every peer in the same world sees the same colour for a given
            // day number.
            var hash = (uint)world.m_uid ^ (uint)(world.m_uid >> 32) ^
                (uint)(dayNumber * unchecked((int)2654435769));
            show = true;
            color = (OceanGlow.Hash(hash ^ 0x85ebca6bu) & 1u) == 0u
                ? new Color(0.20f, 0.67f, 0.91f)
                : new Color(0.21f, 0.76f, 0.83f);
        }
        // Fades at 0.65 per second, so a full fade in or out takes about 1.5 seconds.
        visibility = Mathf.MoveTowards(visibility, show ? 1f : 0f, Time.deltaTime * 0.65f);
        var intensity = brightness.Value;
        // Forcing the breeze on with brightness 0 still draws it at full strength.
        if (mode == BreezeMode.On && intensity <= 0f)
            intensity = 1f;
        // Once fully faded out, for example at daybreak in Auto mode, the breeze ends.
        if (visibility <= 0f)
        {
            ResetGlow();
            return false;
        }
        // With zero intensity the glow is cleared but the event stays active.
        if (intensity > 0f)
        {
            var anchor = ship ? ship.transform.position : player.transform.position;
            glow!.Draw(anchor, ship, seaLevel, color, intensity * visibility);
        }
        else
        {
            glow!.Clear();
        }
        return true;
    }

    private void RunBreezeCommand(Terminal.ConsoleEventArgs args)
    {
        var world = ZNet.instance ? ZNet.World : null;
        // `isActiveAndEnabled` keeps the command from acting while the plugin is disabled.
        if (world == null || !Player.m_localPlayer || !isActiveAndEnabled)
        {
            args.Context.AddString("Join a world to use azure_breeze.");
            return;
        }
        // Synced first, so a world change resets state before the mode is changed.
        SyncWorld(world);
        // Expects exactly the command plus one option; otherwise it prints usage with the current
        // mode.
        if (args.Length != 2)
        {
            args.Context.AddString("azure_breeze [on|off|auto] (current mode: " +
                mode.ToString().ToLowerInvariant() + ")");
            return;
        }
        switch (args[1].ToLowerInvariant())
        {
            case "on":
                mode = BreezeMode.On;
                // Also marks the breeze for publishing on the next LateUpdate.
                SelectManual(Phenomenon.AzureBreeze);
                args.Context.AddString("Azure Breeze forced on. Look for it in nearby water.");
                break;
            case "off":
                mode = BreezeMode.Off;
                ResetGlow();
                // Turning the breeze off ends it locally with a cooldown; if this peer issued it,
                // LateUpdate then withdraws the shared event.
                if (active == Phenomenon.AzureBreeze)
                {
                    active = Phenomenon.None;
                    cooldownUntil = ZNet.instance.GetTimeSeconds() + 600d;
                }
                args.Context.AddString("Azure Breeze off.");
                break;
            case "auto":
                mode = BreezeMode.Auto;
                args.Context.AddString("Azure Breeze back to its automatic night schedule.");
                break;
            default:
                args.Context.AddString("Usage: azure_breeze on|off|auto");
                break;
        }
    }

    private void SelectManual(Phenomenon phenomenon)
    {
        SyncWorld(ZNet.World);
        // Choosing any other phenomenon cancels a forced breeze.
        if (phenomenon != Phenomenon.AzureBreeze)
        {
            ResetGlow();
            if (mode == BreezeMode.On)
                mode = BreezeMode.Auto;
        }
        // Every system except the chosen one is stopped. Waterspouts use Clear here, while
        // LateUpdate's teardown only hides them.
        if (phenomenon != Phenomenon.Waterspout)
            waterspouts!.Clear();
        if (phenomenon != Phenomenon.Mirage)
            mirage!.Stop();
        if (phenomenon != Phenomenon.PoisonWater)
            poisonWater!.Stop();
        if (phenomenon != Phenomenon.Whirlpool)
            whirlpool!.Stop();
        if (phenomenon != Phenomenon.LightningStorm)
            lightning!.Stop();
        if (phenomenon != Phenomenon.IceFog)
            iceFog!.Stop();
        if (phenomenon != Phenomenon.SeaHail)
            hail!.Stop();
        active = phenomenon;
        automaticActive = false;
        manualPending = true;
    }

    private void SyncWorld(World? world)
    {
        // Identical references keep state. A different world, or null, resets all scheduling,
        // network and manual bookkeeping.
        if (ReferenceEquals(world, currentWorld))
            return;
        currentWorld = world;
        sailingTime = 0d;
        lastCheckTime = double.NaN;
        cooldownUntil = 0d;
        appliedNetworkSequence = 0;
        networkApplied = false;
        manualPending = false;
        manualIssuer = false;
        waitingForServer = false;
        mode = BreezeMode.Auto;
        active = Phenomenon.None;
        automaticActive = false;
        ResetGlow();
        weather.Clear();
        whirlpool!.Stop();
        lightning!.Stop();
        iceFog!.Stop();
        hail!.Stop();
        // Waterspouts are cleared only when leaving to no world; mirage and poison water are not
        // stopped here.
        if (world == null)
            waterspouts!.Clear();
    }

    private void FixedUpdate()
    {
        // Forces are applied in the physics step; both calls are skipped when the systems were
        // never created.
        waterspouts?.ApplyForce();
        whirlpool?.ApplyForce();
    }

    private void ResetGlow()
    {
        // Clears the wind patch flag and the fade together, so a later breeze fades in from zero.
        AzureWind.Active = false;
        visibility = 0f;
        glow!.Clear();
    }

    private void OnDisable()
    {
        // ResetGlow dereferences `glow`, so it runs only after a successful Awake.
        if (glow != null)
            ResetGlow();
        waterspouts?.Clear();
        mirage?.Stop();
        poisonWater?.Stop();
        whirlpool?.Stop();
        lightning?.Stop();
        iceFog?.Stop();
        hail?.Stop();
        weather.Clear();
        active = Phenomenon.None;
    }

    private void OnDestroy()
    {
        AzureWind.Active = false;
        harmony?.UnpatchSelf();
        glow?.Dispose();
        waterspouts?.Dispose();
        mirage?.Dispose();
        poisonWater?.Dispose();
        whirlpool?.Dispose();
        lightning?.Dispose();
        iceFog?.Dispose();
        hail?.Dispose();
        weather.Clear();
    }
}
