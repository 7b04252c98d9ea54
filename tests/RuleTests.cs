/*
 * Checks the plug-in's rules for when slow motion triggers and at what speed a part breaks. These
 * are the trigger thresholds, each part's tolerance from its modules, deployables by state, the
 * weakest part at the front of an impact, the speed a prediction compares, and the once-per-place
 * error log.
 */
using System;
using UnityEngine;
using Xunit;

namespace SlowMoImpacts.Tests
{
    public class RuleTests : GameTest
    {
        [Fact]
        public void Triggers_sit_below_the_break_speed_but_never_below_the_floor()
        {
            // A trigger sits at 80% of the break speed, so 50 gives 40, but never under 5 m/s, so
            // 4 gives 5 and not 3.2.
            Assert.Equal(40f, Thresholds.Trigger(50f));
            Assert.Equal(5f, Thresholds.Trigger(4f));
            // Deployables also use 80%, so 30 gives 24, over a floor of 1 m/s.
            Assert.Equal(24f, Thresholds.DeployableTrigger(30f));
            Assert.Equal(1f, Thresholds.DeployableTrigger(0.5f));
            // A second argument of 0.5 gives 40, twice the 20, while 4 and 0 both leave 20 as it
            // is.
            Assert.Equal(40f, Thresholds.BreakSpeed(20f, 0.5f));
            Assert.Equal(20f, Thresholds.BreakSpeed(20f, 4f));
            Assert.Equal(20f, Thresholds.BreakSpeed(20f, 0f));
        }

        [Fact]
        public void A_part_breaks_at_the_lowest_of_its_crash_splat_and_gear_speeds()
        {
            Fly();
            // A speed of 0 only places the craft, and no frame runs here, so nothing moves or
            // touches.
            var craft = Drop(50f, 0f, "kerbal", "wheel");
            var kerbal = craft.parts[0];
            kerbal.crashTolerance = 12f;
            var eva = kerbal.AddModule<KerbalEVA>();
            eva.splatSpeed = 8f;
            // The splat speed of 8 counts only once splatEnabled is set; until then the crash
            // tolerance of 12 holds.
            Assert.Equal(12f, Thresholds.PartTolerance(kerbal));
            eva.splatEnabled = true;
            Assert.Equal(8f, Thresholds.PartTolerance(kerbal));

            var wheel = craft.parts[1];
            wheel.crashTolerance = 50f;
            wheel.AddModule<ModuleWheelDamage>().impactDamageVelocity = 15f;
            // The wheel-damage speed of 15 lies under the crash tolerance of 50, so it decides.
            Assert.Equal(15f, Thresholds.PartTolerance(wheel));
        }

        [Fact]
        public void A_deployable_breaks_by_its_state()
        {
            Fly();
            var panel = Drop(50f, 0f, "panel").rootPart;
            var module = panel.AddModule<ModuleDeployablePart>();
            module.impactResistance = 4f;
            module.impactResistanceRetracted = 12f;
            // Without a pivot the panel is taken as unbreakable. With one it breaks at 4, while
            // tracking at 12, and once BROKEN it is unbreakable again.
            Assert.Equal(float.MaxValue, Thresholds.DeployableBreak(panel));
            module.hasPivot = true;
            Assert.Equal(4f, Thresholds.DeployableBreak(panel));
            module.isTracking = true;
            Assert.Equal(12f, Thresholds.DeployableBreak(panel));
            module.deployState = ModuleDeployablePart.DeployState.BROKEN;
            Assert.Equal(float.MaxValue, Thresholds.DeployableBreak(panel));
        }

        [Fact]
        public void The_weakest_part_near_the_front_of_an_impact_decides()
        {
            Fly();
            var craft = Drop(50f, 0f, "nose", "tank", "tail");
            craft.parts[0].crashTolerance = 20f;
            craft.parts[1].crashTolerance = 6f;
            craft.parts[2].crashTolerance = 3f;
            ImpactPredictor.Shape.Step(craft);
            var info = Thresholds.Info(craft);
            string part;

            // Downwards the nose leads; the tail lies past the 1 m band.
            Assert.Equal(6f, ImpactPredictor.OwnTolerance(craft, -Vector3.up, info, out part));
            Assert.Equal("tank", part);
            // Upwards the tail leads, and its 3 is the lowest within the band, so it decides over
            // the tank's 6.
            Assert.Equal(3f, ImpactPredictor.OwnTolerance(craft, Vector3.up, info, out part));
            Assert.Equal("tail", part);
        }

        [Fact]
        public void Predictions_compare_the_speed_into_the_surface_except_at_deployables()
        {
            var evt = ImpactEvent.None;
            evt.Speed = 20f;
            evt.NormalSpeed = 12f;
            // A contact compares the full speed of 20, a prediction the 12 into the surface, and a
            // predicted deployable the full 20 again.
            Assert.Equal(20f, evt.Compared);
            evt.Predicted = true;
            Assert.Equal(12f, evt.Compared);
            evt.Source = "deployable";
            Assert.Equal(20f, evt.Compared);
        }

        [Fact]
        public void An_error_is_logged_once_per_place_until_the_scene_resets()
        {
            SlowMoImpacts.Log.Error("place", new Exception("first"));
            // The second error at the same place is dropped, and ResetScene lets the third
            // through.
            SlowMoImpacts.Log.Error("place", new Exception("second"));
            SlowMoImpacts.Log.ResetScene();
            SlowMoImpacts.Log.Error("place", new Exception("third"));

            Assert.Contains("ERROR place: first", Output);
            Assert.DoesNotContain("second", Output);
            Assert.Contains("ERROR place: third", Output);
        }
    }
}
