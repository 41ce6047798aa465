/*
 * Checks natural events the plug-in rolls itself: with only IceFog allowed to spawn, sailing open
 * ocean must bring the first natural event with the ice fog sky. Near the island, or with every
 * kind switched off, none may come within 30 minutes. SailUntilEvent advances time in ten-second
 * chunks and scans the log for the server's acceptance line.
 */
using System.Linq;
using GameHost;
using UnityEngine;
using Xunit;

namespace OceanPhenomena.Tests
{
    public class NaturalEventTests : Play
    {
        /// <summary>
        /// Config text turning natural spawns off for every kind but IceFog.
        /// </summary>
        private const string OnlyIceFog = "[Waterspouts]\nNaturalSpawns = false\n[OceanMirage]\nNaturalSpawns = false\n[PoisonWater]\nNaturalSpawns = false\n[LightningStorm]\nNaturalSpawns = false\n[IceFog]\nNaturalSpawns = true\n";

        /// <summary>Sails until the plug-in's own roll brings an event, for at most the given time.</summary>
        private string SailUntilEvent(float seconds)
        {
            // Runs in ten-second chunks of 0.1 s frames, checking the log between chunks, so a
            // 3000 s limit means at most 300 chunks.
            for (float sailed = 0f; sailed < seconds; sailed += 10f)
            {
                Game.Run(10f, 0.1f);
                // The whole log is scanned, so any acceptance line written earlier in the session
                // also counts.
                string accepted = Game.Log.FirstOrDefault(line => line.StartsWith("Server accepted ocean event"));
                if (accepted != null) return accepted;
            }
            return null;
        }

        [Fact]
        public void SailingInOpenOceanBringsANaturalEventOfAnAllowedKind()
        {
            // Both sessions begin at game time 700.
            Start(new SessionOptions { Time = 700.0 }, OnlyIceFog);
            string accepted = SailUntilEvent(3000f);
            // The first natural event of the session carries sequence 1 and is not manual.
            Assert.Equal("Server accepted ocean event 7, sequence 1 (manual: False).", accepted);
            // StartsWith allows any suffix after the ice fog name.
            Assert.StartsWith("PerfectOceanExperience_IceFog", Game.Environment.m_debugEnv);
        }

        [Fact]
        public void NoNaturalEventComesNearTheIslandOrWithEveryKindSwitchedOff()
        {
            // Placed 520 m along x, near the island.
            Start(new SessionOptions { At = new Vector2(520f, 0f), Time = 700.0 }, OnlyIceFog);
            // Zero sail speed and turn rate keep the ship where it was placed for the whole wait.
            Game.Ship.m_sailSpeed = Game.Ship.m_turnRate = 0f;
            Assert.Null(SailUntilEvent(1800f));
            // A second session in the same test: the Replace flips only the IceFog line, and the
            // added section turns off Bioluminescence too, so every kind is off.
            Start(new SessionOptions { Time = 700.0 }, "[Bioluminescence]\nEnabled = false\n" + OnlyIceFog.Replace("[IceFog]\nNaturalSpawns = true", "[IceFog]\nNaturalSpawns = false"));
            Assert.Null(SailUntilEvent(1800f));
        }
    }
}
