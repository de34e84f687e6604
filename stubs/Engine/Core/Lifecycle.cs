// Stand-in for Unity's message calls: Awake, OnEnable, OnDisable, Start, Update, LateUpdate,
// OnGUI, OnDestroy and OnApplicationFocus are found by name on the script (private ones too) and called
// as Unity calls them. An exception in one is logged and the loop goes on, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, int argCount)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name + argCount), out MethodInfo found)) return found;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
                {
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == argCount);
                    if (found != null) break;
                }
                cache[(type, name + argCount)] = found;
                return found;
            }
        }

        /// <summary>Calls the named message if the script has it; true when it was there.</summary>
        internal static bool Send(Component target, string message, params object[] args)
        {
            MethodInfo m = Find(target.GetType(), message, args.Length);
            if (m == null) return false;
            try
            {
                object result = m.Invoke(target, args);
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return true;
        }

        static bool Live(Behaviour b) { return !b.destroyed && b.go != null && b.go.inScene && !EngineHost.Loading; }

        /// <summary>AddComponent on an active object: Awake, then OnEnable.</summary>
        internal static void Added(Behaviour b)
        {
            if (!Live(b) || !b.go.activeInHierarchy) return;
            Awake(b);
            if (b.enabledFlag) Enable(b);
        }

        internal static void Awake(Behaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Send(b, "Awake");
        }

        static void Enable(Behaviour b)
        {
            if (b.onEnableCalled) return;
            b.onEnableCalled = true;
            Send(b, "OnEnable");
        }

        static void Disable(Behaviour b)
        {
            if (!b.onEnableCalled) return;
            b.onEnableCalled = false;
            Send(b, "OnDisable");
        }

        internal static void EnableChanged(Behaviour b, bool enabled)
        {
            if (!Live(b)) return;
            if (enabled) Enable(b); else Disable(b);
        }

        /// <summary>A GameObject and its children became active or inactive in the hierarchy.</summary>
        internal static void ActiveChanged(GameObject go, bool active)
        {
            if (!go.inScene || EngineHost.Loading) return;
            List<Behaviour> list = new List<Behaviour>();
            go.GetComponentsInChildren(true, list);
            foreach (Behaviour b in list)
            {
                if (b.destroyed || b.go.activeInHierarchy != active) continue;
                if (active)
                {
                    Awake(b);
                    if (b.enabledFlag && b.go.activeInHierarchy) Enable(b);
                }
                else
                {
                    Disable(b);
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
        }

        /// <summary>The scene finished loading: Awake and OnEnable on everything active.</summary>
        internal static void SceneLoaded(IEnumerable<GameObject> roots)
        {
            List<Behaviour> list = new List<Behaviour>();
            foreach (GameObject root in roots.ToArray())
            {
                if (root.destroyed || root.transform.parent != null) continue;
                List<Behaviour> part = new List<Behaviour>();
                root.GetComponentsInChildren(false, part);
                list.AddRange(part);
            }
            foreach (Behaviour b in list)
            {
                if (!b.destroyed && b.go.activeInHierarchy) Awake(b);
            }
            // All Awake calls for the loaded scene run before any OnEnable here, whereas Unity
            // calls each script's OnEnable straight after that script's own Awake, before moving
            // on to the next object.
            foreach (Behaviour b in list)
            {
                if (!b.destroyed && b.enabledFlag && b.go.activeInHierarchy) Enable(b);
            }
        }

        internal static void Destroyed(Component c)
        {
            if (c is Behaviour b)
            {
                if (b.go != null && b.go.inScene)
                {
                    Disable(b);
                    if (b.awoken) Send(b, "OnDestroy");
                }
                if (b is MonoBehaviour mb)
                {
                    mb.StopAllCoroutines();
                    mb.CancelInvoke();
                }
            }
        }
    }
}
