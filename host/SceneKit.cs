// Not Unity: the small kit host/ uses to write a scene in code, as the editor would have saved it.
using System;
using System.Reflection;
using UnityEngine;

namespace Host
{
    public static class SceneKit
    {
        /// <summary>A GameObject under the parent, active unless told otherwise.</summary>
        public static GameObject Obj(string name, Transform parent = null, bool active = true)
        {
            GameObject go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.SetActive(active);
            return go;
        }

        /// <summary>A new GameObject holding one component of type T.</summary>
        public static T Add<T>(string name, Transform parent = null, bool active = true) where T : Component
        {
            return Obj(name, parent, active).AddComponent<T>();
        }

        /// <summary>Sets a serialized field (or property) by name, private ones too, as the inspector does.</summary>
        public static T Set<T>(this T target, string member, object value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                FieldInfo f = t.GetField(member, flags);
                if (f != null)
                {
                    f.SetValue(target, value);
                    return target;
                }
                PropertyInfo p = t.GetProperty(member, flags);
                if (p != null && p.CanWrite)
                {
                    p.SetValue(target, value);
                    return target;
                }
            }
            throw new MissingMemberException(target.GetType().Name, member);
        }

        /// <summary>Reads a field by name, private ones too.</summary>
        public static object Get(this object target, string member)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                FieldInfo f = t.GetField(member, flags);
                if (f != null) return f.GetValue(target);
                PropertyInfo p = t.GetProperty(member, flags);
                if (p != null) return p.GetValue(target);
            }
            throw new MissingMemberException(target.GetType().Name, member);
        }
    }
}
