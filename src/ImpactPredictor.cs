/*
 * Predict runs its checks one after another against a single best event. It replaces that event
 * only with a hit that comes sooner and is fast enough to reach its trigger threshold. Along the
 * way every check passes its compared speed and threshold to Near, which leaves the highest ratio
 * in NearRatio. Part and face lookups rely on Shape, which is measured only through its own Step
 * calls; until it is ready, OwnTolerance and SweepGeometry fall back on craft-wide values. The hit
 * buffer and the nearby-vessel arrays are static and reused on every call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SlowMoImpacts
{
    // Will this craft hit something at a speed that breaks it, and how soon?
    //
    //   ground  a sphere cast along the path. The surface's slope is read back
    //           from the hit collider, and the speed along its normal is
    //           compared with the trigger for the weakest part facing it.
    //   water   the vertical descent towards sea level over an ocean body.
    //   radar   the vertical descent towards the terrain below, where the
    //           sweep found no scenery and a down cast finds no ground.
    //   vessel  other loaded vessels, by closing speed and closest approach.
    //   part    a sphere cast against the nearest vessels' parts, judged by
    //           the speed along the contact normal; deployable parts have
    //           their own break speed.
    internal static class ImpactPredictor
    {
        /// <summary>
        /// Layers 0, 4, 15, 16, 17, 19 and 28 are swept. The ground pass then drops part colliders
        /// and layers 16 and 17, and RelativeSweep keeps only the other vessel's parts.
        /// </summary>
        internal const int SweepMask = 1 << 28
                                     | 1 << 19
                                     | 1 << 17
                                     | 1 << 16
                                     | 1 << 15
                                     | 1 << 4
                                     | 1 << 0;
        /// <summary>
        /// The same two layers that mark scenery on the sweep path; used only by the down ray in
        /// GroundBelow.
        /// </summary>
        internal const int GroundMask = (1 << 28) | (1 << 15);

        // Bounds of the sweep sphere's radius.
        private const float MinRadius = 0.5f;
        private const float MaxRadius = 10f;

        /// <summary>
        /// Highest compared-to-threshold ratio from the last Predict call, reset to 0 at its start;
        /// 1 or more means some check reached its threshold.
        /// </summary>
        internal static float NearRatio;
        /// <summary>
        /// Far in the past, so lift-off grace stays off until the vessel has touched down.
        /// </summary>
        private static float lastLandedTime = -1000f;

        /// <summary>
        /// At most 32 hits per cast are examined; RelativeSweep reuses this buffer after the path
        /// sweep is done with it.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[32];
        /// <summary>
        /// Parallel arrays kept sorted by ascending gap by AddNear; Predict clears each slot after
        /// sweeping it.
        /// </summary>
        private static readonly Vessel[] nearCraft = new Vessel[MaxRelativeSweeps];
        private static readonly float[] nearGap = new float[MaxRelativeSweeps];
        internal const int MaxRelativeSweeps = 8;

        private const float VesselRange = 2500f;
        private const float MinDescent = 0.1f;        // m/s down, in air

        internal static readonly CraftShape Shape = new CraftShape();
        internal const float NearFactor = 0.5f;

        // While touching the ground, or just after lifting off, only faces
        // steeper than this are counted as something to hit.
        internal const float LandedMinSlope = 45f;
        // How far past the swept hit point the face ray aims.
        private const float FaceAimAhead = 0.05f;

        // After leaving the ground a craft keeps the landed treatment for
        // LiftOffSeconds, while below LiftOffHeight and not descending
        // faster than the floor.
        private const float LiftOffSeconds = 3f;
        private const float LiftOffHeight = 10f;
        /// <summary>
        /// A different vessel resets lastLandedTime, so one craft's landing never grants grace to
        /// another.
        /// </summary>
        private static Vessel liftVessel;

        /// <summary>
        /// Returns the soonest impact within lookAhead seconds whose compared speed reaches its
        /// threshold, or ImpactEvent.None. rearmWait halves the speed floors and lets every hit of
        /// a sweep reach the per-hit checks.
        /// </summary>
        internal static ImpactEvent Predict(Vessel vessel, float lookAhead, bool rearmWait)
        {
            ImpactEvent best = ImpactEvent.None;
            NearRatio = 0f;
            if (vessel == null) return best;

            CraftInfo own = Thresholds.Info(vessel);

            float floor = Thresholds.Floor;
            // While waiting to re-arm, the speed floor is halved.
            float gate = rearmWait ? 0.5f : 1f;

            Vector3 com = vessel.CoM;
            Vector3 velocity = ToV3(vessel.srf_velocity);
            float speed = velocity.magnitude;
            CelestialBody body = vessel.mainBody;
            // Local up points from the body's centre through the CoM; without a body, world up is
            // used.
            Vector3 up = body != null ? (com - ToV3(body.position)).normalized : Vector3.up;
            bool touching = vessel.Landed || vessel.Splashed;
            if (vessel != liftVessel)
            {
                liftVessel = vessel;
                lastLandedTime = -1000f;
            }
            if (touching) lastLandedTime = Time.time;
            // Example: landed at t = 10, now t = 12, radar 6 m, vertical speed -1 m/s with a floor
            // of 3 means grace holds. At t = 13.5, or above 10 m, it ends.
            bool liftGrace = !touching
                && Time.time - lastLandedTime < LiftOffSeconds
                && vessel.radarAltitude < LiftOffHeight
                && vessel.verticalSpeed > -floor;

            bool landed = false;
            float sweptRadius = -1f;

            // Ground and water: one sphere sweep along the path.
            if ((Settings.WatchGround || Settings.WatchWater) && speed >= floor * gate && speed > 0.01f)
            {
                Vector3 d = velocity / speed;

                float excess;
                // The sphere's radius along d; excess is how far the craft reaches ahead of the
                // sphere; it is added to the cast length and later taken off each hit distance.
                float sphereRadius = SweepGeometry(vessel, d, out excess);
                sweptRadius = sphereRadius;

                float maxDistance = speed * lookAhead + excess;
                int count = Physics.SphereCastNonAlloc(
                    com, sphereRadius, d, hits, maxDistance, SweepMask,
                    QueryTriggerInteraction.Ignore);

                for (int i = 0; i < count; i++)
                {
                    RaycastHit hit = hits[i];
                    if (hit.collider == null || hit.distance <= 0f) continue;

                    GameObject obj = hit.collider.gameObject;
                    int layer = obj.layer;
                    // Scenery or terrain on the path: the radar estimate
                    // below is not needed.
                    if (layer == 15 || layer == 28) landed = true;
                    // Any collider belonging to a part, own or another vessel's, is left to the
                    // vessel checks; landed is already set by then for layers 15 and 28.
                    Part p = FlightGlobals.GetPartUpwardsCached(obj);
                    if (p != null) continue;
                    if (layer == 16 || layer == 17) continue;

                    string category = layer == 4 ? "water" : "ground";
                    // Over an ocean body, a non-water hit whose point lies below sea level counts
                    // as water while the craft is above sea level.
                    if (category == "ground" && body != null && body.ocean
                        && vessel.altitude > 0.0
                        && body.GetAltitude(new Vector3d(hit.point.x, hit.point.y, hit.point.z)) < 0.0)
                        category = "water";
                    if (!Watched(category)) continue;

                    // A hit past the look-ahead is ignored.
                    float tSweep = Mathf.Max(0f, hit.distance - excess) / speed;
                    if (tSweep > lookAhead) continue;
                    // Outside the re-arm wait, a hit no sooner than the current best is dropped
                    // before the face ray is cast; during the wait every hit still reaches Near.
                    if (!rearmWait && best.Hit && tSweep >= best.Tti) continue;

                    Vector3 faceNormal;
                    string faceKind = FaceNormal(hit, com, d, sphereRadius, out faceNormal);

                    // 0° is a level floor, 90° a vertical wall.
                    float slope = Vector3.Angle(faceNormal, up);
                    // A craft resting on the ground, or just lifted off,
                    // does not count the ground it stands on.
                    if (!(touching | liftGrace) || slope > LandedMinSlope)
                    {
                        // -faceNormal points into the surface, so this picks the weakest part at
                        // the craft's front on that side.
                        float thisTolerance = OwnTolerance(vessel, -faceNormal, own, out string thisPart);
                        float threshold = Thresholds.Trigger(thisTolerance);

                        // The speed arriving along the surface's normal.
                        float normalSpeed = -Vector3.Dot(velocity, faceNormal);
                        Near(normalSpeed, threshold);
                        if (normalSpeed < threshold) continue;

                        if (!best.Hit || tSweep < best.Tti)
                            best = Make("ground", tSweep,
                                        normalSpeed, normalSpeed, threshold,
                                        thisTolerance, "own", thisPart,
                                        slope, faceKind,
                                        obj.name, layer, sphereRadius, category);
                    }
                }
            }

            double vSpeed = vessel.verticalSpeed;
            // Descending faster than 0.1 m/s and neither landed nor splashed; this gates both the
            // water and the radar estimates.
            bool falling = vSpeed < -MinDescent && !vessel.Landed && !vessel.Splashed;
            // The sphere the path sweep used, or the craft's own size.
            float worstReach = sweptRadius > 0f ? sweptRadius : SweepRadius(vessel);

            if (Settings.WatchWater && falling
                && body != null && body.ocean && vessel.altitude > 0.0)
            {
                float descent = (float)(-vSpeed);
                string ownPart;
                float breakSpeed = OwnTolerance(vessel, -up, own, out ownPart);
                float threshold = Thresholds.Trigger(breakSpeed);

                // Sea level is altitude 0, and the craft's reach is taken off first. Example:
                // altitude 50 m, reach 2 m and descent 12 m/s give 48 / 12 = 4 s.
                float measured = Mathf.Max(0f, (float)vessel.altitude - worstReach);
                float tWater = measured / descent;
                if (tWater <= lookAhead)
                {
                    Near(descent, threshold);
                    if (descent >= threshold
                        && (!best.Hit || tWater < best.Tti))
                        best = Make("water", tWater, descent, descent, threshold,
                                    breakSpeed, "own", ownPart,
                                    0f, "none", "sea level", 4, -1f, "water");
                }
            }

            // Radar estimate, only where the path sweep met no scenery.
            if (Settings.WatchGround && falling && !landed
                && body != null)
            {
                float descent = (float)(-vSpeed);
                double radar = vessel.radarAltitude;
                if (radar > 0.0)
                {
                    // Same gated floor as the path sweep, applied to the descent rate alone.
                    if (descent >= floor * gate)
                    {
                        float tRadar = Mathf.Max(0f, (float)radar - worstReach) / descent;
                        // True over an ocean body where the terrain height at the vessel's
                        // latitude and longitude is below zero; the estimate is then skipped.
                        bool seaBelow = body.ocean
                            && body.TerrainAltitude(
                                vessel.latitude,
                                vessel.longitude,
                                true) < 0.0;
                        if (tRadar <= lookAhead && !seaBelow
                            && !GroundBelow(com, ToV3(body.position), (float)radar))
                        {
                            string ownPart;
                            float breakSpeed = OwnTolerance(vessel, -up, own, out ownPart);
                            float threshold = Thresholds.Trigger(breakSpeed);
                            Near(descent, threshold);
                            if (descent >= threshold
                                && (!best.Hit || tRadar < best.Tti))
                                best = Make("radar", tRadar, descent, descent, threshold,
                                            breakSpeed, "own", ownPart,
                                            -1f, "none", "terrain (estimate)",
                                            -1, -1f, "ground");
                        }
                    }
                }
            }

            // Other loaded vessels, Kerbals included, by closing speed and
            // closest approach. The nearest ones also get a part sweep.
            List<Vessel> loaded = FlightGlobals.VesselsLoaded;
            if (loaded != null && (Settings.WatchCraft || Settings.WatchKerbals))
            {
                int nearCount = 0;
                // Candidates for the part sweep are chosen against Thresholds.LowestFloor rather
                // than Floor, both scaled by gate.
                float nearFloor = Thresholds.LowestFloor * gate;
                float ourRadius = SweepRadius(vessel);
                for (int i = 0; i < loaded.Count; i++)
                {
                    Vessel other = loaded[i];
                    if (other == null || other == vessel
                        || !other.loaded || other.packed) continue;
                    string category = other.isEVA ? "kerbals" : "craft";
                    if (!Watched(category)) continue;
                    Vector3 toOther = other.CoM - com;
                    float dist2 = toOther.sqrMagnitude;
                    // Vessels whose CoM is over 2500 m away are skipped; comparing squares avoids
                    // a square root.
                    if (dist2 > VesselRange * VesselRange) continue;

                    Vector3 relative = velocity - ToV3(other.srf_velocity);
                    float closing = relative.magnitude;
                    if (closing >= nearFloor && closing > 0.01f)
                    {
                        // Example: centres 60 m apart with radii 5 and 3 leave a gap of 52 m.
                        // Closing at 20 m/s with a 3 s look-ahead covers 60 m, so the vessel is a
                        // candidate.
                        float gap = Mathf.Sqrt(dist2) - ourRadius - SweepRadius(other);
                        if (gap <= closing * lookAhead) AddNear(other, gap, ref nearCount);
                    }

                    // theirVelocity is the other vessel's velocity relative to ours, so its
                    // position relative to us at time t is toOther + theirVelocity * t.
                    Vector3 theirVelocity = -relative;
                    float theirSpeed2 = theirVelocity.sqrMagnitude;
                    // Relative speed is checked against the gated floor in squared form.
                    if (theirSpeed2 < floor * floor * gate * gate) continue;

                    // Time of closest approach. Example: toOther (100, 0, 0) and theirVelocity
                    // (-20, 0, 0) give 2000 / 400 = 5 s; a negative time means the vessels are
                    // separating.
                    float closestTime = -Vector3.Dot(toOther, theirVelocity) / theirSpeed2;
                    if (closestTime <= 0f || closestTime > lookAhead) continue;
                    float separation = ourRadius + SweepRadius(other);
                    // The miss distance at closest approach must be within the two sphere radii.
                    if ((toOther + theirVelocity * closestTime).magnitude > separation) continue;

                    // Closing speed along the present line between the two CoMs, not the full
                    // relative speed.
                    float lineSpeed = -Vector3.Dot(theirVelocity, toOther.normalized);
                    float thisTolerance = OwnTolerance(vessel, toOther.normalized, own, out string thisPart);
                    CraftInfo theirs = Thresholds.Info(other);
                    // Each side's break speed is taken against the other side's heaviest body.
                    float thisBreak = Thresholds.BreakSpeed(thisTolerance, theirs.HeaviestBody);
                    float theirBreak = Thresholds.BreakSpeed(theirs.MinTolerance, own.HeaviestBody);
                    // The side that gives way at the lower speed decides.
                    float breakSpeed = Mathf.Min(thisBreak, theirBreak);
                    float threshold = Thresholds.Trigger(breakSpeed);
                    Near(lineSpeed, threshold);
                    if (lineSpeed < threshold) continue;

                    // Contact comes before closest approach by the time needed to cover the
                    // separation. Example: closest approach at 5 s, separation 10 m and relative
                    // speed 20 m/s give 4.5 s.
                    float time = Mathf.Max(0f, closestTime - separation / Mathf.Sqrt(theirSpeed2));
                    if (best.Hit && time >= best.Tti) continue;

                    best = Make("vessel", time, lineSpeed, lineSpeed, threshold,
                                breakSpeed, thisBreak <= theirBreak ? "own" : "other",
                                thisPart, -1f, "none",
                                other.vesselName, -1, -1f,
                                other.isEVA ? "kerbals" : "craft");
                }

                // Part sweeps run only after the loop, nearest vessel first.
                for (int i = 0; i < nearCount; i++)
                {
                    RelativeSweep(vessel, own, nearCraft[i], com, velocity,
                                  lookAhead, floor, rearmWait, ref best);
                    // Cleared so the static array holds no vessel between calls.
                    nearCraft[i] = null;
                }
            }

            return best;
        }

        // One nearby vessel's parts, swept along the relative velocity.
        private static void RelativeSweep(Vessel vessel, CraftInfo own,
            Vessel other, Vector3 origin, Vector3 velocity,
            float lookAhead, float floor, bool rearmWait,
            ref ImpactEvent best)
        {
            // The sweep starts at our CoM and runs along our velocity relative to the other
            // vessel, with the sphere and excess sized for that direction.
            Vector3 relative = velocity - ToV3(other.srf_velocity);
            float closing = relative.magnitude;
            if (closing <= 0.01f) return;
            Vector3 d = relative / closing;

            float excess;
            float sphereRadius = SweepGeometry(vessel, d, out excess);
            float maxDistance = closing * lookAhead + excess;
            // Below the ungated floor only the deployable check runs; this test does not use the
            // re-arm gate.
            bool dormant = closing < floor;

            int count = Physics.SphereCastNonAlloc(
                origin, sphereRadius, d, hits, maxDistance, SweepMask,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null || hit.distance <= 0f) continue;

                GameObject obj = hit.collider.gameObject;
                Part p = FlightGlobals.GetPartUpwardsCached(obj);
                // Only colliders whose part belongs to the target vessel count here.
                if (p == null || p.vessel != other) continue;

                string category = Thresholds.IsKerbal(p) ? "kerbals" : "craft";
                if (!Watched(category)) continue;

                float tSweep = Mathf.Max(0f, hit.distance - excess) / closing;
                if (tSweep > lookAhead) continue;
                // As in the path sweep, outside the re-arm wait a hit no sooner than best is
                // dropped early.
                if (!rearmWait && best.Hit && tSweep >= best.Tti) continue;

                Vector3 faceNormal;
                string faceKind = FaceNormal(hit, origin, d, sphereRadius, out faceNormal);
                string ownPart;
                float thisTolerance = OwnTolerance(vessel, -faceNormal, own, out ownPart);
                Rigidbody hitBody = hit.collider.attachedRigidbody;
                float thisBreak = Thresholds.BreakSpeed(thisTolerance,
                                      hitBody != null ? hitBody.mass : 0f);
                float theirBreak = Thresholds.BreakSpeed(Thresholds.PartTolerance(p),
                                       own.HeaviestBody);
                float breakSpeed = Mathf.Min(thisBreak, theirBreak);
                // "own" when our part gives way first or both break at the same speed.
                string side = thisBreak <= theirBreak ? "own" : "other";
                float threshold = Thresholds.Trigger(breakSpeed);

                // Speed into the contact's own face, not the pair's closing
                // speed.
                float normalSpeed = -Vector3.Dot(relative, faceNormal);

                if (!dormant)
                {
                    Near(normalSpeed, threshold);
                    // A contact at or above threshold becomes a part event if it is sooner than
                    // best, and the deployable check is skipped for that hit either way.
                    if (normalSpeed >= threshold)
                    {
                        if (best.Hit && tSweep >= best.Tti) continue;
                        best = Make("part", tSweep,
                                    normalSpeed, normalSpeed, threshold,
                                    breakSpeed, side, ownPart,
                                    -1f, faceKind, PartName(p),
                                    obj.layer, sphereRadius, category);
                        continue;
                    }
                }

                // Deployable parts break at their own speed, judged by the
                // closing speed.
                float partBreak = Thresholds.DeployableBreak(p);
                // A break speed below float.MaxValue marks a part with its own break speed;
                // normalSpeed above 0 requires moving into its face.
                if (partBreak < float.MaxValue && normalSpeed > 0f)
                {
                    float partThreshold = Thresholds.DeployableTrigger(partBreak);
                    Near(closing, partThreshold);
                    // The closing speed, not normalSpeed, is compared here, and Make stores it as
                    // Speed, which ImpactEvent.Compared returns for deployable events.
                    if (closing >= partThreshold
                        && (!best.Hit || tSweep < best.Tti))
                        best = Make("deployable", tSweep, closing, normalSpeed,
                                    partThreshold, partBreak, "other",
                                    ownPart, -1f, faceKind, PartName(p),
                                    obj.layer, sphereRadius, category);
                }
            }
        }

        // Keeps the nearest vessels, sorted by gap, up to MaxRelativeSweeps.
        private static void AddNear(Vessel other, float gap, ref int nearCount)
        {
            // Insertion into the sorted arrays. Example: gaps 2, 5, 9 plus a new 4 shift 9 and 5
            // up one slot, giving 2, 4, 5, 9.
            int slot = nearCount;
            if (nearCount == MaxRelativeSweeps)
            {
                // When full, a gap no smaller than the largest kept one is dropped; otherwise the
                // last entry is overwritten and the new one sifts down.
                if (gap >= nearGap[MaxRelativeSweeps - 1]) return;
                slot = MaxRelativeSweeps - 1;
            }
            else
            {
                nearCount++;
            }

            while (slot > 0 && nearGap[slot - 1] > gap)
            {
                nearCraft[slot] = nearCraft[slot - 1];
                nearGap[slot] = nearGap[slot - 1];
                slot--;
            }
            nearCraft[slot] = other;
            nearGap[slot] = gap;
        }

        internal static bool Watched(string category)
        {
            switch (category)
            {
                case "ground": return Settings.WatchGround;
                case "water": return Settings.WatchWater;
                case "craft": return Settings.WatchCraft;
                case "kerbals": return Settings.WatchKerbals;
                case "partloss": return Settings.WatchPartLoss;
                // Any other category, including an empty one, is always watched.
                default: return true;
            }
        }

        // Records the highest ratio of compared speed to threshold this pass.
        private static void Near(float compared, float threshold)
        {
            // A threshold of 0 or less is ignored, avoiding a division by zero.
            if (threshold > 0f)
            {
                float ratio = compared / threshold;
                if (ratio > NearRatio) NearRatio = ratio;
            }
        }

        // The weakest part facing `towards`, or the craft's weakest overall
        // while the shape is not measured.
        internal static float OwnTolerance(Vessel vessel, Vector3 towards, CraftInfo own, out string ownPart)
        {
            float tolerance;
            // The band reaches Settings.ContactBand metres back from the front along towards.
            if (Shape.BandWeakest(vessel, towards, Settings.ContactBand, out tolerance, out ownPart))
                return tolerance;
            // If the shape is not ready or was measured for another vessel, the craft-wide weakest
            // part from CraftInfo is used.
            ownPart = own.Weakest;
            return own.MinTolerance;
        }

        // The sweep sphere's radius for a direction, and how far the craft
        // reaches ahead of that sphere.
        internal static float SweepGeometry(Vessel vessel, Vector3 dir, out float excess)
        {
            float halfWidth, front, radius;
            if (Shape.Profile(vessel, dir, out halfWidth, out front))
            {
                // The sphere radius is the craft's sideways half-width, clamped to 0.5–10 m.
                radius = Mathf.Clamp(halfWidth, MinRadius, MaxRadius);
            }
            else
            {
                radius = SweepRadius(vessel);
                // Without a shape the sphere alone is the craft, so excess comes out 0.
                front = radius;
            }

            float height = vessel.heightFromTerrain;
            if (height > 0f)
                radius = Mathf.Min(radius, Mathf.Max(MinRadius, height * 0.8f));

            excess = Mathf.Max(0f, front - radius);
            return radius;
        }

        // The hit surface's own normal, read back by a ray from the sphere's
        // centre at contact onto the hit collider alone. Falls back on the
        // sphere cast's normal.
        private static string FaceNormal(RaycastHit hit, Vector3 origin, Vector3 dir, float radius, out Vector3 normal)
        {
            // The sphere's centre at the moment of contact.
            Vector3 centre = origin + dir * hit.distance;
            RaycastHit face;
            // The first ray aims just past the hit point, the second at the hit point itself.
            // Collider.Raycast tests only the hit collider, so no other geometry can answer.
            if (RayTo(hit.collider, centre, hit.point + dir * FaceAimAhead, radius, out face))
            {
                normal = face.normal;
                return "face";
            }
            if (RayTo(hit.collider, centre, hit.point, radius, out face))
            {
                normal = face.normal;
                return "face";
            }
            // Neither ray met the collider, so the sphere cast's normal is used, marked "sphere"
            // instead of "face".
            normal = hit.normal;
            return "sphere";
        }

        private static bool RayTo(Collider collider, Vector3 from, Vector3 to, float radius, out RaycastHit face)
        {
            face = default(RaycastHit);
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // Points under 1 mm apart give no usable direction.
            if (length < 0.001f) return false;
            // The ray reaches radius + 0.5 m past the target point.
            return collider.Raycast(new Ray(from, delta / length), out face, length + radius + 0.5f);
        }

        // A sphere sized from the vessel's bounding size, limited by its
        // height above the terrain.
        internal static float SweepRadius(Vessel vessel)
        {
            Vector3 size = vessel.vesselSize;
            // Half the largest dimension of vesselSize, clamped to 0.5–10 m. Example: size (4, 12,
            // 4) gives 6 m.
            float radius = Mathf.Clamp(Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * 0.5f,
                                       MinRadius, MaxRadius);
            float height = vessel.heightFromTerrain;
            // Same height cap as in SweepGeometry.
            if (height > 0f)
                radius = Mathf.Min(radius, Mathf.Max(MinRadius, height * 0.8f));
            return radius;
        }

        // Whether a ray towards the body's centre finds ground within the
        // radar altitude plus a margin.
        private static bool GroundBelow(Vector3 origin, Vector3 bodyCentre, float radar)
        {
            Vector3 down = (bodyCentre - origin).normalized;
            RaycastHit hit;
            // Returns true on any hit within radar + 200 m; the hit itself is not used.
            return Physics.Raycast(origin, down, out hit, radar + 200f, GroundMask,
                                   QueryTriggerInteraction.Ignore);
        }

        private static ImpactEvent Make(string source, float tti, float speed, float normalSpeed,
            float threshold, float breakSpeed, string side, string ownPart, float slope,
            string kind, string what, int layer, float radius, string category)
        {
            // Every predicted event comes through here, so Hit and Predicted are always true, and
            // null ownPart or what become empty strings.
            return new ImpactEvent
            {
                Hit = true,
                Predicted = true,
                Source = source,
                Tti = tti,
                Speed = speed,
                NormalSpeed = normalSpeed,
                Threshold = threshold,
                BreakSpeed = breakSpeed,
                Side = side,
                OwnPart = ownPart ?? "",
                Slope = slope,
                NormalKind = kind,
                What = what ?? "",
                Layer = layer,
                Radius = radius,
                Category = category,
                Cause = ""
            };
        }

        internal static string PartName(Part part)
        {
            // Prefers the part's config name and falls back on the GameObject name.
            if (part == null) return "";
            if (part.partInfo != null && !string.IsNullOrEmpty(part.partInfo.name))
                return part.partInfo.name;
            return part.name;
        }

        internal static string PartTitle(Part part)
        {
            if (part == null) return "";
            // The display title when set, else the same result as PartName.
            if (part.partInfo != null && !string.IsNullOrEmpty(part.partInfo.title))
                return part.partInfo.title;
            return PartName(part);
        }

        internal static Vector3 ToV3(Vector3d v)
        {
            // Double precision is narrowed to float, so large coordinates lose precision.
            return new Vector3((float)v.x, (float)v.y, (float)v.z);
        }
    }
}
