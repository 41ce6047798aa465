// The game's network between processes: a ZRpc over a TCP connection on loopback. A dedicated
// server listens and greets each client with its peer id, the world id and the network time; each
// call is a frame of the method name and the package bytes. Received calls run in the frame loop.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace GameHost
{
    public sealed class Greeting
    {
        public long PeerId;
        public long WorldId;
        public double Time;
    }

    public static class Connections
    {
        /// <summary>A ZRpc that sends over the connection and receives on a reader thread.</summary>
        public static ZRpc Open(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            BinaryWriter writer = new BinaryWriter(stream);
            object gate = new object();
            ZRpc rpc = new ZRpc((method, package) =>
            {
                byte[] data = package.GetArray();
                lock (gate)
                {
                    try
                    {
                        writer.Write(method);
                        writer.Write(data.Length);
                        writer.Write(data);
                        writer.Flush();
                    }
                    catch (IOException) { }
                }
            });
            rpc.Closed += client.Close;
            Thread reader = new Thread(() =>
            {
                BinaryReader input = new BinaryReader(stream);
                try
                {
                    while (true)
                    {
                        string method = input.ReadString();
                        rpc.Receive(method, new ZPackage(input.ReadBytes(input.ReadInt32())));
                    }
                }
                catch (Exception error) when (error is IOException || error is ObjectDisposedException) { }
                rpc.Receive(null, null);
            }) { IsBackground = true };
            reader.Start();
            return rpc;
        }

        /// <summary>Joins a server: reads its greeting, then the connection carries the calls.</summary>
        public static TcpClient Connect(string address, out Greeting greeting)
        {
            string[] parts = address.Split(':');
            TcpClient client = new TcpClient();
            client.Connect(parts[0], int.Parse(parts[1]));
            BinaryReader input = new BinaryReader(client.GetStream());
            greeting = new Greeting { PeerId = input.ReadInt64(), WorldId = input.ReadInt64(), Time = input.ReadDouble() };
            return client;
        }
    }

    /// <summary>A dedicated server's listener on 127.0.0.1: each accepted client is greeted and joins
    /// the server's peers through ZNet.OnNewConnection, in the frame loop.</summary>
    public sealed class ServerListener : MonoBehaviour
    {
        private readonly ConcurrentQueue<TcpClient> accepted = new ConcurrentQueue<TcpClient>();
        private TcpListener listener;
        private long nextPeer = 1000L;

        public int Port { get; private set; }

        public void Listen(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try { while (true) accepted.Enqueue(listener.AcceptTcpClient()); }
                catch (Exception error) when (error is SocketException || error is ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        private void Update()
        {
            while (accepted.TryDequeue(out TcpClient client))
            {
                long peer = ++nextPeer;
                BinaryWriter greeting = new BinaryWriter(client.GetStream());
                greeting.Write(peer);
                greeting.Write(ZNet.World.m_uid);
                greeting.Write(ZNet.instance.GetTimeSeconds());
                greeting.Flush();
                ZNet.instance.OnNewConnection(new ZNetPeer(Connections.Open(client), peer));
            }
        }

        private void OnDestroy() { listener?.Stop(); }
    }
}
