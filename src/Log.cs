/*
 * Writes prefixed messages to the Unity log and lets each error location through once until
 * ResetScene clears the record. Info and Warn always write. Error keys on its where string, so a
 * failure that repeats every frame from the same place yields one line per scene.
 */
using System;
using System.Collections.Generic;

namespace SlowMoImpacts
{
    internal static class Log
    {
        internal const string Prefix = "[SlowMoImpacts] ";

        // errors only: each id is logged once until ResetScene
        static readonly HashSet<string> reportedErrors = new HashSet<string>();

        internal static void Info(string message)
        {
            UnityEngine.Debug.Log(Prefix + message);
        }

        internal static void Warn(string message)
        {
            UnityEngine.Debug.LogWarning(Prefix + message);
        }

        internal static void Error(string where, Exception e)
        {
            try
            {
                // A null or empty id shares the key "unknown" with every other call that has none.
                if (string.IsNullOrEmpty(where)) { where = "unknown"; }
                // same id already reported: keep the first line, drop the rest
                if (!reportedErrors.Add(where)) { return; }
                // Only the exception message is written, without the stack trace.
                var message = e == null ? "null exception" : e.Message;
                UnityEngine.Debug.LogError(Prefix + "ERROR " + where + ": " + message);
            }
            catch
            {
                // never let the logger itself throw
            }
        }

        // a new scene: every error id may be reported again
        internal static void ResetScene()
        {
            reportedErrors.Clear();
        }
    }
}
