// Stand-in for Unity's engine (Time), written for this project: values are set by EngineLoop.Step.
namespace UnityEngine;

public static class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
}
