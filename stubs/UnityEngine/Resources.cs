// Stand-in for Unity's engine (Resources), written for this project: searches the live objects.
namespace UnityEngine;

public static class Resources
{
    /// <summary>
    /// Every live object of the type, including inactive components and ScriptableObjects.
    /// </summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
}
