/*
 * Swaps the Explosive Payload's shared item data between two sets of values. The vanilla set is
 * what the catapult uses; the thrown set copies the ember charge's item type, animation, skill,
 * effects and a cloned throw attack that fires a purpose-built projectile. Setup runs once, when
 * vanilla prefabs become available, and makes every check before changing anything. On failure the
 * item keeps the vanilla set. ApplySettings pushes configuration into the thrown attack, the fuse,
 * the crater radius and the held model. EnterVanilla and ExitVanilla bracket code that must see
 * the vanilla set.
 */
using System;
using Jotunn.Managers;
using ThrowableExplosivePayloads.Core;
using UnityEngine;

namespace ThrowableExplosivePayloads.Payload
{
    /// The vanilla Explosive Payload reshaped into a throwable bomb: 'BombSiege' takes the ember
    /// charge's ('BombDynamite') item type, animation, skill, throw attack and effects, and throws a
    /// projectile built for it. 'BombDynamite' itself is not changed.
    internal static class PayloadItem
    {
        public const string PayloadPrefabName = "BombSiege";
        public const string EmberPrefabName = "BombDynamite";

        public static ItemDrop.ItemData.SharedData Shared { get; private set; }
        public static GameObject PayloadPrefab { get; private set; }
        public static GameObject EmberPrefab { get; private set; }
        public static Attack EmberAttack { get; private set; }

        //  vanilla payload attack and skill, restored by EnterVanilla/ExitVanilla
        public static Attack VanillaAttack { get { return _vanilla?.Attack; } }
        /// <summary>
        /// Returns None until Setup has captured the vanilla set.
        /// </summary>
        public static Skills.SkillType VanillaSkill { get { return _vanilla != null ? _vanilla.Skill : Skills.SkillType.None; } }

        /// <summary>
        /// Shared is assigned only after the thrown set has been applied, and the catch block
        /// clears both values. So Ready means the thrown set is active.
        /// </summary>
        public static bool Ready { get { return Shared != null && _modded != null; } }

        static Fields _vanilla, _modded;
        /// <summary>
        /// Counts open EnterVanilla calls. Only the change from 0 to 1, and back to 0, swaps the
        /// fields.
        /// </summary>
        static int _vanillaDepth;

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Setup;
            PluginConfig.Changed += ApplySettings;
        }

        public static bool IsPayload(ItemDrop.ItemData item)
        {
            // Items match either by reference or by display name, so item data whose shared object
            // is a different instance with the same m_name still counts as the payload.
            return Ready && item != null && item.m_shared != null && (item.m_shared == Shared || item.m_shared.m_name == Shared.m_name);
        }

        static void Setup()
        {
            // Unsubscribes first, so this body runs at most once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Setup;
            try
            {
                PayloadPrefab = PrefabManager.Instance.GetPrefab(PayloadPrefabName);
                EmberPrefab = PrefabManager.Instance.GetPrefab(EmberPrefabName);
                ItemDrop payload = PayloadPrefab != null ? PayloadPrefab.GetComponent<ItemDrop>() : null;
                ItemDrop ember = EmberPrefab != null ? EmberPrefab.GetComponent<ItemDrop>() : null;
                if (payload == null || ember == null)
                {
                    Log.Error("'" + PayloadPrefabName + "' or '" + EmberPrefabName + "' not found; the Explosive Payload stays vanilla.");
                    return;
                }

                ItemDrop.ItemData.SharedData vanillaPayload = payload.m_itemData.m_shared;
                ItemDrop.ItemData.SharedData vanillaEmber = ember.m_itemData.m_shared;
                // Keeps the ember charge's own attack object. ApplySettings reads its stamina as
                // the unchanged base value.
                EmberAttack = vanillaEmber.m_attack;
                Log.Info("Vanilla payload: " + Report.Shared(vanillaPayload));
                Log.Info("Vanilla ember charge: " + Report.Shared(vanillaEmber));

                if (vanillaEmber.m_attack == null || vanillaEmber.m_attack.m_attackProjectile == null)
                {
                    Log.Error(EmberPrefabName + " has no attack projectile; the Explosive Payload stays vanilla.");
                    return;
                }

                //  the explosion comes from the payload's own attack projectile or the catapult's
                GameObject explosion = Detonation.ResolveSource(vanillaPayload.m_attack);
                if (explosion == null)
                {
                    Log.Error("Found no explosion for the Explosive Payload (neither its own attack projectile nor the catapult's); it stays vanilla.");
                    return;
                }

                //  the thrown projectile, built from the ember charge's
                GameObject thrown = ThrownProjectile.Create(vanillaEmber.m_attack.m_attackProjectile, PayloadPrefab);
                if (thrown == null)
                {
                    Log.Error("Could not build the thrown payload projectile; the Explosive Payload stays vanilla.");
                    return;
                }

                //  capture the vanilla face BEFORE touching anything
                _vanilla = Fields.From(vanillaPayload);

                // Cloned so the ember charge's own attack keeps its projectile and stamina. Only
                // the clone is retargeted and later changed by ApplySettings.
                Attack thrownAttack = vanillaEmber.m_attack.Clone();
                thrownAttack.m_attackProjectile = thrown;

                //  the thrown face: type, animation, skill and attacks from the ember charge
                _modded = new Fields
                {
                    ItemType = vanillaEmber.m_itemType,
                    AttachOverride = vanillaEmber.m_attachOverride,
                    AnimationState = vanillaEmber.m_animationState,
                    Skill = vanillaEmber.m_skillType,
                    EquipDuration = vanillaEmber.m_equipDuration,
                    Attack = thrownAttack,
                    Secondary = vanillaEmber.m_secondaryAttack != null ? vanillaEmber.m_secondaryAttack.Clone() : vanillaPayload.m_secondaryAttack
                };
                _modded.ApplyTo(vanillaPayload);
                // These effects and the durability flag are outside Fields. EnterVanilla does not
                // swap them, so they keep the ember charge's values in both sets.
                vanillaPayload.m_startEffect = vanillaEmber.m_startEffect;
                vanillaPayload.m_holdStartEffect = vanillaEmber.m_holdStartEffect;
                vanillaPayload.m_triggerEffect = vanillaEmber.m_triggerEffect;
                vanillaPayload.m_trailStartEffect = vanillaEmber.m_trailStartEffect;
                vanillaPayload.m_equipEffect = vanillaEmber.m_equipEffect;
                vanillaPayload.m_unequipEffect = vanillaEmber.m_unequipEffect;
                vanillaPayload.m_useDurability = vanillaEmber.m_useDurability;
                Shared = vanillaPayload;

                HeldModel.Setup(PayloadPrefab, EmberPrefab);
                // Shared is set on the line above, so Ready is true here and the settings are
                // applied straight away.
                ApplySettings();
                Log.Info("Throwable payload: " + Report.Shared(vanillaPayload));
                Log.Info("Explosion: '" + explosion.name + "' (catapult projectile), payload damage " + Report.Damage(vanillaPayload.m_damages) +
                    ", tool tier " + vanillaPayload.m_toolTier + ", push " + vanillaPayload.m_attackForce);
            }
            catch (Exception e)
            {
                Log.Error("Setting up the throwable Explosive Payload failed: " + e);
                //  a half-finished face must not be left on the shared item
                if (Shared != null && _vanilla != null) _vanilla.ApplyTo(Shared);
                Shared = null;
                _modded = null;
            }
        }

