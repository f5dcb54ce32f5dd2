/*
 * Checks that loading settings turns the game folder's config file into the expected values and
 * leaves the expected text on disk. Each test writes raw YAML at ConfigPath, taken from
 * GameFolderTest, or writes nothing. It then calls LoadSettings and checks both the returned
 * object and the file text.
 */
using System.IO;
using Xunit;

namespace DontStopMeNow.Tests
{
    //Config.yaml as SettingsManager creates, reads and brings it up to version 3.
    public class SettingsTests : GameFolderTest
    {
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        public void MissingOrEmptyConfigIsCreatedWithCommentsAndDefaults(string config)
        {
            // A null input writes no file at all, so the missing-file case is tested; an empty
            // string writes an empty file.
            if (config != null)
            {
                WriteConfig(config);
            }

            SettingsManager.Settings settings = SettingsManager.LoadSettings();

            Assert.Equal(3, settings.Config_Version);
            Assert.Equal(30, settings.RearUp.Minimal_Damage);
            string written = File.ReadAllText(ConfigPath);
            Assert.StartsWith("# Config_Version: Used to patch this file. Don't modify.\n", written);
            Assert.Contains("# Print_Received_Damage:", written);
            // The blank line separates the comment header from the data, and the default Affect_Ai
            // is false.
            Assert.Contains("\n\nConfig_Version: 3\nRearUp:\n  Affect_Ai: false\n", written);
            Assert.Contains("\nCharge:\n  Charge_Damage_Multiplier: 1\n", written);
        }

        [Fact]
        public void EditedVersion3ConfigIsReadAsWritten()
        {
            const string config = "Config_Version: 3\nRearUp:\n  Affect_Player: true\n  Maximal_Damage: 80\n  Cooldown: 2.5\nCharge:\n  Received_Damage: 0\n";
            WriteConfig(config);

            SettingsManager.Settings settings = SettingsManager.LoadSettings();

            Assert.True(settings.RearUp.Affect_Player);
            Assert.Equal(80, settings.RearUp.Maximal_Damage);
            Assert.Equal(2.5, settings.RearUp.Cooldown);
            Assert.Equal(0, settings.Charge.Received_Damage);
            // Exact equality shows that loading a version 3 file leaves its text unchanged, with
            // no comments added and no reformatting.
            Assert.Equal(config, File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void Version2ConfigIsBroughtToVersion3WithTheUsersValues()
        {
            // In version 2 the RearUp keys sit at the top level, and "~" is the YAML null.
            WriteConfig("Config_Version: 2\nAffect_Ai: true\nMinimal_Damage: ~\nFrontal_Angle: 90\nCooldown: 5\nCharge:\n  Received_Damage: 20\n");

            SettingsManager.Settings settings = SettingsManager.LoadSettings();

            Assert.Equal(3, settings.Config_Version);
            Assert.True(settings.RearUp.Affect_Ai);
            // The explicit null is kept through the upgrade instead of being replaced by the
            // default of 30.
            Assert.Null(settings.RearUp.Minimal_Damage);
            Assert.Equal(90, settings.RearUp.Frontal_Angle);
            Assert.Equal(5, settings.RearUp.Cooldown);
            Assert.Equal(20, settings.Charge.Received_Damage);
            string written = File.ReadAllText(ConfigPath);
            Assert.StartsWith("# Config_Version:", written);
            Assert.Contains("\nConfig_Version: 3\nRearUp:\n  Affect_Ai: true\n", written);
            // The user's values keep their order under RearUp, and Charge follows them.
            Assert.Contains("\n  Frontal_Angle: 90\n  Cooldown: 5\nCharge:\n", written);
        }
    }
}
