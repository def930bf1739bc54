/*
 * Defines one shared terrain operation that lowers a spherical crater, along with the code that
 * places it and the code that performs it. Op builds the TerrainOp object once, and ApplyRadius
 * copies the configured radius into its settings. Register adds the operation to an ObjectDB so it
 * can be found by hash. Dig checks the radius, no-build areas and wards before it instantiates a
 * copy at the landing point. The terrain component later hands the settings back, IsMine
 * recognises them by reference, and Apply edits the heightmap deltas directly through private
 * field accessors.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace ThrowableExplosivePayloads.Payload
{
    // The payload's own terrain operation: a sphere of ground lowered around the landing
    // point. TerrainComp runs Apply for it in place of the vanilla terrain operation.
    internal static class SphereDig
    {
        public const string PrefabName = "TEP_PayloadDig";

        private static TerrainOp _op;

        /// <summary>
        /// Reads _op directly instead of Op, so the value stays 0 until something creates the
        /// operation, and until then Dig reports the dig as off.
        /// </summary>
        public static float Radius => _op != null ? _op.m_settings.m_raiseRadius : 0f;

        // Created lazily, on first use.
        public static TerrainOp Op
        {
            get
            {
                if (_op == null)
                {
                    var go = new GameObject(PrefabName);
                    // Under the same holder as the detonation trigger.
                    go.transform.SetParent(Detonation.Trigger.transform.parent, false);
                    // _op is assigned before ApplyRadius runs; ApplyRadius reads Op, which
                    // therefore returns this instance instead of building a second one.
                    _op = go.AddComponent<TerrainOp>();
                    var s = _op.m_settings;
                    // Pure lower, no levelling or smoothing.
                    s.m_level = false;
                    s.m_smooth = false;
                    s.m_raise = true;
                    s.m_square = false;
                    // Dug ground gets the cleared paint.
                    s.m_paintCleared = true;
                    s.m_paintType = TerrainModifier.PaintType.Dirt;
                    s.m_paintHeightCheck = false;
                    s.m_paintStrength = 1f;
                    ApplyRadius();
                }
                return _op;
            }
        }

        // Reads the dig radius from the config.
        public static float ApplyRadius()
        {
            var r = Mathf.Max(0f, PluginConfig.ThrownDigRadius.Value);
            var s = Op.m_settings;
            s.m_raiseRadius = r;
            // The lowering depth equals the radius, so a radius of 3 gives a raise delta of -3; a
            // negative config value is clamped to 0, which makes Dig treat the dig as off.
            s.m_raiseDelta = -r;
            s.m_paintRadius = r;
            return r;
        }

        /// <summary>
        /// Compares by reference, so only the settings object of this one TerrainOp matches; a copy
        /// with equal values would not.
        /// </summary>
        public static bool IsMine(TerrainOp.Settings settings) => _op != null && settings == _op.m_settings;

        public static void Register(ObjectDB db)
        {
            if (db == null) return;
            var op = Op;
            // The list add is skipped when the operation is already present, but the hash entry is
            // always rewritten, so repeated calls leave a single entry.
            if (!db.m_terrainOps.Contains(op)) db.m_terrainOps.Add(op);
            db.m_terrainOpsByHash[db.GetPrefabHash(op.gameObject)] = op;
        }

        // Places the dig at the landing point, unless the radius is 0, the point is in a
        // no-build location, or a ward forbids it.
        public static string Dig(Vector3 centre)
        {
            var radius = Radius;
            if (radius <= 0f) return "off (ThrownDigRadius 0)";
            if (Location.IsInsideNoBuildLocation(centre)) return "not dug (no-build location)";
            // When DigInsideWards is on, the access check runs without the ward flash, and a
            // blocking ward only changes the returned message.
            var warded = !PrivateArea.CheckAccess(centre, radius, !PluginConfig.DigInsideWards.Value, false);
            if (warded && !PluginConfig.DigInsideWards.Value) return "not dug (ward)";

            // The static placement flag is raised only around this instantiation and lowered right
            // after it, so it covers this placement alone.
            TerrainModifier.SetTriggerOnPlaced(true);
            var go = Object.Instantiate(Op.gameObject, centre, Quaternion.identity);
            go.SetActive(true);
            TerrainModifier.SetTriggerOnPlaced(false);
            return warded ? "dug inside a ward (DigInsideWards)" : "dug";
        }

        // ---- the operation itself ----------------------------------------------------

        private static readonly AccessTools.FieldRef<TerrainComp, bool> Initialized = AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> Hmap = AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
        private static readonly AccessTools.FieldRef<TerrainComp, int> Width = AccessTools.FieldRefAccess<TerrainComp, int>("m_width");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeight = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");
        private static readonly AccessTools.FieldRef<TerrainComp, int> Operations = AccessTools.FieldRefAccess<TerrainComp, int>("m_operations");
        private static readonly AccessTools.FieldRef<TerrainComp, Vector3> LastOpPoint = AccessTools.FieldRefAccess<TerrainComp, Vector3>("m_lastOpPoint");
        private static readonly AccessTools.FieldRef<TerrainComp, float> LastOpRadius = AccessTools.FieldRefAccess<TerrainComp, float>("m_lastOpRadius");
        private static readonly MethodInfo PaintCleared = AccessTools.Method(typeof(TerrainComp), "PaintCleared");
        private static readonly MethodInfo Save = AccessTools.Method(typeof(TerrainComp), "Save");

        // Every vertex under the radius is lowered to the bottom of the sphere around pos,
        // never raised. The delta, the modified flag and the grass reset are kept up to date.
        public static void Apply(TerrainComp tc, Vector3 pos, Vector3 rot, TerrainOp.Settings settings)
        {
            if (!Initialized(tc)) return;

            var hmap = Hmap(tc);
            var r = settings.m_raiseRadius;
            // Each heightmap row holds one more vertex than the stored width, so vertex indices
            // run from 0 to width-1 in both directions and i = iy * width + ix.
            var width = Width(tc) + 1;
            var levelDelta = LevelDelta(tc);
            var smoothDelta = SmoothDelta(tc);
            var modified = ModifiedHeight(tc);

            hmap.WorldToVertex(pos, out var cx, out var cy);
            var centreY = pos.y - tc.transform.position.y;

            // For example, a 3 m radius on a 1 m grid scans 3 vertices each way, a 7 by 7 square,
            // and then skips every vertex 3 m or more from the centre, such as the corners.
            var steps = Mathf.CeilToInt(r / hmap.m_scale);
            var changed = 0;
            var maxDrop = 0f;
            for (var iy = cy - steps; iy <= cy + steps; iy++)
            {
                for (var ix = cx - steps; ix <= cx + steps; ix++)
                {
                    if (ix < 0 || iy < 0 || ix >= width || iy >= width) continue;
                    var dist = Vector2.Distance(new Vector2(cx, cy), new Vector2(ix, iy)) * hmap.m_scale;
                    if (dist >= r) continue;
                    // This is the bottom of the sphere below this vertex: with r = 3 and a vertex
                    // 2 m out, the target is centreY minus about 2.24, so the crater is 3 m deep
                    // at the centre and shallower toward its rim.
                    var target = centreY - Mathf.Sqrt(r * r - dist * dist);
                    var current = hmap.GetHeight(ix, iy);
                    if (target >= current) continue;
                    var i = iy * width + ix;
                    // The pending smooth offset is folded into the level offset and then zeroed,
                    // and the sum is clamped to 8 in either direction, so repeated blasts on one
                    // spot stop deepening once the offset reaches -8.
                    levelDelta[i] = Mathf.Clamp(levelDelta[i] + (target - current) + smoothDelta[i], -8f, 8f);
                    smoothDelta[i] = 0f;
                    modified[i] = true;
                    changed++;
                    maxDrop = Mathf.Max(maxDrop, current - target);
                }
            }

            // The cleared paint on the dug ground.
            if (settings.m_paintCleared) PaintCleared.Invoke(tc, new object[] { pos, rot, settings });

            Operations(tc)++;
            LastOpPoint(tc) = pos;
            LastOpRadius(tc) = r;
            Save.Invoke(tc, new object[] { false });
            hmap.Poke(1, false);
            if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(pos, r);

            Log.Info($"Payload dig applied to heightmap at {hmap.transform.position}: sphere centre {pos}, radius {r:0.##} m, " +
                     $"{changed} vertices lowered, max depth {maxDrop:0.##} m");
        }
    }
}
