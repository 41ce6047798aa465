/*
 * Keeps one ocean event in sync between a server and its clients. Clients send requests or stop
 * calls. The server validates them, stamps sequence, start and end on its own clock, stores the
 * result and broadcasts it. Clients take a state only from the server peer and only with a
 * sequence not lower than their own, and they poll every 25 s between broadcasts. Update must run
 * before Publish or StopManual can act, because it registers the RPCs and handles server-side
 * expiry.
 */
using System;
using UnityEngine;

namespace OceanPhenomena;

/// <summary>Authors one immutable ocean event on a listen/dedicated server and replaces it atomically.</summary>
internal sealed class OceanMultiplayer
{
  /// <summary>
  /// All peers must register the same names for the calls to reach each other.
  /// </summary>
  private const string RequestRpc = "nova_ocean_event_request_v2";
  private const string StateRpc = "nova_ocean_event_state_v2";
  private const string QueryRpc = "nova_ocean_event_query_v2";
  private const string StopRpc = "nova_ocean_event_stop_v2";

  private ZRoutedRpc? routed;
  private World? world;
  private double nextQuery;
  private double serverCooldown;
  private long sequence;
  private long senderOwner;
  private OceanEventState state;

  internal OceanEventState Current => state;

  /// <summary>Applies isolated-world changes and registers the singleton RPC carrier once.</summary>
  internal void Update(World? current, ZNet? network)
  {
    // Changing world discards the event, cooldown and sequence, so sequences restart from 0.
    if (!ReferenceEquals(world, current))
    {
      world = current;
      state = default;
      serverCooldown = 0;
      nextQuery = 0;
      senderOwner = 0;
      sequence = 0;
    }

    if (!network || world is null || ZRoutedRpc.instance is null) return;
    ZRoutedRpc current_rpc = ZRoutedRpc.instance;
    // Handlers are registered again whenever the routed RPC instance changes, and an immediate
    // query follows.
    if (!ReferenceEquals(routed, current_rpc))
    {
      routed = current_rpc;
      routed.Register<ZPackage>(RequestRpc, ReceiveRequest);
      routed.Register<ZPackage>(StateRpc, ReceiveState);
      routed.Register<ZPackage>(QueryRpc, ReceiveQuery);
      routed.Register<ZPackage>(StopRpc, ReceiveStop);
      nextQuery = 0;
    }

    double now = network.GetTimeSeconds();
    if (network.IsServer())
    {
      // Only the server ends an expired event, which also starts the cooldown.
      if (state.Kind != 0 && now >= state.Ends) StopServer(now);
      return;
    }
    if (now >= nextQuery)
    {
      // Every received state pushes this forward as well, so clients poll only when no broadcasts
      // arrive.
      nextQuery = now + 25;
      routed.InvokeRoutedRPC(0L, QueryRpc, new ZPackage());
    }
  }

  internal void Publish(OceanEventState requested)
  {
    ZNet? network = ZNet.instance;
    if (routed is null || !network || world is null || requested.Kind == 0) return;
    // A request on the server itself is accepted directly with sender 0.
    if (network.IsServer()) Accept(requested, 0L);
    else routed.InvokeRoutedRPC(0L, RequestRpc, requested.Serialize());
  }

  internal void StopManual()
  {
    ZNet? network = ZNet.instance;
    if (routed is null || !network || world is null) return;
    if (network.IsServer()) StopServer(network.GetTimeSeconds());
    else routed.InvokeRoutedRPC(0L, StopRpc, new ZPackage());
  }

  private void ReceiveQuery(long sender, ZPackage package)
  {
    if (ZNet.instance && ZNet.instance.IsServer()) Broadcast();
  }

  private void ReceiveRequest(long sender, ZPackage package)
  {
    if (!ZNet.instance || !ZNet.instance.IsServer()) return;
    // Malformed packages are ignored.
    try { Accept(OceanEventState.Deserialize(package), sender); }
    catch (Exception) { }
  }

  private void ReceiveStop(long sender, ZPackage package)
  {
    // Only the peer that started a manual event can stop it this way.
    if (ZNet.instance && ZNet.instance.IsServer() && state.Kind != 0 && state.Manual && senderOwner == sender)
      StopServer(ZNet.instance.GetTimeSeconds());
  }

