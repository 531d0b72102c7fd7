using System;
using System.IO;
using System.Reflection;
using PinballExample;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PinballPrototype.Tests
{
    /// <summary>Each test starts from an empty engine, with its own preferences file.</summary>
    public abstract class EngineTest : IDisposable
    {
        protected EngineTest()
        {
            Environment.SetEnvironmentVariable("PINBALL_PREFS", Path.Combine(Path.GetTempPath(), $"pinball-prefs-{Guid.NewGuid():N}"));
            EngineHost.Reset();
            UnityEngine.Random.InitState(1234);
        }

        public virtual void Dispose() => EngineHost.Reset();

        protected static void Frames(float seconds) => EngineHost.Run(seconds);
    }

    /// <summary>A test that plays a scene through the example's host and its typed commands.</summary>
    public abstract class HostTest : EngineTest
    {
        protected Host host;

        /// <summary>
        /// The loot director draws crate spots from its own System.Random; each scene the test loads gets it seeded,
        /// so every run places the same crates.
        /// </summary>
        protected HostTest() => SceneManager.sceneLoaded += SeedLoot;

        public override void Dispose()
        {
            SceneManager.sceneLoaded -= SeedLoot;
            base.Dispose();
        }

        private static void SeedLoot(Scene scene, LoadSceneMode mode)
        {
            PinballLootDirector loot = UnityEngine.Object.FindFirstObjectByType<PinballLootDirector>();
            if (loot == null) return;
            typeof(PinballLootDirector).GetField("random", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(loot, new System.Random(5));
        }

        protected string Run(params string[] commands)
        {
            var output = new StringWriter();
            foreach (string command in commands) host.Execute(command, output);
            return output.ToString();
        }
    }
}
