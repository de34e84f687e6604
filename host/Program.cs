// Not Unity: the start. Builds the main scene and runs the engine loop in real time until the
// game quits or the program is stopped.
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            bool stop = false;
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop = true; };
            MainScene.Build();
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            while (!stop && !EngineHost.QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                EngineHost.Step((float)(now - last));
                last = now;
                Thread.Sleep(16);
            }
        }
    }
}
