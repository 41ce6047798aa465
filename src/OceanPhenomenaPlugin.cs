/*
 * Runs the ocean event scheduler for a Valheim BepInEx plugin. It binds config, installs Harmony
 * patches, builds one visual subsystem per phenomenon, and on each LateUpdate decides which single
 * phenomenon is active, draws it and maps it to a weather kind. Events start from an automatic
 * roll after 300 s of sailing a ship in open ocean, or manually through the subsystems' callbacks
 * and the azure_breeze console command. Each locally started event is published through
 * OceanMultiplayer and its local copy is torn down, so ApplyNetworkEvent can restart it from the
 * shared snapshot and every peer runs the same seeded event. A 600 s cooldown follows each event,
 * and changing worlds resets all of this state.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace OceanPhenomena
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class OceanPhenomenaPlugin : BaseUnityPlugin
    {
        private const string PluginGuid = "oceanphenomena.valheim";
        private const string PluginName = "NovaOceanExperience";
        internal const string PluginVersion = "0.5.4";

        private ConfigEntry<bool> enabledSetting;
        private ConfigEntry<float> brightness;
        private ConfigEntry<bool> naturalWaterspouts;
        private ConfigEntry<bool> naturalMirages;
        private ConfigEntry<bool> naturalPoisonWater;
        private ConfigEntry<bool> naturalLightning;
        private ConfigEntry<bool> naturalIceFog;
        private OceanGlow glow;
        private WaterspoutSystem waterspouts;
        private OceanMirage mirage;
        private PoisonWater poisonWater;
        private WhirlpoolSystem whirlpool;
        private OceanLightning lightning;
        private IceFog iceFog;
        private OceanHail hail;
        private Harmony harmony;
        /// <summary>
        /// The world whose state the fields below belong to; SyncWorld compares against it by
        /// reference and wipes everything when it changes.
        /// </summary>
        private World currentWorld;
        /// <summary>
        /// Console-set mode for the breeze: On forces it, Off suppresses it unless a shared
        /// snapshot says otherwise, and Auto leaves it to the night roll.
        /// </summary>
        private BreezeMode mode;
        /// <summary>
        /// The one phenomenon currently drawn on this client; None means the scheduler is idle and
        /// may roll for a new event.
        /// </summary>
        private Phenomenon active;
        /// <summary>
        /// True when the active event came from the automatic roll or from a non-manual snapshot;
        /// passed to the weather update.
        /// </summary>
        private bool automaticActive;
        /// <summary>
        /// Breeze fade level from 0 to 1, moved toward its target each frame in DrawBreeze.
        /// </summary>
        private float visibility;
        private Color color;
        /// <summary>
        /// Seconds of qualifying sailing gathered toward the next roll, capped at 300 and reset
        /// after each roll or applied snapshot.
        /// </summary>
        private double sailingTime;
        /// <summary>
        /// Network time in seconds before which no automatic roll may happen.
        /// </summary>
        private double cooldownUntil;
        /// <summary>
        /// NaN marks "no previous check", so the first CheckForEvent after a reset counts zero
        /// elapsed time.
        /// </summary>
        private double lastCheckTime = double.NaN;
        /// <summary>
        /// Static so that the static Harmony prefix RegisterOceanPeer can reach the live plugin's
        /// multiplayer object.
        /// </summary>
        private static OceanPhenomenaPlugin instance;
        private OceanMultiplayer multiplayer;
        /// <summary>
        /// Sequence number of the last shared snapshot handled; 0 means none, and it matches the
        /// Sequence == 0 "nothing received" test.
        /// </summary>
        private long appliedNetworkSequence;
        /// <summary>
        /// True while the active event was started from a shared snapshot rather than locally.
        /// </summary>
        private bool networkApplied;
        /// <summary>
        /// Set by SelectManual; the next LateUpdate publishes the manually chosen event and then
        /// clears this flag.
        /// </summary>
        private bool manualPending;
        /// <summary>
        /// True while this client issued the manual event currently shared, so it must call
        /// StopManual once that event ends.
        /// </summary>
        private bool manualIssuer;
        /// <summary>
        /// Set when a client (not the server) publishes; it blocks new rolls and physics forces
        /// until a matching snapshot arrives or 12 s pass.
        /// </summary>
        private bool waitingForServer;
        private bool hadPlayablePlayer;
        private double pendingSince;
        private Phenomenon pendingKind;

        private enum BreezeMode
        {
            Auto,
            On,
            Off,
        }

        /// <summary>
        /// The numeric values are cast to and from OceanEventState.Kind, so reordering or inserting
        /// members changes what peers decode from each other's snapshots.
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
            SeaHail,
        }
        /// <summary>
        /// Shared weather driver; cleared whenever events are torn down and updated at the end of
        /// every playable LateUpdate.
        /// </summary>
        private readonly OceanWeather weather = new OceanWeather();
        /// <summary>
        /// Weighted pick list refilled by each roll in CheckForEvent; reused to avoid allocating a
        /// new list per roll.
        /// </summary>
        private readonly List<Phenomenon> eligible = new List<Phenomenon>();

        private void Awake()
        {
            // Stored before the patches below run, because the OnNewConnection prefix reads it.
            instance = this;
            enabledSetting = Config.Bind("Bioluminescence", "Enabled", true, "Enable Azure Breeze.");
            brightness = Config.Bind(
                "Bioluminescence",
                "Brightness",
                1.0f,
                new ConfigDescription(
                    "Brightness of the glow, wake and sparks.",
                    new AcceptableValueRange<float>(0.0f, 2.0f)
                )
            );
            naturalWaterspouts = Config.Bind(
                "Waterspouts",
                "NaturalSpawns",
                true,
                "Allow naturally occurring waterspouts in the Ocean biome."
            );
            naturalMirages = Config.Bind(
                "OceanMirage",
                "NaturalSpawns",
                true,
                "Allow naturally occurring ship mirages in the Ocean biome."
            );
            naturalPoisonWater = Config.Bind(
                "PoisonWater",
                "NaturalSpawns",
                true,
                "Allow naturally occurring poisonous haze in the Ocean biome."
            );
            naturalLightning = Config.Bind(
                "LightningStorm",
                "NaturalSpawns",
                true,
                "Allow naturally occurring lightning storms in the Ocean biome."
            );
            naturalIceFog = Config.Bind(
                "IceFog",
                "NaturalSpawns",
                true,
                "Allow naturally occurring ice fog in the Ocean biome."
            );
            // Patches installed with this id are removed together in OnDestroy through
            // UnpatchSelf.
            harmony = new Harmony(PluginGuid + ".azurewind");
            OceanConnectionCheck.Install(harmony, Logger);
            multiplayer = new OceanMultiplayer(Logger);
            // Patched before the headless check, so dedicated servers still register peers for
            // event synchronization.
            harmony.Patch(
                AccessTools.Method(typeof(ZNet), "OnNewConnection"),
                prefix: new HarmonyMethod(
                    typeof(OceanPhenomenaPlugin),
                    nameof(RegisterOceanPeer)
                )
            );

            // A headless server stops here with glow left null, so LateUpdate only runs the
            // multiplayer update and never draws or rolls events.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                Logger.LogInfo("Headless mode: ocean event synchronization enabled.");
                return;
            }

            Shader shader = Shader.Find("Sprites/Default");
            // Without a usable shader, glow also stays null, and every visual subsystem, patch and
            // console command below is skipped.
            if (!shader || !shader.isSupported)
            {
                Logger.LogError(
                    "Ocean weather visuals require a supported Sprites/Default shader."
                );
                return;
            }

            glow = new OceanGlow(shader);
            harmony.PatchAll(typeof(AzureWind));
            WaterspoutRiders.InstallPatches(harmony);
            harmony.PatchAll(typeof(WhirlpoolSystem));
            harmony.PatchAll(typeof(StormSwell));
            // Each subsystem gets a callback to SelectManual, so starting an event from that
            // subsystem stops the others and queues the choice for publishing.
            mirage = new OceanMirage(shader, () => SelectManual(Phenomenon.Mirage));
            poisonWater = new PoisonWater(shader, () => SelectManual(Phenomenon.PoisonWater));
            whirlpool = new WhirlpoolSystem(shader, () => SelectManual(Phenomenon.Whirlpool));
            lightning = new OceanLightning(shader, () => SelectManual(Phenomenon.LightningStorm));
            // The waterspout system drives the vortex wind sound through the lightning system, so
            // lightning must be constructed first.
            waterspouts = new WaterspoutSystem(
                shader,
                () => SelectManual(Phenomenon.Waterspout),
                stopWind: lightning.StopVortexWind,
                playVortexWind: lightning.UpdateVortexWind
            );
            iceFog = new IceFog(shader, () => SelectManual(Phenomenon.IceFog));
            hail = new OceanHail(shader, () => SelectManual(Phenomenon.SeaHail));
            new Terminal.ConsoleCommand(
                "azure_breeze",
                "[on|off|auto] - control the local Azure Breeze.",
                arguments =>
                {
                    // The command also rejects use while the plugin is disabled, because
                    // LateUpdate would not be running to publish or draw anything.
                    World world = ZNet.instance ? ZNet.World : null;
                    if (
                        world == null
                        || !Player.m_localPlayer
                        || !isActiveAndEnabled
                    )
                    {
                        arguments.Context.AddString("Join a world to use azure_breeze.");
                        return;
                    }
                    // Synced first so that a world switch resets mode and events before the
                    // command changes them.
                    SyncWorld(world);
                    if (arguments.Length != 2)
                    {
                        arguments.Context.AddString(
                            "azure_breeze [on|off|auto] (current mode: "
                            + mode.ToString().ToLowerInvariant()
                            + ")"
                        );
                        return;
                    }
                    switch (arguments[1].ToLowerInvariant())
                    {
                        case "on":
                            mode = BreezeMode.On;
                            // SelectManual marks the breeze as a pending manual event; the next
                            // LateUpdate publishes it to other peers.
                            SelectManual(Phenomenon.AzureBreeze);
                            arguments.Context.AddString(
                                "Azure Breeze forced on. Look for it in nearby water."
                            );
                            break;
                        case "off":
                            mode = BreezeMode.Off;
                            // Hides the glow right away, even when the breeze was shown only
                            // because of a shared snapshot.
                            ResetGlow();
                            if (active == Phenomenon.AzureBreeze)
                            {
                                active = Phenomenon.None;
                                // Turning the breeze off while it is the active event costs the
                                // normal 600 s cooldown, and releases the shared breeze this player
                                // issued, so it is not applied again.
                                cooldownUntil = ZNet.instance.GetTimeSeconds() + 600.0;
                                if (manualIssuer) { multiplayer.StopManual(); manualIssuer = false; }
                            }
                            arguments.Context.AddString("Azure Breeze off.");
                            break;
                        case "auto":
                            // Auto changes only the mode; an event already running keeps going
                            // until it ends by itself.
                            mode = BreezeMode.Auto;
                            arguments.Context.AddString(
                                "Azure Breeze back to its automatic night schedule."
                            );
                            break;
                        default:
                            arguments.Context.AddString("Usage: azure_breeze on|off|auto");
                            break;
                    }
                },
                isCheat: false,
                isNetwork: false,
                onlyServer: false,
                isSecret: false,
                allowInDevBuild: false,
                optionsFetcher: () => new List<string>
                {
                    "on",
                    "off",
                    "auto",
                }
            );

            Logger.LogInfo("Azure Breeze initialized. Console: azure_breeze on|off|auto.");
            Logger.LogInfo(
                "Waterspouts initialized. Console: ocean_tornado start|stop."
            );
            Logger.LogInfo(
                "Ocean Mirage initialized. Console: ocean_mirage start|stop."
            );
            Logger.LogInfo(
                "Poison Water initialized. Console: ocean_poisonwater start|stop."
            );
            Logger.LogInfo(
                "Whirlpool initialized. Console: ocean_whirlpool start|stop."
            );
            Logger.LogInfo(
                "Lightning storms initialized. Console: ocean_storm start|stop."
            );
            Logger.LogInfo(
                "Ice fog initialized. Console: ocean_icefog start|stop."
            );
            Logger.LogInfo(
                "Sea hail initialized. Console: ocean_hail start|stop."
            );
        }

        private void LateUpdate()
        {
            ZNet network = ZNet.instance;
            World world = network ? ZNet.World : null;
            // Runs before the glow check, so headless servers and shader-less clients still
            // process peer traffic.
            multiplayer.Update(world, network);
            if (glow == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            EnvMan environment = EnvMan.instance;
            ZoneSystem zones = ZoneSystem.instance;
            // Called before the playable-player check, so leaving a world (world null) also resets
            // state.
            SyncWorld(world);
            if (
                world == null
                || !environment
                || !zones
                || !player
                || player.IsDead()
                || player.IsTeleporting()
            )
            {
                // hadPlayablePlayer makes the teardown below run once when the player stops being
                // playable, not on every frame spent in menus or while dead.
                if (!hadPlayablePlayer && active == Phenomenon.None)
                {
                    return;
                }
                hadPlayablePlayer = false;
                ResetGlow();
                waterspouts.Hide();
                mirage.Stop();
                poisonWater.Stop();
                whirlpool.Stop();
                lightning.Stop();
                iceFog.Stop();
                hail.Stop();
                weather.Clear();
                // An event interrupted by death, teleport or leaving still costs the usual 600 s
                // cooldown.
                if (active != Phenomenon.None && network)
                {
                    cooldownUntil = network.GetTimeSeconds() + 600.0;
                }
                active = Phenomenon.None;
                automaticActive = false;
                networkApplied = false;
                appliedNetworkSequence = 0;
                // Resetting to NaN means the time spent unplayable is not counted as sailing when
                // checks resume.
                lastCheckTime = double.NaN;
                return;
            }

            hadPlayablePlayer = true;
            Ship ship = Ship.GetLocalShip();
            float seaLevel = zones.m_waterLevel;
            double now = network.GetTimeSeconds();
            // A pending manual choice is published as manual and marked as issued by this client,
            // then its local copy is torn down so ApplyNetworkEvent restarts it from the shared
            // snapshot. manualIssuer is set before ClearCurrentEvent so that a forced breeze mode
            // is not reset to Auto.
            if (manualPending && active != Phenomenon.None)
            {
                PublishEvent(active, true, world, player, ship, now);
                manualIssuer = true;
                manualPending = false;
                ClearCurrentEvent();
            }
            ApplyNetworkEvent(world, player, ship, environment, seaLevel, now);
            // For shared storms, the strike on the targeted ship is driven from the snapshot so
            // that all peers show it.
            if (active == Phenomenon.LightningStorm && networkApplied)
            {
                lightning.ShowSharedShipStrike(multiplayer.Current, now);
            }
            if (active != Phenomenon.None)
            {
                // A false return from DrawPhenomenon means the event faded out or finished, which
                // starts the 600 s cooldown.
                if (
                    !DrawPhenomenon(
                        active,
                        world,
                        player,
                        ship,
                        network,
                        environment,
                        seaLevel
                    )
                )
                {
                    active = Phenomenon.None;
                    cooldownUntil = now + 600.0;
                }
            }
            // Once the issued event has ended locally and no server reply is pending, the shared
            // manual event is released.
            if (manualIssuer && active == Phenomenon.None && !waitingForServer)
            {
                multiplayer.StopManual();
                manualIssuer = false;
            }

            // Rolls happen only while idle. While an event runs, lastCheckTime still moves forward
            // so the event's duration is not counted as sailing afterward.
            if (active == Phenomenon.None && !waitingForServer)
            {
                CheckForEvent(
                    world,
                    player,
                    ship,
                    environment,
                    seaLevel,
                    now
                );
            }
            else
            {
                lastCheckTime = now;
            }

            // Whirlpool and None both fall through to Natural weather.
            OceanWeather.Kind weatherKind = OceanWeather.Kind.Natural;
            if (active == Phenomenon.AzureBreeze)
            {
                weatherKind = OceanWeather.Kind.AzureClear;
            }
            else if (active == Phenomenon.Waterspout)
            {
                weatherKind = OceanWeather.Kind.WaterspoutRain;
            }
            else if (active == Phenomenon.Mirage)
            {
                weatherKind = OceanWeather.Kind.MirageDry;
            }
            else if (active == Phenomenon.LightningStorm)
            {
                weatherKind = OceanWeather.Kind.LightningStorm;
            }
            else if (active == Phenomenon.PoisonWater)
            {
                weatherKind = OceanWeather.Kind.PoisonOvercast;
            }
            else if (active == Phenomenon.IceFog)
            {
                weatherKind = OceanWeather.Kind.IceFog;
            }
            else if (active == Phenomenon.SeaHail)
            {
                weatherKind = OceanWeather.Kind.SeaHail;
            }
            // Set every frame, so the breeze flag used by the AzureWind patches follows the active
            // event.
            AzureWind.Active = active == Phenomenon.AzureBreeze;
            weather.Update(environment, weatherKind, automaticActive);
        }

        /// <summary>
        /// Harmony prefix on ZNet.OnNewConnection, where __instance is the patched ZNet and __0 is
        /// the method's first argument, the new peer.
        /// </summary>
        private static void RegisterOceanPeer(ZNet __instance, ZNetPeer __0)
        {
            instance?.multiplayer?.RegisterPeer(__instance, __0);
        }

        /// <summary>
        /// Runs the automatic roll. Qualifying sailing time builds up to 300 s, then a single 20%
        /// roll is made if the ship is in open ocean. On success a weighted random eligible
        /// phenomenon is tried until one starts, and that one is published.
        /// </summary>
        private void CheckForEvent(
            World world,
            Player player,
            Ship ship,
            EnvMan environment,
            float seaLevel,
            double now
        )
        {
            // The elapsed time since the last check is clamped to 0–2 s, so a stall cannot skip
            // ahead. For example, checks at 100.00 and 100.02 add 0.02 s, while a 10 s gap adds
            // only 2 s.
            double frameTime = double.IsNaN(lastCheckTime)
                ? 0.0
                : Math.Max(
                    0.0,
                    Math.Min(2.0, now - lastCheckTime)
                );
            lastCheckTime = now;
            // The ship test, interior, intro and biome checks only pause the accumulation; the
            // sailing time built so far is kept.
            if (
                !ship
                || player.InInterior()
                || player.InIntro()
                || player.GetCurrentBiome() != Heightmap.Biome.Ocean
            )
            {
                return;
            }

            sailingTime = Math.Min(300.0, sailingTime + frameTime);
            OceanEventState shared = multiplayer.Current;
            // While any shared event is still running, this client does not start its own.
            if (shared.Kind != (int)Phenomenon.None && now < shared.Ends)
            {
                return;
            }
            ZNetView shipView = ship.GetComponent<ZNetView>();
            // A ship with a network view rolls only on the client that owns it, so passengers do
            // not start duplicate events. A failed check leaves sailingTime at its 300 s cap.
            if (
                (shipView && !shipView.IsOwner())
                || (sailingTime < 300.0 || now < cooldownUntil)
            )
            {
                return;
            }

            // Reset before the open-ocean and 20% checks, so a failed roll waits another full 300
            // s of sailing.
            sailingTime = 0.0;
            if (
                !IsOpenOcean(ship.transform.position, seaLevel)
                || UnityEngine.Random.value >= 0.2f
            )
            {
                return;
            }

            eligible.Clear();
            // The breeze joins the natural roll only at night in Auto mode, when it is enabled and
            // its brightness is above zero.
            if (
                enabledSetting.Value
                && brightness.Value > 0.0f
                && mode == BreezeMode.Auto
                && EnvMan.IsNight()
            )
            {
                AddEligible(Phenomenon.AzureBreeze);
            }
            if (naturalWaterspouts.Value)
            {
                AddEligible(Phenomenon.Waterspout);
            }
            if (naturalMirages.Value && mirage.CanStartScheduled(environment))
            {
                AddEligible(Phenomenon.Mirage);
            }
            if (
                naturalLightning.Value
                && OceanWeather.FindNativeStorm(environment) != null
            )
            {
                AddEligible(Phenomenon.LightningStorm);
            }
            if (
                naturalPoisonWater.Value
                && PoisonWater.Unlocked(ZoneSystem.instance)
            )
            {
                AddEligible(Phenomenon.PoisonWater);
            }
            // Ice fog is added once instead of five times. With breeze and waterspout also
            // eligible, the list holds 11 entries and ice fog is picked with probability 1/11.
            if (naturalIceFog.Value)
            {
                eligible.Add(Phenomenon.IceFog);
            }
            // A candidate that fails to start has all its copies removed, so each kind is tried at
            // most once per roll.
            while (eligible.Count > 0)
            {
                Phenomenon chosen = eligible[UnityEngine.Random.Range(0, eligible.Count)];
                if (
                    StartScheduled(
                        chosen,
                        world,
                        player,
                        ship,
                        environment,
                        seaLevel,
                        now
                    )
                )
                {
                    active = chosen;
                    automaticActive = true;
                    // Published as automatic, then cleared locally so the shared snapshot path
                    // restarts it.
                    PublishEvent(chosen, false, world, player, ship, now);
                    ClearCurrentEvent();
                    return;
                }
                eligible.RemoveAll(candidate => candidate == chosen);
            }
        }

        /// <summary>
        /// Returns ZDOID.None when there is no ship, no valid network view or no ZDO, so callers
        /// always get a value to publish.
        /// </summary>
        private static ZDOID GetShipId(Ship ship)
        {
            if (!ship)
            {
                return ZDOID.None;
            }
            ZNetView view = ship.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                return ZDOID.None;
            }
            ZDO zdo = view.GetZDO();
            return zdo == null ? ZDOID.None : zdo.m_uid;
        }

        /// <summary>
        /// Builds and publishes a snapshot anchored at the ship, or at the player when there is no
        /// ship. The default seed is a hash of the world id XORed with the time in milliseconds.
        /// Poison water, whirlpools and manual waterspouts then overwrite the origin, motion, extra
        /// data and seed with their own state, so peers rebuild the same layout.
        /// </summary>
        private void PublishEvent(
            Phenomenon kind,
            bool manual,
            World world,
            Player player,
            Ship ship,
            double now
        )
        {
            Transform reference = ship ? ship.transform : player.transform;
            // Only lightning storms carry a ship target; every other kind publishes ZDOID.None.
            OceanEventState state = new OceanEventState
            {
                Kind = (int)kind,
                WorldId = world.m_uid,
                Manual = manual,
                Started = now,
                Anchor = reference.position,
                Heading = reference.forward,
                Seed = (int)OceanGlow.Hash(
                    (uint)world.m_uid ^ (uint)(now * 1000.0)
                ),
                LightningTarget =
                    kind == Phenomenon.LightningStorm
                        ? GetShipId(ship)
                        : ZDOID.None,
            };
            if (kind == Phenomenon.PoisonWater)
            {
                poisonWater.ExportState(
                    out state.Origin,
                    out state.Motion,
                    out state.Seed
                );
            }
            else if (kind == Phenomenon.Whirlpool)
            {
                whirlpool.ExportState(
                    out state.Origin,
                    out state.Extra,
                    out state.Seed
                );
            }
            else if (kind == Phenomenon.Waterspout && manual)
            {
                waterspouts.ExportPreview(
                    out state.Origin,
                    out state.Motion,
                    out state.Extra,
                    out state.Seed
                );
            }
            multiplayer.Publish(state);
            // Clients wait for the server to confirm the event. The server skips this, because its
            // own publish counts as authoritative.
            if (ZNet.instance && !ZNet.instance.IsServer())
            {
                waitingForServer = true;
                pendingSince = now;
                pendingKind = kind;
            }
        }

        /// <summary>
        /// Handles the current shared snapshot: it resolves a pending client publish, tears down an
        /// ended event, drops the event when the player is not at sea, and otherwise starts the
        /// snapshot's event once per sequence, fast-forwarding by the time since it started.
        /// </summary>
        private void ApplyNetworkEvent(
            World world,
            Player player,
            Ship ship,
            EnvMan environment,
            float seaLevel,
            double now
        )
        {
            OceanEventState shared = multiplayer.Current;
            if (waitingForServer)
            {
                // Any live snapshot that started no earlier than 5 s before the request ends the
                // wait, whether or not it is the requested kind.
                if (
                    shared.Kind == (int)pendingKind
                    && shared.Started >= pendingSince - 5.0
                    && now < shared.Ends
                )
                {
                    waitingForServer = false;
                }
                else if (
                    shared.Kind != (int)Phenomenon.None
                    && now < shared.Ends
                    && shared.Started >= pendingSince - 5.0
                )
                {
                    waitingForServer = false;
                }
                else if (now - pendingSince > 12.0)
                {
                    if (pendingKind == Phenomenon.AzureBreeze)
                    {
                        Logger.LogWarning(
                            "Azure Breeze did not receive a server event snapshot within 12 seconds."
                        );
                    }
                    ClearCurrentEvent();
                    waitingForServer = false;
                    manualIssuer = false;
                    cooldownUntil = now + 600.0;
                }
            }
            // Sequence 0 means no snapshot has arrived yet.
            if (shared.Sequence == 0)
            {
                return;
            }
            // An ended or empty snapshot removes an event applied from the network and pushes the
            // cooldown to at least 600 s after the shared end. For example, Ends = 1000 blocks
            // rolls until 1600 at the earliest.
            if (shared.Kind == (int)Phenomenon.None || now >= shared.Ends)
            {
                if (networkApplied)
                {
                    ClearCurrentEvent();
                    networkApplied = false;
                }
                appliedNetworkSequence = shared.Sequence;
                cooldownUntil = Math.Max(cooldownUntil, shared.Ends + 600.0);
                return;
            }
            Vector3 localPosition = ship ? ship.transform.position : player.transform.position;
            // A manual shared breeze applies anywhere. Other events need the player on a ship or
            // standing in the Ocean biome, and never inside interiors or the intro.
            if (
                !(
                    (
                        (shared.Kind == (int)Phenomenon.AzureBreeze && shared.Manual)
                        || ship
                        || (
                            WorldGenerator.instance != null
                            && WorldGenerator.instance.GetBiome(localPosition) == Heightmap.Biome.Ocean
                        )
                    )
                    && !player.InInterior()
                    && !player.InIntro()
                )
            )
            {
                if (networkApplied)
                {
                    ClearCurrentEvent();
                    networkApplied = false;
                    // Resetting the sequence lets the same snapshot apply again when the player
                    // returns to the sea.
                    appliedNetworkSequence = 0;
                }
                return;
            }
            // Already running this exact snapshot, so nothing is restarted.
            if (
                networkApplied
                && appliedNetworkSequence == shared.Sequence
                && (int)active == shared.Kind
            )
            {
                return;
            }

            // Stops whatever is running, including a local event, before the snapshot's event
            // replaces it.
            ClearCurrentEvent();
            Phenomenon kind = (Phenomenon)shared.Kind;
            switch (kind)
            {
                case Phenomenon.AzureBreeze:
                    Logger.LogInfo(
                        "Applying Azure Breeze snapshot "
                            + shared.Sequence
                            + " (manual: "
                            + shared.Manual
                            + ")."
                    );
                    break;
                case Phenomenon.Waterspout:
                    if (shared.Manual)
                    {
                        waterspouts.StartSharedPreview(
                            world,
                            shared.Origin,
                            shared.Motion,
                            shared.Extra,
                            shared.Started,
                            unchecked((uint)shared.Seed)
                        );
                    }
                    else
                    {
                        waterspouts.StartScheduled(world, shared.Started);
                    }
                    break;
                // Mirage, poison water and whirlpool get the elapsed seconds since the shared
                // start, clamped at zero, so late joiners see the same stage as the others.
                case Phenomenon.Mirage:
                    mirage.StartShared(
                        world,
                        environment,
                        shared.Anchor,
                        shared.Heading,
                        shared.Seed,
                        (float)Math.Max(0.0, now - shared.Started)
                    );
                    break;
                case Phenomenon.PoisonWater:
                    poisonWater.StartShared(
                        world,
                        shared.Origin,
                        shared.Motion,
                        unchecked((uint)shared.Seed),
                        (float)Math.Max(0.0, now - shared.Started)
                    );
                    break;
                case Phenomenon.Whirlpool:
                    whirlpool.StartShared(
                        world,
                        shared.Origin,
                        shared.Extra,
                        shared.Seed,
                        (float)Math.Max(0.0, now - shared.Started)
                    );
                    break;
                case Phenomenon.LightningStorm:
                    lightning.StartScheduled(
                        world,
                        shared.Started,
                        unchecked((uint)shared.Seed),
                        shared.Anchor,
                        shared.LightningTarget
                    );
                    break;
                case Phenomenon.IceFog:
                    iceFog.StartScheduled(world, shared.Started);
                    break;
                case Phenomenon.SeaHail:
                    hail.StartShared(world, shared.Started, shared.Ends);
                    break;
                // An unknown or None kind leaves everything cleared and does not record the
                // sequence.
                default:
                    return;
            }
            active = kind;
            automaticActive = !shared.Manual;
            appliedNetworkSequence = shared.Sequence;
            networkApplied = true;
            Logger.LogInfo(
                "Applied ocean event "
                    + kind
                    + ", sequence "
                    + shared.Sequence
                    + ", ends "
                    + shared.Ends.ToString("F1")
                    + "."
            );
            // Sailing time restarts after a shared event so the next local roll needs a fresh 300
            // s.
            sailingTime = 0.0;
        }

        /// <summary>
        /// Stops every subsystem and returns to the idle state. A forced breeze mode drops back to
        /// Auto unless this client issued the current manual event.
        /// </summary>
        private void ClearCurrentEvent()
        {
            ResetGlow();
            waterspouts.Hide();
            mirage.Stop();
            poisonWater.Stop();
            whirlpool.Stop();
            lightning.Stop();
            iceFog.Stop();
            hail.Stop();
            weather.Clear();
            active = Phenomenon.None;
            automaticActive = false;
            if (!manualIssuer && mode == BreezeMode.On)
            {
                mode = BreezeMode.Auto;
            }
        }

        /// <summary>
        /// Each call adds five entries, which gives a kind five times the pick weight of a single
        /// entry.
        /// </summary>
        private void AddEligible(Phenomenon phenomenon)
        {
            for (int copy = 0; copy < 5; copy++)
            {
                eligible.Add(phenomenon);
            }
        }

        /// <summary>
        /// Returns whether the chosen phenomenon actually started. Only lightning and poison water
        /// can refuse. Breeze, whirlpool and hail need no setup here and report success.
        /// </summary>
        private bool StartScheduled(
            Phenomenon phenomenon,
            World world,
            Player player,
            Ship ship,
            EnvMan environment,
            float seaLevel,
            double now
        )
        {
            switch (phenomenon)
            {
                case Phenomenon.Waterspout:
                    waterspouts.StartScheduled(world, now);
                    break;
                case Phenomenon.Mirage:
                    mirage.StartScheduled(world, environment);
                    break;
                case Phenomenon.LightningStorm:
                    // The lightning seed is the world id XORed with the whole-second time,
                    // anchored at the ship or player.
                    return lightning.StartScheduled(
                        world,
                        now,
                        unchecked(
                            (uint)world.m_uid ^ (uint)now
                        ),
                        ship
                            ? ship.transform.position
                            : player.transform.position,
                        GetShipId(ship)
                    );
                case Phenomenon.IceFog:
                    iceFog.StartScheduled(world, now);
                    break;
                case Phenomenon.PoisonWater:
                    return poisonWater.StartScheduled(
                        world,
                        player,
                        ship,
                        environment,
                        seaLevel
                    );
            }
            return true;
        }

        /// <summary>
        /// Samples eight points 85 m away at 45° steps around the position. Every sample's
        /// generated terrain height must lie more than 3 m below sea level, so with seaLevel 30
        /// each height must be under 27. Without a world generator it reports false.
        /// </summary>
        private static bool IsOpenOcean(Vector3 position, float seaLevel)
        {
            WorldGenerator generator = WorldGenerator.instance;
            if (generator == null)
            {
                return false;
            }
            for (int index = 0; index < 8; index++)
            {
                float angle = index * (Mathf.PI / 4.0f);
                Vector3 sample = position + new Vector3(
                    Mathf.Cos(angle) * 85.0f,
                    0.0f,
                    Mathf.Sin(angle) * 85.0f
                );
                if (generator.GetHeight(sample) >= seaLevel - 3.0f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Draws one frame of the given phenomenon and reports whether it is still running; false
        /// makes LateUpdate end it and start the cooldown.
        /// </summary>
        private bool DrawPhenomenon(
            Phenomenon phenomenon,
            World world,
            Player player,
            Ship ship,
            ZNet network,
            EnvMan environment,
            float seaLevel
        )
        {
            switch (phenomenon)
            {
                case Phenomenon.AzureBreeze:
                    return DrawBreeze(world, player, ship, network, environment, seaLevel);
                case Phenomenon.Waterspout:
                    waterspouts.Draw(world, player, ship, network, seaLevel, false);
                    return waterspouts.HasActive;
                case Phenomenon.Mirage:
                    mirage.Draw(world, player, ship, environment, seaLevel, false);
                    return mirage.HasActive;
                case Phenomenon.PoisonWater:
                    poisonWater.Draw(world, player, ship, environment, seaLevel, false);
                    return poisonWater.HasActive;
                case Phenomenon.Whirlpool:
                    return whirlpool.Draw(world, player);
                case Phenomenon.LightningStorm:
                    return lightning.Draw(world, player, ship, network, seaLevel, false);
                case Phenomenon.IceFog:
                    return iceFog.Draw(world, player, network, seaLevel, false);
                case Phenomenon.SeaHail:
                    return hail.Draw(world, player, ship, network, seaLevel, false);
            }
            return false;
        }

        /// <summary>
        /// Draws the breeze glow and returns whether it is still visible. A shared breeze snapshot
        /// overrides the local Off mode and the Enabled setting, while otherwise the glow shows
        /// when forced On or at night in the Ocean biome. Once the fade reaches zero, it returns
        /// false, which ends the event.
        /// </summary>
        private bool DrawBreeze(
            World world,
            Player player,
            Ship ship,
            ZNet network,
            EnvMan environment,
            float seaLevel
        )
        {
            OceanEventState shared = multiplayer.Current;
            bool networkActive = networkApplied
                && shared.Kind == (int)Phenomenon.AzureBreeze
                && shared.Sequence == appliedNetworkSequence;
            if (
                !networkActive
                && (
                    mode == BreezeMode.Off
                    || (mode != BreezeMode.On && !enabledSetting.Value)
                )
            )
            {
                ResetGlow();
                return false;
            }

            bool activeNow = networkActive || mode == BreezeMode.On;
            if (activeNow || (EnvMan.IsNight() && player.GetCurrentBiome() == Heightmap.Biome.Ocean))
            {
                // The tint is derived from the world id and a day index, using the shared start
                // time when networked, so peers in the same world pick the same one of two colors.
                double eventTime = networkActive ? shared.Started : network.GetTimeSeconds();
                int day = environment.GetDay(eventTime + environment.m_dayLengthSec * 0.5);
                uint dayHash = unchecked((uint)world.m_uid ^ (uint)(world.m_uid >> 32) ^ (uint)(day * unchecked((int)0x9e3779b9)));
                activeNow = true;
                color = (OceanGlow.Hash(dayHash ^ 0x85ebca6bu) & 1u) == 0u
                    ? new Color(0.20f, 0.67f, 0.91f)
                    : new Color(0.21f, 0.76f, 0.83f);
            }
            // Fades at 0.65 per second, so a full fade in or out takes about 1.5 s.
            visibility = Mathf.MoveTowards(
                visibility,
                activeNow ? 1.0f : 0.0f,
                Time.deltaTime * 0.65f
            );
            float intensity = brightness.Value;
            // Forced or shared-manual breezes still show at intensity 1 when the brightness
            // setting is 0.
            if (mode == BreezeMode.On || (networkActive && shared.Manual))
            {
                intensity = intensity <= 0.0f ? 1.0f : intensity;
            }

            if (visibility <= 0.0f)
            {
                ResetGlow();
                return false;
            }
            // With zero intensity the event stays active but draws nothing.
            if (intensity > 0.0f)
            {
                Vector3 anchor = ship ? ship.transform.position : player.transform.position;
                glow.Draw(anchor, ship, seaLevel, color, intensity * visibility);
            }
            else
            {
                glow.Clear();
            }
            return true;
        }

        /// <summary>
        /// Entry point for manual starts from the console and the subsystem callbacks. It stops
        /// every other phenomenon, makes the chosen one active and sets manualPending so the next
        /// LateUpdate publishes it.
        /// </summary>
        private void SelectManual(Phenomenon phenomenon)
        {
            // Syncing first keeps a world switch from wiping this choice on the next frame.
            SyncWorld(ZNet.World);
            if (phenomenon != Phenomenon.AzureBreeze)
            {
                ResetGlow();
                if (mode == BreezeMode.On)
                {
                    mode = BreezeMode.Auto;
                }
            }
            if (phenomenon != Phenomenon.Waterspout)
            {
                // Uses Clear rather than Hide on waterspouts here, unlike the teardown paths.
                waterspouts.Clear();
            }
            if (phenomenon != Phenomenon.Mirage)
            {
                mirage.Stop();
            }
            if (phenomenon != Phenomenon.PoisonWater)
            {
                poisonWater.Stop();
            }
            if (phenomenon != Phenomenon.Whirlpool)
            {
                whirlpool.Stop();
            }
            if (phenomenon != Phenomenon.LightningStorm)
            {
                lightning.Stop();
            }
            if (phenomenon != Phenomenon.IceFog)
            {
                iceFog.Stop();
            }
            if (phenomenon != Phenomenon.SeaHail)
            {
                hail.Stop();
            }
            active = phenomenon;
            automaticActive = false;
            manualPending = true;
        }

        /// <summary>
        /// Resets all scheduling, network and mode state when the world reference changes.
        /// Waterspouts are cleared only when leaving to no world.
        /// </summary>
        private void SyncWorld(World world)
        {
            if (world == currentWorld) return;
            currentWorld = world;
            sailingTime = 0.0;
            lastCheckTime = double.NaN;
            cooldownUntil = 0.0;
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
            whirlpool.Stop();
            lightning.Stop();
            iceFog.Stop();
            hail.Stop();
            if (world == null)
            {
                waterspouts.Clear();
            }
        }

        /// <summary>
        /// Physics pushes from waterspouts and whirlpools are held back while a manual event is
        /// pending or waiting for server confirmation.
        /// </summary>
        private void FixedUpdate()
        {
            if (waitingForServer || manualPending)
            {
                return;
            }
            waterspouts?.ApplyForce();
            whirlpool?.ApplyForce();
        }

        /// <summary>
        /// Needs glow to exist; OnDisable checks for it before calling.
        /// </summary>
        private void ResetGlow()
        {
            AzureWind.Active = false;
            visibility = 0.0f;
            glow.Clear();
        }

        /// <summary>
        /// Stops all visuals when the component is disabled. Null checks cover the headless and
        /// shader-less cases, where the subsystems were never created.
        /// </summary>
        private void OnDisable()
        {
            if (glow != null)
            {
                ResetGlow();
            }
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

        /// <summary>
        /// Removes every patch installed under this plugin's Harmony id and disposes each
        /// subsystem. The static instance is cleared only if it still points here.
        /// </summary>
        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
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

}
