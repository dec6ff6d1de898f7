// Stand-in for Unity's engine (MeshFilter, Renderer, MeshRenderer), written for this project:
// they only hold their mesh and material; nothing is drawn.
using System;

namespace UnityEngine;

public sealed class MeshFilter : Component
{
    [NonSerialized] private Mesh ownMesh;

    public Mesh sharedMesh { get; set; }

    /// <summary>
    /// Like Unity, the first read copies the shared mesh so this filter owns its mesh.
    /// </summary>
    public Mesh mesh
    {
        get
        {
            if (!sharedMesh) return null;
            if (!ReferenceEquals(ownMesh, sharedMesh)) sharedMesh = ownMesh = sharedMesh.Copy(sharedMesh.name + " Instance");
            return ownMesh;
        }
        set => sharedMesh = ownMesh = value;
    }
}

public class Renderer : Component
{
    [NonSerialized] private Material ownMaterial;
    private bool enabledState = true;

    public bool enabled
    {
        get => enabledState;
        set => enabledState = value;
    }

    public Material sharedMaterial { get; set; }

    /// <summary>
    /// Like Unity, the first read copies the shared material so this renderer owns its material.
    /// </summary>
    public Material material
    {
        get
        {
            if (!sharedMaterial) return null;
            if (!ReferenceEquals(ownMaterial, sharedMaterial))
                sharedMaterial = ownMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
            return ownMaterial;
        }
        set => sharedMaterial = ownMaterial = value;
    }
}

public class MeshRenderer : Renderer { }
