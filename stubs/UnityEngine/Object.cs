// Stand-in for UnityEngine's core objects: Object, GameObject, Component, Behaviour,
// MonoBehaviour and Transform. A GameObject keeps its components and its children;
// AddComponent creates the component and runs its Awake and OnEnable; PlayerLoop.RunFrame runs
// the frame (fixed steps, Start, Update, coroutines, LateUpdate). SetActive and enabled fire
// OnEnable/OnDisable; Instantiate clones an object with its children and component fields;
// Destroy runs OnDisable/OnDestroy at once (the engine waits for the frame's end). A destroyed
// object compares equal to null, as in the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        internal bool destroyed;
        internal static readonly List<Object> registry = new List<Object>();
        static int nextId;
        readonly int id = ++nextId;

        public Object() { registry.Add(this); }

        string name_ = "";

        /// <summary>A component's name is its object's name.</summary>
        public string name
        {
            get => this is Component c && c.owner != null ? c.owner.name : name_;
            set { if (this is Component c && c.owner != null) c.owner.name = value; else name_ = value; }
        }

        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray()) Destroy(c);
                go.transform.SetParent(null);
                go.scene.roots.Remove(go);
            }
            else if (obj is Component c)
            {
                // Unlike Unity, which refuses to destroy a Transform component and logs an error,
                // this stub also accepts a Transform here and takes it out of its object's
                // component list.
                if (c is MonoBehaviour mb)
                {
                    if (mb.isActiveAndEnabled && mb.awoken) PlayerLoop.Send(mb, "OnDisable");
                    if (mb.awoken) PlayerLoop.Send(mb, "OnDestroy");
                    mb.routines.Clear();
                }
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
            registry.Remove(obj);
        }

        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) Destroy(obj);
            else PlayerLoop.later.Add((Time.time + t, () => Destroy(obj)));
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored, so an asset is destroyed either way;
        /// Unity refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Destroy(obj);

        /// <summary>Moves the object's root into the scene that outlives scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            SceneManager.Move(go.transform.root.gameObject, SceneManager.persistent);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        {
            var copy = Clone(original, parent, false, false);
            var t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) t.SetPositionAndRotation(position, rotation);
            Wake(copy);
            return (T)copy;
        }

        static Object Clone(Object original, Transform parent, bool worldPositionStays, bool wake = true)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var clone = CloneTree(go, map);
            clone.name = go.name + "(Clone)";
            foreach (var pair in map) if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            var t = clone.transform;
            if (parent != null && worldPositionStays)
            {
                Vector3 p = go.transform.position, s = go.transform.lossyScale; Quaternion r = go.transform.rotation;
                t.SetParent(parent, false);
                t.position = p; t.rotation = r; t.localScale = Vector3.Scale(t.localScale, Div(s, t.lossyScale));
            }
            else if (parent != null) t.SetParent(parent, false);
            else SceneManager.Move(clone, SceneManager.GetActiveScene());
            if (wake) Wake(clone);
            return original is Component c ? map[c] : clone;
        }

        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x != 0 ? a.x / b.x : 0, b.y != 0 ? a.y / b.y : 0, b.z != 0 ? a.z / b.z : 0);

        static void Wake(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null && go.activeInHierarchy) go.Activate(true);
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name) { layer = src.layer, tag = src.tag, activeSelf = src.activeSelf, hideFlags = src.hideFlags };
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.owner = dst;
                if (c is Behaviour b) ((Behaviour)copy).enabledField = b.enabledField;
                dst.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.children) CloneTree(child.gameObject, map).transform.SetParent(dst.transform, false);
            return dst;
        }

        /// <summary>Copies the component's own fields, pointing references inside the copied tree at the copies.</summary>
        static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != null && !IsCore(t); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType) { f.SetValue(dst, f.GetValue(src)); continue; }
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        static bool IsCore(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a when a.GetType().GetElementType() is Type e && (typeof(Object).IsAssignableFrom(e) || e.IsValueType || e == typeof(string)):
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(arr.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) list.Add(CopyValue(x, map));
                    return list;
                default: return v;
            }
        }

        /// <summary>
        /// The sort mode is ignored in both overloads, so results come in the registry's order of
        /// creation; Unity orders them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => Find<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T FindObjectOfType<T>() where T : Object => Find<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => Find<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => Find<T>(false).FirstOrDefault();

        /// <summary>Live objects in scenes (assets such as sprites and clips count too when asked for).</summary>
        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object =>
            registry.OfType<T>().Where(o => !o.destroyed && (o is GameObject g ? includeInactive || g.activeInHierarchy
                : o is Component c ? c.owner != null && (includeInactive || c.gameObject.activeInHierarchy && (c is not Behaviour b || b.enabled)) : true)).ToList();

        static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Scene scene_;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            transform.owner = this;
            this.components.Add(transform);
            SceneManager.Move(this, SceneManager.GetActiveScene());
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public Scene scene => transform.root.gameObject.scene_;
        public bool isStatic { get; set; }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy) Activate(value);
        }

        /// <summary>Runs Awake (first time) and OnEnable, or OnDisable, down the tree's active part.</summary>
        internal void Activate(bool on)
        {
            foreach (var mb in components.OfType<MonoBehaviour>().ToArray())
            {
                if (mb.destroyed) continue;
                if (on && !mb.awoken) { mb.awoken = true; PlayerLoop.Send(mb, "Awake"); }
                if (mb.enabled && !mb.destroyed) PlayerLoop.Send(mb, on ? "OnEnable" : "OnDisable");
                if (!on) mb.routines.Clear();
            }
            foreach (var child in transform.children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Activate(on);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.owner = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.awoken = true;
                PlayerLoop.Send(mb, "Awake");
                if (mb.enabled && !mb.destroyed) PlayerLoop.Send(mb, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Tree().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.components.OfType<T>());
            return found.ToArray();
        }

        /// <summary>Calls the named method on every behaviour of this object.</summary>
        public void SendMessage(string methodName, object value = null)
        {
            // A message that no behaviour on the object defines is silently dropped here, while
            // Unity's SendMessage, with its default RequireReceiver option, logs an error when
            // nothing receives it.
            foreach (var mb in components.OfType<MonoBehaviour>().ToArray())
            {
                var m = mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length <= 1);
                m?.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { value });
            }
        }

        /// <summary>An active object by name, or by path of names from a root ("A/B").</summary>
        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var root in SceneManager.AllRoots().Where(g => g.name == parts[0] && g.activeInHierarchy))
                {
                    var t = root.transform.Find(parts[1]);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Find<GameObject>(false).FirstOrDefault(g => g.name == name);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.tag == t;

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null) => owner.SendMessage(methodName, value);
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (this is MonoBehaviour mb && owner != null && owner.activeInHierarchy && mb.awoken)
                {
                    PlayerLoop.Send(mb, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => enabledField && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unity logs this error and returns null instead of throwing, so code that starts a
            // coroutine on an inactive object goes on running there but stops at this exception in
            // the stub.
            if (!isActiveAndEnabled) throw new InvalidOperationException($"Coroutine couldn't be started because the game object '{name}' is inactive!");
            var c = new Coroutine(this, routine);
            routines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; routines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) => StopCoroutine(routines.FirstOrDefault(c => c.root == routine));
        /// <summary>
        /// Invoke and InvokeRepeating are also coroutines in this stub, so this also cancels
        /// pending invokes; in Unity, StopAllCoroutines leaves invokes running and only
        /// CancelInvoke stops them.
        /// </summary>
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; routines.Clear(); }

        /// <summary>Calls the named method after the delay, from the frame loop.</summary>
        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            IEnumerator Run()
            {
                yield return new WaitForSeconds(time);
                // SendMessage calls the method on every behaviour of the object that has it, while
                // Unity's Invoke calls it only on this behaviour; the repeating loop also stops
                // whenever the object goes inactive, because deactivation clears the routines
                // list.
                do { SendMessage(methodName); if (repeatRate >= 0f) yield return new WaitForSeconds(repeatRate); } while (repeatRate >= 0f);
            }
            var c = StartCoroutine(Run());
            c.invoke = methodName;
        }

        public void CancelInvoke() => routines.RemoveAll(c => c.invoke != null && (c.done = true));
        public void CancelInvoke(string methodName) => routines.RemoveAll(c => c.invoke == methodName && (c.done = true));
        public bool IsInvoking(string methodName) => routines.Any(c => c.invoke == methodName);
    }

    /// <summary>The space a position or move is given in.</summary>
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get => parent_; set => SetParent(value); }
        Transform parent_;
        public Transform root => parent_ == null ? this : parent_.root;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent_ == null ? localPosition : parent_.TransformPoint(localPosition);
            set => localPosition = parent_ == null ? value : parent_.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent_ == null ? localRotation : parent_.rotation * localRotation;
            set => localRotation = parent_ == null ? value : Quaternion.Inverse(parent_.rotation) * value;
        }

        public Vector3 lossyScale => parent_ == null ? localScale : Vector3.Scale(parent_.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(p, lossyScale);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(s.x != 0 ? local.x / s.x : 0, s.y != 0 ? local.y / s.y : 0, s.z != 0 ? local.z / s.z : 0);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        /// <summary>The world direction in local space: turned back by the rotation, not scaled.</summary>
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        /// <summary>World to local space: the inverse of position, rotation and lossy scale.</summary>
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Quaternion back = Quaternion.Inverse(rotation);
                Vector3 s = lossyScale;
                Vector3 Local(Vector3 w)
                {
                    Vector3 r = back * w;
                    return new Vector3(s.x != 0 ? r.x / s.x : 0, s.y != 0 ? r.y / s.y : 0, s.z != 0 ? r.z / s.z : 0);
                }
                Vector3 cx = Local(Vector3.right), cy = Local(Vector3.up), cz = Local(Vector3.forward), t = -Local(position);
                return new Matrix4x4
                {
                    m00 = cx.x, m01 = cy.x, m02 = cz.x, m03 = t.x,
                    m10 = cx.y, m11 = cy.y, m12 = cz.y, m13 = t.y,
                    m20 = cx.z, m21 = cy.z, m22 = cz.z, m23 = t.z,
                    m33 = 1f,
                };
            }
        }
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(v, lossyScale);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void Translate(Vector3 d) => position += rotation * d;
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parent_ == null ? 0 : parent_.children.IndexOf(this);
        public void SetAsLastSibling() { if (parent_ != null) { parent_.children.Remove(this); parent_.children.Add(this); } }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parent_) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal IEnumerable<Transform> Tree() => new[] { this }.Concat(children.ToList().SelectMany(c => c.Tree()));

        /// <summary>A child by name, or by path of names ("A/B").</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part || c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || p != null && p.IsChildOf(this)) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool was = owner.activeInHierarchy;
            if (parent_ == null) owner.scene_.roots.Remove(owner);
            parent_?.children.Remove(this);
            parent_ = p;
            if (p != null) p.children.Add(this);
            else SceneManager.Move(owner, owner.scene_.IsValid() ? owner.scene_ : SceneManager.GetActiveScene());
            if (worldPositionStays)
            {
                rotation = rot; position = pos;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ps.x != 0 ? scale.x / ps.x : 0, ps.y != 0 ? scale.y / ps.y : 0, ps.z != 0 ? scale.z / ps.z : 0);
            }
            if (was != owner.activeInHierarchy) owner.Activate(!was);
        }

        public void DetachChildren() { foreach (var c in children.ToArray()) c.SetParent(null); }
    }

    /// <summary>
    /// The engine's frame loop, which the host example drives. Each frame advances Time, runs the
    /// fixed steps (FixedUpdate, physics), Start on behaviours that have not started, Update,
    /// the coroutines, the animators, particles, audio and directors, then LateUpdate; each only
    /// while enabled and on an active object. An exception in a message is logged and the frame goes on.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<(float at, Action run)> later = new List<(float, Action)>();

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = Math.Min(deltaTime, Time.maximumDeltaTime) * Time.timeScale;
            Time.time += Time.deltaTime;
            while (Time.timeScale > 0f && Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                foreach (var mb in Ready()) if (mb.started) Send(mb, "FixedUpdate");
                Physics2D.Simulate(Time.fixedDeltaTime);
                Time.inFixedTimeStep = false;
            }
            foreach (var mb in Ready())
            {
                if (mb.started) continue;
                mb.started = true;
                Send(mb, "Start");
            }
            foreach (var mb in Ready()) if (mb.started) Send(mb, "Update");
            foreach (var mb in Ready()) foreach (var c in mb.routines.ToArray()) if (!c.done && c.Ready()) c.Step();
            Animator.TickAll(Time.deltaTime, deltaTime);
            ParticleSystem.TickAll(Time.deltaTime, deltaTime);
            AudioSource.TickAll(deltaTime);
            Playables.PlayableDirector.TickAll(Time.deltaTime, deltaTime);
            foreach (var mb in Ready()) if (mb.started) Send(mb, "LateUpdate");
            foreach (var due in later.Where(l => l.at <= Time.time).ToList()) { later.Remove(due); due.run(); }
        }

        static List<MonoBehaviour> Ready() => Object.registry.OfType<MonoBehaviour>().Where(mb => !mb.destroyed && mb.owner != null && mb.awoken && mb.isActiveAndEnabled).ToList();

        internal static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo method = null;
            for (var t = mb.GetType(); method == null && t != null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            try
            {
                if (method == null) return;
                if (method.ReturnType == typeof(IEnumerator)) mb.StartCoroutine((IEnumerator)method.Invoke(mb, null));
                else method.Invoke(mb, null);
            }
            catch (TargetInvocationException e) { Debug.LogError($"{mb.GetType().Name}.{message}: {e.InnerException}"); }
        }
    }
}
