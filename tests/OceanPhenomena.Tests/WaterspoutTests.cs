/*
 * Exercises the waterspout through its console command. It checks the funnel and the debris and
 * fish it carries, the rain sky and its removal, and how a player or fish caught in the funnel is
 * handled. It also covers the cooldown after a stop, the refusals near land or outside a world,
 * and the natural rain schedule from WaterspoutSystem.GetRainStart. Most tests start the spout,
 * let a few seconds run so it settles, and read its position from the funnel object.
 */
using System.Linq;
using GameHost;
using UnityEngine;
using Xunit;

namespace OceanPhenomena.Tests
{
    public class WaterspoutTests : Play
    {
        private const string Rain = "PerfectOceanExperience_WaterspoutRain";

        /// <summary>
        /// The spout is found among inactive objects too, so a stopped spout can still be checked.
        /// </summary>
        private static GameObject Spout() => Resources.FindObjectsOfTypeAll<MeshFilter>().First(f => f.gameObject.name == "Ocean Phenomena - Waterspout").gameObject;

        [Fact]
        public void TornadoStartDrawsAFunnelWithDebrisAndFishNearTheShipInRainAndStopEndsIt()
        {
            Start();
            Assert.StartsWith("Waterspout spawned nearby for 10 minutes.", Game.Type("ocean_tornado start").Single());
            Game.Run(2f);
            GameObject spout = Spout();
            Assert.True(spout.activeInHierarchy);
            Assert.True(spout.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            // The spout appears 10 to 60 m from the ship.
            Assert.InRange(Vector3.Distance(spout.transform.position, Game.Ship.transform.position), 10f, 60f);
            // Only the shown child meshes count as debris in the air.
            string[] flying = spout.GetComponentsInChildren<MeshFilter>().Where(f => f.gameObject.activeInHierarchy).Select(f => f.sharedMesh.name).ToArray();
            Assert.Contains("Fish1", flying);
            Assert.Contains("Wood", flying);
            EnvSetup sky = Game.Environment.GetCurrentEnvironment();
            Assert.Equal(Rain, Game.Environment.m_debugEnv);
            Assert.Equal(Rain, sky.m_name);
            Assert.True(sky.m_isWet);
            Assert.Equal("Waterspout preview stopped.", Game.Type("ocean_tornado stop").Single());
            Game.Run(1f);
            Assert.False(spout.activeInHierarchy);
            Assert.Equal("", Game.Environment.m_debugEnv);
            // Once the rain is removed, the current sky falls back to Clear.
            Assert.Equal("Clear", Game.Environment.GetCurrentEnvironment().m_name);
        }

        [Fact]
        public void APlayerInTheFunnelRisesTakesDamageSpinsFastAndOnlySecondaryAttacksGoThrough()
        {
            Start();
            Game.Type("ocean_tornado start");
            Game.Run(6f);
            Vector3 vortex = Spout().transform.position;
            Player player = Game.Player;
            // The player is detached from the ship so the funnel, not the deck, moves them.
            player.m_standingOnShip = null;
            player.transform.position = new Vector3(vortex.x, Session.WaterLevel, vortex.z);
            player.m_inputAttack = true;
            Game.Run(3f);
            // Three seconds in the funnel lift the player over 15 m and cost 10 to 20 health.
            Assert.True(player.transform.position.y > Session.WaterLevel + 15f);
            Assert.InRange(player.GetHealth(), 80f, 90f);
            // One animation fixed update applies the funnel's animator speed of 2.
            player.GetComponentInChildren<CharacterAnimEvent>().CustomFixedUpdate();
            Assert.Equal(2f, player.GetComponentInChildren<Animator>().speed);
            // Primary attacks fail to start, and a forced trigger counts no attack or hit.
            Assert.False(player.StartAttack(null, false));
            player.OnAttackTrigger();
            Assert.Equal(0, player.m_attacks + player.m_attackHits);
            player.m_inputAttack = false;
            player.m_inputSecondaryAttack = true;
            Game.Run(0.1f);
            // A secondary attack within 0.1 s registers both an attack and a hit.
            Assert.True(player.m_attacks > 0 && player.m_attackHits > 0);
        }

        [Fact]
        public void FishNearTheVortexAreCarriedUpIntoTheFunnelAndFarOnesAreLeft()
        {
            Start();
            Game.Type("ocean_tornado start");
            Game.Run(6f);
            Vector3 vortex = Spout().transform.position;
            // The near fish is 3 m from the vortex and the far one 20 m, both 1 m under water.
            Fish near = Game.AddFish(vortex + new Vector3(3f, -1f, 0f));
            Fish far = Game.AddFish(vortex + new Vector3(20f, -1f, 0f));
            Game.Run(3f);
            Assert.True(near.transform.position.y > Session.WaterLevel + 3f);
            Assert.True(far.transform.position.y < Session.WaterLevel);
        }

        [Fact]
        public void AWeatherChosenDuringTheWaterspoutStaysWhenItStopsAndTheRainCloneIsRemoved()
        {
            Start();
            Game.Type("ocean_tornado start");
            Game.Run(2f);
            // A weather chosen while the spout runs is not overwritten, either then or when the
            // spout stops.
            Game.Environment.m_debugEnv = "ThunderStorm";
            Game.Run(1f);
            Assert.Equal("ThunderStorm", Game.Environment.m_debugEnv);
            Game.Type("ocean_tornado stop");
            Game.Run(1f);
            Assert.Equal("ThunderStorm", Game.Environment.m_debugEnv);
            Assert.DoesNotContain(Game.Environment.m_environments, setup => setup.m_name == Rain);
        }

        [Fact]
        public void StoppingTheWaterspoutHoldsNaturalEventsOffForTenMinutes()
        {
            Start();
            Game.Type("ocean_tornado start");
            Game.Run(1f);
            Game.Type("ocean_tornado stop");
            Game.Run(1f);
            // Unity's random state is seeded with BreezeTests.RollSucceeds so the natural roll
            // would pass once allowed.
            Random.InitState(BreezeTests.RollSucceeds);
            // The stop came 1 s before this, so after 590 s about 591 s have passed and natural
            // events are still held. After 20 s more, past 600, one starts.
            Game.Run(590f, 0.5f);
            Assert.DoesNotContain(Game.Log, line => line.Contains("(manual: False)"));
            Game.Run(20f, 0.5f);
            Assert.Contains(Game.Log, line => line.Contains("(manual: False)"));
        }

        [Fact]
        public void TornadoAnswersUsageNoClearWaterNearTheIslandAndJoinAWorld()
        {
            // The session starts 200 m along x, where the start is refused.
            Start(new SessionOptions { At = new Vector2(200f, 0f) });
            Assert.Equal("Usage: ocean_tornado start|stop", Game.Type("ocean_tornado").Single());
            Assert.Equal("No clear water nearby. Try again farther offshore.", Game.Type("ocean_tornado start").Single());
            Game.Run(1f);
            Assert.False(Spout().activeInHierarchy);
            Game.LeaveWorld();
            Assert.Equal("Join a world to use ocean_tornado.", Game.Type("ocean_tornado start").Single());
        }

        [Fact]
        public void NaturalRainFallsInAboutAThirdOfCyclesAndAlwaysEndsInsideItsCycle()
        {
            int rainy = 0;
            // Each of three world ids is tried over 1000 cycles.
            foreach (long world in new[] { 0x2F6A_91C3_5B17_04E9L, 1L, -7L })
                for (long cycle = 0; cycle < 1000; cycle++)
                {
                    // A dry cycle returns positive infinity.
                    double start = WaterspoutSystem.GetRainStart(world, cycle);
                    if (double.IsPositiveInfinity(start)) continue;
                    rainy++;
                    // Cycles are 2400 s long, and rain must start early enough to leave 720 s. For
                    // cycle 3 that is from 7200 to 8880 s.
                    Assert.InRange(start, cycle * 2400.0, (cycle + 1) * 2400.0 - 720.0);
                }
            // About a third of the 3000 cycles, 800 to 1200, have rain.
            Assert.InRange(rainy, 800, 1200);
        }
    }
}
