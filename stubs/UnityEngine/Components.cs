/*
 * Stand-in for the Unity engine's physics, light and audio components, which only hold their
 * values here, and AudioClip, which keeps its samples. There is no sound device: Play does
 * nothing. Written for this project's plug-in; it is not Unity's code.
 */
using System;

namespace UnityEngine
{
    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class Light : Behaviour
    {
    }

    public sealed class AudioClip : Object
    {
        private float[] samples;

        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>
        /// Seconds, from the sample frames and the frequency.
        /// </summary>
        public float length => frequency == 0 ? 0f : (float)(samples.Length / channels) / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        }

        /// <summary>
        /// Copies interleaved samples in from the given sample frame; false when they do not fit.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start + data.Length > samples.Length)
            {
                return false;
            }
            Array.Copy(data, 0, samples, start, data.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public AudioClip clip { get; set; }

        public void Play()
        {
        }
    }
}
