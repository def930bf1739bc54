/*
 * Builds the model shown in the player's hand for the payload and sizes it against the ember
 * charge. Setup measures both meshes and adds a hidden copy of the payload's 'attach' child under
 * that name, renaming the original. ApplyScale reuses the copy, the wrap flag and the original
 * scale that Setup stored, so it does nothing until Setup has found an 'attach'. MaxExtent gives
 * the measurements, and StripPhysics strips physics and network components from a copied object.
 */
using ThrowableExplosivePayloads.Core;
using UnityEngine;

namespace ThrowableExplosivePayloads.Payload
{
    /// Turns a copy of the payload's 'attach' child into the in-hand model, resized against the vanilla
    /// ember charge. The original 'attach' stays in the prefab under a new name.
    internal static class HeldModel
    {
        /// <summary>
        /// The original 'attach' takes this name, so after Setup only the held copy answers to
        /// "attach" on the payload, while the original stays in place with its meshes.
        /// </summary>
        public const string WorldModelName = "tep_world_model";

        public const float AutoRatio = 1.5f;

        /// Size multiplier applied to the held model.
        public static float Scale { get; private set; } = 1f;

        /// Largest dimension of each mesh in world units before scaling, for "tep_dump".
        public static float PayloadSize { get; private set; }
        public static float EmberSize { get; private set; }

        /// <summary>
        /// Stays null when Setup returned early, which makes ApplyScale return 1 without touching
        /// anything.
        /// </summary>
        static Transform _held;
        /// <summary>
        /// True when the copy is a new root around an inner 'attachobj'. That root starts at
        /// identity scale, and the inner copy carries the original's scale.
        /// </summary>
        static bool _wrapped;
        static Vector3 _originalScale = Vector3.one;

        public static void Setup(GameObject payload, GameObject ember)
        {
            Transform attach = payload.transform.Find("attach");
            if (attach == null)
            {
                Log.Warning(payload.name + " has no 'attach' child: it can't be shown in the hand (or loaded into the catapult).");
                return;
            }

            Transform emberAttach = ember.transform.Find("attach");
            // Both sizes are measured before anything is copied or renamed. EmberSize falls back
            // to 0 when the ember charge has no 'attach' child.
            PayloadSize = MaxExtent(attach, payload.transform);
            EmberSize = emberAttach != null ? MaxExtent(emberAttach, ember.transform) : 0f;

            Transform attachObj = attach.Find("attachobj");
            GameObject held;
            if (attachObj != null)
            {
                //  'attach' already holds an 'attachobj': copy it as is
                held = Object.Instantiate(attach.gameObject, payload.transform, false);
                held.transform.localPosition = attach.localPosition;
                held.transform.localRotation = attach.localRotation;
            }
            else
            {
                //  wrap a copy of 'attach', named 'attachobj', in a new root
                held = new GameObject();
                held.transform.SetParent(payload.transform, false);
                held.transform.localPosition = attach.localPosition;
                held.transform.localRotation = attach.localRotation;

                // The inner copy keeps the original's scale, which leaves the outer root's scale
                // free for ApplyScale to set directly; the rotation stays on the outer root alone.
                GameObject inner = Object.Instantiate(attach.gameObject, held.transform, false);
                inner.name = "attachobj";
                inner.SetActive(true);
                inner.transform.localPosition = Vector3.zero;
                inner.transform.localRotation = Quaternion.identity;
                inner.transform.localScale = attach.localScale;
            }
            held.name = "attach";
            // The copy is parked inactive in the prefab. Moving it to the original's sibling index
            // pushes the original one place later.
            held.SetActive(false);
            held.transform.SetSiblingIndex(attach.GetSiblingIndex());

            attach.name = WorldModelName;

            _held = held.transform;
            _wrapped = attachObj == null;
            _originalScale = attach.localScale;
            Log.Info($"Held model: '{payload.name}/attach' (was at {attach.localPosition}, rot {attach.localRotation.eulerAngles}, scale {attach.localScale}, " +
                $"active {attach.gameObject.activeSelf}, had attachobj {attachObj != null}); payload size {PayloadSize:0.###} m, ember charge size {EmberSize:0.###} m; " +
                $"original renamed '{WorldModelName}'");
        }

        public static float ApplyScale()
        {
            if (_held == null) return 1f;

            Scale = Overrides.HeldScale(PluginConfig.HeldScale.Value, PayloadSize, EmberSize, AutoRatio);
            // With Scale 0.5: a wrapped root gets (0.5, 0.5, 0.5), and an unwrapped copy of an
            // 'attach' scaled (2, 2, 2) gets (1, 1, 1).
            _held.localScale = _wrapped ? Vector3.one * Scale : _originalScale * Scale;
            return Scale;
        }

        /// <summary>
        /// Collects every mesh under t, including inactive ones, in the local space of root, so
        /// root's own position, rotation and scale don't count. Returns the longest side of the box
        /// that holds them all.
        /// </summary>
        public static float MaxExtent(Transform t, Transform root)
        {
            bool any = false;
            Bounds bounds = default(Bounds);
            Matrix4x4 fromWorld = root.worldToLocalMatrix;

            void add(Bounds local, Matrix4x4 toRoot)
            {
                Vector3 c = local.center, e = local.extents;
                for (int i = 0; i < 8; i++)
                {
                    // Each bit of i picks a sign for one axis: i = 5 (binary 101) gives +x, -y,
                    // +z. The eight values of i cover all corners of the box.
                    Vector3 corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    // The corners are transformed one by one because a rotated box has to be
                    // re-boxed. Transforming only the centre and extents would lose that rotation.
                    Vector3 p = toRoot.MultiplyPoint3x4(corner);
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }

            foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null) add(mf.sharedMesh.bounds, fromWorld * mf.transform.localToWorldMatrix);
            foreach (SkinnedMeshRenderer smr in t.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.sharedMesh != null) add(smr.sharedMesh.bounds, fromWorld * smr.transform.localToWorldMatrix);

            // Returns 0 when no mesh was found. Example: a 1 x 0.4 x 0.4 mesh under a child scaled
            // 2 gives 2.
            return any ? Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) : 0f;
        }

        /// Removes joints, colliders, rigidbodies, ZSyncTransform, ItemDrop, Floating and ZNetView from
        /// a copy. Returns how many were removed.
        public static int StripPhysics(GameObject go)
        {
            int n = 0;
            // Joints are removed before rigidbodies because Unity refuses to remove a Rigidbody
            // while a Joint on the same object requires it.
            foreach (Joint j in go.GetComponentsInChildren<Joint>(true))      { Object.DestroyImmediate(j); n++; }
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) { Object.DestroyImmediate(c); n++; }
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true)) { Object.DestroyImmediate(rb); n++; }
            foreach (ZSyncTransform zst in go.GetComponentsInChildren<ZSyncTransform>(true)) { Object.DestroyImmediate(zst); n++; }
            foreach (ItemDrop i in go.GetComponentsInChildren<ItemDrop>(true)) { Object.DestroyImmediate(i); n++; }
            foreach (Floating f in go.GetComponentsInChildren<Floating>(true)) { Object.DestroyImmediate(f); n++; }
            foreach (ZNetView z in go.GetComponentsInChildren<ZNetView>(true))  { Object.DestroyImmediate(z); n++; }
            return n;
        }
    }
}
