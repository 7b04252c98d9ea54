/*
 * Round-trips the settings through the saved file and checks how loading and ValidSteps treat bad
 * input. Values are changed after Save so that only LoadAgain can bring the saved ones back.
 * Unreadable, out-of-range or disordered entries are replaced by defaults and each replacement is
 * reported in Output.
 */
using System.IO;
using Xunit;

namespace SlowMoImpacts.Tests
{
    public class SettingsTests : GameTest
    {
        [Fact]
        public void Saved_settings_load_back()
        {
            Settings.TriggerBeforeImpact = true;
            Settings.Rate3 = 0.125f;
            Settings.WatchKerbals = true;
            Settings.ContactBand = 2.5f;
            Settings.WindowX = 123.6f;
            Settings.Save("test");
            Settings.TriggerBeforeImpact = false;
            Settings.Rate3 = 0.1f;
            Settings.WatchKerbals = false;
            Settings.ContactBand = 1f;
            Settings.WindowX = -1f;

            LoadAgain();

            Assert.True(Settings.TriggerBeforeImpact);
            Assert.Equal(0.125f, Settings.Rate3);
            Assert.True(Settings.WatchKerbals);
            Assert.Equal(2.5f, Settings.ContactBand);
            // The window position is stored as a whole number, so 123.6 comes back as 124.
            Assert.Equal(124f, Settings.WindowX);
            // Rate1 and Rate2 were never set here, so their defaults 0.5 and 0.25 appear beside
            // the saved 0.125, and mode=predict follows from TriggerBeforeImpact.
            Assert.Contains("settings: loaded enabled=True mode=predict steps=0.5;0.25;0.125 source=file", Output);
        }

        [Fact]
        public void Unreadable_out_of_range_or_disordered_values_fall_back_to_defaults()
        {
            UseSettings("enabled = maybe", "minNormalSpeed = 200", "lookAheadSeconds = NaN",
                "rate1 = 0.6", "rate2 = 0.7", "rate3 = 0.1", "watchGround = False", "watchWater = False");

            Assert.True(Settings.Enabled);
            Assert.Equal(5f, Settings.MinNormalSpeed);
            Assert.Equal(2f, Settings.LookAheadSeconds);
            // one rate out of order reverts all three
            Assert.Equal(0.5f, Settings.Rate1);
            Assert.Equal(0.25f, Settings.Rate2);
            Assert.True(Settings.WatchGround);
            Assert.Contains("bad value '0.6;0.7;0.1' for rate1;rate2;rate3, using 0.5;0.25;0.1", Output);
            // Turning both watchGround and watchWater off is reported as 'none', and ground is
            // switched back on.
            Assert.Contains("bad value 'none' for watch, using ground", Output);
        }

        [Fact]
        public void A_file_without_the_node_is_reported_and_changes_nothing()
        {
            Settings.Enabled = false;
            // The file holds only a different node, so its enabled = False is never read and the
            // value set just before survives.
            File.WriteAllText(Settings.FilePath, "OTHER\n{\n\tenabled = False\n}\n");
            LoadAgain();

            Assert.False(Settings.Enabled);
            Assert.Contains("source=file without SLOWMO_IMPACTS node, defaults used", Output);
        }

        [Theory]
        [InlineData(0.04f, 0.03f, 0.02f, "each step must be at least 0.05")]
        [InlineData(0.5f, 0.25f, 1f, "each step must be below 1")]
        [InlineData(0.5f, 0.5f, 0.1f, "step 2 must be slower (smaller) than step 1")]
        [InlineData(float.NaN, 0.25f, 0.1f, "step 2 must be slower (smaller) than step 1")]
        [InlineData(0.5f, 0.25f, 0.25f, "step 3 must be slower (smaller) than step 2")]
        public void Steps_must_be_decreasing_and_within_range(float r1, float r2, float r3, string expected)
        {
            string why;
            // A NaN step 1 is expected to fail with the step 2 ordering message rather than a
            // range message.
            Assert.False(Settings.ValidSteps(r1, r2, r3, out why));
            Assert.Equal(expected, why);
        }
    }
}
