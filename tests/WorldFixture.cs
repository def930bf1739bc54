/*
 * One world for all tests, built by the example's own World: the plugin keeps static state, so
 * the tests share it and run one at a time. Standard output goes to a buffer that each test reads.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using ThrowableExplosivePayloads.Payload;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [CollectionDefinition("World")]
    public class WorldCollection : ICollectionFixture<WorldFixture> { }

    public sealed class WorldFixture
    {
        readonly StringWriter _output = new StringWriter();

        public WorldFixture()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "tep-tests-" + Guid.NewGuid().ToString("N"));
            System.Console.SetOut(_output);
            World = new World();
            StartOutput = Take();
        }

        public World World { get; }

        public string StartOutput { get; }

        // What was printed since the last call.
        public string Take()
        {
            var text = _output.ToString();
            _output.GetStringBuilder().Clear();
            return text;
        }

        // Input lines as the example takes them, and what they printed.
        public string Run(params string[] lines)
        {
            Take();
            foreach (var line in lines) World.Run(line);
            return Take();
        }

        // Default settings and no wards or no-build locations before each test.
        public void Reset()
        {
            foreach (var area in Object.FindObjectsOfType<PrivateArea>().Cast<Component>().Concat(Object.FindObjectsOfType<Location>()))
                Object.DestroyImmediate(area.gameObject);
            Run("set ThrowStaminaCost -1", "set FuseSeconds -1", "set ThrownDigRadius 2", "set DigInsideWards true", "set HeldScale 0", "set DebugLogging false");
        }

        public static ItemDrop.ItemData PayloadData() => new ItemDrop.ItemData { m_shared = PayloadItem.Shared };

        public static ItemDrop.ItemData EmberData() => PayloadItem.EmberPrefab.GetComponent<ItemDrop>().m_itemData;
    }
}
