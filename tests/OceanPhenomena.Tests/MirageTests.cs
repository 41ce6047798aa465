/*
 * Checks ocean_mirage: starting it brings the air haze and a forced "Clear" sky at once, then
 * after a short delay a ghost Viking ship far from the player's ship; stopping it or waiting 140
 * seconds clears all three. It also covers the refusals, replacing a running waterspout, and the
 * deterministic schedule that decides on which days and at which times of day a natural mirage may
 * appear.
 */
using System.Linq;
using GameHost;
using UnityEngine;
using Xunit;

namespace OceanPhenomena.Tests
{
    public class MirageTests : Play
    {
        private const string Haze = "PerfectOceanExperience - Ashlands air haze";

        /// <summary>
        /// Searches every Transform, inactive ones too; FirstOrDefault gives null when nothing has
        /// that name, so a missing object fails with a null reference.
        /// </summary>
        private static GameObject Root(string name) => Resources.FindObjectsOfTypeAll<Transform>().Select(t => t.gameObject).FirstOrDefault(item => item.name == name);

        [Fact]
        public void MirageStartBringsHazeAndDryWeatherThenAGhostVikingShipAfterTheEntryDelay()
        {
            Start();
            Assert.Equal("Ocean haze is rolling in. Look toward open water for the ship.", Game.Type("ocean_mirage start").Single());
            // After one second the ghost must already exist but still be hidden, which is the
            // entry delay.
            Game.Run(1f);
            GameObject ghost = Root("PerfectOceanExperience - Ocean Mirage");
            Assert.False(ghost.activeInHierarchy);
            Assert.True(Root(Haze).activeInHierarchy);
            // The mirage forces the plain "Clear" environment, both as the debug name and as the
            // current setup.
            Assert.Equal("Clear", Game.Environment.m_debugEnv);
            Assert.Equal("Clear", Game.Environment.GetCurrentEnvironment().m_name);
            // By four seconds in total the ghost must be shown, so the delay ends between one and
            // four seconds.
            Game.Run(3f);
            Assert.True(ghost.activeInHierarchy);
            // At least one active child mesh must be named VikingShip.
            Assert.Contains(ghost.GetComponentsInChildren<MeshFilter>(), part => part.gameObject.activeInHierarchy && part.sharedMesh.name == "VikingShip");
            // The ghost must appear more than 200 m from the ship.
            Assert.True(Vector3.Distance(ghost.transform.position, Game.Ship.transform.position) > 200f);
            Assert.Equal("Ocean mirage cleared.", Game.Type("ocean_mirage stop").Single());
            Game.Run(1f);
            Assert.False(ghost.activeInHierarchy);
            Assert.False(Root(Haze).activeInHierarchy);
            Assert.Equal("", Game.Environment.m_debugEnv);
        }

        [Fact]
        public void MirageAsksToEnterTheOceanNearTheIslandAndAnswersUsageAndJoinAWorld()
        {
            // Starting 200 m along x puts the ship outside the Ocean biome, so the start is
            // refused.
            Start(new SessionOptions { At = new Vector2(200f, 0f) });
            Assert.Equal("Enter the Ocean biome to preview the mirage weather.", Game.Type("ocean_mirage start").Single());
            Game.Run(1f);
            // A refused start forces no sky.
            Assert.Equal("", Game.Environment.m_debugEnv);
            Assert.Equal("Usage: ocean_mirage start|stop", Game.Type("ocean_mirage begin").Single());
            Game.LeaveWorld();
            Assert.Equal("Join a world to use ocean_mirage.", Game.Type("ocean_mirage start").Single());
        }

        /// <summary>
        /// The mirage's stop must clear the sky to "", not back to the waterspout's rain sky it
        /// replaced.
        /// </summary>
        [Fact]
        public void AMirageReplacesARunningWaterspoutAndItsStopBringsBackTheSkyFromBeforeBoth()
        {
            Start();
            Game.Type("ocean_tornado start");
            Game.Run(2f);
            Game.Type("ocean_mirage start");
            Game.Run(2f);
            Assert.False(Root("Ocean Phenomena - Waterspout").activeInHierarchy);
            Assert.Equal("Clear", Game.Environment.m_debugEnv);
            Game.Type("ocean_mirage stop");
            Game.Run(1f);
            Assert.Equal("", Game.Environment.m_debugEnv);
        }

        [Fact]
        public void TheMirageEndsOnItsOwnAfter140SecondsAndPutsTheWeatherBack()
        {
            Start();
            Game.Type("ocean_mirage start");
            // 135 seconds in half-second frames stays inside the 140-second run.
            Game.Run(135f, 0.5f);
            Assert.True(Root(Haze).activeInHierarchy);
            // Ten more reach 145 s, past 140, so haze and forced sky must be gone.
            Game.Run(10f, 0.5f);
            Assert.False(Root(Haze).activeInHierarchy);
            Assert.Equal("", Game.Environment.m_debugEnv);
        }

        /// <summary>
        /// Works on the schedule function alone, with a fixed world value and 400 day numbers; the
        /// third argument is a fraction of the day.
        /// </summary>
        [Fact]
        public void TheNaturalMirageWindowOpensFromHalfDayTo0555OnAboutHalfTheDaysAndClosesAfter063()
        {
            const long world = 0x2F6A_91C3_5B17_04E9L;
            int scheduled = 0, lateStarts = 0;
            for (int day = 0; day < 400; day++)
            {
                bool open = OceanMirage.IsWeatherScheduled(world, day, 0.63f);
                // At 0.499 and 0.631 no day is ever open, so every window lies between 0.5 and
                // 0.63.
                Assert.False(OceanMirage.IsWeatherScheduled(world, day, 0.499f));
                Assert.False(OceanMirage.IsWeatherScheduled(world, day, 0.631f));
                // A day open at 0.63 is also open at 0.556 and the reverse, so every open window
                // covers that whole stretch.
                Assert.Equal(open, OceanMirage.IsWeatherScheduled(world, day, 0.556f));
                if (open) scheduled++;
                // Counts days whose window is not yet open at 0.5, to prove some windows start
                // later than the half-day mark.
                if (open && !OceanMirage.IsWeatherScheduled(world, day, 0.5f)) lateStarts++;
            }
            // 160 to 240 of 400 days is 40% to 60%, roughly half the days.
            Assert.InRange(scheduled, 160, 240);
            Assert.True(lateStarts > 0);
        }
    }
}