  private void ReceiveState(long sender, ZPackage package)
  {
    // Equal sequences are accepted, so a rebroadcast of the current state is harmless.
    if (!ZNet.instance || ZNet.instance.IsServer() || world is null || sender != ZRoutedRpc.instance?.GetServerPeerID()) return;
    try
    {
      OceanEventState received = OceanEventState.Deserialize(package);
      if (received.Sequence >= state.Sequence)
      {
        state = received;
        nextQuery = ZNet.instance.GetTimeSeconds() + 25;
      }
    }
    catch (Exception) { }
  }

  private void Accept(OceanEventState proposed, long sender)
  {
    if (!ZNet.instance || !ZNet.instance.IsServer() || world is null) return;
    // Kinds 1–8 are valid, but kinds 5 and 8 can only be requested manually.
    if (proposed.Kind is < 1 or > 8) return;
    if (!proposed.Manual)
    {
      if (proposed.Kind is 5 or 8) return;
    }
    double now = ZNet.instance.GetTimeSeconds();
    // Automatic requests during the cooldown or an active event are refused. Broadcasting the
    // current state resyncs the requester. Manual requests replace a running event.
    if (!proposed.Manual && (now < serverCooldown || (state.Kind != 0 && now < state.Ends)))
    {
      Broadcast();
      return;
    }
    if (state.Kind != 0 && now < state.Ends && !proposed.Manual) return;
    // Automatic events must be anchored in the ocean biome.
    if (!proposed.Manual && (WorldGenerator.instance is null || WorldGenerator.instance.GetBiome(proposed.Anchor) != Heightmap.Biome.Ocean)) return;
    // Client-sent sequence and timing are overwritten with server values.
    proposed.Sequence = ++sequence;
    proposed.Started = now;
    proposed.Ends = now + OceanEventState.DurationFor(proposed.Kind);
    state = proposed;
    senderOwner = sender;
    Broadcast();
  }

  private void StopServer(double now)
  {
    if (state.Kind == 0) return;
    // Stopping publishes Kind 0 with a fresh sequence so clients replace their copy, and starts a
    // 600 s cooldown.
    state.Kind = 0;
    state.Started = now;
    state.Ends = now;
    state.Sequence = ++sequence;
    senderOwner = 0;
    serverCooldown = now + 600;
    Broadcast();
  }

  private void Broadcast()
  {
    if (routed is not null) routed.InvokeRoutedRPC(0L, StateRpc, state.Serialize());
  }
}

/// <summary>Complete value snapshot shared by server-issued ocean events.</summary>
internal struct OceanEventState
{
  public long Sequence;
  public int Kind;
  public bool Manual;
  public double Started;
  public double Ends;
  public Vector3 Anchor, Heading, Origin, Motion;
  public float Extra;
  public int Seed;

  internal ZPackage Serialize()
  {
    // Writes fields in the same order that Deserialize reads them. Both sides must change
    // together.
    ZPackage package = new();
    package.Write(Sequence);
    package.Write(Kind);
    package.Write(Manual);
    package.Write(Started);
    package.Write(Ends);
    package.Write(Anchor);
    package.Write(Heading);
    package.Write(Origin);
    package.Write(Motion);
    package.Write(Extra);
    package.Write(Seed);
    return package;
  }

  internal static OceanEventState Deserialize(ZPackage data)
  {
    return new()
    {
      Sequence = data.ReadLong(),
      Kind = data.ReadInt(),
      Manual = data.ReadBool(),
      Started = data.ReadDouble(),
      Ends = data.ReadDouble(),
      Anchor = data.ReadVector3(),
      Heading = data.ReadVector3(),
      Origin = data.ReadVector3(),
      Motion = data.ReadVector3(),
      Extra = data.ReadSingle(),
      Seed = data.ReadInt()
    };
  }

  /// <summary>
  /// Event length in seconds for each kind. Unknown kinds last 0.
  /// </summary>
  internal static double DurationFor(int kind) => kind switch
  {
    1 => 320,
    2 => 720,
    3 => 140,
    4 => 155,
    5 => 120,
    6 => 300,
    7 => 240,
    8 => 120,
    _ => 0
  };
}
