/*
 * Holds static flags shared by the Harmony patches, chiefly SpawningBlast, and a check that a
 * projectile is an instance of the detonation source prefab.
 */
using ThrowableExplosivePayloads.Payload;
using UnityEngine;

namespace ThrowableExplosivePayloads.Patches
{
    internal static class WardScope
    {
        // Set while a payload projectile spawns its hit object.
        public static bool SpawningBlast;
        public static Aoe HittingBlast;

        public static bool BypassWard;
        public static bool WardWouldBlock;

        public static bool IsPayloadProjectile(Projectile p)
        {
            // Returns false while Detonation.Source is unset; instances match the source by prefab
            // name.
            return Detonation.Source != null && p != null
                && Utils.GetPrefabName(p.gameObject.name) == Detonation.Source.name;
        }
    }

    // Marks an Aoe spawned by a payload projectile's hit.
    public class PayloadBlast : MonoBehaviour
    {
    }
}
