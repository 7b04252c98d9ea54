/*
 * Holds the mod's settings as static fields with built-in defaults, reads them once from a
 * ConfigNode file and writes them all back. Load checks every value: a missing key keeps its
 * default, and unreadable or out-of-range text is logged and replaced by the default. The three
 * rates are kept only as a valid decreasing set, and a watch list with nothing on falls back to
 * ground. Save rebuilds the whole node from the current fields, so the file holds exactly the keys
 * written there. The text properties format these values for the log lines both methods write.
 */
using System;
using System.Globalization;
using System.IO;

namespace SlowMoImpacts
{
    /// <summary>
    /// Mod settings: enable switch, trigger mode, speeds, timings, warp rate steps and what is watched.
    /// Stored in GameData/SlowMoImpacts/PluginData/settings.cfg.
    /// </summary>
    internal static class Settings
    {
        internal const string NodeName = "SLOWMO_IMPACTS";

        // default slow motion steps; each must be lower than the previous
        internal const float DefaultRate1 = 0.5f;
        internal const float DefaultRate2 = 0.25f;
        internal const float DefaultRate3 = 0.1f;
        /// <summary>
        /// Lowest rate accepted both by Load's range check and by ValidSteps.
        /// </summary>
        internal const float MinRate = 0.05f;

        /// <summary>
        /// Range Load allows for LookAheadSeconds.
        /// </summary>
        internal const float DefaultLookAhead = 2f;
        internal const float MinLookAhead = 0.2f;
        internal const float MaxLookAhead = 10f;

        /// <summary>
        /// MaxAutoEndSeconds also caps the arm delay and both rearm delays in Load.
        /// </summary>
        internal const float DefaultAutoEndSeconds = 1f;
        internal const float MinAutoEndSeconds = 0.2f;
        internal const float MaxAutoEndSeconds = 30f;

        /// <summary>
        /// Set before reading, so later Load calls do nothing even if the first read failed.
        /// </summary>
        static bool loaded;

        internal static bool Enabled = true;

        // true  = slow down before a predicted impact (look-ahead window below)
        // false = slow down on contact
        internal static bool TriggerBeforeImpact = false;

        internal static bool WelcomeShown = false;

        // trigger speed for normal parts, m/s
        internal static float MinNormalSpeed = 5f;

        // trigger speed for deployables, m/s
        internal static float MinDeployableSpeed = 1f;

        internal static float LookAheadSeconds = DefaultLookAhead;

        // end the slow motion by itself after this many game seconds without danger
        internal static bool AutoEnd = true;
        internal static float AutoEndSeconds = DefaultAutoEndSeconds;

        /// <summary>
        /// Load accepts these delays from 0 up to MaxAutoEndSeconds.
        /// </summary>
        internal static float ArmDelaySeconds = 3f;
        internal static float RearmContactSeconds = 3f;
        internal static float RearmPredictSeconds = 1f;

        internal static float Rate1 = DefaultRate1;
        internal static float Rate2 = DefaultRate2;
        internal static float Rate3 = DefaultRate3;

        // where the window was last placed; negative means not placed yet
        internal static float WindowX = -1f;
        internal static float WindowY = -1f;

        // which things watch for a hit; each can be switched on and off separately
        internal static bool WatchGround = true;
        internal static bool WatchWater = true;
        internal static bool WatchCraft = false;
        internal static bool WatchKerbals = false;
        internal static bool WatchPartLoss = false;

        // post a report message when a slow motion ends
        internal static bool ReportMessages = true;

        /// <summary>
        /// Load accepts 0 to 20 for this value.
        /// </summary>
        internal static float ContactBand = 1f;

        /// <summary>path of the settings file inside the mod's PluginData folder</summary>
        internal static string FilePath
        {
            get
            {
                // GameData/SlowMoImpacts/PluginData/settings.cfg under the game root; Save creates
                // the PluginData folder if needed.
                return Path.Combine(
                    Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"), "SlowMoImpacts"),
                    Path.Combine("PluginData", "settings.cfg"));
            }
        }

        internal static string ModeText
        {
            get { return TriggerBeforeImpact ? "predict" : "contact"; }
        }

        internal static string WatchText
        {
            get
            {
                // Each name gets a leading comma and Substring(1) drops the first: ground and
                // craft give "ground,craft", and nothing on gives "none".
                var result = "";
                if (WatchGround) { result += ",ground"; }
                if (WatchWater) { result += ",water"; }
                if (WatchCraft) { result += ",craft"; }
                if (WatchKerbals) { result += ",kerbals"; }
                if (WatchPartLoss) { result += ",partloss"; }
                return result.Length > 0 ? result.Substring(1) : "none";
            }
        }

        internal static bool AnyWatch
        {
            get { return WatchGround || WatchWater || WatchCraft || WatchKerbals || WatchPartLoss; }
        }

