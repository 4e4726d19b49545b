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
        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        /// <summary>
        /// The material can only be set here. In Unity the getter is public and returns the
        /// renderer's own instance of the material.
        /// </summary>
        public Material material { private get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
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
    }

    public class Texture : Object
    {
    }

    // No pixels are kept.
    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The width and height are dropped, while in Unity they set the texture's size.
        /// </summary>
        public Texture2D(int width, int height)
        {
        }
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

        public bool isEmitting => _playing && _emissionEnabled;

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Family(withChildren)) ps._playing = true;
        }

        /// <summary>
        /// stopBehavior is ignored. In Unity, StopEmittingAndClear also removes live particles,
        /// which this stub never has.
        /// </summary>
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

        public float speed { get; set; } = 1f;

        public void SetBool(string name, bool value) => _bools[name] = value;

        // A trigger is a bool that stays set until reset.
        public void SetTrigger(string name) => _bools[name] = true;
    }

    public class Camera : Behaviour
    {
    }
}
