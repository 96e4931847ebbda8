// Stand-in for the engine: audio sources, clips and the listener keep their play state and volume; nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        // Clips here are placeholders without samples.
        public float length { get; set; }
    }

    public class AudioSource : Behaviour
    {
        float startedAt;
        bool playing;
        // One-shots end on their own, each after its clip's length.
        readonly List<float> oneShotEnds = new List<float>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;

        // Playback position in seconds.
        public float time
        {
            get => playing && clip != null && clip.length > 0f ? (Time.time - startedAt) % clip.length : 0f;
            set => startedAt = Time.time - value;
        }

        public bool isPlaying
        {
            get
            {
                oneShotEnds.RemoveAll(end => end <= Time.time);
                if (oneShotEnds.Count > 0) return true;
                return playing && clip != null && (loop || Time.time - startedAt < clip.length);
            }
        }

        public void Play()
        {
            if (clip == null) return;
            playing = true;
            startedAt = Time.time;
        }

        public void Stop()
        {
            playing = false;
            oneShotEnds.Clear();
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null && clip.length > 0f) oneShotEnds.Add(Time.time + clip.length);
        }

        void Awake()
        {
            if (playOnAwake && clip != null) Play();
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}
