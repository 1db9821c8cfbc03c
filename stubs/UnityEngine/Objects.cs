/*
 * Stand-in for Unity's objects, game objects and components, which can't run here. Nothing is
 * rendered. Frame.Run is the stand-in's own call: it plays one frame of Unity's messages.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Values as the engine's, since they compile into the plugin.
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// As in Unity, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            obj.destroyed = true;
            Component c = obj as Component;
            if (c != null)
            {
                c.gameObject.components.Remove(c);
            }
            GameObject go = obj as GameObject;
            if (go != null)
            {
                foreach (Component k in go.components.ToArray())
                {
                    Destroy(k);
                }
            }
        }

        // There are no scenes to load here, so everything stays anyway.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>
        /// With RectTransform among the types, the object gets a RectTransform, as a UI object does.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform t = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            t.gameObject = this;
            this.components.Add(t);
            transform = t;
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; private set; }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Runs the new component's Awake at once, as Unity does.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            MonoBehaviour b = c as MonoBehaviour;
            if (b != null)
            {
                Frame.live.Add(b);
                Frame.Send(b, "Awake");
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T)
                {
                    return (T)(object)c;
                }
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        /// <summary>
        /// The object's own components and those of everything below it.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found)
        {
            foreach (Component c in t.gameObject.components)
            {
                if (c is T)
                {
                    found.Add((T)(object)c);
                }
            }
            foreach (Transform child in t.children)
            {
                Collect(child, found);
            }
        }

        /// <summary>
        /// The first match on the object or on any object above it.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return default(T);
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                if (parentTransform != null)
                {
                    parentTransform.children.Remove(this);
                }
                parentTransform = value;
                if (value != null)
                {
                    value.children.Add(this);
                }
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        private Vector2 size;

        public RectTransform()
        {
            pivot = new Vector2(0.5f, 0.5f);
        }

        public Vector2 anchoredPosition { get; set; }
        public Vector2 pivot { get; set; }

        // The rect in the object's own space, so its origin sits at minus the pivot.
        public Rect rect
        {
            get { return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal)
            {
                this.size.x = size;
            }
            else
            {
                this.size.y = size;
            }
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
    }

    public sealed class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        // Settable here, as the host picks the screen.
        public static int height { get; set; } = 1080;
    }

    /// <summary>
    /// The stand-in's own frame: Unity's messages, found by name on every live component whether
    /// private or not.
    /// </summary>
    public static class Frame
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        /// <summary>
        /// Start once for each component not yet started, also those added during those Starts,
        /// then LateUpdate, then OnGUI. A click asked for lasts this one frame.
        /// </summary>
        public static void Run(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            live.RemoveAll(b => b.destroyed);
            for (int i = 0; i < live.Count; i++)
            {
                if (!live[i].started)
                {
                    live[i].started = true;
                    Send(live[i], "Start");
                }
            }
            foreach (MonoBehaviour b in live.ToArray())
            {
                Send(b, "LateUpdate");
            }
            GUILayout.Drawn.Clear();
            foreach (MonoBehaviour b in live.ToArray())
            {
                Send(b, "OnGUI");
            }
            GUILayout.Click = null;
        }

        // As in Unity, an error in one script is logged and the rest go on.
        internal static void Send(MonoBehaviour b, string message)
        {
            MethodInfo m = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null || b.destroyed)
            {
                return;
            }
            try
            {
                m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
            }
        }
    }
}
