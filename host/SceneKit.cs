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

        /// <summary>
        /// What loading a saved scene leaves in a script's serialized fields: lists, arrays and
        /// strings are never null, [Serializable] classes are created, and each UI field the
        /// scene would have linked (Text, Image, Button, GameObject, ...) that is still empty gets
        /// a blank child object of its own. Links to the game's scripts are left to the caller.
        /// </summary>
        public static T Fill<T>(this T target) where T : Component
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.GetValue(target) != null) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (f.GetCustomAttribute<NonSerializedAttribute>() != null) continue;
                    object value = Blank(f.FieldType, f.Name, target.transform);
                    if (value != null) f.SetValue(target, value);
                }
            }
            return target;
        }

        static object Blank(Type type, string name, Transform parent)
        {
            if (type == typeof(string)) return "";
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>)) return Activator.CreateInstance(type);
            if (type == typeof(GameObject)) return Obj(name, parent);
            if (typeof(Component).IsAssignableFrom(type) && type.Assembly == typeof(GameObject).Assembly && !type.IsAbstract)
            {
                if (type == typeof(Transform) || type == typeof(RectTransform)) return Obj(name, parent).transform;
                Component c = Obj(name, parent).AddComponent(type);
                if (c is UnityEngine.UI.ScrollRect scroll) scroll.content = Obj("Content", c.transform).GetComponent<RectTransform>();
                if (c is UnityEngine.UI.Selectable selectable) selectable.targetGraphic = c.gameObject.AddComponent<UnityEngine.UI.Image>();
                return c;
            }
            if (type.IsClass && !type.IsAbstract && type.IsSerializable && !typeof(UnityEngine.Object).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
            {
                return Activator.CreateInstance(type);
            }
            return null;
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
