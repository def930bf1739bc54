/*
 * Adds a console command that writes a plain-text diagnostic report to the BepInEx config folder.
 * Build reads the state that PayloadItem, HeldModel and ThrownProjectile hold after setup. It
 * prints both items' shared data and attacks, then every catapult prefab's ammo settings and
 * lists. Projectiles found along the way are gathered into one list without duplicates and
 * described once each at the end. Run catches any failure and reports it to both the console and
 * the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ThrowableExplosivePayloads.Payload
{
    /// "tep_dump" writes a report to BepInEx/config: the throwable payload's numbers, the ember
    /// charge's, their projectiles and explosions, and every catapult's projectile lists and defaults.
    internal class DumpCommand : ConsoleCommand
    {
        public const string FileName = "ThrowableExplosivePayloads_dump.txt";

        public override string Name { get { return "tep_dump"; } }
        public override string Help { get { return "Throwable Explosive Payloads: write a report of the payload, the Ember Charge, their projectiles and the catapult to BepInEx/config/ThrowableExplosivePayloads_dump.txt"; } }

        public override void Run(string[] args)
        {
            try
            {
                string path = Path.Combine(Paths.ConfigPath, FileName);
                // Overwrites any earlier report at the same path.
                File.WriteAllText(path, Build());
                // Console.instance can be null, so printing is skipped while the log line still
                // records the path.
                Console.instance?.Print("Wrote " + path);
                Log.Info("tep_dump wrote " + path);
            }
            catch (Exception e)
            {
                Console.instance?.Print("tep_dump failed: " + e.Message);
                Log.Error("tep_dump failed: " + e);
            }
        }

        static string Build()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Plugin.PluginName + " " + Plugin.PluginVersion + " dump, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ", Valheim " + Version.CurrentVersion);
            sb.AppendLine("Config: " + PluginConfig.Describe());
            // Reports the values computed by the last ApplySettings, or their defaults when setup
            // never completed.
            sb.AppendLine("Ready " + PayloadItem.Ready + "; held scale " + HeldModel.Scale.ToString("0.###") + " (payload size " + HeldModel.PayloadSize.ToString("0.###") +
                " m, ember charge size " + HeldModel.EmberSize.ToString("0.###") + " m); " +
                "ember fuse " + ThrownProjectile.EmberFuse.ToString("0.##") + " s (from " + ThrownProjectile.EmberFuseSource + ")");
            sb.AppendLine();

            Item(sb, "BombSiege (as modified)", ObjectDBPrefab(PayloadItem.PayloadPrefabName));
            Section(sb, "Payload vanilla attack (used by the catapult)");
            // This is the stored vanilla attack, not the item's current one, so it shows what the
            // catapult gets inside EnterVanilla.
            Report.Fields(sb, PayloadItem.VanillaAttack, "  ");
            Item(sb, "BombDynamite", ObjectDBPrefab(PayloadItem.EmberPrefabName));

            // Projectiles are recorded in this order: vanilla payload, ember charge, explosion
            // source, thrown prefab, then each catapult's. AddUnique drops nulls and repeats, so a
            // prefab shared by several sources is printed once.
            List<GameObject> seen = new List<GameObject>();
            AddUnique(seen, PayloadItem.VanillaAttack?.m_attackProjectile);
            AddUnique(seen, PayloadItem.EmberAttack?.m_attackProjectile);
            AddUnique(seen, Detonation.Source);
            AddUnique(seen, ThrownProjectile.Prefab);

            // Reads every cached object of type Catapult. The type test skips entries that are not
            // Catapult instances.
            foreach (KeyValuePair<string, UnityEngine.Object> kv in PrefabManager.Cache.GetPrefabs(typeof(Catapult)))
            {
                if (!(kv.Value is Catapult c)) continue;

                Section(sb, "Catapult '" + c.name + "' (prefab '" + c.gameObject.name + "')");
                sb.AppendLine("  defaultAmmo " + Report.Name(c.m_defaultAmmo) + ", projectile " + Report.Name(c.m_projectile) +
                    ", maxLoadStack " + c.m_maxLoadStack + ", " +
                    "defaultIncludeAndListExclude " + c.m_defaultIncludeAndListExclude + ", onlyUseIncludedProjectiles " + c.m_onlyUseIncludedProjectiles + ", " +
                    "onlyIncludedItemsDealDamage " + c.m_onlyIncludedItemsDealDamage);
                sb.AppendLine("  types [" + string.Join(", ", c.m_includeExcludeTypesList) + "]");
                sb.AppendLine("  include [" + Names(c.m_includeItemsOverride) + "]");
                sb.AppendLine("  exclude [" + Names(c.m_excludeItemsOverride) + "]");

                // m_projectile is a component, so its GameObject is what gets queued for the
                // projectile section.
                if (c.m_projectile != null) AddUnique(seen, c.m_projectile.gameObject);
            }

            foreach (GameObject p in seen)
                ProjectilePrefab(sb, p);

            return sb.ToString();
        }

        static void Item(StringBuilder sb, string title, GameObject prefab)
        {
            Section(sb, "Item " + title);
            // Missing prefabs or prefabs without an ItemDrop still get a section heading, marked
            // "(not found)".
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                sb.AppendLine("  (not found)");
                return;
            }

            ItemDrop.ItemData.SharedData s = item.m_itemData.m_shared;
            sb.AppendLine("  " + Report.Shared(s));
            sb.AppendLine("  -- shared data");
            Report.Fields(sb, s, "    ");
            sb.AppendLine("  -- primary attack");
            Report.Fields(sb, s.m_attack, "    ");
            sb.AppendLine("  -- secondary attack");
            Report.Fields(sb, s.m_secondaryAttack, "    ");
            sb.AppendLine("  -- hierarchy");
            Report.Hierarchy(sb, prefab, 2, 8);
        }

        static void ProjectilePrefab(StringBuilder sb, GameObject prefab)
        {
            Section(sb, "Projectile " + prefab.name);
            Projectile p = prefab.GetComponent<Projectile>();
            sb.AppendLine("  " + Report.Projectile(p));
            // p may be null when the prefab has no Projectile component. In that case the
            // spawnOnHit part below is skipped.
            Report.Fields(sb, p, "    ");
            sb.AppendLine("  -- hierarchy");
            Report.Hierarchy(sb, prefab, 2, 8);

            if (p != null && p.m_spawnOnHit != null)
            {
                sb.AppendLine("  -- spawnOnHit '" + p.m_spawnOnHit.name + "'");
                Report.Hierarchy(sb, p.m_spawnOnHit, 2, 3);
                // Every script on the spawned object except ZNetView is dumped. Null entries from
                // components that failed to load are skipped.
                foreach (MonoBehaviour mb in p.m_spawnOnHit.GetComponents<MonoBehaviour>())
                    if (mb != null && !(mb is ZNetView))
                    {
                        sb.AppendLine("    [" + mb.GetType().Name + "]");
                        Report.Fields(sb, mb, "      ");
                    }
            }
        }

        static GameObject ObjectDBPrefab(string name)
        {
            // Uses the game's item database when one exists, and falls back to Jotunn's prefab
            // lookup otherwise.
            return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : PrefabManager.Instance.GetPrefab(name);
        }

        static void Section(StringBuilder sb, string title)
        {
            sb.AppendLine();
            sb.AppendLine("=== " + title);
        }

        static void AddUnique(List<GameObject> list, GameObject go)
        {
            if (go != null && !list.Contains(go)) list.Add(go);
        }

        static string Names(List<ItemDrop> items)
        {
            List<string> names = new List<string>();
            // Null entries in the catapult's lists are kept as "null", so gaps in the lists stay
            // visible.
            foreach (ItemDrop i in items) names.Add(i != null ? i.name : "null");
            return string.Join(", ", names);
        }
    }
}
