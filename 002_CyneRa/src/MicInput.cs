using UnityEngine;

/// <summary>
/// The microphone's loudness for the voice-driven effects. The microphone is a device that is not
/// rebuilt here: the stand-in hears nothing, so MicLoudness stays 0.
/// </summary>
public class MicInput : MonoBehaviour
{
    public float MicLoudness;
}
