// Stand-in for Unity's engine (physics: colliders, raycasts, layers), written for this project:
// there is no physics world, so raycasts hit nothing.
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    Ignore = 1,
}

public class Collider : Component
{
    private bool enabledState = true;

    public bool enabled
    {
        get => enabledState;
        set => enabledState = value;
    }

    /// <summary>
    /// World-space box; an empty box at the object for colliders without a shape.
    /// </summary>
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
}

public class BoxCollider : Collider
{
    public Vector3 size { get; set; } = Vector3.one;
    public Vector3 center { get; set; }

    /// <summary>
    /// Centre in world space; size scaled by lossyScale (rotation is not taken into account).
    /// </summary>
    public override Bounds bounds
    {
        get
        {
            var scaled = Vector3.Scale(size, transform.lossyScale);
            return new Bounds(transform.TransformPoint(center), new Vector3(Mathf.Abs(scaled.x), Mathf.Abs(scaled.y), Mathf.Abs(scaled.z)));
        }
    }
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
}

public static class Physics
{
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        return false;
    }
}

public struct LayerMask
{
    private static readonly Dictionary<string, int> layers = new()
    {
        ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5, ["Props"] = 6,
        ["Room"] = 8, ["InteractableObject"] = 9, ["Colliders"] = 11, ["PlaceableShipObjects"] = 26,
    };

    /// <summary>
    /// -1 for a name the game does not define.
    /// </summary>
    public static int NameToLayer(string layerName) => layerName is not null && layers.TryGetValue(layerName, out var layer) ? layer : -1;

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (var layerName in layerNames)
        {
            int layer = NameToLayer(layerName);
            if (layer >= 0) mask |= 1 << layer;
        }
        return mask;
    }
}
