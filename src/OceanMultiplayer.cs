/*
 * Keeps one ocean event state in step between a server and its clients over four named RPCs. Only
 * the server decides: local Publish calls and client requests both go through Accept, which checks
 * the proposal, stamps its sequence and times, and broadcasts the snapshot, while StopServer ends
 * an event and starts a cooldown. Clients poll the server every five seconds and adopt snapshots
 * from their registered server peer unless they are older than what they hold. Update must be
 * called regularly with the current world, and RegisterPeer must run for each peer before that
 * peer's RPCs can arrive.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace OceanPhenomena
{
    internal sealed class OceanMultiplayer
    {
        private readonly ManualLogSource logger;
        /// <summary>
        /// Both sides look these names up by string, so a peer using a different name never
        /// receives the call.
        /// </summary>
        private const string RequestRpc = "nova_ocean_event_request_v10";
        private const string StateRpc = "nova_ocean_event_state_v10";
        private const string QueryRpc = "nova_ocean_event_query_v10";
        private const string StopRpc = "nova_ocean_event_stop_v10";
        private ZNetPeer serverPeer;
        private World world;
        private double nextQuery;
        /// <summary>
        /// Server time before which non-manual requests are refused; StopServer sets it 600 s
        /// ahead.
        /// </summary>
        private double serverCooldown;
        /// <summary>
        /// Counter bumped by every accept and stop; clients discard snapshots whose Sequence is
        /// lower than the one they hold.
        /// </summary>
        private long sequence;
        /// <summary>
        /// Peer id that started the current event, or 0 when the server started it or no event
        /// runs.
        /// </summary>
        private long senderOwner;
        private OceanEventState state;
        /// <summary>
        /// Server time of the pending ship strike; positive infinity means none is scheduled.
        /// </summary>
        private double shipStrikeAt = double.PositiveInfinity;

        internal OceanMultiplayer(ManualLogSource logger) { this.logger = logger; }

        internal OceanEventState Current { get { return state; } }

        internal void Update(World current, ZNet network)
        {
            // A new or missing world discards all event state, so nothing carries over between
            // worlds.
            if (!ReferenceEquals(world, current))
            {
                world = current;
                state = default(OceanEventState);
                // Snapshots are tagged with this id, and packets from another world are rejected
                // on both sides.
                state.WorldId = current == null ? 0L : current.m_uid;
                serverCooldown = 0.0;
                nextQuery = 0.0;
                senderOwner = 0L;
                sequence = 0L;
                shipStrikeAt = double.PositiveInfinity;
            }
            if (network == null || world == null) return;
            double now = network.GetTimeSeconds();
            if (network.IsServer())
            {
                // Expiry is checked first, so a strike can never resolve after its storm has
                // ended.
                if (state.Kind != 0 && now >= state.Ends) StopServer(now);
                else if (state.Kind == 6 && now >= shipStrikeAt) ResolveShipStrike(now);
            }
            else if (now >= nextQuery)
            {
                // ReceiveState also pushes this forward, so queries only go out while snapshots
                // stop arriving.
                nextQuery = now + 5.0;
                if (serverPeer != null) serverPeer.m_rpc.Invoke(QueryRpc, new ZPackage());
            }
        }

        internal void Publish(OceanEventState requested)
        {
            ZNet network = ZNet.instance;
            // Kind 0 means no event, so it cannot be published; ending an event goes through
            // StopManual.
            if (network == null || world == null || requested.Kind == 0) return;
            // Sender 0 marks the server itself as the owner.
            if (network.IsServer()) Accept(requested, 0L);
            else if (serverPeer != null) serverPeer.m_rpc.Invoke(RequestRpc, requested.Serialize());
        }

        internal void StopManual()
        {
            ZNet network = ZNet.instance;
            if (network == null || world == null) return;
            if (network.IsServer()) StopServer(network.GetTimeSeconds());
            else if (serverPeer != null) serverPeer.m_rpc.Invoke(StopRpc, new ZPackage());
        }

        private void ReceiveQuery(long sender, ZPackage package)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) Broadcast(sender);
        }

        private void ReceiveRequest(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try { Accept(OceanEventState.Deserialize(package), sender); }
            catch (Exception e) { logger.LogWarning("Ocean event request failed: " + e.Message); }
        }

        private void ReceiveStop(long sender, ZPackage package)
        {
            // A client may stop only a manual event it started itself; other events run until they
            // expire.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || state.Kind == 0 || !state.Manual || senderOwner != sender) return;
            StopServer(ZNet.instance.GetTimeSeconds());
        }

        private void ReceiveState(long sender, ZPackage package)
        {
            // Snapshots from any peer other than the current server are ignored.
            if (ZNet.instance == null || ZNet.instance.IsServer() || world == null || sender != serverPeer?.m_uid) return;
            try
            {
                OceanEventState received = OceanEventState.Deserialize(package);
                // An equal sequence is accepted so that a re-broadcast of the same event, such as
                // a ship strike update, still replaces the local copy.
                if (received.WorldId != world.m_uid || received.Sequence < state.Sequence || received.Kind < 0 || received.Kind > 8) return;
                if (received.Sequence != state.Sequence || received.Kind != state.Kind)
                    logger.LogInfo(string.Format("Received ocean event {0}, sequence {1}, ends {2:F1}.", received.Kind, received.Sequence, received.Ends));
                state = received;
                nextQuery = ZNet.instance.GetTimeSeconds() + 5.0;
            }
            catch (Exception e) { logger.LogWarning("Ocean event snapshot failed: " + e.Message); }
        }

        private void Accept(OceanEventState proposed, long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || world == null) return;
            // Kinds must be 1 to 8, belong to this world and carry only finite vectors and Extra,
            // because clients send these fields.
            if (proposed.Kind < 1 || proposed.Kind > 8 || proposed.WorldId != world.m_uid || !IsFinite(proposed.Anchor) || !IsFinite(proposed.Origin) || !IsFinite(proposed.Motion) || !IsFinite(proposed.Heading) || float.IsNaN(proposed.Extra) || float.IsInfinity(proposed.Extra)) return;
            // A request from a peer that has already disconnected is dropped.
            if (sender != 0L && ZNet.instance.GetPeer(sender) == null) return;
            // Kinds 5 and 8 can only be started manually.
            if (!proposed.Manual && (proposed.Kind == 5 || proposed.Kind == 8)) return;
            double now = ZNet.instance.GetTimeSeconds();
            // An event that has already run out is closed first, so it does not block the new
            // request.
            if (state.Kind != 0 && now >= state.Ends) StopServer(now);
            // A refused non-manual request still triggers a broadcast, so every client sees why
            // nothing changed.
            if (!proposed.Manual && (now < serverCooldown || (state.Kind != 0 && now < state.Ends)))
            {
                Broadcast();
                return;
            }
            // A manual request cannot override another peer's running event, and only the
            // requester is sent the current state; the owner or the server can replace it.
            if (state.Kind != 0 && now < state.Ends && proposed.Manual && sender != 0L && senderOwner != sender)
            {
                Broadcast(sender);
                return;
            }
            // Automatic events must be anchored in the Ocean biome.
            if (!proposed.Manual && (WorldGenerator.instance == null || WorldGenerator.instance.GetBiome(proposed.Anchor) != Heightmap.Biome.Ocean)) return;
            proposed.Sequence = ++sequence;
            if (proposed.Kind == 6 && !proposed.LightningTarget.IsNone())
            {
                ZDO target = ZDOMan.instance?.GetZDO(proposed.LightningTarget);
                // An unknown target, or one more than 30 units away horizontally from the anchor,
                // is cleared.
                if (target == null || Utils.DistanceXZ(target.GetPosition(), proposed.Anchor) > 30.0f) proposed.LightningTarget = ZDOID.None;
            }
            proposed.Started = now;
            proposed.Ends = now + OceanEventState.DurationFor(proposed.Kind);
            // Strike fields proposed by the sender are wiped; only ResolveShipStrike fills them.
            proposed.ShipStrikeAt = 0.0;
            proposed.ShipStrikePoint = Vector3.zero;
            state = proposed;
            uint seed = unchecked((uint)state.Seed);
            // A seed-derived hash below 0.08 schedules a strike on a targeted kind 6 storm; with a
            // 300 s duration and a second hash of 0.5 it lands at 20 + 260 × 0.5 = 150 s after the
            // start.
            shipStrikeAt = state.Kind == 6 && !state.LightningTarget.IsNone() && OceanGlow.UnitHash(seed ^ 0x9e3779b9u) < 0.08f
                ? now + 20.0 + (state.Ends - now - 40.0) * OceanGlow.UnitHash(seed ^ 0x27d4eb2fu) : double.PositiveInfinity;
            senderOwner = sender;
            if (state.Kind != 0) logger.LogInfo(string.Format("Server accepted ocean event {0}, sequence {1} (manual: {2}).", state.Kind, state.Sequence, state.Manual));
            Broadcast();
        }

        private void ResolveShipStrike(double now)
        {
            // Cleared before the checks, so each scheduled strike gets exactly one attempt even
            // when it is skipped.
            shipStrikeAt = double.PositiveInfinity;
            GameObject shipObject = ZNetScene.instance ? ZNetScene.instance.FindInstance(state.LightningTarget) : null;
            Ship ship = shipObject ? shipObject.GetComponent<Ship>() : null;
            // The strike is dropped unless the ship is loaded, within 9 units of water level and
            // within 650 units horizontally of the anchor.
            if (!ship || !ZoneSystem.instance || Mathf.Abs(ship.transform.position.y - ZoneSystem.instance.m_waterLevel) > 9.0f || Utils.DistanceXZ(ship.transform.position, state.Anchor) > 650.0f) return;
            WearNTear wear = ship.GetComponent<WearNTear>();
            Destructible fallback = ship.GetComponent<Destructible>();
            if (!wear && !fallback) return;
            // Point used to place the strike, 3 units above the mast or 1.5 above the hull when
            // there is no mast.
            state.ShipStrikePoint = ship.m_mastObject ? ship.m_mastObject.transform.position + Vector3.up * 3.0f : ship.transform.position + Vector3.up * 1.5f;
            state.ShipStrikeAt = now;
            HitData hit = new HitData { m_point = ship.transform.position, m_dir = Vector3.down };
            // Damage is 15% of the component's m_health, so 1000 health takes 150.
            hit.m_damage.m_damage = (wear ? wear.m_health : fallback.m_health) * 0.15f;
            if (wear) wear.Damage(hit); else fallback.Damage(hit);
            // Sequence is left unchanged, and clients still take the update because equal
            // sequences are accepted.
            Broadcast();
        }
        private static bool IsFinite(Vector3 p) { return !float.IsNaN(p.x) && !float.IsInfinity(p.x) && !float.IsNaN(p.y) && !float.IsInfinity(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.z); }

        private void StopServer(double now)
        {
            // Stopping twice does nothing, so the cooldown is not pushed forward again.
            if (state.Kind == 0) return;
            state.Kind = 0;
            state.Started = now;
            state.Ends = now;
            // A fresh sequence makes clients replace the running event with the stopped state.
            state.Sequence = ++sequence;
            senderOwner = 0L;
            serverCooldown = now + 600.0;
            Broadcast();
        }

        internal void RegisterPeer(ZNet network, ZNetPeer peer)
        {
            ZRpc rpc = peer.m_rpc;
            if (network.IsServer())
            {
                // Each handler captures the peer's uid, so the sender comes from the connection
                // and not from the package.
                rpc.Register<ZPackage>(RequestRpc, (_, data) => ReceiveRequest(peer.m_uid, data));
                rpc.Register<ZPackage>(QueryRpc, (_, data) => ReceiveQuery(peer.m_uid, data));
                rpc.Register<ZPackage>(StopRpc, (_, data) => ReceiveStop(peer.m_uid, data));
                return;
            }
            // On a client the only registered peer is taken to be the server.
            serverPeer = peer;
            nextQuery = 0.0;
            // A handler left over from an earlier server connection ignores data once a different
            // peer is registered.
            rpc.Register<ZPackage>(StateRpc, (_, data) => { if (ReferenceEquals(serverPeer, peer)) ReceiveState(peer.m_uid, data); });
        }

        private void Broadcast()
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.m_uid != 0L) peer.m_rpc.Invoke(StateRpc, state.Serialize());
        }

        private void Broadcast(long peerId)
        {
            // Sends the current state to one peer only; id 0 is the server itself and is ignored.
            if (peerId != 0L) ZNet.instance.GetPeer(peerId)?.m_rpc.Invoke(StateRpc, state.Serialize());
        }
    }

    /// <summary>
    /// Event snapshot sent over the network; Kind 0 means no event is active, and times are server
    /// seconds.
    /// </summary>
    internal struct OceanEventState
    {
        public long Sequence, WorldId;
        public int Kind;
        public bool Manual;
        public double Started, Ends;
        public Vector3 Anchor, Heading, Origin, Motion;
        public float Extra;
        public int Seed;
        public ZDOID LightningTarget;
        public double ShipStrikeAt;
        public Vector3 ShipStrikePoint;

        /// <summary>
        /// Write order must match Deserialize field for field, or every later field is read
        /// wrongly.
        /// </summary>
        internal ZPackage Serialize()
        {
            ZPackage package = new ZPackage();
            package.Write(Sequence); package.Write(WorldId); package.Write(Kind); package.Write(Manual);
            package.Write(Started); package.Write(Ends); package.Write(Anchor); package.Write(Heading);
            package.Write(Origin); package.Write(Motion); package.Write(Extra); package.Write(Seed);
            package.Write(LightningTarget); package.Write(ShipStrikeAt); package.Write(ShipStrikePoint); return package;
        }

        internal static OceanEventState Deserialize(ZPackage data)
        {
            return new OceanEventState { Sequence = data.ReadLong(), WorldId = data.ReadLong(), Kind = data.ReadInt(), Manual = data.ReadBool(), Started = data.ReadDouble(), Ends = data.ReadDouble(), Anchor = data.ReadVector3(), Heading = data.ReadVector3(), Origin = data.ReadVector3(), Motion = data.ReadVector3(), Extra = data.ReadSingle(), Seed = data.ReadInt(), LightningTarget = data.ReadZDOID(), ShipStrikeAt = data.ReadDouble(), ShipStrikePoint = data.ReadVector3() };
        }

        /// <summary>
        /// Lifetime in seconds for each kind; unknown kinds get 0, so such an event would end at
        /// once.
        /// </summary>
        internal static double DurationFor(int kind)
        {
            switch (kind)
            {
                case 1: return 320.0; case 2: return 720.0; case 3: return 140.0; case 4: return 155.0;
                case 5: return 120.0; case 6: return 300.0; case 7: return 240.0; case 8: return 120.0;
                default: return 0.0;
            }
        }
    }
}
