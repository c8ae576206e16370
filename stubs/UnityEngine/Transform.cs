// Stands in for part of Unity's UnityEngine assembly: Transform and RectTransform, the hierarchy and its maths.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps each object's local position, rotation and scale along with a parent link and a child
    /// list, and derives world values by walking up the parent chain and composing local TRS
    /// matrices. SetParent moves the object from one child list to another and can keep its world
    /// pose by recomputing the local values. It also passes on any change in whether the object is
    /// active in the hierarchy.
    /// </summary>
    public class Transform : Component
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : (_parent.rotation * _localRotation).normalized;
            set => _localRotation = (_parent is null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        // As in Unity, an approximation that ignores the skew a rotated, non-uniformly scaled parent gives.
        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent is null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Transform parent => _parent;
        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        /// <summary>A child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
                if ((t = t._children.FirstOrDefault(c => c.name == part)) is null) return null;
            return t;
        }

        internal string Path() => _parent is null ? name : _parent.Path() + "/" + name;

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is not null && parent.IsChildOf(this))
            {
                Debug.LogError($"Can't make '{name}' a child of its own descendant '{parent.name}'.");
                return;
            }
            var (pos, rot, scale) = (position, rotation, lossyScale);
            bool was = _go.activeInHierarchy;
            if (parent is null) Unparent(); else Reparent(parent);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = parent is null ? Vector3.one : parent.lossyScale;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (was != _go.activeInHierarchy) GameObject.Propagate(_go, !was);
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        internal void Unparent()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        internal void Reparent(Transform parent)
        {
            Unparent();
            _parent = parent;
            parent._children.Add(this);
        }

        // AddComponent<RectTransform> on a plain object: the RectTransform takes this one's place in the hierarchy.
        internal void BecomeRect()
        {
            var rt = new RectTransform { _localPosition = _localPosition, _localRotation = _localRotation, _localScale = _localScale, _go = _go, _parent = _parent };
            if (_parent is not null) _parent._children[_parent._children.IndexOf(this)] = rt;
            foreach (var c in _children) { c._parent = rt; rt._children.Add(c); }
            _go._components[0] = rt;
            _dead = true;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t._parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = _localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }
    }
}
