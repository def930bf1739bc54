/*
 * Marks which payload AoE is handling a hit, and saves the previous marker so it can be restored
 * afterwards for nested or failing hits.
 */
using HarmonyLib;
using UnityEngine;

namespace ThrowableExplosivePayloads.Patches
{
    [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
    internal static class AoeOnHitPatch
    {
        // Only mark the AoE as the hitting explosion when it carries the payload blast component,
        // otherwise an unrelated vanilla blast would count.
        private static void Prefix(Aoe __instance, out Aoe __state)
        {
            __state = WardScope.HittingBlast;

            if (__instance.GetComponent<PayloadBlast>() != null)
            {
                WardScope.HittingBlast = __instance;
            }
        }

        /// <summary>
        /// Runs even if OnHit throws, so the marker never stays set.
        /// </summary>
        private static void Finalizer(Aoe __state)
        {
            WardScope.HittingBlast = __state;
        }
    }
}
