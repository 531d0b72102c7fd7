using System;
using System.IO;
using PinballExample;
using UnityEngine;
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

        public void Dispose() => EngineHost.Reset();

        protected static void Frames(float seconds) => EngineHost.Run(seconds);
    }

    /// <summary>A test that plays a scene through the example's host and its typed commands.</summary>
    public abstract class HostTest : EngineTest
    {
        protected Host host;

        protected string Run(params string[] commands)
        {
            var output = new StringWriter();
            foreach (string command in commands) host.Execute(command, output);
            return output.ToString();
        }
    }
}
