/*
 * Watches the active vessel in the flight scene and starts a slow-motion session through
 * WarpControl when a splash, a predicted impact, a collision, a deployable break, gear damage or a
 * lost part crosses its threshold. FixedUpdate drives the per-step checks, OnContact handles
 * collisions reported for a part, and the GameEvents handlers feed PartLost; every path meets in
 * Condition, which applies the re-arm bypass, logs the trigger and tries to start the session.
 * Update polls for a session's end and starts a re-arm wait, which UpdateRearm lifts once both the
 * end and the last danger are old enough. The rearmPending flag, the danger timestamps and the
 * open ImpactReport are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace SlowMoImpacts
{
    /// <summary>
    /// Unity creates one instance each time the flight scene loads, because the second argument is
    /// false.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class SlowMoController : MonoBehaviour
    {
        /// <summary>
        /// Set in Start and cleared in OnDestroy only while it still points here, so a newer
        /// controller's reference is not wiped by an older one being destroyed.
        /// </summary>
        internal static SlowMoController Instance;

        private LauncherButton button;
        private SettingsWindow window;
        /// <summary>
        /// Vessel whose per-vessel state ResetWatch last seeded; FixedUpdate compares it with the
        /// active vessel every physics step.
        /// </summary>
        private Vessel watched;

        /// <summary>
        /// Real time of the last watch reset; BasicArmed refuses to arm until
        /// Settings.ArmDelaySeconds have passed since then.
        /// </summary>
        private float offRailsSince;
        private float sceneStart;
        /// <summary>
        /// Set once a scene change is requested and never cleared in this instance; PartLost
        /// ignores every loss after that.
        /// </summary>
        private bool sceneEnding;
        /// <summary>
        /// Makes the "arm: armed" line appear once per watch reset or settings switch, not on every
        /// armed step.
        /// </summary>
        private bool armedLogged;
        /// <summary>
        /// Starts far in the past so UpdateRearm's danger condition is already met before any
        /// danger has been noted.
        /// </summary>
        private float lastConditionTime = -1000f;
        /// <summary>
        /// Example: if the last session started on an impact with Compared 10, a re-arm wait is
        /// bypassed only by an event whose Compared is at least 15.
        /// </summary>
        internal const float BypassLast = 1.5f; // last trigger speed needed to punch through a rearm wait
        /// <summary>
        /// True from a session end or a skipped start until UpdateRearm lifts it; meanwhile
        /// Condition drops events that fail the bypass test, and near misses only push
        /// lastConditionTime forward.
        /// </summary>
        private bool rearmPending;
        /// <summary>
        /// Real time BeginRearm last ran; the re-arm wait is counted from here.
        /// </summary>
        private float sessionEndTime = -1000f;
        /// <summary>
        /// Compared value of the event that started the last session; it stays 0 until a session
        /// starts, and the bypass test requires it above 0.
        /// </summary>
        private float lastTriggerSpeed;
        /// <summary>
        /// Set in Update from the end reason and cleared on a skipped start; while true a re-arm
        /// wait cannot be bypassed.
        /// </summary>
        private bool endedByPlayer;
        /// <summary>
        /// Uses Time.time, which follows the time scale, so during slow motion WatchSession's
        /// auto-end wait takes longer in real time.
        /// </summary>
        private float sessionDangerTime;
        /// <summary>
        /// Splash state of the previous physics step; a false-to-true change marks water entry.
        /// </summary>
        private bool prevSplashed;
        /// <summary>
        /// Vertical speed of the previous physics step, kept so the splash check can use the speed
        /// from just before touching water.
        /// </summary>
        private double prevVerticalSpeed;
        /// <summary>
        /// Real-time gate for SyncSensors; ResetWatch sets it to 0 so the next armed-path step adds
        /// sensors straight away.
        /// </summary>
        private float nextSensorSync;
        /// <summary>
        /// Key of the last threshold line logged, so LogThreshold only writes when vessel,
        /// threshold, weakest part or part count changes.
        /// </summary>
        private string thresholdLogged = "";
        /// <summary>
        /// Last warp line written; OnWarpChanged skips identical repeats.
        /// </summary>
        private string warpLogged = "";
        /// <summary>
        /// Guards the one-time refresh of the warning popup in Update.
        /// </summary>
        private bool warningRefreshed;
        /// <summary>
        /// Last EVA vessel whose kerbal line was logged, so each kerbal is reported once in a row.
        /// </summary>
        private Vessel evaLogged;

        /// <summary>
        /// Seconds of real time after scene start before the welcome message may appear.
        /// </summary>
        private const float WelcomeDelay = 6f;

        // Destructible gear modules of the watched vessel and their last damage state.
        private readonly List<PartModule> gearModules = new List<PartModule>();
        /// <summary>
        /// Index-aligned with gearModules: entry i holds the damage flag last seen for module i.
        /// </summary>
        private readonly List<bool> gearWasDamaged = new List<bool>();
        /// <summary>
        /// Together with gearPartCount this keys the gear cache; a change of vessel or part count
        /// rebuilds it.
        /// </summary>
        private Vessel gearVessel;
        /// <summary>
        /// Starts at -1 so the first PollGear call always builds the cache.
        /// </summary>
        private int gearPartCount = -1;
        /// <summary>
        /// Static reflection cache for the damage field, valid for the type held in gearFieldType.
        /// </summary>
        private static FieldInfo gearField;
        private static Type gearFieldType;
        /// <summary>
        /// Static, so the missing-field line is logged at most once however many scenes load.
        /// </summary>
        private static bool gearFieldMissingLogged;

        // Per-feature counts for the end-of-session catch report.
        private ImpactReport report;

        /// <summary>
        /// Resets the log and threshold caches, records the scene start, builds the window and
        /// toolbar button, then subscribes the GameEvents handlers that OnDestroy removes one for
        /// one; any exception is logged instead of escaping.
        /// </summary>
        private void Start()
        {
            try
            {
                Instance = this;
                Log.ResetScene();
                Thresholds.Clear();
                Log.Info("scene: flight start");
                sceneStart = Time.realtimeSinceStartup;
                // Arm delay first counts from scene load, until a go-off-rails or vessel change
                // restarts it.
                offRailsSince = sceneStart;
                // The window pulls its status text from DescribeStatus and reports its switches
                // back through OnWindowSwitch.
                window = new SettingsWindow(DescribeStatus, OnWindowSwitch);
                button = new LauncherButton(OnButtonLeftClick, OnButtonRightClick);
                button.Start();
                GameEvents.onVesselGoOffRails.Add(OnVesselGoOffRails);
                GameEvents.onVesselChange.Add(OnVesselChange);
                GameEvents.onGameSceneLoadRequested.Add(OnGameSceneLoadRequested);
                GameEvents.onPartWillDie.Add(OnPartWillDie);
                GameEvents.onJointBreak.Add(OnJointBreak);
                GameEvents.onTimeWarpRateChanged.Add(OnWarpChanged);
            }
            catch (Exception e)
            {
                Log.Error("SlowMoController.Start", e);
            }
        }

        /// <summary>
        /// Unsubscribes before tearing down so no event handler runs against a half-destroyed
        /// controller, then ends any session, disposes the UI, writes the timing figures and clears
        /// the threshold cache.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                GameEvents.onVesselGoOffRails.Remove(OnVesselGoOffRails);
                GameEvents.onVesselChange.Remove(OnVesselChange);
                GameEvents.onGameSceneLoadRequested.Remove(OnGameSceneLoadRequested);
                GameEvents.onPartWillDie.Remove(OnPartWillDie);
                GameEvents.onJointBreak.Remove(OnJointBreak);
                GameEvents.onTimeWarpRateChanged.Remove(OnWarpChanged);

                EndSession("destroy");
                if (window != null) { window.Destroy(); }
                if (button != null) { button.Destroy(); }
                LogPerf();
                Thresholds.Clear();
            }
            catch (Exception e)
            {
                Log.Error("SlowMoController.OnDestroy", e);
            }
            // Outside the try so the static reference is cleared even when cleanup throws.
            if (Instance == this) { Instance = null; }
        }

        // Scene change: restore the rates and close the session before the scene goes.
        private void OnGameSceneLoadRequested(GameScenes scene)
        {
            try
            {
                // Set before ending the session, so any part-loss events that follow are ignored
                // by PartLost.
                sceneEnding = true;
                EndSession("scene");
            }
            catch (Exception e)
            {
                Log.Error("SlowMoController.OnGameSceneLoadRequested", e);
            }
        }

        /// <summary>
        /// The warp is ended and the report told only when a session is running, but the report is
        /// closed in every case, so a report left open through a re-arm wait is finished too.
        /// </summary>
        private void EndSession(string reason)
        {
            if (WarpControl.InSession)
            {
                WarpControl.End(reason);
                if (report != null) { report.SessionEnded(reason); }
            }
            CloseReport(reason);
        }

        /// <summary>
        /// The field is cleared before Close runs, so a nested call that reaches CloseReport during
        /// Close finds null and returns instead of closing twice.
        /// </summary>
        private void CloseReport(string closed)
        {
            if (report == null) { return; }
            ImpactReport finished = report;
            report = null;
            finished.Close(closed);
        }

        /// <summary>
        /// Only the active vessel coming off rails restarts the watch and its arm delay; other
        /// vessels loading nearby change nothing.
        /// </summary>
        private void OnVesselGoOffRails(Vessel vessel)
        {
            try
            {
                if (vessel != null && vessel == FlightGlobals.ActiveVessel) { ResetWatch(vessel); }
            }
            catch (Exception e)
            {
                Log.Error("SlowMoController.OnVesselGoOffRails", e);
            }
        }

        /// <summary>
        /// Resets unconditionally, including when the new vessel is null.
        /// </summary>
        private void OnVesselChange(Vessel vessel)
        {
            try { ResetWatch(vessel); }
            catch (Exception e) { Log.Error("SlowMoController.OnVesselChange", e); }
        }

        /// <summary>
        /// Seeds the splash state and vertical speed from the vessel's present values, so a vessel
        /// already in water does not produce a splash on its first step, and restarts the arm
        /// delay.
        /// </summary>
        private void ResetWatch(Vessel vessel)
        {
            watched = vessel;
            offRailsSince = Time.realtimeSinceStartup;
            armedLogged = false;
            thresholdLogged = "";
            nextSensorSync = 0f;
            prevSplashed = vessel != null && vessel.Splashed;
            prevVerticalSpeed = vessel != null ? vessel.verticalSpeed : 0d;
        }

        /// <summary>
        /// CheckEnd gives an empty string while nothing has ended, or the reason a session just
        /// ended; every end starts a re-arm wait.
        /// </summary>
        private void Update()
        {
            try
            {
                string ended = WarpControl.CheckEnd();
                if (ended.Length > 0)
                {
                    if (report != null) { report.SessionEnded(ended); }
                    // A scene end closes the report now, because no re-arm will come to close it
                    // later.
                    if (ended == "scene") { CloseReport("scene"); }
                    // These reasons count as ended by the player, which blocks the re-arm bypass
                    // for the coming wait.
                    endedByPlayer = ended == "warp 1x" || ended == "rails" || ended == "set changed";
                    BeginRearm();
                }
                // Keeps the warning popup in step with the enabled flag every frame.
                WarpControl.UpdateWarningPopup(Settings.Enabled);

                // Once, a few seconds into the scene, the warning popup is shown afresh.
                if (!warningRefreshed && Time.realtimeSinceStartup - sceneStart > 5f)
                {
                    warningRefreshed = true;
                    WarpControl.ForgetWarningState();
                    WarpControl.UpdateWarningPopup(Settings.Enabled);
                }

                // WelcomeShown is set and saved by ShowWelcome, so this fires at most once while
                // that setting holds.
                if (!Settings.WelcomeShown && Time.realtimeSinceStartup - sceneStart > WelcomeDelay)
                {
                    ShowWelcome();
                }

                if (button != null)
                {
                    // The button reflects both the on/off flag and the trigger mode each frame, so
                    // changes from the window show at once.
                    button.SetState(Settings.Enabled, Settings.TriggerBeforeImpact);
                }
            }
            catch (Exception e)
            {
                Log.Error("SlowMoController.Update", e);
            }
        }

        /// <summary>
        /// Per physics step: advance the warp ramp, follow vessel switches, track splash state,
        /// then either watch the running session for auto-end or run the sensor, arming, splash and
        /// prediction checks that can start one.
        /// </summary>
        private void FixedUpdate()
        {
            try
            {
                // Runs first and before the enabled check, so a running ramp keeps moving even
                // when nothing else is checked.
                WarpControl.Ramp();

                Vessel vessel = FlightGlobals.ActiveVessel;
                // Catches vessel switches that no event reported, such as the active vessel
                // becoming null.
                if (vessel != watched) { ResetWatch(vessel); }
                if (vessel == null) { return; }

                // Out-of-session state is tracked for every vessel, so landing on a different
                // vessel during a session still yields a splash trigger afterwards.
                bool splashed = vessel.Splashed;
                double vspd = vessel.verticalSpeed;
                // Example: previous step not splashed, this step splashed, gives splashDown true
                // for exactly one step.
                bool splashDown = splashed && !prevSplashed;
                // Example: a previous vertical speed of -12 m/s gives a descent of 12; a vessel
                // that was rising gives a negative descent that never fires.
                double descent = -prevVerticalSpeed;
                prevSplashed = splashed;
                prevVerticalSpeed = vspd;

                // The splash state above is updated even when disabled, so turning the add-on on
                // mid-flight never compares against stale values.
                if (!Settings.Enabled) { return; }
                // Polled before the session branch so gear damage also counts while slow motion
                // runs.
                PollGear(vessel);

                // No new triggers start during a session; only the auto-end watch runs, and only
                // if enabled.
                if (WarpControl.InSession)
                {
                    if (Settings.AutoEnd) { WatchSession(vessel); }
                    return;
                }

                // Sensors and shape are kept current before the arming test, so they are ready the
                // step the vessel arms.
                SyncSensors(vessel);
                if (!vessel.packed) { ImpactPredictor.Shape.Step(vessel); }

                if (!BasicArmed(vessel)) { return; }
                // The re-arm wait can only finish on steps where the vessel is armed, so it does
                // not lapse while packed or in on-rails warp.
                UpdateRearm();

                CraftInfo own = Thresholds.Info(vessel);
                LogThreshold(vessel, own);

                // Splash: the descent speed of the frame before touching water.
                if (splashDown && Settings.WatchWater)
                {
                    // Local up points from the body's centre through the CoM.
                    Vector3 up = vessel.mainBody != null ? (vessel.CoM - ImpactPredictor.ToV3(vessel.mainBody.position)).normalized : Vector3.up;
                    string splashPartName;
                    // Tolerance of the part facing the body (the -up direction), with that part's
                    // name returned for the log.
                    float tol = ImpactPredictor.OwnTolerance(vessel, -up, own, out splashPartName);
                    float waterTrigger = Thresholds.Trigger(tol);
                    float splashSpeed = (float)descent;
                    // Example: a descent of 8 m/s against a water trigger of 6 m/s fires; 5 m/s
                    // does not.
                    if (splashSpeed >= waterTrigger)
                    {
                        ImpactEvent evt = ImpactEvent.None;
                        evt.Hit = true;
                        evt.Predicted = false;
                        evt.Source = "splash";
                        evt.Speed = splashSpeed;
                        evt.NormalSpeed = splashSpeed;
                        evt.Threshold = waterTrigger;
                        evt.BreakSpeed = tol;
                        evt.Side = "own";
                        evt.OwnPart = splashPartName;
                        evt.What = "water";
                        // Layer 4 is the same layer OnContact classes as water.
                        evt.Layer = 4;
                        evt.Category = "water";
                        Condition(evt, splashPartName, vessel);
                        // After a splash trigger the prediction below is skipped for this step.
                        return;
                    }
                    // During a re-arm wait, a splash at half the trigger or more (3 m/s or more
                    // for a 6 m/s trigger) counts as danger and extends the wait.
                    if (rearmPending && splashSpeed >= ImpactPredictor.NearFactor * waterTrigger)
                    {
                        NoteDanger();
                    }
                }

                if (Settings.TriggerBeforeImpact)
                {
                    // Stopwatch ticks around each prediction feed the average and maximum that
                    // LogPerf writes.
                    long t0 = Stopwatch.GetTimestamp();
                    ImpactEvent evt = ImpactPredictor.Predict(vessel, Settings.LookAheadSeconds, rearmPending);
                    long dt = Stopwatch.GetTimestamp() - t0;
                    predictTicks += dt;
                    predictCalls++;
                    if (dt > predictMaxTicks) { predictMaxTicks = dt; }
                    // During a re-arm wait a near ratio of 0.5 or more counts as danger even
                    // without a hit.
                    if (rearmPending && ImpactPredictor.NearRatio >= ImpactPredictor.NearFactor) { NoteDanger(); }
                    if (evt.Hit) { Condition(evt, evt.OwnPart, vessel); }
                }
            }
            catch (Exception e)
            {
                Log.Error("SlowMoController.FixedUpdate", e);
            }
        }

        /// <summary>
        /// Inside a session a contact only updates the report and the danger time; outside one it
        /// is filtered by vessel, arming, self-contact, clamps and category, then compared with
        /// crash and deployable break speeds before reaching Condition.
        /// </summary>
        internal void OnContact(Part part, Collision collision)
        {
            try
            {
                if (!Settings.Enabled || part == null || collision == null) { return; }
                // Collision.collider is the collider that was struck; the part found above it, if
                // any, becomes other.
                Collider own = collision.collider;
                if (own == null) { return; }
                Part other = FlightGlobals.GetPartUpwardsCached(own.gameObject);

                if (WarpControl.InSession)
                {
                    // Answers the ramp-end report: the sensors keep counting through the session.
                    if (report != null && report.Owns(part) && !report.Owns(other))
                    {
                        float dv = collision.relativeVelocity.magnitude;
                        report.Contact(dv, other != null ? ImpactPredictor.PartName(other) : own.gameObject.name);
                        // A contact of at least half the lowest floor keeps the session alive by
                        // refreshing sessionDangerTime.
                        if (dv >= ImpactPredictor.NearFactor * Thresholds.LowestFloor) { sessionDangerTime = Time.time; }
                    }
                    return;
                }
                // Outside a session the report may still be open during a re-arm wait and keeps
                // counting contacts.
                if (report != null && report.Owns(part) && !report.Owns(other))
                {
                    report.Contact(collision.relativeVelocity.magnitude,
                        other != null ? ImpactPredictor.PartName(other) : own.gameObject.name);
                }
                Vessel vessel = FlightGlobals.ActiveVessel;
                if (vessel == null || part.vessel != vessel || !BasicArmed(vessel)) { return; }
                // Contacts between parts of the same vessel are never triggers.
                if (other != null && other.vessel == vessel) { return; }
                // A launch clamp on either side skips the contact.
                if (IsClamp(part) || IsClamp(other)) { return; }

                int layer = own.gameObject.layer;
                // A part counts as kerbals or craft; with no part, layer 4 means water and
                // anything else ground.
                string category = other != null
                    ? (Thresholds.IsKerbal(other) ? "kerbals" : "craft")
                    : (layer == 4 ? "water" : "ground");
                if (!ImpactPredictor.Watched(category)) { return; }

                ContactPoint[] contacts = collision.contacts;
                // Without a contact point there is no normal to measure, so the contact is
                // dropped.
                if (contacts == null || contacts.Length == 0) { return; }

                float speed = collision.relativeVelocity.magnitude;
                // Cheap cut before the per-part threshold lookups.
                if (speed < ImpactPredictor.NearFactor * Thresholds.LowestFloor) { return; }

                Collider thisCollider = contacts[0].thisCollider;
                Collider otherCollider = contacts[0].otherCollider;
                if (otherCollider == null) { otherCollider = own; }

                // MaxValue marks a side that cannot break; wheel-piston colliders keep it.
                float ownBreak = float.MaxValue;
                // Wheel-piston contacts are left out of the break-speed check.
                if (thisCollider == null || !thisCollider.CompareTag(Thresholds.WheelTag))
                {
                    Rigidbody thisRb = own.attachedRigidbody;
                    ownBreak = Thresholds.BreakSpeed(Thresholds.PartTolerance(part), thisRb != null ? thisRb.mass : 0f);
                }
                float otherBreak = float.MaxValue;
                if (other != null && !otherCollider.CompareTag(Thresholds.WheelTag))
                {
                    Rigidbody otherRb = thisCollider != null ? thisCollider.attachedRigidbody : null;
                    float facingMass = otherRb != null ? otherRb.mass : Thresholds.BodyMass(part);
                    otherBreak = Thresholds.BreakSpeed(Thresholds.PartTolerance(other), facingMass);
                }
                // The weaker side decides, with ties going to own. Example: own 20, other 12 gives
                // side other and a trigger derived from 12.
                float minBreak = Mathf.Min(ownBreak, otherBreak);
                string source = "collision";
                string side = ownBreak <= otherBreak ? "own" : "other";
                float comparedTrigger = minBreak < float.MaxValue ? Thresholds.Trigger(minBreak) : float.MaxValue;
                // Below the crash trigger the contact gets a second chance against the deployable
                // break speeds.
                if (speed < comparedTrigger)
                {
                    // Deployables break at lower speeds than the part's crash tolerance.
                    float ownDeploy = Thresholds.DeployableBreak(part);
                    float otherDeploy = other != null ? Thresholds.DeployableBreak(other) : float.MaxValue;
                    float minDeploy = Mathf.Min(ownDeploy, otherDeploy);
                    float deployTrigger = minDeploy < float.MaxValue ? Thresholds.DeployableTrigger(minDeploy) : float.MaxValue;
                    if (speed < deployTrigger)
                    {
                        // Near miss: example crash trigger 10, deployable trigger 6 gives 6;
                        // during a re-arm wait a contact of 3 to under 6 m/s extends the wait.
                        float armTrigger = Mathf.Min(comparedTrigger, deployTrigger);
                        if (rearmPending && armTrigger < float.MaxValue && speed >= ImpactPredictor.NearFactor * armTrigger)
                        {
                            NoteDanger();
                        }
                        return;
                    }
                    source = "deployable";
                    side = ownDeploy <= otherDeploy ? "own" : "other";
                    comparedTrigger = deployTrigger;
                    minBreak = minDeploy;
                }

                // Only the component along the contact normal; Abs removes the sign of the
                // normal's direction.
                float normalSpeed = Mathf.Abs(Vector3.Dot(collision.relativeVelocity, contacts[0].normal));
                string otherName = other != null ? ImpactPredictor.PartName(other) : own.gameObject.name;
                ImpactEvent evt = ImpactEvent.None;
                evt.Hit = true;
                evt.Predicted = false;
                evt.Source = source;
                evt.Speed = speed;
                evt.NormalSpeed = normalSpeed;
                evt.Threshold = comparedTrigger;
                evt.BreakSpeed = minBreak;
                evt.Side = side;
                evt.OwnPart = ImpactPredictor.PartName(part);
                evt.What = otherName;
                evt.Layer = layer;
                evt.Category = category;
                Condition(evt, ImpactPredictor.PartName(part), vessel);
            }
            catch (Exception e)
            {
                Log.Error("SlowMoController.OnContact", e);
            }
        }

        /// <summary>
        /// Parts about to be destroyed count as cause "die".
        /// </summary>
        private void OnPartWillDie(Part part)
        {
            try { PartLost(part, "die"); }
            catch (Exception e) { Log.Error("SlowMoController.OnPartWillDie", e); }
        }

        private void OnJointBreak(EventReport data)
        {
            // The joint's origin part is taken as the lost part; a null report passes null and is
            // ignored.
            try { PartLost(data != null ? data.origin : null, "joint"); }
            catch (Exception e) { Log.Error("SlowMoController.OnJointBreak", e); }
        }

        // Destructible gear (ModuleWheelDamage) takes no collider damage; its damage flag is the only signal.
        private void PollGear(Vessel vessel)
        {
            // Runs when part loss is watched or a session is running, so the report still counts
            // gear damage with part-loss triggers off.
            if (!Settings.WatchPartLoss && !WarpControl.InSession) { return; }
            if (vessel.parts == null) { return; }
            // Rebuild step: records each module's current state without firing, so gear already
            // damaged at rebuild time never triggers, and no comparison happens on that step.
            if (vessel != gearVessel || vessel.parts.Count != gearPartCount)
            {
                gearVessel = vessel;
                gearPartCount = vessel.parts.Count;
                gearModules.Clear();
                gearWasDamaged.Clear();
                for (int i = 0; i < vessel.parts.Count; i++)
                {
                    Part part = vessel.parts[i];
                    if (part == null || part.Modules == null) { continue; }
                    for (int j = 0; j < part.Modules.Count; j++)
                    {
                        PartModule module = part.Modules[j];
                        if (module == null || module.moduleName != "ModuleWheelDamage") { continue; }
                        gearModules.Add(module);
                        gearWasDamaged.Add(GearDamaged(module));
                    }
                }
                return;
            }
            for (int i = 0; i < gearModules.Count; i++)
            {
                PartModule module = gearModules[i];
                if (module == null) { continue; }
                bool damaged = GearDamaged(module);
                // Only a change from intact to damaged fires; a repaired module resets its flag
                // and can fire again.
                if (damaged && !gearWasDamaged[i])
                {
                    gearWasDamaged[i] = true;
                    PartLost(module.part, "gear");
                }
                else if (!damaged)
                {
                    gearWasDamaged[i] = false;
                }
            }
        }

        /// <summary>
        /// The field lookup is cached per module type, and the type is stored even when the field
        /// is missing, so a missing field is looked up once and then always reads as undamaged.
        /// </summary>
        private static bool GearDamaged(PartModule module)
        {
            Type type = module.GetType();
            if (type != gearFieldType)
            {
                gearFieldType = type;
                gearField = type.GetField("isDamaged", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (gearField == null || gearField.FieldType != typeof(bool))
                {
                    if (!gearFieldMissingLogged)
                    {
                        gearFieldMissingLogged = true;
                        Log.Info("gear: field isDamaged not found in " + type.Name);
                    }
                }
            }
            if (gearField == null || gearField.FieldType != typeof(bool)) { return false; }
            return (bool)gearField.GetValue(module);
        }

        /// <summary>
        /// Counts the loss in the report by cause, where any cause other than "die" or "joint"
        /// counts as gear. During a session it only refreshes the danger time; otherwise it needs
        /// the active, armed vessel and either fires a part-loss trigger or, with part loss
        /// unwatched, just extends a re-arm wait.
        /// </summary>
        private void PartLost(Part part, string cause)
        {
            if (part == null || !Settings.Enabled || sceneEnding || !HighLogic.LoadedSceneIsFlight) { return; }
            if (report != null && report.Owns(part))
            {
                if (cause == "die") { report.PartsLost++; }
                else if (cause == "joint") { report.JointsBroken++; }
                else { report.GearDamaged++; }
            }

            if (WarpControl.InSession)
            {
                sessionDangerTime = Time.time;
                return;
            }
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null || part.vessel != vessel || !BasicArmed(vessel)) { return; }
            if (!Settings.WatchPartLoss)
            {
                if (rearmPending) { NoteDanger(); }
                return;
            }
            ImpactEvent evt = ImpactEvent.None;
            evt.Hit = true;
            evt.Predicted = false;
            evt.Source = "partloss";
            evt.Cause = cause;
            evt.Side = "own";
            evt.OwnPart = ImpactPredictor.PartName(part);
            evt.What = ImpactPredictor.PartTitle(part);
            evt.Category = "partloss";
            Condition(evt, evt.OwnPart, vessel);
        }

        /// <summary>
        /// Armed only in flight, unpacked, EVA allowed by settings, time not paused, past the arm
        /// delay, not settling, and not in on-rails warp; physics warp (LOW mode) keeps it armed.
        /// </summary>
        private bool BasicArmed(Vessel vessel)
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || vessel.packed) { return false; }
            if (vessel.isEVA && !Settings.WatchKerbals) { return false; }
            if (Time.timeScale <= 0f) { return false; }
            if (Time.realtimeSinceStartup - offRailsSince < Settings.ArmDelaySeconds) { return false; }
            if (SettlingFrames(vessel) > 0) { return false; }
            TimeWarp tw = TimeWarp.fetch;
            if (tw == null || (tw.Mode == TimeWarp.Modes.HIGH && tw.current_rate_index > 0)) { return false; }
            // The armed line is logged once per reset and not during a re-arm wait.
            if (!armedLogged && !rearmPending)
            {
                armedLogged = true;
                Log.Info("arm: armed vessel=" + vessel.vesselName + " mode=" + Settings.ModeText + " watch=" + Settings.WatchText);
            }
            return true;
        }

        // Frames the vessel still ignores collisions for, e.g. right after separation.
        private static int SettlingFrames(Vessel vessel)
        {
            return vessel.IgnoreCollisionsFrames;
        }

        /// <summary>
        /// A null part is never a clamp.
        /// </summary>
        private static bool IsClamp(Part part)
        {
            return part != null && part.FindModulesImplementing<LaunchClamp>().Count > 0;
        }

        /// <summary>
        /// Real-time stamp read by UpdateRearm, separate from the game-time sessionDangerTime used
        /// inside sessions.
        /// </summary>
        private void NoteDanger()
        {
            lastConditionTime = Time.realtimeSinceStartup;
        }

        // Common gate before any trigger fires: the re-arm bypass, the log line and the warp.
        private void Condition(ImpactEvent impact, string ownPart, Vessel vessel)
        {
            // Stamped first, so even an event rejected by the re-arm wait below still extends that
            // wait.
            NoteDanger();
            if (rearmPending)
            {
                // A load well above the last trigger speed punches through a rearm wait;
                // after a player end the wait is never bypassed.
                if (!(!endedByPlayer
                      && impact.Source != "partloss" && impact.Threshold > 0f && lastTriggerSpeed > 0f
                      && impact.Compared >= BypassLast * lastTriggerSpeed)) { return; }
                // A bypass needs no player end, an event other than part loss, a positive
                // threshold and last speed, and Compared at least BypassLast times the last
                // trigger.
                rearmPending = false;
                Log.Info("arm: rearm bypass speed=" + F1(impact.Compared) + " threshold=" + F1(impact.Threshold) + " last=" + F1(lastTriggerSpeed));
            }

            // Text flags for the log line only.
            string landed = vessel != null && (vessel.Landed || vessel.Splashed) ? "True" : "False";
            string eva = vessel != null && vessel.isEVA ? "True" : "False";
            if (impact.Source == "partloss")
            {
                float alt = vessel != null ? (float)vessel.radarAltitude : -1f;
                Log.Info("trigger: partloss cause=" + impact.Cause + " part=" + ownPart
                    + " threshold=none landed=" + landed + " eva=" + eva
                    + " title=" + impact.What + " alt=" + F1(alt));
            }
            else if (impact.Predicted)
            {
                Log.Info("trigger: predict source=" + impact.Source + " tti=" + F2(impact.Tti)
                    + " normalSpeed=" + F1(impact.NormalSpeed) + " speed=" + F1(impact.Speed) + " threshold=" + F1(impact.Threshold)
                    + " side=" + impact.Side + " landed=" + landed + " eva=" + eva
                    + " slope=" + F0(impact.Slope) + " normal=" + impact.NormalKind
                    + " hit=" + impact.What + " layer=" + impact.Layer
                    + " ownPart=" + impact.OwnPart + " radius=" + F1(impact.Radius)
                    + " watch=" + impact.Category);
            }
            else
            {
                Log.Info("trigger: contact source=" + impact.Source
                    + " speed=" + F1(impact.Speed) + " normalSpeed=" + F1(impact.NormalSpeed)
                    + " threshold=" + F1(impact.Threshold)
                    + " side=" + impact.Side  + " landed=" + landed + " eva=" + eva
                    + " part=" + ownPart + " other=" + impact.What
                    + " layer=" + impact.Layer + " watch=" + impact.Category);
            }

            int index;
            float rate;
            // An empty result means the session started; otherwise it is the reason it was
            // skipped.
            string skip = WarpControl.TryStart(out rate, out index);
            if (skip.Length > 0)
            {
                Log.Info("session: skipped reason=" + skip);
                // A skipped start still begins a re-arm wait, and one that can be bypassed.
                endedByPlayer = false;
                BeginRearm();
                return;
            }
            // Stored for the bypass test of the following re-arm wait.
            lastTriggerSpeed = impact.Compared;
            sessionDangerTime = Time.time;
            // The report stays open across sessions until re-arm, so sessions chained by bypasses
            // add to the same report.
            if (report == null)
            {
                report = new ImpactReport();
                report.Begin(vessel, impact);
            }
            else
            {
                report.Add(impact);
            }
            string what;
            if (impact.Source == "partloss") { what = "part lost (" + impact.What + ")"; }
            else if (impact.Predicted) { what = "impact predicted in " + F1(impact.Tti) + " s"; }
            else { what = "impact at " + F0(impact.Speed) + " m/s"; }
            ScreenMessages.PostScreenMessage("Slow-motion: " + what, 3f, ScreenMessageStyle.UPPER_LEFT);
        }

        /// <summary>
        /// Skipped while packed or easing out; otherwise each step predicts ahead, refreshes the
        /// danger time on a hit or near ratio of 0.5 or more, and once the ramp is done and
        /// AutoEndSeconds of game time pass without danger, eases out. Example: AutoEndSeconds 2
        /// and last danger at Time.time 100 eases at 102.
        /// </summary>
        private void WatchSession(Vessel vessel)
        {
            if (vessel.packed || WarpControl.Easing) { return; }
            ImpactPredictor.Shape.Step(vessel);
            long t0 = Stopwatch.GetTimestamp();
            ImpactEvent evt = ImpactPredictor.Predict(vessel, Settings.LookAheadSeconds, true);
            long dt = Stopwatch.GetTimestamp() - t0;
            predictTicks += dt;
            predictCalls++;
            if (dt > predictMaxTicks) { predictMaxTicks = dt; }
            if (evt.Hit || ImpactPredictor.NearRatio >= ImpactPredictor.NearFactor)
            {
                sessionDangerTime = Time.time;
            }
            if (!WarpControl.Ramping && Time.time - sessionDangerTime >= Settings.AutoEndSeconds)
            {
                WarpControl.StartEase();
            }
        }

        private void LogThreshold(Vessel vessel, CraftInfo own)
        {
            // A craft with no counted parts has no threshold to log.
            if (own.PartCount <= 0) { return; }
            float threshold = Thresholds.OwnOnly(own);
            string line = "threshold: vessel=" + vessel.vesselName
                + " threshold=" + F1(threshold) + " weakest=" + own.Weakest + " tolerance=" + F1(own.MinTolerance)
                + " heaviestPart=" + F3(own.HeaviestBody) + " mass=" + F3(own.Mass)
                + " parts=" + own.PartCount;
            // The key covers name, rounded threshold, weakest part and part count, so small float
            // changes below one decimal do not repeat the line.
            string key = vessel.vesselName + "|" + F1(threshold) + "|" + own.Weakest + "|" + own.PartCount;
            if (key != thresholdLogged)
            {
                thresholdLogged = key;
                Log.Info(line);
            }
            if (own.IsEva && evaLogged != vessel)
            {
                evaLogged = vessel;
                Log.Info("eva: kerbal=" + vessel.vesselName + " crashTolerance=" + F1(own.EvaCrashTolerance) + " splatSpeed=" + F1(own.EvaSplatSpeed)
                    + (own.EvaSplatEnabled ? "" : " (splat off)") + " mass=" + F3(own.Mass) + " threshold=" + F1(threshold));
            }
        }

        /// <summary>
        /// Starts the wait from now; its length depends on the trigger mode at the time UpdateRearm
        /// checks it.
        /// </summary>
        private void BeginRearm()
        {
            rearmPending = true;
            sessionEndTime = Time.realtimeSinceStartup;
            Log.Info("arm: rearm wait " + F1(RearmSeconds()) + " s");
        }

        /// <summary>
        /// Both the session end and the last danger must be at least one wait old. Example: wait 3
        /// s, end at 50, danger at 52 gives re-arm at 55. Re-arming also closes the report.
        /// </summary>
        private void UpdateRearm()
        {
            if (!rearmPending) { return; }
            float realtime = Time.realtimeSinceStartup;
            float wait = RearmSeconds();
            if (realtime - sessionEndTime >= wait && realtime - lastConditionTime >= wait)
            {
                rearmPending = false;
                Log.Info("arm: re-armed");
                CloseReport("rearm");
            }
        }

        private static float RearmSeconds()
        {
            return Settings.TriggerBeforeImpact ? Settings.RearmPredictSeconds : Settings.RearmContactSeconds;
        }

        // Adds a contact sensor to every part of the vessel that lacks one.
        private void SyncSensors(Vessel vessel)
        {
            float realtime = Time.realtimeSinceStartup;
            if (realtime < nextSensorSync) { return; }
            // Runs at most every half second of real time, so parts gained by docking are covered
            // within that interval.
            nextSensorSync = realtime + 0.5f;
            List<Part> parts = vessel.parts;
            if (parts == null) { return; }
            int added = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                Part part = parts[i];
                if (part == null || part.gameObject == null) { continue; }
                if (part.gameObject.GetComponent<ContactSensor>() == null)
                {
                    part.gameObject.AddComponent<ContactSensor>();
                    added++;
                }
            }
            if (added > 0)
            {
                Log.Info("sensors: vessel=" + vessel.vesselName + " added=" + added + " total=" + parts.Count);
            }
        }

        /// <summary>
        /// Marks and saves the welcome as shown before posting, with text matching the current
        /// on/off state and mode.
        /// </summary>
        private void ShowWelcome()
        {
            Settings.WelcomeShown = true;
            string description = Settings.Enabled
                ? "Slow-motion Impacts is ON (" + (Settings.TriggerBeforeImpact ? "before impact" : "at contact") + "). Its snail button in the toolbar: left click turns it off, right click opens the settings."
                : "Slow-motion Impacts is OFF. Its snail button in the toolbar: left click turns it on, right click opens the settings.";
            ScreenMessages.PostScreenMessage(description, 12f, ScreenMessageStyle.UPPER_LEFT);
            Log.Info("welcome: shown enabled=" + Settings.Enabled + " mode=" + Settings.ModeText);
            Settings.Save("welcome");
        }

        /// <summary>
        /// Logs warp changes only while enabled and outside a session, skipping lines identical to
        /// the last one.
        /// </summary>
        private void OnWarpChanged()
        {
            try
            {
                if (!Settings.Enabled || WarpControl.InSession) { return; }
                TimeWarp tw = TimeWarp.fetch;
                if (tw == null) { return; }
                int index = tw.current_rate_index;
                float[] rates = tw.Mode == TimeWarp.Modes.LOW ? tw.physicsWarpRates : tw.warpRates;
                // LOW mode reads the physics warp rates; an out-of-range index gives -1.
                float rate = rates != null && index >= 0 && index < rates.Length ? rates[index] : -1f;
                string line = "warp: index=" + index + " rate=" + Settings.FormatRate(rate) + " target=" + Settings.FormatRate(tw.tgt_rate)
                    + " mode=" + tw.Mode + " rates=" + WarpControl.RatesText(rates);
                if (line == warpLogged) { return; }
                warpLogged = line;
                Log.Info(line);
            }
            catch (Exception e)
            {
                Log.Error("SlowMoController.OnWarpChanged", e);
            }
        }

        /// <summary>
        /// Flips the enabled flag, saves it and applies the switch.
        /// </summary>
        private void OnButtonLeftClick()
        {
            try
            {
                Settings.Enabled = !Settings.Enabled;
                Settings.Save("enabled from button");
                SwitchChanged("button");
            }
            catch (Exception e)
            {
                Log.Error("SlowMoController.OnButtonLeftClick", e);
            }
        }

        private void OnButtonRightClick()
        {
            try { if (window != null) { window.Toggle(); } }
            catch (Exception e) { Log.Error("SlowMoController.OnButtonRightClick", e); }
        }

        /// <summary>
        /// "autoend", "watch" and "report" only log; any other switch name is handled as an on/off
        /// or mode change.
        /// </summary>
        private void OnWindowSwitch(string what)
        {
            if (what == "autoend")
            {
                Log.Info("autoend: " + Settings.TimingText);
                return;
            }
            if (what == "watch" || what == "report")
            {
                armedLogged = false;
                Log.Info("watch: " + Settings.WatchText + " report=" + Settings.ReportMessages);
                return;
            }
            SwitchChanged("window");
        }

        /// <summary>
        /// Turning off ends any session; turning on or changing mode outside a session closes the
        /// report. The re-arm wait is dropped either way, so the new state arms as soon as
        /// BasicArmed allows.
        /// </summary>
        private void SwitchChanged(string source)
        {
            if (!Settings.Enabled) { EndSession("disabled"); }
            else if (!WarpControl.InSession) { CloseReport("rearm"); }
            rearmPending = false;
            armedLogged = false;
            Log.Info("toggle: enabled=" + Settings.Enabled + " mode=" + Settings.ModeText + " source=" + source);
            ScreenMessages.PostScreenMessage(!Settings.Enabled ? "Slow-motion Impacts: OFF"
                : (Settings.TriggerBeforeImpact ? "Slow-motion Impacts: ON (before impact)" : "Slow-motion Impacts: ON (at contact)"), 3f, ScreenMessageStyle.UPPER_LEFT);
            WarpControl.UpdateWarningPopup(Settings.Enabled);
        }

        /// <summary>
        /// Checks in order: off, in session, re-arming, then the same packed, on-rails-warp and EVA
        /// conditions BasicArmed uses.
        /// </summary>
        private string DescribeStatus()
        {
            if (!Settings.Enabled) { return "Off"; }
            if (WarpControl.InSession) { return "In slow motion"; }
            if (rearmPending) { return "Re-arming"; }
            Vessel vessel = FlightGlobals.ActiveVessel;
            TimeWarp tw = TimeWarp.fetch;
            if (vessel == null || vessel.packed || (tw != null && tw.Mode == TimeWarp.Modes.HIGH && tw.current_rate_index > 0)) { return "Not watching"; }
            if (vessel.isEVA && !Settings.WatchKerbals) { return "Not watching (Kerbals off)"; }
            return Settings.TriggerBeforeImpact ? "On, before impact" : "On, at contact";
        }

        private void OnGUI()
        {
            try
            {
                if (window != null) { window.Draw(); }
                // The tooltip is hidden while the settings window is open.
                if (button != null && (window == null || !window.IsOpen)) { button.DrawTooltip(); }
            }
            catch (Exception e)
            {
                Log.Error("SlowMoController.OnGUI", e);
            }
        }

        // Per-run cost of the trigger machinery, written to the log when the scene ends.
        private long predictTicks;
        private long predictMaxTicks;
        private int predictCalls;

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. Example: at 10,000,000 ticks per second one
        /// tick is 0.0001 ms, so 50,000 ticks over 100 calls averages 0.05 ms. Only the shape
        /// counters are reset here.
        /// </summary>
        private void LogPerf()
        {
            double msPerTick = 1000.0 / Stopwatch.Frequency;
            if (predictCalls > 0)
            {
                double avg = predictTicks * msPerTick / predictCalls;
                double max = predictMaxTicks * msPerTick;
                Log.Info("perf: predict calls=" + predictCalls + " avgMs=" + Ms(avg) + " maxMs=" + Ms(max));
            }
            else
            {
                Log.Info("perf: predict calls=0");
            }
            CraftShape s = ImpactPredictor.Shape;
            if (s.BuildSteps > 0)
            {
                Log.Info("perf: shape steps=" + s.BuildSteps + " avgMs=" + Ms(s.BuildTicks * msPerTick / s.BuildSteps) + " maxMs=" + Ms(s.BuildMaxTicks * msPerTick) + " parts=" + s.Count);
                s.BuildSteps = 0;
                s.BuildTicks = 0;
                s.BuildMaxTicks = 0;
            }
        }

        // Invariant culture keeps locale decimal commas out of the log lines.
        private static string Ms(double v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }
        private static string F0(float v) { return v.ToString("0", CultureInfo.InvariantCulture); }
        private static string F1(float v) { return v.ToString("0.0", CultureInfo.InvariantCulture); }
        private static string F3(float v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }
        private static string F2(float v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }
    }
}
