// Stand-in for the engine's object model: objects, game objects, components, behaviours and transforms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;
        private string _name;

        public Object() { Live.Add(this); }

        public virtual string name { get => _name ?? ""; set => _name = value; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;
        public override int GetHashCode() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.Destroyed, bNull = ReferenceEquals(b, null) || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t > 0f) { Engine.Later(t, () => DestroyImmediate(obj)); return; }
            Engine.EndOfFrame(() => DestroyImmediate(obj));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj == null) return;
            // Destroying a Transform is not refused here. The component is removed from its
            // object's list, and the object's transform lookup then returns the wrong component.
            // Unity logs an error and keeps the Transform.
            obj.Kill();
        }
        internal virtual void Kill() { Destroyed = true; Live.Remove(this); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object moves its whole root hierarchy to the persistent scene here. Unity
            // only accepts root objects, or components on them, and warns for anything else.
            if (go != null) SceneManager.MoveGameObjectToScene(go.transform.root.gameObject, Scene.DontDestroy);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null);
        /// <summary>
        /// worldPositionStays is ignored. The copy always keeps the original's local position,
        /// rotation and scale under the new parent, which matches Unity only when the flag is
        /// false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, null, null);

        private static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original is GameObject go)
            {
                GameObject copy = go.Copy(parent);
                if (position.HasValue) copy.transform.position = position.Value;
                if (rotation.HasValue) copy.transform.rotation = rotation.Value;
                return copy;
            }
            if (original is Component c)
            {
                GameObject copy = (GameObject)Clone(c.gameObject, parent, position, rotation);
                int index = Array.IndexOf(c.gameObject.GetComponents<Component>(), c);
                return copy.GetComponents<Component>()[index];
            }
            var o = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, o, null);
            o.name = original.name + "(Clone)";
            return o;
        }

        /// <summary>Copies the serialized state: fields of the object's classes, with references into the copied hierarchy remapped.</summary>
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.DeclaringType == typeof(Component) || f.DeclaringType == typeof(MonoBehaviour) || f.DeclaringType == typeof(Transform)) continue;
                    // Private fields without SerializeField are copied too. Class instances and
                    // lists of anything other than engine objects are shared by reference, not
                    // duplicated as Unity's serializer would do.
                    if (f.IsNotSerialized) continue;
                    object v = f.GetValue(from);
                    f.SetValue(to, Remap(v, map));
                }
            }
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (map == null || v == null) return v;
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a && a.GetType().GetElementType() is Type et && typeof(Object).IsAssignableFrom(et))
            {
                Array copy = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                return copy;
            }
            if (v is IList list && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in list) copy.Add(Remap(e, map));
                return copy;
            }
            return v;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(o => Engine.InScene(o, true)).ToArray();
        public static Object[] FindObjectsOfType(Type type) => Live.Where(o => type.IsInstanceOfType(o) && Engine.InScene(o, true)).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;
        internal Scene OwnScene;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            OwnScene = SceneManager.GetActiveScene();
            Components.Add(new Transform { Owner = this });
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Scene scene => transform.parent != null ? transform.root.gameObject.OwnScene : OwnScene;
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) transform.ActivationChanged(!was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Owner = this;
            Components.Add(c);
            if (c is MonoBehaviour mb) mb.Born();
            return c;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type t) => transform.GetComponent(t);
        public Component GetComponent(string type) => Components.FirstOrDefault(c => c.GetType().Name == type);
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public Component[] GetComponents(Type t) => transform.GetComponents(t);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => transform.GetComponentsInParent<T>(includeInactive);

        public static GameObject Find(string path)
        {
            foreach (GameObject root in Engine.Roots())
            {
                if (!root.activeInHierarchy) continue;
                string[] parts = path.TrimStart('/').Split(new[] { '/' }, 2);
                if (root.name != parts[0]) continue;
                if (parts.Length == 1) return root;
                Transform t = root.transform.Find(parts[1]);
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            // Unity also finds a plain name anywhere in the loaded scenes.
            if (!path.Contains("/")) return Live.OfType<GameObject>().FirstOrDefault(g => g.name == path && g.activeInHierarchy && Engine.InScene(g, false));
            return null;
        }

        public void SendMessage(string method, object value = null)
        {
            foreach (Component c in Components.ToArray())
            {
                MethodInfo m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A component without the method is skipped silently, and nothing is logged when
                // no component has it. Unity's default options log an error when there is no
                // receiver. Overloads with the same name make GetMethod throw here.
                if (m != null) m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value });
            }
        }

        internal GameObject Copy(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = Shell(this, parent, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) mb.Born();
            return copy;
        }

        private static GameObject Shell(GameObject from, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(parent == null && map.Count == 0 ? from.name + "(Clone)" : from.name) { _active = from._active, layer = from.layer, tag = from.tag };
            if (parent == null && map.Count == 0) go.OwnScene = SceneManager.GetActiveScene();
            map[from] = go;
            map[from.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = from.transform.localPosition;
            go.transform.localRotation = from.transform.localRotation;
            go.transform.localScale = from.transform.localScale;
            foreach (Component c in from.Components.Skip(1))
            {
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.Owner = go;
                go.Components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in from.transform.Children.ToList()) Shell(child.gameObject, go.transform, map);
            return go;
        }

        internal override void Kill()
        {
            Transform t = transform;
            foreach (Transform child in t.Children.ToList()) child.gameObject.Kill();
            if (t.parent != null) t.parent.Children.Remove(t);
            foreach (Component c in Components.Skip(1).ToList()) c.Kill();
            t.Destroyed = true;
            Live.Remove(t);
            base.Kill();
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;
        public override string name { get => Owner?.name ?? ""; set { if (Owner != null) Owner.name = value; } }
        public string tag { get => Owner.tag; set => Owner.tag = value; }
        public bool CompareTag(string t) => Owner.tag == t;

        public T GetComponent<T>()
        {
            foreach (Component c in Owner.Components) if (c is T t && !c.Destroyed) return t;
            return default;
        }
        public Component GetComponent(Type type) => Owner.Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.Destroyed);
        public T[] GetComponents<T>() => Owner.Components.Where(c => !c.Destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => Owner.Components.Where(c => type.IsInstanceOfType(c) && !c.Destroyed).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.GetComponents<T>());
            foreach (Transform child in t.Children) Collect(child, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched here too, while Unity skips inactive objects by
            // default.
            for (Transform t = transform; t != null; t = t.parent) { T c = t.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            // includeInactive is ignored, so inactive objects up the chain are always included.
            // Unity leaves them out when the flag is false.
            for (Transform t = transform; t != null; t = t.parent) found.AddRange(t.GetComponents<T>());
            return found.ToArray();
        }
        public void SendMessage(string method, object value = null) => Owner.SendMessage(method, value);

        internal override void Kill()
        {
            if (this is MonoBehaviour mb && !Destroyed) mb.Dying();
            Owner?.Components.Remove(this);
            base.Kill();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy) mb.Call(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
        internal readonly List<Coroutine> Routines = new List<Coroutine>();

        internal void Born()
        {
            Engine.Behaviours.Add(this);
            // Awake runs as soon as the component is added or copied, even on an inactive object.
            // Unity defers Awake until the object first becomes active.
            Call("Awake");
            if (isActiveAndEnabled) Call("OnEnable");
        }
        internal void Dying()
        {
            Routines.Clear();
            Engine.Behaviours.Remove(this);
            Call("OnDestroy");
        }

        internal void Call(string method)
        {
            MethodInfo m = Engine.Method(GetType(), method);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts even when the object is inactive or the behaviour is disabled.
            // Unity refuses to start a coroutine on an inactive object and logs an error.
            var c = new Coroutine(this, routine);
            Routines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Done = true; Routines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in Routines.Where(c => c.Root == routine).ToList()) StopCoroutine(c); }
        private readonly List<string> _invokes = new List<string>();
        public void Invoke(string method, float time)
        {
            _invokes.Add(method);
            Engine.Later(time, () => { if (this != null && _invokes.Remove(method)) Call(method); });
        }
        public void CancelInvoke() => _invokes.Clear();
        public void CancelInvoke(string method) => _invokes.RemoveAll(m => m == method);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        public void SetSiblingIndex(int index) { if (_parent == null) return; _parent.Children.Remove(this); _parent.Children.Insert(Math.Min(index, _parent.Children.Count), this); }
        public bool IsChildOf(Transform other) { for (Transform t = this; t != null; t = t._parent) if (t == other) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            if (_parent != null) _parent.Children.Remove(this);
            if (_parent != null && p == null) gameObject.OwnScene = _parent.gameObject.scene;
            _parent = p;
            if (p != null) p.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (wasActive != gameObject.activeInHierarchy) ActivationChanged(!wasActive);
        }
        private static float Div(float a, float b) => b == 0f ? a : a / b;

        internal void ActivationChanged(bool nowActive)
        {
            foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
                if (mb.enabled) mb.Call(nowActive ? "OnEnable" : "OnDisable");
            foreach (Transform c in Children.ToList()) if (c.gameObject.activeSelf) c.ActivationChanged(nowActive);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 lossyScale { get { Vector3 s = _localScale; for (Transform p = _parent; p != null; p = p._parent) s = Vector3.Scale(s, p._localScale); return s; } }

        public Matrix4x4 localToWorldMatrix => _parent == null ? Matrix4x4.TRS(_localPosition, _localRotation, _localScale) : _parent.localToWorldMatrix * Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 target) { Vector3 d = target - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform target) => LookAt(target.position);
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
    }
}
