/*
 * Derives breaking speeds for each craft and the slow-motion trigger speeds built from them. Info
 * returns a cached CraftInfo for a vessel and rebuilds it through Fill when the part count changes
 * or two real seconds have passed. Fill walks every part, taking the lowest PartTolerance (crash
 * tolerance, lowered by a kerbal's splat speed and a wheel's impact-damage speed) and the heaviest
 * rigidbody. Trigger and DeployableTrigger scale a break speed by Factor and clamp it to a floor
 * from Settings. The cache and the wheel-field reflection lookup are static state shared by every
 * caller.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SlowMoImpacts
{
    /// <summary>
    /// Cached per-craft breaking data. "Weakest" is the LOWEST speed anywhere on the vessel that
    /// something can break, combining structural crash tolerance with a kerbal's splat speed and a
    /// wheel's impact-damage speed. Refreshed when the part count changes, or every
    /// couple of seconds as a backstop.
    /// </summary>
    internal sealed class CraftInfo
    {
        /// <summary>
        /// Lowest breaking speed over all parts, taken from PartTolerance; it is 0 when no part
        /// reports a finite one.
        /// </summary>
        internal float MinTolerance;
        /// <summary>
        /// Largest single rigidbody mass on the craft, or the total Mass when no part has a body
        /// with positive mass.
        /// </summary>
        internal float HeaviestBody;
        /// <summary>
        /// Sum of dry mass plus resource mass over every non-null part.
        /// </summary>
        internal float Mass;
        internal bool IsEva;
        /// <summary>
        /// These three come from the last part in the list that carries a KerbalEVA module, and
        /// they keep their old values after a refresh that finds none.
        /// </summary>
        internal float EvaCrashTolerance;
        internal float EvaSplatSpeed;
        internal bool EvaSplatEnabled;
        internal string Weakest = "";
        /// <summary>
        /// The -1 count and the very old Refreshed time force a Fill on the first Info call for a
        /// vessel.
        /// </summary>
        internal int PartCount = -1;
        internal float Refreshed = -1000f;
    }

    /// <summary>
    /// Break and trigger speeds. The trigger is taken a little below the break speed and
    /// clamped to the configured floor.
    /// </summary>
    internal static class Thresholds
    {
        /// <summary>
        /// Triggers sit at 80% of a break speed: a break speed of 50 gives 40, unless the floor is
        /// higher.
        /// </summary>
        internal const float Factor = 0.8f;

        /// <summary>Name of a landing gear's wheel collider.</summary>
        internal const string WheelTag = "Wheel_Piston_Collider";

        /// <summary>
        /// Sentinel for 'cannot break'; Fill and the tolerance helpers compare against this value.
        /// </summary>
        internal const float NoBreak = float.MaxValue;
        private const float RefreshSeconds = 2f;

        // Cached reflection lookup for landing gear impact speed.
        private static System.Type gearType;
        /// <summary>
        /// Cached for the single most recently seen module type; a module of another type replaces
        /// the cached lookup.
        /// </summary>
        private static FieldInfo gearVelocityField;

        internal static void Clear()
        {
            cache.Clear();
        }

        /// <summary>The lowest meaningful trigger speed. A trigger must never drop below the active normal floor.</summary>
        internal static float Floor
        {
            get { return Settings.MinNormalSpeed; }
        }

        /// <summary>
        /// Example: a break speed of 10 gives 8, but a floor of 12 lifts the trigger to 12.
        /// </summary>
        internal static float Trigger(float breakSpeed)
        {
            return Mathf.Max(Floor, Factor * breakSpeed);
        }

        /// <summary>
        /// The impact speed that breaks a part of the given tolerance against the other body:
        /// the tolerance, raised by dividing it by the other body's mass when that is positive.
        /// </summary>
        internal static float BreakSpeed(float tolerance, float otherBody)
        {
            // Dividing by a mass below 1 raises the speed, and the Max keeps the raw tolerance
            // otherwise: tolerance 20 gives 40 against a body of 0.5 and stays 20 against a body
            // of 4.
            if (otherBody > 0f)
            {
                return Mathf.Max(tolerance, tolerance / otherBody);
            }
            return tolerance;
        }

        /// <summary>
        /// The lowest impact speed that breaks this deployable part: its impactResistance, or
        /// impactResistanceRetracted for a retracted tracking part. Returns float.MaxValue when the
        /// part can never break this way: missing, packed, not deployable, already Broken, or
        /// without both a pivot and a panel break transform.
        /// </summary>
        internal static float DeployableBreak(Part part)
        {
            if (part == null || part.packed)
            {
                return NoBreak;
            }

            var d = part.FindModuleImplementing<ModuleDeployablePart>();
            if (d == null || d.deployState == ModuleDeployablePart.DeployState.BROKEN)
            {
                return NoBreak;
            }

            // A part needs a pivot or a panel break transform to count as breakable here.
            if (!d.hasPivot && d.panelBreakTransform == null)
            {
                return NoBreak;
            }

            // Only tracking parts that are retracted use the retracted resistance; every other
            // state uses impactResistance.
            if (d.isTracking && d.deployState == ModuleDeployablePart.DeployState.RETRACTED)
            {
                return d.impactResistanceRetracted;
            }

            return d.impactResistance;
        }

        /// <summary>
        /// Same 0.8 scaling as Trigger but against the deployable floor, so 30 gives 24 unless
        /// MinDeployableSpeed is higher.
        /// </summary>
        internal static float DeployableTrigger(float breakSpeed)
        {
            return Mathf.Max(Settings.MinDeployableSpeed, Factor * breakSpeed);
        }

        /// <summary>The lower of the normal and deployable floors: the lowest meaningful trigger speed either threshold can produce.</summary>
        internal static float LowestFloor
        {
            get { return Mathf.Min(Floor, Settings.MinDeployableSpeed); }
        }

        // Cheap per-event gate: the impacting vessel's own weakest part, never another vessel.
        internal static float OwnOnly(CraftInfo own)
        {
            // Reads only MinTolerance, so HeaviestBody and any other vessel play no part in this
            // gate.
            return Trigger(own.MinTolerance);
        }

        /// <summary>A part's lowest breaking speed for its craft alone: structural crash tolerance, lowered by a kerbal's splat speed and by a wheel's impact-damage speed. Never lowered by anything on another craft.</summary>
        internal static float PartTolerance(Part part)
        {
            if (part == null)
            {
                return NoBreak;
            }
            float t = part.crashTolerance;
            KerbalEVA eva = part.FindModuleImplementing<KerbalEVA>();
            // A splat speed lowers t only when splatting is on and the speed is positive and below
            // the crash tolerance.
            if (eva != null && eva.splatEnabled && eva.splatSpeed > 0f && eva.splatSpeed < t)
            {
                t = eva.splatSpeed;
            }
            // A 0 from GearImpactVelocity means no value was found, so the positive check keeps it
            // from setting the tolerance to 0.
            float gear = GearImpactVelocity(part);
            if (gear > 0f && gear < t)
            {
                t = gear;
            }
            return t;
        }

        /// <summary>
        /// The impactDamageVelocity of the part's ModuleWheelDamage module, looked up by name and
        /// read through reflection, cached per type. Returns 0 when the part has no such module or
        /// the field is missing or not a float.
        /// </summary>
        internal static float GearImpactVelocity(Part part)
        {
            if (part.Modules == null)
            {
                return 0f;
            }
            for (int i = 0; i < part.Modules.Count; i++)
            {
                PartModule pm = part.Modules[i];
                // The module is matched by its name string, so its field is then found by
                // reflection on whatever runtime type it has.
                if (pm == null || pm.moduleName != "ModuleWheelDamage")
                {
                    continue;
                }
                System.Type type = pm.GetType();
                // Reflection runs only when the module type differs from the last one seen; a
                // non-float field is cached as null, so later calls with that type return 0
                // without looking the field up again.
                if (type != gearType)
                {
                    gearType = type;
                    gearVelocityField = type.GetField("impactDamageVelocity", BindingFlags.Public | BindingFlags.Instance);
                    if (gearVelocityField != null && gearVelocityField.FieldType != typeof(float))
                    {
                        gearVelocityField = null;
                    }
                }
                if (gearVelocityField == null)
                {
                    return 0f;
                }
                // Only the first ModuleWheelDamage module on the part is read.
                return (float)gearVelocityField.GetValue(pm);
            }
            return 0f;
        }

        /// <summary>Rigidbody mass of a part's own body, or 0 without one.</summary>
        internal static float BodyMass(Part part)
        {
            if (part == null || part.rb == null)
            {
                return 0f;
            }
            return part.rb.mass;
        }

        internal static bool IsWheel(Part part)
        {
            return part != null && part.FindModuleImplementing<ModuleWheelBase>() != null;
        }

        /// <summary>True when the part carries a KerbalEVA module, marking it as a kerbal on EVA.</summary>
        internal static bool IsKerbal(Part part)
        {
            return part != null && part.FindModuleImplementing<KerbalEVA>() != null;
        }

        /// <summary>Weakest-part data for one craft, cached and refreshed on change.</summary>
        internal static CraftInfo Info(Vessel vessel)
        {
            CraftInfo info;
            if (!cache.TryGetValue(vessel, out info))
            {
                // Past 64 cached vessels the whole cache is emptied rather than trimmed, so every
                // other craft refills on its next Info call.
                if (cache.Count > 64)
                {
                    cache.Clear();
                }
                info = new CraftInfo();
                cache[vessel] = info;
            }

            List<Part> parts = vessel.parts;
            int count = parts == null ? 0 : parts.Count;
            float now = Time.realtimeSinceStartup;
            // Refreshes when the part count differs or more than RefreshSeconds of real time have
            // passed; realtimeSinceStartup is not scaled by the game's time scale, so the backstop
            // still fires while the game is slowed.
            if (count != info.PartCount || now - info.Refreshed > RefreshSeconds)
            {
                Fill(vessel, info, count, now);
            }
            return info;
        }

        /// <summary>
        /// Keyed by Vessel reference; entries stay until Clear runs or the size cap empties the
        /// dictionary.
        /// </summary>
        private static readonly Dictionary<Vessel, CraftInfo> cache = new Dictionary<Vessel, CraftInfo>();

        private static void Fill(Vessel vessel, CraftInfo info, int count, float now)
        {
            info.PartCount = count;
            info.Refreshed = now;

            float min = NoBreak;
            string weakest = "";
            float body = NoBreak;
            string bodyWeakest = "";
            float heaviest = 0f;
            float mass = 0f;
            bool isEva = false;
            List<Part> parts = vessel.parts;
            for (int i = 0; i < count; i++)
            {
                Part p = parts[i];
                if (p == null)
                {
                    continue;
                }
                // Mass counts every non-null part, whether or not it has a rigidbody.
                mass += p.mass + p.GetResourceMass();
                float bodyMass = BodyMass(p);
                // Parts without a rigidbody give 0 and never count as the heaviest body.
                if (bodyMass > heaviest)
                {
                    heaviest = bodyMass;
                }
                float tol = PartTolerance(p);
                if (tol < body)
                {
                    body = tol;
                    bodyWeakest = ImpactPredictor.PartName(p);
                }
                KerbalEVA eva = p.FindModuleImplementing<KerbalEVA>();
                if (eva != null)
                {
                    isEva = true;
                    // Each kerbal part overwrites these, so with several kerbals the last one in
                    // the list wins.
                    info.EvaCrashTolerance = p.crashTolerance;
                    info.EvaSplatSpeed = eva.splatSpeed;
                    info.EvaSplatEnabled = eva.splatEnabled;
                }
                if (tol < min)
                {
                    min = tol;
                    weakest = ImpactPredictor.PartName(p);
                }
            }
            // A min still at NoBreak means no part reported a finite tolerance. The body value is
            // tried next, and if it is also NoBreak the craft stores 0 rather than float.MaxValue,
            // as for a vessel with no parts.
            if (min >= NoBreak)
            {
                min = body;
                weakest = bodyWeakest;
            }
            if (min >= NoBreak)
            {
                min = 0f;
            }
            // With no rigidbody mass at all, the whole craft's mass stands in for the heaviest
            // body.
            if (heaviest <= 0f)
            {
                heaviest = mass;
            }

            info.MinTolerance = min;
            info.Weakest = weakest;
            info.HeaviestBody = heaviest;
            info.Mass = mass;
            info.IsEva = isEva;
        }
    }
}
