// Stand-in for Unity's engine (Light), written for this project: holds the settings; nothing is lit.
namespace UnityEngine;

public enum LightType
{
    Point = 2,
}

public enum LightShadows
{
    None = 0,
}

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float range { get; set; } = 10f;
    public float intensity { get; set; } = 1f;
    public LightShadows shadows { get; set; } = LightShadows.None;
}
