// Stand-in for Unity's engine (Sprite, HideFlags, PrimitiveType), written for this
// project.
using System;

namespace UnityEngine;

public sealed class Sprite : Object { }

[Flags]
public enum HideFlags
{
    HideAndDontSave = 61,
}

public enum PrimitiveType
{
    Cube = 3,
}
