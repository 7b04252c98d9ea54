/*
 * Drives the settings window through the simulated GUI. OpenWindow flies a craft and right-clicks
 * the first toolbar button. Each test then clicks or types into controls by their labels and reads
 * GUI.Drawn and SavedSettings. The tests cover the on/off and watch switches, Apply with its
 * validation messages, Defaults, and the input lock the window holds while the mouse is over it. A
 * Host.Frame follows each action before its result is checked.
 */
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace SlowMoImpacts.Tests
{
    public class SettingsWindowTests : GameTest
    {
        void OpenWindow()
        {
            Fly();
            Host.Frame();
            ApplicationLauncher.Instance.Buttons[0].RightClick();
            Host.Frame();
        }

        [Fact]
        public void Switches_change_and_save_the_settings_but_keep_one_watch_on()
        {
            OpenWindow();
            GUI.Click("Before impact");
            Host.Frame();
            GUI.Click("Water");
            Host.Frame();
            // With Water already off, turning Ground off as well is refused, so Ground stays on
            // and the warning label is drawn a frame later.
            GUI.Click("Ground");
            Host.Frame();
            Host.Frame();
            Assert.Contains("label: At least one must stay on.", GUI.Drawn);
            GUI.Click("Slow-motion Impacts ON");
            Host.Run(3f);

            Assert.True(Settings.TriggerBeforeImpact);
            Assert.False(Settings.WatchWater);
            Assert.True(Settings.WatchGround);
            Assert.False(Settings.Enabled);
            Assert.Contains("label: Off", GUI.Drawn);
            Assert.Contains("triggerBeforeImpact = True", SavedSettings);
            Assert.Contains("watchWater = False", SavedSettings);
            Assert.Contains("enabled = False", SavedSettings);
        }

        [Fact]
        public void Apply_refuses_bad_values_and_saves_good_ones()
        {
            OpenWindow();
            GUI.Type("Step 1", "abc");
            GUI.Click("Apply");
            Host.Frame();
            Assert.Contains("label: Not saved: every field must be a number such as 0.25.", GUI.Drawn);

            // The comma is read as a decimal point, so 0,2 becomes 0.2. That is not below the
            // default step 2 of 0.25, which is why the ordering message appears instead of the
            // number message.
            GUI.Type("Step 1", "0,2");
            GUI.Click("Apply");
            Host.Frame();
            Assert.Contains("label: Not saved: step 2 must be slower (smaller) than step 1.", GUI.Drawn);

            GUI.Type("Step 1", "0.8");
            Host.Frame();
            GUI.Type("Look-ahead", "12");
            GUI.Click("Apply");
            Host.Frame();
            Assert.Contains("label: Not saved: look-ahead must be 0.2 to 10 s.", GUI.Drawn);
            // One bad field blocks the whole Apply, so the valid step 1 of 0.8 is not taken
            // either.
            Assert.Equal(0.5f, Settings.Rate1);

            GUI.Type("Look-ahead", "3");
            GUI.Click("Apply");
            Host.Frame();
            Assert.Equal(0.8f, Settings.Rate1);
            Assert.Equal(3f, Settings.LookAheadSeconds);
            Assert.Contains("rate1 = 0.8", SavedSettings);
        }

        [Fact]
        public void Defaults_restores_and_saves_the_steps()
        {
            OpenWindow();
            GUI.Type("Step 3 (impact)", "0.2");
            GUI.Click("Apply");
            Host.Frame();
            Assert.Equal(0.2f, Settings.Rate3);

            GUI.Click("Defaults");
            Host.Frame();
            Host.Frame();
            // Defaults both resets the fields and saves them, so Rate3 and the file are back at
            // 0.1 without pressing Apply.
            Assert.Equal(0.1f, Settings.Rate3);
            Assert.Contains("field: Step 3 (impact) = 0.1", GUI.Drawn);
            Assert.Contains("rate3 = 0.1", SavedSettings);
        }

        [Fact]
        public void Closing_the_window_releases_the_control_lock()
        {
            OpenWindow();
            // The window opens centred at x 790 and y 270 on a 1920 x 1080 screen.
            Input.mousePosition = new Vector3(960f, 1080f - 300f, 0f);
            Host.Frame();
            Assert.True(InputLockManager.lockStack.ContainsKey("SlowMoImpacts_window"));

            GUI.Click("x");
            Host.Frame();
            Host.Frame();
            Assert.False(InputLockManager.lockStack.ContainsKey("SlowMoImpacts_window"));
            Assert.DoesNotContain("window: Slow-motion Impacts", GUI.Drawn);
        }
    }
}
