using System;
using System.IO;
using BepInEx;
using GameHost;
using OceanPhenomena;

namespace OceanPhenomena.Tests
{
    /// <summary>Starts the game with the plug-in in the host's world, and quits it after the test.</summary>
    public abstract class Play : IDisposable
    {
        protected static readonly string SettingsFile = Path.Combine(Paths.ConfigPath, "oceanphenomena.valheim.cfg");

        protected Session Game { get; private set; }

        /// <summary>Starts with the given settings file, or with a fresh one of defaults.</summary>
        protected Session Start(SessionOptions options = null, string settings = null)
        {
            Game?.Quit();
            Directory.CreateDirectory(Paths.ConfigPath);
            if (settings != null) File.WriteAllText(SettingsFile, settings);
            else File.Delete(SettingsFile);
            Game = Session.Start(typeof(OceanPhenomenaPlugin).Assembly, options ?? new SessionOptions());
            return Game;
        }

        public void Dispose() { Game?.Quit(); }
    }
}
