/*
 * Loads the plugin and checks what it sets up. These are the settings file sections and entry
 * count, the console commands, one initialization log line per command, and the game methods it
 * patches. It then quits and checks that the wind patch is gone.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Xunit;

namespace OceanPhenomena.Tests
{
    public class StartTests : Play
    {
        [Fact]
        public void LoadingBindsTheSettingsFilePatchesTheGameAndRegistersEveryCommand()
        {
            Start();
            string settings = File.ReadAllText(Path.Combine(Paths.ConfigPath, "oceanphenomena.valheim.cfg"));
            foreach (string section in new[] { "[Bioluminescence]", "[Waterspouts]", "[OceanMirage]", "[PoisonWater]", "[LightningStorm]", "[IceFog]" })
                Assert.Contains(section, settings);
            // Exactly seven lines in the file hold a setting.
            Assert.Equal(7, settings.Split('\n').Count(line => line.Contains(" = ")));
            foreach (string command in new[] { "azure_breeze", "ocean_tornado", "ocean_mirage", "ocean_poisonwater", "ocean_whirlpool", "ocean_storm", "ocean_icefog", "ocean_hail" })
                Assert.True(Terminal.commands.ContainsKey(command), command);
            // Eight commands, so eight initialization lines.
            Assert.Equal(8, Game.Log.Count(line => line.Contains("initialized. Console:")));
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(EnvMan), "GetWindDir")));
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(WaterVolume), "GetWaterSurface")));
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "UpdateMotion")));
            Game.Quit();
            // Quitting removes the plugin's patches, so GetWindDir has no postfixes left.
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(EnvMan), "GetWindDir")).Postfixes);
        }
    }
}
