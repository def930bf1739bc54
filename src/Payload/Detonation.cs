/*
 * Turns a landed payload into an explosion by reusing a projectile prefab. ResolveSource picks the
 * payload's own attack projectile, or the catapult's as a fallback, then reads the catapult
 * prefab's launch geometry so a thrown payload hits the ground with the velocity, rotation and
 * spin of a catapult shot. Detonate raycasts for ground under the resting payload and turns those
 * catapult-frame values into world space along the throw's heading. It then spawns and sets up a
 * clone of the source projectile, forces its OnHit, and asks SphereDig for the crater. Detonate
 * does nothing until ResolveSource has set Source; the remaining methods only log what the chosen
 * explosion carries.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace ThrowableExplosivePayloads.Payload
{
    // Turning a landed throw into a detonation: a clone of the explosion projectile is spawned at the landing point,
    // set up along the throw's heading, made to hit the ground there, and the crater sphere is dug.
    internal static class Detonation
    {
        // Child of a hidden, inactive template parent that survives scene loads; it carries the PayloadDetonator.
        public const string TriggerName = "TEP_PayloadDetonator";

        private static GameObject _trigger;
        /// <summary>
        /// Layer mask built lazily in Detonate; 0 means it has not been built yet.
        /// </summary>
        private static int _groundMask;

        // The projectile prefab whose hit makes the payload's explosion: the payload's own attack projectile,
        // or the catapult's projectile as a fallback.
        public static GameObject Source { get; private set; }

        /// <summary>
        /// Built on first access, and built again if Unity has destroyed it. Because its parent is
        /// inactive the template is inactive in the hierarchy, so its own PayloadDetonator never
        /// runs Update; DontDestroyOnLoad keeps it across scene changes.
        /// </summary>
        public static GameObject Trigger
        {
            get
            {
                // Unity's overloaded equality also treats a destroyed object as null, which is
                // what triggers the rebuild.
                if (_trigger == null)
                {
                    var templates = new GameObject("TEP_Templates");
                    templates.SetActive(false);
                    Object.DontDestroyOnLoad(templates);
                    _trigger = new GameObject(TriggerName);
                    _trigger.transform.SetParent(templates.transform, false);
                    _trigger.AddComponent<PayloadDetonator>();
                }
                return _trigger;
            }
        }

        // Landing velocity of a thrown payload in its heading's frame, read from the catapult's shot.
        public static Vector3 ImpactVelocity { get; private set; } = new Vector3(0f, -10f, 20f);

        // Rotation of the spawned clone relative to the heading, read from the catapult's shoot point.
        public static Quaternion ShotRotation { get; private set; } = Quaternion.LookRotation(new Vector3(0f, 0.45f, 0.9f));

        // The catapult's random visual spin range, used for the clone's spin.
        private static float _spinMin = 2f;
        /// <summary>
        /// Fallback spin range, kept when no catapult prefab can be read.
        /// </summary>
        private static float _spinMax = 10f;

        public static GameObject ResolveSource(Attack vanillaAttack)
        {
            // The catapult is looked up even when the payload has its own projectile, because its
            // shot geometry is read in both cases.
            var catapult = PrefabManager.Cache.GetPrefabs(typeof(Catapult)).Values.OfType<Catapult>().FirstOrDefault();
            var projectile = vanillaAttack?.m_attackProjectile;
            // The prefab only qualifies if it carries a Projectile component, since Spawn and
            // Detonate both depend on one. If neither branch matches, Source keeps its earlier
            // value, which is null on the first call.
            if (projectile != null && projectile.GetComponent<Projectile>() != null)
            {
                Source = projectile;
                Log.Info($"Payload explosion: its own attack projectile '{projectile.name}': {Report.Projectile(projectile.GetComponent<Projectile>())}");
            }
            else if (catapult != null && catapult.m_projectile != null)
            {
                Source = catapult.m_projectile.gameObject;
                Log.Warning($"The payload has no attack projectile of its own; its explosion is the catapult '{catapult.name}' projectile '{Source.name}': {Report.Projectile(catapult.m_projectile)}");
            }
            if (Source != null)
            {
                // Runs after Source is assigned, because ReadImpactSpeed reads Source's spawn
                // offset for its log line.
                ReadImpactSpeed(catapult);
                LogCrater(Source.GetComponent<Projectile>());
            }
            return Source;
        }

        // Derives the landing velocity, shot rotation and spin range from the catapult prefab.
        private static void ReadImpactSpeed(Catapult catapult)
        {
            // With any piece missing, the property defaults are kept, and the warning reports the
            // landing velocity that will be used.
            if (catapult == null || catapult.m_forceVector == null || catapult.m_defaultAmmo == null || catapult.m_shootPoint == null)
            {
                Log.Warning($"No catapult prefab found to read its shot; thrown payloads land at {ImpactVelocity}.");
                return;
            }
            var ammoAttack = catapult.m_defaultAmmo.m_itemData.m_shared.m_attack;
            // The offset from the catapult root to its force-vector child, taken back into the
            // catapult's local space so it can later be rotated onto any heading.
            var forceLocal = catapult.transform.InverseTransformVector(catapult.m_forceVector.transform.position - catapult.transform.position);
            // Adds half the velocity variation on top of the ammo's base speed. For example, a
            // speed of 50 with a variation of 0.2 gives 50 × 1.1 = 55.
            var peakSpeed = ammoAttack.m_projectileVel * (1f + catapult.m_shootVelocityVariation * 0.5f);
            // The force vector is not normalised, so the launch speed is its length times
            // peakSpeed.
            var launchVelocity = forceLocal * peakSpeed;
            // Keeps the launch's horizontal components but forces the vertical part downward, so a
            // launch of (3, 8, 20) lands as (3, -8, 20).
            ImpactVelocity = new Vector3(launchVelocity.x, -Mathf.Abs(launchVelocity.y), launchVelocity.z);
            // The shoot point's rotation relative to the catapult body. Detonate multiplies the
            // heading by it, so the clone is oriented as a shot leaving a catapult that faces
            // along that heading.
            ShotRotation = Quaternion.Inverse(catapult.transform.rotation) * catapult.m_shootPoint.rotation;
            _spinMin = catapult.m_randomRotationMin;
            _spinMax = catapult.m_randomRotationMax;
            // Computed only for the log line below.
            var impactOffset = ShotRotation * (Source != null ? Source.GetComponent<Projectile>().m_spawnOffset : Vector3.zero);
            // The last figure is how far a shot at landing speed travels in one fixed step, which
            // is the same step length Detonate uses when placing the clone.
            Log.Info($"Catapult '{catapult.name}' shot: force vector {forceLocal} (length {forceLocal.magnitude:0.##}), ammo '{catapult.m_defaultAmmo.name}' speed {ammoAttack.m_projectileVel:0.##} " +
                $"(+0-{catapult.m_shootVelocityVariation:P0}), launch velocity {launchVelocity} ({launchVelocity.magnitude:0.#} m/s), landing velocity {ImpactVelocity}; " +
                $"shot rotation {ShotRotation.eulerAngles} (forward {ShotRotation * Vector3.forward}), explosion offset {impactOffset} from the projectile, " +
                $"up to {ImpactVelocity.magnitude * Time.fixedDeltaTime:0.##} m past the ground on the hit step");
        }

        // Logs what the explosion object spawns and which terrain operations it carries.
        private static void LogCrater(Projectile source)
        {
            // With no source, or a source that spawns nothing on hit, this only warns, since there
            // is no crater object to describe.
            var explosion = source?.m_spawnOnHit;
            if (explosion == null)
            {
                Log.Warning("The payload projectile spawns nothing on hit; no crater source found.");
                return;
            }
            Log.Info($"Payload explosion object '{explosion.name}', spawn offset {source.m_spawnOffset}, spawn on terrain {source.m_spawnOnTerrain}: components {Report.Components(explosion)}");
            // Passing true includes inactive children, so template parts that are switched off are
            // listed as well.
            foreach (var aoe in explosion.GetComponentsInChildren<Aoe>(true))
            {
                Log.Info($"  Aoe '{aoe.name}': radius {aoe.m_radius:0.##}, damage {Report.Damage(aoe.m_damage)}, toolTier {aoe.m_toolTier}, useAttackSettings {aoe.m_useAttackSettings}, " +
                    $"hitTerrain {aoe.m_hitTerrain}, spawnOnHitTerrain {Report.Name(aoe.m_spawnOnHitTerrain)}, groundType {aoe.m_spawnOnGroundType}, terrainOnce {aoe.m_hitTerrainOnlyOnce}, " +
                    $"multiSpawn {aoe.m_multiSpawnMin}-{aoe.m_multiSpawnMax}, ttl {aoe.m_ttl:0.##}, delay {aoe.m_activationDelay:0.##}, hitInterval {aoe.m_hitInterval:0.##}, useTriggers {aoe.m_useTriggers}");
                // Terrain ops on the Aoe's terrain-hit object are listed separately from those on
                // the explosion object itself.
                if (aoe.m_spawnOnHitTerrain != null) LogTerrainOps(aoe.m_spawnOnHitTerrain);
            }
            LogTerrainOps(explosion);
        }

        private static void LogTerrainOps(GameObject go)
        {
            foreach (var op in go.GetComponentsInChildren<TerrainOp>(true))
            {
                var s = op.m_settings;
                Log.Info($"  TerrainOp '{op.name}': levelOffset {s.m_levelOffset:0.##}, level {s.m_level} (radius {s.m_levelRadius:0.##}, square {s.m_square}), " +
                    $"raise {s.m_raise} (radius {s.m_raiseRadius:0.##}, delta {s.m_raiseDelta:0.##}, power {s.m_raisePower:0.##}), smooth {s.m_smooth} (radius {s.m_smoothRadius:0.##}, power {s.m_smoothPower:0.##}), " +
                    $"paint {s.m_paintCleared} (radius {s.m_paintRadius:0.##}, {s.m_paintType})");
            }
            foreach (var modifier in go.GetComponentsInChildren<TerrainModifier>(true))
            {
                Log.Info($"  TerrainModifier '{modifier.name}': radius {modifier.GetRadius():0.##}");
            }
        }

        /// <summary>
        /// PayloadDetonator copies this value in its Setup, so a change only affects payloads set
        /// up after it.
        /// </summary>
        public static float FuseSeconds { get; set; }

        // Going off: find the ground below the resting payload, spawn a clone of the explosion projectile just above it
        // along the throw's heading, set it up with the payload's hit data and make it hit the ground, then dig the crater.
        public static void Detonate(Character owner, Vector3 position, Quaternion rotation, Vector3 velocity, ItemDrop.ItemData item)
        {
            // Returns silently when no explosion source or payload prefab is available.
            if (Source == null || PayloadItem.PayloadPrefab == null) return;
            // A missing or non-payload item is replaced with the payload prefab's item data, so
            // the hit stats always come from a payload.
            if (item == null || !PayloadItem.IsPayload(item)) item = PayloadItem.PayloadPrefab.GetComponent<ItemDrop>().m_itemData;
            if (_groundMask == 0)
                _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Collider ground = null;
            var normal = Vector3.up;
            var best = float.MaxValue;
            // Casts from 1 m above the payload, 3 m down, so ground down to 2 m below the resting
            // point counts. RaycastAll returns hits in no particular order, which is why the
            // nearest hit is searched for by hand.
            foreach (var hit in Physics.RaycastAll(position + Vector3.up, Vector3.down, 3f, _groundMask, QueryTriggerInteraction.Ignore))
            {
                // Colliders that belong to any projectile are skipped, so they are never taken as
                // ground.
                if (hit.distance >= best || hit.collider.GetComponentInParent<Projectile>() != null) continue;
                best = hit.distance;
                ground = hit.collider;
                normal = hit.normal;
                // Snaps the position to the nearest hit. With no hit, ground stays null, the
                // normal stays up and the position is unchanged.
                position = hit.point;
            }
            // Heading: the throw's horizontal direction, or the thrower's facing if the payload came to rest without one.
            var flatVelocity = new Vector3(velocity.x, 0f, velocity.z);
            // A squared threshold of 1e-4 means a horizontal speed below 0.01 m/s counts as having
            // no heading.
            if (flatVelocity.sqrMagnitude < 1e-4f && owner != null)
                flatVelocity = new Vector3(owner.transform.forward.x, 0f, owner.transform.forward.z);
            // Quaternion.identity faces world +Z, which is used when neither the velocity nor an
            // owner gives a direction.
            var heading = flatVelocity.sqrMagnitude > 1e-4f
                ? Quaternion.LookRotation(flatVelocity.normalized)
                : Quaternion.identity;
            var impactVelocity = heading * ImpactVelocity;
            var shotRotation = heading * ShotRotation;
            var impactPoint = position;
            // With ground below, the clone starts a random fraction of one fixed step further
            // along the downward landing velocity, as if it had just passed the ground during the
            // hit step. For example, (0, -10, 20) with a 0.02 s step puts it at most (0, -0.2,
            // 0.4) from the impact point.
            var spawnPoint = ground != null ? impactPoint + impactVelocity * (Time.fixedDeltaTime * Random.value) : impactPoint;
            var projectile = Spawn(spawnPoint, shotRotation);
            // The hit data is built from the payload item; the other arguments are a hit noise of
            // -1 and null item and ammo.
            projectile.Setup(owner, impactVelocity, -1f, HitDataFor(item), null, null);
            // Used only in the log line below.
            var explosionAt = spawnPoint + shotRotation * projectile.m_spawnOffset + normal * 0.25f;
            // Calls OnHit directly with the collider that was found, which is null when nothing
            // lay below, so the explosion happens now instead of waiting for the clone to collide
            // on its own.
            projectile.OnHit(ground, impactPoint, false, normal);
            // The crater is dug only when ground was found; otherwise only the reason is logged.
            var dug = ground != null ? SphereDig.Dig(impactPoint) : "not dug (no ground below)";
            Log.Info($"Thrown payload went off at {impactPoint} on {(ground != null ? $"'{ground.name}' (layer {LayerMask.LayerToName(ground.gameObject.layer)}, terrain {ground.GetComponent<Heightmap>() != null})" : "nothing below")}; " +
                $"explosion at {explosionAt}, heading {heading.eulerAngles.y:0}°, owner {(owner != null ? owner.GetHoverName() : "none")}; " +
                $"crater sphere centre {impactPoint}, radius {SphereDig.Radius:0.##} m: {dug}");
        }

        /// <summary>
        /// Clears the clone's flags for bouncing, respawning an item, hit filtering and the owner
        /// ray test, and gives it three independent spins drawn from the catapult's range.
        /// </summary>
        private static Projectile Spawn(Vector3 position, Quaternion rotation)
        {
            var projectile = Object.Instantiate(Source, position, rotation).GetComponent<Projectile>();
            projectile.m_bounce = false;
            projectile.m_respawnItemOnHit = false;
            projectile.m_groundHitOnly = false;
            projectile.m_staticHitOnly = false;
            projectile.m_onlyStopOnTerrain = false;
            projectile.m_doOwnerRaytest = false;
            projectile.m_rotateVisual = Random.Range(_spinMin, _spinMax);
            projectile.m_rotateVisualY = Random.Range(_spinMin, _spinMax);
            projectile.m_rotateVisualZ = Random.Range(_spinMin, _spinMax);
            return projectile;
        }

        /// <summary>
        /// Builds the hit from the item's shared stats: the item's damage is added at multiplier 1,
        /// skill level is fixed at 1, and the hit type is Catapult.
        /// </summary>
        private static HitData HitDataFor(ItemDrop.ItemData item)
        {
            var shared = item.m_shared;
            var hit = new HitData { m_toolTier = (short)shared.m_toolTier, m_pushForce = shared.m_attackForce, m_backstabBonus = shared.m_backstabBonus };
            hit.m_damage.Add(item.GetDamage(), 1);
            // Unity's bool conversion treats a missing or destroyed status effect as false, which
            // leaves the hash at 0.
            hit.m_statusEffectHash = shared.m_attackStatusEffect ? shared.m_attackStatusEffect.NameHash() : 0;
            hit.m_skillLevel = 1f;
            hit.m_itemLevel = (short)item.m_quality;
            hit.m_itemWorldLevel = (byte)item.m_worldLevel;
            hit.m_blockable = shared.m_blockable;
            hit.m_dodgeable = shared.m_dodgeable;
            hit.m_skill = PayloadItem.VanillaSkill;
            hit.m_hitType = HitData.HitType.Catapult;
            return hit;
        }
    }
}
