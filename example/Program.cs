// The host's part only: the game root, the plug-in's add-ons, a flight scene with a craft falling
// onto flat ground, and the frames. The plug-in writes everything that follows to the log.
using System;
using UnityEngine;

KSPUtil.ApplicationRootPath = AppContext.BaseDirectory;
Host.LoadPlugins(typeof(SlowMoImpacts.Startup).Assembly);
Host.LoadScene(GameScenes.FLIGHT);

var planet = new CelestialBody { position = new Vector3d(0, -600000, 0) };
var ground = new GameObject("ground") { layer = 15 };
ground.transform.position = new Vector3(0f, -5f, 0f);
ground.AddComponent<BoxCollider>().size = new Vector3(500f, 10f, 500f);

Host.SpawnVessel("Example craft", planet, new Vector3(0f, 150f, 0f), new Vector3(0f, -30f, 0f), "probe", "tank", "engine");
Host.Run(25f);
Host.LoadScene(GameScenes.SPACECENTER);
