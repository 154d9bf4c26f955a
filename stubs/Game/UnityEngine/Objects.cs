// Stand-in for Unity's object model: Object (a destroyed object compares equal to null),
// GameObject, Component, Behaviour, MonoBehaviour and Transform with a real hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppSystem.Object
    {
        internal bool Destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags;

        static bool IsNull(Object o) => o is null || o.Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && IsNull(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Destroy acts at once, the same as DestroyImmediate, whereas Unity defers Object.Destroy
        /// until after the current update loop; here the object compares equal to null right after
        /// the call.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (IsNull(o)) return;
            // Destroying a Transform here destroys its whole GameObject; Unity refuses to destroy
            // a Transform and logs an error instead.
            if (o is GameObject go) go.DestroyTree();
            else if (o is Transform t) t.gameObject.DestroyTree();
            else if (o is Component c) { c.Destroyed = true; c.gameObject.Components.Remove(c); }
            else o.Destroyed = true;
        }

        public static void DontDestroyOnLoad(Object o)
        {
            if (o is GameObject go) go.KeepOnLoad = true;
            else if (o is Component c) c.gameObject.KeepOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var srcGo = original is GameObject g ? g : ((Component)(object)original).gameObject;
            var map = new Dictionary<object, object>();
            // The copy's root keeps the original's name here; Unity appends (Clone) to it.
            var copy = srcGo.CloneTree(map);
            foreach (var pair in map.ToList()) if (pair.Value is Component c) Remap(c, map);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = srcGo.transform.localPosition;
            copy.transform.localRotation = srcGo.transform.localRotation;
            return (T)map[original];
        }

        // The copy's references to parts of the original point to the copy's own parts.
        static void Remap(Component c, Dictionary<object, object> map)
        {
            for (var t = c.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    if (v == null) continue;
                    if (map.TryGetValue(v, out var mapped)) f.SetValue(c, mapped);
                    else if (v is Array arr && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        var na = (Array)arr.Clone();
                        for (int i = 0; i < na.Length; i++)
                            if (na.GetValue(i) is object e && map.TryGetValue(e, out var m)) na.SetValue(m, i);
                        f.SetValue(c, na);
                    }
                }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool KeepOnLoad;
        bool _active = true;
        public Transform transform { get; }
        public string tag = "Untagged";
        public int layer;
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            StandIn.World.Objects.Add(this);
        }

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes; no OnEnable or OnDisable runs on the object's behaviours, unlike
        /// Unity.
        /// </summary>
        public void SetActive(bool v) => _active = v;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            // No Awake or OnEnable runs on the new component, unlike Unity's AddComponent.
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
            => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, List<T> list, bool inactive) where T : class
        {
            if (!inactive && !go.activeInHierarchy) return;
            list.AddRange(go.Components.OfType<T>());
            foreach (var ch in go.transform.Children.ToList()) Collect(ch.gameObject, list, inactive);
        }
        /// <summary>
        /// includeInactive is ignored and components on inactive objects are returned too, whereas
        /// Unity skips inactive objects unless includeInactive is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false) where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        internal void DestroyTree()
        {
            foreach (var ch in transform.Children.ToList()) ch.gameObject.DestroyTree();
            foreach (var c in Components) c.Destroyed = true;
            transform.SetParent(null, true);
            Destroyed = true;
            StandIn.World.Objects.Remove(this);
        }

        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var copy = new GameObject(name) { tag = tag, layer = layer, _active = _active };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            foreach (var c in Components)
            {
                if (c is Transform) continue;
                var cc = c.CloneComponent();
                cc.gameObject = copy;
                copy.Components.Add(cc);
                map[c] = cc;
            }
            foreach (var ch in transform.Children)
                ch.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInParent<T>(includeInactive);
        internal virtual Component CloneComponent() { var c = (Component)MemberwiseClone(); c.RenewPointer(); return c; }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        internal override Component CloneComponent() => throw new InvalidOperationException();

        public Transform parent { get => _parent; set => SetParent(value, true); }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var pos = position; var rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        /// <summary>
        /// No scale is applied, unlike Unity's TransformPoint, which also applies the transform's
        /// scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
    }
}
