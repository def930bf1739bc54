/*
 * The host example: does for the plugin what the game and BepInEx do, and no more. It loads the
 * plugin as BepInEx's chainloader does, builds the game's data (the Ember Charge, the Explosive
 * Payload, their projectiles and explosions, the catapult, the crater operation), raises
 * OnVanillaPrefabsAvailable, enters a world (ObjectDB's Awake, then CopyOtherDB; a flat terrain,
 * the player at the origin, a placed catapult, the console) and runs the first frame. Run takes
 * one input line; see README.md.
 */
using System;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using ThrowableExplosivePayloads;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    public class World
    {
        /// <summary>
        /// Seconds per HostLoop.RunFrame step, used for the first frame and by "wait": wait 1 runs
        /// round(1 / 0.02) = 50 frames.
        /// </summary>
        public const float FrameSeconds = 0.02f;
        /// <summary>
        /// Width of the heightmap and of the square ground box, so the ground spans x and z from
        /// -32 to 32 around the origin.
        /// </summary>
        public const int TerrainWidth = 64;

        readonly GameObject _manager;
        readonly GameObject _prefabs;
        readonly ItemDrop _payload;

        public World()
        {
            // The plugin lives on this object, so destroying it on "quit" removes the plugin too.
            _manager = new GameObject("BepInEx_Manager");
            Plugin = _manager.AddComponent<Plugin>();

            _prefabs = new GameObject("Prefabs");
            // Prefabs hang under an inactive object so their components stay idle, while copies
            // made by Object.Instantiate have no parent and so run.
            _prefabs.SetActive(false);
            // Ember Charge chain: the projectile falls at gravity 10 and spawns an explosion that
            // waits 3 s and, having no crater, never hits terrain.
            var ember = Item("BombDynamite", "Ember Charge", 0.25f, Projectile("bombdynamite_projectile", 10f, Explosion("bombdynamite_explosion", 3f, null)));
            var emberShared = ember.m_itemData.m_shared;
            emberShared.m_itemType = emberShared.m_attachOverride = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            emberShared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            emberShared.m_skillType = Skills.SkillType.Clubs;
            emberShared.m_equipDuration = 0.5f;
            emberShared.m_attack.m_attackStamina = 10f;
            emberShared.m_attack.m_projectileVel = 25f;
            emberShared.m_attack.m_attackHeight = 1.5f;
            emberShared.m_damages.m_fire = 50f;
            // After a hit this projectile is not destroyed but stays 4 s, since Projectile.Update
            // counts m_stayTTL once m_didHit is set.
            var emberProjectile = emberShared.m_attack.m_attackProjectile.GetComponent<Projectile>();
            emberProjectile.m_stayAfterHitStatic = true;
            emberProjectile.m_stayTTL = 4f;
            emberProjectile.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;

            var crater = Child(_prefabs, "payload_crater").AddComponent<TerrainOp>();
            crater.m_settings.m_raise = true;
            crater.m_settings.m_raiseRadius = 3f;
            crater.m_settings.m_raiseDelta = -1f;
            // Explosive Payload chain: a projectile at gravity 20, then an explosion after 0.1 s
            // that spawns the crater, which lowers the ground by 1 over a radius of 3.
            _payload = Item("BombSiege", "Explosive Payload", 0.6f, Projectile("payload_projectile", 20f, Explosion("payload_explosion", 0.1f, crater.gameObject)));
            var payloadShared = _payload.m_itemData.m_shared;
            // As shown, Attack.Start refuses any item whose m_ammoType is not empty, so the throw
            // command reports that case for this item.
            payloadShared.m_itemType = ItemDrop.ItemData.ItemType.AmmoNonEquipable;
            payloadShared.m_ammoType = "catapult ammo";
            payloadShared.m_damages.m_blunt = 100f;
            payloadShared.m_damages.m_fire = 50f;
            payloadShared.m_toolTier = 2;
            payloadShared.m_attackForce = 100f;
            // This speed sets both the arc chosen in Throw and, through m_defaultAmmo, the
            // catapult's velocity scale.
            payloadShared.m_attack.m_projectileVel = 20f;
            _payload.transform.Find("attach").gameObject.AddComponent<BoxCollider>();
            _payload.transform.Find("attach").localRotation = Quaternion.LookRotation(new Vector3(1f, 0f, 0f));

            var catapult = Child(_prefabs, "Catapult").AddComponent<Catapult>();
            // With the catapult unrotated, ShootProjectile's velocity is (forceVector − catapult)
            // × 20 = (0, 0.5, 1) × 20 = (0, 10, 20), fired from the shoot point 2 m up and 1 m
            // ahead.
            catapult.m_forceVector = Child(catapult.gameObject, "forceVector", new Vector3(0f, 0.5f, 1f)).transform;
            catapult.m_shootPoint = Child(catapult.gameObject, "shootPoint", new Vector3(0f, 2f, 1f)).transform;
            catapult.m_shootPoint.localRotation = Quaternion.LookRotation(catapult.m_forceVector.localPosition);
            catapult.m_defaultAmmo = _payload;
            catapult.m_projectile = payloadShared.m_attack.m_attackProjectile.GetComponent<Projectile>();
            catapult.m_shootVelocityVariation = 0.2f;
            // With m_defaultIncludeAndListExclude left false, this is the only loadable type: the
            // payload loads, and the Ember Charge, a OneHandedWeapon, is refused.
            catapult.m_includeExcludeTypesList.Add(ItemDrop.ItemData.ItemType.AmmoNonEquipable);

            var prefabDb = Child(_prefabs, "ObjectDB").AddComponent<ObjectDB>();
            prefabDb.m_items.AddRange(new[] { ember.gameObject, _payload.gameObject });
            prefabDb.m_terrainOps.Add(crater);
            PrefabManager.RaiseVanillaPrefabsAvailable();

            new GameObject("_GameMain").AddComponent<ObjectDB>().CopyOtherDB(prefabDb);
            // Aoe casts its ground ray only against the "terrain" layer, so explosions find this
            // ground only through this layer.
            var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            // Aoe.OnHit also needs a Heightmap on the collider before it spawns a crater.
            terrain.AddComponent<Heightmap>().m_width = TerrainWidth;
            Terrain = terrain.AddComponent<TerrainComp>();
            // Centre -0.5 and height 1 put the top face at y = 0, where Place and throw targets
            // sit; beyond ±32 there is no ground, and a projectile flies on until its 10 s TTL.
            var ground = terrain.AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, -0.5f, 0f);
            ground.size = new Vector3(TerrainWidth, 1f, TerrainWidth);
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            Player = new GameObject("Player").AddComponent<Character>();
            Player.m_name = "Ragnar";
            // Placed 20 m behind the player and facing +z; a shot of (0, 10, 20) from y = 2 under
            // gravity 20 lands after about 1.17 s, near z = 4.4.
            Catapult = Object.Instantiate(catapult.gameObject, new Vector3(0f, 0f, -20f), Quaternion.identity).GetComponent<Catapult>();
            // Console's Awake sets Console.instance, which the unknown-command branch of Run
            // prints through.
            new GameObject("Console").AddComponent<Console>();
            HostLoop.RunFrame(FrameSeconds);
        }

        public Plugin Plugin { get; }
        public Character Player { get; }
        public Catapult Catapult { get; }
        public TerrainComp Terrain { get; }

        // One input line; false once the plugin is gone.
        public bool Run(string line)
        {
            // Empty entries are dropped, so a blank line does nothing and keeps the loop going.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            // A missing word throws IndexOutOfRangeException and non-numeric text throws
            // FormatException, both out of Run.
            float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
            switch (words[0])
            {
                case "throw":
                    Throw(new Vector3(Number(1), 0f, Number(2)));
                    break;
                case "catapult":
                    if (Catapult.UseItem(PayloadItemData())) Catapult.ShootProjectile();
                    else System.Console.WriteLine("The catapult does not take the Explosive Payload.");
                    break;
                case "ward":
                    // Attack.SpawnOnHitTerrain checks this ward through PrivateArea.CheckAccess
                    // with the crater's radius.
                    Place("guard_stone", Number(1), Number(2)).AddComponent<PrivateArea>().m_radius = Number(3);
                    break;
                case "nobuild":
                    // Attack.SpawnOnHitTerrain checks this area through
                    // Location.IsInsideNoBuildLocation before placing a crater.
                    Place("Location", Number(1), Number(2)).AddComponent<Location>().m_exteriorRadius = Number(3);
                    break;
                case "wait":
                    // Runs round(seconds / 0.02) frames, so wait 2.5 runs 125; zero or a negative
                    // time runs none.
                    for (var frames = Math.Round(Number(1) / FrameSeconds); frames > 0; frames--) HostLoop.RunFrame(FrameSeconds);
                    break;
                case "set":
                    // Matches on key alone, taking the first in bind order whatever the section;
                    // SetSerializedValue converts and clamps the text as it does a file value.
                    var entry = Plugin.Config.Select(pair => pair.Value).FirstOrDefault(e => e.Definition.Key == words[1]);
                    if (entry != null) entry.SetSerializedValue(words[2]);
                    else System.Console.WriteLine($"No setting '{words[1]}'.");
                    break;
                case "sync":
                    // A word without '=' throws on kv[1], a repeated key throws in ToDictionary,
                    // and "a=b=c" keeps only "b".
                    SynchronizationManager.ReceiveServerConfig(Plugin.Config, words.Skip(1).Select(w => w.Split('=')).ToDictionary(kv => kv[0], kv => kv[1]));
                    break;
                case "quit":
                    Object.DestroyImmediate(_manager);
                    return false;
                default:
                    // Any other first word is looked up by exact name among custom commands and
                    // run with the remaining words.
                    var command = CommandManager.Instance.CustomCommands.FirstOrDefault(c => c.Name == words[0]);
                    if (command != null) command.Run(words.Skip(1).ToArray());
                    else Console.instance.Print($"Unknown command '{words[0]}'.");
                    break;
            }
            return true;
        }

        // The player faces the point and throws with its current attack: the low arc that lands
        // there at the attack's speed, or the farthest one if the point is out of reach.
        void Throw(Vector3 target)
        {
            var item = PayloadItemData();
            // Copied because Start stores the weapon on the attack, which leaves the prefab's
            // shared attack untouched.
            var attack = item.m_shared.m_attack.Clone();
            var origin = Player.transform.position + Vector3.up * attack.m_attackHeight;
            var flat = new Vector3(target.x - origin.x, 0f, target.z - origin.z);
            double v = attack.m_projectileVel, g = attack.m_attackProjectile.GetComponent<Projectile>().m_gravity, d = flat.magnitude;
            // Discriminant of tan θ = (v² ± √(v⁴ − g(g d² + 2 h v²))) / (g d), where h is the
            // target's height over the launch point; below zero, the speed cannot reach.
            var disc = v * v * v * v - g * (g * d * d + 2 * (target.y - origin.y) * v * v);
            // The minus root gives the low arc, and 45° gives the farthest on flat ground. With v
            // = 20, g = 20, origin (0, 1, 0) and target (10, 0, 0), disc = 160000 − 20 · 1200 =
            // 136000 and the angle is atan2(400 − 368.8, 200) ≈ 8.9°; a target at (30, 0, 0) gives
            // disc < 0 and 45°.
            var angle = disc < 0 ? Math.PI / 4 : Math.Atan2(v * v - Math.Sqrt(disc), g * d);
            // Attack.Start fires along the player's forward, so aiming means turning the player.
            Player.transform.rotation = Quaternion.LookRotation(flat.normalized * (float)Math.Cos(angle) + Vector3.up * (float)Math.Sin(angle));
            if (!attack.Start(Player, item)) System.Console.WriteLine("The throw did not start.");
        }

        /// <summary>
        /// The ItemData is fresh each call, but its SharedData is the prefab's own object, so any
        /// change made through it reaches the prefab.
        /// </summary>
        ItemDrop.ItemData PayloadItemData() => new ItemDrop.ItemData { m_shared = _payload.m_itemData.m_shared };

        static GameObject Place(string name, float x, float z)
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(x, 0f, z);
            return go;
        }

        ItemDrop Item(string name, string displayName, float size, GameObject projectile)
        {
            var item = Child(_prefabs, name).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = displayName;
            item.m_itemData.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;
            item.m_itemData.m_shared.m_attack.m_attackProjectile = projectile;
            Model(Child(item.gameObject, "attach"), size);
            return item;
        }

        GameObject Projectile(string name, float gravity, GameObject explosion)
        {
            var projectile = Child(_prefabs, name).AddComponent<Projectile>();
            projectile.m_gravity = gravity;
            projectile.m_ttl = 10f;
            projectile.m_spawnOnHit = explosion;
            projectile.m_visual = Child(projectile.gameObject, "visual");
            Model(projectile.m_visual, 0.25f);
            return projectile.gameObject;
        }

        GameObject Explosion(string name, float activationDelay, GameObject crater)
        {
            var aoe = Child(_prefabs, name).AddComponent<Aoe>();
            aoe.m_activationDelay = activationDelay;
            // Lives 1 s past activation: 1.1 s for the payload, 4 s for the ember charge.
            aoe.m_ttl = activationDelay + 1f;
            aoe.m_hitTerrain = crater != null;
            aoe.m_spawnOnHitTerrain = crater;
            return aoe.gameObject;
        }

        static GameObject Child(GameObject parent, string name, Vector3 localPosition = default)
        {
            var child = new GameObject(name);
            // Passing false keeps the transform from being kept in world space, so the
            // localPosition set next is relative to the parent.
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        static void Model(GameObject go, float size)
        {
            // The mesh holds no vertices, only a name and a bounds cube whose edge is size.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name + "_mesh", bounds = new Bounds(Vector3.zero, Vector3.one * size) };
            go.AddComponent<MeshRenderer>();
        }
    }
}
