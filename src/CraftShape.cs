/*
 * Measures each part of one vessel as a box in the root part's frame and answers two directional
 * queries from those boxes: which weakest part lies near the craft's front, and how wide and how
 * far ahead the craft extends. Step must be called repeatedly. It starts a pass on any change or
 * when the refresh time is up, and measures a slice of parts into the b-prefixed arrays. Those
 * arrays are swapped in only when the pass completes, so queries always read a finished
 * measurement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace SlowMoImpacts
{
    // The live craft's own shape, measured at its real part colliders.
    //
    // The measurement is stepped: at most PartsPerStep parts per call, so a
    // large craft is spread over several frames. It is refreshed every
    // RefreshSeconds. Until a measurement is complete, Ready stays false and
    // neither query answers.
    internal sealed class CraftShape
    {
        internal const int PartsPerStep = 16;
        private const float RefreshSeconds = 5f;

        private Vessel vessel;
        private Part root;
        /// <summary>
        /// -1 never equals a real part count, so the first Step always starts a pass.
        /// </summary>
        private int partCount = -1;
        private int count;
        /// <summary>
        /// Parallel arrays indexed by position in the vessel's part list: box centre and
        /// half-extents in the root frame, break tolerance and name.
        /// </summary>
        private Vector3[] centre   = new Vector3[0];
        private Vector3[] half     = new Vector3[0];
        private float[]   tolerance = new float[0];
        private string[]  names    = new string[0];
        private float     builtAt  = -1000f;
        private bool      ready;

        // The measurement in progress.
        private Part[] buildParts;
        private int    buildCursor;
        private Vector3[] bCentre;
        private Vector3[] bHalf;
        private float[]   bTolerance;
        private string[]  bNames;
        private Part      buildRoot;
        private bool      building;

        internal bool Ready { get { return ready; } }
        internal int  Count { get { return count; } }

        /// <summary>
        /// Stopwatch ticks summed over all Steps, the largest single Step, and the number of Steps;
        /// nothing here resets them.
        /// </summary>
        internal long BuildTicks;
        internal long BuildMaxTicks;
        internal int  BuildSteps;

        // One step's worth. Any change of vessel, root part or part count
        // restarts the measurement from part zero. The arrays keep the old
        // values until the new pass is complete.
        internal void Step(Vessel v)
        {
            if (v == null || v.parts == null || v.rootPart == null) return;

            if (v != vessel || v.rootPart != root || v.parts.Count != partCount)
            {
                // A changed part count alone keeps ready, so queries go on using the previous
                // boxes until the new pass swaps in; a new vessel or root makes the old boxes
                // meaningless.
                if (v != vessel || v.rootPart != root) ready = false;
                vessel    = v;
                root      = v.rootPart;
                partCount = v.parts.Count;
                StartBuild(v);
            }
            else if (!building && Time.realtimeSinceStartup - builtAt > RefreshSeconds)
            {
                StartBuild(v);
            }

            if (!building) return;

            long t0 = Stopwatch.GetTimestamp();
            // Example: 40 parts take three Steps, measuring 0–15, 16–31 and 32–39; the third
            // completes the pass.
            int limit = Math.Min(buildParts.Length, buildCursor + PartsPerStep);
            Transform frame = buildRoot != null ? buildRoot.transform : null;
            for (int i = buildCursor; i < limit; i++)
                MeasurePart(buildParts[i], frame, i);
            buildCursor = limit;

            if (buildCursor >= buildParts.Length)
            {
                // The finished arrays replace the live ones only here, and the next StartBuild
                // allocates fresh ones, so the live arrays are never written in place.
                centre = bCentre; half = bHalf; tolerance = bTolerance; names = bNames;
                count  = buildParts.Length;
                // Without a root frame every part was left at its defaults, so the result stays
                // unusable.
                ready  = frame != null;
                building   = false;
                builtAt    = Time.realtimeSinceStartup;
                buildParts = null;
            }

            long dt = Stopwatch.GetTimestamp() - t0;
            BuildTicks += dt;
            BuildSteps++;
            if (dt > BuildMaxTicks) BuildMaxTicks = dt;
        }

        private void StartBuild(Vessel v)
        {
            // The part list is copied, so later changes to the vessel's list cannot shift indices
            // mid-pass.
            buildParts = v.parts.ToArray();
            buildRoot  = v.rootPart;
            buildCursor = 0;
            int n = buildParts.Length;
            bCentre = new Vector3[n];
            bHalf = new Vector3[n];
            bTolerance = new float[n];
            bNames = new string[n];
            building = true;
        }

        // One part: the extent of its colliders in the root part's frame,
        // taken from the corners of each collider's world bounds. Wheel
        // colliders, triggers and colliders owned by other parts are skipped.
        // A part without any collider counts as its own position.
        private void MeasurePart(Part p, Transform frame, int i)
        {
            // These defaults mark an unmeasured entry; BandWeakest skips any part whose tolerance
            // is float.MaxValue.
            bTolerance[i] = float.MaxValue;
            bNames[i] = "";
            if (p == null || frame == null || p.gameObject == null) return;

            bTolerance[i] = Thresholds.PartTolerance(p);
            bNames[i] = ImpactPredictor.PartName(p);

            Vector3 a = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 b = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            bool found = false;

            colliderBuffer.Clear();
            // Only active objects are searched. GetComponentsInChildren also returns colliders of
            // child parts, hence the owner check below. The buffer is static, shared by all
            // instances and cleared before each use.
            p.gameObject.GetComponentsInChildren<Collider>(false, colliderBuffer);
            for (int k = 0; k < colliderBuffer.Count; k++)
            {
                Collider col = colliderBuffer[k];
                if (col == null || !col.enabled || col.isTrigger) continue;
                if (col is WheelCollider) continue;
                if (col.GetComponentInParent<Part>() != p) continue;

                Bounds wb = col.bounds;
                Vector3 c = wb.center;
                Vector3 e = wb.extents;
                // Bits 0, 1 and 2 of j pick the plus or minus extent on x, y and z, giving the
                // eight corners of the world-space box. Their min and max in the root frame give a
                // box there that encloses it.
                for (int j = 0; j < 8; j++)
                {
                    Vector3 corner = new Vector3(
                        c.x + ((j & 1) != 0 ? e.x : -e.x),
                        c.y + ((j & 2) != 0 ? e.y : -e.y),
                        c.z + ((j & 4) != 0 ? e.z : -e.z));
                    Vector3 l = frame.InverseTransformPoint(corner);
                    a = Vector3.Min(a, l);
                    b = Vector3.Max(b, l);
                    found = true;
                }
            }

            // No usable collider: a zero-size box at the part's position.
            if (!found) b = a = frame.InverseTransformPoint(p.transform.position);
            bCentre[i] = (a + b) * 0.5f;
            bHalf[i]   = (b - a) * 0.5f;
        }

        // How far one part's box reaches along d, measured from the CoM.
        private float Reach(int i, Vector3 comLocal, Vector3 d)
        {
            // Reach is the centre's offset along d plus the box's half-extents projected onto d.
            // Example: offset (1,0,0), half (0.5,2,0.5) and d (1,0,0) give 1 + 0.5 = 1.5.
            Vector3 r = centre[i] - comLocal;
            Vector3 h = half[i];
            return Vector3.Dot(r, d)
                 + Mathf.Abs(h.x * d.x) + Mathf.Abs(h.y * d.y) + Mathf.Abs(h.z * d.z);
        }

        // The weakest part within `band` metres of the craft's front along
        // worldDir, measured from the centre of mass.
        internal bool BandWeakest(Vessel v, Vector3 worldDir, float band,
                                  out float weakestTolerance, out string weakestName)
        {
            weakestTolerance = float.MaxValue;
            weakestName = "";
            if (!ready || v != vessel || root == null || count == 0) return false;

            // Into the root part's frame, the one the colliders were
            // measured in.
            Transform frame = root.transform;
            Vector3 d = frame.InverseTransformDirection(worldDir).normalized;
            Vector3 com = frame.InverseTransformPoint(v.CoM);

            // First pass: the furthest reach of any measured part defines the front.
            float front = float.MinValue;
            for (int i = 0; i < count; i++)
                if (tolerance[i] < float.MaxValue)
                {
                    float r = Reach(i, com, d);
                    if (r > front) front = r;
                }
            if (front == float.MinValue) return false;

            // Second pass: among parts reaching at least front - band, the lowest tolerance wins,
            // and ties keep the earlier part. Example: front 6 and band 1 give cut 5, so a part
            // reaching 4.8 is ignored.
            float cut = front - band;
            for (int i = 0; i < count; i++)
            {
                if (tolerance[i] >= float.MaxValue) continue;
                if (tolerance[i] >= weakestTolerance) continue;
                if (Reach(i, com, d) < cut) continue;
                weakestTolerance = tolerance[i];
                weakestName = names[i];
            }
            return weakestTolerance < float.MaxValue;
        }

        // The craft's extent across and along a direction, from the centre of
        // mass: the largest sideways half-width and the furthest reach ahead.
        internal bool Profile(Vessel v, Vector3 worldDir, out float halfWidth, out float front)
        {
            halfWidth = 0f;
            front = 0f;
            if (!ready || v != vessel || root == null || count == 0) return false;

            Transform frame = root.transform;
            Vector3 d = frame.InverseTransformDirection(worldDir).normalized;
            Vector3 com = frame.InverseTransformPoint(v.CoM);
            for (int i = 0; i < count; i++)
            {
                Vector3 r = centre[i] - com;
                Vector3 tangential = r - d * Vector3.Dot(r, d);
                // Sideways distance of the box centre from the line through the CoM along d, plus
                // the box's half-diagonal, so the whole box lies within that offset.
                float offset = tangential.magnitude + half[i].magnitude;
                if (offset > halfWidth) halfWidth = offset;
                float reach = Reach(i, com, d);
                // front starts at 0, so a craft lying wholly behind the CoM along d reports 0, not
                // a negative reach.
                if (reach > front) front = reach;
            }
            return true;
        }

        private static readonly List<Collider> colliderBuffer =
            new List<Collider>(16);
    }
}
