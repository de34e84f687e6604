// Not part of Unity: the stand-in engine's side that Unity's player would hold. The host program
// and the tests use it to build a scene (BuildScene), run the frame loop on a clock they advance
// (Step), and read the settings: the data folder, the server that the game's fixed hosts map to.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal enum Phase { Idle, Update, Coroutines, LateUpdate, EndOfFrame }

        internal struct PendingInvoke
        {
            internal MonoBehaviour owner;
            internal string method;
            internal float time;
            internal float repeat;
        }

        internal static readonly List<GameObject> sceneObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static List<PendingInvoke> invokes = new List<PendingInvoke>();
        static readonly List<(Object, float)> destroyQueue = new List<(Object, float)>();
        static readonly List<Action> mainThreadQueue = new List<Action>();
        internal static int frame;
        internal static Phase phase;
        internal static float time;
        internal static float deltaTime;
        internal static bool Loading;
        internal static int inFlight;

        /// <summary>Web requests and background jobs still running on other threads.</summary>
        public static int WorkInFlight { get { return Volatile.Read(ref inFlight); } }
        static string pendingScene;

        /// <summary>Application.persistentDataPath; the setting GAME_DATA_DIR, else ./data.</summary>
        public static string DataPath { get; set; } = Environment.GetEnvironmentVariable("GAME_DATA_DIR") ?? System.IO.Path.GetFullPath("data");

        /// <summary>
        /// The base URL of the server stand-in (setting GAME_SERVER). Requests to the game's fixed
        /// hosts go there with their path kept; requests to any other host fail.
        /// </summary>
        public static string ServerUrl { get; set; } = Environment.GetEnvironmentVariable("GAME_SERVER") ?? "http://127.0.0.1:5080/";

        /// <summary>The game's fixed hosts, which all map to ServerUrl.</summary>
        public static readonly string[] MappedHosts = { "models.example", "www.models-api.example", "assets.example", "s3.amazonaws.com" };

        /// <summary>What builds the named scene; null for a scene the host does not hold.</summary>
        public static Func<string, Action> SceneBuilder { get; set; }

        /// <summary>URLs passed to Application.OpenURL.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        /// <summary>Exceptions the game's scripts threw and the engine logged.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static bool QuitRequested { get; internal set; }

        /// <summary>Destroys the scene and resets the clock, input, PlayerPrefs' cache and the stand-ins' state.</summary>
        public static void Reset()
        {
            DG.Tweening.DOTween.KillAll();
            UnityEngine.Purchasing.StandInBilling.Paid = false;
            Facebook.Unity.FB.LogOut();
            Facebook.Unity.Example.ConsoleBase.Pressed = null;
            Facebook.Unity.Example.ConsoleBase.Typed.Clear();
            AdinCube.Calls.Clear();
            AdinCube.Rewarded.ClosedEarly = false;
            Rallavio.GeneralSharing.Shared.Clear();
            foreach (GameObject go in sceneObjects.ToArray()) DestroyNow(go);
            sceneObjects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            invokes.Clear();
            destroyQueue.Clear();
            lock (mainThreadQueue) mainThreadQueue.Clear();
            frame = 0;
            time = 0f;
            deltaTime = 0f;
            phase = Phase.Idle;
            pendingScene = null;
            QuitRequested = false;
            OpenedUrls.Clear();
            Exceptions.Clear();
            Input.Clear();
            PlayerPrefs.Unload();
        }

        /// <summary>
        /// Builds a scene as Unity loads one: objects and fields first, then Awake and OnEnable on
        /// everything active, then Start before each script's first Update.
        /// </summary>
        public static void BuildScene(Action build)
        {
            Loading = true;
            try
            {
                build();
            }
            finally
            {
                Loading = false;
            }
            Lifecycle.SceneLoaded(sceneObjects);
        }

        /// <summary>One frame: Start, Update, tweens, coroutines, Invoke, LateUpdate, OnGUI, end of frame, Destroy.</summary>
        public static void Step(float dt)
        {
            frame++;
            deltaTime = dt * Time.timeScale;
            time += deltaTime;
            Time.unscaled += dt;
            RunMainThreadQueue();

            phase = Phase.Update;
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.destroyed || mb.started || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                Lifecycle.Send(mb, "Start");
            }
            CallAll("Update");
            DG.Tweening.DOTween.Tick();

            phase = Phase.Coroutines;
            ResumeCoroutines(false);
            RunInvokes();

            phase = Phase.LateUpdate;
            CallAll("LateUpdate");
            CallAll("OnGUI");

            phase = Phase.EndOfFrame;
            ResumeCoroutines(true);
            coroutines.RemoveAll(c => c.finished);
            RunDestroys();
            phase = Phase.Idle;
            Input.EndFrame();

            if (pendingScene != null) LoadPendingScene();
        }

        static void CallAll(string message)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb.destroyed && mb.started && mb.isActiveAndEnabled) Lifecycle.Send(mb, message);
            }
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.Ready(endOfFrame)) co.Run();
            }
        }

        static void RunInvokes()
        {
            List<PendingInvoke> due = invokes.Where(i => i.time <= time).ToList();
            invokes = invokes.Where(i => i.time > time).ToList();
            foreach (PendingInvoke inv in due)
            {
                if (inv.owner.destroyed) continue;
                if (inv.repeat > 0f)
                {
                    PendingInvoke next = inv;
                    next.time = inv.time + inv.repeat;
                    invokes.Add(next);
                }
                if (!Lifecycle.Send(inv.owner, inv.method))
                {
                    Debug.LogError("Trying to Invoke method: " + inv.owner.GetType().Name + "." + inv.method + " couldn't be called.");
                }
            }
        }

        /// <summary>Runs an action on the loop's thread at the start of the next frame.</summary>
        internal static void Post(Action action)
        {
            lock (mainThreadQueue) mainThreadQueue.Add(action);
        }

        static void RunMainThreadQueue()
        {
            Action[] actions;
            lock (mainThreadQueue)
            {
                actions = mainThreadQueue.ToArray();
                mainThreadQueue.Clear();
            }
            foreach (Action a in actions)
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void RequestScene(string name) { pendingScene = name; }

        static void LoadPendingScene()
        {
            string name = pendingScene;
            pendingScene = null;
            Action build = SceneBuilder?.Invoke(name);
            if (build == null)
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            foreach (GameObject go in sceneObjects.ToArray())
            {
                if (go.transform.parent == null) DestroyNow(go);
            }
            BuildScene(build);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj.destroyPending) return;
            if (!(obj is GameObject) && !(obj is Component))
            {
                obj.destroyed = true;
                return;
            }
            obj.destroyPending = true;
            destroyQueue.Add((obj, time + delay));
        }

        static void RunDestroys()
        {
            List<(Object, float)> due = destroyQueue.Where(d => d.Item2 <= time).ToList();
            destroyQueue.RemoveAll(d => d.Item2 <= time);
            foreach ((Object obj, float _) in due) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray())
                {
                    if (!(c is Transform)) DestroyNow(c);
                }
                go.transform.parentTransform?.children.Remove(go.transform);
                go.transform.parentTransform = null;
                go.destroyed = true;
                go.transform.destroyed = true;
                sceneObjects.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is Transform) return;
                Lifecycle.Destroyed(c);
                c.destroyed = true;
                c.go?.components.Remove(c);
                if (c is MonoBehaviour mb) behaviours.Remove(mb);
            }
            else
            {
                obj.destroyed = true;
            }
        }
    }
}
