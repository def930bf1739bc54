/*
 * During a payload hit, terrain spawns turn on the ward bypass when DigInsideWards allows it, then
 * log whether a crater was dug and whether a ward would have blocked it.
 */
using HarmonyLib;
using UnityEngine;

namespace ThrowableExplosivePayloads.Patches
{
    [HarmonyPatch(typeof(Attack), nameof(Attack.SpawnOnHitTerrain))]
    internal static class SpawnOnHitTerrainPatch
    {
        private static void Prefix(out bool __state)
        {
            // __state records whether this call turned the bypass on, so the finalizer clears only
            // what it set.
            __state = WardScope.HittingBlast != null && PluginConfig.DigInsideWards.Value;

            if (__state)
            {
                WardScope.BypassWard = true;
                // Cleared first because it is set only if the ward check runs during this call.
                WardScope.WardWouldBlock = false;
            }
        }

        private static void Postfix(Vector3 hitPoint, GameObject prefab, GameObject __result)
        {
            if (WardScope.HittingBlast == null)
            {
                return;
            }

            // Without a ZoneSystem the offset logs as zero; hit y 12.3 over ground 12.0 logs +0.30
            // m.
            float ground = ZoneSystem.instance != null
                               ? ZoneSystem.instance.GetGroundHeight(hitPoint)
                               : hitPoint.y;

            Log.Info($"Payload crater '{(prefab != null ? prefab.name : "none")}' at {hitPoint} " +
                     $"({hitPoint.y - ground:+0.00;-0.00} m vs terrain): " +
                     (__result != null ? "dug" : "not dug (no-build location or ward)") +
                     (WardScope.BypassWard
                          ? (WardScope.WardWouldBlock ? ", inside a ward (allowed by DigInsideWards)" : "")
                          : ", ward exemption off"));
        }

        private static void Finalizer(bool __state)
        {
            if (__state)
            {
                WardScope.BypassWard = false;
            }
        }
    }
}
