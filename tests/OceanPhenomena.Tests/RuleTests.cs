/*
 * Checks the rules under the ocean events with no rendering. It covers the wire round trip and
 * duration table of OceanEventState, and which events OceanMultiplayer accepts and in what order.
 * It also covers how OceanWeather saves and restores the chosen environment, the range and spread
 * of OceanGlow's hashes, and where storm bolts land near a shore. The multiplayer test builds
 * events through a local helper and publishes them one after another, so each assertion depends on
 * the state left by the calls before it.
 */
using System.Linq;
using BepInEx.Logging;
using GameHost;
using UnityEngine;
using Xunit;

namespace OceanPhenomena.Tests
{
    public class RuleTests : Play
    {
        [Fact]
        public void AnEventStateSurvivesTheWireAndEachKindHasItsDuration()
        {
            OceanEventState sent = new OceanEventState
            {
                Sequence = 9, WorldId = -4, Kind = 6, Manual = true, Started = 301.25, Ends = 601.25,
                Anchor = new Vector3(1, 2, 3), Heading = new Vector3(0, 0, 1), Origin = new Vector3(-7, 30, 8), Motion = new Vector3(0.5f, 0, -0.5f),
                Extra = 11.5f, Seed = -123456, LightningTarget = new ZDOID(42L, 7u), ShipStrikeAt = 400.5, ShipStrikePoint = new Vector3(9, 40, 9),
            };
            // The comparison relies on value equality of OceanEventState across every field set
            // above.
            Assert.Equal(sent, OceanEventState.Deserialize(new ZPackage(sent.Serialize().GetArray())));
            // The durations are indexed by kind. Kinds 0 and 9, and any negative kind, last zero
            // seconds.
            Assert.Equal(new[] { 0.0, 320, 720, 140, 155, 120, 300, 240, 120, 0 }, Enumerable.Range(0, 10).Select(OceanEventState.DurationFor));
            Assert.Equal(0.0, OceanEventState.DurationFor(-1));
        }

        [Fact]
        public void TheServerAcceptsOnlyValidEventsAndLetsNoAutomaticOneInterrupt()
        {
            Start();
            OceanMultiplayer sync = new OceanMultiplayer(new ManualLogSource("test"));
            // Update binds the sync to the current world and network time before anything is
            // published.
            sync.Update(ZNet.World, Game.Network);
            Vector3 sea = new Vector3(1000f, Session.WaterLevel, 0f);
            OceanEventState Event(int kind, bool manual, Vector3 anchor) => new OceanEventState { Kind = kind, Manual = manual, WorldId = ZNet.World.m_uid, Anchor = anchor };

            sync.Publish(Event(5, false, sea));
            sync.Publish(Event(8, false, sea));
            sync.Publish(Event(7, false, Vector3.zero));
            sync.Publish(Event(7, true, new Vector3(float.NaN, 0f, 0f)));
            OceanEventState elsewhere = Event(7, true, sea);
            elsewhere.WorldId++;
            sync.Publish(elsewhere);
            sync.Publish(Event(9, true, sea));
            // All six events are rejected, so the sequence stays at 0. They are automatic kinds 5
            // and 8, an anchor at the origin, a NaN anchor, another world id and kind 9.
            Assert.Equal(0L, sync.Current.Sequence);

            sync.Publish(Event(7, false, sea));
            // The network time is 300 s here. Kind 7 lasts 240 s, so Ends is 540, and the sequence
            // becomes 1.
            Assert.Equal((7, 1L, 540.0), (sync.Current.Kind, sync.Current.Sequence, sync.Current.Ends));
            // An automatic event does not replace one that is running.
            sync.Publish(Event(2, false, sea));
            Assert.Equal(7, sync.Current.Kind);
            sync.Publish(Event(8, true, sea));
            // A manual event does replace it. Kind 8 lasts 120 s, giving Ends of 420 and sequence
            // 2.
            Assert.Equal((8, 2L, 420.0), (sync.Current.Kind, sync.Current.Sequence, sync.Current.Ends));
            sync.StopManual();
            // Stopping publishes kind 0 as a new state, sequence 3.
            Assert.Equal((0, 3L), (sync.Current.Kind, sync.Current.Sequence));
            // After a stop, automatic events wait out a 600 s cooldown.
            sync.Publish(Event(7, false, sea));
            Assert.Equal(0, sync.Current.Kind);
            // Moving the network clock 600 s forward ends the cooldown.
            Game.Network.m_netTime += 600.0;
            sync.Publish(Event(7, false, sea));
            Assert.Equal(7, sync.Current.Kind);
        }

