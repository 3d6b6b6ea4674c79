// Stand-in for Unity's rendering API (not the engine): renderers, mesh filters, meshes and the
// built-in primitive shapes. Values are kept; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public class Mesh : Object
    {
        static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();

        public Mesh()
        {
            name = "";
        }

        // Object-space box around the vertices.
        [field: SerializeField] public Bounds bounds { get; set; }

        // The shared built-in mesh of a primitive shape, with Unity's sizes: sphere of diameter 1,
        // capsule and cylinder 2 high and 1 wide, unit cube, 10 x 10 plane in XZ, unit quad in XY.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (Primitives.TryGetValue(type, out Mesh mesh) && mesh != null) return mesh;
            Vector3 size;
            switch (type)
            {
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: size = new Vector3(1f, 2f, 1f); break;
                case PrimitiveType.Plane: size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: size = new Vector3(1f, 1f, 0f); break;
                default: size = Vector3.one; break;
            }
            mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            Primitives[type] = mesh;
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }

        // No per-object copy is made: the stand-in never edits mesh data.
        public Mesh mesh
        {
            get { return sharedMesh; }
            set { sharedMesh = value; }
        }
    }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();

        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public Material sharedMaterial { get; set; }
        [field: SerializeField] public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;

        // World-space box: the mesh bounds (a unit box without a mesh) carried through the
        // transform, then made axis-aligned again.
        public Bounds bounds
        {
            get { return WorldBounds(); }
        }

        internal virtual Bounds WorldBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            Bounds local = filter != null && filter.sharedMesh != null
                ? filter.sharedMesh.bounds
                : new Bounds(Vector3.zero, Vector3.one);
            Vector3 min = local.min, max = local.max;
            Bounds world = new Bounds(transform.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) != 0 ? max.x : min.x,
                    (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                world.Encapsulate(transform.TransformPoint(corner));
            }
            return world;
        }

        // The renderer keeps its own copy of the block's values.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _properties.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.CopyFrom(_properties);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum LineTextureMode
    {
        Stretch = 0
    }

    public enum LineAlignment
    {
        View = 0
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] _positions = { Vector3.zero, Vector3.forward };

        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        [field: SerializeField] public float startWidth { get; set; } = 1f;
        [field: SerializeField] public float endWidth { get; set; } = 1f;
        [field: SerializeField] public int numCapVertices { get; set; }
        [field: SerializeField] public LineTextureMode textureMode { get; set; }
        [field: SerializeField] public LineAlignment alignment { get; set; }

        // Growing keeps the existing points and adds zero points; shrinking drops the tail.
        public int positionCount
        {
            get { return _positions.Length; }
            set { System.Array.Resize(ref _positions, Mathf.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            _positions[index] = position;
        }

        // The box around the line's points, in world space.
        internal override Bounds WorldBounds()
        {
            if (_positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
            Bounds b = new Bounds(World(_positions[0]), Vector3.zero);
            for (int i = 1; i < _positions.Length; i++) b.Encapsulate(World(_positions[i]));
            return b;
        }

        Vector3 World(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum CompareFunction
    {
        Always = 8
    }
}
