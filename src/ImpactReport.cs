/*
 * Accumulates the record of one vessel's slow-motion episode and turns it into a rich-text
 * summary. Begin snapshots the vessel's part flightIDs, resets every counter and opens a timing
 * session. Add records each further trigger and opens another session. SessionEnded adds the open
 * session's game and real time to the totals. PartsLost, JointsBroken, GearDamaged and the Contact
 * peak are written by callers between these calls, and Owns tells them whether a part was in the
 * snapshot. Close ends the open session, builds the text, optionally posts it as an in-game
 * message and writes one log line with every figure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SlowMoImpacts
{
    /// <summary>
    /// Collects what happened to one vessel during a slow motion, from the first trigger until
    /// that slow motion ended. When it closes, it writes a short summary to the log and, if
    /// enabled, posts it as an in-game message.
    /// </summary>
    internal sealed class ImpactReport
    {
        internal ImpactEvent Trigger;           // what started the slow motion
        readonly List<ImpactEvent> later = new List<ImpactEvent>();    // further triggers while it went on
        internal string VesselName = "";
        internal int PartsAtStart;              // parts when the first trigger happened
        internal int PartsLost;                 // parts destroyed between the triggers and the end
        internal int JointsBroken;              // joints failed between the triggers and the end
        internal int GearDamaged;               // landing legs damaged between the triggers and the end
        /// <summary>
        /// Filled only in Begin, so parts that join the vessel later are never counted as its own
        /// by Owns.
        /// </summary>
        internal readonly HashSet<uint> Parts = new HashSet<uint>();    // the vessel's parts at the start, by flightID
        internal float StrongestContact;        // m/s, strongest contact a part of this vessel felt
        internal string StrongestWhat = "";

        int sessions;                           // how often this vessel went into slow motion, continued ones included
        /// <summary>
        /// True between SessionStarted and SessionEnded; it makes a second end call add no time and
        /// keep the first end reason.
        /// </summary>
        bool inSession;
        /// <summary>
        /// Time.time follows Unity's time scale and realtimeSinceStartup does not: at a time scale
        /// of 0.25, two real seconds add about 0.5 game seconds.
        /// </summary>
        float sessionStartGame;
        float sessionStartReal;
        float gameSeconds;
        float realSeconds;
        string lastEnd = "";                    // how that last slow motion came to an end

        /// <summary>
        /// False for a null part and for any part whose flightID was not on the vessel when Begin
        /// ran.
        /// </summary>
        internal bool Owns(Part part)
        {
            return part != null && Parts.Contains(part.flightID);
        }

        /// <summary>How often this vessel has gone into slow motion for this report.</summary>
        internal int Sessions { get { return sessions; } }

        /// <summary>
        /// Starts a fresh report by overwriting all earlier state. A null vessel leaves Parts empty
        /// and PartsAtStart at 0. The closing SessionStarted makes sessions 1.
        /// </summary>
        internal void Begin(Vessel vessel, ImpactEvent trigger)
        {
            Trigger = trigger;
            VesselName = vessel != null ? vessel.vesselName : "";
            Parts.Clear();

            if (vessel != null && vessel.parts != null)
            {
                for (var i = 0; i < vessel.parts.Count; i++)
                {
                    var part = vessel.parts[i];
                    if (part != null)
                    {
                        Parts.Add(part.flightID);
                    }
                }
            }

            PartsAtStart = Parts.Count;
            PartsLost = 0;
            JointsBroken = 0;
            GearDamaged = 0;
            StrongestContact = 0f;
            StrongestWhat = "";
            later.Clear();
            sessions = 0;
            gameSeconds = 0f;
            realSeconds = 0f;
            lastEnd = "";
            SessionStarted();
        }

        /// <summary>A further trigger while the same slow motion went on.</summary>
        internal void Add(ImpactEvent trigger)
        {
            // Kept for the "Then" rows, of which Text shows at most MaxLaterTriggers.
            later.Add(trigger);
            // Each further trigger counts as one more session; the open one's time goes into the
            // totals before the session clock restarts, and the last end reason stays.
            SessionEnded(lastEnd);
            SessionStarted();
        }

        void SessionStarted()
        {
            sessions++;
            inSession = true;
            sessionStartGame = UnityEngine.Time.time;
            sessionStartReal = UnityEngine.Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Math.Max clamps a negative difference to 0, so the totals never shrink.
        /// </summary>
        internal void SessionEnded(string endReason)
        {
            if (!inSession) { return; }
            inSession = false;
            gameSeconds += Math.Max(0f, UnityEngine.Time.time - sessionStartGame);
            realSeconds += Math.Max(0f, UnityEngine.Time.realtimeSinceStartup - sessionStartReal);
            lastEnd = endReason;
        }

        /// <summary>
        /// Keeps only the peak. A speed equal to the current peak leaves the earlier description,
        /// and speeds of 0 or less never register, which makes Text show "none".
        /// </summary>
        internal void Contact(float speed, string what)
        {
            if (speed > StrongestContact)
            {
                StrongestContact = speed;
                StrongestWhat = what ?? "";
            }
        }

        /// <summary>The slow motion is over: logs the report and, if enabled, posts it as a message.</summary>
        internal void Close(string closed)
        {
            // Ends any open session first, so its time is in the totals the text and log read.
            SessionEnded(closed);

            var text = Text();

            // "off" when messages are disabled, otherwise whether Post managed to add the message.
            var posted = "off";
            if (Settings.ReportMessages)
            {
                posted = Post(text) ? "True" : "False";
            }

            Log.Info("report: source=" + Trigger.Source + " what=" + Trigger.What
                     + " speed=" + F1(Trigger.Compared) + " threshold=" + F1(Trigger.Threshold)
                     + " break=" + F1(Trigger.BreakSpeed)
                     + " contact=" + F1(StrongestContact) + " lost=" + PartsLost
                     + " joints=" + JointsBroken + " gear=" + GearDamaged
                     + " parts=" + PartsAtStart + " sessions=" + sessions
                     + " game=" + F1(gameSeconds) + " real=" + F1(realSeconds)
                     + " end=" + lastEnd + " closed=" + closed + " posted=" + posted);
        }

        internal string Text()
        {
            // Builds lines in a fixed order: name, headline, trigger speeds, later triggers,
            // damage, timing and end reason, joined with newlines for rich-text display.
            var t = Trigger;
            var lines = new List<string>();
            lines.Add("<b>" + VesselName + "</b>");
            lines.Add(Headline(t));

            // A part loss has no speed to compare, so these lines are left out for it.
            if (t.Source != "partloss")
            {
                lines.Add("");
                lines.Add(Row("Speed", F1(t.Compared) + " m/s"));
                // The own side names its part when one is recorded and falls back to "own craft";
                // any other Side value is shown as the other side.
                var who = t.Side == "own"
                    ? (string.IsNullOrEmpty(t.OwnPart) ? "own craft" : t.OwnPart)
                    : "the other side";
                lines.Add(Row("Breaks at", F1(t.BreakSpeed) + " m/s (" + who + ")"));
                lines.Add(Row("Slow motion from", F1(t.Threshold) + " m/s"));
            }

            // With five later triggers this gives three "Then" rows and a fourth reading "2 more".
            for (var i = 0; i < later.Count && i < MaxLaterTriggers; i++)
            {
                lines.Add(Row("Then", Short(later[i])));
            }
            if (later.Count > MaxLaterTriggers)
            {
                lines.Add(Row("Then", (later.Count - MaxLaterTriggers) + " more"));
            }

            lines.Add("");
            lines.Add(StrongestContact > 0f
                ? Row("Hardest contact", F1(StrongestContact) + " m/s (" + StrongestWhat + ")")
                : Row("Hardest contact", "none"));
            lines.Add(Row("Parts lost", PartsLost + " of " + PartsAtStart));
            if (JointsBroken > 0)
            {
                lines.Add(Row("Joints broken", JointsBroken.ToString(CultureInfo.InvariantCulture)));
            }
            if (GearDamaged > 0)
            {
                lines.Add(Row("Gear broken", GearDamaged.ToString(CultureInfo.InvariantCulture)));
            }

            lines.Add("");
            // The count is shown only past one session, e.g. "3 times, 1.2 game s (4.8 real s)"; a
            // single session shows just the times.
            var many = sessions > 1 ? sessions + " times, " : "";
            lines.Add(Row("Slow motion", many + F1(gameSeconds) + " game s (" + F1(realSeconds) + " real s)"));
            lines.Add(Row("Ended", EndText(lastEnd)));
            return string.Join("\n", lines.ToArray());
        }

        const string Yellow = "#ffd24a";
        const int MaxLaterTriggers = 3;

        static string Row(string label, string value)
        {
            return "<b>" + label + ":</b> " + value;
        }

        static string Headline(ImpactEvent t)
        {
            // Part loss is checked before Predicted, so a part-loss trigger always gets this
            // headline.
            if (t.Source == "partloss") { return "<color=" + Yellow + "><b>Part lost:</b></color> " + t.What; }
            if (t.Predicted) { return "<color=" + Yellow + "><b>Predicted " + Describe(t) + " hit</b></color> in " + F1(t.Tti) + " s (" + t.What + ")"; }
            return "<color=" + Yellow + "><b>Contact</b></color> with " + t.What;
        }

        static string Short(ImpactEvent t)
        {
            if (t.Source == "partloss") { return "part lost (" + t.What + ")"; }
            if (t.Predicted) { return "predicted " + Describe(t) + " hit at " + F1(t.Compared) + " m/s (" + t.What + ")"; }
            return "contact with " + t.What + " at " + F1(t.Compared) + " m/s";
        }

        /// <summary>
        /// Maps the trigger source and category to the word used in headlines and "Then" rows; an
        /// unknown source is shown as it stands.
        /// </summary>
        static string Describe(ImpactEvent t)
        {
            switch (t.Source)
            {
                case "ground":
                    return t.Category == "water" ? "water" : "ground";
                case "radar":
                    return "ground";
                case "water":
                    return "water";
                case "vessel":
                    return t.Category == "kerbals" ? "kerbal" : "craft";
                case "part":
                    return t.Category == "kerbals" ? "kerbal" : "craft";
                case "deployable":
                    return "fragile part";
                default:
                    return t.Source;
            }
        }

        /// <summary>
        /// Turns end-reason codes into readable text. "auto" reads AutoEndSeconds when the text is
        /// built, so it shows the setting at that moment; unknown codes pass through unchanged.
        /// </summary>
        static string EndText(string reason)
        {
            switch (reason)
            {
                case "warp 1x": return "back to 1x";
                case "rails": return "time warp";
                case "set changed": return "warp set changed";
                case "scene": return "scene change";
                case "destroy": return "scene change";
                case "disabled": return "mod switched off";
                case "auto": return "by itself (no danger for " + F1(Settings.AutoEndSeconds) + " game s)";
                default: return reason;
            }
        }

        /// <summary>
        /// Returns false when there is no MessageSystem instance or adding throws; a throw is
        /// logged under one id, so it appears once per scene.
        /// </summary>
        static bool Post(string text)
        {
            try
            {
                if (KSP.UI.Screens.MessageSystem.Instance == null) { return false; }

                var message = new KSP.UI.Screens.MessageSystem.Message(
                    "Slow-motion Impacts report", text,
                    KSP.UI.Screens.MessageSystemButton.MessageButtonColor.ORANGE,
                    KSP.UI.Screens.MessageSystemButton.ButtonIcons.FAIL);
                KSP.UI.Screens.MessageSystem.Instance.AddMessage(message, true);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("ImpactReport.Post", e);
                return false;
            }
        }

        /// <summary>
        /// One decimal with invariant culture, so 12f gives "12.0" and the separator is a dot in
        /// every locale.
        /// </summary>
        static string F1(float v)
        {
            return v.ToString("0.0", CultureInfo.InvariantCulture);
        }
    }
}
