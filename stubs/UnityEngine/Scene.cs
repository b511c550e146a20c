// Stand-in for the Unity engine (UnityEngine), which no registry serves: not Unity's code.
// Game objects, components, transforms and a plain host loop (UnityHost) that sends the
// message methods the way the engine does, with only the members that this project's
// components, its example and its tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    public class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent)
        {
        }
    }

    public class ExecuteInEditMode : Attribute
    {
    }

    public class Object
    {
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public string name;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf != value)
            {
                activeSelf = value;
                transform.Refresh();
            }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            UnityHost.m_components.Add(component);
            (component as Behaviour)?.UpdateState();
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            transform.Collect(found, includeInactive);
            return found.ToArray();
        }
    }

    // Position and rotation, local to the parent; no scale.
    public class Transform : Component
    {
        private readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        // Setting the parent keeps the world position and rotation, as in Unity.
        public Transform parent
        {
            get => m_parent;
            set
            {
                Vector3 worldPosition = position;
                Quaternion worldRotation = rotation;
                m_parent?.m_children.Remove(this);
                m_parent = value;
                m_parent?.m_children.Add(this);
                position = worldPosition;
                rotation = worldRotation;
                Refresh();
            }
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition;
            set => localPosition = m_parent == null
                ? value
                : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Transform root => m_parent == null ? this : m_parent.root;

        public bool IsChildOf(Transform parent) => this == parent || (m_parent != null && m_parent.IsChildOf(parent));

        public Vector3 InverseTransformPoint(Vector3 position) =>
            Quaternion.Inverse(rotation) * (position - this.position);

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        internal void Collect<T>(List<T> found, bool includeInactive)
        {
            if (includeInactive || gameObject.activeInHierarchy)
            {
                found.AddRange(gameObject.m_components.OfType<T>());
                for (int i = 0; i < m_children.Count; i++)
                {
                    m_children[i].Collect(found, includeInactive);
                }
            }
        }

        // Brings the behaviours of this object and its children up to date with
        // their activation (Awake, OnEnable, OnDisable); parents first.
        internal void Refresh()
        {
            for (int i = 0; i < gameObject.m_components.Count; i++)
            {
                (gameObject.m_components[i] as Behaviour)?.UpdateState();
            }
            for (int i = 0; i < m_children.Count; i++)
            {
                m_children[i].Refresh();
            }
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        private bool m_awoken;
        private bool m_live;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                m_enabled = value;
                UpdateState();
            }
        }

        public bool isActiveAndEnabled => m_enabled && gameObject.activeInHierarchy;

        // Awake once, when the object is first active in the hierarchy; then
        // OnEnable / OnDisable whenever isActiveAndEnabled changes.
        internal void UpdateState()
        {
            if (!m_awoken && gameObject.activeInHierarchy)
            {
                m_awoken = true;
                SendMessage("Awake");
            }
            bool live = m_awoken && isActiveAndEnabled;
            if (live != m_live)
            {
                m_live = live;
                SendMessage(live ? "OnEnable" : "OnDisable");
            }
        }

        internal void SendMessage(string methodName)
        {
            // Unlike Unity's Component.SendMessage, which reaches every script on the object and
            // reports a missing receiver, this calls the named method on this behaviour alone and
            // does nothing if there is none.
            MethodInfo method = GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string methodName, float time)
        {
            UnityHost.m_invokes.Add((this, methodName, Time.time + time));
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Application
    {
        /// <summary>
        /// Always true here; in Unity it is false for code that runs in the editor outside play
        /// mode, as ExecuteInEditMode components can.
        /// </summary>
        public static bool isPlaying => true;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    // The host's part of the engine's player loop, which a program or a test drives.
    public static class UnityHost
    {
        internal static readonly List<Component> m_components = new List<Component>();
        internal static readonly List<(MonoBehaviour target, string methodName, float time)> m_invokes =
            new List<(MonoBehaviour, string, float)>();
        private static float m_fixedTime;

        // Unloads the scene (its objects are deactivated and forgotten) and sets the clock back.
        public static void Reset()
        {
            foreach (Transform t in m_components.OfType<Transform>().Where(t => t.parent == null).ToArray())
            {
                t.gameObject.SetActive(false);
            }
            m_components.Clear();
            m_invokes.Clear();
            m_fixedTime = 0f;
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.fixedDeltaTime = 0.02f;
        }

        // One frame: FixedUpdate at the fixed step, due Invokes, the particle
        // simulation, then LateUpdate.
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            for (m_fixedTime += deltaTime; m_fixedTime >= Time.fixedDeltaTime; m_fixedTime -= Time.fixedDeltaTime)
            {
                Send("FixedUpdate");
            }

            foreach (var due in m_invokes.Where(i => i.time <= Time.time).ToArray())
            {
                m_invokes.Remove(due);
                if (due.target.isActiveAndEnabled)
                {
                    due.target.SendMessage(due.methodName);
                }
            }

            foreach (ParticleSystem system in Active<ParticleSystem>())
            {
                system.Simulate(deltaTime);
            }
            Send("LateUpdate");
        }

        internal static T[] Active<T>() where T : Component =>
            m_components.OfType<T>().Where(c => c.gameObject.activeInHierarchy).ToArray();

        internal static T[] Enabled<T>() where T : Behaviour =>
            m_components.OfType<T>().Where(b => b.isActiveAndEnabled).ToArray();

        private static void Send(string methodName)
        {
            foreach (Behaviour behaviour in Enabled<Behaviour>())
            {
                behaviour.SendMessage(methodName);
            }
        }
    }
}
