/*
 * Stand-in of the host program around the plug-in: it loads add-ons by their KSPAddon attribute,
 * loads scenes, puts craft into the flight scene and runs frames. A frame advances real and game
 * time, calls Start, FixedUpdate, Update and OnGUI on the live behaviours, and in each physics step
 * moves the unpacked vessels along their velocity, updates their flight data and sends
 * OnCollisionEnter when a part's box first touches a box of anything else. A vessel stops where it
 * touches, landed, or at sea level over an ocean body, splashed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

public static class Host
{
    /// <summary>Real seconds a frame, and game seconds a physics step.</summary>
    public const float FrameSeconds = 0.02f;
    public const float FixedSeconds = 0.02f;

    static readonly List<Assembly> plugins = new List<Assembly>();
    static readonly HashSet<Type> loadedOnce = new HashSet<Type>();
    static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
    static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
    static readonly HashSet<Tuple<Collider, Collider>> touching = new HashSet<Tuple<Collider, Collider>>();
    static readonly Dictionary<Tuple<Type, string>, MethodInfo> methods = new Dictionary<Tuple<Type, string>, MethodInfo>();
    static float fixedDue;
    static uint nextFlightID = 1;

    /// <summary>Takes the plug-in assemblies and starts their add-ons marked Instantly.</summary>
    public static void LoadPlugins(params Assembly[] assemblies)
    {
        plugins.AddRange(assemblies);
        StartAddons(KSPAddon.Startup.Instantly);
    }

    /// <summary>
    /// Ends the scene that is loaded, with every object in it, and loads the next: a new time
    /// warp, toolbar and message list, then the add-ons of that scene, then the toolbar reports
    /// ready.
    /// </summary>
    public static void LoadScene(GameScenes scene)
    {
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        if (ApplicationLauncher.Ready)
        {
            ApplicationLauncher.Ready = false;
            GameEvents.onGUIApplicationLauncherUnreadifying.Fire(scene);
        }
        foreach (var go in GameObject.All.ToArray()) { UnityEngine.Object.Destroy(go); }
        touching.Clear();
        FlightGlobals.ActiveVessel = null;
        FlightGlobals.VesselsLoaded.Clear();
        HighLogic.LoadedScene = scene;
        TimeWarp.fetch = scene == GameScenes.FLIGHT ? new TimeWarp() : null;
        Time.timeScale = 1f;
        ApplicationLauncher.Instance = new ApplicationLauncher();
        MessageSystem.Instance = new MessageSystem();
        if (scene == GameScenes.FLIGHT) { StartAddons(KSPAddon.Startup.Flight); }
        ApplicationLauncher.Ready = true;
        GameEvents.onGUIApplicationLauncherReady.Fire();
    }

    static void StartAddons(KSPAddon.Startup startup)
    {
        foreach (var type in plugins.SelectMany(a => a.GetTypes()))
        {
            var addon = type.GetCustomAttribute<KSPAddon>();
            if (addon == null || addon.startup != startup || !typeof(MonoBehaviour).IsAssignableFrom(type)) { continue; }
            if (addon.once && !loadedOnce.Add(type)) { continue; }
            var go = new GameObject(type.Name);
            typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(type).Invoke(go, null);
        }
    }

    /// <summary>
    /// Puts a craft of the named parts, stacked upwards 1 m apart from its root at position,
    /// into the flight scene as the active vessel, moving at velocity.
    /// </summary>
    public static Vessel SpawnVessel(string name, CelestialBody body, Vector3 position, Vector3 velocity, params string[] partNames)
    {
        var vessel = new Vessel { vesselName = name, mainBody = body, srf_velocity = velocity };
        for (var i = 0; i < partNames.Length; i++)
        {
            var go = new GameObject(partNames[i]) { layer = 0 };
            go.transform.position = position + Vector3.up * i;
            go.AddComponent<BoxCollider>();
            var part = go.AddComponent<Part>();
            part.rb = go.AddComponent<Rigidbody>();
            part.vessel = vessel;
            part.flightID = nextFlightID++;
            part.partInfo = new AvailablePart { name = partNames[i], title = partNames[i] };
            vessel.parts.Add(part);
        }
        vessel.rootPart = vessel.parts[0];
        vessel.CoM = position + Vector3.up * ((partNames.Length - 1) * 0.5f);
        vessel.vesselSize = new Vector3(1f, partNames.Length, 1f);
        UpdateFlightData(vessel);
        FlightGlobals.VesselsLoaded.Add(vessel);
        FlightGlobals.ActiveVessel = vessel;
        GameEvents.onVesselChange.Fire(vessel);
        GameEvents.onVesselGoOffRails.Fire(vessel);
        return vessel;
    }

    /// <summary>Runs frames for this many real seconds.</summary>
    public static void Run(float seconds)
    {
        for (var end = Time.realtimeSinceStartup + seconds; Time.realtimeSinceStartup < end;) { Frame(); }
    }

    public static void Frame()
    {
        Time.realtimeSinceStartup += FrameSeconds;
        var dt = FrameSeconds * Time.timeScale;
        Time.time += dt;
        foreach (var b in Live()) { if (started.Add(b)) { Call(b, "Start"); } }
        for (fixedDue += dt; fixedDue >= FixedSeconds; fixedDue -= FixedSeconds)
        {
            foreach (var b in Live()) { Call(b, "FixedUpdate"); }
            StepPhysics(FixedSeconds);
        }
        foreach (var b in Live()) { Call(b, "Update"); }
        GUI.Drawn.Clear();
        foreach (var b in Live()) { Call(b, "OnGUI"); }
    }

    internal static void Awake(MonoBehaviour behaviour)
    {
        behaviours.Add(behaviour);
        Call(behaviour, "Awake");
    }

    internal static void Destroyed(MonoBehaviour behaviour)
    {
        Call(behaviour, "OnDestroy");
        behaviours.Remove(behaviour);
        started.Remove(behaviour);
    }

    // A snapshot, so behaviours added or destroyed by a call are met on the next pass.
    static MonoBehaviour[] Live() { return behaviours.Where(b => b.enabled).ToArray(); }

    // The engine calls these methods whatever their access; an exception is logged, as there.
    static void Call(MonoBehaviour behaviour, string method, params object[] args)
    {
        if (!behaviours.Contains(behaviour)) { return; }
        var key = Tuple.Create(behaviour.GetType(), method);
        MethodInfo info;
        if (!methods.TryGetValue(key, out info))
        {
            info = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            methods[key] = info;
        }
        if (info == null) { return; }
        try { info.Invoke(behaviour, args); }
        catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
    }

    static void StepPhysics(float dt)
    {
        foreach (var vessel in FlightGlobals.VesselsLoaded.ToArray())
        {
            if (vessel.packed) { continue; }
            var move = ToV3(vessel.srf_velocity) * dt;
            foreach (var part in vessel.parts) { part.transform.position += move; }
            vessel.CoM += move;
            UpdateFlightData(vessel);
            if (vessel.mainBody != null && vessel.mainBody.ocean && vessel.altitude <= 0.0 && !vessel.Splashed)
            {
                vessel.Splashed = true;
                Stop(vessel);
            }
        }
        var colliders = Physics.Colliders(~0).ToArray();
        foreach (var own in colliders)
        {
            var vessel = VesselOf(own);
            if (vessel == null || vessel.packed) { continue; }
            foreach (var other in colliders)
            {
                if (other == own || VesselOf(other) == vessel) { continue; }
                var pair = Tuple.Create(own, other);
                if (!Overlap(own.bounds, other.bounds)) { touching.Remove(pair); continue; }
                // Two craft touch once, whichever of them is met first.
                if (touching.Contains(Tuple.Create(other, own)) || !touching.Add(pair)) { continue; }
                Touch(vessel, own, other);
            }
        }
    }

    static void Touch(Vessel vessel, Collider own, Collider other)
    {
        var otherVessel = VesselOf(other);
        var relative = ToV3(vessel.srf_velocity) - (otherVessel != null ? ToV3(otherVessel.srf_velocity) : Vector3.zero);
        var normal = Normal(own.bounds, other.bounds);
        Deliver(own, other, relative, normal);
        Deliver(other, own, -relative, -normal);
        vessel.Landed = true;
        Stop(vessel);
    }

    static void Stop(Vessel vessel)
    {
        vessel.srf_velocity = new Vector3d(0, 0, 0);
        UpdateFlightData(vessel);
    }

    static void Deliver(Collider self, Collider other, Vector3 relative, Vector3 normal)
    {
        var body = self.attachedRigidbody;
        var target = body != null ? body.gameObject : self.gameObject;
        var collision = new Collision
        {
            collider = other,
            relativeVelocity = relative,
            contacts = new[] { new ContactPoint { thisCollider = self, otherCollider = other, normal = normal } }
        };
        foreach (var b in target.Components.OfType<MonoBehaviour>().ToArray()) { Call(b, "OnCollisionEnter", collision); }
    }

    static Vessel VesselOf(Collider c)
    {
        var part = c.GetComponentInParent<Part>();
        return part != null ? part.vessel : null;
    }

    static bool Overlap(Bounds a, Bounds b)
    {
        return a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y
            && a.min.z <= b.max.z && a.max.z >= b.min.z;
    }

    // Along the axis of least overlap, pointing from the other box towards this one.
    static Vector3 Normal(Bounds self, Bounds other)
    {
        var depth = new[]
        {
            Math.Min(self.max.x, other.max.x) - Math.Max(self.min.x, other.min.x),
            Math.Min(self.max.y, other.max.y) - Math.Max(self.min.y, other.min.y),
            Math.Min(self.max.z, other.max.z) - Math.Max(self.min.z, other.min.z)
        };
        var axis = Array.IndexOf(depth, depth.Min());
        var apart = self.center - other.center;
        var sign = (axis == 0 ? apart.x : axis == 1 ? apart.y : apart.z) >= 0f ? 1f : -1f;
        return new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
    }

    // Altitude, height over the terrain, vertical speed and position on the body, from the centre
    // of mass and velocity.
    static void UpdateFlightData(Vessel vessel)
    {
        var body = vessel.mainBody;
        if (body == null) { return; }
        var fromCentre = vessel.CoM - ToV3(body.position);
        var up = fromCentre.normalized;
        vessel.latitude = Math.Asin(up.y) * 180.0 / Math.PI;
        vessel.longitude = Math.Atan2(up.z, up.x) * 180.0 / Math.PI;
        vessel.altitude = body.GetAltitude(vessel.CoM);
        vessel.radarAltitude = vessel.altitude - body.TerrainAltitude(vessel.latitude, vessel.longitude, false);
        vessel.heightFromTerrain = (float)vessel.radarAltitude;
        vessel.verticalSpeed = Vector3.Dot(ToV3(vessel.srf_velocity), up);
    }

    static Vector3 ToV3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
}
