/*
 * Stand-in for the game engine's UnityEngine.CoreModule, which is not rebuilt: only the engine
 * types that the game stand-in's signatures and the null guard's anchor name. The patcher reads
 * this assembly with Mono.Cecil and never runs it.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public static bool operator ==(Object x, Object y) => ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !ReferenceEquals(x, y);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component { }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public Transform transform => GetComponent<Transform>() ?? AddComponent<Transform>();

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in _components)
                if (c is T found) return found;
            return null;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            _components.Add(c);
            return c;
        }
    }

    public struct Vector3 { public float x, y, z; }

    public struct Quaternion { public float x, y, z, w; }
}
