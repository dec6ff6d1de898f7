// Stand-in for Unity's engine (UnityEngine.Object), written for this project: a registry of live
// objects, Unity's "destroyed equals null" comparisons, Destroy and Instantiate.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Object
{
    private static int lastInstanceId;
    // Keyed by instance id, so lookups return objects in creation order.
    private static readonly SortedDictionary<int, Object> live = new();
    private readonly int instanceId;
    private string objectName = "";
    internal bool destroyed;

    public Object()
    {
        instanceId = ++lastInstanceId;
        live.Add(instanceId, this);
    }

    public string name
    {
        get => GetName();
        set => SetName(value);
    }

    public HideFlags hideFlags { get; set; }

    private protected virtual string GetName() => objectName;
    private protected virtual void SetName(string value) => objectName = value ?? "";

    public static implicit operator bool(Object exists) => exists is not null && !exists.destroyed;

    public static bool operator ==(Object x, Object y)
    {
        bool xNull = x is null || x.destroyed, yNull = y is null || y.destroyed;
        if (xNull || yNull) return xNull && yNull;
        return ReferenceEquals(x, y);
    }

    public static bool operator !=(Object x, Object y) => !(x == y);

    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => instanceId;
    public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

    /// <summary>
    /// Immediate when t is 0 or less; otherwise at the first EngineLoop.Step whose time reaches it.
    /// </summary>
    public static void Destroy(Object obj, float t = 0f)
    {
        if (!obj) return;
        if (t > 0f) EngineLoop.DestroyLater(obj, t);
        else obj.DestroyNow();
    }

    public static void DestroyImmediate(Object obj)
    {
        if (obj) obj.DestroyNow();
    }

    public static void DontDestroyOnLoad(Object target) { }

    public static T Instantiate<T>(T original) where T : Object => Cloning.Instantiate(original, null, null, false);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
        Cloning.Instantiate(original, (position, rotation), parent, true);

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

    /// <summary>
    /// Components (and GameObjects) count only on objects active in the hierarchy; other objects
    /// such as ScriptableObjects always count.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : Object => Live<T>().Where(found => found switch
    {
        Component component => component.gameObject is not null && component.gameObject.activeInHierarchy,
        GameObject gameObject => gameObject.activeInHierarchy,
        _ => true,
    }).ToArray();

    /// <summary>
    /// A snapshot of the live (not destroyed) objects of a type, in creation order.
    /// </summary>
    internal static List<T> Live<T>() => live.Values.OfType<T>().ToList();

    internal virtual void DestroyNow() => MarkDestroyed();

    internal void MarkDestroyed()
    {
        destroyed = true;
        live.Remove(instanceId);
    }
}
