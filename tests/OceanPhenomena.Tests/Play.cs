using System;
using System.IO;
using System.Linq;
using BepInEx;
using GameHost;
using OceanPhenomena;
using UnityEngine;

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

        /// <summary>The surface filters of the world's water tiles.</summary>
        protected static MeshFilter[] WaterFilters()
        {
            return Resources.FindObjectsOfTypeAll<MeshFilter>().Where(filter => filter.gameObject.name == "WaterSurface").ToArray();
        }

        /// <summary>The water level at a point, as floating things find it.</summary>
        protected static float Level(Vector3 point)
        {
            WaterVolume volume = null;
            return Floating.GetWaterLevel(point, ref volume);
        }
    }
}
