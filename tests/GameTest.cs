// Shared by the tests: each test gets a game root with a settings file of its own, the log the
// plug-in writes, and a flight scene with flat ground loaded by the stand-in host.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SlowMoImpacts.Tests
{
    public abstract class GameTest : IDisposable
    {
        static bool pluginsLoaded;
        readonly TextWriter console = Console.Out;
        readonly StringWriter output = new StringWriter();
        readonly string root = Path.Combine(Path.GetTempPath(), "slowmo-" + Guid.NewGuid().ToString("N"));
        protected readonly CelestialBody Planet = new CelestialBody { position = new Vector3d(0, -600000, 0) };
        protected GameObject Ground;

        protected GameTest()
        {
            Console.SetOut(output);
            KSPUtil.ApplicationRootPath = root;
            UseSettings();
        }

        protected string Output { get { return output.ToString(); } }

        protected static string SavedSettings { get { return File.ReadAllText(Settings.FilePath); } }

        /// <summary>Writes a settings file of these lines and loads it as the game start does.</summary>
        protected static void UseSettings(params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Settings.FilePath));
            File.WriteAllText(Settings.FilePath, "SLOWMO_IMPACTS\n{\n" + string.Join("\n", lines) + "\n}\n");
            LoadAgain();
        }

        /// <summary>Settings.Load reads once a game; this is another game.</summary>
        protected static void LoadAgain()
        {
            typeof(Settings).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Settings.Load();
        }

        /// <summary>
        /// A flight scene with these settings, armed at once and past the welcome unless they say
        /// otherwise.
        /// </summary>
        protected void Fly(params string[] settings)
        {
            UseSettings(settings.Concat(new[] { "armDelaySeconds = 0", "welcomeShown = True" }).ToArray());
            if (!pluginsLoaded)
            {
                pluginsLoaded = true;
                Host.LoadPlugins(typeof(Settings).Assembly);
            }
            Host.LoadScene(GameScenes.FLIGHT);
            Input.mousePosition = Vector3.zero;
            Ground = new GameObject("ground") { layer = 15 };
            Ground.transform.position = new Vector3(0f, -5f, 0f);
            Ground.AddComponent<BoxCollider>().size = new Vector3(500f, 10f, 500f);
        }

        /// <summary>The active craft, its root this high over the ground and falling this fast.</summary>
        protected Vessel Drop(float height, float speed, params string[] parts)
        {
            return Host.SpawnVessel("craft", Planet, new Vector3(0f, height, 0f), new Vector3(0f, -speed, 0f),
                parts.Length > 0 ? parts : new[] { "probe", "tank" });
        }

        /// <summary>Raises a craft that has come to rest and sends it down again.</summary>
        protected static void Lift(Vessel vessel, float height, float speed)
        {
            foreach (var part in vessel.parts) { part.transform.position += Vector3.up * height; }
            vessel.CoM += Vector3.up * height;
            vessel.Landed = false;
            vessel.srf_velocity = new Vector3d(0, -speed, 0);
        }

        public void Dispose()
        {
            Host.LoadScene(GameScenes.SPACECENTER);
            Console.SetOut(console);
            Directory.Delete(root, true);
        }
    }
}
