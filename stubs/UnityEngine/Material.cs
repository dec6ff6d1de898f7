// Stand-in for Unity's engine (Material and Shader), written for this project: the two HDRP
// shaders the plug-in asks for, and materials that only store property values.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class Shader : Object
{
    private static readonly Dictionary<string, Shader> found = new();
    internal readonly Dictionary<string, object> defaults;

    private Shader(string name, Dictionary<string, object> defaults)
    {
        this.name = name;
        this.defaults = defaults;
    }

    /// <summary>
    /// Knows "HDRP/Lit" and "HDRP/Unlit"; any other name gives null.
    /// </summary>
    public static Shader Find(string name)
    {
        if (found.TryGetValue(name ?? "", out var shader) && shader) return shader;
        var defaults = name switch
        {
            "HDRP/Lit" => new Dictionary<string, object>
            {
                ["_BaseColor"] = Color.white, ["_Metallic"] = 0f, ["_Smoothness"] = 0.5f, ["_EmissiveColor"] = Color.black,
            },
            "HDRP/Unlit" => new Dictionary<string, object>
            {
                ["_UnlitColor"] = Color.white, ["_EmissiveColor"] = Color.black, ["_EmissiveExposureWeight"] = 1f,
            },
            _ => null,
        };
        if (defaults is null) return null;
        return found[name] = new Shader(name, defaults);
    }
}

public class Material : Object
{
    private readonly Dictionary<string, Color> colors = new();
    private readonly Dictionary<string, float> floats = new();
    private static Material defaultMaterial;

    public Material(Shader shader)
    {
        if (shader is null) throw new ArgumentNullException(nameof(shader));
        this.shader = shader;
        foreach (var property in shader.defaults)
        {
            if (property.Value is Color color) colors[property.Key] = color;
            else floats[property.Key] = (float)property.Value;
        }
    }

    public Material(Material source)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        shader = source.shader;
        name = source.name;
        colors = new Dictionary<string, Color>(source.colors);
        floats = new Dictionary<string, float>(source.floats);
    }

    public Shader shader { get; set; }

    public bool HasProperty(string name) => shader is not null && shader.defaults.ContainsKey(name);
    public void SetColor(string name, Color value) => colors[name] = value;
    public void SetFloat(string name, float value) => floats[name] = value;

    /// <summary>
    /// The shared material of primitives, on "HDRP/Lit".
    /// </summary>
    internal static Material Default()
    {
        if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "Default-Material" };
        return defaultMaterial;
    }
}
