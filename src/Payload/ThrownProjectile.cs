/*
 * Builds, only once, the projectile prefab a thrown payload flies as, by cloning the Ember Charge
 * projectile and stripping everything that would hurt or push on impact. Create reads the Ember
 * Charge's fuse, makes the clone, points its hit spawn at Detonation.Trigger, replaces its look
 * with a copy of the payload's model, turns off its colliders and registers it with Jotunn's
 * prefab manager. ApplyFuse only has an effect after Create, because it returns 0 while the prefab
 * is unset. It pushes the configured fuse into Detonation and into the projectile's stay time.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ThrowableExplosivePayloads.Payload
{
    // The thrown payload: a clone of the Ember Charge's projectile, which already handles the
    // bounce and the TTL. Its explosion spawn is replaced with Detonation.Trigger.
    internal static class ThrownProjectile
    {
        public const string PrefabName = "TEP_PayloadThrown";

        public static GameObject Prefab { get; private set; }
        public static float EmberFuse { get; private set; }
        public static string EmberFuseSource { get; private set; } = "none";

        public static GameObject Create(GameObject emberProjectile, GameObject payloadPrefab)
        {
            // Later calls return the first clone and ignore their arguments, so the Ember fuse is
            // also read only once.
            if (Prefab != null) return Prefab;

            var source = emberProjectile.GetComponent<Projectile>();
            if (source == null)
            {
                Log.Error($"The Ember Charge's projectile '{emberProjectile.name}' has no Projectile component.");
                return null;
            }

            Log.Info("Ember charge projectile: " + Report.Projectile(source));

            // The fuse: read from the Ember Charge's own explosion.
            ReadEmberFuse(source);

            var clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, emberProjectile);
            var p = clone.GetComponent<Projectile>();

            // No impact blast: nothing damages, nothing pushes, and spawnOnHit is our marker.
            p.m_damage = new HitData.DamageTypes();
            p.m_onlySpawnedProjectilesDealDamage = true;
            p.m_aoe = 0f;
            p.m_hitMidFlight = false;
            p.m_statusEffect = "";
            p.m_healthReturn = 0f;
            p.m_eitrAdd = 0f;
            p.m_respawnItemOnHit = false;
            // Every hit spawns the trigger exactly once, because the chance and the count are both
            // 1; the random spawn list and the hit effects are emptied so nothing else appears.
            p.m_spawnOnHit = Detonation.Trigger;
            p.m_spawnOnHitChance = 1f;
            p.m_spawnCount = 1;
            p.m_projectilesInheritHitData = false;
            p.m_divideDamageBetweenProjectiles = false;
            p.m_spawnProjectileNewVelocity = false;
            p.m_randomSpawnOnHit = new List<GameObject>();
            p.m_spawnOnHitEffects = new EffectList();

            // The thrown object looks like the payload itself: a copy of the payload's visual
            // under the projectile's visual, with the Ember Charge's own meshes hidden.
            ReplaceVisual(clone, p, payloadPrefab);

            // Every collider on the clone is turned off.
            var colliderCount = 0;
            foreach (var c in clone.GetComponentsInChildren<Collider>(true))
            {
                c.enabled = false;
                colliderCount++;
            }
            Log.Info($"Thrown payload: turned off {colliderCount} collider(s)");

            clone.AddComponent<ThrownPayload>();

            PrefabManager.Instance.AddPrefab(clone);
            Prefab = clone;
            Log.Info($"Registered {PrefabName} (clone of {emberProjectile.name}): " + Report.Projectile(p));
            return clone;
        }

        // The payload's attach GameObject, copied under the Ember Charge's visual reference.
        // Physics components are stripped by HeldModel.StripPhysics.
        private static void ReplaceVisual(GameObject clone, Projectile p, GameObject payloadPrefab)
        {
            var attach = payloadPrefab.transform.Find("attach");
            if (attach == null) { Log.Warning($"{payloadPrefab.name} has no 'attach' child; the thrown payload keeps the Ember Charge's look."); return; }
            var model = ItemStand.GetAttachGameObject(attach.gameObject);
            // Falls back to the clone root when the projectile has no visual reference.
            var anchor = p.m_visual != null ? p.m_visual.transform : clone.transform;

            // The Ember Charge's own meshes are hidden; the objects themselves stay.
            var hidden = 0;
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned mesh renderers are turned off; other renderer kinds, such
                // as particle or trail renderers, keep drawing.
                if (r is MeshRenderer || r is SkinnedMeshRenderer) { r.enabled = false; hidden++; }
            }

            var copy = Object.Instantiate(model, anchor, false);
            copy.name = "payload_model";
            copy.SetActive(true);
            copy.transform.localPosition = Vector3.zero;
            // The source attach's own rotation.
            copy.transform.localRotation = model.transform.localRotation;
            // The source's scale relative to the payload prefab over the anchor's scale
            // relative to the clone.
            copy.transform.localScale = Divide(RelativeScale(model.transform, payloadPrefab.transform),
                                               RelativeScale(anchor, clone.transform));

            var removed = HeldModel.StripPhysics(copy);
            Log.Info($"Thrown payload look: copied '{payloadPrefab.name}/{Report.PathOf(model.transform, payloadPrefab.transform)}' under '{Report.PathOf(anchor, clone.transform)}' " +
                     $"(scale {copy.transform.localScale}), hid {hidden} Ember Charge mesh renderer(s), stripped {removed} physics/network component(s)");
        }

        // Product of every scale from `t` down to (excluding) `root`.
        public static Vector3 RelativeScale(Transform t, Transform root)
        {
            var scale = Vector3.one;
            // Stops at root or at the top of the hierarchy; when t is root, the result is one on
            // every axis.
            for (var cur = t; cur != null && cur != root; cur = cur.parent) scale = Vector3.Scale(scale, cur.localScale);
            return scale;
        }

        private static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(b.x != 0f ? a.x / b.x : a.x, b.y != 0f ? a.y / b.y : a.y, b.z != 0f ? a.z / b.z : a.z);

        public static float ApplyFuse()
        {
            if (Prefab == null) return 0f;
            // PluginConfig derives the configured value from the Ember fuse, and a negative result
            // becomes 0.
            var fuse = Mathf.Max(0f, PluginConfig.FuseFor(EmberFuse));
            Detonation.FuseSeconds = fuse;
            // The projectile must stay alive at least as long as the fuse.
            Prefab.GetComponent<Projectile>().m_stayTTL = Mathf.Max(0.05f, fuse);
            return fuse;
        }

        private static void ReadEmberFuse(Projectile source)
        {
            var explosion = source.m_spawnOnHit;
            var aoe = explosion != null ? explosion.GetComponentInChildren<Aoe>(true) : null;
            if (aoe != null)
            {
                Log.Info($"Ember charge explosion '{explosion.name}' Aoe: activationDelay {aoe.m_activationDelay:0.##}, ttl {aoe.m_ttl:0.##} (max {aoe.m_ttlMax:0.##}), hitAfterTtl {aoe.m_hitAfterTtl}, " +
                         $"hitInterval {aoe.m_hitInterval:0.##}, useTriggers {aoe.m_useTriggers}, radius {aoe.m_radius:0.##}, hitTerrain {aoe.m_hitTerrain}, spawnOnHitTerrain {Report.Name(aoe.m_spawnOnHitTerrain)}");
                // With hitAfterTtl the explosion waits out its lifetime, otherwise it waits out
                // its activation delay; for example, an activation delay of 2 without hitAfterTtl
                // gives a 2 s fuse.
                EmberFuse = aoe.m_hitAfterTtl ? aoe.m_ttl : aoe.m_activationDelay;
                EmberFuseSource = aoe.m_hitAfterTtl
                    ? $"'{explosion.name}' Aoe ttl"
                    : $"'{explosion.name}' Aoe activation delay";
            }
            // Falls back to the projectile's own stay time only when the explosion gave no
            // positive value and the projectile stays after its hit; otherwise EmberFuse can
            // remain 0.
            if (EmberFuse <= 0f && source.m_stayAfterHitStatic)
            {
                EmberFuse = source.m_stayTTL;
                EmberFuseSource = $"'{source.name}' stay time";
            }
            Log.Info($"Ember charge fuse: {EmberFuse:0.##} s (from {EmberFuseSource})");
        }
    }

    // Marker for spawned thrown payloads.
    public class ThrownPayload : MonoBehaviour
    {
        private void Start()
        {
            // Runs on every spawned instance, because the component sits on the registered prefab;
            // it only writes a log line.
            Log.Debug($"Thrown payload spawned at {transform.position}, fuse {Detonation.FuseSeconds:0.##} s after landing");
        }
    }
}
