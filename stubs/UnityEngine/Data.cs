/*
 * Stand-in for the Unity engine's rendering and physics components (UnityEngine): data only,
 * nothing is drawn or simulated.
 */
namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] bool _enabled = true;

        public bool enabled { get => _enabled; set => _enabled = value; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class Rigidbody : Component { }

    public class Joint : Component { }

    public class ScriptableObject : Object { }

    public struct Keyframe
    {
        public float time, value;
    }

    public class AnimationCurve
    {
        /// <summary>
        /// Unity's keys returns a copy of the curve's array, but this field is the array itself, so
        /// edits to it write through.
        /// </summary>
        public Keyframe[] keys = new Keyframe[0];

        public int length => keys.Length;
    }
}
