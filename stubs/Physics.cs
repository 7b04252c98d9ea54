/*
 * Stand-in of the engine's physics queries for this plug-in: every collider is an axis-aligned box
 * (a wheel collider has no size), casts test those boxes, and a sphere cast tests each box grown by
 * the radius. Collisions are found and delivered by Host.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            return Physics.Cast(this, ray.origin, ray.direction, 0f, maxDistance, out hitInfo) && hitInfo.distance > 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>
        /// The box ignores the transform's rotation and scale in this stub, unlike Unity, where a
        /// BoxCollider's bounds enclose the rotated, scaled box in world space.
        /// </summary>
        public override Bounds bounds { get { return new Bounds(transform.position + center, size); } }
    }

    public class WheelCollider : Collider
    {
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
        public Vector3 normal;
    }

    public struct ContactPoint
    {
        public Collider thisCollider;
        public Collider otherCollider;
        public Vector3 normal;
    }

    public class Collision
    {
        public Collider collider;
        public Vector3 relativeVelocity;
        public ContactPoint[] contacts;
    }

    public static class Physics
    {
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var count = 0;
            foreach (var collider in Colliders(layerMask))
            {
                if (count == results.Length) { break; }
                RaycastHit hit;
                if (Cast(collider, origin, direction.normalized, radius, maxDistance, out hit)) { results[count++] = hit; }
            }
            return count;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            var found = false;
            foreach (var collider in Colliders(layerMask))
            {
                RaycastHit hit;
                if (Cast(collider, origin, direction.normalized, 0f, maxDistance, out hit) && (!found || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        // The enabled, non-trigger colliders on the layers of the mask.
        internal static IEnumerable<Collider> Colliders(int layerMask)
        {
            foreach (var go in GameObject.All.ToArray())
            {
                if ((layerMask & (1 << go.layer)) == 0) { continue; }
                foreach (var c in go.Components.ToArray())
                {
                    if (c is Collider collider && collider.enabled && !collider.isTrigger) { yield return collider; }
                }
            }
        }

        // A sphere of the radius moved along the unit direction against the collider's box, taken as
        // the box grown by the radius. A start inside gives distance 0.
        internal static bool Cast(Collider collider, Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            var box = collider.bounds;
            // Growing the box on every axis gives it square corners, so a sphere passing close to
            // an edge or corner can hit here, unlike Unity, whose sweep sees a rounded shape there
            // and misses or hits later.
            var grow = new Vector3(radius, radius, radius);
            var min = box.min - grow;
            var max = box.max + grow;
            float enter = float.MinValue, exit = float.MaxValue;
            var axis = -1;
            for (var i = 0; i < 3; i++)
            {
                var o = Get(origin, i);
                var d = Get(direction, i);
                if (Math.Abs(d) < 1e-8f)
                {
                    if (o < Get(min, i) || o > Get(max, i)) { return false; }
                    continue;
                }
                var t1 = (Get(min, i) - o) / d;
                var t2 = (Get(max, i) - o) / d;
                if (t1 > t2) { var t = t1; t1 = t2; t2 = t; }
                if (t1 > enter) { enter = t1; axis = i; }
                if (t2 < exit) { exit = t2; }
            }
            if (enter > exit || exit < 0f || enter > maxDistance) { return false; }
            var distance = Math.Max(0f, enter);
            var centre = origin + direction * distance;
            var point = Vector3.Min(Vector3.Max(centre, box.min), box.max);
            var normal = -direction;
            if (enter > 0f && axis >= 0)
            {
                normal = Vector3.zero;
                Set(ref normal, axis, Get(direction, axis) > 0f ? -1f : 1f);
            }
            hit = new RaycastHit { collider = collider, distance = distance, point = point, normal = normal };
            return true;
        }

        static float Get(Vector3 v, int i) { return i == 0 ? v.x : (i == 1 ? v.y : v.z); }

        static void Set(ref Vector3 v, int i, float value)
        {
            if (i == 0) { v.x = value; } else if (i == 1) { v.y = value; } else { v.z = value; }
        }
    }
}
