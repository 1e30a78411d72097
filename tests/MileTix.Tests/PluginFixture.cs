using System;
using System.Collections.Generic;
using System.IO;
using Example;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MileTix.Tests
{
    /// <summary>
    /// Loads the plug-in and the game once for the test process, as the game loads it once.
    /// </summary>
    public class PluginFixture
    {
        public PluginFixture()
        {
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            UnityEngine.Random.InitState(7);
            Host.LoadPlugin(true);
            Host.LoadGame();
        }
    }

    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture> { }

    /// <summary>
    /// A test in a run as server; the players it spawns are destroyed after it.
    /// </summary>
    [Collection("plugin")]
    public abstract class RunTest : IDisposable
    {
        private readonly List<GameObject> spawned = new();

        protected RunTest()
        {
            NetworkServer.active = true;
        }

        protected GameObject Spawn(string skinNameToken)
        {
            var body = Host.SpawnPlayer("SeekerBody " + spawned.Count, skinNameToken);
            spawned.Add(body);
            Host.RunFrames(Host.FrameTime);
            return body;
        }

        protected static string Output(Action action)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public void Dispose()
        {
            spawned.ForEach(UnityEngine.Object.Destroy);
            Host.RunFrames(Host.FrameTime);
        }
    }
}
