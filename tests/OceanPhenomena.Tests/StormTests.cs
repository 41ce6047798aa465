/*
 * Runs the lightning storm through its console commands and drives its swell directly. The first
 * test starts a storm, waits for the first bolt, checks its light, bolt geometry, sky and raised
 * water, then stops it and checks that every water tile has its own mesh back. The second test
 * calls StormSwell.Draw on its own. It checks which tiles are swapped, depending on their distance
 * and on a raised volume, and checks that Clear restores both meshes and surface levels.
 */
using System.Collections.Generic;
using System.Linq;
using GameHost;
using UnityEngine;
using Xunit;

namespace OceanPhenomena.Tests
{
    public class StormTests : Play
    {
        private const string StormSky = "PerfectOceanExperience_LightningStorm";

        private static GameObject Lightning()
        {
            // Single makes the test fail unless exactly one such lightning object exists.
            return Resources.FindObjectsOfTypeAll<Light>().Single(light => light.gameObject.name == "PerfectOceanExperience ocean lightning").gameObject;
        }

        [Fact]
        public void StartBringsStormWeatherSwellAndBoltsAfterTwelveSeconds_StopEndsIt()
        {
            Start();
            // Each tile's mesh is recorded so that restoring it can be checked by reference.
            Dictionary<MeshFilter, Mesh> original = WaterFilters().ToDictionary(filter => filter, filter => filter.sharedMesh);
            Assert.Equal(new[] { "Ocean lightning storm started for five minutes." }, Game.Type("ocean_storm start"));
            GameObject lightning = Lightning();
            float firstBolt = float.NaN;
            // Time advances in 0.05 s steps for up to 14 s, stopping at the first frame the
            // lightning is shown. The first bolt should come between 11.5 and 13 s.
            for (float time = 0f; time < 14f && float.IsNaN(firstBolt); time += 0.05f)
            {
                Game.Run(0.05f);
                if (lightning.activeInHierarchy) firstBolt = time;
            }
            Assert.InRange(firstBolt, 11.5f, 13f);
            Assert.True(lightning.GetComponent<Light>().intensity > 5f);
            LineRenderer bolt = lightning.GetComponentsInChildren<LineRenderer>(true)[0];
            // The last point of the bolt is its ground end, within 7 m of the water level.
            Vector3 ground = bolt.GetPosition(bolt.positionCount - 1);
            Assert.InRange(ground.y, Session.WaterLevel - 7f, Session.WaterLevel + 7f);
            // The bolt's top sits 130 to 195 m above its ground end.
            Assert.InRange(bolt.GetPosition(0).y - ground.y, 130f, 195f);

            Assert.Equal(StormSky, Game.Environment.m_debugEnv);
            Assert.Equal(StormSky, Game.Environment.GetCurrentEnvironment().m_name);
            MeshFilter[] swelled = original.Keys.Where(filter => filter.sharedMesh.name == "Ocean storm swell").ToArray();
            Assert.NotEmpty(swelled);
            Assert.Contains(swelled, filter => filter.sharedMesh.vertices.Any(vertex => Mathf.Abs(vertex.y) > 2f));
            Vector3 ship = Game.Ship.transform.position;
            // Forty samples 3 m apart along x cover 117 m from the ship, and at least one must be
            // over 2 m off the flat level.
            Assert.Contains(Enumerable.Range(0, 40), step => Mathf.Abs(Level(ship + new Vector3(step * 3f, 0f, 0f)) - Session.WaterLevel) > 2f);

            Assert.Equal(new[] { "Ocean lightning storm stopped." }, Game.Type("ocean_storm stop"));
            Game.Run(1f);
            Assert.False(lightning.activeInHierarchy);
            Assert.Equal("", Game.Environment.m_debugEnv);
            // Stopping puts each tile's original mesh object back, not a copy of it.
            Assert.All(original, pair => Assert.Same(pair.Value, pair.Key.sharedMesh));
            Assert.All(Enumerable.Range(0, 40), step => Assert.InRange(Level(ship + new Vector3(step * 3f, 0f, 0f)), Session.WaterLevel - 0.5f, Session.WaterLevel + 0.5f));
        }

        [Fact]
        public void TheSwellLeavesFarTilesAndOtherLevelsAloneAndIsFlatWithoutIntensity()
        {
            Start();
            Dictionary<MeshFilter, Mesh> original = WaterFilters().ToDictionary(filter => filter, filter => filter.sharedMesh);
            // The volume at (1024, level, 64) is raised 5 m so its tiles fall outside the swell's
            // level.
            WaterVolume raised = WaterVolume.Instances.First(volume => volume.transform.position == new Vector3(1024f, Session.WaterLevel, 64f));
            raised.m_surfaceOffset = 5f;
            Vector3 observer = new Vector3(1024f, Session.WaterLevel, 0f);
            float[] calm = Enumerable.Range(0, 20).Select(step => Level(observer + new Vector3(step * 3f, 0f, 0f))).ToArray();
            StormSwell swell = new StormSwell();
            try
            {
                // Zero intensity still swaps tiles, but with every vertex at height 0.
                swell.Draw(observer, Vector3.right, 50.0, Session.WaterLevel, 0f);
                Assert.All(original.Keys.Where(filter => filter.sharedMesh != original[filter]), filter => Assert.All(filter.sharedMesh.vertices, vertex => Assert.Equal(0f, vertex.y)));
                swell.Draw(observer, Vector3.right, 50.0, Session.WaterLevel, 1f);
                foreach (MeshFilter filter in original.Keys)
                {
                    Vector3 gap = filter.transform.position - observer;
                    // Each tile is treated as a 64 m square, and x and z measure from the observer
                    // to its nearest edge. For example, a tile 250 m away along x gives x = 218
                    // and z = 0, which is past 205 m, so it is kept.
                    float x = Mathf.Max(0f, Mathf.Abs(gap.x) - 32f), z = Mathf.Max(0f, Mathf.Abs(gap.z) - 32f);
                    bool kept = x * x + z * z >= 205f * 205f || filter.transform.parent == raised.transform;
                    Assert.Equal(kept, ReferenceEquals(original[filter], filter.sharedMesh));
                }
                Assert.Contains(Enumerable.Range(0, 20), step => Mathf.Abs(Level(observer + new Vector3(step * 3f, 0f, 0f)) - calm[step]) > 1f);
            }
            finally
            {
                // Clearing in finally means a failed assertion does not leave swapped meshes for
                // later tests.
                swell.Clear();
            }
            Assert.All(original, pair => Assert.Same(pair.Value, pair.Key.sharedMesh));
            // The surface levels return to exactly the calm samples.
            Assert.Equal(calm, Enumerable.Range(0, 20).Select(step => Level(observer + new Vector3(step * 3f, 0f, 0f))));
        }
    }
}
