// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, RectTransform, MonoBehaviour): a real parent/child hierarchy with 2D transforms and
// components found by type. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object obj) => obj is Object o ? this == o : obj == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public static void Destroy(Object o)
        {
            if (ReferenceEquals(o, null) || o.destroyed) return;
            // The object reads as destroyed at once, so a later if (o) in the same frame is
            // already false, unlike Unity, which defers Destroy to the end of the frame;
            // DestroyImmediate therefore behaves no differently here.
            o.destroyed = true;
            o.OnDestroyed();
        }
        private static readonly List<(Object target, float due)> DelayedDestroys = new List<(Object, float)>();
        public static void Destroy(Object o, float delay)
        {
            if (delay > 0f) DelayedDestroys.Add((o, Time.time + delay));
            else Destroy(o);
        }
        /// <summary>Destroys what a delayed Destroy asked for once its time has come; Time.Step calls it.</summary>
        internal static void DestroyDue()
        {
            foreach (var (target, _) in DelayedDestroys.Where(d => d.due <= Time.time).ToList()) Destroy(target);
            DelayedDestroys.RemoveAll(d => d.due <= Time.time);
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        internal virtual void OnDestroyed() { }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>
        /// Includes components on inactive GameObjects and never returns GameObjects themselves,
        /// whereas Unity's FindObjectsOfType skips inactive objects by default and can find
        /// GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => GameObject.All.SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
        public override string ToString() => name;
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;
        public int layer { get; set; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            All.Add(this);
            Transform t = types.Any(x => typeof(RectTransform).IsAssignableFrom(x)) ? new RectTransform() : new Transform();
            Attach(t);
            foreach (Type type in types)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool activeSelf => activeSelfValue;
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable runs, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelfValue = value;
        private void Attach(Component c) { c.gameObject = this; components.Add(c); }
        public Component AddComponent(Type type)
        {
            if (typeof(RectTransform).IsAssignableFrom(type))
            {
                if (transform is RectTransform rt) return rt;
                var replacement = new RectTransform();
                Transform old = transform;
                replacement.CopyFrom(old);
                components[0] = replacement;
                replacement.gameObject = this;
                return replacement;
            }
            // The new component is attached before its RequireComponent types, so it sits earlier
            // in the component list than in Unity, which adds required components first; Awake
            // then runs even on an inactive GameObject, where Unity waits for activation, and
            // OnEnable and Start never run.
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            foreach (Type required in RequiredTypes(type))
            {
                if (GetComponent(required) == null) AddComponent(required);
            }
            (c as MonoBehaviour)?.SendMessage("Awake");
            return c;
        }
        private static IEnumerable<Type> RequiredTypes(Type type) =>
            type.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>().Select(r => r.type);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        /// <summary>
        /// Inactive children are searched too, unlike Unity's default, which skips inactive
        /// objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>() =>
            components.Where(c => c).OfType<T>().Concat(transform.children.SelectMany(ch => ch.gameObject.GetComponentsInChildren<T>())).ToArray();
        internal override void OnDestroyed()
        {
            All.Remove(this);
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null);
            foreach (Component c in components.ToArray()) Destroy(c);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    public class Component : Object
    {
        private GameObject owner;
        /// <summary>
        /// The name is copied once on attach, so renaming the GameObject later leaves the
        /// component's name stale, whereas Unity's Component.name always gives the GameObject's
        /// name.
        /// </summary>
        public GameObject gameObject { get => owner; internal set { owner = value; name = value.name; } }
        public Transform transform => owner.transform;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponents<T>() => owner.components.Where(c => c).OfType<T>().ToArray();
        public T AddComponent<T>() where T : Component => owner.AddComponent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this runs no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Calls the script's own method of that name, as the engine calls Awake and OnDestroy.</summary>
        public void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        /// <summary>
        /// SendMessage reaches only this script's own parameterless method and does nothing if it
        /// is missing, whereas Unity's SendMessage calls every component on the GameObject and by
        /// default logs an error when none receives it.
        /// </summary>
        internal override void OnDestroyed() => SendMessage("OnDestroy");
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal void CopyFrom(Transform other)
        {
            localPosition = other.localPosition; localRotation = other.localRotation; localScale = other.localScale;
            parentTransform = other.parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(other)] = this;
            children.AddRange(other.children);
            foreach (Transform c in children) c.parentTransform = this;
        }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = newParent != null ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
            }
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public void SetAsLastSibling() { if (parentTransform != null) { parentTransform.children.Remove(this); parentTransform.children.Add(this); } }
        public void SetAsFirstSibling() { if (parentTransform != null) { parentTransform.children.Remove(this); parentTransform.children.Insert(0, this); } }
        public void SetSiblingIndex(int index) { if (parentTransform != null) { parentTransform.children.Remove(this); parentTransform.children.Insert(Math.Min(index, parentTransform.children.Count), this); } }
        /// <summary>
        /// A root transform reports 0 here, whereas Unity returns its index among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : Multiply(parentTransform.localToWorldMatrix, local);
            }
        }
        public Matrix4x4 worldToLocalMatrix => Invert2D(localToWorldMatrix);
        internal static Matrix4x4 Multiply(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4
            {
                m00 = a.m00 * b.m00 + a.m01 * b.m10, m01 = a.m00 * b.m01 + a.m01 * b.m11,
                m10 = a.m10 * b.m00 + a.m11 * b.m10, m11 = a.m10 * b.m01 + a.m11 * b.m11,
                m22 = a.m22 * b.m22, m33 = 1f,
            };
            r.m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m03;
            r.m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m13;
            r.m23 = a.m22 * b.m23 + a.m23;
            return r;
        }
        internal static Matrix4x4 Invert2D(Matrix4x4 m)
        {
            float det = m.m00 * m.m11 - m.m01 * m.m10;
            if (det == 0f) return Matrix4x4.identity;
            var r = new Matrix4x4 { m00 = m.m11 / det, m01 = -m.m01 / det, m10 = -m.m10 / det, m11 = m.m00 / det, m22 = m.m22 == 0f ? 0f : 1f / m.m22, m33 = 1f };
            r.m03 = -(r.m00 * m.m03 + r.m01 * m.m13);
            r.m13 = -(r.m10 * m.m03 + r.m11 * m.m13);
            r.m23 = -r.m22 * m.m23;
            return r;
        }
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);
        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public Vector3 TransformDirection(Vector3 v) => rotation * v;
        public Vector3 InverseTransformDirection(Vector3 v) => Quaternion.Inverse(rotation) * v;
        /// <summary>
        /// Only a direct child with exactly this name matches, whereas Unity's Find also accepts
        /// slash-separated paths.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
    }

    /// <summary>
    /// Lays out as Unity does: the rect is the parent's rect between the anchors plus sizeDelta,
    /// placed around the pivot; anchoredPosition moves the pivot from the anchor reference point.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f), anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchoredPositionValue;
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get => anchorMinValue; set { anchorMinValue = value; UpdateLocalPosition(); } }
        public Vector2 anchorMax { get => anchorMaxValue; set { anchorMaxValue = value; UpdateLocalPosition(); } }
        /// <summary>
        /// Only this setter and the anchor setters move localPosition; setting position or
        /// localPosition directly leaves anchoredPosition unchanged, unlike Unity, where it
        /// follows.
        /// </summary>
        public Vector2 anchoredPosition { get => anchoredPositionValue; set { anchoredPositionValue = value; UpdateLocalPosition(); } }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 size = Vector2.Scale(pr.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        /// <summary>
        /// Runs only when the anchors or anchoredPosition are set, so a later change to the
        /// parent's rect or to pivot leaves localPosition stale, where Unity's layout would move
        /// the transform.
        /// </summary>
        private void UpdateLocalPosition()
        {
            Rect pr = ParentRect;
            Rect r = rect;
            Vector2 anchorMinPoint = pr.min + Vector2.Scale(pr.size, anchorMinValue);
            Vector2 anchorMaxPoint = pr.min + Vector2.Scale(pr.size, anchorMaxValue);
            Vector2 reference = anchorMinPoint + Vector2.Scale(anchorMaxPoint - anchorMinPoint, pivot);
            Vector3 lp = localPosition;
            localPosition = new Vector3(reference.x + anchoredPositionValue.x, reference.y + anchoredPositionValue.y, lp.z);
        }
        public void SetSizeWithCurrentAnchors(RectTransform.Axis axis, float size)
        {
            Vector2 s = sizeDelta;
            Vector2 parentSize = Vector2.Scale(ParentRect.size, anchorMax - anchorMin);
            if (axis == Axis.Horizontal) s.x = size - parentSize.x; else s.y = size - parentSize.y;
            sizeDelta = s;
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
        public enum Axis { Horizontal = 0, Vertical = 1 }
    }
}
