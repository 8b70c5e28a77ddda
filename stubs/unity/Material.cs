// Stand-in for Unity's Shader and Material: a shader is found by name; a material keeps its shader and
// its named colour, float and texture properties (which the renderer stand-in records).
using System.Collections.Generic;

namespace UnityEngine;

public sealed class Shader : Object
{
    private static readonly Dictionary<string, Shader> s_found = new();

    private Shader() { }

    public static Shader Find(string name)
    {
        if (!s_found.TryGetValue(name, out var shader) || shader == null)
            s_found[name] = shader = new Shader { name = name };
        return shader;
    }
}

public class Material : Object
{
    internal readonly Dictionary<string, Color> Colors = new();
    internal readonly Dictionary<string, float> Floats = new();
    internal readonly Dictionary<string, Texture> Textures = new();

    public Material(Shader shader)
    {
        this.shader = shader;
        Colors["_Color"] = Color.white; // the tint's default in Unity's shaders
    }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        Colors = new(source.Colors);
        Floats = new(source.Floats);
        Textures = new(source.Textures);
    }

    public Shader shader { get; set; }

    public Texture mainTexture
    {
        get => GetTexture("_MainTex");
        set => SetTexture("_MainTex", value);
    }

    public Color color
    {
        get => GetColor("_Color");
        set => SetColor("_Color", value);
    }

    public void SetColor(string name, Color value) => Colors[name] = value;
    public Color GetColor(string name) => Colors.TryGetValue(name, out var c) ? c : default;
    public void SetFloat(string name, float value) => Floats[name] = value;
    public void SetTexture(string name, Texture value) => Textures[name] = value;
    public Texture GetTexture(string name) => Textures.TryGetValue(name, out var t) ? t : null;
}
