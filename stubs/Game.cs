/*
 * Stand-in of the host game's API for this plug-in: add-on attribute, settings file nodes, events,
 * scenes, vessels, parts and their modules, bodies, time warp, input locks and screen messages.
 * Only the members the plug-in calls, plus the fields Host fills; it prints what a player would
 * see. Vessels are moved and their flight data computed by Host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public delegate void Callback();

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, Flight }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class KSPUtil
{
    public static string ApplicationRootPath = "";
}

public static class GameSettings
{
    public static bool SHOW_PWARP_WARNING = true;
}

/// <summary>
/// A node of the settings text format: "key = value" lines and named child nodes in braces;
/// "//" starts a comment. The root node of a file has no name and no braces.
/// </summary>
public class ConfigNode
{
    public string name = "";
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() { }
    public ConfigNode(string name) { this.name = name; }

    public ConfigNode AddNode(string nodeName)
    {
        var node = new ConfigNode(nodeName);
        nodes.Add(node);
        return node;
    }

    public void AddValue(string key, string value) { values.Add(new KeyValuePair<string, string>(key, value)); }

    public string GetValue(string key)
    {
        foreach (var v in values) { if (v.Key == key) { return v.Value; } }
        return null;
    }

    public ConfigNode GetNode(string nodeName)
    {
        foreach (var n in nodes) { if (n.name == nodeName) { return n; } }
        return null;
    }

    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path)) { return null; }
        var root = new ConfigNode();
        var open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = null;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw;
            var comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) { line = line.Substring(0, comment); }
            // "NAME {" and "}" may share a line with what comes before or after them.
            foreach (var piece in line.Replace("{", "\n{\n").Replace("}", "\n}\n").Split('\n'))
            {
                var text = piece.Trim();
                if (text.Length == 0) { continue; }
                if (text == "{")
                {
                    var node = open.Peek().AddNode(pending ?? "");
                    open.Push(node);
                    pending = null;
                }
                else if (text == "}")
                {
                    if (open.Count > 1) { open.Pop(); }
                }
                else
                {
                    var eq = text.IndexOf('=');
                    if (eq >= 0) { open.Peek().AddValue(text.Substring(0, eq).Trim(), text.Substring(eq + 1).Trim()); }
                    else { pending = text; }
                }
            }
        }
        return root;
    }

    public bool Save(string path)
    {
        var text = new StringBuilder();
        Write(text, "");
        File.WriteAllText(path, text.ToString());
        return true;
    }

    void Write(StringBuilder text, string indent)
    {
        foreach (var v in values) { text.Append(indent).Append(v.Key).Append(" = ").Append(v.Value).Append('\n'); }
        foreach (var n in nodes)
        {
            text.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n");
            n.Write(text, indent + "\t");
            text.Append(indent).Append("}\n");
        }
    }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);

    readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }

    public void Fire(T data)
    {
        foreach (var handler in handlers.ToArray()) { handler(data); }
    }
}

public class EventVoid
{
    public delegate void OnEvent();

    readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }

    public void Fire()
    {
        foreach (var handler in handlers.ToArray()) { handler(); }
    }
}

public class EventReport
{
    public Part origin;
}

public static class GameEvents
{
    public static readonly EventData<Vessel> onVesselGoOffRails = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselChange = new EventData<Vessel>();
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static readonly EventData<Part> onPartWillDie = new EventData<Part>();
    public static readonly EventData<EventReport> onJointBreak = new EventData<EventReport>();
    public static readonly EventVoid onTimeWarpRateChanged = new EventVoid();
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventData<GameScenes> onGUIApplicationLauncherUnreadifying = new EventData<GameScenes>();
}

public enum GameScenes { LOADING, SPACECENTER, FLIGHT }

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static GUISkin Skin = new GUISkin();
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel { get; set; }
    public static readonly List<Vessel> VesselsLoaded = new List<Vessel>();

    public static Part GetPartUpwardsCached(GameObject obj)
    {
        // No cache is kept here: every call walks up the parents to the nearest Part, where the
        // game caches the lookup.
        return obj != null ? obj.GetComponentInParent<Part>() : null;
    }
}

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }

    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
}

/// <summary>A round body: altitude is the distance from its centre less its radius.</summary>
public class CelestialBody
{
    public Vector3d position;
    /// <summary>
    /// Every body starts with this radius here, while in the game each body has its own.
    /// </summary>
    public double Radius = 600000.0;
    public bool ocean;
    // The terrain's height above sea level, the same everywhere.
    public double terrainHeight;

    public double GetAltitude(Vector3d worldPos) { return (worldPos - position).magnitude - Radius; }

    // Without allowNegative, terrain under the sea of an ocean body reads as sea level.
    public double TerrainAltitude(double latitude, double longitude, bool allowNegative)
    {
        return allowNegative || !ocean ? terrainHeight : Math.Max(0.0, terrainHeight);
    }
}

public class Vessel
{
    public string vesselName = "";
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public CelestialBody mainBody;
    public bool loaded = true;
    public bool packed;
    public bool isEVA;
    public bool Landed;
    public bool Splashed;
    public int IgnoreCollisionsFrames;
    public Vector3 CoM;
    public Vector3 vesselSize;
    public Vector3d srf_velocity;
    public double verticalSpeed;
    public double altitude;
    public double radarAltitude;
    public float heightFromTerrain;
    public double latitude;
    public double longitude;
}

public class AvailablePart
{
    public string name = "";
    public string title = "";
}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public AvailablePart partInfo;
    public uint flightID;
    public bool packed;
    /// <summary>
    /// Every part starts with these values here, while in the game crash tolerance and mass come
    /// from each part's configuration.
    /// </summary>
    public float crashTolerance = 9f;
    public float mass = 1f;
    public float resourceMass;
    public Rigidbody rb;
    public readonly List<PartModule> Modules = new List<PartModule>();

    /// <summary>
    /// This returns the resourceMass field as Host or the caller set it, while the game sums the
    /// mass of the resources the part holds.
    /// </summary>
    public float GetResourceMass() { return resourceMass; }

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (var m in Modules) { if (m is T t) { return t; } }
        return null;
    }

    public List<T> FindModulesImplementing<T>() where T : class
    {
        var found = new List<T>();
        foreach (var m in Modules) { if (m is T t) { found.Add(t); } }
        return found;
    }

    public T AddModule<T>() where T : PartModule
    {
        var module = gameObject.AddComponent<T>();
        module.part = this;
        Modules.Add(module);
        return module;
    }
}

public class PartModule : MonoBehaviour
{
    public Part part;
    public string moduleName;

    public PartModule() { moduleName = GetType().Name; }
}

public class ModuleDeployablePart : PartModule
{
    /// <summary>
    /// Only two of the game's deploy states are defined; the extending, extended and retracting
    /// states are absent.
    /// </summary>
    public enum DeployState { RETRACTED, BROKEN }

    public DeployState deployState;
    public bool hasPivot;
    public Transform panelBreakTransform;
    public bool isTracking;
    public float impactResistance;
    public float impactResistanceRetracted;
}

public class KerbalEVA : PartModule
{
    public bool splatEnabled;
    public float splatSpeed;
}

public class ModuleWheelBase : PartModule
{
}

public class ModuleWheelDamage : PartModule
{
    public float impactDamageVelocity;
    public bool isDamaged;
}

public class LaunchClamp : PartModule
{
}

public class TimeWarp
{
    public enum Modes { HIGH, LOW }

    public static TimeWarp fetch;

    public Modes Mode = Modes.HIGH;
    public int current_rate_index;
    public float tgt_rate = 1f;
    public float[] warpRates = { 1f, 5f, 10f, 50f, 100f, 1000f, 10000f, 100000f };
    public float[] physicsWarpRates = { 1f, 2f, 3f, 4f };
    // Whether entering physics warp shows the game's warning.
    private bool showPhyWarpWarning = GameSettings.SHOW_PWARP_WARNING;

    /// <summary>Selects a slot of the current mode's rates and runs the game at that rate.</summary>
    public static void SetRate(int rateIdx, bool instant, bool postScreenMessage)
    {
        var tw = fetch;
        if (tw == null) { return; }
        var rates = tw.Mode == Modes.LOW ? tw.physicsWarpRates : tw.warpRates;
        // The rate changes at once whatever instant says, and only the index is clamped to the
        // table. The game eases between rates unless instant is set, and it refuses warp rates
        // that are too high for the craft's altitude or situation.
        rateIdx = Math.Max(0, Math.Min(rateIdx, rates.Length - 1));
        tw.current_rate_index = rateIdx;
        tw.tgt_rate = rates[rateIdx];
        Time.timeScale = rates[rateIdx];
        if (tw.Mode == Modes.LOW && rateIdx > 0 && tw.showPhyWarpWarning)
        {
            ScreenMessages.PostScreenMessage("Physics warp can make craft unstable", 5f, ScreenMessageStyle.UPPER_LEFT);
        }
        if (postScreenMessage)
        {
            ScreenMessages.PostScreenMessage("Warp " + rates[rateIdx] + "x", 1f, ScreenMessageStyle.UPPER_LEFT);
        }
        GameEvents.onTimeWarpRateChanged.Fire();
    }
}

public enum ScreenMessageStyle { UPPER_LEFT }

public static class ScreenMessages
{
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        // This only prints the text: duration and style are ignored and nothing appears on screen,
        // while the game shows the message for the given number of seconds.
        Console.WriteLine("[SCREEN] " + message);
    }
}

// The stand-in has no camera controls, so this mask holds every control.
[Flags]
public enum ControlTypes : ulong
{
    ALLBUTCAMERAS = ulong.MaxValue
}

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();

    public static ControlTypes SetControlLock(ControlTypes controlTypes, string lockID)
    {
        lockStack[lockID] = controlTypes;
        return controlTypes;
    }

    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
}
