// Stand-in for Unity's engine (MeshFilter, Renderer, MeshRenderer), written for this project:
// they only hold their mesh and material; nothing is drawn.
namespace UnityEngine;

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    private bool enabledState = true;

    public bool enabled
    {
        get => enabledState;
        set => enabledState = value;
    }

    public Material sharedMaterial { get; set; }
}

public class MeshRenderer : Renderer { }
