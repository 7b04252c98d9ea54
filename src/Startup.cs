/*
 * Once, at game start, logs the assembly version and loads the settings; any exception from either
 * step is logged rather than thrown out of Awake.
 */
using System;
using UnityEngine;

namespace SlowMoImpacts
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class Startup : MonoBehaviour
    {
        private void Awake()
        {
            try
            {
                Log.Info(
                    "loaded, version "
                    + typeof(Startup).Assembly.GetName().Version?.ToString()
                );
                Settings.Load();
            }
            catch (Exception e)
            {
                Log.Error("Startup.Awake", e);
            }
        }
    }
}
