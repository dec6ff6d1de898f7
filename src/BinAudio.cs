/*
 * Decodes two embedded sound resources into mono 24000 Hz AudioClips and plays one of them as a 3D
 * sound at a world position on a temporary object. Load must run before Play; until then Play
 * finds no clip and returns without sound.
 */
using System;
using System.IO;
using UnityEngine;

namespace LostAndFound {
    internal static class BinAudio {
        static AudioClip bright;
        static AudioClip muted;

        internal static void Load() {
            bright = LoadClip("ding");
            muted = LoadClip("wrong");
        }

        static AudioClip LoadClip(string name) {
            using Stream resource = typeof(Plugin).Assembly.GetManifestResourceStream("LostAndFound." + name + ".pcm");
            using var buffer = new MemoryStream();

            resource.CopyTo(buffer);

            float[] samples = BinSoundSamples.Decode(buffer.ToArray());
            // One channel with samples.Length frames, so each decoded float is one frame at 24000
            // Hz, and the clip is fully loaded rather than streamed.
            var clip = AudioClip.Create("Lost and Found " + name, samples.Length, 1, 24000, false);

            if (!clip.SetData(samples, 0)) {
                throw new InvalidOperationException("Could not initialize trash can audio.");
            }

            return clip;
        }

        internal static void Play(Vector3 position, bool empty) {
            AudioClip clip = empty ? muted : bright;

            // Unity's bool test on a clip is false when it is unset or destroyed, so calling Play
            // before Load does nothing.
            if (!clip) {
                return;
            }

            var gameObject = new GameObject("Lost and Found emptying sound") {
                transform = {
                    position = position
                }
            };
            var source = gameObject.AddComponent<AudioSource>();

            source.playOnAwake = false;
            source.spatialBlend = 1f;
            // With linear rolloff the sound is at full volume within 1 unit and fades to silence
            // at 10 units.
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f;
            source.maxDistance = 10f;
            source.dopplerLevel = 0f;
            source.volume = 1f;
            source.clip = clip;
            source.Play();
            // The temporary object destroys itself 0.1 s after the clip would finish.
            UnityEngine.Object.Destroy(gameObject, clip.length + 0.1f);
        }
    }
}
