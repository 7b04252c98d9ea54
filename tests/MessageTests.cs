/*
 * Checks what the plug-in posts and shows: the report after a slow-motion session, with or without
 * reportMessage, the one-time welcome, and a report built by hand from events. Each check reads
 * the console output that the host and the message list print.
 */
using Xunit;

namespace SlowMoImpacts.Tests
{
    public class MessageTests : GameTest
    {
        [Fact]
        public void The_report_is_posted_when_the_mod_rearms_unless_switched_off()
        {
            // The root's box bottom starts at 9.5 m over the ground's top at 0 and falls at 20
            // m/s, so it touches after about 0.48 s; the 9 real seconds leave room for the session
            // to end and the mod to rearm.
            Fly("autoEndSeconds = 0.2");
            Drop(10f, 20f);
            Host.Run(9f);
            Assert.Contains("[MESSAGE] Slow-motion Impacts report", Output);
            Assert.Contains("<color=#ffd24a><b>Contact</b></color> with ground", Output);
            Assert.Contains("<b>Breaks at:</b> 9.0 m/s (probe)", Output);
            Assert.Contains("end=auto closed=rearm posted=True", Output);

            // Output still holds the first flight's text, so a split count of 2 means one
            // [MESSAGE] in all, the first flight's.
            Fly("autoEndSeconds = 0.2", "reportMessage = False");
            Drop(10f, 20f);
            Host.Run(9f);
            Assert.Contains("closed=rearm posted=off", Output);
            Assert.Equal(2, Output.Split("[MESSAGE]").Length);
        }

        [Fact]
        public void The_welcome_is_shown_once()
        {
            // Fly adds welcomeShown = True after this line, so the file holds both values, with
            // False first.
            Fly("welcomeShown = False");
            Host.Run(7f);
            Assert.Contains("[SCREEN] Slow-motion Impacts is ON (at contact).", Output);
            Assert.Contains("welcomeShown = True", SavedSettings);

            // A split count of 2 means the welcome text appears once across both scene loads.
            Host.LoadScene(GameScenes.FLIGHT);
            Host.Run(7f);
            Assert.Equal(2, Output.Split("Slow-motion Impacts is ON").Length);
        }

        [Fact]
        public void The_report_names_three_later_triggers_and_counts_the_rest()
        {
            var first = ImpactEvent.None;
            first.Source = "ground";
            first.Predicted = true;
            first.Category = "water";
            first.What = "sea";
            first.Tti = 1.5f;
            var start = UnityEngine.Time.time;
            var report = new ImpactReport();
            report.Begin(null, first);
            // Five part losses follow the first trigger, one game second apart; three are named
            // and the other two are counted, which makes four Then: lines and five pieces when
            // split.
            for (var i = 0; i < 5; i++)
            {
                Host.Run(1f);
                var lost = ImpactEvent.None;
                lost.Source = "partloss";
                lost.What = "tank";
                report.Add(lost);
            }
            Host.Run(1f);
            report.SessionEnded("auto");

            var text = report.Text();
            Assert.Contains("<b>Predicted water hit</b></color> in 1.5 s (sea)", text);
            Assert.Equal(5, text.Split("<b>Then:</b>").Length);
            Assert.Contains("<b>Then:</b> 2 more", text);
            // Every session's game time is in the total, not the last one's alone.
            var game = (UnityEngine.Time.time - start).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            // The expected 6 matches the Begin plus the five Adds, and the game seconds are
            // measured by Time.time across all six Host.Run calls.
            Assert.Contains("<b>Slow motion:</b> 6 times, " + game + " game s", text);
        }
    }
}
