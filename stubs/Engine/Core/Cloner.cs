// Stand-in for Unity's Instantiate: a deep copy of a GameObject tree. As Unity's serializer does,
// it copies the serialized fields of scripts (public or [SerializeField], of serializable types),
// leaves the others at their initial values, and points references to objects inside the tree
// at their copies. The engine's own components copy all of their state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// CloneTree lets CopyObjects build the whole copied hierarchy and map each original to its
    /// copy before CopyFields runs, so a reference to any object in the tree finds its copy, with
    /// EngineHost.Loading held set until the copy is complete.
    /// </summary>
    internal static class Cloner
    {
        internal static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            map = map ?? new Dictionary<Object, Object>();
            bool loading = EngineHost.Loading;
            EngineHost.Loading = true;
            GameObject copy;
            List<(Component, Component)> pairs = new List<(Component, Component)>();
            try
            {
                copy = CopyObjects(original, null, map, pairs);
                copy.name = original.name + "(Clone)";
                foreach ((Component from, Component to) in pairs) CopyFields(from, to, map);
            }
            finally
            {
                EngineHost.Loading = loading;
            }
            if (!loading && copy.activeInHierarchy) Lifecycle.SceneLoaded(new[] { copy });
            return copy;
        }

        static GameObject CopyObjects(GameObject original, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            GameObject copy = new GameObject(original.name);
            copy.activeSelfFlag = original.activeSelfFlag;
            map[original] = copy;
            map[original.transform] = copy.transform;
            pairs.Add((original.transform, copy.transform));
            if (parent != null)
            {
                copy.transform.parentTransform = parent;
                parent.children.Add(copy.transform);
            }
            foreach (Component c in original.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component nc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(nc);
                map[c] = nc;
                pairs.Add((c, nc));
            }
            foreach (Transform child in original.transform.children)
            {
                CopyObjects(child.gameObject, copy.transform, map, pairs);
            }
            return copy;
        }

        static bool IsEngineType(Type t) { return t.Assembly == typeof(Object).Assembly; }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).enabledFlag = fb.enabledFlag;
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != null; t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (engine ? IsTreeField(f) : !IsSerialized(f)) continue;
                    f.SetValue(to, Copy(f.GetValue(from), f.FieldType, map, engine, 0));
                }
            }
        }

        /// <summary>The Transform's links into the tree, which CopyObjects already set.</summary>
        static bool IsTreeField(FieldInfo f)
        {
            return f.DeclaringType == typeof(Transform) && (f.Name == "parentTransform" || f.Name == "children");
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return IsSerializableType(f.FieldType);
        }

        static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(UnityEventBase).IsAssignableFrom(t)) return true;
            if (t.IsArray) return IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            if (IsEngineType(t) && t.IsValueType) return true;
            return t.IsSerializable && !t.IsGenericType;
        }

        static object Copy(object value, Type type, Dictionary<Object, Object> map, bool engine, int depth)
        {
            // A null field stays null, unlike Unity, whose serializer gives a null field of a
            // serializable class a new instance.
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type vt = value.GetType();
            if (vt.IsPrimitive || vt.IsEnum || value is string || depth > 8) return value;
            if (value is UnityEventBase ev) return ev.CloneFor(map);
            if (value is Array arr)
            {
                Array na = Array.CreateInstance(vt.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) na.SetValue(Copy(arr.GetValue(i), vt.GetElementType(), map, engine, depth + 1), i);
                return na;
            }
            if (value is IList list && vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList nl = (IList)Activator.CreateInstance(vt);
                foreach (object item in list) nl.Add(Copy(item, vt.GetGenericArguments()[0], map, engine, depth + 1));
                return nl;
            }
            // Structs are kept whole, so object references inside a custom struct still point at
            // the originals, where Unity points them at their copies.
            if (vt.IsValueType || engine) return value;
            if (!IsSerializableType(vt)) return null;
            object copy = Activator.CreateInstance(vt, true);
            foreach (FieldInfo f in vt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (IsSerialized(f)) f.SetValue(copy, Copy(f.GetValue(value), f.FieldType, map, false, depth + 1));
            }
            return copy;
        }

        /// <summary>A delegate of a persistent listener, pointed at the copy of its target.</summary>
        internal static Delegate Remap(Delegate d, Dictionary<Object, Object> map)
        {
            if (d.Target is Object o && map.TryGetValue(o, out Object mapped))
            {
                return Delegate.CreateDelegate(d.GetType(), mapped, d.Method);
            }
            return d;
        }
    }
}
