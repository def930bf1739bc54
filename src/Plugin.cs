/*
 * Entry point of the plugin: Awake wires up logging, binds and syncs the config, registers the
 * payload item and a console command, then applies every Harmony patch in the assembly, while
 * Start logs a one-line summary and OnDestroy removes the patches.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using ThrowableExplosivePayloads.Payload;

namespace ThrowableExplosivePayloads
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.IfOnServer)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ValvoVex.ThrowableExplosivePayloads";
        public const string PluginName = "Throwable Explosive Payloads";
        public const string PluginVersion = "1.0.5";

        internal static Plugin Instance { get; private set; }

        private readonly Harmony _harmony = new Harmony(PluginGuid);

        private void Awake()
        {
            // Log.Init comes right after Instance so that the later setup steps can log; any Log
            // call made before it does nothing.
            Instance = this;
            Log.Init(Logger);
            PluginConfig.Bind(Config);
            PayloadItem.Register();
            CommandManager.Instance.AddConsoleCommand(new DumpCommand());
            _harmony.PatchAll(typeof(Plugin).Assembly);
        }

        private void Start()
        {
            Log.Info($"{PluginName} {PluginVersion} loaded (Valheim {Version.CurrentVersion}, network 42). Config: {PluginConfig.Describe()}");
        }

        private void OnDestroy()
        {
            // Removes only the patches applied under this plugin's Harmony id, leaving other mods'
            // patches in place.
            _harmony.UnpatchSelf();
        }
    }
}
