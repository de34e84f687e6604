using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>Each test starts on a fresh engine with an empty data folder of its own.</summary>
    public abstract class TestScene : IDisposable
    {
        protected readonly string DataDir;

        protected TestScene()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            EngineHost.DataPath = DataDir;
            EngineHost.Reset();
        }

        /// <summary>Steps the clock in fixed frames until the condition holds.</summary>
        protected static bool RunUntil(Func<bool> condition, int maxFrames = 3000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                EngineHost.Step(1f / 30f);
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
            while (!condition() && clock.Elapsed.TotalSeconds < seconds) EngineHost.Step(1f / 30f);
            return condition();
        }

        protected static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineHost.Step(1f / 30f);
        }

        public virtual void Dispose()
        {
            EngineHost.Reset();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