        /// Applies the stamina setting to the thrown attack and the fuse, crater and size settings to the
        /// thrown projectiles and the held model. Safe to call any time.
        public static void ApplySettings()
        {
            Log.Guard("PayloadItem.ApplySettings", () =>
            {
                if (!Ready) return;
                // Always derived from the ember charge's original stamina rather than the current
                // value, so calling this repeatedly never compounds a multiplier.
                float stamina = PluginConfig.StaminaFor(EmberAttack.m_attackStamina);
                _modded.Attack.m_attackStamina = stamina;
                float fuse = ThrownProjectile.ApplyFuse();
                float scale = HeldModel.ApplyScale();
                float dig = SphereDig.ApplyRadius();
                Log.Info("Settings applied: throw stamina " + stamina.ToString("0.##") + " (ember charge " + EmberAttack.m_attackStamina.ToString("0.##") + "), " +
                    "fuse " + fuse.ToString("0.##") + " s (ember charge " + ThrownProjectile.EmberFuse.ToString("0.##") + " s), " +
                    "thrown crater radius " + dig.ToString("0.##") + " m, dig inside wards " + PluginConfig.DigInsideWards.Value + ", held scale " + scale.ToString("0.###"));
            });
        }

        /// Restores the vanilla face around code that needs it. Nestable.
        public static void EnterVanilla()
        {
            if (!Ready) return;
            // Post-increment: only the first, outermost call applies the vanilla set. Example:
            // Enter, Enter, Exit leaves depth 1 and the vanilla set still in place.
            if (_vanillaDepth++ == 0) _vanilla.ApplyTo(Shared);
        }

        public static void ExitVanilla()
        {
            // An unmatched ExitVanilla at depth 0 is ignored, so the counter never goes negative.
            if (!Ready || _vanillaDepth == 0) return;
            // The thrown set returns only when the last open EnterVanilla is closed.
            if (--_vanillaDepth == 0) _modded.ApplyTo(Shared);
        }

        /// The part of the payload's shared data that is swapped between the two faces.
        sealed class Fields
        {
            public ItemDrop.ItemData.ItemType ItemType;
            public ItemDrop.ItemData.ItemType AttachOverride;
            public ItemDrop.ItemData.AnimationState AnimationState;
            public Skills.SkillType Skill;
            public float EquipDuration;
            public Attack Attack;
            public Attack Secondary;

            public static Fields From(ItemDrop.ItemData.SharedData s)
            {
                return new Fields
                {
                    ItemType = s.m_itemType, AttachOverride = s.m_attachOverride, AnimationState = s.m_animationState,
                    Skill = s.m_skillType, EquipDuration = s.m_equipDuration, Attack = s.m_attack, Secondary = s.m_secondaryAttack
                };
            }

            /// <summary>
            /// Copies references, so the Attack objects are shared with the stored set rather than
            /// duplicated.
            /// </summary>
            public void ApplyTo(ItemDrop.ItemData.SharedData s)
            {
                s.m_itemType = ItemType;
                s.m_attachOverride = AttachOverride;
                s.m_animationState = AnimationState;
                s.m_skillType = Skill;
                s.m_equipDuration = EquipDuration;
                s.m_attack = Attack;
                s.m_secondaryAttack = Secondary;
            }
        }
    }
}