        /// <summary>the three rates as written in the file: "rate1;rate2;rate3"</summary>
        internal static string StepsText
        {
            // The defaults give "0.5;0.25;0.1".
            get { return FormatRate(Rate1) + ";" + FormatRate(Rate2) + ";" + FormatRate(Rate3); }
        }

        /// <summary>timing part of the settings log line, in game s</summary>
        internal static string TimingText
        {
            get
            {
                return "lookAhead=" + Num(LookAheadSeconds) + " autoEnd=" + AutoEnd
                     + " after=" + Num(AutoEndSeconds);
            }
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped and invariant culture: 0.125 gives
        /// "0.125" and 0.5 gives "0.5".
        /// </summary>
        internal static string FormatRate(float rate)
        {
            return rate.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the settings file once (defaults when missing, logged either way).
        /// </summary>
        internal static void Load()
        {
            if (loaded) { return; }
            loaded = true;

            var source = "default";
            try
            {
                var path = FilePath;
                if (File.Exists(path))
                {
                    // A file without the node keeps every default and records why in source.
                    var root = ConfigNode.Load(path);
                    var node = root == null ? null : root.GetNode(NodeName);
                    if (node != null)
                    {
                        source = "file";
                        Enabled = ParseBool(node, "enabled", true);
                        TriggerBeforeImpact = ParseBool(node, "triggerBeforeImpact", false);
                        WelcomeShown = ParseBool(node, "welcomeShown", false);
                        // Each ParseFloat carries its own range: a minNormalSpeed of 200 is
                        // outside 0.5 to 100, so it is logged and 5 is used.
                        MinNormalSpeed = ParseFloat(node, "minNormalSpeed", 5f, 0.5f, 100f);
                        MinDeployableSpeed = ParseFloat(node, "minDeployableSpeed", 1f, 0.2f, 100f);
                        LookAheadSeconds = ParseFloat(node, "lookAheadSeconds", DefaultLookAhead, MinLookAhead, MaxLookAhead);
                        AutoEnd = ParseBool(node, "autoEnd", true);
                        AutoEndSeconds = ParseFloat(node, "autoEndSeconds", DefaultAutoEndSeconds, MinAutoEndSeconds, MaxAutoEndSeconds);
                        ArmDelaySeconds = ParseFloat(node, "armDelaySeconds", 3f, 0f, MaxAutoEndSeconds);
                        RearmContactSeconds = ParseFloat(node, "rearmContactSeconds", 3f, 0f, MaxAutoEndSeconds);
                        RearmPredictSeconds = ParseFloat(node, "rearmPredictSeconds", 1f, 0f, MaxAutoEndSeconds);
                        // Each rate is first range-checked on its own, so ValidSteps here can only
                        // fail on order. For example, 0.5;0.5;0.1 fails because step 2 is not
                        // smaller, and all three rates revert to their defaults together.
                        var nr1 = ParseFloat(node, "rate1", DefaultRate1, MinRate, 0.999f);
                        var nr2 = ParseFloat(node, "rate2", DefaultRate2, MinRate, 0.999f);
                        var nr3 = ParseFloat(node, "rate3", DefaultRate3, MinRate, 0.999f);
                        string why;
                        if (ValidSteps(nr1, nr2, nr3, out why))
                        {
                            Rate1 = nr1;
                            Rate2 = nr2;
                            Rate3 = nr3;
                        }
                        else
                        {
                            Log.Warn("settings: bad value '" + FormatRate(nr1) + ";" + FormatRate(nr2) + ";" + FormatRate(nr3)
                                + "' for rate1;rate2;rate3, using " + FormatRate(DefaultRate1) + ";" + FormatRate(DefaultRate2)
                                 + ";" + FormatRate(DefaultRate3));
                        }
                        WatchGround = ParseBool(node, "watchGround", true);
                        WatchWater = ParseBool(node, "watchWater", true);
                        WatchCraft = ParseBool(node, "watchCraft", false);
                        WatchKerbals = ParseBool(node, "watchKerbals", false);
                        WatchPartLoss = ParseBool(node, "watchPartLoss", false);
                        // Runs after all five flags are read, so the check sees the final
                        // combination.
                        if (!AnyWatch)
                        {
                            // watching nothing would make the mod react to nothing at all
                            Log.Warn("settings: bad value 'none' for watch, using ground");
                            WatchGround = true;
                        }
                        ReportMessages = ParseBool(node, "reportMessage", true);
                        ContactBand = ParseFloat(node, "contactBand", 1f, 0f, 20f);
                        // Negative positions are accepted; the -1 default means the window has not
                        // been placed.
                        WindowX = ParseFloat(node, "windowX", -1f, -100000f, 100000f);
                        WindowY = ParseFloat(node, "windowY", -1f, -100000f, 100000f);
                    }
                    else
                    {
                        source = "file without " + NodeName + " node, defaults used";
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Settings.Load", e);
                // Fields assigned before the exception keep their new values, and the rest keep
                // their defaults.
                source = "default (read error)";
            }
            Log.Info("settings: loaded enabled=" + Enabled + " mode=" + ModeText + " steps=" + StepsText
                     + " source=" + source + " watch=" + WatchText + " report=" + ReportMessages
                     + " band=" + Num(ContactBand) + " " + TimingText);
        }

        /// <summary>
        /// Writes the settings file.
        /// </summary>
        internal static void Save(string why)
        {
            try
            {
                var path = FilePath;
                // Directory.CreateDirectory does nothing when the folder already exists.
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var root = new ConfigNode();
                var node = root.AddNode(NodeName);
                // Booleans are written as True or False, which bool.TryParse in ParseBool reads
                // back.
                node.AddValue("enabled", Enabled ? "True" : "False");
                node.AddValue("triggerBeforeImpact", TriggerBeforeImpact ? "True" : "False");
                node.AddValue("welcomeShown", WelcomeShown ? "True" : "False");
                node.AddValue("minNormalSpeed", Num(MinNormalSpeed));
                node.AddValue("minDeployableSpeed", Num(MinDeployableSpeed));
                node.AddValue("lookAheadSeconds", Num(LookAheadSeconds));
                node.AddValue("autoEnd", AutoEnd ? "True" : "False");
                node.AddValue("autoEndSeconds", Num(AutoEndSeconds));
                node.AddValue("armDelaySeconds", Num(ArmDelaySeconds));
                node.AddValue("rearmContactSeconds", Num(RearmContactSeconds));
                node.AddValue("rearmPredictSeconds", Num(RearmPredictSeconds));
                node.AddValue("rate1", FormatRate(Rate1));
                node.AddValue("rate2", FormatRate(Rate2));
                node.AddValue("rate3", FormatRate(Rate3));
                node.AddValue("watchGround", WatchGround ? "True" : "False");
                node.AddValue("watchWater", WatchWater ? "True" : "False");
                node.AddValue("watchCraft", WatchCraft ? "True" : "False");
                node.AddValue("watchKerbals", WatchKerbals ? "True" : "False");
                node.AddValue("watchPartLoss", WatchPartLoss ? "True" : "False");
                node.AddValue("reportMessage", ReportMessages ? "True" : "False");
                node.AddValue("contactBand", Num(ContactBand));
                // Rounded to whole pixels: 123.6 is saved as "124".
                node.AddValue("windowX", WindowX.ToString("0", CultureInfo.InvariantCulture));
                node.AddValue("windowY", WindowY.ToString("0", CultureInfo.InvariantCulture));
                root.Save(path);
                Log.Info("settings: saved (" + why + ") enabled=" + Enabled + " mode=" + ModeText
                         + " steps=" + StepsText + " watch=" + WatchText + " report=" + ReportMessages
                         + " " + TimingText);
            }
            catch (Exception e)
            {
                // A failed save leaves the fields unchanged; only the file is not updated.
                Log.Error("Settings.Save", e);
            }
        }

        /// <summary>Checks that a warp step sequence is allowed (smaller than 1 and decreasing).</summary>
        internal static bool ValidSteps(float r1, float r2, float r3, out string why)
        {
            // Checks run in order and the first failure sets why: 0.5, 0.25, 1 fails at "below 1"
            // before the order checks. The order tests are written as !(a < b), so a NaN step also
            // fails.
            if (r1 < MinRate || r2 < MinRate || r3 < MinRate)
            {
                why = "each step must be at least " + FormatRate(MinRate);
                return false;
            }
            if (r1 >= 1f || r2 >= 1f || r3 >= 1f)
            {
                why = "each step must be below 1";
                return false;
            }
            if (!(r2 < r1))
            {
                why = "step 2 must be slower (smaller) than step 1";
                return false;
            }
            if (!(r3 < r2))
            {
                why = "step 3 must be slower (smaller) than step 2";
                return false;
            }
            why = "";
            return true;
        }

        static string Num(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        static bool ParseBool(ConfigNode node, string key, bool fallback)
        {
            // A missing or empty key returns the fallback without a warning; only unreadable text
            // is logged.
            var text = node.GetValue(key);
            if (string.IsNullOrEmpty(text)) { return fallback; }
            bool value;
            // bool.TryParse ignores case, so "true" and "TRUE" both work, and Trim allows
            // surrounding spaces.
            if (bool.TryParse(text.Trim(), out value)) { return value; }
            Log.Warn("settings: bad value '" + text + "' for " + key + ", using " + fallback);
            return fallback;
        }

        static float ParseFloat(ConfigNode node, string key, float fallback, float min, float max)
        {
            var text = node.GetValue(key);
            if (string.IsNullOrEmpty(text)) { return fallback; }
            float value;
            // Invariant culture reads "0.5" the same in every locale. NaN, infinities and values
            // outside min to max (inclusive) fall back.
            if (float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && value >= min && value <= max)
            {
                return value;
            }
            Log.Warn("settings: bad value '" + text + "' for " + key + ", using " + Num(fallback));
            return fallback;
        }
    }
}
