// Stand-in of Unity's Transform and RectTransform: the parent/child hierarchy and its pose maths.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = new Quaternion(0f, 0f, 0f, 1f);
        private Vector3 localScaleValue = new Vector3(1f, 1f, 1f);

        internal virtual void TakeOver(Transform old)
        {
            localPositionValue = old.localPositionValue;
            localRotationValue = old.localRotationValue;
            localScaleValue = old.localScaleValue;
            parentValue = old.parentValue;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform child in children) child.parentValue = this;
            old.children.Clear();
        }

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value, true);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, parentValue)) return;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            parentValue?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parentValue != null ? parentValue.lossyScale : Vector3.one;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            if (wasActive != gameObject.activeInHierarchy) Engine.ActiveChanged(gameObject, !wasActive);
        }

        private static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }

        public Vector3 position
        {
            get => parentValue == null ? localPositionValue : parentValue.TransformPoint(localPositionValue);
            set => localPositionValue = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue;
            set => localRotationValue = parentValue == null ? value : Inverse(parentValue.rotation) * value;
        }

        public Vector3 lossyScale
        {
            // Scale is multiplied axis by axis up the parent chain and each parent's rotation is
            // ignored. Unity's lossyScale takes rotation into account, so under a rotated parent
            // with unequal axis scales the two results differ.
            get
            {
                if (parentValue == null) return localScaleValue;
                Vector3 p = parentValue.lossyScale;
                return new Vector3(p.x * localScaleValue.x, p.y * localScaleValue.y, p.z * localScaleValue.z);
            }
        }

        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPositionValue + TransformVectorLocal(point);
            return parentValue == null ? local : parentValue.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentValue == null ? point : parentValue.InverseTransformPoint(point);
            return InverseVectorLocal(inParent - localPositionValue);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 inParent = parentValue == null ? vector : parentValue.InverseTransformVector(vector);
            return InverseVectorLocal(inParent);
        }

        private Vector3 TransformVectorLocal(Vector3 v) =>
            localRotationValue * new Vector3(v.x * localScaleValue.x, v.y * localScaleValue.y, v.z * localScaleValue.z);

        private Vector3 InverseVectorLocal(Vector3 v)
        {
            Vector3 r = Inverse(localRotationValue) * v;
            return new Vector3(Divide(r.x, localScaleValue.x), Divide(r.y, localScaleValue.y), Divide(r.z, localScaleValue.z));
        }

        private static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public Transform root => parentValue == null ? this : parentValue.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Transform Find(string childName)
        {
            string[] parts = childName.Split('/');
            Transform current = this;
            foreach (string part in parts)
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentValue)
            {
                if (ReferenceEquals(t, other)) return true;
            }
            return false;
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>
        /// A transform with no parent keeps its place here, whereas Unity reorders root objects
        /// within their scene. An index past the end is clamped to the last slot, as in Unity.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (parentValue == null) return;
            List<Transform> siblings = parentValue.children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        /// <summary>
        /// The loop walks a copy of the child list, so reparenting children inside a foreach does
        /// not change which children are visited. Unity's enumerator reads the live children by
        /// index, so the same loop can skip some.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in children.ToList())
            {
                foreach (Transform t in child.SelfAndDescendants()) yield return t;
            }
        }

        internal T ChildComponent<T>(bool includeInactive) => ChildComponents<T>(includeInactive).FirstOrDefault();

        internal T[] ChildComponents<T>(bool includeInactive) =>
            SelfAndDescendants()
                .Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.GetComponents<T>())
                .ToArray();

        internal T ParentComponent<T>(bool includeInactive)
        {
            for (Transform t = this; t != null; t = t.parentValue)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    /// <summary>A UI transform: anchors, pivot and size resolve against the parent's rect.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y) - AnchorReference();
            set
            {
                Vector2 p = value + AnchorReference();
                localPosition = new Vector3(p.x, p.y, localPosition.z);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>The local rectangle, relative to the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 Size()
        {
            Rect parentRect = ParentRect();
            Vector2 parentSize = new Vector2(parentRect.width, parentRect.height);
            return new Vector2(parentSize.x * (anchorMax.x - anchorMin.x), parentSize.y * (anchorMax.y - anchorMin.y)) + sizeDelta;
        }

        private Rect ParentRect()
        {
            return parent is RectTransform parentRect ? parentRect.rect : new Rect(0f, 0f, 0f, 0f);
        }

        /// <summary>The anchor reference point (between the anchors, by the pivot) in the parent's local space.</summary>
        private Vector2 AnchorReference()
        {
            Rect parentRect = ParentRect();
            Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return new Vector2(parentRect.x + parentRect.width * anchor.x, parentRect.y + parentRect.height * anchor.y);
        }

        /// <summary>A root overlay canvas spans the screen: its transform sits at the screen centre in pixels.</summary>
        internal void SpanScreen()
        {
            anchorMin = Vector2.zero;
            anchorMax = Vector2.zero;
            pivot = new Vector2(0.5f, 0.5f);
            sizeDelta = new Vector2(Screen.width, Screen.height);
            localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            localRotation = new Quaternion(0f, 0f, 0f, 1f);
            localScale = Vector3.one;
        }
    }
}
