/*
 * The rules and branches that the jobs rest on: the overrides, the vanilla face, the payload
 * match, Setup's failure path, Detonate's branches, the ammo patches, the dig and its refusals,
 * the ward exemption for other blasts, and the catapult finalizers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ThrowableExplosivePayloads;
using ThrowableExplosivePayloads.Core;
using ThrowableExplosivePayloads.Patches;
using ThrowableExplosivePayloads.Payload;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// Shares the "World" collection with JobTests, so the tests of both classes run one after
    /// another on the same world, and the constructor resets it before each test.
    /// </summary>
    [Collection("World")]
    public class RuleTests
    {
        readonly WorldFixture _world;

        public RuleTests(WorldFixture world)
        {
            _world = world;
            world.Reset();
        }

        [Fact]
        public void OverridesKeepVanillaForNegativesAndBoundTheAutoHeldScale()
        {
            // A negative override keeps the vanilla value, but zero is kept as zero.
            Assert.Equal(7f, Overrides.Resolve(-1f, 7f));
            Assert.Equal(0f, Overrides.Resolve(0f, 7f));
            // A nonzero held scale is returned as given; with 0 the scale is computed and bounded:
            // a NaN input gives FallbackScale, a very large second argument gives MinAutoScale,
            // and a very small one gives MaxAutoScale.
            Assert.Equal(1.5f, Overrides.HeldScale(1.5f, 0.6f, 0.25f, 1.5f));
            Assert.Equal(Overrides.FallbackScale, Overrides.HeldScale(0f, float.NaN, 0.25f, 1.5f));
            Assert.Equal(0.25f, Overrides.HeldScale(0f, 0.8f, 0.2f, 1f));
            Assert.Equal(Overrides.MinAutoScale, Overrides.HeldScale(0f, 100f, 0.2f, 1f));
            Assert.Equal(Overrides.MaxAutoScale, Overrides.HeldScale(0f, 0.1f, 0.2f, 1.5f));
        }

        [Fact]
        public void VanillaFaceNestsAndIgnoresAnUnmatchedExit()
        {
            var thrown = PayloadItem.Shared.m_attack;
            // The first Exit has no matching Enter and is ignored; after two Enters, one Exit
            // still leaves the vanilla attack and item type, and only the second Exit brings back
            // the thrown attack.
            PayloadItem.ExitVanilla();
            PayloadItem.EnterVanilla();
            PayloadItem.EnterVanilla();
            PayloadItem.ExitVanilla();
            Assert.Same(PayloadItem.VanillaAttack, PayloadItem.Shared.m_attack);
            Assert.Equal(ItemDrop.ItemData.ItemType.AmmoNonEquipable, PayloadItem.Shared.m_itemType);
            PayloadItem.ExitVanilla();
            Assert.Same(thrown, PayloadItem.Shared.m_attack);
        }

        [Fact]
        public void IsPayloadMatchesTheSharedDataOrItsName()
        {
            Assert.True(PayloadItem.IsPayload(WorldFixture.PayloadData()));
            Assert.True(PayloadItem.IsPayload(new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = PayloadItem.Shared.m_name } }));
            Assert.False(PayloadItem.IsPayload(WorldFixture.EmberData()));
            // A null item gives false rather than an exception.
            Assert.False(PayloadItem.IsPayload(null));
        }

        [Fact]
        public void SetupWithAPrefabMissingLogsTheErrorAndChangesNothing()
        {
            GameObject payload = PayloadItem.PayloadPrefab, ember = PayloadItem.EmberPrefab;
            var face = PayloadItem.Shared.m_attack;
            // Renaming the ember prefab makes Setup fail to find it; the Take before the call
            // drops older output, so the Take after it returns only what Setup logged.
            ember.name = "hidden";
            try
            {
                _world.Take();
                // Setup is private, so it is called through reflection.
                AccessTools.Method(typeof(PayloadItem), "Setup").Invoke(null, null);
                Assert.Contains("'BombSiege' or 'BombDynamite' not found; the Explosive Payload stays vanilla.", _world.Take());
                Assert.Same(face, PayloadItem.Shared.m_attack);
            }
            finally
            {
                ember.name = PayloadItem.EmberPrefabName;
                // Setup may have replaced the prefab properties, so the finally block writes the
                // saved ones back and restores the name, keeping the shared world intact for later
                // tests.
                AccessTools.Property(typeof(PayloadItem), nameof(PayloadItem.PayloadPrefab)).SetValue(null, payload);
                AccessTools.Property(typeof(PayloadItem), nameof(PayloadItem.EmberPrefab)).SetValue(null, ember);
            }
        }

        [Fact]
        public void DetonateWithNothingBelow_HeadingFromTheOwner_PayloadDataForOtherItems()
        {
            // Nothing lies under (100, 0, 100), so no crater is dug.
            Assert.Contains(": not dug (no ground below)", Detonate(new Vector3(100f, 0f, 100f), null));
            // The detonation rotation is identity, so a heading of 90° can only come from the
            // owner, who now faces +x.
            _world.World.Player.transform.rotation = Quaternion.LookRotation(new Vector3(1f, 0f, 0f));
            try
            {
                Assert.Contains("heading 90°", Detonate(new Vector3(-10f, 0f, 4f), WorldFixture.EmberData()));
            }
            finally
            {
                _world.World.Player.transform.rotation = Quaternion.identity;
            }
            // Even for the ember item, the detonation fires a payload projectile with 100 blunt
            // damage and the Catapult hit type.
            var shot = Object.FindObjectsOfType<Projectile>().Last(p => p.name == "payload_projectile(Clone)");
            var hit = Traverse.Create(shot).Field<HitData>("m_originalHitData").Value;
            Assert.Equal(100f, hit.m_damage.m_blunt);
            Assert.Equal(HitData.HitType.Catapult, hit.m_hitType);
        }

        /// <summary>
        /// Taking the log before and after the call returns only what this one detonation logged.
        /// </summary>
        string Detonate(Vector3 at, ItemDrop.ItemData item)
        {
            _world.Take();
            Detonation.Detonate(_world.World.Player, at, Quaternion.identity, Vector3.zero, item);
            return _world.Take();
        }

        [Fact]
        public void AmmoPatchesLetThePayloadThroughAndNoOtherAmmoUser()
        {
            // An ammo user of another ammo type must still fail all three checks; only the payload
            // passes them.
            var other = new ItemDrop.ItemData();
            other.m_shared.m_ammoType = "arrows";
            foreach (var (item, passes) in new[] { (WorldFixture.PayloadData(), true), (other, false) })
            {
                Assert.Equal(passes, Attack.HaveAmmo(item));
                Assert.Equal(passes, Attack.EquipAmmoItem(item));
                var attack = new Attack();
                // UseAmmo reads the item from the attack's private m_weapon field, which is set
                // through Traverse.
                Traverse.Create(attack).Field("m_weapon").SetValue(item);
                Assert.Equal(passes, attack.UseAmmo(out _));
            }
        }

        [Fact]
        public void DigRegistrationSurvivesCopyOtherDB()
        {
            // The holder is made inactive before the ObjectDB is added, and it is destroyed at the
            // end; copying it must leave exactly one registration of the dig op, found again by
            // its prefab hash.
            var holder = new GameObject("other ObjectDB");
            holder.SetActive(false);
            ObjectDB.instance.CopyOtherDB(holder.AddComponent<ObjectDB>());
            Assert.Single(ObjectDB.instance.m_terrainOps, op => op == SphereDig.Op);
            Assert.Same(SphereDig.Op, ObjectDB.instance.m_terrainOpsByHash[ObjectDB.instance.GetPrefabHash(SphereDig.Op.gameObject)]);
            Object.DestroyImmediate(holder);
        }

        [Fact]
        public void DigRefusesRadiusZero_NoBuildLocations_AndWardsWithDigInsideWardsOff()
        {
            _world.Run("nobuild 20 -5 3", "ward -20 -5 3", "set DigInsideWards false");
            // Each refusal comes back as a reason string, and a radius of 0 turns the dig off
            // before any area check.
            Assert.Equal("not dug (no-build location)", SphereDig.Dig(new Vector3(20f, 0f, -5f)));
            Assert.Equal("not dug (ward)", SphereDig.Dig(new Vector3(-20f, 0f, -5f)));
            _world.Run("set ThrownDigRadius 0");
            Assert.Equal("off (ThrownDigRadius 0)", SphereDig.Dig(new Vector3(-20f, 0f, 5f)));
        }

        [Fact]
        public void ApplyLowersToTheSphereBottomAndNeverRaises()
        {
            // The sphere's radius is 3 and its centre is at ground level: the vertex under the
            // centre drops to -3, the one 2 m away to -sqrt(9 - 4) = -sqrt(5), and the one 3 m
            // away stays at 0.
            Apply(new Vector3(20f, 0f, 20f), 3f);
            Assert.Equal(-3f, Height(20f, 20f), 3);
            Assert.Equal(-Mathf.Sqrt(5f), Height(22f, 20f), 3);
            Assert.Equal(0f, Height(23f, 20f));
            // A centre 5 m up with radius 3 has its bottom at 2 m, above the ground at 0, so
            // nothing changes; the dig lowers but never raises.
            Apply(new Vector3(-20f, 5f, 20f), 3f);
            Assert.Equal(0f, Height(-20f, 20f));
        }

        [Fact]
        public void ApplyClampsTheOffsetAtEightAndReachesTheGridsEdges()
        {
            // A centre 20 m down with radius 3 would lower the vertex to -23, but the offset stops
            // at -8.
            Apply(new Vector3(20f, -20f, -20f), 3f);
            Assert.Equal(-8f, Height(20f, -20f));
            // Centres at ±32 m still lower their corner vertices by the full 2 m, so the grid's
            // outer rows and columns are reached.
            Apply(new Vector3(32f, 0f, 32f), 2f);
            Assert.Equal(-2f, Height(32f, 32f), 3);
            Apply(new Vector3(-32f, 0f, -32f), 2f);
            Assert.Equal(-2f, Height(-32f, -32f), 3);
        }

        void Apply(Vector3 centre, float radius) =>
            SphereDig.Apply(_world.World.Terrain, centre, Vector3.zero, new TerrainOp.Settings { m_raise = true, m_raiseRadius = radius });

        float Height(float x, float z)
        {
            var hmap = _world.World.Terrain.GetComponent<Heightmap>();
            // Converts the world x and z to the nearest vertex and reads that vertex's height.
            hmap.WorldToVertex(new Vector3(x, 0f, z), out var vx, out var vy);
            return hmap.GetHeight(vx, vy);
        }

        [Fact]
        public void ABlastThatIsNotAPayloadsStaysBlockedByAWard()
        {
            // Two vanilla explosions go off, one inside the ward and one outside it; only one
            // terrain operation is added, the blast in the ward gets no PayloadBlast, and no
            // crater is logged.
            var explosion = PayloadItem.VanillaAttack.m_attackProjectile.GetComponent<Projectile>().m_spawnOnHit;
            _world.Run("ward -10 -20 5");
            // m_operations is private, so it is read through Traverse.
            var operations = Traverse.Create(_world.World.Terrain).Field<int>("m_operations");
            var before = operations.Value;
            var blocked = Object.Instantiate(explosion, new Vector3(-10f, 0f, -20f), Quaternion.identity);
            Object.Instantiate(explosion, new Vector3(-25f, 0f, -25f), Quaternion.identity);
            var output = _world.Run("wait 1");
            Assert.Null(blocked.GetComponent<PayloadBlast>());
            Assert.Equal(before + 1, operations.Value);
            Assert.DoesNotContain("Payload crater", output);
        }

        [Fact]
        public void CatapultFinalizersRestoreTheThrownFaceWhenTheCatapultThrows()
        {
            var catapult = new GameObject("broken catapult").AddComponent<Catapult>();
            try
            {
                // With the include list null, CanItemBeLoaded throws, but the finalizer still
                // restores the thrown face; Harmony runs finalizers even when the original throws,
                // and the exception still reaches the caller.
                catapult.m_includeExcludeTypesList = null;
                Assert.Throws<NullReferenceException>(() => catapult.CanItemBeLoaded(WorldFixture.PayloadData()));
                Assert.Same(ThrownProjectile.Prefab, PayloadItem.Shared.m_attack.m_attackProjectile);
                catapult.m_includeExcludeTypesList = new List<ItemDrop.ItemData.ItemType> { ItemDrop.ItemData.ItemType.AmmoNonEquipable };
                // The payload is loaded first, so that ShootProjectile's throw, and the restore
                // after it, happen with the payload loaded.
                Assert.True(catapult.UseItem(WorldFixture.PayloadData()));
                Assert.Throws<NullReferenceException>(() => catapult.ShootProjectile());
                Assert.Same(ThrownProjectile.Prefab, PayloadItem.Shared.m_attack.m_attackProjectile);
            }
            finally
            {
                Object.DestroyImmediate(catapult.gameObject);
            }
        }

        [Fact]
        public void OutOfRangeSettingsAreClamped()
        {
            // Values out of range are clamped: a radius of 50 becomes 8, and the dig radius
            // follows; a fuse of -5 becomes -1.
            _world.Run("set ThrownDigRadius 50", "set FuseSeconds -5");
            Assert.Equal(8f, PluginConfig.ThrownDigRadius.Value);
            Assert.Equal(8f, SphereDig.Radius);
            Assert.Equal(-1f, PluginConfig.FuseSeconds.Value);
        }

        [Fact]
        public void DumpFailurePrintsTheError()
        {
            var configPath = BepInEx.Paths.ConfigPath;
            // The config path now points into the .cfg file, a file and not a folder, so writing
            // the dump fails; the command must print the error instead of throwing, and the
            // finally block restores the path.
            BepInEx.Paths.ConfigPath = System.IO.Path.Combine(configPath, Plugin.PluginGuid + ".cfg", "not a folder");
            try
            {
                Assert.Contains("tep_dump failed: ", _world.Run("tep_dump"));
            }
            finally
            {
                BepInEx.Paths.ConfigPath = configPath;
            }
        }
    }
}
