// Stand-in for Unity's engine (the player loop), written for this project: nothing runs frames
// here, so the host program calls Step, which advances Time, calls Update and runs delayed Destroys.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Stand-in only. There is one game per AssemblyLoadContext, so these statics belong to one peer.
/// </summary>
public static class EngineLoop
{
    public static string Label = "game";
    public static Action<string> Output = Console.WriteLine;

    /// <summary>
    /// Raised at the start of every Step, before Update; the networking stand-in delivers frames here.
    /// </summary>
    public static event Action BeforeUpdate;

    private static double clock;
    private static readonly List<(Object target, double due)> delayedDestroys = new();
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    public static void Print(string line) => Output("[" + Label + "] " + line);

    public static void Step(float deltaTime)
    {
        clock += deltaTime;
        Time.time = Time.unscaledTime = (float)clock;
        Time.unscaledDeltaTime = deltaTime;
        BeforeUpdate?.Invoke();
        foreach (var behaviour in Object.Live<Behaviour>())
        {
            // Checked at call time, so objects destroyed or deactivated earlier in this frame are skipped.
            if (!behaviour || !behaviour.enabled || behaviour.gameObject is null || !behaviour.gameObject.activeInHierarchy) continue;
            Send(behaviour, "Update");
        }
        RunDueDestroys();
    }

    internal static void DestroyLater(Object target, float delay) => delayedDestroys.Add((target, clock + delay));

    private static void RunDueDestroys()
    {
        var due = delayedDestroys.FindAll(entry => entry.due <= clock);
        delayedDestroys.RemoveAll(entry => entry.due <= clock);
        foreach (var entry in due) Object.DestroyImmediate(entry.target);
    }

    /// <summary>
    /// Calls the parameterless instance method of that name (any visibility, most derived first).
    /// Like Unity, an exception is printed and does not stop the caller.
    /// </summary>
    internal static void Send(Component target, string message)
    {
        var method = FindMessage(target.GetType(), message);
        if (method is null) return;
        try
        {
            method.Invoke(target, null);
        }
        catch (TargetInvocationException error)
        {
            Print("Exception in " + target.GetType().Name + "." + message + ": " + (error.InnerException ?? error));
        }
    }

    private static MethodInfo FindMessage(Type type, string message)
    {
        if (messages.TryGetValue((type, message), out var cached)) return cached;
        MethodInfo found = null;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var current = type; current is not null && found is null; current = current.BaseType)
            found = current.GetMethod(message, flags, null, Type.EmptyTypes, null);
        messages[(type, message)] = found;
        return found;
    }
}
