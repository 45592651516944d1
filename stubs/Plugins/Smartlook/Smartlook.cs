// Stand-in of the Smartlook analytics SDK (an analytics service that is not rebuilt): events are only recorded.
using System.Collections.Generic;

namespace SmartlookUnity
{
    public static class Smartlook
    {
        public static readonly List<string> TrackedEvents = new List<string>();
        public static bool IsRecording { get; private set; }

        public static void StartRecording() { IsRecording = true; }
        public static void TrackCustomEvent(string eventName) { TrackedEvents.Add(eventName); }
    }
}
