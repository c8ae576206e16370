// Stands in for part of Unity's UnityEngine assembly: colliders and the physics queries against their shapes.
// Nothing moves by physics here; rigidbodies only mark what a collider belongs to.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Tests rays and oriented boxes against box and sphere colliders on active objects, filtering
    /// them by layer mask, enabled state and trigger rule.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// Always the collider's own transform in this stub. Unity returns the attached rigidbody's
        /// transform when there is one.
        /// </summary>
        public Transform transform => collider?.transform;
    }

    // An oriented box in world space.
    internal readonly struct Box
    {
        private readonly Vector3 _center, _half;
        private readonly Vector3[] _axes;

        internal Box(Vector3 center, Quaternion rotation, Vector3 half)
        {
            _center = center;
            _half = half;
            _axes = new[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
        }

        // Where a ray (unit direction) enters, and the face it enters by; false when it misses or starts inside.
        internal bool Cast(Vector3 origin, Vector3 dir, out float enter, out Vector3 normal)
        {
            enter = float.NegativeInfinity;
            normal = default;
            float exit = float.PositiveInfinity;
            var d = origin - _center;
            for (int i = 0; i < 3; i++)
            {
                float o = Vector3.Dot(d, _axes[i]), v = Vector3.Dot(dir, _axes[i]), h = _half[i];
                if (Mathf.Abs(v) < 1e-8f)
                {
                    if (o < -h || o > h) return false;
                    continue;
                }
                float near = (-h * Mathf.Sign(v) - o) / v, far = (h * Mathf.Sign(v) - o) / v;
                if (near > enter) { enter = near; normal = _axes[i] * -Mathf.Sign(v); }
                exit = Mathf.Min(exit, far);
            }
            return enter <= exit && enter >= 0f;
        }

        private float Reach(Vector3 axis) =>
            _half.x * Mathf.Abs(Vector3.Dot(_axes[0], axis)) + _half.y * Mathf.Abs(Vector3.Dot(_axes[1], axis)) + _half.z * Mathf.Abs(Vector3.Dot(_axes[2], axis));

        // Separating-axis test over both boxes' axes and their cross products.
        internal bool Overlaps(Box other)
        {
            var axes = new List<Vector3>(_axes.Concat(other._axes));
            foreach (var a in _axes)
                foreach (var b in other._axes)
                {
                    var c = Vector3.Cross(a, b);
                    if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized);
                }
            var d = other._center - _center;
            foreach (var l in axes)
                if (Mathf.Abs(Vector3.Dot(d, l)) > Reach(l) + other.Reach(l)) return false;
            return true;
        }

        internal Vector3 Closest(Vector3 p)
        {
            var r = _center;
            for (int i = 0; i < 3; i++) r += _axes[i] * Mathf.Clamp(Vector3.Dot(p - _center, _axes[i]), -_half[i], _half[i]);
            return r;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        internal virtual bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = default;
            return false;
        }

        /// <summary>
        /// A collider whose type overrides neither this nor Cast is never hit by raycasts or
        /// overlap queries here.
        /// </summary>
        internal virtual bool Overlaps(Box box) => false;

        private protected float Largest(Vector3 s) => Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        private Box World
        {
            get
            {
                var s = transform.lossyScale;
                return new Box(transform.TransformPoint(center), transform.rotation,
                    Vector3.Scale(new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)), size) * 0.5f);
            }
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal) => World.Cast(origin, dir, out distance, out normal);
        internal override bool Overlaps(Box box) => World.Overlaps(box);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            var c = transform.TransformPoint(center);
            float r = radius * Largest(transform.lossyScale);
            var m = origin - c;
            float b = Vector3.Dot(m, dir), outside = Vector3.Dot(m, m) - r * r, disc = b * b - outside;
            distance = 0f;
            normal = default;
            if (outside <= 0f || b > 0f || disc < 0f) return false;
            distance = -b - Mathf.Sqrt(disc);
            normal = (origin + dir * distance - c).normalized;
            return true;
        }

        internal override bool Overlaps(Box box)
        {
            var c = transform.TransformPoint(center);
            float r = radius * Largest(transform.lossyScale);
            return (box.Closest(c) - c).sqrMagnitude <= r * r;
        }
    }

    public class Rigidbody : Component { }

    /// <summary>Queries see the enabled colliders of active objects on the layers of the mask; triggers unless Ignore is
    /// asked (UseGlobal hits them, as Unity does by default).</summary>
    public static class Physics
    {
        /// <summary>
        /// Here the default mask clears layer 4 by shifting 1 by this value. Unity's
        /// IgnoreRaycastLayer is the mask value 4 itself, so its default clears layer 2.
        /// </summary>
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~(1 << IgnoreRaycastLayer);
        public const int AllLayers = -1;

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q) =>
            Object.Alive<Collider>(false).Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || q != QueryTriggerInteraction.Ignore));

        /// <summary>The nearest hit within maxDistance; a ray starting inside a collider does not hit it.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool hit = false;
            var dir = direction.normalized;
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
                if (c.Cast(origin, dir, out float t, out var n) && t <= maxDistance && (!hit || t < hitInfo.distance))
                {
                    hit = true;
                    hitInfo = new RaycastHit { point = origin + dir * t, normal = n, distance = t, collider = c };
                }
            return hit;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Box(center, orientation, halfExtents);
            return Colliders(layerMask, queryTriggerInteraction).Where(c => c.Overlaps(box)).ToArray();
        }
    }
}
