// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): Object, GameObject,
// Component, Transform, RectTransform, ScriptableObject, Sprite and CanvasGroup. Plain objects in
// memory: a hierarchy of transforms in sibling order, components held by their GameObject, deep
// copies by Instantiate, and OnDestroy run by Destroy.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        internal bool destroyed;

        /// <summary>A deep copy under a parent. A component copies its whole GameObject and returns the copy's counterpart.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go)
            {
                GameObject copy = go.Clone();
                copy.transform.SetParent(parent, false);
                return (T)(Object)copy;
            }

            Component component = (Component)(Object)original;
            GameObject owner = component.gameObject;
            GameObject clone = owner.Clone();
            clone.transform.SetParent(parent, false);
            int index = owner.components.IndexOf(component);
            return (T)(Object)clone.components[index];
        }

        /// <summary>Destroys a GameObject with its children, or one component; OnDestroy runs on each behaviour.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once, not at the end of the frame as in Unity, and a
            // destroyed object does not compare equal to null, since Object here has no == of its
            // own.
            if (obj == null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToList()) c.OnDestroyed();
                go.destroyed = true;
                go.transform.SetParent(null, false);
                return;
            }

            Component component = (Component)obj;
            component.OnDestroyed();
            component.gameObject.components.Remove(component);
        }

        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public GameObject() : this("New Game Object") { }

        /// <summary>
        /// Only the flag changes; no OnEnable or OnDisable runs as in Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component; a behaviour's Awake runs at once, as in Unity.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs even when the GameObject is inactive; Unity waits until it becomes
            // active.
            if (component is MonoBehaviour behaviour) behaviour.Attach();
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        internal GameObject Clone()
        {
            GameObject copy = new GameObject(name + "(Clone)") { layer = layer, activeSelf = activeSelf };
            copy.components.Clear();
            foreach (Component component in components)
            {
                // Copies are made member by member and never attached, so a copied behaviour gets
                // no Awake and is not stepped by Engine, unlike Unity's Instantiate.
                Component c = component.CopyFor(copy);
                copy.components.Add(c);
                if (c is Transform t) copy.transform = t;
            }
            foreach (Transform child in transform.children)
            {
                // Each child's copy also gets "(Clone)" added to its name; Unity adds it to the
                // top copy only.
                child.gameObject.Clone().transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal virtual Component CopyFor(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }

        internal virtual void OnDestroyed() => destroyed = true;

        public new string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        /// <summary>
        /// A plain field, not worked out from the parents and localPosition as Unity's world
        /// position is.
        /// </summary>
        public Vector3 position;
        public Vector3 localScale = Vector3.one;
        private Vector3 local;

        public virtual Vector3 localPosition { get => local; set => local = value; }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        /// <summary>
        /// worldPositionStays is ignored and no position is adjusted, where Unity keeps the world
        /// position when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            List<Transform> siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }

        internal override Component CopyFor(GameObject owner)
        {
            Transform copy = (Transform)base.CopyFor(owner);
            // The copy starts without parent or children; Clone puts the children's copies under it.
            copy.children = new List<Transform>();
            copy.parentTransform = null;
            return copy;
        }
    }

    /// <summary>A UI rectangle: its anchors, pivot and size within its parent's rectangle.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        private Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;

        /// <summary>The size the anchors and sizeDelta give within the parent.</summary>
        private Vector2 Size => sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentSize);

        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The pivot's place in the parent's space, whose origin is the parent's pivot.</summary>
        public override Vector3 localPosition
        {
            get
            {
                if (parent is not RectTransform p) return anchoredPosition;
                Rect pr = p.rect;
                // The anchored position counts from the point between the anchors that the pivot picks.
                Vector2 reference = new Vector2(
                    pr.xMin + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    pr.yMin + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
                return reference + anchoredPosition;
            }
            // Stores the value as the anchored position, so under a RectTransform parent reading
            // it back adds the anchor reference point; in Unity the value read back is the one
            // set.
            set => anchoredPosition = value;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 delta = value - offsetMin;
                sizeDelta -= delta;
                anchoredPosition += Vector2.Scale(delta, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 delta = value - offsetMax;
                sizeDelta += delta;
                anchoredPosition += Vector2.Scale(delta, pivot);
            }
        }
    }

    public static class RectTransformUtility
    {
        public static Bounds CalculateRelativeRectTransformBounds(Transform root) =>
            CalculateRelativeRectTransformBounds(root, root);

        /// <summary>The bounds of child's rectangle and every rectangle under it, in root's space.</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            Bounds? bounds = null;
            Collect(root, child, ref bounds);
            return bounds ?? new Bounds(Vector3.zero, Vector3.zero);
        }

        private static void Collect(Transform root, Transform t, ref Bounds? bounds)
        {
            if (t is RectTransform rt)
            {
                Rect r = rt.rect;
                foreach (Vector3 corner in new[] { new Vector3(r.xMin, r.yMin, 0f), new Vector3(r.xMax, r.yMax, 0f) })
                {
                    Vector3 p = ToRoot(root, rt, corner);
                    if (bounds == null) bounds = new Bounds(p, p);
                    else { Bounds b = bounds.Value; b.Encapsulate(p); bounds = b; }
                }
            }
            foreach (Transform c in t.children) Collect(root, c, ref bounds);
        }

        private static Vector3 ToRoot(Transform root, Transform t, Vector3 p)
        {
            for (; t != null && t != root; t = t.parent)
            {
                p = new Vector3(p.x * t.localScale.x, p.y * t.localScale.y, p.z * t.localScale.z) + t.localPosition;
            }
            return p;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Sprite : Object
    {
        public Sprite(string name) { this.name = name; }
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
    }
}
