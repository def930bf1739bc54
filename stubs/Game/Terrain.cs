/*
 * Stand-in for the game's item database, terrain and building rules (the game's own assembly,
 * global namespace). A TerrainOp placed while the terrain trigger is on goes to the TerrainComp
 * of the heightmap under it, which looks the operation up in ObjectDB by its prefab's hash; the
 * game's own operation is only recorded. Wards here all belong to other players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    private void Awake()
    {
        instance = this;
        UpdateTerrainOps();
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_terrainOps = new List<TerrainOp>(other.m_terrainOps);
        UpdateTerrainOps();
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);

    public int GetPrefabHash(GameObject prefab) => Utils.GetPrefabName(prefab.name).GetStableHashCode();

    void UpdateTerrainOps()
    {
        m_terrainOpsByHash = new Dictionary<int, TerrainOp>();
        foreach (var op in m_terrainOps) m_terrainOpsByHash[GetPrefabHash(op.gameObject)] = op;
    }
}

public class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new Settings();

    private void Awake()
    {
        if (!TerrainModifier.TriggerOnPlaced) return;
        var hmap = Heightmap.FindHeightmap(transform.position);
        if (hmap != null) hmap.GetComponent<TerrainComp>().ApplyOperation(this);
        Destroy(gameObject);
    }

    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;

        public float GetRadius() => Math.Max(Math.Max(m_level ? m_levelRadius : 0f, m_raise ? m_raiseRadius : 0f),
            Math.Max(m_smooth ? m_smoothRadius : 0f, m_paintCleared ? m_paintRadius : 0f));
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Paved }

    internal static bool TriggerOnPlaced;

    public float m_levelRadius = 2f;

    public static void SetTriggerOnPlaced(bool trigger) => TriggerOnPlaced = trigger;

    /// <summary>
    /// The game's own GetRadius returns the largest radius among its enabled level, smooth and
    /// paint settings; this stub always returns m_levelRadius.
    /// </summary>
    public float GetRadius() => m_levelRadius;
}

public class Heightmap : MonoBehaviour
{
    public int m_width = 32;
    public float m_scale = 1f;

    float[] m_heights;

    public static Heightmap FindHeightmap(Vector3 point) =>
        FindObjectsOfType<Heightmap>().FirstOrDefault(h =>
            Math.Abs(point.x - h.transform.position.x) <= h.m_width * h.m_scale / 2f && Math.Abs(point.z - h.transform.position.z) <= h.m_width * h.m_scale / 2f);

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        var local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }

    // Relative to the terrain's own height; the base is flat.
    public float GetHeight(int x, int y)
    {
        if (m_heights == null) Poke(0, false);
        return m_heights[y * (m_width + 1) + x];
    }

    // Rebuilds the heights from the terrain component's deltas, as the game rebuilds a poked heightmap.
    public void Poke(int level, bool delayed)
    {
        var tc = GetComponent<TerrainComp>();
        m_heights = Enumerable.Range(0, (m_width + 1) * (m_width + 1)).Select(i => tc != null ? tc.HeightDelta(i) : 0f).ToArray();
    }
}

public class TerrainComp : MonoBehaviour
{
    bool m_initialized;
    Heightmap m_hmap;
    int m_width;
    float[] m_levelDelta;
    float[] m_smoothDelta;
    bool[] m_modifiedHeight;
    bool[] m_modifiedPaint;
    int m_operations;
    Vector3 m_lastOpPoint;
    float m_lastOpRadius;
    int m_dataRevision;

    private void Awake()
    {
        m_hmap = GetComponent<Heightmap>();
        m_width = m_hmap.m_width;
        var vertices = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[vertices];
        m_smoothDelta = new float[vertices];
        m_modifiedHeight = new bool[vertices];
        m_modifiedPaint = new bool[vertices];
        m_initialized = true;
    }

    internal float HeightDelta(int index) => m_levelDelta[index] + m_smoothDelta[index];

    internal void ApplyOperation(TerrainOp op)
    {
        if (ObjectDB.instance.m_terrainOpsByHash.TryGetValue(ObjectDB.instance.GetPrefabHash(op.gameObject), out var prefabOp))
            DoOperation(op.transform.position, op.transform.rotation.eulerAngles, prefabOp.m_settings);
    }

    // The game's own operation, recorded only.
    private void DoOperation(Vector3 pos, Vector3 rot, TerrainOp.Settings modifier)
    {
        m_operations++;
        m_lastOpPoint = pos;
        m_lastOpRadius = modifier.GetRadius();
        Save(false);
    }

    private void PaintCleared(Vector3 worldPos, Vector3 rot, TerrainOp.Settings modifier)
    {
        m_hmap.WorldToVertex(worldPos, out var cx, out var cy);
        for (var y = 0; y <= m_width; y++)
            for (var x = 0; x <= m_width; x++)
                if (Vector2.Distance(new Vector2(cx, cy), new Vector2(x, y)) * m_hmap.m_scale < modifier.m_paintRadius) m_modifiedPaint[y * (m_width + 1) + x] = true;
    }

    // The game writes the terrain to its network object here; the stand-in has none and counts the revisions.
    private void Save(bool force) => m_dataRevision++;
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;

    // False where an enabled ward reaches the circle; flashing the ward is drawing only.
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) =>
        !FindObjectsOfType<PrivateArea>().Any(area => area.enabled && Utils.DistanceXZ(area.transform.position, point) < area.m_radius + radius);
}

public class Location : MonoBehaviour
{
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        FindObjectsOfType<Location>().Any(location => location.m_noBuild && Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }

    private void Awake() => instance = this;

    public float GetGroundHeight(Vector3 p)
    {
        var hmap = Heightmap.FindHeightmap(p);
        if (hmap == null) return 0f;
        hmap.WorldToVertex(p, out var x, out var y);
        return hmap.transform.position.y + hmap.GetHeight(x, y);
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; private set; }

    Vector3 m_resetCenter;
    float m_resetRadius;

    private void Awake() => instance = this;

    // Grass is only drawn; the stand-in keeps the area to regrow.
    public void ResetGrass(Vector3 center, float radius)
    {
        m_resetCenter = center;
        m_resetRadius = radius;
    }
}
