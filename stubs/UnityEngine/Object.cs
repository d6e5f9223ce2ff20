// Stand-in for UnityEngine's core objects: Object, GameObject, Component, Behaviour,
// MonoBehaviour and Transform. A GameObject keeps its components and its children;
// AddComponent creates the component and runs its Awake; PlayerLoop.RunFrame runs Start once,
// then Update, on each live behaviour; Destroy runs OnDestroy at once (the engine waits for the
// frame's end). A destroyed object compares equal to null, as in the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; } = "";

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray()) Destroy(c);
                go.transform.SetParent(null);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken) PlayerLoop.Send(mb, "OnDestroy");
                c.gameObject.components.Remove(c);
                PlayerLoop.live.Remove(c as MonoBehaviour);
            }
            obj.destroyed = true;
        }

        static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.owner = this;
            components.Add(transform);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;
        public int layer { get; set; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.owner = this;
            c.name = name;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                PlayerLoop.live.Add(mb);
                mb.awoken = true;
                PlayerLoop.Send(mb, "Awake");
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;

        public T GetComponent<T>() => owner.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 position { get; set; } public Vector3 localPosition { get; set; } public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 lossyScale { get; set; } = Vector3.one; public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(p, lossyScale);
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    /// <summary>
    /// The engine's frame loop, which the host example drives: each frame runs Start on the
    /// behaviours that have not started, then Update on every live one, each only while enabled
    /// and on an active object. An exception in a message is logged and the frame goes on.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        public static void RunFrame()
        {
            foreach (var mb in Ready())
            {
                if (mb.started) continue;
                mb.started = true;
                Send(mb, "Start");
            }
            foreach (var mb in Ready()) if (mb.started) Send(mb, "Update");
        }

        static List<MonoBehaviour> Ready() => live.Where(mb => !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy).ToList();

        internal static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo method = null;
            for (var t = mb.GetType(); method == null && t != null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            try { method?.Invoke(mb, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  :     Unity] {mb.GetType().Name}.{message}: {e.InnerException}"); }
        }
    }
}

namespace UnityEngine { [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)] public class RequireComponent : System.Attribute { public RequireComponent(System.Type t) {} } }
