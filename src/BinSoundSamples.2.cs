/*
 * Decides whether a return sound should play, and decodes little-endian 16-bit PCM bytes into
 * float samples from -1 to just under 1.
 */
using System;

namespace LostAndFound
{
    internal static class BinSoundSamples
    {
        internal static bool ShouldPlay(int returnedCount) => returnedCount > 0;

        internal static float[] Decode(byte[] pcm)
        {
            if (pcm == null || pcm.Length == 0 || pcm.Length % 2 != 0)
                throw new ArgumentException("Expected nonempty 16-bit PCM audio.");
            var samples = new float[pcm.Length / 2];
            for (var i = 0; i < samples.Length; i++)
                samples[i] = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8)) / 32768f;
            return samples;
        }
    }
}
