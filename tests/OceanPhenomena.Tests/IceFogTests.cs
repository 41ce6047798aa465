/*
 * Checks the ocean_icefog command: the fog mesh must follow the player (not the ship), hold enough
 * puffs inside a 110 m radius and bring a cold sky. Stopping it, or letting 240 seconds of network
 * time pass, must hide it, clear the forced sky and drop the fog environment from the list.
 */
using System.Linq;
using GameHost;
using UnityEngine;
using Xunit;

namespace OceanPhenomena.Tests
{
    public class IceFogTests : Play
    {
        private const string FogSky = "PerfectOceanExperience_IceFog";

        /// <summary>
        /// Single fails the test if the fog object is missing or duplicated.
        /// </summary>
        private static MeshFilter Fog()
        {
            return Resources.FindObjectsOfTypeAll<MeshFilter>().Single(filter => filter.gameObject.name == "PerfectOceanExperience ice fog");
        }

        [Fact]
        public void StartDrawsFogPuffsAroundThePlayerInColdFogWeather_StopClearsThem()
        {
            Start();
            Assert.Equal(new[] { "Ice fog rolling in for four minutes." }, Game.Type("ocean_icefog start"));
            Game.Run(12f);
            MeshFilter fog = Fog();
            Assert.True(fog.gameObject.activeInHierarchy);
            Vector3 player = Game.Player.transform.position;
            // Only x and z are compared, exactly, with the player's position.
            Assert.Equal(new Vector2(player.x, player.z), new Vector2(fog.transform.position.x, fog.transform.position.z));
            Vector3[] puffs = fog.sharedMesh.vertices;
            // At least 160 vertices, written as 4 × 40.
            Assert.True(puffs.Length >= 4 * 40);
            // Vertices are in the fog object's local space: within 110 m horizontally and above -2
            // m.
            Assert.All(puffs, point => Assert.True(new Vector2(point.x, point.z).magnitude < 110f && point.y > -2f));
            Assert.Equal(FogSky, Game.Environment.m_debugEnv);
            Assert.True(Game.Environment.GetCurrentEnvironment().m_isCold);

            Assert.Equal(new[] { "Ice fog cleared." }, Game.Type("ocean_icefog stop"));
            Game.Run(1f);
            Assert.False(fog.gameObject.activeInHierarchy);
            Assert.Equal("", Game.Environment.m_debugEnv);
        }

        [Fact]
        public void FogEndsAfter240SecondsOfNetworkTime()
        {
            Start();
            Game.Type("ocean_icefog start");
            Game.Run(1f);
            // Network time is about 1 + 237 = 238 s since the start, and 239 s after the next run,
            // still inside the four minutes.
            Game.Network.m_netTime += 237.0;
            Game.Run(1f);
            Assert.True(Fog().gameObject.activeInHierarchy);
            Assert.Equal(FogSky, Game.Environment.m_debugEnv);
            // 1.5 s more passes 240 s, so the fog ends on its own.
            Game.Run(1.5f);
            Assert.False(Fog().gameObject.activeInHierarchy);
            Assert.Equal("", Game.Environment.m_debugEnv);
            // Ending removes the added fog setup from the environment list, not only from the
            // debug slot.
            Assert.DoesNotContain(Game.Environment.m_environments, setup => setup.m_name == FogSky);
        }
    }
}
