// Stand-in for Unity's engine (Transform), written for this project: a parent/child tree holding
// local position, rotation and scale, from which world values are computed.
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Each object keeps its local position, rotation and scale plus a parent link. World position,
/// rotation and lossyScale are recomputed on every read by walking up the parent chain, and the
/// world setters convert back to local values through the parent. Link changes the parent without
/// running Awake, refusing destroyed parents and cycles; SetParent then wakes the tree.
/// </summary>
public class Transform : Component
{
    internal Transform parentTransform;
    internal readonly List<Transform> children = new();
    private Vector3 localPositionValue;
    private Quaternion localRotationValue = Quaternion.identity;
    private Vector3 localScaleValue = Vector3.one;

    internal Transform()
    {
        awoken = true;
    }

    public Transform parent
    {
        get => parentTransform;
        set => SetParent(value, true);
    }

    public Vector3 localPosition
    {
        get => localPositionValue;
        set => localPositionValue = value;
    }

    public Quaternion localRotation
    {
        get => localRotationValue;
        set => localRotationValue = value;
    }

    public Vector3 localScale
    {
        get => localScaleValue;
        set => localScaleValue = value;
    }

    public Vector3 position
    {
        get => parentTransform is null ? localPositionValue : parentTransform.TransformPoint(localPositionValue);
        set => localPositionValue = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentTransform is null ? localRotationValue : parentTransform.rotation * localRotationValue;
        set => localRotationValue = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 eulerAngles
    {
        get => rotation.eulerAngles;
        set => rotation = Quaternion.Euler(value);
    }

    public Vector3 localEulerAngles
    {
        get => localRotationValue.eulerAngles;
        set => localRotationValue = Quaternion.Euler(value);
    }

    /// <summary>
    /// Like Unity, only approximate under rotated non-uniform scale.
    /// </summary>
    public Vector3 lossyScale => parentTransform is null ? localScaleValue : Vector3.Scale(parentTransform.lossyScale, localScaleValue);

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (!Link(parent, worldPositionStays)) return;
        // Moving under an active parent may activate the object; pending Awakes run then.
        gameObject.WakeTree();
    }

    /// <summary>
    /// A direct child by name; a path such as "a/b" descends one level per part.
    /// </summary>
    public Transform Find(string name)
    {
        var current = this;
        foreach (var part in name.Split('/'))
        {
            current = current.children.Find(child => child.name == part);
            if (current is null) return null;
        }
        return current;
    }

    public Vector3 TransformPoint(Vector3 position)
    {
        var inParent = localPositionValue + localRotationValue * Vector3.Scale(localScaleValue, position);
        return parentTransform is null ? inParent : parentTransform.TransformPoint(inParent);
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        var inParent = parentTransform is null ? position : parentTransform.InverseTransformPoint(position);
        var unscaled = Quaternion.Inverse(localRotationValue) * (inParent - localPositionValue);
        return Divide(unscaled, localScaleValue);
    }

    /// <summary>
    /// Changes the parent without running Awake; false when the parent is refused.
    /// </summary>
    internal bool Link(Transform parent, bool worldPositionStays)
    {
        if (parent is not null && parent.destroyed) return false;
        if (ReferenceEquals(parent, parentTransform)) return true;
        for (var ancestor = parent; ancestor is not null; ancestor = ancestor.parentTransform)
            if (ReferenceEquals(ancestor, this))
            {
                Debug.LogError("Cannot parent '" + name + "' to itself or one of its children.");
                return false;
            }
        var worldPosition = position;
        var worldRotation = rotation;
        var worldScale = lossyScale;
        Detach();
        parentTransform = parent;
        parent?.children.Add(this);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
            localScaleValue = parent is null ? worldScale : Divide(worldScale, parent.lossyScale);
        }
        return true;
    }

    internal void Detach()
    {
        parentTransform?.children.Remove(this);
        parentTransform = null;
    }

    internal void CopyLocal(Transform source)
    {
        localPositionValue = source.localPositionValue;
        localRotationValue = source.localRotationValue;
        localScaleValue = source.localScaleValue;
    }

    internal override void DestroyNow() => Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead.");

    private static Vector3 Divide(Vector3 value, Vector3 scale) => new Vector3(
        scale.x == 0f ? 0f : value.x / scale.x,
        scale.y == 0f ? 0f : value.y / scale.y,
        scale.z == 0f ? 0f : value.z / scale.z);
}
