/*
 * Stand-in for the Unity engine's physics queries (UnityEngine): rays against the enabled box
 * colliders of active objects, over a fixed table of layers. No simulation runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class LayerMask
    {
        // The stand-in's layer table: the layers the plugin asks for, by index.
        static readonly string[] Names = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" };

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            // Only box colliders are tested here, unlike Unity, whose RaycastAll also hits sphere,
            // capsule, mesh, terrain and other colliders on the layers in the mask.
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (layerMask & 1 << box.gameObject.layer) == 0) continue;
                // UseGlobal counts as Collide here, while Unity follows Physics.queriesHitTriggers
                // for it.
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (box.Raycast(origin, direction.normalized, maxDistance, out var hit)) hits.Add(hit);
            }
            return hits.ToArray();
        }
    }

    public class Collider : Component
    {
        [SerializeField] bool _enabled = true;

        public bool enabled { get => _enabled; set => _enabled = value; }

        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // The slab test in the box's own space; a ray that starts inside the box does not hit it.
        internal bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin) - center, d = toLocal.MultiplyVector(direction);
            float enter = float.MinValue, exit = float.MaxValue;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float half = size[i] / 2f;
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (Math.Abs(o[i]) > half) return false;
                    continue;
                }
                float near = (-half - o[i]) / d[i], far = (half - o[i]) / d[i];
                if (Math.Min(near, far) > enter) { enter = Math.Min(near, far); axis = i; }
                exit = Math.Min(exit, Math.Max(near, far));
            }
            if (enter < 0f || enter > exit) return false;
            var point = transform.localToWorldMatrix.MultiplyPoint3x4(o + d * enter + center);
            if ((point - origin).magnitude > maxDistance) return false;
            var normal = Vector3.zero;
            normal[axis] = -Math.Sign(d[axis]);
            hit = new RaycastHit { point = point, normal = (transform.rotation * normal).normalized, distance = (point - origin).magnitude, collider = this };
            return true;
        }
    }
}
