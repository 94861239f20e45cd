// Stand-in for the Unity engine's audio (UnityEngine.AudioClip, AudioSource, AudioType): a clip
// holds its samples; a source plays a clip against the engine clock (nothing reaches a speaker).
namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public class AudioClip : Object
    {
        internal float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int n = System.Math.Min(values.Length, data.Length - start);
            if (n <= 0) return false;
            System.Array.Copy(values, 0, data, start, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float spatialBlend;
        public float volume = 1f;
        public float pitch = 1f;
        float _startedAt = -1f;

        public void Play() => _startedAt = Time.time;

        float Elapsed => (Time.time - _startedAt) * pitch;

        /// <summary>Playing from Play until the clip has run out (for ever when looping).</summary>
        public bool isPlaying => _startedAt >= 0f && clip != null && !destroyed && (loop || Elapsed < clip.length);

        /// <summary>The last samples played on the channel, scaled by the volume.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            System.Array.Clear(samples, 0, samples.Length);
            if (!isPlaying || clip.data.Length == 0) return;
            int frame = (int)(Elapsed * clip.frequency);
            for (int i = 0; i < samples.Length; i++)
            {
                int f = frame - samples.Length + 1 + i;
                if (f < 0) continue;
                if (loop) f %= clip.samples;
                if (f >= clip.samples) continue;
                samples[i] = clip.data[f * clip.channels + channel % clip.channels] * volume;
            }
        }

        /// <summary>Plays the clip once from a throwaway object at the point.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = volume;
            src.Play();
            Destroy(go, clip.length);
        }
    }
}
