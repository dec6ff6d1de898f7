// Stand-in for Unity's engine (Bounds), written for this project: an axis-aligned box.
using System;

namespace UnityEngine;

[Serializable]
public struct Bounds
{
    private Vector3 centerValue;
    private Vector3 extentsValue;

    public Bounds(Vector3 center, Vector3 size)
    {
        centerValue = center;
        extentsValue = size * 0.5f;
    }

    public Vector3 center
    {
        get => centerValue;
        set => centerValue = value;
    }

    public Vector3 size
    {
        get => extentsValue * 2f;
        set => extentsValue = value * 0.5f;
    }

    public Vector3 min => centerValue - extentsValue;
}
