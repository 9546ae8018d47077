/*
 * A plain stand-in for the Unity engine, so that the plugin builds and runs here: vectors and
 * rotations, game objects whose components get Awake on AddComponent, and SendMessage, through
 * which a host calls Update and OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized
        {
            get
            {
                float length = (float)Math.Sqrt(sqrMagnitude);
                return length > 1e-5f ? this * (1f / length) : zero;
            }
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) =>
            new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) =>
            new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Quaternion
    {
        float x, y, z, w;
        // Degrees, applied about z, then x, then y, as Unity does.
        public static Quaternion Euler(float x, float y, float z)
        {
            double h = Math.PI / 360.0;
            float sx = (float)Math.Sin(x * h), cx = (float)Math.Cos(x * h);
            float sy = (float)Math.Sin(y * h), cy = (float)Math.Cos(y * h);
            float sz = (float)Math.Sin(z * h), cz = (float)Math.Cos(z * h);
            return new Quaternion {
                x = cy * sx * cz + sy * cx * sz, y = sy * cx * cz - cy * sx * sz,
                z = cy * cx * sz - sy * sx * cz, w = cy * cx * cz + sy * sx * sz
            };
        }
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 axis = new Vector3(q.x, q.y, q.z), t = Vector3.Cross(axis, v) * 2f;
            return v + t * q.w + Vector3.Cross(axis, t);
        }
    }

    public class Object
    {
        public string name;
    }

    public class GameObject : Object
    {
        readonly List<Component> m_components = new List<Component>();
        public readonly Transform transform;
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            Call(component, "Awake");
            return component;
        }
        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
                if (component is T found) return found;
            return default(T);
        }
        /// <summary>
        /// Methods are found by reflection on each component, non-public ones included, and a
        /// message that no component handles does nothing here, unlike Unity, which by default logs
        /// an error when it finds no receiver.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in m_components.ToArray()) Call(component, methodName);
        }
        static void Call(Component component, string methodName)
        {
            component.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position;
    }

    /// <summary>
    /// Plain fields only: nothing here moves a body by its velocities, unlike Unity, where the
    /// physics engine does.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 position, linearVelocity, angularVelocity;
        public bool isKinematic;
    }
}
