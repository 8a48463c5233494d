// Stand-in for the Unity engine's rendering: Renderer, MeshRenderer, SkinnedMeshRenderer, Mesh and BoneWeight, Material,
// Shader, Light, SystemInfo and UnityEngine.Rendering.GraphicsDeviceType. Nothing is drawn: these
// components and assets hold the values written to them and give them back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17 }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        // A headless machine would report Null, on which the add-on skips its visual work; the
        // stand-in reports a real device so that work runs.
        internal static GraphicsDeviceType s_graphicsDeviceType = GraphicsDeviceType.OpenGLCore;

        public static GraphicsDeviceType graphicsDeviceType => s_graphicsDeviceType;
    }

    public class Renderer : Component
    {
        private bool m_enabled = true;
        private Material[] m_materials = new Material[0];
        private bool m_materialsInstanced;

        public bool enabled { get => m_enabled; set => m_enabled = value; }

        /// <summary>A copy of the renderer's materials array; assign it back to change the renderer.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set { m_materials = value == null ? new Material[0] : (Material[])value.Clone(); m_materialsInstanced = false; }
        }

        /// <summary>
        /// The renderer's own materials: the first read replaces each shared material with a copy
        /// named "&lt;name&gt; (Instance)" that only this renderer uses; later reads return those copies.
        /// </summary>
        public Material[] materials
        {
            get
            {
                if (!m_materialsInstanced)
                {
                    for (int i = 0; i < m_materials.Length; i++)
                        if (m_materials[i] != null)
                            m_materials[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
                    m_materialsInstanced = true;
                }
                return (Material[])m_materials.Clone();
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        // Plain fields, so that Instantiate's field copy gives the clone its own arrays.
        private BoneWeight[] m_boneWeights = new BoneWeight[0];
        private int[][] m_subMeshes = { new int[0] };
        internal bool m_isReadable = true;

        public Mesh() { }

        /// <summary>Whether the mesh data can be read and edited on the CPU (true unless the driver says otherwise).</summary>
        public bool isReadable => m_isReadable;

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])m_boneWeights.Clone();
            set => m_boneWeights = value == null ? new BoneWeight[0] : (BoneWeight[])value.Clone();
        }

        public int subMeshCount
        {
            get => m_subMeshes.Length;
            set
            {
                int count = Math.Max(0, value);
                int[][] resized = new int[count][];
                for (int i = 0; i < count; i++) resized[i] = i < m_subMeshes.Length ? m_subMeshes[i] : new int[0];
                m_subMeshes = resized;
            }
        }

        /// <summary>A copy of the sub-mesh's triangle list; an index out of range logs an error and gives an empty list.</summary>
        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= m_subMeshes.Length)
            {
                Debug.LogError($"Failed getting triangles. Submesh index is out of bounds ({submesh} of {m_subMeshes.Length}).");
                return new int[0];
            }
            return (int[])m_subMeshes[submesh].Clone();
        }

        /// <summary>Replaces the sub-mesh's triangle list; an index out of range logs an error and changes nothing.</summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh < 0 || submesh >= m_subMeshes.Length)
            {
                Debug.LogError($"Failed setting triangles. Submesh index is out of bounds ({submesh} of {m_subMeshes.Length}).");
                return;
            }
            m_subMeshes[submesh] = triangles == null ? new int[0] : triangles.ToArray();
        }
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        // The queue a material of this shader draws in when its own queue is -1 (Geometry).
        internal int m_renderQueue = 2000;

        private Shader() { }

        /// <summary>The shader of that name (one object per name); null for an empty name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out Shader shader) || !IsAlive(shader))
                s_shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    /// <summary>
    /// A material: a shader and named properties. A property exists once a value has been written
    /// to it (by the add-on, a test or a copy); HasProperty answers from that.
    /// </summary>
    public class Material : Object
    {
        private Shader m_shader;
        private int m_renderQueue = -1;
        private MaterialGlobalIlluminationFlags m_globalIlluminationFlags;
        private Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector2> m_textureOffsets = new Dictionary<string, Vector2>();
        private HashSet<string> m_keywords = new HashSet<string>();

        private Material() { }

        public Material(Shader shader) { m_shader = shader; }

        /// <summary>A copy of the source: its name, shader, queue, flags, properties and keywords.</summary>
        public Material(Material source)
        {
            name = source.name;
            m_shader = source.m_shader;
            m_renderQueue = source.m_renderQueue;
            m_globalIlluminationFlags = source.m_globalIlluminationFlags;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
            m_textureOffsets = new Dictionary<string, Vector2>(source.m_textureOffsets);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public Shader shader { get => m_shader; set => m_shader = value; }

        /// <summary>The queue the material draws in; -1 means its shader's own queue.</summary>
        public int renderQueue
        {
            get => m_renderQueue >= 0 ? m_renderQueue : m_shader?.m_renderQueue ?? 2000;
            set => m_renderQueue = value < 0 ? -1 : value;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get => m_globalIlluminationFlags; set => m_globalIlluminationFlags = value; }

        public bool HasProperty(string name)
            => name != null && (m_colors.ContainsKey(name) || m_floats.ContainsKey(name) || m_textures.ContainsKey(name));

        public void SetColor(string name, Color value) => m_colors[name] = value;
        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color c) ? c : Color.clear;
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        public void SetTextureOffset(string name, Vector2 value) => m_textureOffsets[name] = value;
        public Vector2 GetTextureOffset(string name) => m_textureOffsets.TryGetValue(name, out Vector2 v) ? v : Vector2.zero;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public enum LightType { Point = 2 }
    public enum LightShadows { None = 0 }

    public class Light : Behaviour
    {
        private LightType m_type = LightType.Point;
        private Color m_color = Color.white;
        private float m_intensity = 1f;
        private float m_range = 10f;
        private LightShadows m_shadows = LightShadows.None;

        public LightType type { get => m_type; set => m_type = value; }
        public Color color { get => m_color; set => m_color = value; }
        public float intensity { get => m_intensity; set => m_intensity = value; }
        public float range { get => m_range; set => m_range = value; }
        public LightShadows shadows { get => m_shadows; set => m_shadows = value; }
    }
}
