/*
 * Checks the azure_breeze console command and the AzureWake spark trail through the Play harness.
 * Each test calls Start, types commands with Game.Type, which returns the lines printed, and
 * advances frames with Game.Run. It then reads scene objects, the environment manager's forced
 * environment and the wind direction. The wake test alone drives an AzureWake directly, moving the
 * ship's transform by hand between Update calls.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace OceanPhenomena.Tests
{
    public class BreezeTests : Play
    {
        /// <summary>
        /// The environment the breeze forces; it is checked both as the debug environment name and
        /// as the name of the current setup.
        /// </summary>
        private const string ClearSky = "PerfectOceanExperience_AzureClear";
        /// <summary>
        /// Marks log lines for events the plug-in rolled itself, as in "Server accepted ocean event
        /// 7, sequence 1 (manual: False).", as opposed to typed ones.
        /// </summary>
        private const string Natural = "(manual: False)";

        /// <summary>A seed whose first roll is under the 20% natural-event chance (the engine's random numbers are one System.Random).</summary>
        internal static readonly int RollSucceeds = Enumerable.Range(1, 1000).First(seed => new System.Random(seed).NextDouble() < 0.2);

        /// <summary>
        /// Searches every MeshFilter, inactive ones too, so the glow can still be found after the
        /// breeze hides it; First throws if it was never created.
        /// </summary>
        private static GameObject Glow() => Resources.FindObjectsOfTypeAll<MeshFilter>().First(f => f.gameObject.name == "PerfectOceanExperience - Azure Breeze").gameObject;

        /// <summary>How far the wind blows off the ship's flat heading: 0 along it, 2 against it.</summary>
        private float WindOffHeading()
        {
            Vector3 heading = Game.Ship.transform.forward;
            // Dropping y keeps pitch out of it, and normalizing brings the flat heading back to
            // unit length; with a unit wind, a wind at 90 degrees gives 1 - 0 = 1.
            heading.y = 0f;
            return 1f - Vector3.Dot(heading.normalized, Game.Environment.GetWindDir());
        }

        /// <summary>
        /// Forcing the breeze on must do three things at once: light the water under the ship, swap
        /// in the clear sky, and turn the wind along the heading.
        /// </summary>
        [Fact]
        public void BreezeOnLightsTheWaterAroundTheShipClearsTheSkyAndTurnsTheWindAlongTheHeading()
        {
            Start();
            Assert.Equal("Azure Breeze forced on. Look for it in nearby water.", Game.Type("azure_breeze on").Single());
            // Two seconds of frames give the breeze time to build its mesh and apply the sky and
            // wind.
            Game.Run(2f);
            GameObject glow = Glow();
            Assert.True(glow.activeInHierarchy);
            Assert.True(glow.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            Vector3 offset = glow.transform.position - Game.Ship.transform.position;
            // Only the horizontal offset is checked: the squared distance below 0.25 puts the glow
            // within 0.5 m of the ship, at any height.
            Assert.True(offset.x * offset.x + offset.z * offset.z < 0.25f);
            EnvSetup sky = Game.Environment.GetCurrentEnvironment();
            Assert.Equal(ClearSky, Game.Environment.m_debugEnv);
            Assert.Equal(ClearSky, sky.m_name);
            // Zero daytime cloud opacity is what the clear preset sets, not just its name.
            Assert.Equal(0f, sky.m_cloudOpacityDay);
            // 1 - cos θ < 1e-4 means cos θ > 0.9999, so the wind is within about 0.8 degrees of
            // the flat heading.
            Assert.True(WindOffHeading() < 1e-4f);
        }

        /// <summary>
        /// The ten-minute hold is counted from the off command; natural events are otherwise rolled
        /// by the plug-in.
        /// </summary>
        [Fact]
        public void BreezeOffClearsGlowSkyAndTailwindAndHoldsNaturalEventsOffForTenMinutes()
        {
            Start();
            Game.Type("azure_breeze on");
            Game.Run(2f);
            Assert.Equal("Azure Breeze off.", Game.Type("azure_breeze off").Single());
            Game.Run(2f);
            Assert.False(Glow().activeInHierarchy);
            // An empty debug environment means no sky is forced any more, so the game's own
            // weather returns.
            Assert.Equal("", Game.Environment.m_debugEnv);
            // 1 - cos θ > 0.01 means the wind is at least about 8 degrees off the heading, so the
            // forced tailwind is gone.
            Assert.True(WindOffHeading() > 0.01f);
            // Seeding the shared generator makes the plug-in's next roll land under the 20%
            // chance, so only the hold can keep an event away.
            Random.InitState(RollSucceeds);
            // Time since off is now 2 + 590 = 592 seconds, still inside the 600-second hold, so no
            // natural line may appear.
            Game.Run(590f, 0.5f);
            Assert.DoesNotContain(Game.Log, line => line.Contains(Natural));
            // Twenty more seconds bring it to 612, past the hold, and the seeded roll must then
            // produce a natural event.
            Game.Run(20f, 0.5f);
            Assert.Contains(Game.Log, line => line.Contains(Natural));
        }

        /// <summary>
        /// Starting any other manual event must end the breeze, and the breeze's forced "on" mode
        /// must fall back to "auto" rather than come back afterwards.
        /// </summary>
        [Fact]
        public void AnotherManualEventReplacesTheBreezeGivesBackTheGamesWindAndDropsTheForcedMode()
        {
            Start();
            Game.Type("azure_breeze on");
            Game.Run(2f);
            // With no argument the command prints its usage with the current mode.
            Assert.Equal("azure_breeze [on|off|auto] (current mode: on)", Game.Type("azure_breeze").Single());
            Game.Type("ocean_tornado start");
            Game.Run(2f);
            Assert.False(Glow().activeInHierarchy);
            // The waterspout's own sky replaces the breeze's clear one.
            Assert.Equal("PerfectOceanExperience_WaterspoutRain", Game.Environment.m_debugEnv);
            Assert.True(WindOffHeading() > 0.01f);
            Assert.Equal("azure_breeze [on|off|auto] (current mode: auto)", Game.Type("azure_breeze").Single());
        }

        /// <summary>
        /// Unknown arguments get the usage line, "auto" returns the breeze to its schedule, and
        /// outside a world every use is refused.
        /// </summary>
        [Fact]
        public void BreezeCommandAnswersUsageAndAsksToJoinAWorldOutsideOne()
        {
            Start();
            Assert.Equal("Usage: azure_breeze on|off|auto", Game.Type("azure_breeze bright").Single());
            Assert.Equal("Azure Breeze back to its automatic night schedule.", Game.Type("azure_breeze auto").Single());
            Game.LeaveWorld();
            Assert.Equal("Join a world to use azure_breeze.", Game.Type("azure_breeze on").Single());
        }

        /// <summary>
        /// Times passed to Update rise by 0.1 s each call, so each step is judged by distance
        /// alone.
        /// </summary>
        [Fact]
        public void WakeSparksFollowTheBowOnlyWhenSailingAheadAndAJumpOverTenMetresDropsThem()
        {
            Start();
            // A fresh AzureWake fed the ship directly, so only the moves made here count.
            AzureWake wake = new AzureWake();
            Transform hull = Game.Ship.transform;
            wake.Update(Game.Ship, 0f);
            // One metre along the heading must lay down sparks.
            hull.position += hull.forward * 1f;
            wake.Update(Game.Ship, 0.1f);
            int sparks = wake.Sparks.Count;
            Assert.True(sparks > 0);
            // Moving back one metre is sailing astern, so the spark count must not change.
            hull.position -= hull.forward * 1f;
            wake.Update(Game.Ship, 0.2f);
            Assert.Equal(sparks, wake.Sparks.Count);
            // Nine metres in one step is still under the ten-metre limit and counts as sailing,
            // adding sparks.
            hull.position += hull.forward * 9f;
            wake.Update(Game.Ship, 0.3f);
            Assert.True(wake.Sparks.Count > sparks);
            // Eleven metres in one step is treated as a jump, and the whole trail is dropped.
            hull.position += hull.forward * 11f;
            wake.Update(Game.Ship, 0.4f);
            Assert.Empty(wake.Sparks);
        }
    }
}
