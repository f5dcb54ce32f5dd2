/*
 * Checks that loading the mod from its SubModule.xml goes right or fails cleanly. With no
 * Config.yaml present, the load writes one, greets in the chat, puts the mod's Harmony id among
 * the owners of patches on the three Mission methods, and adds a mission behaviour. With a config
 * holding an unclosed YAML flow sequence, the load reports failure in the chat and in Errors.txt,
 * patches nothing and adds no behaviour.
 */
using System.IO;
using HarmonyLib;
using TaleWorlds.MountAndBlade;
using Xunit;
using Module = TaleWorlds.MountAndBlade.Module;

namespace DontStopMeNow.Tests
{
    //The mod loaded from its SubModule.xml, as the game loads it.
    public class LoadTests : GameFolderTest
    {
        [Fact]
        public void LoadCreatesTheConfigAndPatchesTheMission()
        {
            Module module = LoadModule();

            Assert.Equal("Loaded Don't Stop Me Now v1.0.0.\n", Chat.ToString());
            Assert.True(File.Exists(ConfigPath));
            foreach (string method in new[] { "ComputeBlowMagnitudeFromHorseCharge", "ChargeDamageCallback", "RegisterBlow" })
            {
                Assert.Contains(HarmonyId, Harmony.GetPatchInfo(AccessTools.Method(typeof(Mission), method)).Owners);
            }
            Assert.Single(module.OpenMission().MissionBehaviours);
        }

        [Fact]
        public void UnreadableConfigIsReportedAndNothingIsPatched()
        {
            WriteConfig("RearUp: [unclosed");

            Module module = LoadModule();

            Assert.Equal("Failed to load Don't Stop Me Now.\n", Chat.ToString());
            // Errors.txt is looked for in the module's own folder, beside SubModule.xml.
            Assert.Contains("Failed to load Don't Stop Me Now.", File.ReadAllText(Path.Combine(ModuleFolder, "Errors.txt")));
            Assert.False(Harmony.HasAnyPatches(HarmonyId));
            Assert.Empty(module.OpenMission().MissionBehaviours);
        }
    }
}
