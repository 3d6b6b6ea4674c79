// Stand-in for Unity's rendering API (not the engine): shaders, materials and property blocks.
// Property values are kept by id; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly object Gate = new object();
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();

        Shader(string shaderName)
        {
            name = shaderName;
        }

        // Every name gives a shader, the same object for the same name.
        public static Shader Find(string name)
        {
            lock (Gate)
            {
                if (Shaders.TryGetValue(name, out Shader shader) && shader != null) return shader;
                shader = new Shader(name);
                Shaders[name] = shader;
                return shader;
            }
        }

        // One id per property name for the life of the process, counted from 1.
        public static int PropertyToID(string name)
        {
            lock (Gate)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = Ids.Count + 1;
                    Ids[name] = id;
                }
                return id;
            }
        }
    }

    // Values by property id, shared by Material and MaterialPropertyBlock.
    internal sealed class PropertyTable
    {
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public void Set(int id, object value) => _values[id] = value;
        public bool Has(int id) => _values.ContainsKey(id);

        public T Get<T>(int id)
        {
            return _values.TryGetValue(id, out object value) && value is T typed ? typed : default;
        }

        public void CopyFrom(PropertyTable other)
        {
            _values.Clear();
            foreach (KeyValuePair<int, object> pair in other._values) _values[pair.Key] = pair.Value;
        }
    }

    public class Material : Object
    {
        internal readonly PropertyTable Properties = new PropertyTable();

        public Material(Shader shader)
        {
            name = "";
            this.shader = shader;
        }

        // A copy of the source: shader, name and property values.
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            Properties.CopyFrom(source.Properties);
        }

        public Shader shader { get; set; }

        public void SetFloat(string name, float value) => Properties.Set(Shader.PropertyToID(name), value);
        public void SetInt(string name, int value) => Properties.Set(Shader.PropertyToID(name), value);
        public void SetColor(string name, Color value) => Properties.Set(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => Properties.Get<Color>(nameID);

        // A property counts as present once a value was set for it.
        public bool HasProperty(int nameID) => Properties.Has(nameID);

        // Nothing is drawn, so keywords change nothing.
        public void EnableKeyword(string keyword)
        {
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyTable Properties = new PropertyTable();

        public void SetColor(string name, Color value) => Properties.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Properties.Set(nameID, value);
        public void SetFloat(int nameID, float value) => Properties.Set(nameID, value);
        public void SetTexture(int nameID, Texture value) => Properties.Set(nameID, value);

        internal void CopyFrom(MaterialPropertyBlock other) => Properties.CopyFrom(other.Properties);
    }
}
