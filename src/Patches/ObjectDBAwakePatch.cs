/*
 * Hooks the game at several points for payloads. It keeps the dig operation registered in the
 * object database and routes the dig's terrain edit to SphereDig.Apply. It also makes catapults
 * and attacks treat a payload as its own ammunition. The registrations and the dig run through
 * Log.Guard with a label.
 */
using HarmonyLib;
using ThrowableExplosivePayloads.Payload;
using UnityEngine;

namespace ThrowableExplosivePayloads.Patches
{
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwakeDigPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            Log.Guard("ObjectDB.Awake dig", () => SphereDig.Register(__instance));
        }
    }

    // The dig operation is registered again after ObjectDB.CopyOtherDB.
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBCopyDigPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            // Register does not add a duplicate, so running it after both Awake and the copy
            // leaves a single entry.
            Log.Guard("ObjectDB.CopyOtherDB dig", () => SphereDig.Register(__instance));
        }
    }

    // The payload's dig runs SphereDig.Apply instead of the vanilla terrain operation;
    // every other operation falls straight through to vanilla.
    [HarmonyPatch(typeof(TerrainComp), "DoOperation")]
    internal static class TerrainCompDoOperationPatch
    {
        private static bool Prefix(TerrainComp __instance, Vector3 pos, Vector3 rot, TerrainOp.Settings modifier)
        {
            // Returning true lets vanilla run for every other operation; returning false after
            // Apply skips the vanilla code for the payload dig.
            if (!SphereDig.IsMine(modifier)) return true;
            Log.Guard("SphereDig.Apply", () => SphereDig.Apply(__instance, pos, rot, modifier));
            return false;
        }
    }

    // A catapult loading or firing a payload does so with the payload's vanilla attack.
    [HarmonyPatch(typeof(Catapult), "CanItemBeLoaded")]
    internal static class CatapultCanLoadPatch
    {
        private static void Prefix(ItemDrop.ItemData item, out bool __state)
        {
            __state = PayloadItem.IsPayload(item);
            // EnterVanilla and ExitVanilla are paired through __state and a finalizer, so the
            // switch is undone even if the catapult method throws.
            if (__state) PayloadItem.EnterVanilla();
        }
        private static void Finalizer(bool __state)
        {
            if (__state) PayloadItem.ExitVanilla();
        }
    }

    [HarmonyPatch(typeof(Catapult), "ShootProjectile")]
    internal static class CatapultShootPatch
    {
        private static void Prefix(Catapult __instance, ItemDrop.ItemData ___m_loadedItem, out bool __state)
        {
            // A payload counts here if it is the loaded item or, failing that, the catapult's
            // default ammo.
            __state = PayloadItem.IsPayload(___m_loadedItem) || (__instance.m_defaultAmmo != null && PayloadItem.IsPayload(__instance.m_defaultAmmo.m_itemData));
            if (!__state) return;
            PayloadItem.EnterVanilla();
            Log.Debug($"Catapult '{__instance.name}' fires {(___m_loadedItem != null ? ___m_loadedItem.m_shared.m_name : "nothing")} with the payload's vanilla attack (projectile {(PayloadItem.VanillaAttack?.m_attackProjectile != null ? PayloadItem.VanillaAttack.m_attackProjectile.name : "none")})");
        }
        private static void Finalizer(bool __state)
        {
            if (__state) PayloadItem.ExitVanilla();
        }
    }

    // A payload always counts as having its ammo.
    [HarmonyPatch(typeof(Attack), "HaveAmmo")]
    internal static class AttackHaveAmmoPatch
    {
        private static bool Prefix(ItemDrop.ItemData weapon, ref bool __result)
        {
            // Non-payload weapons go through vanilla unchanged; for a payload the answer is true
            // with no ammo check.
            if (!PayloadItem.IsPayload(weapon)) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Attack), "EquipAmmoItem")]
    internal static class AttackEquipAmmoPatch
    {
        private static bool Prefix(ItemDrop.ItemData weapon, ref bool __result)
        {
            if (!PayloadItem.IsPayload(weapon)) return true;
            // Reports success without equipping anything, because the payload serves as its own
            // ammo.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Attack), "UseAmmo")]
    internal static class AttackUseAmmoPatch
    {
        private static bool Prefix(ItemDrop.ItemData ___m_weapon, ref ItemDrop.ItemData ammoItem, ref bool __result)
        {
            ammoItem = null;
            if (!PayloadItem.IsPayload(___m_weapon)) return true;
            Log.Debug($"Payload thrown (stamina {PayloadItem.Shared.m_attack.m_attackStamina:0.##})");
            // For a payload, the throw reports success without this method removing any ammo item.
            __result = true;
            return false;
        }
    }
}
