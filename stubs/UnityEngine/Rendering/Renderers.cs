// Stand-in for UnityEngine's Renderer family (Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer),
// MeshFilter and Mesh: nothing is drawn; materials, property blocks, switches and line points are kept
// for a reader.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] _shared = new Material[0];
        private readonly HashSet<Material> _instances = new HashSet<Material>();
        // Property blocks are not serialized: a clone starts without one.
        [System.NonSerialized] private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // Renderers are not measured: a box the size of the object's scale at its position.
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set
            {
                if (_shared.Length == 0) _shared = new Material[1];
                _shared[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_shared.Clone();
            set => _shared = value != null ? (Material[])value.Clone() : new Material[0];
        }

        // The renderer's own copy of its first material, made on first use as Unity does.
        public Material material
        {
            get => Own(0);
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _shared.Length; i++) Own(i);
                return (Material[])_shared.Clone();
            }
            set => sharedMaterials = value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                _block = null;
                return;
            }
            _block = new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }

        private Material Own(int index)
        {
            if (index >= _shared.Length || _shared[index] == null) return null;
            Material m = _shared[index];
            if (_instances.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            _instances.Add(copy);
            _shared[index] = copy;
            return copy;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// It holds no vertices, triangles or other geometry, unlike Unity's Mesh.
    /// </summary>
    public sealed class Mesh : Object
    {
    }

    public sealed class MeshFilter : Component
    {
        private Mesh _mesh;

        public Mesh sharedMesh
        {
            get => _mesh;
            set => _mesh = value;
        }

        public Mesh mesh
        {
            get
            {
                // The shared mesh itself is returned, or a new empty mesh if there is none. Unity
                // instead gives the filter its own copy of the shared mesh the first time this is
                // read, so edits made through it would reach every user of that mesh here.
                if (_mesh == null) _mesh = new Mesh();
                return _mesh;
            }
            set => _mesh = value;
        }
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3
    }

    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        private float _startKey = 1f, _endKey = 1f;

        public int positionCount
        {
            get => _positions.Length;
            set
            {
                var next = new Vector3[System.Math.Max(0, value)];
                System.Array.Copy(_positions, next, System.Math.Min(_positions.Length, next.Length));
                _positions = next;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length)
                throw new System.ArgumentOutOfRangeException(nameof(index), "LineRenderer.SetPosition index out of bounds");
            _positions[index] = position;
        }

        public Vector3 GetPosition(int index) => _positions[index];

        // The widths are the ends of the width curve, scaled by widthMultiplier, as in Unity.
        public float widthMultiplier { get; set; } = 1f;

        public float startWidth
        {
            get => _startKey * widthMultiplier;
            set => _startKey = widthMultiplier != 0f ? value / widthMultiplier : value;
        }

        public float endWidth
        {
            get => _endKey * widthMultiplier;
            set => _endKey = widthMultiplier != 0f ? value / widthMultiplier : value;
        }

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public LineAlignment alignment { get; set; } = LineAlignment.View;
    }
}
