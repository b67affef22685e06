// Stand-in for Unity's object model and player loop (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour, Transform, coroutines): one static scene that the host steps a frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        // Every live object, in the order it was made.
        internal static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;
        private string _name = "";

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        // There is one scene and it is never unloaded.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();

        // Unity's null: a destroyed object compares equal to null.
        private static bool IsNull(Object o) => (object)o == null || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        // Assets included: everything loaded, in the scene or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
        }

        public Transform transform { get; }
        public int layer { get; set; }

        // Awake runs at once, as Unity runs it for an active object.
        public T AddComponent<T>() where T : Component
        {
            T c = (T)Attach((Component)Activator.CreateInstance(typeof(T), true));
            if (c is ParticleSystem) Attach(new ParticleSystemRenderer());
            PlayerLoop.Send(c, "Awake");
            return c;
        }

        private Component Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        internal List<Component> Components => _components;

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in _components.ToArray()) Destroy(c);
            transform.SetParent(null);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // This object's components and those of everything under it, depth first.
        public T[] GetComponentsInChildren<T>() =>
            transform.SelfAndDescendants().SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray();

        internal override void OnDestroyed()
        {
            if (this is MonoBehaviour m) PlayerLoop.Stop(m);
            PlayerLoop.Send(this, "OnDestroy");
            gameObject.Components.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs to its first yield now, like Unity, then resumes at the end of each frame it waits for.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Owner = this, Routine = routine };
            if (routine.MoveNext()) PlayerLoop.Waiting.Add(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine) { PlayerLoop.Waiting.Remove(routine); }
    }

    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;

        internal IEnumerable<Transform> Children => _children;
        internal IEnumerable<Transform> SelfAndDescendants() => new[] { this }.Concat(_children.SelectMany(c => c.SelfAndDescendants()));

        public Transform parent => _parent;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }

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

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        // The world pose stays where it is, as Unity's default.
        public void SetParent(Transform parent)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            _parent?._children.Add(this);
            position = p;
            rotation = r;
        }

        public Vector3 TransformPoint(Vector3 local) => position + rotation * local;
        public Vector3 InverseTransformPoint(Vector3 world) => Quaternion.Inverse(rotation) * (world - position);

        public bool IsChildOf(Transform parent) => this == parent || (_parent != null && _parent.IsChildOf(parent));
    }

    /// <summary>
    /// The host's side of the engine: it calls Frame once a frame. Each frame advances Time, then runs
    /// every live, enabled behaviour's Update, then LateUpdate, then OnGUI, then resumes the coroutines
    /// waiting for the end of the frame, and ends the frame's key presses.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<Coroutine> Waiting = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Frame(float unscaledDeltaTime)
        {
            Time.Advance(unscaledDeltaTime);
            Broadcast("Update");
            Broadcast("LateUpdate");
            GUI.BeginFrame();
            Broadcast("OnGUI");
            GUI.EndFrame();
            foreach (Coroutine co in Waiting.ToArray())
            {
                if (!Waiting.Contains(co)) continue;
                if (!co.Routine.MoveNext()) Waiting.Remove(co);
            }
            Input.EndFrame();
        }

        /// <summary>An empty scene and a fresh engine: every object destroyed, time, input and settings back to their start.</summary>
        public static void Clear()
        {
            foreach (Object o in Object.Live.ToArray())
                if (o is GameObject go && go.transform.parent == null) Object.Destroy(go);
            foreach (Object o in Object.Live.ToArray()) Object.Destroy(o);
            Waiting.Clear();
            Time.Reset();
            Input.Reset();
            RenderSettings.Reset();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Networking.NetworkServer.active = false;
            RoR2.LocalUserManager.Clear();
            Rewired.ReInput.Clear();
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (b && b.enabled) Send(b, message);
        }

        internal static void Stop(MonoBehaviour owner) { Waiting.RemoveAll(c => c.Owner == owner); }

        // Calls a message method the way Unity finds it: by name, private or not, on the type or a base type.
        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception in a message and carries on with the frame.
                Console.WriteLine($"{e.InnerException.GetType().Name} in {type.Name}.{message}: {e.InnerException.Message}\n{e.InnerException.StackTrace}");
            }
        }
    }
}
