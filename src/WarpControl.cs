/*
 * Runs a slow-motion session by swapping the TimeWarp controller's physics rate array for one
 * whose upper slots are below 1x, then selecting a slow slot in LOW mode. TryStart opens the
 * session, and Ramp is then called each frame to halve the applied rate down to the target.
 * StartEase and the per-frame CheckEnd raise the rate back toward 1x and close the session, and
 * End puts the saved array back. These share static session state tied to the TimeWarp instance
 * that was current at start, and a change to that instance, its array, its mode or its index ends
 * or stops the phase in progress. Separately, the physics-warp warning popup is switched off and
 * back on through a private field.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace SlowMoImpacts
{
    /// <summary>
    /// Slows the game through KSP's own physics warp rather than faking time with
    /// Time.timeScale: a session swaps in a rate array whose slow slot lies below 1x, ramps into
    /// it, can ease back out of it, and restores the original array when it ends.
    /// </summary>
    internal static class WarpControl
    {
        /// <summary>
        /// A session is open exactly while ownRates is set; End clears it.
        /// </summary>
        internal static bool InSession
        {
            get { return ownRates != null; }
        }

        internal static bool Ramping
        {
            get { return ramping; }
        }

        // Session state: the array we installed, the one it replaced, and the controller it belongs to.
        private static float[] ownRates;
        private static float[] savedRates;
        private static TimeWarp sessionFetch;
        /// <summary>
        /// Set by TryStart when the first applied rate is above the target; Ramp clears it on
        /// reaching the target or on losing the session.
        /// </summary>
        private static bool ramping;
        /// <summary>
        /// The configured slow rate the ramp ends at, and, below, the slot that holds it.
        /// </summary>
        private static float rampTarget;
        private static int rampIndex;
        /// <summary>
        /// Each ramp step multiplies the slot's rate by this, halving it.
        /// </summary>
        internal const float RampFactor = 0.5f;
        /// <summary>
        /// Counts applied rates, including the first, for the log only.
        /// </summary>
        private static int rampSteps;

        /// <summary>
        /// Takes the warp controller into physics warp at the slow rate. Does nothing without a
        /// TimeWarp, while a session is already open, while on rails, with an unexpected rate
        /// array, or when physics warp is already slow. Returns the reason it did not start, or
        /// an empty string.
        /// </summary>
        internal static string TryStart(out float rate, out int index)
        {
            rate = 1f;
            index = 0;

            TimeWarp fetch = TimeWarp.fetch;
            if (fetch == null)
            {
                return "no TimeWarp";
            }
            if (ownRates != null)
            {
                return "already in session";
            }
            // HIGH mode at index 0 is plain 1x and is allowed; any higher index is on-rails time
            // warp.
            if (fetch.Mode == TimeWarp.Modes.HIGH && fetch.current_rate_index > 0)
            {
                return "on rails";
            }
            float[] current = fetch.physicsWarpRates;
            if (current == null || current.Length < 2)
            {
                return "unexpected physics rate array";
            }
            // In LOW mode, a selected slot already below 1x, or a target rate heading below 1x,
            // counts as already slow, so an existing slowdown is not replaced.
            if (fetch.Mode == TimeWarp.Modes.LOW)
            {
                int i = fetch.current_rate_index;
                bool reduced = i > 0 && i < current.Length && current[i] < 0.999f;
                float target = fetch.tgt_rate;
                if (reduced || (target > 0f && target < 0.999f))
                {
                    return "already slow";
                }
            }

            // Slot 0 stays at 1x; slots 1 and 2 take Rate1 and Rate2 and every slot from 3 up
            // takes Rate3, so a four-slot array becomes [1, Rate1, Rate2, Rate3].
            float[] rates = new float[current.Length];
            rates[0] = 1f;
            for (int j = 1; j < rates.Length; j++)
            {
                if (j == 1)
                {
                    rates[j] = Settings.Rate1;
                }
                else if (j == 2)
                {
                    rates[j] = Settings.Rate2;
                }
                else
                {
                    rates[j] = Settings.Rate3;
                }
            }
            // With only two slots there is room for one slow rate, so slot 1 gets Rate3.
            if (rates.Length == 2)
            {
                rates[1] = Settings.Rate3;
            }

            // The session uses slot 3, or the last slot on shorter arrays; for a two-slot array
            // that is slot 1.
            index = Mathf.Min(3, rates.Length - 1);
            rate = rates[index];

            // The first applied rate starts no lower than half the current time scale; Ramp()
            // then halves it step by step down to the target.
            float floor = Time.timeScale > 0f ? Mathf.Min(1f, Time.timeScale) : 1f;
            float first = Mathf.Max(rate, floor * RampFactor);
            rates[index] = first;
            // The ramp is needed only when first had to be lifted above the target.
            ramping = first > rate;
            rampTarget = rate;
            rampIndex = index;
            rampSteps = 1;

            string modeBefore = fetch.Mode.ToString();
            int indexBefore = fetch.current_rate_index;

            // The replaced array is kept by reference so End can put the same object back.
            savedRates = current;
            ownRates = rates;
            sessionFetch = fetch;
            // The array is installed before switching to LOW and calling SetRate, so the selected
            // slot reads the new rates.
            fetch.physicsWarpRates = rates;
            if (fetch.Mode != TimeWarp.Modes.LOW)
            {
                fetch.Mode = TimeWarp.Modes.LOW;
            }
            TimeWarp.SetRate(index, true, false);

            Log.Info(
                "session: start rate=" + Settings.FormatRate(rate)
                    + " index=" + index
                    + " first=" + Settings.FormatRate(first)
                    + " modeBefore=" + modeBefore
                    + " indexBefore=" + indexBefore
                    + " ratesBefore=" + RatesText(current));
            // An empty string means a session was started; rate and index then hold the target
            // rate and its slot.
            return "";
        }

        /// <summary>
        /// One safety ramp step: halves the applied rate, never below the target, and re-applies it.
        /// Stops and restores the target rate when the session or mode is gone. Called once per frame
        /// while ramping; reaching the target ends the ramp.
        /// </summary>
        internal static void Ramp()
        {
            if (!ramping)
            {
                return;
            }
            try
            {
                TimeWarp fetch = TimeWarp.fetch;
                // Any change to the controller, its array, its mode or its selected slot means the
                // session is no longer as it was set up.
                if (ownRates == null || fetch == null || fetch != sessionFetch
                    || fetch.physicsWarpRates != ownRates
                    || fetch.Mode != TimeWarp.Modes.LOW || fetch.current_rate_index != rampIndex)
                {
                    ramping = false;
                    if (ownRates != null && rampIndex < ownRates.Length)
                    {
                        // The slot is left at the target, so a still-open session keeps the full
                        // slowdown rather than a mid-ramp rate.
                        ownRates[rampIndex] = rampTarget;
                    }
                    Log.Info("session: ramp stopped steps=" + rampSteps);
                    return;
                }
                // Halves toward the target: from 0.125 with a target of 0.1, the next value is
                // max(0.1, 0.0625) = 0.1, which ends the ramp.
                float next = Mathf.Max(rampTarget, ownRates[rampIndex] * RampFactor);
                ownRates[rampIndex] = next;
                rampSteps++;
                // Re-selecting the same index makes the controller pick up the slot's new value.
                TimeWarp.SetRate(rampIndex, true, false);
                if (next <= rampTarget)
                {
                    ramping = false;
                    Log.Info("session: ramp done rate=" + Settings.FormatRate(next) + " steps=" + rampSteps);
                }
            }
            catch (Exception e)
            {
                // An exception stops the ramp but leaves the session open for CheckEnd or End to
                // close.
                ramping = false;
                Log.Error("WarpControl.Ramp", e);
            }
        }

        // Easing out of a session: the applied slow rate is raised geometrically toward 1x over
        // EaseSeconds of real time, after which the session ends.
        internal const float EaseSeconds = 1.5f;
        private static bool easing;
        private static float easeFrom;
        private static float easeStart;
        private static int easeIndex;

        internal static bool Easing
        {
            get { return easing; }
        }

        /// <summary>Starts easing the current slow rate back up to 1x, unless ramping, already easing or not in our session.</summary>
        internal static void StartEase()
        {
            TimeWarp fetch = TimeWarp.fetch;
            // Easing never overlaps the ramp, and it needs our array still installed on the
            // session's controller.
            if (ownRates == null || ramping || easing || fetch == null || fetch != sessionFetch
                || fetch.physicsWarpRates != ownRates)
            {
                return;
            }
            int index = fetch.current_rate_index;
            // Slot 0 is already 1x, and an index past the array has no rate to ease.
            if (index <= 0 || index >= ownRates.Length)
            {
                return;
            }
            easing = true;
            easeIndex = index;
            // The 0.001 lower bound keeps 1/easeFrom in StepEase finite.
            easeFrom = Mathf.Max(0.001f, ownRates[index]);
            // Real time is used, so the ease lasts EaseSeconds however slowly the game runs.
            easeStart = Time.realtimeSinceStartup;
            Log.Info(
                "session: ease start from=" + Settings.FormatRate(easeFrom)
                    + " seconds=" + Settings.FormatRate(EaseSeconds));
        }

        /// <summary>One easing frame: advance the chain, or stop it once we have left. True when the ease has finished.</summary>
        private static bool StepEase()
        {
            TimeWarp fetch = TimeWarp.fetch;
            // Leaving LOW, the slot or the array mid-ease abandons the ease. The slot goes back to
            // the rate it had when the ease started rather than staying at a partial rate, and
            // returning false lets CheckEnd run its own end checks.
            if (fetch == null || fetch != sessionFetch || fetch.physicsWarpRates != ownRates
                || fetch.Mode != TimeWarp.Modes.LOW || fetch.current_rate_index != easeIndex)
            {
                easing = false;
                if (ownRates != null && easeIndex < ownRates.Length)
                {
                    ownRates[easeIndex] = easeFrom;
                }
                Log.Info("session: ease stopped");
                return false;
            }
            // t runs from 0 to 1 over EaseSeconds of real time.
            float t = (Time.realtimeSinceStartup - easeStart) / EaseSeconds;
            if (t >= 1f)
            {
                easing = false;
                return true;
            }
            // Geometric interpolation from easeFrom at t=0 to 1 at t=1: from 0.1, halfway (t=0.5)
            // gives 0.1 * 10^0.5, about 0.32.
            ownRates[easeIndex] = easeFrom * Mathf.Pow(1f / easeFrom, t);
            TimeWarp.SetRate(easeIndex, true, false);
            return false;
        }

        // The warning popup state last applied: -1 unknown, 0 restored, 1 suppressed.
        private static int warningApplied = -1;

        /// <summary>
        /// Forces the next UpdateWarningPopup call to write the field even if the desired state
        /// looks unchanged.
        /// </summary>
        internal static void ForgetWarningState()
        {
            warningApplied = -1;
        }

        internal static void UpdateWarningPopup(bool modeOn)
        {
            try
            {
                TimeWarp fetch = TimeWarp.fetch;
                if (fetch == null)
                {
                    return;
                }
                int desired = modeOn ? 1 : 0;
                // The field is written only when the desired state or the TimeWarp instance
                // changes, so a new controller instance has the value applied again.
                if (fetch == warningFetch && desired == warningApplied)
                {
                    return;
                }
                // The reflection lookup runs once; a missing or non-bool field leaves warningField
                // null, and later calls skip the write.
                if (!warningLookupDone)
                {
                    warningLookupDone = true;
                    warningField = typeof(TimeWarp).GetField(
                        "showPhyWarpWarning", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (warningField == null || warningField.FieldType != typeof(bool))
                    {
                        warningField = null;
                        Log.Info("warning popup: field not found");
                    }
                }
                warningFetch = fetch;
                // State is recorded before the null-field return, so an absent field does not
                // cause repeated attempts or logging each frame.
                warningApplied = desired;
                if (warningField == null)
                {
                    return;
                }

                if (modeOn)
                {
                    warningField.SetValue(fetch, false);
                    Log.Info("warning popup: suppressed");
                }
                else
                {
                    // Turning the mode off restores the game's own setting rather than a fixed
                    // true.
                    bool setting = GameSettings.SHOW_PWARP_WARNING;
                    warningField.SetValue(fetch, setting);
                    Log.Info("warning popup: restored to " + setting);
                }
            }
            catch (Exception e)
            {
                Log.Error("WarpControl.UpdateWarningPopup", e);
            }
        }

        internal static string RatesText(float[] rates)
        {
            if (rates == null)
            {
                return "null";
            }
            // Joins the formatted rates with ';' for the session log.
            string[] text = new string[rates.Length];
            for (int i = 0; i < rates.Length; i++)
            {
                text[i] = Settings.FormatRate(rates[i]);
            }
            return string.Join(";", text);
        }

        /// <summary>
        /// Ends the session: while the array is still ours, restores the original rate array and
        /// goes back to 1x. Safe to call repeatedly and in any state.
        /// </summary>
        internal static void End(string reason)
        {
            // Without a session there is nothing to restore, which makes repeated calls harmless.
            if (ownRates == null)
            {
                return;
            }

            bool restored = false;
            try
            {
                TimeWarp fetch = TimeWarp.fetch;
                // The saved array goes back only if our array is still installed on the session's
                // controller; otherwise whatever replaced it is left alone.
                if (fetch != null && fetch == sessionFetch && fetch.physicsWarpRates == ownRates
                    && savedRates != null)
                {
                    fetch.physicsWarpRates = savedRates;
                    restored = true;
                    // Drops back to slot 0 (1x) when still in physics warp at a slower slot.
                    if (fetch.Mode == TimeWarp.Modes.LOW && fetch.current_rate_index != 0)
                    {
                        TimeWarp.SetRate(0, true, false);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("WarpControl.End", e);
            }

            // State is cleared even when restoring threw or was skipped, so a new session can
            // start.
            ownRates = null;
            savedRates = null;
            sessionFetch = null;
            ramping = false;
            easing = false;
            Log.Info("session: end reason=" + reason + " restored=" + restored);
        }

        /// <summary>Per-frame check: steps the easing and ends the session once it is over or no longer ours. Returns the reason it ended, or an empty string.</summary>
        internal static string CheckEnd()
        {
            if (ownRates == null)
            {
                return "";
            }
            // Easing is stepped before the other checks; a finished ease ends the session with the
            // reason auto.
            if (easing)
            {
                try
                {
                    if (StepEase())
                    {
                        End("auto");
                        return "auto";
                    }
                }
                catch (Exception e)
                {
                    // A failing ease step stops easing and falls through to the ordinary end
                    // checks.
                    easing = false;
                    Log.Error("WarpControl.StepEase", e);
                }
            }
            TimeWarp fetch = TimeWarp.fetch;
            // A missing or different TimeWarp instance is treated as a scene change.
            if (fetch == null || fetch != sessionFetch)
            {
                End("scene");
                return "scene";
            }
            if (fetch.physicsWarpRates != ownRates)
            {
                End("set changed");
                return "set changed";
            }
            // Selecting slot 0 (1x) or entering HIGH mode (rails) by any means also closes the
            // session.
            if (fetch.current_rate_index == 0)
            {
                End("warp 1x");
                return "warp 1x";
            }
            if (fetch.Mode == TimeWarp.Modes.HIGH)
            {
                End("rails");
                return "rails";
            }
            return "";
        }

        /// <summary>
        /// warningLookupDone is set once and never cleared, so the lookup result lasts for the rest
        /// of the game.
        /// </summary>
        private static bool warningLookupDone;
        private static TimeWarp warningFetch;
        private static FieldInfo warningField;
    }
}
