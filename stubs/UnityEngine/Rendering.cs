// Stand-in for the Unity engine (renderers, meshes, materials, particle systems, textures, Animator, Camera): plain working replacement, not Unity's code.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        // Slots whose material this renderer already copied for itself (Unity's .material instances).
        private bool[] _instanced = new bool[0];

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0)
                {
                    _materials = new Material[1];
                    _instanced = new bool[1];
                }
                _materials[0] = value;
                _instanced[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = value == null ? new Material[0] : (Material[])value.Clone();
                _instanced = new bool[_materials.Length];
            }
        }

        // As Unity: reading copies the shared material once for this renderer ("name (Instance)"); writing sets the shared one.
        public Material material
        {
            get => _materials.Length > 0 ? Instance(0) : null;
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++) Instance(i);
                return (Material[])_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        private Material Instance(int i)
        {
            if (!_instanced[i] && _materials[i] != null)
            {
                var copy = new Material(_materials[i]);
                copy.name = _materials[i].name + " (Instance)";
                _materials[i] = copy;
                _instanced[i] = true;
            }
            return _materials[i];
        }

        // World axis-aligned box.
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        internal Bounds MeshToWorld(Mesh mesh)
        {
            if (mesh == null) return new Bounds(transform.position, Vector3.zero);
            Bounds local = mesh.bounds;
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                b.Encapsulate(transform.TransformPoint(c + corner));
            }
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            return MeshToWorld(mf != null ? mf.sharedMesh : null);
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds WorldBounds() => MeshToWorld(sharedMesh);
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        private Mesh _mesh;
        private bool _instanced;

        public Mesh sharedMesh
        {
            get => _mesh;
            set
            {
                _mesh = value;
                _instanced = false;
            }
        }

        // As Unity: reading copies the shared mesh once for this filter (an empty mesh if there is none).
        public Mesh mesh
        {
            get
            {
                if (!_instanced)
                {
                    _mesh = _mesh != null ? _mesh.Copy() : new Mesh();
                    _instanced = true;
                }
                return _mesh;
            }
            set => sharedMesh = value;
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public int vertexCount => _vertices.Length;

        // The box around the vertices.
        public Bounds bounds
        {
            get
            {
                if (_vertices.Length == 0) return default;
                var b = new Bounds(_vertices[0], Vector3.zero);
                foreach (Vector3 v in _vertices) b.Encapsulate(v);
                return b;
            }
        }

        internal Mesh Copy() => new Mesh { name = name + " Instance", _vertices = (Vector3[])_vertices.Clone() };
    }

    public class Material : Object
    {
        // The colour properties its shader has, in declared order.
        private readonly List<string> _properties = new List<string>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Material source)
        {
            name = source.name;
            _properties.AddRange(source._properties);
            foreach (KeyValuePair<string, Color> kv in source._colors) _colors[kv.Key] = kv.Value;
        }

        // Stand-in only: a material whose shader has these colour properties (each starts white).
        public Material(string name, params string[] colourProperties)
        {
            this.name = name;
            foreach (string p in colourProperties)
            {
                if (_properties.Contains(p)) continue;
                _properties.Add(p);
                _colors[p] = Color.white;
            }
        }

        public bool HasProperty(string name) => _properties.Contains(name);

        public void SetColor(string name, Color value) => _colors[name] = value;

        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default;

        // "_Color", else the shader's first colour property.
        public Color color
        {
            get => GetColor(MainColor);
            set => SetColor(MainColor, value);
        }

        private string MainColor => _properties.Contains("_Color") || _properties.Count == 0 ? "_Color" : _properties[0];
    }

    public class Texture : Object
    {
        public virtual int width { get; }

        public virtual int height { get; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly int _width;
        private readonly int _height;

        public Texture2D(int width, int height)
        {
            _width = width;
            _height = height;
        }

        public override int width => _width;

        public override int height => _height;
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        Circle = 10,
        SingleSidedEdge = 12,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14,
        Donut = 17,
        Rectangle = 18,
        Sprite = 19,
        SpriteRenderer = 20
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    // No particles are simulated: the system keeps its play state and module settings.
    public class ParticleSystem : Component
    {
        private bool _playing;
        private bool _shapeEnabled = true;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private Mesh _shapeMesh;
        private MeshRenderer _shapeMeshRenderer;
        private SkinnedMeshRenderer _shapeSkinnedMeshRenderer;
        private bool _emissionEnabled = true;

        // Plays on awake, Unity's default.
        internal override void Attached() => _playing = true;

        public ShapeModule shape => new ShapeModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public bool isPlaying => _playing;

        public bool isEmitting => _playing && _emissionEnabled;

        public bool isStopped => !_playing;

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Family(withChildren)) ps._playing = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Family(withChildren)) ps._playing = false;
        }

        private ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        // Module views write straight through to their system, as Unity's do.
        public struct ShapeModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal ShapeModule(ParticleSystem ps)
            {
                m_ParticleSystem = ps;
            }

            public bool enabled
            {
                get => m_ParticleSystem._shapeEnabled;
                set => m_ParticleSystem._shapeEnabled = value;
            }

            public ParticleSystemShapeType shapeType
            {
                get => m_ParticleSystem._shapeType;
                set => m_ParticleSystem._shapeType = value;
            }

            public Mesh mesh
            {
                get => m_ParticleSystem._shapeMesh;
                set => m_ParticleSystem._shapeMesh = value;
            }

            public MeshRenderer meshRenderer
            {
                get => m_ParticleSystem._shapeMeshRenderer;
                set => m_ParticleSystem._shapeMeshRenderer = value;
            }

            public SkinnedMeshRenderer skinnedMeshRenderer
            {
                get => m_ParticleSystem._shapeSkinnedMeshRenderer;
                set => m_ParticleSystem._shapeSkinnedMeshRenderer = value;
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ParticleSystem;

            internal EmissionModule(ParticleSystem ps)
            {
                m_ParticleSystem = ps;
            }

            public bool enabled
            {
                get => m_ParticleSystem._emissionEnabled;
                set => m_ParticleSystem._emissionEnabled = value;
            }
        }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, int> _ints = new Dictionary<string, int>();

        public float speed { get; set; } = 1f;

        public void SetBool(string name, bool value) => _bools[name] = value;

        public bool GetBool(string name) => _bools.TryGetValue(name, out bool v) && v;

        // A trigger is a bool that stays set until reset.
        public void SetTrigger(string name) => _bools[name] = true;

        public void ResetTrigger(string name) => _bools[name] = false;

        public void SetFloat(string name, float value) => _floats[name] = value;

        public float GetFloat(string name) => _floats.TryGetValue(name, out float v) ? v : 0f;

        public void SetInteger(string name, int value) => _ints[name] = value;

        public int GetInteger(string name) => _ints.TryGetValue(name, out int v) ? v : 0;
    }

    public class Camera : Behaviour
    {
    }
}
