/*
 * While the payload bypass is on, ward access checks pass, but the real outcome is kept for the
 * crater log.
 */
using HarmonyLib;
using UnityEngine;

namespace ThrowableExplosivePayloads.Patches
{
    [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.CheckAccess))]
    internal static class CheckAccessPatch
    {
        private static bool Prefix(Vector3 point, float radius, ref bool __result)
        {
            if (!WardScope.BypassWard)
            {
                return true;
            }

            // Only active during SpawnOnHitTerrain from a payload blast (SpawnOnHitTerrainPatch).
            WardScope.BypassWard = false;
            // The bypass is off during this call so it runs the real check rather than recursing.
            WardScope.WardWouldBlock = !PrivateArea.CheckAccess(point, radius, false, false);
            WardScope.BypassWard = true;

            __result = true;
            return false;
        }
    }
}
