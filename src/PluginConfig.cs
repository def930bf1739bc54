/*
 * Declares the mod's BepInEx settings, marks the gameplay ones as server-synced through Jotunn,
 * and turns both local edits and server syncs into a single Changed event. Bind must run before
 * anything else here reads a setting, since every property is null until then. StaminaFor and
 * FuseFor pass the live setting and the caller's Ember Charge value to Overrides.Resolve. Describe
 * builds the one-line summary that is logged at startup and after each sync.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Extensions;
using Jotunn.Managers;
using ThrowableExplosivePayloads.Core;

namespace ThrowableExplosivePayloads
{
    internal static class PluginConfig
    {
        // Configuration Manager sort labels, so the settings always open in this order ("1 - Throwing" < "2 - Visuals" < "9 - Debug").
        private const string ThrowSection = "1 - Throwing";
        private const string VisualSection = "2 - Visuals";
        private const string DebugSection = "9 - Debug";

        public static ConfigEntry<float> ThrowStaminaCost { get; private set; }
        public static ConfigEntry<float> FuseSeconds { get; private set; }
        public static ConfigEntry<bool> DigInsideWards { get; private set; }
        public static ConfigEntry<float> ThrownDigRadius { get; private set; }
        public static ConfigEntry<float> HeldScale { get; private set; }
        public static ConfigEntry<bool> DebugLogging { get; private set; }

        public static event Action Changed;

        public static void Bind(ConfigFile config)
        {
            // Auto-save is switched off while binding so that the six entries reach disk in the
            // single Save below rather than once each; the earlier setting is restored afterwards.
            bool saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            // The accepted range starts at -1 so that the marker value passes validation; BepInEx
            // clamps anything outside the range back into it.
            ThrowStaminaCost = config.BindConfig(ThrowSection, "ThrowStaminaCost", -1f,
                "Stamina each Explosive Payload throw costs (before skill and gear modifiers, like any attack). " +
                "-1 = the same as the Ember Charge.", synced: true, order: 2,
                acceptableValues: new AcceptableValueRange<float>(-1f, 1000f));
            FuseSeconds = config.BindConfig(ThrowSection, "FuseSeconds", -1f,
                "Seconds a thrown Explosive Payload burns after it lands before it goes off. " +
                "-1 = the same as the Ember Charge. (Catapult shots are unaffected: they still go off on impact.)",
                synced: true, order: 1, acceptableValues: new AcceptableValueRange<float>(-1f, 120f));
            ThrownDigRadius = config.BindConfig(ThrowSection, "ThrownDigRadius", 2f,
                "Radius in metres of the crater a thrown Explosive Payload digs: a sphere centred where it landed " +
                "(ground inside it is lowered to the sphere's bottom, never raised). 0 = no crater. Catapult shots " +
                "dig their vanilla crater.", synced: true, order: 0,
                acceptableValues: new AcceptableValueRange<float>(0f, 8f));
            DigInsideWards = config.BindConfig(ThrowSection, "DigInsideWards", true,
                "Explosive Payload explosions (thrown or fired from a catapult) dig their crater even inside other " +
                "players' wards. Only the payload's crater is exempt: pickaxes, hoes, other bombs and every other " +
                "terrain change are still blocked by wards.", synced: true, order: 0);
            // synced: false keeps this entry per client, unlike the throwing settings, which the
            // server controls.
            HeldScale = config.BindConfig(VisualSection, "HeldScale", 0f,
                "Size of the Explosive Payload in your hand, relative to its normal size (0.5 = half). 0 = automatic " +
                "(about 1.5x the size of a held Ember Charge). Thrown, dropped and catapult-loaded payloads keep their " +
                "normal size. Local only; applies the next time a payload is equipped.", synced: false, order: 1,
                acceptableValues: new AcceptableValueRange<float>(0f, 2f));
            DebugLogging = config.BindConfig(DebugSection, "DebugLogging", false,
                "Verbose logging for testing (throws, detonations, catapult shots). Local only.", synced: false);
            config.Save();
            config.SaveOnConfigSet = saveOnSet;
            // Reads DebugLogging.Value on every call, so toggling the setting takes effect at once
            // without binding again.
            Log.DebugEnabled = () => DebugLogging != null && DebugLogging.Value;

            // Both paths end in RaiseChanged: a local edit arrives through SettingChanged and a
            // server push through OnConfigurationSynchronized.
            config.SettingChanged += (_, __) => RaiseChanged();
            SynchronizationManager.OnConfigurationSynchronized += (_, args) =>
            {
                Log.Info(args.InitialSynchronization ? "Received server config: " + Describe() : "Server config updated: " + Describe());
                RaiseChanged();
            };
        }

        /// <summary>
        /// Negative stamina and fuse print as "ember charge" and a HeldScale of 0 prints as "auto".
        /// With the defaults the result is: throwStamina=ember charge, fuse=ember charge,
        /// thrownDigRadius=2, digInsideWards=True, heldScale=auto, debug=False.
        /// </summary>
        public static string Describe() =>
            $"throwStamina={Show(ThrowStaminaCost.Value)}, fuse={Show(FuseSeconds.Value)}, " +
            $"thrownDigRadius={ThrownDigRadius.Value:0.##}, digInsideWards={DigInsideWards.Value}, " +
            $"heldScale={(HeldScale.Value > 0f ? HeldScale.Value.ToString("0.###") : "auto")}, debug={DebugLogging.Value}";

        /// <summary>
        /// The setting's Value is read on each call, so a synced change applies to the next call
        /// with no caching.
        /// </summary>
        public static float StaminaFor(float emberCharge) => Overrides.Resolve(ThrowStaminaCost.Value, emberCharge);

        public static float FuseFor(float emberCharge) => Overrides.Resolve(FuseSeconds.Value, emberCharge);

        /// <summary>
        /// Any negative value, not just -1, prints as "ember charge"; 1.5f prints as "1.5" and 2f
        /// as "2".
        /// </summary>
        private static string Show(float value) => value < 0f ? "ember charge" : value.ToString("0.##");

        // Isolated from the BepInEx Changed event so a handler can never break config writing.
        private static void RaiseChanged()
        {
            // An exception thrown by one handler stops the multicast invocation, so the
            // subscribers after it are skipped for that raise; it is logged, not rethrown.
            try { Changed?.Invoke(); }
            catch (Exception e) { Log.Error($"Config change handler failed: {e}"); }
        }
    }
}
