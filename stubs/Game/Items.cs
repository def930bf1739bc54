/*
 * Stand-in for the game's item and attack data (the game's own assembly, global namespace): the
 * fields the plugin reads and the throw that a player's attack makes. The stand-in's characters
 * carry no inventory, so an item that names an ammo type finds none.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, AmmoNonEquipable }

        public enum AnimationState { Unarmed, OneHanded }

        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public int m_worldLevel;

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public ItemType m_attachOverride;
            public AnimationState m_animationState;
            public Skills.SkillType m_skillType;
            public float m_equipDuration;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public string m_ammoType = "";
            public HitData.DamageTypes m_damages;
            public int m_toolTier;
            public float m_attackForce;
            public float m_backstabBonus = 1f;
            public bool m_blockable;
            public bool m_dodgeable;
            public bool m_useDurability;
            public StatusEffect m_attackStatusEffect;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_holdStartEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_unequipEffect = new EffectList();
        }
    }
}

public class Attack
{
    public enum AttackType { Horizontal, Projectile }

    public string m_attackAnimation = "";
    public AttackType m_attackType;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy;
    public float m_projectileAccuracyMin;
    public float m_attackStamina = 20f;
    public bool m_consumeItem;
    public float m_attackHeight = 1f;
    public float m_attackRange = 1.5f;
    public string m_attackOriginJoint = "";
    ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    // The throw: the ammo checks, then a copy of the attack's projectile leaves at attack height
    // along the character's facing, at the attack's speed, with hit data from the item.
    public bool Start(Character character, ItemDrop.ItemData weapon)
    {
        m_weapon = weapon;
        if (!HaveAmmo(weapon) || !EquipAmmoItem(weapon) || !UseAmmo(out var ammo)) return false;
        var aim = character.transform.forward;
        var projectile = Object.Instantiate(m_attackProjectile, character.transform.position + Vector3.up * m_attackHeight, Quaternion.LookRotation(aim));
        projectile.GetComponent<IProjectile>().Setup(character, aim * m_projectileVel, -1f, HitDataOf(weapon), weapon, ammo);
        return true;
    }

    public static bool HaveAmmo(ItemDrop.ItemData weapon) => string.IsNullOrEmpty(weapon.m_shared.m_ammoType);

    public static bool EquipAmmoItem(ItemDrop.ItemData weapon) => string.IsNullOrEmpty(weapon.m_shared.m_ammoType);

    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        return string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType);
    }

    // The crater of a blast: refused in a no-build location or where a ward denies access, else
    // placed with the terrain trigger on.
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab)
    {
        var op = prefab.GetComponentInChildren<TerrainOp>(true);
        var radius = op != null ? op.m_settings.GetRadius() : 0f;
        if (Location.IsInsideNoBuildLocation(hitPoint) || !PrivateArea.CheckAccess(hitPoint, radius, true, false)) return null;
        TerrainModifier.SetTriggerOnPlaced(true);
        var spawned = Object.Instantiate(prefab, hitPoint, Quaternion.identity);
        TerrainModifier.SetTriggerOnPlaced(false);
        return spawned;
    }

    internal static HitData HitDataOf(ItemDrop.ItemData item)
    {
        var hit = new HitData { m_toolTier = (short)item.m_shared.m_toolTier, m_pushForce = item.m_shared.m_attackForce, m_skill = item.m_shared.m_skillType };
        hit.m_damage.Add(item.GetDamage(), 1);
        return hit;
    }
}

public class HitData
{
    public enum HitType { Undefined, Catapult }

    public DamageTypes m_damage;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public int m_statusEffectHash;
    public float m_skillLevel;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public bool m_blockable;
    public bool m_dodgeable;
    public Skills.SkillType m_skill;
    public HitType m_hitType;

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Add(DamageTypes other, int multiplier)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }
    }
}

public class Skills
{
    public enum SkillType { None, Clubs }
}

public class StatusEffect : ScriptableObject
{
    public int NameHash() => name.GetStableHashCode();
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Character : MonoBehaviour
{
    public string m_name = "";

    /// <summary>
    /// Returns m_name as it stands; the game's character runs it through localization.
    /// </summary>
    public string GetHoverName() => m_name;
}

public class ZNetView : MonoBehaviour { }

public class ZSyncTransform : MonoBehaviour { }

public class Floating : MonoBehaviour { }

public class ItemStand : MonoBehaviour
{
    public static GameObject GetAttachGameObject(GameObject prefab)
    {
        var attachobj = prefab.transform.Find("attachobj");
        return attachobj != null ? attachobj.gameObject : prefab;
    }
}

public static class Utils
{
    public static string GetPrefabName(string name)
    {
        var clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }

    public static float DistanceXZ(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
}

public static class StringExtensionMethods
{
    // FNV-1a: the same number for the same text in every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public static class Version
{
    public static string CurrentVersion => "stand-in";
}

public class Console : MonoBehaviour
{
    public static Console instance { get; private set; }

    private void Awake() => instance = this;

    /// <summary>
    /// Writes to standard output, where the game prints into its in-game console window.
    /// </summary>
    public void Print(string text) => System.Console.WriteLine(text);
}
