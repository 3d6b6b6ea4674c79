using System;
using System.IO;
using UnityEngine;
using Xunit;

// The stand-in engine is one static world: tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nightfall.Tests
{
    // A fresh engine for each test: no objects, an empty persistent data folder, the game's version.
    public abstract class EngineTest : IDisposable
    {
        protected readonly string DataDir = Path.Combine(Path.GetTempPath(), "nf-test-" + Guid.NewGuid().ToString("N"));

        protected EngineTest()
        {
            EngineLoop.Reset();
            Directory.CreateDirectory(DataDir);
            EngineLoop.PersistentDataPath = DataDir;
            EngineLoop.Version = "0.3";
            EngineLoop.QuietLog = true;
        }

        // Boots the game's RuntimeInitializeOnLoad hooks into an empty scene, as a start would.
        protected void Boot()
        {
            EngineLoop.RegisterScene("Empty", () => { });
            EngineLoop.Boot("Empty", typeof(Nightfall.Game.Teams).Assembly);
        }

        // Lets the game run frames until the task is done, as the player loop would.
        protected static void Await(System.Threading.Tasks.Task task, float seconds = 10f)
        {
            for (float t = 0f; !task.IsCompleted && t < seconds; t += 1f / 60f) EngineLoop.Step(1f / 60f);
            Assert.True(task.IsCompleted, "task did not finish");
            task.GetAwaiter().GetResult();
        }

        public virtual void Dispose()
        {
            EngineLoop.Reset();
            try { Directory.Delete(DataDir, true); } catch (Exception) { }
        }
    }
}
