/*
 * Small pure helpers for the bin: a blink test for the contents light, a 16-bit PCM decoder, and a
 * gate that blocks emptying while the ship is landing or leaving.
 */
using System;

namespace LostAndFound {
internal static class ContentsIndicator {
    internal static bool IsLit(bool hasContents, double seconds) {
        return hasContents && !double.IsNaN(seconds) && !double.IsInfinity(seconds) &&
            seconds >= 0 && seconds % 1.0 < .5;
    }
}

internal static class BinSoundSamples {
    internal static bool ShouldPlay(int returnedCount) { return returnedCount > 0; }
    internal static float[] Decode(byte[] pcm) {
        if (pcm == null || pcm.Length == 0 || pcm.Length % 2 != 0)
            throw new ArgumentException("Expected nonempty 16-bit PCM audio.");
        float[] samples = new float[pcm.Length / 2];
        for (int index = 0; index < samples.Length; index++)
            samples[index] = (short)(pcm[index * 2] | (pcm[index * 2 + 1] << 8)) / 32768f;
        return samples;
    }
}

internal sealed class ShipMotionGate {
    bool landing;
    bool departing;

    internal void BeginLanding() { landing = true; departing = false; }
    internal void BeginTakeoff() { departing = true; landing = false; }

    internal bool CanEmpty(bool inOrbit, bool landed, bool leaving, bool travelling) {
        if (leaving || travelling) return false;
        // The landing flag blocks emptying until the ship is seen out of orbit and landed. The
        // departing flag blocks it until the ship is seen in orbit and not landed.
        if (landing) {
            if (!inOrbit && landed) landing = false;
            else return false;
        }
        if (departing) {
            if (inOrbit && !landed) departing = false;
            else return false;
        }
        return inOrbit || landed;
    }

    internal void Reset() { landing = departing = false; }
}
}
