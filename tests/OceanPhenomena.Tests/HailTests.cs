/*
 * Checks the ocean_hail command: starting it must show a hail mesh centred on the ship together
 * with the hail sky and strong wind, and stopping it, or letting 120 seconds of network time pass,
 * must hide the mesh and clear the forced sky. The object is looked up by name each time among all
 * MeshFilters.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace OceanPhenomena.Tests
{
    public class HailTests : Play
    {
        private const string HailSky = "PerfectOceanExperience_SeaHail";

        /// <summary>
        /// Single makes the test fail if the hail object was never made or was made twice.
        /// </summary>
        private static MeshFilter Hail()
        {
            return Resources.FindObjectsOfTypeAll<MeshFilter>().Single(filter => filter.gameObject.name == "PerfectOceanExperience sea hail");
        }

        [Fact]
        public void StartDrawsHailstonesAndSplashesAroundTheShipInHailWeather_StopClearsThem()
        {
            Start();
            Assert.Equal(new[] { "Sea hail started for two minutes." }, Game.Type("ocean_hail start"));
            // Seven seconds of frames let the event build its stones and splashes before the mesh
            // is read.
            Game.Run(7f);
            MeshFilter hail = Hail();
            Assert.True(hail.gameObject.activeInHierarchy);
            Vector3 ship = Game.Ship.transform.position;
            // Only x and z must match the ship exactly; the mesh may sit at another height.
            Assert.Equal(new Vector2(ship.x, ship.z), new Vector2(hail.transform.position.x, hail.transform.position.z));
            Vector2[] uv = hail.sharedMesh.uv;
            // Both U = 0 and U = 0.5 occur, so the mesh samples both halves of its texture.
            Assert.Contains(uv, coordinate => coordinate.x == 0f);
            Assert.Contains(uv, coordinate => coordinate.x == 0.5f);
            // Mesh vertices are local to the hail object: each lies within 60 m horizontally and
            // between -2 and 50 m in height.
            Assert.All(hail.sharedMesh.vertices, point => Assert.True(new Vector2(point.x, point.z).magnitude < 60f && point.y > -2f && point.y < 50f));
            Assert.Equal(HailSky, Game.Environment.m_debugEnv);
            // The hail sky must come with a minimum wind above 0.7.
            Assert.True(Game.Environment.GetCurrentEnvironment().m_windMin > 0.7f);

            Assert.Equal(new[] { "Sea hail stopped." }, Game.Type("ocean_hail stop"));
            Game.Run(1f);
            Assert.False(hail.gameObject.activeInHierarchy);
            Assert.Equal("", Game.Environment.m_debugEnv);
        }

        /// <summary>
        /// The time is pushed forward on the network clock, not by running frames, so the end
        /// depends on network time.
        /// </summary>
        [Fact]
        public void HailEndsAfter120SecondsOfNetworkTime()
        {
            Start();
            Game.Type("ocean_hail start");
            Game.Run(1f);
            // Network time is now about 1 + 117 = 118 s since the start, and 119 s after the next
            // run, still under 120.
            Game.Network.m_netTime += 117.0;
            Game.Run(1f);
            Assert.True(Hail().gameObject.activeInHierarchy);
            // Another 1.5 s brings it to about 120.5 s, past the two minutes, so the hail is gone.
            Game.Run(1.5f);
            Assert.False(Hail().gameObject.activeInHierarchy);
            Assert.Equal("", Game.Environment.m_debugEnv);
        }
    }
}
