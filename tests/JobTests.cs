/*
 * One test a job (J1 to J8 of the design), through the plugin as the example joins it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using ThrowableExplosivePayloads;
using ThrowableExplosivePayloads.Payload;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// Both test classes share the "World" collection, and xUnit runs the tests of one collection
    /// one after another, so two tests never drive the shared world at once.
    /// </summary>
    [Collection("World")]
    public class JobTests
    {
        readonly WorldFixture _world;

        /// <summary>
        /// xUnit builds a new instance for every test, so Reset runs before each test and clears
        /// whatever the previous test in either class changed.
        /// </summary>
        public JobTests(WorldFixture world)
        {
            _world = world;
            world.Reset();
        }

        [Fact]
        public void J1_LoadBindsAndWritesTheSettings_PatchesAndUnpatchesOnDestroy()
        {
            Assert.Contains("Throwable Explosive Payloads 1.0.5 loaded (", _world.StartOutput);
            // StartOutput holds the log from plugin load, so this line checks the settings as they
            // were first bound.
            Assert.Contains("Config: throwStamina=ember charge, fuse=ember charge, thrownDigRadius=2, digInsideWards=True, heldScale=auto, debug=False", _world.StartOutput);
            // section always holds the last "[...]" header read, so each setting line maps to the
            // section it sits under: a line "FuseSeconds = 4" read after "[1 - Throwing]" maps
            // FuseSeconds to "[1 - Throwing]".
            var section = "";
            var written = new Dictionary<string, string>();
            var lines = File.ReadAllLines(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"));
            foreach (var line in lines)
                if (line.StartsWith("[")) section = line;
                else if (!line.StartsWith("#") && line.Contains(" = ")) written[line.Split(' ')[0]] = section;
            // Dictionary equality compares every key and value, so an extra setting, a missing one
            // or one filed under another section all fail.
            Assert.Equal(new Dictionary<string, string>
            {
                ["ThrowStaminaCost"] = "[1 - Throwing]", ["FuseSeconds"] = "[1 - Throwing]", ["ThrownDigRadius"] = "[1 - Throwing]",
                ["DigInsideWards"] = "[1 - Throwing]", ["HeldScale"] = "[2 - Visuals]", ["DebugLogging"] = "[9 - Debug]"
            }, written);
            // BepInEx writes a "## " description line above each entry, so six such lines match
            // the six settings above.
            Assert.Equal(6, lines.Count(line => line.StartsWith("## ")));

            // Counts the methods whose Harmony patch info lists the plugin GUID as an owner, that
            // is, the methods patched under that id.
            int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid));
            Assert.Equal(13, Patched());
            try
            {
                // Destroying the plugin component must remove every patch owned by the GUID, so
                // the count drops from 13 to 0.
                Object.DestroyImmediate(_world.World.Plugin);
                Assert.Equal(0, Patched());
            }
            finally
            {
                // The finally block patches the plugin's assembly again under the same GUID, even
                // when an assertion failed, so later tests in the shared world still run against
                // the patched game.
                new Harmony(Plugin.PluginGuid).PatchAll(typeof(Plugin).Assembly);
            }
        }

        [Fact]
        public void J2_LocalEditReappliesTheSettings()
        {
            // Each "set" edits a local setting; the asserts after it check that every value
            // derived from those settings was reapplied, not just the config entry.
            var output = _world.Run("set FuseSeconds 4", "set ThrowStaminaCost 30", "set ThrownDigRadius 3", "set HeldScale 1.5");
            Assert.Contains("fuse 4 s (ember charge 3 s)", output);
            Assert.Equal(4f, Detonation.FuseSeconds);
            // The fuse is reapplied in two places: Detonation's value and the thrown prefab's
            // projectile stay time.
            Assert.Equal(4f, ThrownProjectile.Prefab.GetComponent<Projectile>().m_stayTTL);
            Assert.Equal(30f, PayloadItem.Shared.m_attack.m_attackStamina);
            Assert.Equal(3f, SphereDig.Radius);
            Assert.Equal(1.5f, PayloadItem.PayloadPrefab.transform.Find("attach").localScale.x);
            // A throw followed by 5 s of waiting produces the log lines that DebugLogging switches
            // on and off.
            Assert.Contains("[debug]", _world.Run("set DebugLogging true", "throw 0 10", "wait 5"));
            Assert.DoesNotContain("[debug]", _world.Run("set DebugLogging false", "throw 0 10", "wait 5"));
        }

        // The only test that pushes, so that its first push is the first of the run.
        [Fact]
        public void J2_ServerPushSetsTheSyncedSettingsOnly()
        {
            var first = _world.Run("sync ThrownDigRadius=3 HeldScale=1.5 DebugLogging=true");
            Assert.Contains("Received server config: ", first);
            Assert.Contains("thrown crater radius 3 m", first);
            // HeldScale and DebugLogging were in the push, but their local values stay at 0 and
            // false; only ThrownDigRadius takes the pushed value.
            Assert.Equal(0f, PluginConfig.HeldScale.Value);
            Assert.False(PluginConfig.DebugLogging.Value);
            // A second push logs "updated" instead of "Received", and the new radius reaches
            // SphereDig.
            Assert.Contains("Server config updated: ", _world.Run("sync ThrownDigRadius=1"));
            Assert.Equal(1f, SphereDig.Radius);
        }

        [Fact]
        public void J3_PayloadTakesTheEmberChargesThrow()
        {
            var payload = PayloadItem.PayloadPrefab;
            var shared = PayloadItem.Shared;
            var ember = WorldFixture.EmberData().m_shared;
            // The payload copies the ember charge's item type, attach point, animation, skill and
            // equip time, so it is held and thrown the same way.
            Assert.Equal(ember.m_itemType, shared.m_itemType);
            Assert.Equal(ember.m_attachOverride, shared.m_attachOverride);
            Assert.Equal(ember.m_animationState, shared.m_animationState);
            Assert.Equal(ember.m_skillType, shared.m_skillType);
            Assert.Equal(ember.m_equipDuration, shared.m_equipDuration);
            // The start effect is the same object, but the attack is a separate copy, so replacing
            // the payload's projectile leaves the ember charge's own projectile in place.
            Assert.Same(ember.m_startEffect, shared.m_startEffect);
            Assert.NotSame(ember.m_attack, shared.m_attack);
            Assert.Equal("TEP_PayloadThrown", shared.m_attack.m_attackProjectile.name);
            Assert.Equal("bombdynamite_projectile", ember.m_attack.m_attackProjectile.name);

            // The thrown projectile deals no damage and instead spawns the detonation trigger on
            // hit.
            var thrown = shared.m_attack.m_attackProjectile.GetComponent<Projectile>();
            Assert.Equal("none", Report.Damage(thrown.m_damage));
            Assert.Same(Detonation.Trigger, thrown.m_spawnOnHit);
            Assert.NotNull(thrown.m_visual.transform.Find("payload_model"));
            Assert.False(thrown.m_visual.GetComponent<MeshRenderer>().enabled);
            // The true argument includes inactive children, so every collider on the thrown
            // projectile, active or not, must be disabled.
            Assert.All(thrown.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));

            var held = payload.transform.Find("attach");
            // The held model is kept inactive on the prefab.
            Assert.False(held.gameObject.activeSelf);
            // The precision argument 3 rounds both values to three decimals before they are
            // compared.
            Assert.Equal(0.25f * HeldModel.AutoRatio / 0.6f, held.localScale.x, 3);
            // Comparing the ToString forms compares the two forward vectors at their printed
            // precision, not exactly.
            Assert.Equal(payload.transform.Find(HeldModel.WorldModelName).forward.ToString(), held.Find("attachobj").forward.ToString());
        }

        [Fact]
        public void J4_ThrownPayloadGoesOffAfterItsFuse()
        {
            // After 1 s the fuse has not run out; after 5 s more the payload has gone off near z 9
            // on the terrain, and the regex accepts any two decimals.
            Assert.DoesNotContain("went off", _world.Run("throw 0 10", "wait 1"));
            Assert.Matches(@"Thrown payload went off at \(0\.00, 0\.00, 9\.\d\d\) on 'Terrain'.*heading 0°, owner Ragnar", _world.Run("wait 5"));
            // Heading grows from the +z axis toward +x: a throw to (0, 10) gives 0°, one to (10,
            // 0) gives 90°.
            Assert.Contains("heading 90°", _world.Run("throw 10 0", "wait 5"));
            Assert.DoesNotContain("went off", _world.Run("throw 0 45", "wait 12"));
        }

        [Fact]
        public void J5_ThrownPayloadDigsASphericalCrater()
        {
            var output = _world.Run("throw -10 10", "wait 5");
            // With the default radius of 2 m, 9 vertices are lowered, and the deepest reaches
            // between 1.9 and 2 m.
            Assert.Matches(@"Payload dig applied to heightmap .*radius 2 m, 9 vertices lowered, max depth (1\.9\d|2) m", output);
            Assert.Matches(@"Payload crater 'payload_crater' at .*: dug", output);
        }

        [Fact]
        public void J6_PayloadBlastPassesWardsWhileDigInsideWardsIsOn()
        {
            // The ward is placed where the throw lands, so the same spot is tested with the
            // exemption on and then off.
            var output = _world.Run("ward 10 10 5", "throw 10 10", "wait 5");
            Assert.Contains("dug inside a ward (DigInsideWards)", output);
            Assert.Contains(": dug, inside a ward (allowed by DigInsideWards)", output);
            output = _world.Run("set DigInsideWards false", "throw 10 10", "wait 5");
            Assert.Contains("not dug (ward)", output);
            Assert.Contains("not dug (no-build location or ward), ward exemption off", output);
        }

        [Fact]
        public void J7_CatapultLoadsAndFiresThePayloadsVanillaFace()
        {
            var catapult = _world.World.Catapult;
            Assert.True(catapult.CanItemBeLoaded(WorldFixture.PayloadData()));
            Assert.False(catapult.CanItemBeLoaded(WorldFixture.EmberData()));
            // Counts live projectiles by clone name, so the numbers before and after the shot show
            // which projectile the catapult fired.
            int Flying(string name) => Object.FindObjectsOfType<Projectile>().Count(p => p.name == name + "(Clone)");
            int payloadShots = Flying("payload_projectile"), thrownShots = Flying(ThrownProjectile.PrefabName);
            // The catapult must fire the payload's vanilla projectile, not the thrown one, and
            // afterwards the payload's attack must point at the thrown prefab again.
            _world.Run("catapult", "wait 0.1");
            Assert.Equal(payloadShots + 1, Flying("payload_projectile"));
            Assert.Equal(thrownShots, Flying(ThrownProjectile.PrefabName));
            Assert.Same(ThrownProjectile.Prefab, PayloadItem.Shared.m_attack.m_attackProjectile);
            Assert.Matches(@"Payload crater 'payload_crater' at .*: dug", _world.Run("wait 5"));
        }

        [Fact]
        public void J8_DumpWritesTheReport()
        {
            var path = Path.Combine(Paths.ConfigPath, DumpCommand.FileName);
            Assert.Contains("Wrote " + path, _world.Run("tep_dump"));
            var dump = File.ReadAllText(path);
            foreach (var part in new[] { "Config: throwStamina=", "Ready True", "=== Item BombSiege (as modified)", "=== Payload vanilla attack (used by the catapult)",
                "=== Item BombDynamite", "=== Catapult 'Catapult' (prefab 'Catapult')", "=== Catapult 'Catapult(Clone)'" })
                Assert.Contains(part, dump);
            // "\r?\n" accepts either line ending, and Assert.Single requires each projectile
            // section to be written exactly once.
            foreach (var projectile in new[] { "payload_projectile", "bombdynamite_projectile", ThrownProjectile.PrefabName })
                Assert.Single(Regex.Matches(dump, $"=== Projectile {projectile}\r?\n"));
        }
    }
}
