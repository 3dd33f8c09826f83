// Stand-in for UnityEngine's Transform and RectTransform: a local position/rotation/scale hierarchy with real world conversions.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Local TRS under an optional parent; world values are composed through the whole chain.</summary>
    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        /// <summary>Product of the scales up the chain (approximate under rotated non-uniform parents, as in Unity).</summary>
        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent => _parent;

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        /// <summary>Re-parents (refusing cycles); may wake the object if it becomes active in the hierarchy.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is not null && parent.IsChildOf(this))
            {
                return;
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            Attach(parent);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                _localScale = parent is null ? worldScale : Unscale(worldScale, parent.lossyScale);
            }
            if (_gameObject.activeInHierarchy)
            {
                EngineLoop.AwakeTree(_gameObject);
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>Exact affine composition, so non-uniform scale under rotation is honoured.</summary>
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = _localPosition + _localRotation * Vector3.Scale(_localScale, position);
            return _parent is null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = _parent is null ? position : _parent.InverseTransformPoint(position);
            return Unscale(Quaternion.Inverse(_localRotation) * (p - _localPosition), _localScale);
        }

        /// <summary>True for the transform itself as well as for its descendants, as in Unity.</summary>
        public bool IsChildOf(Transform parent)
        {
            if (parent is null)
            {
                return false;
            }
            for (Transform t = this; t is not null; t = t._parent)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        internal static Vector3 Unscale(Vector3 v, Vector3 scale) => new Vector3(
            scale.x != 0f ? v.x / scale.x : 0f,
            scale.y != 0f ? v.y / scale.y : 0f,
            scale.z != 0f ? v.z / scale.z : 0f);

        /// <summary>Moves this transform under parent (or to the root) keeping its local values.</summary>
        internal void Attach(Transform parent)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        internal void CopyLocal(Transform source)
        {
            _localPosition = source._localPosition;
            _localRotation = source._localRotation;
            _localScale = source._localScale;
        }
    }

    /// <summary>UI transform type; only its identity is needed (hint containers).</summary>
    public class RectTransform : Transform
    {
    }
}
