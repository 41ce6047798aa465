using BepInEx.Logging;
using HarmonyLib;

namespace OceanPhenomena
{
    /// <summary>
    /// Each new connection trades the plug-in version, because the event sync's _v10 RPCs are only
    /// understood by the same version. A mismatch is logged, and a server drops that peer.
    /// </summary>
    internal static class OceanConnectionCheck
    {
        private const string VersionRpc = "nova_ocean_version_v10";
        private static ManualLogSource log;

        internal static void Install(Harmony harmony, ManualLogSource logger)
        {
            log = logger;
            harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"), postfix: new HarmonyMethod(typeof(OceanConnectionCheck), nameof(SendVersion)));
        }

        /// <summary>
        /// Harmony injects the patched ZNet as __instance and the new peer as __0.
        /// </summary>
        private static void SendVersion(ZNet __instance, ZNetPeer __0)
        {
            ZNet network = __instance;
            ZNetPeer peer = __0;
            peer.m_rpc.Register<ZPackage>(VersionRpc, (_, data) => ReceiveVersion(network, peer, data.ReadString()));
            ZPackage package = new ZPackage();
            package.Write(OceanPhenomenaPlugin.PluginVersion);
            peer.m_rpc.Invoke(VersionRpc, package);
        }

        private static void ReceiveVersion(ZNet network, ZNetPeer peer, string version)
        {
            if (version == OceanPhenomenaPlugin.PluginVersion) return;
            log.LogWarning(string.Format("Peer {0} runs ocean events {1}, this plug-in runs {2}.", peer.m_uid, version, OceanPhenomenaPlugin.PluginVersion));
            if (network && network.IsServer()) network.Disconnect(peer);
        }
    }
}
