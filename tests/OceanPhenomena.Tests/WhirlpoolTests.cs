/*
 * Covers the whirlpool from the console down to its surface math. The first test starts one and
 * finds bent water tiles and a depressed level at the centre. It checks that a tile reset by the
 * game is taken again and that a ship beside the centre is pulled in. It then stops the whirlpool
 * and checks every mesh and material property block. The remaining tests cover refusal near land
 * and the pure functions of WhirlpoolSurface: the funnel depth profile, the wave weighting and the
 * world bounds of a rotated tile.
 */
using System.Collections.Generic;
using System.Linq;
using GameHost;
using UnityEngine;
using Xunit;

namespace OceanPhenomena.Tests
{
    public class WhirlpoolTests : Play
    {
        [Fact]
        public void StartBendsTheWaterIntoAFunnelThatFloatingFollowsAndThatPullsTheShip_StopPutsTheWaterBack()
        {
            Start();
            Dictionary<MeshFilter, Mesh> original = WaterFilters().ToDictionary(filter => filter, filter => filter.sharedMesh);
            Assert.StartsWith("Whirlpool ", Assert.Single(Game.Type("ocean_whirlpool start")));
            Game.Run(6f);

            // The foam object marks the whirlpool centre.
            GameObject foam = Resources.FindObjectsOfTypeAll<MeshFilter>().Single(f => f.gameObject.name == "PerfectOceanExperience Whirlpool foam").gameObject;
            Assert.True(foam.activeInHierarchy);
            Vector3 center = foam.transform.position;
            // Bent tiles are those whose mesh object was replaced.
            MeshFilter[] bent = original.Keys.Where(filter => !ReferenceEquals(filter.sharedMesh, original[filter])).ToArray();
            Assert.NotEmpty(bent);
            // Vertices are compared in world space and must reach more than 4 m below the water
            // level.
            Assert.Contains(bent, filter => filter.sharedMesh.vertices.Any(vertex => filter.transform.TransformPoint(vertex).y < Session.WaterLevel - 4f));
            Assert.True(Level(center) < Session.WaterLevel - 4f);
            // At 60 m from the centre the surface is flat within half a metre.
            Assert.InRange(Level(center + new Vector3(60f, 0f, 0f)), Session.WaterLevel - 0.5f, Session.WaterLevel + 0.5f);
            // The game puts a bent tile's own mesh back meanwhile; the whirlpool takes the tile again.
            MeshFilter swapped = bent[0];
            swapped.sharedMesh = original[swapped];
            Game.Run(0.5f);
            // Half a second later the whirlpool has put its own mesh on the tile again.
            Assert.NotSame(original[swapped], swapped.sharedMesh);

            // A ship 15 m to the side of the centre, heading across it, is drawn toward it.
            Transform hull = Game.Ship.transform;
            // The ship is moved so that it sits 15 m from the centre along its own right axis,
            // with its height unchanged, and the player moves with it.
            Vector3 shift = center - hull.right * 15f - hull.position;
            shift.y = 0f;
            hull.position += shift;
            Game.Player.transform.position += shift;
            // Clearing the velocity means any inward speed afterwards comes from the pull.
            Game.Ship.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
            Game.Run(1f);
            Vector3 inward = center - hull.position;
            inward.y = 0f;
            // After one second the ship moves toward the centre at more than 1 m/s.
            Assert.True(Vector3.Dot(Game.Ship.GetComponent<Rigidbody>().linearVelocity, inward.normalized) > 1f);

            Assert.Equal(new[] { "Whirlpool cleared." }, Game.Type("ocean_whirlpool stop"));
            Game.Run(0.5f);
            Assert.All(original, pair => Assert.Same(pair.Value, pair.Key.sharedMesh));
            Assert.False(foam.activeInHierarchy);
            Assert.InRange(Level(center), Session.WaterLevel - 0.5f, Session.WaterLevel + 0.5f);
            // Every tile gets its global wind back, the swapped one too.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // An empty property block means no wind override is left on any tile.
            Assert.All(original.Keys, filter => { filter.GetComponent<MeshRenderer>().GetPropertyBlock(block); Assert.True(block.isEmpty); });
        }

