/*
 * Turns game item, attack, projectile, damage and effect data, Unity object trees and any object's
 * public fields into text for log output. Every method only reads its input and returns or appends
 * text; none of them changes the objects it inspects. Shared and Projectile build on the smaller
 * helpers Damage, Attack, Effects and Name, and Fields relies on the private Value formatter. A
 * change to a helper's format therefore shows up in every dump that uses it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace ThrowableExplosivePayloads.Payload
{
    // Readable dumps of the prefab fields that decide how a thrown payload behaves.
    internal static class Report
    {
        public static string Shared(ItemDrop.ItemData.SharedData s)
        {
            // A null item-data reference yields the text null instead of an exception, and Attack
            // and Projectile below behave the same way.
            if (s == null) return "null";
            return $"{s.m_name}: type {s.m_itemType}, attachOverride {s.m_attachOverride}, anim {s.m_animationState}, skill {s.m_skillType}, " +
                   $"equip {s.m_equipDuration:0.##} s, stack {s.m_maxStackSize}, weight {s.m_weight:0.##}, ammoType '{s.m_ammoType}', toolTier {s.m_toolTier}, " +
                   $"damage {Damage(s.m_damages)}, attack [{Attack(s.m_attack)}], secondary [{Attack(s.m_secondaryAttack)}]";
        }

        public static string Attack(Attack a)
        {
            if (a == null) return "null";
            return $"anim '{a.m_attackAnimation}', type {a.m_attackType}, projectile {Name(a.m_attackProjectile)}, vel {a.m_projectileVel:0.##} (min {a.m_projectileVelMin:0.##}), " +
                   $"accuracy {a.m_projectileAccuracy:0.##} (min {a.m_projectileAccuracyMin:0.##}), stamina {a.m_attackStamina:0.##}, consume {a.m_consumeItem}, " +
                   $"height {a.m_attackHeight:0.##}, range {a.m_attackRange:0.##}, origin '{a.m_attackOriginJoint}'";
        }

        public static string Projectile(Projectile p)
        {
            if (p == null) return "null";
            return $"'{p.name}': ttl {p.m_ttl:0.##}, spawnOnTtl {p.m_spawnOnTtl}, gravity {p.m_gravity:0.##}, drag {p.m_drag:0.###}, bounce {p.m_bounce} " +
                   $"(power {p.m_bouncePower:0.##}, max {p.m_maxBounces}, minVel {p.m_minBounceVel:0.##}), aoe {p.m_aoe:0.##}, damage {Damage(p.m_damage)}, " +
                   $"spawnOnHit {Name(p.m_spawnOnHit)}, randomSpawn {p.m_randomSpawnOnHit?.Count ?? 0}, hitEffects [{Effects(p.m_hitEffects)}], " +
                   $"spawnEffects [{Effects(p.m_spawnOnHitEffects)}], stayStatic {p.m_stayAfterHitStatic} (ttl {p.m_stayTTL:0.##}), visual {Name(p.m_visual)}";
        }

        public static string Damage(HitData.DamageTypes d)
        {
            // Only non-zero damage types are listed, each with at most one decimal; for example
            // blunt 10 and fire 5 with everything else zero gives "blunt 10, fire 5", and all
            // zeros gives none.
            var parts = new List<string>();
            Add("dmg", d.m_damage);
            Add("blunt", d.m_blunt);
            Add("slash", d.m_slash);
            Add("pierce", d.m_pierce);
            Add("chop", d.m_chop);
            Add("pickaxe", d.m_pickaxe);
            Add("fire", d.m_fire);
            Add("frost", d.m_frost);
            Add("lightning", d.m_lightning);
            Add("poison", d.m_poison);
            Add("spirit", d.m_spirit);
            return parts.Count > 0 ? string.Join(", ", parts) : "none";

            void Add(string n, float v) { if (v != 0f) parts.Add($"{n} {v:0.#}"); }
        }

        public static string Effects(EffectList list)
        {
            // A null list, a null prefab array or an empty one all give none; otherwise every
            // entry is named, disabled entries are marked off, and entries without a prefab are
            // shown as null.
            if (list?.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0) return "none";
            var parts = new List<string>();
            foreach (var e in list.m_effectPrefabs)
                parts.Add(e?.m_prefab != null ? e.m_prefab.name + (e.m_enabled ? "" : " (off)") : "null");
            return string.Join(", ", parts);
        }

        public static string Name(UnityEngine.Object o) => o != null ? $"'{o.name}'" : "none";

        public static string Components(GameObject go)
        {
            var parts = new List<string>();
            // The true argument includes inactive children; components whose script is missing
            // come back null and are skipped along with Transforms, and a child's components are
            // prefixed with that child's name.
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null || c is Transform) continue;
                parts.Add(c.gameObject == go ? c.GetType().Name : $"{c.gameObject.name}/{c.GetType().Name}");
            }
            return string.Join(", ", parts);
        }

        // Path from `root` down to `t` (empty when t == root).
        public static string PathOf(Transform t, Transform root)
        {
            if (t == null) return "null";
            var parts = new List<string>();
            // Walks up through the parents until it reaches root; if root is not an ancestor, the
            // walk runs to the top of the scene and the path starts at the topmost object.
            for (var cur = t; cur != null && cur != root; cur = cur.parent) parts.Add(cur.name);
            parts.Reverse();
            return parts.Count > 0 ? string.Join("/", parts) : "(root)";
        }

        public static void Hierarchy(StringBuilder sb, GameObject go, int depth = 0, int maxDepth = 8)
        {
            if (go == null) { sb.AppendLine($"{new string(' ', depth * 2)}(null)"); return; }
            var t = go.transform;
            var comps = new List<string>();
            foreach (var c in go.GetComponents<Component>())
                comps.Add(c == null ? "missing" : c.GetType().Name);
            sb.AppendLine($"{new string(' ', depth * 2)}{go.name} [{(go.activeSelf ? "on" : "off")}] pos {t.localPosition} rot {t.localRotation.eulerAngles} scale {t.localScale} : {string.Join(", ", comps)}");
            // With the default maxDepth of 8, objects up to eight levels below go are printed,
            // each level indented two more spaces, and anything deeper is cut off.
            if (depth >= maxDepth) return;
            for (int i = 0; i < t.childCount; i++)
                Hierarchy(sb, t.GetChild(i).gameObject, depth + 1, maxDepth);
        }

        // Every public instance field of any object.
        public static void Fields(StringBuilder sb, object o, string indent = "  ")
        {
            if (o == null) { sb.AppendLine($"{indent}(null)"); return; }
            foreach (var f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object v;
                // A field whose read throws is shown as the exception type's name, so one bad
                // field does not end the dump.
                try { v = f.GetValue(o); } catch (Exception e) { v = $"<{e.GetType().Name}>"; }
                sb.AppendLine($"{indent}{f.Name} = {Value(v)}");
            }
        }

        private static string Value(object v)
        {
            switch (v)
            {
                case null: return "null";
                // Unity overloads == to report destroyed objects as null.
                case UnityEngine.Object o when o == null: return "null";
                case UnityEngine.Object o: return $"'{o.name}' ({o.GetType().Name})";
                // This case must stay ahead of the IEnumerable case, because a string is also
                // enumerable and would otherwise be listed character by character.
                case string s: return $"\"{s}\"";
                case EffectList e: return $"[{Effects(e)}]";
                case HitData.DamageTypes d: return Damage(d);
                case AnimationCurve c: return $"curve ({c.length} keys)";
                case System.Collections.IEnumerable en:
                    var items = new List<string>();
                    foreach (var item in en)
                    {
                        // Nested items that are not Unity objects or strings use ToString instead
                        // of Value, so a collection inside a collection is not expanded; the list
                        // is cut at 40 items followed by an ellipsis.
                        if (items.Count >= 40) { items.Add("..."); break; }
                        items.Add(item is UnityEngine.Object || item is string || item == null ? Value(item) : item.ToString());
                    }
                    return $"[{string.Join(", ", items)}]";
                default: return v.ToString();
            }
        }
    }
}
