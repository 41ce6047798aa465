// The host: plays the game's part in real time (50 fixed steps a second of game time), loads the
// plug-in, and runs one console command per line of standard input. `quit` or the end of input
// destroys the plug-in and exits. `--server PORT` runs a headless dedicated server listening on
// 127.0.0.1:PORT; `--connect HOST:PORT` joins one as a client.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using GameHost;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        SessionOptions options = new SessionOptions();
        float timescale = 1f;
        for (int index = 0; index < args.Length; index++)
        {
            string value = index + 1 < args.Length ? args[index + 1] : "";
            switch (args[index])
            {
                case "--at":
                    string[] parts = value.Split(',');
                    options.At = new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
                    index++;
                    break;
                case "--time": options.Time = double.Parse(value, CultureInfo.InvariantCulture); index++; break;
                case "--timescale": timescale = float.Parse(value, CultureInfo.InvariantCulture); index++; break;
                case "--key": options.Keys.Add(value); index++; break;
                case "--server":
                    options.Server = true;
                    options.Listen = int.Parse(value, CultureInfo.InvariantCulture);
                    index++;
                    break;
                case "--connect": options.Connect = value; index++; break;
                default:
                    Console.Error.WriteLine("Usage: Host [--at X,Z] [--time S] [--timescale N] [--key NAME] [--server PORT | --connect HOST:PORT]");
                    return 2;
            }
        }

        Session session = Session.Start(typeof(OceanPhenomena.OceanPhenomenaPlugin).Assembly, options);
        if (session.Listener) Console.WriteLine("Listening on 127.0.0.1:" + session.Listener.Port);
        BlockingCollection<string> lines = new BlockingCollection<string>();
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        Stopwatch clock = Stopwatch.StartNew();
        double simulated = 0.0;
        while (true)
        {
            while (lines.TryTake(out string line))
            {
                if (line.Trim() == "quit") { session.Quit(); return 0; }
                session.Type(line);
            }
            if (lines.IsCompleted) { session.Quit(); return 0; }
            double due = clock.Elapsed.TotalSeconds;
            while (simulated + 0.02 <= due)
            {
                EngineLoop.Frame(0.02f * timescale);
                simulated += 0.02;
            }
            Thread.Sleep(5);
        }
    }
}
