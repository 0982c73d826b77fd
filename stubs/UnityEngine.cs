// Stand-in for the engine (UnityEngine): objects that compare equal to null once destroyed, components
// whose Update runs every frame, keys and time. The host runs a frame with Engine.RunFrame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // equality is by reference, as in the engine
    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();
        private bool destroyed;
        public string name;

        public Object() { Live.Add(this); }

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.MemberwiseClone();
            Live.Add(copy);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            Live.Remove(obj);
        }

        public static T FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault();
    }
#pragma warning restore CS0660, CS0661

    public class MonoBehaviour : Object
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) { }
    }

    public enum KeyCode { Y, LeftAlt, RightAlt }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Down.Contains(key);
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Components = new List<MonoBehaviour>();

        // One frame: the clock moves on by seconds, the keys are down for this frame, and every
        // added component's Update runs.
        public static void RunFrame(float seconds, params KeyCode[] keys)
        {
            Time.time += seconds;
            Input.Down.UnionWith(keys);
            foreach (MonoBehaviour component in Components.ToList())
                component.GetType().GetMethod("Update")?.Invoke(component, null);
            Input.Down.Clear();
        }
    }
}
