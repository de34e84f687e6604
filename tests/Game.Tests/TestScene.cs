using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>Each test starts on a fresh engine with an empty data folder of its own, as a new process would.</summary>
    public abstract class TestScene : IDisposable
    {
        protected readonly string DataDir;

        protected TestScene()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            EngineHost.DataPath = DataDir;
            EngineHost.Reset();
            Statics.Restore();
        }

        /// <summary>
        /// One frame of the simulated clock. Work on other threads (web requests, background
        /// jobs) is waited for first, so it always lands within the frame, however loaded the machine.
        /// </summary>
        protected static void Step()
        {
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            while (EngineHost.WorkInFlight > 0 && clock.Elapsed.TotalSeconds < 20) System.Threading.Thread.Yield();
            EngineHost.Step(1f / 30f);
        }

        /// <summary>Steps the clock in fixed frames until the condition holds.</summary>
        protected static bool RunUntil(Func<bool> condition, int maxFrames = 3000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Step();
            }
            return condition();
        }

        /// <summary>
        /// Steps the clock until the condition holds, for waits on work done in real time (requests,
        /// file reads on the engine's threads): bounded by a wall clock instead of a frame count.
        /// </summary>
        protected static bool RunUntilDone(Func<bool> condition, double seconds = 30)
        {
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            while (!condition() && clock.Elapsed.TotalSeconds < seconds) Step();
            return condition();
        }

        protected static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Step();
        }

        public virtual void Dispose()
        {
            EngineHost.Reset();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The game's static fields as a new process starts with them (read once after the main scene
    /// is first built), put back before each test and before each restart.
    /// </summary>
    static class Statics
    {
        static List<(FieldInfo field, object value, bool empty)> start;

        internal static void Restore()
        {
            if (start == null) Snapshot();
            foreach ((FieldInfo field, object value, bool empty) in start)
            {
                if (field.IsInitOnly)
                {
                    if (empty) ((IList)field.GetValue(null))?.Clear();
                }
                else
                {
                    field.SetValue(null, empty ? Activator.CreateInstance(value.GetType()) : value);
                }
            }
        }

        static void Snapshot()
        {
            MainScene.Build();
            start = new List<(FieldInfo, object, bool)>();
            foreach (Type type in typeof(UIManager).Assembly.GetTypes())
            {
                if (type.ContainsGenericParameters || type.IsEnum) continue;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsLiteral) continue;
                    object value = f.GetValue(null);
                    bool empty = value is ICollection c && c.Count == 0 && !(value is Array) && (!f.IsInitOnly || value is IList);
                    if (!f.IsInitOnly || empty) start.Add((f, value, empty));
                }
            }
            EngineHost.Reset();
        }
    }

    /// <summary>A test of a job as the user runs it: the server stand-in on a free port and the host's main scene.</summary>
    public abstract class GameTest : TestScene
    {
        protected readonly StubServer.GameServer Server = new StubServer.GameServer();
        protected MainScene Scene;

        protected GameTest()
        {
            Server.Start(0);
            EngineHost.ServerUrl = Server.BaseUrl;
        }

        /// <summary>Starts the game from the host's scene and waits until the store has loaded.</summary>
        protected void StartGame()
        {
            Scene = MainScene.Build();
            Assert.True(RunUntilDone(() => Scene.Store.Ready));
        }

        /// <summary>Starts the game, answers the data consent panel of a first run, and waits for the store screen.</summary>
        protected void StartToStore()
        {
            StartGame();
            if (Scene.ConsentPanel.gameObject.activeSelf)
            {
                Click("btnAge");
                Click("btnAdsYes");
                Click("btnContinue");
            }
            Assert.True(RunUntilDone(() => UIManager.Instance.CurrentScreen == UIManager.UIScreen.IAP));
        }

        /// <summary>Taps a data consent button once the panel has slid in.</summary>
        protected void Click(string consentButton)
        {
            Rallavio.UI.DataConsent.DataConsentButton button = (Rallavio.UI.DataConsent.DataConsentButton)Scene.ConsentPanel.Get(consentButton);
            Frames(30);
            button.GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
        }

        /// <summary>Quits and starts again on the same data folder, as a new process would.</summary>
        protected void Restart()
        {
            EngineHost.Reset();
            Statics.Restore();
            StartToStore();
        }

        public override void Dispose()
        {
            base.Dispose();
            Server.Stop();
        }
    }
}
