// Stand-in for the Unity engine's physics: Rigidbody, colliders, layers and the scene queries
// (Physics.Raycast, Physics.OverlapSphereNonAlloc, Collider.ClosestPoint). There is no force or collision
// simulation: a body holds the values written to it and each step moves it by its velocities, and a query answers from the boxes of the enabled
// colliders on active objects, each box taken in its object's local space (centre and size)
// and placed by the object's transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126,
    }

    public class Rigidbody : Component
    {
        private Vector3 m_linearVelocity;
        private Vector3 m_angularVelocity;
        private float m_drag;
        private float m_angularDrag = 0.05f;
        private bool m_useGravity = true;
        private bool m_isKinematic;
        private RigidbodyConstraints m_constraints;

        public Vector3 linearVelocity { get => m_linearVelocity; set => m_linearVelocity = value; }
        public Vector3 angularVelocity { get => m_angularVelocity; set => m_angularVelocity = value; }
        public float drag { get => m_drag; set => m_drag = value; }
        public float angularDrag { get => m_angularDrag; set => m_angularDrag = value; }
        public bool useGravity { get => m_useGravity; set => m_useGravity = value; }
        public bool isKinematic { get => m_isKinematic; set => m_isKinematic = value; }
        public RigidbodyConstraints constraints { get => m_constraints; set => m_constraints = value; }

        /// <summary>The body's world position, which is its object's.</summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public abstract class Collider : Component
    {
        private bool m_enabled = true;
        private bool m_isTrigger;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get => m_isTrigger; set => m_isTrigger = value; }

        /// <summary>The collider's shape as a box in its object's local space.</summary>
        internal abstract Bounds LocalBox { get; }

        /// <summary>The point of the collider nearest to <paramref name="position"/>; a point inside is returned as it is.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = t.InverseTransformPoint(position);
            return t.TransformPoint(LocalBox.ClosestPoint(local));
        }

        /// <summary>
        /// Distance along the ray (world units, <paramref name="direction"/> of length 1) at which it
        /// enters the box; false if it misses or starts inside, as a ray never hits a collider it starts in.
        /// </summary>
        internal bool RayEnter(Vector3 origin, Vector3 direction, out float distance)
        {
            distance = 0f;
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(origin);
            Vector3 d = t.InverseTransformVector(direction);
            Bounds box = LocalBox;
            Vector3 min = box.min, max = box.max;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-12f)
                {
                    if (o[axis] < min[axis] || o[axis] > max[axis]) return false;
                    continue;
                }
                float t1 = (min[axis] - o[axis]) / d[axis];
                float t2 = (max[axis] - o[axis]) / d[axis];
                if (t1 > t2) (t1, t2) = (t2, t1);
                enter = Math.Max(enter, t1);
                exit = Math.Min(exit, t2);
                if (enter > exit) return false;
            }
            if (enter < 0f) return false;
            distance = enter;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        private Vector3 m_center = Vector3.zero;
        private Vector3 m_size = Vector3.one;

        public Vector3 center { get => m_center; set => m_center = value; }
        public Vector3 size { get => m_size; set => m_size = value; }

        internal override Bounds LocalBox => new Bounds(m_center, new Vector3(Math.Abs(m_size.x), Math.Abs(m_size.y), Math.Abs(m_size.z)));
    }

    public struct RaycastHit
    {
        internal Collider m_collider;
        internal float m_distance;

        public Collider collider => m_collider;
    }

    public struct LayerMask
    {
        // The layer names of the game's project, each at a fixed number.
        private static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            ["Default"] = 0,
            ["TransparentFX"] = 1,
            ["Ignore Raycast"] = 2,
            ["Water"] = 4,
            ["UI"] = 5,
            ["character"] = 9,
            ["piece"] = 10,
            ["terrain"] = 11,
            ["piece_nonsolid"] = 16,
            ["vehicle"] = 28,
        };

        /// <summary>The number of the named layer, or -1 if the project has no such layer.</summary>
        public static int NameToLayer(string layerName)
            => layerName != null && s_layers.TryGetValue(layerName, out int layer) ? layer : -1;
    }

    public static class Physics
    {
        /// <summary>Moves every dynamic body by its velocities over the step; nothing collides.</summary>
        internal static void Simulate(float step)
        {
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
            {
                if (body.isKinematic) continue;
                body.transform.position += body.linearVelocity * step;
                if (body.angularVelocity != Vector3.zero)
                    body.transform.rotation = Quaternion.Euler(body.angularVelocity * (step * Mathf.Rad2Deg)) * body.transform.rotation;
            }
        }

        /// <summary>The enabled colliders of active objects that a query with this mask and trigger rule sees.</summary>
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        /// <summary>The nearest collider the ray enters within <paramref name="maxDistance"/>.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            bool found = false;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!c.RayEnter(origin, dir, out float distance) || distance > maxDistance) continue;
                if (found && distance >= hitInfo.m_distance) continue;
                hitInfo = new RaycastHit { m_collider = c, m_distance = distance };
                found = true;
            }
            return found;
        }

        /// <summary>Fills <paramref name="results"/> with the colliders touching the sphere, as many as fit; returns how many.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            if (results == null) return 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                    results[count++] = c;
            }
            return count;
        }
    }
}
