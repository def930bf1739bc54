/*
 * Stand-in for Jotunn, the modding library: its plugin id, the network attributes (declarations
 * only: there is no network here), BindConfig, the console commands, the prefabs and the server's
 * settings push.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    public enum AdminOnlyStrictness { IfOnServer }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness) { }
    }
}

namespace Jotunn.Configs
{
    // The tag that BindConfig puts on an entry: admin-only entries are the ones a server sets.
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
        public int? Order;
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue, string description,
            bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null) =>
            configFile.Bind(section, key, defaultValue,
                new ConfigDescription(description, acceptableValues, new ConfigurationManagerAttributes { IsAdminOnly = synced, Order = order }));
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public static CommandManager Instance { get; } = new CommandManager();

        // What the game console looks a typed command up in.
        public ReadOnlyCollection<ConsoleCommand> CustomCommands => _commands.AsReadOnly();

        public void AddConsoleCommand(ConsoleCommand cmd) => _commands.Add(cmd);
    }

    public class PrefabManager
    {
        readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        GameObject _container;
        static bool _vanillaPrefabsRaised;

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // Not Jotunn's API: the host calls it once the game's prefabs have loaded, and only the first call raises the event.
        public static void RaiseVanillaPrefabsAvailable()
        {
            if (_vanillaPrefabsRaised) return;
            _vanillaPrefabsRaised = true;
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public GameObject GetPrefab(string name) =>
            _prefabs.TryGetValue(name, out var prefab) ? prefab : Cache.GetPrefabs(typeof(GameObject)).TryGetValue(name, out var found) ? (GameObject)found : null;

        // A copy held under an inactive container, so that nothing in it runs.
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (_container == null)
            {
                _container = new GameObject("PrefabContainer");
                _container.SetActive(false);
                Object.DontDestroyOnLoad(_container);
            }
            var clone = Object.Instantiate(baseObject, _container.transform, false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab) => _prefabs[prefab.name] = prefab;

        public static class Cache
        {
            // Every loaded object of the type by name, prefabs included; the first of a name wins.
            public static Dictionary<string, Object> GetPrefabs(Type type)
            {
                var byName = new Dictionary<string, Object>();
                foreach (var obj in Resources.FindObjectsOfTypeAll(type))
                    if (!byName.ContainsKey(obj.name)) byName.Add(obj.name, obj);
                return byName;
            }
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization) { InitialSynchronization = initialSynchronization; }

        public bool InitialSynchronization { get; }
    }

    public class SynchronizationManager
    {
        static bool _synchronized;

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // Not Jotunn's API: where a server's values arrive, by key. Only admin-only entries take them.
        public static void ReceiveServerConfig(ConfigFile config, IDictionary<string, string> values)
        {
            foreach (var entry in config.Select(pair => pair.Value))
                if (entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(tag => tag.IsAdminOnly) && values.TryGetValue(entry.Definition.Key, out var value))
                    entry.SetSerializedValue(value);
            var initial = !_synchronized;
            _synchronized = true;
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs(initial));
        }
    }
}
