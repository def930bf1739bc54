/*
 * Stand-in for the game's projectiles, explosions and catapult (the game's own assembly, global
 * namespace): a projectile flies under gravity until its path meets a collider, spawns its hit
 * object and goes; an explosion hits the ground under it once after its activation delay; a
 * catapult fires what is loaded into it. Nothing deals damage.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_onlySpawnedProjectilesDealDamage;
    public bool m_hitMidFlight;
    public string m_statusEffect = "";
    public float m_healthReturn;
    public float m_eitrAdd;
    public GameObject m_visual;
    public float m_gravity;
    public float m_drag;
    public float m_ttl = 4f;
    public bool m_spawnOnTtl;
    public bool m_bounce;
    public float m_bouncePower = 0.3f;
    public int m_maxBounces = 99;
    public float m_minBounceVel = 0.25f;
    public bool m_respawnItemOnHit;
    public bool m_stayAfterHitStatic;
    public float m_stayTTL = 1f;
    public bool m_groundHitOnly;
    public bool m_staticHitOnly;
    public bool m_onlyStopOnTerrain;
    public bool m_doOwnerRaytest;
    public float m_rotateVisual, m_rotateVisualY, m_rotateVisualZ;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public Vector3 m_spawnOffset;
    public bool m_spawnOnTerrain;
    public bool m_projectilesInheritHitData;
    public bool m_divideDamageBetweenProjectiles;
    public bool m_spawnProjectileNewVelocity;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_spawnOnHitEffects = new EffectList();

    Character m_owner;
    Vector3 m_vel;
    HitData m_originalHitData;
    ItemDrop.ItemData m_itemData;
    ItemDrop.ItemData m_ammo;
    bool m_didHit;
    float m_time;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_itemData = item;
        m_ammo = ammo;
    }

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time >= (m_didHit ? m_stayTTL : m_ttl))
        {
            Destroy(gameObject);
            return;
        }
        if (m_didHit) return;
        // m_bounce and its settings are not read, so a projectile stops at its first hit, where
        // the game's projectiles can bounce.
        m_vel += Vector3.down * (m_gravity * Time.deltaTime);
        var step = m_vel * Time.deltaTime;
        var hit = Physics.RaycastAll(transform.position, step, step.magnitude, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance).FirstOrDefault();
        if (hit.collider != null) OnHit(hit.collider, hit.point, false, hit.normal);
        else transform.position += step;
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        m_time = 0f;
        transform.position = hitPoint;
        SpawnOnHit(hitPoint);
        if (!m_stayAfterHitStatic) Destroy(gameObject);
    }

    private void SpawnOnHit(Vector3 hitPoint)
    {
        // m_spawnOnHitChance, m_spawnCount and m_randomSpawnOnHit are not read, so one copy of
        // m_spawnOnHit always spawns, where the game rolls the chance and spawns m_spawnCount of
        // them.
        if (m_spawnOnHit == null) return;
        var spawned = Instantiate(m_spawnOnHit, hitPoint, transform.rotation);
        spawned.GetComponent<IProjectile>()?.Setup(m_owner, m_vel, -1f, m_originalHitData, m_itemData, m_ammo);
    }
}

public class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    public HitData.DamageTypes m_damage;
    public int m_toolTier;
    public bool m_useAttackSettings = true;
    public bool m_useTriggers;
    public bool m_hitTerrain;
    public bool m_hitTerrainOnlyOnce;
    public GameObject m_spawnOnHitTerrain;
    public int m_spawnOnGroundType;
    public int m_multiSpawnMin;
    public int m_multiSpawnMax;
    public float m_ttl = 4f;
    public float m_ttlMax;
    public bool m_hitAfterTtl;
    public float m_activationDelay;
    public float m_hitInterval = 1f;

    float m_lifetime;
    float m_time;
    bool m_hasHit;

    private void Awake() => m_lifetime = m_ttlMax > m_ttl ? Random.Range(m_ttl, m_ttlMax) : m_ttl;

    private void Update()
    {
        m_time += Time.deltaTime;
        if (!m_hasHit && m_time >= m_activationDelay)
        {
            m_hasHit = true;
            // A single downward ray against terrain, taken once; the game's Aoe hits the colliders
            // within m_radius and repeats each m_hitInterval.
            var ground = Physics.RaycastAll(transform.position + Vector3.up * m_radius, Vector3.down, m_radius * 2f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)
                .OrderBy(h => h.distance).FirstOrDefault();
            if (ground.collider != null) OnHit(ground.collider, ground.point);
        }
        if (m_time >= m_lifetime) Destroy(gameObject);
    }

    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        if (!m_hitTerrain || m_spawnOnHitTerrain == null || collider.GetComponent<Heightmap>() == null) return false;
        Attack.SpawnOnHitTerrain(hitPoint, m_spawnOnHitTerrain);
        return true;
    }
}

public class Catapult : MonoBehaviour
{
    public Transform m_forceVector;
    public Transform m_shootPoint;
    public float m_shootVelocityVariation;
    public float m_randomRotationMin = 2f;
    public float m_randomRotationMax = 10f;
    public ItemDrop m_defaultAmmo;
    public Projectile m_projectile;
    public int m_maxLoadStack = 1;
    public bool m_defaultIncludeAndListExclude;
    public bool m_onlyUseIncludedProjectiles;
    public bool m_onlyIncludedItemsDealDamage;
    public List<ItemDrop.ItemData.ItemType> m_includeExcludeTypesList = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_includeItemsOverride = new List<ItemDrop>();
    public List<ItemDrop> m_excludeItemsOverride = new List<ItemDrop>();

    ItemDrop.ItemData m_loadedItem;

    // The types in the list are the ones loaded, or the ones refused when m_defaultIncludeAndListExclude is on.
    public bool CanItemBeLoaded(ItemDrop.ItemData item) =>
        m_includeExcludeTypesList.Contains(item.m_shared.m_itemType) != m_defaultIncludeAndListExclude;

    public bool UseItem(ItemDrop.ItemData item)
    {
        if (!CanItemBeLoaded(item)) return false;
        m_loadedItem = item;
        return true;
    }

    // Fires the loaded item's attack projectile (the catapult's own if it has none) from the
    // shoot point, along the force vector at the default ammo's speed.
    public void ShootProjectile()
    {
        if (m_loadedItem == null) return;
        var attack = m_loadedItem.m_shared.m_attack;
        var prefab = attack != null && attack.m_attackProjectile != null ? attack.m_attackProjectile : m_projectile.gameObject;
        var velocity = (m_forceVector.position - transform.position) * m_defaultAmmo.m_itemData.m_shared.m_attack.m_projectileVel;
        var shot = Instantiate(prefab, m_shootPoint.position, m_shootPoint.rotation);
        shot.GetComponent<IProjectile>().Setup(null, velocity, -1f, Attack.HitDataOf(m_loadedItem), m_loadedItem, null);
        m_loadedItem = null;
    }
}
