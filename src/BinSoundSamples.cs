/*
 * Turns raw sound bytes into samples for the bin sound, which is played only when at least one
 * item came back.
 */
using System;

namespace LostAndFound
{
    internal static class BinSoundSamples
    {
        internal static bool ShouldPlay(int returnedCount) { return returnedCount > 0; }

        internal static float[] Decode(byte[] pcm)
        {
            // Samples are 16-bit little-endian, so an odd byte count is rejected.
            if (pcm == null || pcm.Length == 0 || pcm.Length % 2 != 0)
                throw new ArgumentException("Expected nonempty 16-bit PCM audio.");
            var result = new float[pcm.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                short value = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
                // Scaling by 32768 keeps samples within -1 to just under 1, and the bytes 0x00,
                // 0x80 give -1.
                result[i] = value / 32768f;
            }
            return result;
        }
    }
}
