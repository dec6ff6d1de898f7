// Stand-in for Unity's engine (audio), written for this project: clips keep their samples, and a
// playing source prints one line instead of making a sound.
using System;
using System.Globalization;

namespace UnityEngine;

public enum AudioRolloffMode
{
    Logarithmic = 0,
    Linear = 1,
}

public sealed class AudioClip : Object
{
    private float[] data = Array.Empty<float>();

    private AudioClip() { }

    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? samples / (float)frequency : 0f;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples < 0 || channels < 1 || frequency < 1) throw new ArgumentException("Invalid audio clip format.");
        return new AudioClip
        {
            name = name, samples = lengthSamples, channels = channels, frequency = frequency,
            data = new float[lengthSamples * channels],
        };
    }

    /// <summary>
    /// Copies interleaved samples in from offsetSamples on; what does not fit is left out.
    /// </summary>
    public bool SetData(float[] data, int offsetSamples)
    {
        if (data is null || offsetSamples < 0 || offsetSamples > samples) return false;
        int start = offsetSamples * channels;
        Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
        return true;
    }
}

public sealed class AudioSource : Behaviour
{
    public AudioClip clip { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public float dopplerLevel { get; set; } = 1f;
    public float volume { get; set; } = 1f;

    public void Play()
    {
        if (!clip) return;
        EngineLoop.Print("\u266a " + clip.name + " (" + clip.length.ToString("F2", CultureInfo.InvariantCulture) + " s) at " + transform.position);
    }
}
