/*
 * Checks what happens around the plug-in's lifetime: leaving the world hides a running event and
 * makes every command ask to join one, and quitting restores the forced sky, the environment list
 * and the water meshes. It also checks that a headless server logs its sync mode, registers no
 * command and writes nothing to standard error, and that malformed commands answer only their
 * usage.
 */
using System;
using System.IO;
using System.Linq;
using GameHost;
using UnityEngine;
using Xunit;

namespace OceanPhenomena.Tests
{
    public class LifecycleTests : Play
    {
        /// <summary>
        /// Each of these takes start|stop and answers "Usage: &lt;name&gt; start|stop"; the last
        /// test builds that expected line from the name.
        /// </summary>
        private static readonly string[] Commands = { "ocean_whirlpool", "ocean_storm", "ocean_icefog", "ocean_hail" };

        [Fact]
        public void LeavingTheWorldHidesTheEventAndTheCommandsThenAskToJoinOne()
        {
            Start();
            Game.Type("ocean_hail start");
            Game.Run(3f);
            // Found through its MeshRenderer; Single fails if there is not exactly one.
            GameObject hail = Resources.FindObjectsOfTypeAll<MeshRenderer>().Single(renderer => renderer.gameObject.name == "PerfectOceanExperience sea hail").gameObject;
            Assert.True(hail.activeInHierarchy);
            Game.LeaveWorld();
            Game.Run(1f);
            Assert.False(hail.activeInHierarchy);
            // Each command refuses with its own wording; ocean_storm's differs from the others.
            Assert.Equal(new[] { "Join a world to use ocean_whirlpool." }, Game.Type("ocean_whirlpool start"));
            Assert.Equal(new[] { "Join a world to start an ocean lightning storm." }, Game.Type("ocean_storm start"));
            Assert.Equal(new[] { "Join a world to use ocean_icefog." }, Game.Type("ocean_icefog start"));
            Assert.Equal(new[] { "Join a world to use ocean_hail." }, Game.Type("ocean_hail stop"));
            // Another frame shows the refused commands, including a stop, did not bring the hail
            // back.
            Game.Run(1f);
            Assert.False(hail.activeInHierarchy);
        }

        [Fact]
        public void QuittingPutsTheWeatherAndTheWaterMeshesBack()
        {
            Start();
            MeshFilter[] water = WaterFilters();
            // Snapshot of each filter's mesh, in the same order as the filter array, to compare
            // after quitting.
            Mesh[] original = water.Select(filter => filter.sharedMesh).ToArray();
            // Quitting must leave exactly this many setups, so anything the plug-in added must be
            // gone.
            int environments = Game.Environment.m_environments.Count;
            Game.Type("ocean_storm start");
            Game.Run(10f);
            Assert.Equal("PerfectOceanExperience_LightningStorm", Game.Environment.m_debugEnv);
            // IndexOf pairs each filter with its own snapshot; at least one water mesh must have
            // been swapped by the storm.
            Assert.Contains(water, filter => filter.sharedMesh != original[Array.IndexOf(water, filter)]);
            // Kept in a local so the same manager can still be checked after Game.Quit.
            EnvMan environment = Game.Environment;
            Game.Quit();
            Assert.Equal("", environment.m_debugEnv);
            Assert.Equal(environments, environment.m_environments.Count);
            // Every filter must hold its original mesh again, in order.
            Assert.Equal(original, water.Select(filter => filter.sharedMesh));
        }

        [Fact]
        public void AHeadlessServerOnlySynchronizesAndRegistersNoCommand()
        {
            // Standard error is captured to prove the headless run writes nothing there, and
            // restored in finally so later tests still print.
            TextWriter error = Console.Error;
            StringWriter errors = new StringWriter();
            Console.SetError(errors);
            try
            {
                Start(new SessionOptions { Server = true });
                Assert.Contains("Headless mode: ocean event synchronization enabled.", Game.Log);
                // No ocean_ command and no azure_breeze may be registered on a server.
                Assert.DoesNotContain(Terminal.commands.Keys, name => name.StartsWith("ocean_") || name == "azure_breeze");
                Game.Run(2f);
                Game.Quit();
            }
            finally
            {
                Console.SetError(error);
            }
            // Checked only after the writer is restored, so a failure here is still reported
            // normally.
            Assert.Equal("", errors.ToString());
        }

        /// <summary>
        /// No argument, an unknown word and an extra trailing word must all give the usage line.
        /// </summary>
        [Fact]
        public void EachCommandAnswersItsUsageToAnythingButStartOrStop()
        {
            Start();
            foreach (string command in Commands)
            {
                string usage = "Usage: " + command + " start|stop";
                Assert.Equal(new[] { usage }, Game.Type(command));
                Assert.Equal(new[] { usage }, Game.Type(command + " begin"));
                Assert.Equal(new[] { usage }, Game.Type(command + " start now"));
            }
            Game.Run(1f);
            // Invalid commands must not reach the server: no "Server accepted" line may follow.
            Assert.DoesNotContain(Game.Log, line => line.StartsWith("Server accepted"));
        }
    }
}
