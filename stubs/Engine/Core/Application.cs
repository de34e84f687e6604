// Stand-in for Unity's application services: Application (Android, not the editor; the data
// folder from EngineHost.DataPath), Screen, SystemInfo, Time on the engine clock, Debug to the
// console, PlayerPrefs kept in a file in the data folder, and Input with no device unless the
// host or a test sets it.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer = 1, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, WebGLPlayer = 17 }

    public enum SystemLanguage { English = 10, Spanish = 34, Unknown = 42 }

    public enum ScreenOrientation { Portrait = 1, LandscapeLeft = 3 }

    public static class Application
    {
        /// <summary>
        /// Always Android, whatever the host runs on; Unity reports the actual platform.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        /// <summary>
        /// Fixed: never the editor and always playing, unlike Unity, where both follow how the game
        /// is run.
        /// </summary>
        public static bool isEditor { get { return false; } }
        public static bool isPlaying { get { return true; } }

        /// <summary>The setting GAME_APP_ID, else the store identifier the game links to.</summary>
        public static string identifier { get; } = Environment.GetEnvironmentVariable("GAME_APP_ID") ?? "com.example.paintapp";

        /// <summary>
        /// The program's own folder, not Unity's game data folder.
        /// </summary>
        public static string dataPath { get { return AppContext.BaseDirectory.TrimEnd('/', '\\'); } }
        public static string streamingAssetsPath { get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); } }

        public static string persistentDataPath
        {
            get
            {
                Directory.CreateDirectory(EngineHost.DataPath);
                return EngineHost.DataPath;
            }
        }

        /// <summary>
        /// Opens nothing: the link is only logged and recorded in EngineHost.OpenedUrls, whereas
        /// Unity hands it to the system.
        /// </summary>
        public static void OpenURL(string url)
        {
            Debug.Log("Application.OpenURL: " + url);
            EngineHost.OpenedUrls.Add(url);
        }

        /// <summary>
        /// Only raises a flag for the host; Unity closes the player.
        /// </summary>
        public static void Quit() { EngineHost.QuitRequested = true; }

        /// <summary>The stand-in device is always online.</summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1080;
        public static int height { get; private set; } = 1920;
        /// <summary>
        /// A fixed density; Unity reads it from the device.
        /// </summary>
        public static float dpi { get { return 420f; } }
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;
        public static Resolution[] resolutions { get { return new[] { new Resolution { width = width, height = height, refreshRate = 60 } }; } }

        /// <summary>
        /// Only stores the size; the fullscreen argument is ignored, unlike Unity.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen)
        {
            width = w;
            height = h;
        }
    }

    public static class SystemInfo
    {
        public static bool supports2DArrayTextures { get { return true; } }
        public static int graphicsShaderLevel { get { return 50; } }
        public static int maxTextureSize { get { return 8192; } }

        /// <summary>The setting GAME_DEVICE_ID, else a fixed id for this stand-in device.</summary>
        public static string deviceUniqueIdentifier { get; } = Environment.GetEnvironmentVariable("GAME_DEVICE_ID") ?? "standin-device-0001";
    }

    public static class Time
    {
        internal static float unscaled;
        public static float time { get { return EngineHost.time; } }
        public static float deltaTime { get { return EngineHost.deltaTime; } }
        public static float realtimeSinceStartup { get { return unscaled; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Debug
    {
        /// <summary>
        /// Always true here, whatever the build.
        /// </summary>
        public static bool isDebugBuild { get { return true; } }

        /// <summary>
        /// Writes to the console only, with no stack trace or log file as Unity adds.
        /// </summary>
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }

        public static void LogException(Exception e)
        {
            lock (EngineHost.Exceptions) EngineHost.Exceptions.Add(e);
            Console.WriteLine("Exception: " + e);
        }

        public static void Assert(bool condition, string message)
        {
            if (!condition) LogError("Assertion failed: " + message);
        }
    }

    /// <summary>Kept in prefs.json in the data folder, written on every change.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string loadedFrom;

        static string FilePath { get { return Path.Combine(EngineHost.DataPath, "prefs.json"); } }

        static Dictionary<string, object> Values
        {
            get
            {
                if (values == null || loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    values = File.Exists(FilePath)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, object>();
                }
                return values;
            }
        }

        internal static void Unload() { values = null; }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue) { return Values.TryGetValue(key, out object v) && v is long l ? (int)l : Values.TryGetValue(key, out v) && v is int i ? i : defaultValue; }
        public static string GetString(string key, string defaultValue) { return Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue; }
        public static void SetInt(string key, int value) { Values[key] = (long)value; Save(); }
        public static void SetString(string key, string value) { Values[key] = value; Save(); }
        public static void DeleteAll() { Values.Clear(); Save(); }

        public static void Save()
        {
            Directory.CreateDirectory(EngineHost.DataPath);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
        }
    }

    public enum KeyCode { E = 101, G = 103, O = 111, P = 112, Z = 122, LeftShift = 304, LeftControl = 306 }

    public struct Touch
    {
        public Vector2 position { get; set; }
    }

    /// <summary>No device: the host or a test sets keys, the mouse and touches through the Set* calls.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        static bool mouseHeld;
        static bool mouseDown;
        static Touch[] touches = new Touch[0];

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static int touchCount { get { return touches.Length; } }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return up.Contains(key); }
        /// <summary>
        /// Only the left button (0) is ever pressed; right and middle always read false, unlike
        /// Unity.
        /// </summary>
        public static bool GetMouseButton(int button) { return button == 0 && mouseHeld; }
        public static bool GetMouseButtonDown(int button) { return button == 0 && mouseDown; }
        public static Touch GetTouch(int index) { return touches[index]; }

        /// <summary>Not Unity: presses or releases a key from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && held.Add(key)) down.Add(key);
            if (!pressed && held.Remove(key)) up.Add(key);
        }

        /// <summary>Not Unity: the mouse's position and left button.</summary>
        public static void SetMouse(Vector3 position, bool pressed)
        {
            mousePosition = position;
            mouseDown = pressed && !mouseHeld;
            mouseHeld = pressed;
        }

        /// <summary>Not Unity: the fingers on the screen.</summary>
        public static void SetTouches(params Vector2[] positions)
        {
            touches = Array.ConvertAll(positions, p => new Touch { position = p });
        }

        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            mouseDown = false;
            mouseScrollDelta = Vector2.zero;
        }

        internal static void Clear()
        {
            held.Clear();
            EndFrame();
            mouseHeld = false;
            mousePosition = Vector3.zero;
            touches = new Touch[0];
        }
    }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
    }

    /// <summary>Unity's remote settings service: no server, so every value is the default asked for.</summary>
    public static class RemoteSettings
    {
        public delegate void UpdatedEventHandler();

        /// <summary>
        /// Never raised here; Unity raises it when settings arrive from the server.
        /// </summary>
        public static event UpdatedEventHandler Updated;

        public static float GetFloat(string key, float defaultValue) { return defaultValue; }
        public static int GetInt(string key, int defaultValue) { return defaultValue; }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Clamp = 1 }

    public static class GUILayout
    {
        /// <summary>
        /// Does nothing; Unity adds the space to the current layout.
        /// </summary>
        public static void Space(float pixels) { }
    }
}
