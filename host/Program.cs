// Not Unity: the start. Starts the server stand-in (unless --no-server), builds the main scene
// and runs the engine loop in real time until the game quits or the program is stopped. There is
// no screen: a line typed on the console taps a button ("tap <name>"), "buttons" lists the ones
// that are up, "read <name>" shows a text, "type <name> <text>" fills an input field, "pay"
// opens the Facebook SDK's Pay example menu (tap and type reach its labels), and "quit" stops.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using StubServer;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            GameServer server = null;
            if (Array.IndexOf(args, "--no-server") < 0)
            {
                server = new GameServer();
                server.Start(new Uri(EngineHost.ServerUrl).Port);
                Console.WriteLine("Server stand-in on " + server.BaseUrl);
            }
            Console.WriteLine("Data folder: " + EngineHost.DataPath);
            bool stop = false;
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop = true; };
            MainScene.Build();
            ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
            new Thread(() => { string line; while ((line = Console.ReadLine()) != null) typed.Enqueue(line.Trim()); }) { IsBackground = true }.Start();
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            while (!stop && !EngineHost.QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                while (typed.TryDequeue(out string line))
                {
                    // As in Unity, a script's exception in a tap is logged and the loop goes on.
                    try { stop |= Command(MainScene.Current, line); }
                    catch (Exception e) { UnityEngine.Debug.LogException(e); }
                }
                EngineHost.Step((float)(now - last));
                last = now;
                Thread.Sleep(16);
            }
            server?.Stop();
        }

        /// <summary>What the touch screen does: taps the active button of that name, reads a text, fills an input field; true to stop.</summary>
        internal static bool Command(MainScene scene, string line)
        {
            Button[] buttons = scene.Canvas.GetComponentsInChildren<Button>().Where(b => b.interactable).ToArray();
            if (line == "quit") return true;
            if (line == "pay") SceneKit.Add<Facebook.Unity.Example.Pay>("Pay", scene.Canvas);
            bool menu = scene.Canvas.GetComponentsInChildren<Facebook.Unity.Example.MenuBase>().Length > 0;
            if (line == "buttons") Console.WriteLine(string.Join(" ", buttons.Select(b => b.name).Distinct()));
            if (line.StartsWith("tap "))
            {
                Button button = buttons.FirstOrDefault(b => b.name == line.Substring(4));
                if (button != null) button.OnPointerClick(null);
                else if (menu) Facebook.Unity.Example.ConsoleBase.Pressed = line.Substring(4);
                else Console.WriteLine("No button " + line.Substring(4) + " is up.");
            }
            if (line.StartsWith("read ")) Console.WriteLine(string.Join(" | ", scene.Canvas.GetComponentsInChildren<Text>().Where(t => t.name == line.Substring(5)).Select(t => t.text)));
            string[] words = line.Split(' ', 3);
            if (words[0] == "type" && words.Length == 3)
            {
                foreach (InputField field in scene.Canvas.GetComponentsInChildren<InputField>().Where(f => f.name == words[1])) field.text = words[2];
                if (menu) Facebook.Unity.Example.ConsoleBase.Typed[words[1]] = words[2];
            }
            return false;
        }
    }
}
