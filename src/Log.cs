/*
 * Wraps the plugin's BepInEx log source with level helpers and a once-per-site error path. Init
 * must run first: until then every helper does nothing, because each one calls through a
 * null-conditional on the source. Guard runs a body and passes any exception to Once. Once records
 * the site name in a set, so only the first failure at each site reaches the log.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace ThrowableExplosivePayloads
{
    /// <summary>
    /// Logging helpers.
    ///   Info    – one-time facts: startup summary, config, the catapult's shot, the payload's explosion.
    ///   Warning – an explicit fall-back or a missing optional piece.
    ///   Error   – something failed and some feature may not work (raised once per site, see Guard).
    ///   Debug   – chatty per-throw detail, written at Info level with a "[debug]" prefix only while DebugEnabled says so.
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource _source;

        // Whether verbose log output is on (wired to the DebugLogging config entry).
        public static Func<bool> DebugEnabled { get; set; } = () => false;

        // One line per distinct entry point / failed step, no matter how often it fires.
        private static readonly HashSet<string> Reported = new HashSet<string>();

        public static void Init(ManualLogSource source) => _source = source;

        // Normal ongoing diagnostics.
        public static void Info(string message) => _source?.LogInfo(message);

        public static void Warning(string message) => _source?.LogWarning(message);

        // Something failed and the feature may not work.
        public static void Error(string message) => _source?.LogError(message);

        // Chatty per-throw detail. Skipped unless DebugLogging is on, so the log and console stay quiet.
        public static void Debug(string message)
        {
            // The delegate is checked for null because the setter accepts null. Debug lines are
            // written at Info level with a prefix, not at BepInEx's Debug level.
            if (DebugEnabled != null && DebugEnabled()) _source?.LogInfo("[debug] " + message);
        }

        // Run the body; swallow and log any exception once per site.
        public static void Guard(string site, Action body)
        {
            // Every exception type is caught, so the caller carries on as if the body had
            // succeeded.
            try { body(); }
            catch (Exception e) { Once(site, e); }
        }

        // Log an exception once per site: a repeated failure leaves just its first full stack trace in the log.
        public static void Once(string site, Exception e)
        {
            if (Reported.Add(site)) Error($"{site} failed (further errors here are not logged): {e}");
        }
    }
}
