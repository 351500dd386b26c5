// Stand-in for the Unity engine (not Unity itself): the base of every engine object, with
// Unity's "destroyed equals null" rule, Instantiate and Destroy.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";
        internal bool destroyed;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : false;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Destruction takes effect at once here; Unity completes it after the current frame's
        /// updates.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }

        /// <summary>
        /// The delay is ignored and the object goes at once, unlike Unity, which waits the given
        /// seconds.
        /// </summary>
        public static void Destroy(Object obj, float delay) => Destroy(obj);
        public static void DestroyImmediate(Object obj) => Destroy(obj);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return go.CloneInto(parent) as T;
            if (original is Component c) return c.gameObject.CloneInto(parent).GetComponent(c.GetType()) as T;
            throw new NotSupportedException("Instantiate of " + original?.GetType());
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
    }

    public class Sprite : Object { }

    public class AudioClip : Object
    {
        /// <summary>Seconds; the blank placeholder clips last one second.</summary>
        public float length = 1f;
    }
}
