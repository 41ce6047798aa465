/*
 * Checks the plug-in's networking. In one process, fake peers are wired to the server through
 * paired ZRpc ends, and the version handshake must keep a peer with the same version and drop one
 * with another. Across processes, a separate dedicated server is started from Host.dll on a free
 * port, the game joins it as a client, and a typed storm must be accepted by the server and
 * applied back on the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GameHost;
using Xunit;

namespace OceanPhenomena.Tests
{
    public class NetworkTests : Play
    {
        /// <summary>
        /// The RPC name both ends use to exchange version strings.
        /// </summary>
        private const string VersionRpc = "nova_ocean_version_v10";

        /// <summary>A peer joined to the game in this process; the test speaks for its other end.</summary>
        private (ZNetPeer peer, ZRpc remote, List<string> heard) Connect()
        {
            (ZRpc local, ZRpc remote) = ZRpc.Pair();
            // Collects every version string the game sends back to this peer.
            List<string> heard = new List<string>();
            remote.Register<ZPackage>(VersionRpc, (_, package) => heard.Add(package.ReadString()));
            // The id 4242 is the one the mismatch message names.
            ZNetPeer peer = new ZNetPeer(local, 4242L);
            // Handing the local end to the network makes it treat the peer as newly connected and
            // start the version check.
            Game.Network.OnNewConnection(peer);
            return (peer, remote, heard);
        }

        /// <summary>
        /// A package holding one string, the version.
        /// </summary>
        private static ZPackage Version(string version)
        {
            ZPackage package = new ZPackage();
            package.Write(version);
            return package;
        }

        [Fact]
        public void TheConnectionCheckKeepsAPeerOfTheSameVersionAndDropsAnother()
        {
            Start(new SessionOptions { Server = true });
            var same = Connect();
            var other = Connect();
            // 0.5.4 matches the server's own version, and 0.4.2 does not.
            same.remote.Invoke(VersionRpc, Version("0.5.4"));
            other.remote.Invoke(VersionRpc, Version("0.4.2"));
            // A short run lets the server handle both messages and drop the mismatched peer.
            Game.Run(0.2f);
            // Pumping the remote end delivers the server's reply to the handler.
            same.remote.Update();
            // The matching peer hears the server's version exactly once.
            Assert.Equal(new[] { "0.5.4" }, same.heard);
            Assert.True(same.peer.m_rpc.IsConnected());
            Assert.False(other.peer.m_rpc.IsConnected());
            // Only the matching peer is left in the peer list.
            Assert.Equal(new[] { same.peer }, Game.Network.GetPeers());
            Assert.Contains("Peer 4242 runs ocean events 0.4.2, this plug-in runs 0.5.4.", Game.Log);
        }

        [Fact]
        public void AClientsRequestIsAcceptedByTheDedicatedServerAndAppliedOnTheClient()
        {
            // Binding port 0 lets the system pick a free port, which is released at once so the
            // server process can listen on it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string host = Path.Combine(AppContext.BaseDirectory, "Host.dll");
            // Standard input is redirected to send "quit" at the end, and standard output to read
            // the server's lines.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
            start.ArgumentList.Add(host);
            start.ArgumentList.Add("--server");
            start.ArgumentList.Add(port.ToString());
            List<string> served = new List<string>();
            using Process server = Process.Start(start);
            // Lines arrive on another thread, so every access to the list is locked.
            server.OutputDataReceived += (_, line) => { if (line.Data != null) lock (served) served.Add(line.Data); };
            server.BeginOutputReadLine();
            try
            {
                // Waits up to 60 seconds for the server to report that it is listening before the
                // client connects.
                Assert.True(SpinWait.SpinUntil(() => { lock (served) return served.Any(line => line.StartsWith("Listening on")); }, 60000));
                Start(new SessionOptions { Connect = "127.0.0.1:" + port });
                Game.Type("ocean_storm start");
                Stopwatch clock = Stopwatch.StartNew();
                // Up to 30 seconds of wall time, running 0.1 s of game time per pass in 0.02 s
                // frames, with a 20 ms sleep that gives the server time to answer.
                while (clock.Elapsed.TotalSeconds < 30 && !Game.Log.Any(line => line.StartsWith("Applied ocean event LightningStorm")))
                {
                    Game.Run(0.1f, 0.02f);
                    Thread.Sleep(20);
                }
                Assert.Contains(Game.Log, line => line.StartsWith("Applied ocean event LightningStorm, sequence 1"));
                // The server's log line carries its source prefix, and the event is marked manual
                // because it was typed.
                lock (served) Assert.Contains("[Info   :NovaOceanExperience] Server accepted ocean event 6, sequence 1 (manual: True).", served);
            }
            finally
            {
                // Asks the server to quit, and kills it if it has not exited within 10 seconds.
                server.StandardInput.WriteLine("quit");
                if (!server.WaitForExit(10000)) server.Kill();
            }
        }
    }
}
