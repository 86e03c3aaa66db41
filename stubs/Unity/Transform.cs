// Stand-in for the Unity engine's Transform and RectTransform (not the real engine): the hierarchy, and layout values as plain data.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentRaw;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Parent positions add up; rotation and scale are not applied.</summary>
        public Vector3 position
        {
            get => parentRaw is null ? localPosition : parentRaw.position + localPosition;
            set => localPosition = parentRaw is null ? value : value - parentRaw.position;
        }

        public Transform parent
        {
            get => parentRaw;
            set => SetParent(value);
        }

        public int childCount => children.Count;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentRaw))
            {
                return;
            }

            Vector3 world = position;
            bool was = go.activeInHierarchy;
            Link(p);
            if (worldPositionStays)
            {
                position = world;
            }

            if (was != go.activeInHierarchy)
            {
                if (was)
                {
                    go.Deactivate();
                }
                else
                {
                    go.Activate();
                }
            }
        }

        internal void Link(Transform p)
        {
            parentRaw?.children.Remove(this);
            parentRaw = p;
            p?.children.Add(this);
        }

        internal virtual void CopyFrom(Transform t)
        {
            localPosition = t.localPosition;
            localRotation = t.localRotation;
            localScale = t.localScale;
        }

        public Transform GetChild(int index) => children[index];

        /// <summary>A descendant by name or "a/b" path, inactive ones included.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t?.children.Find(c => c.go.m_Name == part);
            }

            return t;
        }

        /// <summary>
        /// A root always gives 0 here, while Unity gives its position among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => parentRaw is null ? 0 : parentRaw.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // Reordering a root does nothing in this stub, while Unity moves it among the scene's
            // root objects.
            if (parentRaw is null)
            {
                return;
            }

            List<Transform> list = parentRaw.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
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
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        /// <summary>Size from the parent's rect, the anchors and sizeDelta, as Unity computes it; a root uses sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parentRaw is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            if (t is RectTransform r)
            {
                anchorMin = r.anchorMin;
                anchorMax = r.anchorMax;
                pivot = r.pivot;
                sizeDelta = r.sizeDelta;
                anchoredPosition = r.anchoredPosition;
            }
        }
    }
}
