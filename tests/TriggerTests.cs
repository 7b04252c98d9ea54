/*
 * Checks which events start a slow-motion session. These are a hard contact with ground or water,
 * a predicted hard impact when triggerBeforeImpact is set, and part loss from a dying part, a
 * broken joint or damaged gear when watchPartLoss is set. Each case drops a craft with Drop and
 * reads the trigger and session lines from Output. The string passed to Fly is a setting in the
 * same form as the saved file.
 */
using UnityEngine;
using Xunit;

namespace SlowMoImpacts.Tests
{
    public class TriggerTests : GameTest
    {
        [Fact]
        public void A_hard_contact_starts_slow_motion()
        {
            Fly();
            Drop(10f, 20f);
            Host.Run(1f);

            Assert.Contains("trigger: contact source=collision speed=20.0 normalSpeed=20.0 threshold=7.2 side=own", Output);
            // index=3 with rate=0.1 means a contact goes straight to step 3, whose default is 0.1.
            Assert.Contains("session: start rate=0.1 index=3", Output);
            Assert.True(Time.timeScale < 1f);
        }

        [Fact]
        public void A_soft_contact_an_unwatched_surface_or_a_clamp_does_not()
        {
            Fly();
            // A contact at 6 stays under the 7.2 threshold seen in the hard-contact test.
            Drop(3f, 6f);
            Host.Run(1f);
            Fly("watchGround = False");
            Drop(10f, 20f);
            Host.Run(1f);
            Fly();
            // A launch clamp on the root part keeps an otherwise hard contact from triggering.
            Drop(10f, 20f).rootPart.AddModule<LaunchClamp>();
            Host.Run(1f);

            Assert.DoesNotContain("trigger:", Output);
        }

        [Fact]
        public void A_predicted_hard_impact_starts_slow_motion_before_contact()
        {
            Fly("triggerBeforeImpact = True");
            var craft = Drop(80f, 30f);
            Host.Run(1f);

            Assert.Contains("trigger: predict source=ground", Output);
            // Landed is still false, so the trigger fired before the craft touched down.
            Assert.False(craft.Landed);
        }

        [Fact]
        public void A_slow_descent_is_not_predicted_as_an_impact()
        {
            Fly("triggerBeforeImpact = True");
            Drop(20f, 6f);
            Host.Run(2f);

            Assert.DoesNotContain("trigger:", Output);
        }

        [Fact]
        public void Hitting_the_water_fast_starts_slow_motion()
        {
            Fly();
            Object.Destroy(Ground);
            Planet.ocean = true;
            // With the ground object removed and the terrain below sea level, the craft comes down
            // in the ocean and the contact is reported as a splash.
            Planet.terrainHeight = -100.0;
            var craft = Drop(10f, 20f);
            Host.Run(1f);

            Assert.True(craft.Splashed);
            Assert.Contains("trigger: contact source=splash speed=20.0", Output);
        }

        [Fact]
        public void A_lost_part_starts_slow_motion_only_while_part_loss_is_watched()
        {
            Fly();
            var craft = Drop(50f, 0f);
            Host.Run(0.2f);
            // Without watchPartLoss, a dying part is ignored.
            GameEvents.onPartWillDie.Fire(craft.parts[1]);
            Assert.DoesNotContain("trigger:", Output);

            Fly("watchPartLoss = True");
            craft = Drop(50f, 0f);
            Host.Run(0.2f);
            GameEvents.onPartWillDie.Fire(craft.parts[1]);
            Assert.Contains("trigger: partloss cause=die part=tank", Output);
            Assert.Contains("[SCREEN] Slow-motion: part lost (tank)", Output);
        }

        [Fact]
        public void Broken_joints_and_damaged_gear_count_as_lost_parts()
        {
            Fly("watchPartLoss = True");
            var craft = Drop(50f, 0f, "probe", "gear");
            var wheel = craft.parts[1].AddModule<ModuleWheelDamage>();
            Host.Run(0.2f);
            wheel.isDamaged = true;
            // Setting isDamaged is enough; the next 0.1 of running picks it up as a gear loss.
            Host.Run(0.1f);
            Assert.Contains("trigger: partloss cause=gear part=gear", Output);

            Fly("watchPartLoss = True");
            craft = Drop(50f, 0f);
            Host.Run(0.2f);
            GameEvents.onJointBreak.Fire(new EventReport { origin = craft.parts[1] });
            Assert.Contains("trigger: partloss cause=joint part=tank", Output);
        }
    }
}
