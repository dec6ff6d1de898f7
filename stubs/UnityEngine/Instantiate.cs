// Stand-in for Unity's engine (Object.Instantiate), written for this project: clones GameObject
// hierarchies with their components, remapping references inside the hierarchy, and copies meshes,
// materials and ScriptableObjects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

internal static class Cloning
{
    private static readonly Dictionary<Type, FieldInfo[]> fieldsByType = new();

    internal static T Instantiate<T>(T original, (Vector3 position, Quaternion rotation)? placement, Transform parent, bool worldPositionStays)
        where T : Object
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        switch (original)
        {
            case GameObject gameObject:
                return (T)(Object)CloneRoot(gameObject, placement, parent, worldPositionStays, out _);
            case Component component:
                CloneRoot(component.gameObject, placement, parent, worldPositionStays, out var map);
                return (T)map[component];
            case Mesh mesh:
                return (T)(Object)mesh.Copy(mesh.name + "(Clone)");
            case Material material:
                return (T)(Object)new Material(material) { name = material.name + "(Clone)" };
            case ScriptableObject asset:
                var copy = (ScriptableObject)Activator.CreateInstance(asset.GetType(), nonPublic: true);
                // Every instance field below ScriptableObject is copied except [NonSerialized]
                // ones, private fields without [SerializeField] included. Unity copies only
                // serialized fields: public ones or those marked [SerializeField].
                CopyFields(asset, copy, typeof(ScriptableObject), new Dictionary<object, Object>());
                copy.name = asset.name + "(Clone)";
                return (T)(Object)copy;
            default:
                // Any other Object type, such as a Sprite, throws here, whereas Unity clones it
                // too.
                throw new NotSupportedException("The stand-in cannot instantiate " + original.GetType().Name + ".");
        }
    }

    private static GameObject CloneRoot(GameObject original, (Vector3 position, Quaternion rotation)? placement, Transform parent,
        bool worldPositionStays, out Dictionary<object, Object> map)
    {
        map = new Dictionary<object, Object>(ReferenceEqualityComparer.Instance);
        var pairs = new List<(Component source, Component copy)>();
        var root = CloneTree(original, map, pairs);
        root.name = original.name + "(Clone)";
        foreach (var (source, copy) in pairs)
            CopyFields(source, copy, typeof(Component), map);
        if (placement is { } pose)
        {
            root.transform.position = pose.position;
            root.transform.rotation = pose.rotation;
        }
        else if (parent is null && original.transform.parentTransform is not null)
        {
            // At the scene root the clone keeps the original's world pose.
            root.transform.position = original.transform.position;
            root.transform.rotation = original.transform.rotation;
            root.transform.localScale = original.transform.lossyScale;
        }
        if (parent is not null) root.transform.Link(parent, worldPositionStays);
        root.WakeTree();
        return root;
    }

    private static GameObject CloneTree(GameObject source, Dictionary<object, Object> map, List<(Component, Component)> pairs)
    {
        var copy = new GameObject(source.name) { tag = source.tag, layer = source.layer, hideFlags = source.hideFlags };
        if (!source.activeSelf) copy.SetActive(false);
        copy.transform.CopyLocal(source.transform);
        map[source] = copy;
        map[source.transform] = copy.transform;
        foreach (var component in source.components)
        {
            if (component is Transform) continue;
            var clone = (Component)Activator.CreateInstance(component.GetType(), nonPublic: true);
            copy.Attach(clone);
            map[component] = clone;
            pairs.Add((component, clone));
        }
        foreach (var child in source.transform.children)
            CloneTree(child.gameObject, map, pairs).transform.Link(copy.transform, false);
        return copy;
    }

    /// <summary>
    /// Copies every instance field declared below the stop type, except [NonSerialized] ones.
    /// </summary>
    private static void CopyFields(object source, object copy, Type stop, Dictionary<object, Object> map)
    {
        // This copies private fields that lack [SerializeField], as well as auto-property backing
        // fields. Unity's Instantiate leaves those at the values the constructor gives.
        foreach (var field in Fields(source.GetType(), stop))
            field.SetValue(copy, Remap(field.GetValue(source), map));
    }

    private static FieldInfo[] Fields(Type type, Type stop)
    {
        if (fieldsByType.TryGetValue(type, out var cached)) return cached;
        var fields = new List<FieldInfo>();
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var current = type; current is not null && current != stop; current = current.BaseType)
            foreach (var field in current.GetFields(flags))
                if (!field.IsDefined(typeof(NonSerializedAttribute), false)) fields.Add(field);
        return fieldsByType[type] = fields.ToArray();
    }

    /// <summary>
    /// Objects inside the cloned hierarchy become their copies; lists and arrays are copied with
    /// their elements remapped; anything else is kept as it is.
    /// </summary>
    private static object Remap(object value, Dictionary<object, Object> map)
    {
        switch (value)
        {
            case null:
                return null;
            case Object unityObject:
                return map.TryGetValue(unityObject, out var copy) ? copy : unityObject;
            case Array array when array.Rank == 1:
                var newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int index = 0; index < array.Length; index++)
                    newArray.SetValue(Remap(array.GetValue(index), map), index);
                return newArray;
            case Array array:
                return array.Clone();
            case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                var newList = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) newList.Add(Remap(item, map));
                return newList;
            default:
                // Other reference values, such as an instance of a [Serializable] class, stay
                // shared between the original and the clone here. Unity gives the clone its own
                // copy of such an instance.
                return value;
        }
    }
}
