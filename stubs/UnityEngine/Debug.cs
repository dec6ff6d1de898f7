// Stand-in for Unity's engine (Debug logging), written for this project: lines go to EngineLoop.Print.
namespace UnityEngine;

public static class Debug
{
    public static void Log(object message) => EngineLoop.Print(Text(message));
    public static void LogError(object message) => EngineLoop.Print("Error: " + Text(message));

    private static string Text(object message) => message?.ToString() ?? "Null";
}
