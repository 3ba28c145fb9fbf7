// Stand-in for the Unity engine's rendering objects (UnityEngine): renderers, meshes, materials, shaders and textures hold their settings; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Renderer : Component
{
    internal Material[] sharedMaterials = [];

    private bool instanced;

    public bool enabled { get; set; } = true;

    /// <summary>
    /// This renderer's own material instances, copied from the shared ones on first access; a new array
    /// each call, holding the same instances.
    /// </summary>
    public Material[] materials
    {
        get
        {
            if (!instanced)
            {
                sharedMaterials = sharedMaterials.Select(m => m.MakeInstance()).ToArray();
                instanced = true;
            }

            return (Material[])sharedMaterials.Clone();
        }
    }

    public Material material => materials[0];

    public void SetMaterials(List<Material> materials) => sharedMaterials = materials.ToArray();

    internal override Component CopyFor()
    {
        var copy = (Renderer)base.CopyFor();
        copy.sharedMaterials = (Material[])sharedMaterials.Clone();
        copy.instanced = false;
        return copy;
    }
}

public class MeshRenderer : Renderer
{
}

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Mesh : Object
{
    public int subMeshCount { get; set; } = 1;
}

public class Texture : Object
{
}

public class Texture2D : Texture
{
    /// <summary>A blank texture; nothing is drawn, so its size is not kept.</summary>
    public Texture2D(int width, int height)
    {
    }
}

public sealed class Shader : Object
{
    private static readonly Dictionary<string, int> propertyIds = [];

    private static readonly List<Shader> loaded = [];

    /// <summary>A shader that the game has loaded, so that <see cref="Find"/> returns it.</summary>
    public Shader(string name) : this(name, true)
    {
    }

    /// <summary>
    /// Unity offers no public Shader constructor. Here a shader built with load false is left out
    /// of the list that Find searches, so Find gives null for its name, as Unity does for a name it
    /// does not know.
    /// </summary>
    internal Shader(string name, bool load)
    {
        this.name = name;
        if (load)
        {
            loaded.Add(this);
        }
    }

    public static int PropertyToID(string name)
    {
        lock (propertyIds)
        {
            if (!propertyIds.TryGetValue(name, out int id))
            {
                propertyIds[name] = id = propertyIds.Count + 1;
            }

            return id;
        }
    }

    public static Shader Find(string name) => loaded.FirstOrDefault(shader => shader.name == name);
}

public class Material : Object
{
    // Colours and vectors share one store, as in the engine.
    private Dictionary<int, Vector4> vectors = [];
    private Dictionary<int, float> floats = [];
    private Dictionary<int, Texture> textures = [];
    private Dictionary<int, Vector2> offsets = [];
    private Dictionary<int, Vector2> scales = [];

    public Material(Shader shader)
    {
        this.shader = shader;
    }

    public Shader shader { get; set; }

    internal Material MakeInstance()
    {
        var instance = (Material)Copy(null, false);
        instance.name = name + " (Instance)";
        return instance;
    }

    internal override Object Copy(Transform parent, bool worldPositionStays)
    {
        var copy = (Material)base.Copy(parent, worldPositionStays);
        copy.vectors = new(vectors);
        copy.floats = new(floats);
        copy.textures = new(textures);
        copy.offsets = new(offsets);
        copy.scales = new(scales);
        return copy;
    }

    public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

    public Color GetColor(int nameID)
    {
        Vector4 v = GetVector(nameID);
        return new Color(v.x, v.y, v.z, v.w);
    }

    public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

    public void SetColor(int nameID, Color value) => vectors[nameID] = new Vector4(value.r, value.g, value.b, value.a);

    public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));

    public Vector4 GetVector(int nameID) => vectors.GetValueOrDefault(nameID);

    public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

    public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;

    public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

    public float GetFloat(int nameID) => floats.GetValueOrDefault(nameID);

    public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

    public void SetFloat(int nameID, float value) => floats[nameID] = value;

    public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

    public Texture GetTexture(int nameID) => textures.GetValueOrDefault(nameID);

    public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

    public void SetTexture(int nameID, Texture value) => textures[nameID] = value;

    public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));

    public Vector2 GetTextureOffset(int nameID) => offsets.GetValueOrDefault(nameID, Vector2.zero);

    public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);

    public void SetTextureOffset(int nameID, Vector2 value) => offsets[nameID] = value;

    public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));

    public Vector2 GetTextureScale(int nameID) => scales.GetValueOrDefault(nameID, Vector2.one);

    public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);

    public void SetTextureScale(int nameID, Vector2 value) => scales[nameID] = value;
}
