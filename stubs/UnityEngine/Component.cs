// Stand-in for Unity's engine (Component, Behaviour, MonoBehaviour, ScriptableObject), written for
// this project.
using System;

namespace UnityEngine;

public class Component : Object
{
    internal GameObject owner;
    internal bool awoken;

    public GameObject gameObject => owner;
    public Transform transform => owner?.transform;

    private protected override string GetName() => owner is null ? base.GetName() : owner.name;

    private protected override void SetName(string value)
    {
        if (owner is null) base.SetName(value);
        else owner.name = value;
    }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

    internal override void DestroyNow()
    {
        owner?.components.Remove(this);
        MarkDestroyed();
    }
}

public class Behaviour : Component
{
    // A field of Behaviour, so Instantiate copies it.
    private bool enabledState = true;

    public bool enabled
    {
        get => enabledState;
        // Setting it calls no OnEnable or OnDisable here, unlike Unity.
        set => enabledState = value;
    }
}

public class MonoBehaviour : Behaviour
{
    /// <summary>
    /// Does nothing here, while Unity stops every coroutine running on this behaviour.
    /// </summary>
    public void StopAllCoroutines() { }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), nonPublic: true);
}
