// Stand-in for Unity's Material and Shader: a material is a shader plus named property values and keywords.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly List<string> keywords = new List<string>();

        public Shader shader { get; set; }

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            keywords = new List<string>(source.keywords);
        }

        /// True when the shader declares the property or a value was set on this material.
        public bool HasProperty(string name) =>
            (shader != null && shader.properties.Contains(name)) || colors.ContainsKey(name) ||
            floats.ContainsKey(name) || textures.ContainsKey(name);

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetInt(string name, int value) => floats[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void SetTextureScale(string name, Vector2 value) { }
        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        /// Stand-in only: the property names this shader declares (Material.HasProperty reads them).
        public readonly HashSet<string> properties = new HashSet<string>();

        /// Returns the one live shader of that name, creating it on first use.
        public static Shader Find(string name)
        {
            if (!byName.TryGetValue(name, out var shader) || !shader)
                byName[name] = shader = new Shader { name = name };
            return shader;
        }
    }
}
