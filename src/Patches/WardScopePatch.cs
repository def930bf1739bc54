/*
 * Tags every Aoe created during a payload projectile's SpawnOnHit with PayloadBlast, using a
 * static flag raised in the prefix and lowered in the finalizer.
 */
using HarmonyLib;

namespace ThrowableExplosivePayloads.Patches
{
    // Projectile.SpawnOnHit: while a payload projectile spawns its hit object, every Aoe
    // that wakes up gets the payload mark as a component.
    [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
    internal static class PayloadSpawnOnHitPatch
    {
        private static void Prefix(Projectile __instance, out bool __state)
        {
            __state = WardScope.IsPayloadProjectile(__instance);
            if (__state) WardScope.SpawningBlast = true;
        }

        /// <summary>
        /// A finalizer runs even if SpawnOnHit throws, so the flag cannot stay raised, and __state
        /// makes sure only the call that raised the flag lowers it.
        /// </summary>
        private static void Finalizer(bool __state)
        {
            if (__state) WardScope.SpawningBlast = false;
        }
    }

    [HarmonyPatch(typeof(Aoe), "Awake")]
    internal static class AoeAwakePatch
    {
        private static void Postfix(Aoe __instance)
        {
            if (!WardScope.SpawningBlast) return;
            // This check keeps the mark from being added twice.
            if (__instance.gameObject.GetComponent<PayloadBlast>() != null) return;
            __instance.gameObject.AddComponent<PayloadBlast>();
            Log.Debug($"Payload blast '{__instance.name}' at {__instance.transform.position}");
        }
    }
}
