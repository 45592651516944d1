// Stand-ins of the RenderHeads AVPro Video player and AVPro Movie Capture (video decoding and screen capture are
// devices that are not rebuilt). MediaPlayer opens a file when it exists and raises its events on the frame loop
// (ReadyToPlay, FirstFrameReady, Started; Error when the file is missing); its clock runs while playing, to
// DurationMs when one is set. CaptureBase records while capturing and, on a saving stop, writes an empty
// placeholder file under the persistent data path, whose path is LastFilePath.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RenderHeads.Media.AVProVideo
{
    /// <summary>
    /// The player only imitates bookkeeping. An open queues its events in due, and the next Update
    /// raises them in order, so Control and Info are non-null at once while CanPlay stays false
    /// until that frame. Closing is raised immediately inside CloseVideo. FinishedPlaying is raised
    /// from Update when the clock reaches DurationMs without looping.
    /// </summary>
    public enum ErrorCode { None = 0, LoadFailed = 100, DecodeFailed = 200 }

    public class MediaPlayerEvent
    {
        public enum EventType { MetaDataReady, ReadyToPlay, Started, FirstFrameReady, FinishedPlaying, Closing, Error, SubtitleChange, Stalled, Unstalled }
        readonly List<Action<MediaPlayer, EventType, ErrorCode>> listeners = new List<Action<MediaPlayer, EventType, ErrorCode>>();
        public void AddListener(Action<MediaPlayer, EventType, ErrorCode> call) { listeners.Add(call); }
        public void RemoveListener(Action<MediaPlayer, EventType, ErrorCode> call) { listeners.Remove(call); }
        public void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke(MediaPlayer mp, EventType et, ErrorCode code) { foreach (var l in listeners.ToArray()) l(mp, et, code); }
    }

    public interface IMediaInfo { float GetDurationMs(); }

    public interface IMediaControl
    {
        bool CanPlay();
        bool IsPlaying();
        bool IsFinished();
        bool IsPaused();
        void Play();
        void Pause();
        void Stop();
        void Rewind();
        void Seek(float timeMs);
        float GetCurrentTimeMs();
        void MuteAudio(bool mute);
        bool IsMuted();
    }

    public class MediaPlayer : MonoBehaviour, IMediaInfo, IMediaControl
    {
        public enum FileLocation { AbsolutePathOrURL, RelativeToProjectFolder, RelativeToStreamingAssetsFolder, RelativeToDataFolder, RelativeToPersistentDataFolder }

        public bool m_Muted;
        public bool m_Loop;
        public string m_VideoPath;
        public FileLocation m_VideoLocation;
        /// <summary>The length of the opened video; 0 when unknown (then it plays until stopped).</summary>
        public float DurationMs;
        readonly MediaPlayerEvent events = new MediaPlayerEvent();
        readonly Queue<MediaPlayerEvent.EventType> due = new Queue<MediaPlayerEvent.EventType>();
        bool opened, playing, finished, paused;
        float timeMs;

        public MediaPlayerEvent Events { get { return events; } }
        public IMediaControl Control { get { return opened ? this : null; } }
        public IMediaInfo Info { get { return opened ? this : null; } }

        public static string GetPath(FileLocation location, string path)
        {
            switch (location)
            {
                case FileLocation.RelativeToStreamingAssetsFolder: return Path.Combine(Application.streamingAssetsPath, path);
                case FileLocation.RelativeToDataFolder: return Path.Combine(Application.dataPath, path);
                case FileLocation.RelativeToPersistentDataFolder: return Path.Combine(Application.persistentDataPath, path);
                case FileLocation.RelativeToProjectFolder: return Path.Combine(Application.dataRoot, path);
                default: return path;
            }
        }

        public bool OpenVideoFromFile(FileLocation location, string path, bool autoPlay = true)
        {
            CloseVideo();
            m_VideoLocation = location; m_VideoPath = path;
            string full = GetPath(location, path);
            bool remote = full != null && (full.StartsWith("http://") || full.StartsWith("https://"));
            if (string.IsNullOrEmpty(full) || (!remote && !File.Exists(full))) { due.Enqueue(MediaPlayerEvent.EventType.Error); return false; }
            opened = true; timeMs = 0; finished = false;
            due.Enqueue(MediaPlayerEvent.EventType.MetaDataReady);
            due.Enqueue(MediaPlayerEvent.EventType.ReadyToPlay);
            due.Enqueue(MediaPlayerEvent.EventType.FirstFrameReady);
            if (autoPlay) { playing = true; due.Enqueue(MediaPlayerEvent.EventType.Started); }
            return true;
        }

        public void CloseVideo()
        {
            if (!opened) return;
            opened = playing = false;
            events.Invoke(this, MediaPlayerEvent.EventType.Closing, ErrorCode.None);
        }

        void Update()
        {
            while (due.Count > 0)
            {
                var e = due.Dequeue();
                events.Invoke(this, e, e == MediaPlayerEvent.EventType.Error ? ErrorCode.LoadFailed : ErrorCode.None);
            }
            if (!playing) return;
            timeMs += Time.deltaTime * 1000f;
            if (DurationMs > 0 && timeMs >= DurationMs)
            {
                if (m_Loop) timeMs -= DurationMs;
                else { timeMs = DurationMs; playing = false; finished = true; events.Invoke(this, MediaPlayerEvent.EventType.FinishedPlaying, ErrorCode.None); }
            }
        }

        public float GetDurationMs() { return DurationMs; }
        /// <summary>True once the opened video's ReadyToPlay has been raised.</summary>
        public bool CanPlay() { return opened && !due.Contains(MediaPlayerEvent.EventType.ReadyToPlay); }
        public bool IsPlaying() { return opened && playing; }
        public bool IsFinished() { return finished; }
        public bool IsPaused() { return paused; }
        public void Play() { if (opened) { playing = true; paused = false; finished = false; due.Enqueue(MediaPlayerEvent.EventType.Started); } }
        public void Pause() { playing = false; paused = true; }
        public void Stop() { playing = false; }
        public void Rewind() { timeMs = 0; finished = false; }
        public void Seek(float ms) { timeMs = DurationMs > 0 ? Mathf.Clamp(ms, 0, DurationMs) : Math.Max(0, ms); }
        public float GetCurrentTimeMs() { return timeMs; }
        public void MuteAudio(bool mute) { m_Muted = mute; }
        public bool IsMuted() { return m_Muted; }
    }
}

namespace RenderHeads.Media.AVProMovieCapture
{
    public class CaptureBase : MonoBehaviour
    {
        public int _codecIndex = -1;
        public bool _useMediaFoundationH264;
        public string _outputFolderPath = "Captures";
        public string _filenamePrefix = "MovieCapture";
        public string _filenameExtension = "mp4";
        bool capturing;
        float startTime;

        public string LastFilePath { get; private set; }
        public float CaptureSeconds { get; private set; }

        public bool StartCapture()
        {
            if (capturing) return false;
            capturing = true;
            startTime = Time.time;
            return true;
        }

        public bool IsCapturing() { return capturing; }

        public void StopCapture(bool skipPendingFrames = false, bool save = true)
        {
            if (!capturing) return;
            capturing = false;
            CaptureSeconds = Time.time - startTime;
            if (!save) return;
            string folder = Path.Combine(Application.persistentDataPath, _outputFolderPath);
            Directory.CreateDirectory(folder);
            LastFilePath = Path.Combine(folder, _filenamePrefix + "-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "." + _filenameExtension);
            // The file is left with zero bytes, whereas the real AVPro Movie Capture encodes the
            // captured frames into a video there.
            File.WriteAllBytes(LastFilePath, new byte[0]);
        }

    }
}
