// Stand-in of the DarkTonic Master Audio plugin. No sound is heard: each sound group played is recorded (what,
// at what volume and pitch, when), lasts until it is stopped when its group name ends in "Loop" or belongs to
// LoopingGroups, and otherwise for SoundLength seconds, then fires its SoundFinished event. A bus holds the
// groups that GroupBus puts on it, else the groups named after it (IsOnBus); playlists only remember which one
// plays.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DarkTonic.MasterAudio
{
    /// <summary>One sound that was asked for.</summary>
    public class PlayedSound
    {
        public string group, variationName, customSound;
        public float volume, delay, startTime;
        public float? pitch;
    }

    public delegate void SoundFinishedEventHandler();

    /// <summary>The playing voice of a sound group.</summary>
    public class SoundGroupVariation
    {
        public readonly PlayedSound sound;
        public float VolumePercentage { get; private set; }
        public bool IsPlaying { get; internal set; }
        internal float endTime;
        public event SoundFinishedEventHandler SoundFinished;

        internal SoundGroupVariation(PlayedSound sound) { this.sound = sound; VolumePercentage = sound.volume; IsPlaying = true; }

        public void AdjustVolume(float volumePercentage) { VolumePercentage = volumePercentage; }
        public void FadeOutNowAndStop(float fadeTime) { endTime = Math.Min(endTime, Time.time + Math.Max(0f, fadeTime)); }
        public void Stop() { Finish(); }

        internal void Finish()
        {
            if (!IsPlaying) return;
            IsPlaying = false;
            MasterAudio.playing.Remove(this);
            SoundFinished?.Invoke();
        }
    }

    public class PlaySoundResult
    {
        public bool SoundPlayed;
        public SoundGroupVariation ActingVariation;
    }

    public class MasterAudio : MonoBehaviour
    {
        public class PlaySoundResult : DarkTonic.MasterAudio.PlaySoundResult { }

        static MasterAudio instance;
        static MasterAudioClock clock;
        internal static readonly List<SoundGroupVariation> playing = new List<SoundGroupVariation>();

        /// <summary>Every sound asked for, oldest first.</summary>
        public static readonly List<PlayedSound> History = new List<PlayedSound>();
        /// <summary>Length in seconds of a sound that does not loop.</summary>
        public static float SoundLength = 1f;
        public static readonly HashSet<string> LoopingGroups = new HashSet<string>();
        /// <summary>Sound group name to bus name.</summary>
        public static readonly Dictionary<string, string> GroupBus = new Dictionary<string, string>();
        public static readonly Dictionary<string, float> GroupVolumes = new Dictionary<string, float>();
        public static float MasterVolumeLevel { get; set; } = 1f;
        public static string CurrentPlaylist { get; private set; }

        public static MasterAudio Instance { get { return instance; } }

        void Awake() { if (instance == null) instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        internal static void Tick()
        {
            foreach (var v in playing.ToArray())
                if (Time.time >= v.endTime) v.Finish();
        }

        static void EnsureClock()
        {
            if (clock != null) return;
            playing.Clear();
            var go = new GameObject("[MasterAudio clock]");
            DontDestroyOnLoad(go);
            clock = go.AddComponent<MasterAudioClock>();
        }

        static bool Loops(string group) { return group.EndsWith("Loop") || LoopingGroups.Contains(group); }

        public static bool PlaySoundAndForget(string sType, float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f,
            string variationName = null, string customSound = null)
        {
            return PlaySound(sType, volumePercentage, pitch, delaySoundTime, variationName, customSound).SoundPlayed;
        }

        public static PlaySoundResult PlaySound(string sType, float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f,
            string variationName = null, string customSound = null)
        {
            var result = new PlaySoundResult();
            if (string.IsNullOrEmpty(sType)) return result;
            EnsureClock();
            var sound = new PlayedSound { group = sType, volume = volumePercentage, pitch = pitch, delay = delaySoundTime, variationName = variationName, customSound = customSound, startTime = Time.time };
            History.Add(sound);
            var variation = new SoundGroupVariation(sound) { endTime = Loops(sType) ? float.MaxValue : Time.time + delaySoundTime + SoundLength };
            playing.Add(variation);
            result.SoundPlayed = true;
            result.ActingVariation = variation;
            return result;
        }

        public static bool IsSoundGroupPlaying(string sType) { return playing.Any(v => v.sound.group == sType); }

        public static void StopAllOfSound(string sType)
        {
            foreach (var v in playing.Where(v => v.sound.group == sType).ToArray()) v.Finish();
        }

        /// <summary>The bus of a group: the one set in GroupBus, else by the game's naming, where a bus "XBus"
        /// carries the groups whose names begin with "X" (QuizBus: QuizIntro, QuizEnd...).</summary>
        public static bool IsOnBus(string group, string busName)
        {
            string bus;
            if (GroupBus.TryGetValue(group, out bus)) return bus == busName;
            string prefix = busName.EndsWith("Bus") ? busName.Substring(0, busName.Length - 3) : busName;
            return prefix.Length > 0 && group.StartsWith(prefix, StringComparison.Ordinal);
        }

        public static void StopBus(string busName)
        {
            foreach (var v in playing.Where(v => IsOnBus(v.sound.group, busName)).ToArray()) v.Finish();
        }

        public static void SetGroupVolume(string sType, float volumeLevel) { GroupVolumes[sType] = volumeLevel; }

        public static void StartPlaylist(string playlistName) { CurrentPlaylist = playlistName; }
        public static void StopPlaylist() { CurrentPlaylist = null; }
    }

    /// <summary>Ends the sounds whose time is over, once a frame.</summary>
    public class MasterAudioClock : MonoBehaviour
    {
        void Update() { MasterAudio.Tick(); }
    }

    /// <summary>Sounds that the game fires from code: each trigger plays the sound group set for it, if any.</summary>
    public class EventSounds : MonoBehaviour
    {
        public string codeTriggeredEvent1Sound;
        public string codeTriggeredEvent2Sound;

        public void ActivateCodeTriggeredEvent1() { if (!string.IsNullOrEmpty(codeTriggeredEvent1Sound)) MasterAudio.PlaySoundAndForget(codeTriggeredEvent1Sound); }
        public void ActivateCodeTriggeredEvent2() { if (!string.IsNullOrEmpty(codeTriggeredEvent2Sound)) MasterAudio.PlaySoundAndForget(codeTriggeredEvent2Sound); }
    }

    /// <summary>A sound group that plays, looping, while this component is enabled.</summary>
    public class AmbientSound : MonoBehaviour
    {
        public string AmbientSoundGroup;
        SoundGroupVariation variation;

        void OnEnable()
        {
            if (string.IsNullOrEmpty(AmbientSoundGroup)) return;
            MasterAudio.LoopingGroups.Add(AmbientSoundGroup);
            variation = MasterAudio.PlaySound(AmbientSoundGroup).ActingVariation;
        }

        void OnDisable()
        {
            if (variation != null) variation.Stop();
            variation = null;
        }
    }
}