        [Fact]
        public void WeatherIsPutBackToWhatWasChosenBeforeTheFirstEvent()
        {
            Start();
            EnvMan environment = Game.Environment;
            int count = environment.m_environments.Count;
            // Rain is the choice that must come back once the events are over.
            environment.m_debugEnv = "Rain";
            OceanWeather weather = new OceanWeather();
            weather.Update(environment, OceanWeather.Kind.LightningStorm);
            Assert.Equal("PerfectOceanExperience_LightningStorm", environment.GetCurrentEnvironment().m_name);
            // A smooth change sets the debug environment at once, but the current environment
            // stays the storm while it blends.
            weather.Update(environment, OceanWeather.Kind.IceFog, smooth: true);
            Assert.Equal("PerfectOceanExperience_IceFog", environment.m_debugEnv);
            Assert.Equal("PerfectOceanExperience_LightningStorm", environment.GetCurrentEnvironment().m_name);
            weather.Update(environment, OceanWeather.Kind.Natural);
            Assert.Equal("Rain", environment.m_debugEnv);
            weather.Clear();
            // Clear removes the cloned environments, so the list is back to its old length.
            Assert.Equal(count, environment.m_environments.Count);
            // Without a native ThunderStorm to copy, a storm leaves the weather natural.
            environment.m_environments.RemoveAll(setup => setup.m_name == "ThunderStorm");
            // With ThunderStorm removed, the storm request changes nothing and adds no clone.
            weather.Update(environment, OceanWeather.Kind.LightningStorm);
            Assert.Equal("Rain", environment.m_debugEnv);
            Assert.Equal(count - 1, environment.m_environments.Count);
        }

        [Fact]
        public void UnitHashesStayWithinZeroToOneAndSpreadOverIt()
        {
            // There are 4098 keys: 4096 multiples of 2654435761 plus the two extremes.
            uint[] keys = Enumerable.Range(0, 4096).Select(index => (uint)index * 2654435761u).Concat(new[] { uint.MaxValue, 0x80000000u }).ToArray();
            float[] units = keys.Select(OceanGlow.UnitHash).ToArray();
            // 0.99999994 is the largest float below 1, so 1 itself is never returned.
            Assert.All(units, unit => Assert.InRange(unit, 0f, 0.99999994f));
            Assert.InRange(units.Average(), 0.47f, 0.53f);
            // Roughly a tenth of the 4098 values should fall under 0.1, about 410, allowed between
            // 330 and 490.
            Assert.InRange(units.Count(unit => unit < 0.1f), 330, 490);
            // Hash must give a different value for every key.
            Assert.Equal(keys.Length, keys.Select(OceanGlow.Hash).Distinct().Count());
        }

        [Fact]
        public void StormBoltsNearTheShoreStrikeOnlyOpenWaterAroundTheStorm()
        {
            // The session starts 560 m along x, within reach of the shore.
            Start(new SessionOptions { At = new Vector2(560f, 0f) });
            Vector3 anchor = Game.Ship.transform.position;
            Game.Type("ocean_storm start");
            // The bolt is the line renderer with 19 points, and index 18 is its ground end.
            LineRenderer bolt = Resources.FindObjectsOfTypeAll<LineRenderer>().First(line => line.positionCount == 19);
            int strikes = 0;
            Vector3 last = Vector3.zero;
            for (int frame = 0; frame < 300; frame++)
            {
                // 300 steps of 0.2 s cover 60 s of storm.
                Game.Run(0.2f, 0.2f);
                Vector3 ground = bolt.GetPosition(18);
                // A strike is counted only when the bolt is shown and its ground end has moved
                // since the last count.
                if (!bolt.gameObject.activeInHierarchy || ground == last) continue;
                last = ground;
                strikes++;
                // Each strike hits water at least 3 m deep, 22 to 125 m across from the storm
                // anchor.
                Assert.True(WorldGenerator.instance.GetHeight(ground) <= Session.WaterLevel - 3f, ground.ToString());
                Assert.InRange(Utils.DistanceXZ(ground, anchor), 22f, 125f);
            }
            Assert.True(strikes >= 8, strikes.ToString());
        }
    }
}
