// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject, Resources): objects compare equal to null once destroyed,
// GameObjects hold components and a Transform hierarchy, prefabs are assets that never show in the
// scene, and Instantiate copies a whole hierarchy with its components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string _name = "";

        public Object() { Engine.All.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>Destroys at the end of the frame in which the delay has run out.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null || obj.destroyed) return;
            Engine.PendingDestroy.Add((obj, Time.time + t));
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Called on a child, this marks the child's whole root hierarchy as kept. Unity
            // honours DontDestroyOnLoad only for root objects or components on them, and for a
            // child it just warns.
            if (go != null) go.transform.root.gameObject.persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, position, rotation);

        public static T FindObjectOfType<T>() where T : Object
        {
            var all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.SceneObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        internal Object ShallowCopy() => (Object)MemberwiseClone();
        internal virtual void OnDestroyed() { }
    }

    public class ScriptableObject : Object
    {
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> Build = new Dictionary<string, Object>();

        /// <summary>Puts an asset in the build's Resources folder (the game ships these).</summary>
        public static void AddToBuild(string path, Object asset) => Build[path] = asset;

        public static T Load<T>(string path) where T : Object => Build.TryGetValue(path, out var o) ? o as T : null;

        /// <summary>Every live object of the type: scene objects, inactive ones and assets alike.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in Engine.All) if (o is T t && !o.destroyed) found.Add(t);
            return found.ToArray();
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        /// <summary>A prefab: an asset, not a scene object (no Awake, never found in the scene).</summary>
        internal bool asset;
        internal bool persistent;
        bool _active = true;
        public string tag = "Untagged";
        public int layer;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.Objects.Add(this);
        }

        /// <summary>Makes a prefab asset: components added to it get no Awake.</summary>
        public static GameObject Asset(string name) => new GameObject(name) { asset = true };

        public bool activeSelf => _active;
        internal void SetActiveQuiet(bool value) { _active = value; }
        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool inScene => !transform.root.gameObject.asset;

        public void SetActive(bool value)
        {
            _active = value;
            // Activation here sends only Awake. This stub never sends OnEnable or OnDisable, which
            // Unity calls on enabled Behaviours as they become active or inactive.
            if (activeInHierarchy) Engine.AwakeHierarchy(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            c.OnAdded();
            if (activeInHierarchy && inScene) Engine.Awake(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (c is T t && !c.destroyed) return t;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            foreach (var child in go.transform.children.ToArray()) Collect(child.gameObject, found, includeInactive);
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            // The mesh holds only two corner points spanning a unit cube, whereas Unity's
            // primitives come with full triangle meshes.
            mesh.SetVertices(new List<Vector3> { new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f) });
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // Every primitive except the sphere gets a BoxCollider here. Unity gives capsules and
            // cylinders a CapsuleCollider, and planes and quads a MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag => gameObject.tag;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();

        internal bool awoken, started;
        /// <summary>Called when AddComponent adds it (engine components add what they require).</summary>
        internal virtual void OnAdded() { }
        /// <summary>Called on the copy that Instantiate makes, before its Awake.</summary>
        internal virtual void OnCloned() { }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>The engine's bookkeeping and frame loop.</summary>
    public static class Engine
    {
        internal static readonly List<Object> All = new List<Object>();
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<(Object obj, float at)> PendingDestroy = new List<(Object, float)>();

        static GameObject[] _snapshot = new GameObject[0];
        static int _snapshotCount = -1;

        /// <summary>Live scene objects (not assets), in creation order.</summary>
        public static IEnumerable<GameObject> SceneObjects()
        {
            if (_snapshotCount != Objects.Count || (Objects.Count > 0 && _snapshot[_snapshot.Length - 1] != Objects[Objects.Count - 1]))
            {
                _snapshot = Objects.ToArray();
                _snapshotCount = Objects.Count;
            }
            foreach (var go in _snapshot) if (!go.destroyed && go.inScene) yield return go;
        }

        /// <summary>
        /// These six are the only messages this stub ever sends. Unity also calls FixedUpdate,
        /// OnEnable, OnDisable and others, which components never receive here.
        /// </summary>
        static readonly string[] MessageNames = { "Awake", "Start", "Update", "LateUpdate", "OnGUI", "OnDestroy" };
        static readonly Dictionary<Type, Action<Component>[]> Messages = new Dictionary<Type, Action<Component>[]>();

        /// <summary>The component's own methods for the engine's messages (Awake, Update, ...), null where it has none.</summary>
        static Action<Component>[] MessagesOf(Type type)
        {
            if (Messages.TryGetValue(type, out var calls)) return calls;
            calls = new Action<Component>[MessageNames.Length];
            for (int i = 0; i < MessageNames.Length; i++)
            {
                MethodInfo m = null;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(MessageNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                var c = Expression.Parameter(typeof(Component));
                calls[i] = Expression.Lambda<Action<Component>>(Expression.Call(Expression.Convert(c, m.DeclaringType), m), c).Compile();
            }
            return Messages[type] = calls;
        }

        internal static void Send(Component c, string message) => Send(c, Array.IndexOf(MessageNames, message));

        static void Send(Component c, int message)
        {
            var call = MessagesOf(c.GetType())[message];
            if (call == null) return;
            try { call(c); }
            catch (Exception e) { Console.WriteLine($"[Engine] {c.GetType().Name}.{MessageNames[message]} threw: {e}"); }
        }

        internal static void Awake(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            Send(c, "Awake");
        }

        internal static void AwakeHierarchy(GameObject go)
        {
            if (!go.inScene || !go.activeInHierarchy) return;
            foreach (var c in go.components.ToArray()) Awake(c);
            foreach (var child in go.transform.children.ToArray()) AwakeHierarchy(child.gameObject);
        }

        /// <summary>One frame: Start (first time), Update, LateUpdate, OnGUI, then due destroys.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            // Physics advances once per frame by the frame's deltaTime. Unity steps it at a fixed
            // timestep, zero or more times per frame.
            Physics.Simulate(deltaTime);
            var live = new List<Behaviour>();
            foreach (var go in SceneObjects())
                if (go.activeInHierarchy)
                    foreach (var c in go.components) if (c is MonoBehaviour b) live.Add(b);
            foreach (var b in live)
            {
                if (!Runs(b) || b.started) continue;
                b.started = true;
                Send(b, 1);
            }
            foreach (var b in live) if (Runs(b)) Send(b, 2);
            foreach (var b in live) if (Runs(b)) Send(b, 3);
            GUI.BeginFrame();
            foreach (var b in live) if (Runs(b)) Send(b, 4);
            GUI.EndFrame();
            Input.EndFrame();
            DestroyDue();
        }

        static bool Runs(Behaviour b) => b.enabled && !b.destroyed && b.gameObject.activeInHierarchy;

        internal static void DestroyDue()
        {
            var due = PendingDestroy.FindAll(p => p.at <= Time.time);
            PendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var (obj, _) in due) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            // A Transform goes only with its GameObject, as in Unity.
            if (obj is null || obj.destroyed || obj is Transform) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) DestroyNow(c);
                go.transform.SetParent(null, false);
                Finish(go.transform);
                Objects.Remove(go);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c.awoken) Send(c, "OnDestroy");
            }
            Finish(obj);
        }

        static void Finish(Object o)
        {
            o.destroyed = true;
            o.OnDestroyed();
            All.Remove(o);
        }

        /// <summary>A level change: every scene root that is not kept across loads is destroyed.</summary>
        public static void UnloadScene()
        {
            foreach (var go in SceneObjects())
                if (go.transform.parent == null && !go.persistent) DestroyNow(go);
        }

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            if (original is GameObject go) return CloneHierarchy(go, position, rotation);
            if (original is Component c)
            {
                var copy = CloneHierarchy(c.gameObject, position, rotation);
                return copy.components[c.gameObject.components.IndexOf(c)];
            }
            var so = original.ShallowCopy();
            so.name = original.name + "(Clone)";
            All.Add(so);
            return so;
        }

        static GameObject CloneHierarchy(GameObject original, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            foreach (var pair in map) if (pair.Value is Component c) c.OnCloned();
            AwakeHierarchy(copy);
            return copy;
        }

        static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { tag = original.tag, layer = original.layer };
            copy.SetActiveQuiet(original.activeSelf);
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (var c in original.components)
            {
                if (c is Transform || c.destroyed) continue;
                // MemberwiseClone copies every field, including private and non-serialized ones.
                // Unity's Instantiate copies only serialized fields and leaves the others at their
                // initial values.
                var cc = (Component)c.ShallowCopy();
                cc.gameObject = copy;
                cc.awoken = cc.started = false;
                All.Add(cc);
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in original.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>References inside the copied hierarchy point at the copies, as Unity does.</summary>
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                    else if (v is Array arr)
                    {
                        var a = (Array)arr.Clone();
                        for (int i = 0; i < a.Length; i++)
                            if (a.GetValue(i) is Object e && map.TryGetValue(e, out var m)) a.SetValue(m, i);
                        f.SetValue(c, a);
                    }
                    else if (v is IList list && v.GetType().IsGenericType)
                    {
                        var l = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in list) l.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
                        f.SetValue(c, l);
                    }
                }
            }
        }
    }
}
