using System.Collections;
using DarkTonic.MasterAudio;
using UnityEngine;

/// <summary>
/// The babble of a speaking character: while its text types out (or for a set time) the
/// character's voice sound plays again and again. A voice is named after its character
/// ("BokKirk", a username without spaces); an excited voice ends with its laugh.
/// The component sits on the speaking object, so a new line stops the one before it.
/// </summary>
public class CharacterVoice : MonoBehaviour
{
    /// <summary>Seconds between two babble sounds when the caller gives none.</summary>
    public const float DefaultInterval = 0.1f;

    private Coroutine _speaking;

    public static void SpeakWhileTyping(GameObject speaker, TypewriterEffect typewriter, string voiceName, bool excited, float interval = DefaultInterval)
    {
        CharacterVoice voice = Get(speaker);
        voice.Speak(voice.WhileTyping(typewriter, voiceName, excited, interval));
    }

    public static void SpeakForDuration(GameObject speaker, float duration, string voiceName, float interval = DefaultInterval)
    {
        CharacterVoice voice = Get(speaker);
        voice.Speak(voice.ForDuration(duration, voiceName, interval));
    }

    public static void Exclaim(string voiceName)
    {
        MasterAudio.PlaySoundAndForget(voiceName + "Exclaim");
    }

    public static void SayWelcome(string voiceName, float delay)
    {
        MasterAudio.PlaySoundAndForget(voiceName + "Welcome", 1f, null, delay);
    }

    private static CharacterVoice Get(GameObject speaker)
    {
        CharacterVoice voice = speaker.GetComponent<CharacterVoice>();
        if (voice == null)
        {
            voice = speaker.AddComponent<CharacterVoice>();
        }
        return voice;
    }

    private void Speak(IEnumerator speech)
    {
        if (_speaking != null)
        {
            StopCoroutine(_speaking);
        }
        _speaking = StartCoroutine(speech);
    }

    private IEnumerator WhileTyping(TypewriterEffect typewriter, string voiceName, bool excited, float interval)
    {
        // Give the typewriter a frame to start on its new text.
        yield return null;
        if (interval <= 0f)
        {
            // A voice with no interval speaks once per line.
            MasterAudio.PlaySoundAndForget(voiceName);
        }
        else
        {
            while (typewriter != null && typewriter.isActive)
            {
                MasterAudio.PlaySoundAndForget(voiceName);
                yield return new WaitForSeconds(interval);
            }
        }
        if (excited)
        {
            MasterAudio.PlaySoundAndForget(voiceName + "Laugh");
        }
        _speaking = null;
    }

    private IEnumerator ForDuration(float duration, string voiceName, float interval)
    {
        float end = Time.time + duration;
        while (Time.time < end)
        {
            MasterAudio.PlaySoundAndForget(voiceName);
            yield return new WaitForSeconds(interval);
        }
        _speaking = null;
    }
}
