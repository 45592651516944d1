// Stand-in of the Unity engine: audio sources and clips keep their settings and samples, and a source
// "plays" for its clip's length on the stand-in's clock. Nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public sealed class AudioClip : Object
    {
        int samples, channels = 1, frequency = 44100;
        public float length { get { return frequency == 0 ? 0f : (float)samples / frequency; } }

        internal static AudioClip Blank(string name) { return new AudioClip { name = name }; }

        /// <summary>Reads the length of a PCM WAV file; a clip of no samples when the bytes are not WAV.</summary>
        internal static AudioClip FromBytes(string name, byte[] bytes)
        {
            var clip = Blank(name);
            try
            {
                if (bytes.Length < 44 || System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF") return clip;
                clip.channels = Math.Max((short)1, BitConverter.ToInt16(bytes, 22));
                clip.frequency = BitConverter.ToInt32(bytes, 24);
                int bytesPerSample = Math.Max(1, BitConverter.ToInt16(bytes, 34) / 8);
                for (int pos = 12; pos + 8 <= bytes.Length; pos += 8 + BitConverter.ToInt32(bytes, pos + 4))
                    if (System.Text.Encoding.ASCII.GetString(bytes, pos, 4) == "data")
                    {
                        clip.samples = Math.Min(BitConverter.ToInt32(bytes, pos + 4), bytes.Length - pos - 8) / bytesPerSample / clip.channels;
                        break;
                    }
            }
            catch (Exception) { }
            return clip;
        }
    }

    public class AudioSource : Behaviour
    {
        float startedAt = -1f;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        /// <summary>True from Play until the clip's length has passed (for ever when it loops).</summary>
        public bool isPlaying { get { return startedAt >= 0 && clip != null && (loop || Time.time - startedAt < clip.length); } }
        public void Play() { startedAt = Time.time; }
        public void Stop() { startedAt = -1f; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
