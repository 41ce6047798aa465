/*
 * Drives the poison-water event end to end through the game host. Each test starts a session,
 * types the console command, advances time and then checks the haze object, the sky, the player's
 * health or the log. Sail and StartPatch set up positions relative to the patch centre, which is
 * read back from the haze mesh. The last test calls PoisonWater.Contains directly, with no
 * session.
 */
using System.Linq;
using GameHost;
using UnityEngine;
using Xunit;

namespace OceanPhenomena.Tests
{
    public class PoisonWaterTests : Play
    {
        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so the haze can still be found after
        /// the event has hidden it.
        /// </summary>
        private static GameObject Haze() => Resources.FindObjectsOfTypeAll<MeshFilter>().First(f => f.gameObject.name == "PerfectOceanExperience - Poison Water").gameObject;

        /// <summary>Puts the ship at a point, with the player on its deck. The host's water tiles reach
        /// about 290 m from the start, so the patch (415 m ahead) is entered at its near edge.</summary>
        private void Sail(Vector3 point, float height = 0f)
        {
            // The ship's height is measured from the session water level, so a positive height
            // lifts it clear of the surface.
            Game.Ship.transform.position = new Vector3(point.x, Session.WaterLevel + height, point.z);
            // The player is moved to the ship's deck point in world space, so they ride the ship
            // wherever it is put.
            Game.Player.transform.position = Game.Ship.transform.TransformPoint(Game.Player.m_deckPoint);
        }

        private Vector3 StartPatch()
        {
            Game.Type("ocean_poisonwater start");
            // Three seconds let the patch be placed before its centre is read from the haze.
            Game.Run(3f);
            return Haze().transform.position;
        }

        [Fact]
        public void PoisonWaterStartDrawsHazeAheadDimsTheSkyAndPoisonsThePlayerInsideEveryTenSeconds()
        {
            Start();
            Assert.Equal("Poison water ahead. Look for green haze beyond the bow.", Game.Type("ocean_poisonwater start").Single());
            Game.Run(3f);
            GameObject haze = Haze();
            Assert.True(haze.activeInHierarchy);
            Assert.True(haze.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            // The patch centre lies 390–420 m ahead of the ship along z.
            Assert.InRange(haze.transform.position.z - Game.Ship.transform.position.z, 390f, 420f);
            EnvSetup sky = Game.Environment.GetCurrentEnvironment();
            Assert.Equal("PerfectOceanExperience_PoisonOvercast", sky.m_name);
            Assert.Equal(1f, sky.m_cloudOpacityDay);
            // Being 250 m back from the centre is 50 m inside the 300 m circle.
            Sail(haze.transform.position + Vector3.back * 250f);
            Game.Run(2f);
            // The grace is three seconds: after 2 s health is 100, at 3 s it drops by 8 to 92, it
            // holds through 12 s, and the next 8 comes at 13 s.
            Assert.Equal(100f, Game.Player.GetHealth());
            Game.Run(1f);
            Assert.Equal(92f, Game.Player.GetHealth());
            Game.Run(9f);
            Assert.Equal(92f, Game.Player.GetHealth());
            Game.Run(1f);
            Assert.Equal(84f, Game.Player.GetHealth());
            Assert.Equal("Poison water cleared.", Game.Type("ocean_poisonwater stop").Single());
            Game.Run(1f);
            Assert.False(haze.activeInHierarchy);
            // An empty debug environment means the poison sky has been handed back.
            Assert.Equal("", Game.Environment.m_debugEnv);
        }

        [Fact]
        public void PoisonNeedsTheGraceUnbrokenInsideTheCircleAndNearTheSurface()
        {
            Start();
            Vector3 inside = StartPatch() + Vector3.back * 250f;
            // A kinematic ship does not drift, so each Sail leaves it exactly where it was put.
            Game.Ship.GetComponent<Rigidbody>().isKinematic = true;
            Sail(inside);
            Game.Run(2f);
            // At 350 m from the centre the ship is outside the circle for 0.1 s. The 2 s already
            // spent inside then count for nothing.
            Sail(inside + Vector3.back * 100f);
            Game.Run(0.1f);
            Sail(inside);
            Game.Run(2f);
            // Being 10 m above the surface also breaks the grace. Only the final 2 s plus 1 s in
            // the circle at the surface lead to damage.
            Sail(inside, 10f);
            Game.Run(1f);
            Sail(inside);
            Game.Run(2f);
            Assert.Equal(100f, Game.Player.GetHealth());
            Game.Run(1f);
            Assert.Equal(92f, Game.Player.GetHealth());
        }

        [Fact]
        public void ThePatchLastsWithinAbout780MetresAndEndsWithItsSkyFartherAway()
        {
            Start();
            Vector3 center = StartPatch();
            // At 770 m behind the centre the patch is kept, and at 800 m it ends along with its
            // sky.
            Sail(center + Vector3.back * 770f);
            Game.Run(0.5f);
            Assert.True(Haze().activeInHierarchy);
            Sail(center + Vector3.back * 800f);
            Game.Run(1f);
            Assert.False(Haze().activeInHierarchy);
            Assert.Equal("", Game.Environment.m_debugEnv);
        }

        [Fact]
        public void PoisonWaterAnswersUsageNoClearWaterOnTheIslandAndJoinAWorld()
        {
            Start(new SessionOptions { At = new Vector2(0f, 0f) });
            Assert.Equal("Usage: ocean_poisonwater start|stop", Game.Type("ocean_poisonwater").Single());
            Assert.Equal("No clear stretch of water nearby. Try farther offshore.", Game.Type("ocean_poisonwater start").Single());
            Game.Run(1f);
            // A refused start sends nothing to the server.
            Assert.DoesNotContain(Game.Log, line => line.StartsWith("Server accepted"));
            Game.LeaveWorld();
            Assert.Equal("Join a world to use ocean_poisonwater.", Game.Type("ocean_poisonwater start").Single());
        }

        [Fact]
        public void ThePatchIsAFlat300MetreCircleWhateverTheHeight()
        {
            Vector3 center = new Vector3(1000f, 30f, 400f);
            // Only x and z count. An offset of 300 m with y 500 lies on the edge, and (-212, 212)
            // is about 299.8 m, so both are inside. Offsets of 300.5 m and (213, 213), about 301.2
            // m, are outside.
            Assert.True(PoisonWater.Contains(center, center + new Vector3(300f, 500f, 0f)));
            Assert.True(PoisonWater.Contains(center, center + new Vector3(-212f, -40f, 212f)));
            Assert.False(PoisonWater.Contains(center, center + new Vector3(0f, 0f, -300.5f)));
            Assert.False(PoisonWater.Contains(center, center + new Vector3(213f, 0f, 213f)));
        }
    }
}
