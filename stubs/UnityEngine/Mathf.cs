// Stand-in for Unity's engine (Mathf), written for this project.
using System;

namespace UnityEngine;

public static class Mathf
{
    public const float PI = (float)Math.PI;
    internal const float Deg2Rad = PI / 180f;
    internal const float Rad2Deg = 180f / PI;

    /// <summary>
    /// Unity's comparison: a relative tolerance of 1e-6, or a tiny absolute one near zero.
    /// </summary>
    public static bool Approximately(float a, float b) =>
        Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);

    public static float MoveTowards(float current, float target, float maxDelta)
    {
        if (Math.Abs(target - current) <= maxDelta) return target;
        return current + Math.Sign(target - current) * maxDelta;
    }

    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Abs(float value) => Math.Abs(value);
    public static int Abs(int value) => Math.Abs(value);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Sqrt(float value) => (float)Math.Sqrt(value);
    public static float Sin(float radians) => (float)Math.Sin(radians);
    public static float Cos(float radians) => (float)Math.Cos(radians);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Round(float value) => (float)Math.Round(value);
    public static int RoundToInt(float value) => (int)Math.Round(value);
    public static int FloorToInt(float value) => (int)Math.Floor(value);
    public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
}
