// Stand-in for Unity's engine (GameObject), written for this project: components, activation,
// Awake on activation, component searches and the cube primitive.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class GameObject : Object
{
    // The Transform is always first.
    internal readonly List<Component> components = new();
    private bool active = true;

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
    }

    public Transform transform { get; }
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted here, while Unity throws when the tag is not defined in the tag
    /// manager.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parentTransform is null || transform.parentTransform.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value) return;
        active = value;
        // Only Awake runs on activation here, while Unity also calls OnEnable, and OnDisable on
        // deactivation.
        if (value) WakeTree();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>
    /// Awake runs at once when the object is active in the hierarchy, otherwise when it first becomes so.
    /// </summary>
    public Component AddComponent(Type componentType)
    {
        if (destroyed) throw new InvalidOperationException("Cannot add a component to destroyed GameObject '" + name + "'.");
        if (componentType is null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            throw new ArgumentException("Cannot add component of type " + componentType + ".");
        if (componentType == typeof(Transform)) throw new InvalidOperationException("A GameObject always has exactly one Transform.");
        var component = (Component)Activator.CreateInstance(componentType, nonPublic: true);
        Attach(component);
        if (activeInHierarchy) Wake(component);
        return component;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

    public Component GetComponent(Type type)
    {
        foreach (var component in components)
            if (type.IsInstanceOfType(component)) return component;
        return null;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        var found = GetComponentsInChildren<T>(includeInactive);
        return found.Length > 0 ? found[0] : default;
    }

    /// <summary>
    /// Self first, then depth-first through the children.
    /// </summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(this, includeInactive, found);
        return found.ToArray();
    }

    public T GetComponentInParent<T>()
    {
        for (var current = transform; current is not null; current = current.parentTransform)
        {
            if (!current.gameObject.activeInHierarchy) continue;
            var found = current.gameObject.GetComponent(typeof(T));
            if (found is not null) return (T)(object)found;
        }
        return default;
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        if (type != PrimitiveType.Cube) throw new NotSupportedException("The stand-in only creates cubes, not " + type + ".");
        var cube = new GameObject("Cube");
        cube.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
        cube.AddComponent<MeshRenderer>().sharedMaterial = Material.Default();
        cube.AddComponent<BoxCollider>();
        return cube;
    }

    internal void Attach(Component component)
    {
        component.owner = this;
        components.Add(component);
    }

    /// <summary>
    /// Calls Awake on every component not yet woken, through the active part of this subtree.
    /// </summary>
    internal void WakeTree()
    {
        foreach (var component in components.ToArray())
            if (activeInHierarchy) Wake(component);
        foreach (var child in transform.children.ToArray())
            if (activeInHierarchy) child.gameObject.WakeTree();
    }

    private static void Wake(Component component)
    {
        if (component.awoken || !component) return;
        component.awoken = true;
        EngineLoop.Send(component, "Awake");
    }

    private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !gameObject.activeInHierarchy) return;
        foreach (var component in gameObject.components)
            if (component is T match) found.Add(match);
        foreach (var child in gameObject.transform.children)
            Collect(child.gameObject, includeInactive, found);
    }

    /// <summary>
    /// No OnDestroy or OnDisable message is sent to the components here, unlike Unity.
    /// </summary>
    internal override void DestroyNow()
    {
        if (destroyed) return;
        MarkDestroyed();
        transform.Detach();
        foreach (var child in transform.children.ToArray())
            child.gameObject.DestroyNow();
        foreach (var component in components)
            component.MarkDestroyed();
        components.Clear();
    }
}
