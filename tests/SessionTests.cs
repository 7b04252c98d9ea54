/*
 * Flies a test craft into hard landings and follows one slow-motion session from start to end,
 * mostly through the exact log lines in Output. The time scale ramps down in steps, the physics
 * warp rates array is replaced for the session and the same instance is put back afterwards. A
 * session can end by itself, on a player warp change, or when the toolbar button turns the mod
 * off.
 */
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace SlowMoImpacts.Tests
{
    public class SessionTests : GameTest
    {
        [Fact]
        public void A_session_ramps_down_ends_by_itself_restores_the_rates_and_rearms()
        {
            Fly();
            var rates = TimeWarp.fetch.physicsWarpRates;
            Drop(10f, 20f);
            Host.Run(1f);
            Assert.Contains("session: ramp done rate=0.1 steps=4", Output);
            Assert.Equal(0.1f, Time.timeScale);
            // Together with the Same check below, this shows the session installs its own array
            // and later restores the original object rather than an equal copy.
            Assert.NotSame(rates, TimeWarp.fetch.physicsWarpRates);

            Host.Run(16f);
            Assert.Contains("session: end reason=auto restored=True", Output);
            Assert.Same(rates, TimeWarp.fetch.physicsWarpRates);
            Assert.Equal(1f, Time.timeScale);
            Assert.Contains("arm: re-armed", Output);
        }

        [Fact]
        public void Only_a_much_harder_impact_cuts_a_rearm_wait_short_and_never_after_a_player_end()
        {
            Fly("autoEndSeconds = 0.2");
            var craft = Drop(10f, 10f);
            Host.Run(4.5f);
            Assert.Contains("session: end reason=auto", Output);
            Lift(craft, 10f, 12f);
            Host.Run(1f);
            // After an impact at 10, a lift to 12 is not hard enough to cut the rearm wait short,
            // while 30 is.
            Assert.DoesNotContain("arm: rearm bypass", Output);
            Lift(craft, 10f, 30f);
            Host.Run(1f);
            Assert.Contains("arm: rearm bypass speed=30.0 threshold=7.2 last=10.0", Output);

            Fly();
            craft = Drop(10f, 10f);
            Host.Run(1f);
            TimeWarp.SetRate(0, true, false);
            Host.Frame();
            Assert.Contains("session: end reason=warp 1x", Output);
            Lift(craft, 10f, 30f);
            Host.Run(1f);
            // Splitting on the message yields two pieces when it appears exactly once, so only the
            // earlier bypass counts and the one after the warp-ended session is refused.
            Assert.Equal(2, Output.Split("arm: rearm bypass").Length);
        }

        [Fact]
        public void The_physics_warp_warning_stays_off_while_the_mod_is_on()
        {
            Fly();
            var warning = typeof(TimeWarp).GetField("showPhyWarpWarning", BindingFlags.NonPublic | BindingFlags.Instance);
            Drop(10f, 20f);
            Host.Run(1f);
            Assert.False((bool)warning.GetValue(TimeWarp.fetch));
            Assert.DoesNotContain("[SCREEN] Physics warp", Output);

            ApplicationLauncher.Instance.Buttons[0].Click();
            Host.Frame();
            Assert.True((bool)warning.GetValue(TimeWarp.fetch));
        }
    }
}
