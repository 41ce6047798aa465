using System;
using GameHost;
using OceanPhenomena;

namespace OceanPhenomena.Tests
{
    /// <summary>Starts the game with the plug-in in the host's world, and quits it after the test.</summary>
    public abstract class Play : IDisposable
    {
        protected Session Game { get; private set; }

        protected Session Start(SessionOptions options = null)
        {
            Game?.Quit();
            Game = Session.Start(typeof(OceanPhenomenaPlugin).Assembly, options ?? new SessionOptions());
            return Game;
        }

        public void Dispose() { Game?.Quit(); }
    }
}
