// Stand-in for the Unity engine: the objects, components and settings that the plug-in calls,
// plus Engine, the frame loop that a host runs (Update on live behaviours, OnDestroy at quit).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        public string name { get; set; } = "";

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object? a, Object? b) => a is null || a.m_destroyed ? b is null || b.m_destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        /// <summary>
        /// Does nothing here; in Unity it keeps the object through scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Destroys at once and calls OnDestroy on the spot, where Unity waits until the end of the
        /// frame; destroying a component here only marks it, leaving it on its object with no
        /// OnDestroy, and child objects are not destroyed.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.m_destroyed = true;
            if (obj is GameObject go && GameObject.s_all.Remove(go))
            {
                foreach (Component component in go.m_components)
                {
                    component.m_destroyed = true;
                    SendMessage(component, "OnDestroy");
                }
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.s_all.SelectMany(go => go.m_components).OfType<T>().ToArray();
        }

        internal static void SendMessage(Component component, string method)
        {
            if (component is MonoBehaviour)
            {
                component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, null);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            s_all.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Sends no OnEnable or OnDisable, which Unity does.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        // Finds active and inactive objects alike, so that a host can read hidden UI too.
        public static GameObject? Find(string name) => s_all.FirstOrDefault(go => go.name == name);

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault()!;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type)!;
            component.gameObject = this;
            m_components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = new Vector3(0f, 0f, 1f);

        public Transform? parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored and position is left as is; Unity, given true, adjusts the
        /// local position to keep the world position.
        /// </summary>
        public void SetParent(Transform? newParent, bool worldPositionStays) => parent = newParent;
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;

        // With both anchors on one line, the size along an axis is the size delta on that axis.
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal)
            {
                sizeDelta.x = size;
            }
            else
            {
                sizeDelta.y = size;
            }
        }
    }

    public sealed class Rigidbody : Component
    {
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public sealed class Canvas : MonoBehaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public static class Time
    {
        // Seconds since the start, set by the host for each frame.
        public static float time { get; set; }
    }

    public static class Application
    {
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }

    public static class Engine
    {
        // One frame: Update on every behaviour of an active object.
        public static void RunFrame()
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                foreach (Component component in go.m_components.ToArray())
                {
                    if (go.activeInHierarchy && !component.m_destroyed)
                    {
                        Object.SendMessage(component, "Update");
                    }
                }
            }
        }

        // At quit every object is destroyed, the newest first.
        public static void Quit()
        {
            foreach (GameObject go in Enumerable.Reverse(GameObject.s_all.ToArray()))
            {
                Object.Destroy(go);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null,
        Vulkan
    }
}