        [Fact]
        public void NearTheIslandNoWhirlpoolStartsAndTheWaterIsLeftAlone()
        {
            Start(new SessionOptions { At = new Vector2(120f, 0f) });
            Dictionary<MeshFilter, Mesh> original = WaterFilters().ToDictionary(filter => filter, filter => filter.sharedMesh);
            // Near the island the start is refused, so no tile is bent and nothing reaches the
            // server.
            Assert.Equal(new[] { "Not enough open water within 104 m. Try farther from shore." }, Game.Type("ocean_whirlpool start"));
            Game.Run(2f);
            Assert.All(original, pair => Assert.Same(pair.Value, pair.Key.sharedMesh));
            Assert.DoesNotContain(Game.Log, line => line.StartsWith("Server accepted"));
        }

        [Fact]
        public void TheFunnelShapeIsDeepestAtTheCentreAndFlatFromTheRimOut()
        {
            float radius = WhirlpoolSurface.Radius;
            // Depression takes the squared distance. At the centre it equals the depth, 12, and at
            // the radius and at twice the radius it is 0.
            Assert.Equal(12f, WhirlpoolSurface.Depression(0f, 12f), 4);
            Assert.Equal(0f, WhirlpoolSurface.Depression(radius * radius, 12f));
            Assert.Equal(0f, WhirlpoolSurface.Depression(4f * radius * radius, 12f));
            Assert.Equal(12f, WhirlpoolSurface.Displacement(Vector3.zero, 12f, 3f, 1f), 4);
            for (float distance = 1f; distance < radius; distance += 1.5f)
                for (float angle = 0f; angle < 6.28f; angle += 0.7f)
                {
                    Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                    Assert.True(WhirlpoolSurface.Displacement(offset, 12f, 3f, -1f) < 12f);
                    // Between the centre and the rim the depth strictly shrinks as the distance
                    // grows.
                    Assert.True(WhirlpoolSurface.Depression(distance * distance, 12f) < WhirlpoolSurface.Depression((distance - 1f) * (distance - 1f), 12f));
                }
            Assert.Equal(0f, WhirlpoolSurface.Displacement(new Vector3(radius, 0f, 0f), 12f, 3f, 1f));
            // A point about 42 m out with y 5 is not displaced.
            Assert.Equal(0f, WhirlpoolSurface.Displacement(new Vector3(30f, 5f, 30f), 12f, 3f, 1f));
            // Stock waves: gone at the centre of a full whirlpool, whole at the rim and without one.
            Assert.Equal(0f, WhirlpoolSurface.StockWaveWeight(0f, 1f), 4);
            Assert.Equal(1f, WhirlpoolSurface.StockWaveWeight(radius * radius, 1f), 4);
            Assert.Equal(1f, WhirlpoolSurface.StockWaveWeight(0f, 0f), 4);
        }

        [Fact]
        public void WorldBoundsOfARotatedTileCoverAllItsCorners()
        {
            Bounds local = new Bounds(Vector3.zero, new Vector3(10f, 0f, 2f));
            // A 90° turn about y swaps the tile's 10 m and 2 m sides between x and z.
            Bounds turned = WhirlpoolSurface.WorldBounds(local, Matrix4x4.TRS(new Vector3(100f, 30f, 0f), Quaternion.Euler(0f, 90f, 0f), Vector3.one));
            Assert.Equal(new Vector3(100f, 30f, 0f), turned.center);
            Assert.Equal(2f, turned.size.x, 3);
            Assert.Equal(10f, turned.size.z, 3);
            Bounds diagonal = WhirlpoolSurface.WorldBounds(local, Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 45f, 0f), Vector3.one));
            // At 45° each half extent is (5 + 1)/√2, so the full size is 12/√2, about 8.485 m.
            Assert.Equal(12f / Mathf.Sqrt(2f), diagonal.size.x, 3);
            Assert.Equal(12f / Mathf.Sqrt(2f), diagonal.size.z, 3);
        }
    }
}
