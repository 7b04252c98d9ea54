/*
 * Plays the player at the plug-in's toolbar button in a flight scene and checks what each left
 * click, right click, hover and mouse move does to the settings, the saved file, the screen
 * messages and what the GUI draws.
 */
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace SlowMoImpacts.Tests
{
    public class LauncherButtonTests : GameTest
    {
        [Fact]
        public void Left_click_switches_the_mod_and_right_click_opens_and_closes_the_settings()
        {
            Fly();
            Host.Frame();
            // Assert.Single both fetches the button and fails unless the plug-in added exactly
            // one.
            var button = Assert.Single(ApplicationLauncher.Instance.Buttons);
            var onIcon = button.texture;

            button.Click();
            Host.Frame();
            Assert.False(Settings.Enabled);
            Assert.Contains("enabled = False", SavedSettings);
            Assert.Contains("[SCREEN] Slow-motion Impacts: OFF", Output);
            Assert.NotSame(onIcon, button.texture);
            button.Click();
            Assert.True(Settings.Enabled);

            // GUI.Drawn is cleared and refilled in each frame's OnGUI pass, so the window only
            // shows up after a frame.
            button.RightClick();
            Host.Frame();
            Assert.Contains("window: Slow-motion Impacts", GUI.Drawn);
            button.RightClick();
            Host.Frame();
            Assert.DoesNotContain("window: Slow-motion Impacts", GUI.Drawn);
        }

        [Fact]
        public void The_tooltip_hides_once_the_mouse_leaves_its_circle_until_the_next_hover()
        {
            Fly();
            Host.Frame();
            var button = ApplicationLauncher.Instance.Buttons[0];
            Input.mousePosition = new Vector3(100f, 40f, 0f);
            button.Hover();
            Host.Frame();
            Assert.Contains(GUI.Drawn, line => line.StartsWith("box: ") && line.Contains("Right-click for Settings"));

            // Moving the mouse 70 px to the side takes it out of the tooltip's circle; going back
            // to the same point without a new Hover must not bring the tooltip back.
            Input.mousePosition = new Vector3(170f, 40f, 0f);
            Host.Frame();
            Input.mousePosition = new Vector3(100f, 40f, 0f);
            Host.Frame();
            Assert.DoesNotContain(GUI.Drawn, line => line.StartsWith("box: "));
        }
    }
}
