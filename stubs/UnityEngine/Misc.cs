// Stand-in for Unity's engine (Sprite, HideFlags, PrimitiveType, SerializeField), written for this
// project.
using System;

namespace UnityEngine;

public sealed class Sprite : Object { }

[Flags]
public enum HideFlags
{
    None = 0,
    HideInHierarchy = 1,
    HideInInspector = 2,
    DontSaveInEditor = 4,
    NotEditable = 8,
    DontSaveInBuild = 16,
    DontUnloadUnusedAsset = 32,
    DontSave = 52,
    HideAndDontSave = 61,
}

public enum PrimitiveType
{
    Sphere = 0,
    Capsule = 1,
    Cylinder = 2,
    Cube = 3,
    Plane = 4,
    Quad = 5,
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }
