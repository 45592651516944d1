/*
 * Reads the text of a set of NGUI labels aloud when this object's button is clicked. Read builds
 * one string from the labels and cleans it for the current language. It then keys the string by a
 * hash and starts a coroutine that plays a bundled clip or downloads one. If neither gives audio,
 * it asks the server to generate speech and waits for HandleSocialEvents to report that code, then
 * calls Read again. While a clip plays, the MasterAudio master volume is lowered and later
 * restored by StopTalking.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ArabicSupport;
using DarkTonic.MasterAudio;
using SmartLocalization;
using UnityEngine;
using UnityEngine.Networking;

public class AudioReader : MonoBehaviour
{
    public UILabel[] labelsToRead;
    public UISprite loadingSprite;

    /// <summary>
    /// Key for the most recently requested text. AudioReceived compares incoming server replies
    /// against it.
    /// </summary>
    public string ShortCode { get; private set; }

    private AudioSource _source;
    private IEnumerator _textToSpeech;
    private bool _fetchingClip;

    void Awake()
    {
        // Needs a UIButton on the same object. The AudioSource is added here and set to 2D, so
        // playback ignores listener position.
        GetComponent<UIButton>().onClick.Add(new EventDelegate(Read));
        _source = gameObject.AddComponent<AudioSource>();
        _source.loop = false;
        _source.playOnAwake = false;
        _source.spatialBlend = 0;
    }

    private void Read()
    {
        if (labelsToRead.Length == 0)
        {
            Debug.Log("No labels to read on AudioReader " + (transform).name);
            return;
        }
        // A second click while audio is playing acts as a stop. The pending volume restore is
        // cancelled and run at once, so the music comes back immediately.
        if (_source.isPlaying)
        {
            _source.Stop();
            CancelInvoke("StopTalking");
            StopTalking();
            return;
        }

        string text = string.Empty;

        foreach (var label in labelsToRead)
        {
            var typeWriter = label.GetComponent<TypewriterEffect>();
            if (typeWriter)
            {
                // In Arabic, unshaped source text is used where the label has it, since what a
                // label displays has already been through ArabicFixer.
                if (ArabicFixer.IsCurrentLanguageArabic)
                {
                    text += typeWriter.unfixedText;
                }
                else
                {
                    text += typeWriter.mFullText.Trim();
                }
            }
            else if (ArabicFixer.IsCurrentLanguageArabic && !string.IsNullOrEmpty(label.textBeforeFixes))
            {
                text += label.textBeforeFixes;
            }
            else if (ArabicFixer.IsCurrentLanguageArabic && label.GetComponent<SL_NGUILabel>())
            {
                string localizedKey = label.GetComponent<SL_NGUILabel>().localizedKey;
                string localizedString = LanguageManager.Instance.GetTextValue(localizedKey);
                text += localizedString;
            }
            else
            {
                text += label.printedText.Trim();
            }

            // The check is on the whole accumulated string, not on this label alone. Labels "Hi"
            // and "Go!" give "Hi." and then "Hi. Go!.".
            if (!text.EndsWith(".")) text += ".";

            // Adds a separating space after every label except the last one in the array.
            int lastIndex = System.Array.IndexOf(labelsToRead, label);
            if (lastIndex < labelsToRead.Length - 1)
                text += " ";
        }

        if (string.IsNullOrEmpty(text.Trim()))
        {
            Debug.Log("Text is empty on AudioReader " + (transform).name);
            return;
        }
        
        if (ArabicFixer.IsCurrentLanguageArabic)
        {
            // Removes every non-greedy [...] segment, which drops NGUI inline markup and any other
            // bracketed text.
            text = Regex.Replace(text, @"\[(.*?)\]", "");
            text = ReplaceEnglishWordsWithArabicTranslation(text);
            Debug.Log("~~ " + text);
        }
        else
        {
            // The player's name is matched literally and spoken as "Maker"; an empty name is
            // skipped.
            if (!string.IsNullOrEmpty(SocialManager.Instance.m_sUsername))
                text = Regex.Replace(text, Regex.Escape(SocialManager.Instance.m_sUsername), "Maker", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\[(.*?)\]", "");
        }

        // Newlines become spaces only after all replacements, so the hash below is taken from this
        // final form.
        text = text.Replace("\n", " ");

        string shortCode = GetShortCode(text);
        // The enumerator is kept so OnDisable can stop this exact run.
        _textToSpeech = _PlayOrFetchClip(shortCode, text);
        StartCoroutine(_textToSpeech);
        AnalyticsManager.Instance.LogEvent("TextToSpeech:Pressed");
    }

    /// <summary>
    /// Applies a fixed series of regex substitutions, in order. They turn certain English names and
    /// terms into Arabic text and replace some Arabic phrases with other spellings. The player's
    /// name is escaped before matching, but the other patterns are used as regex patterns.
    /// </summary>
    private static string ReplaceEnglishWordsWithArabicTranslation(string text)
    {
        text = Regex.Replace(text, "مرحبا", "مَرْحَباً");
        if (!string.IsNullOrEmpty(SocialManager.Instance.m_sUsername))
            text = Regex.Replace(text, Regex.Escape(SocialManager.Instance.m_sUsername), "أيها المبدعْ");
        text = Regex.Replace(text, "CyneRa", "إمبراطورية المبدعين");
        text = Regex.Replace(text, "Maker Space", "فضاء المبدعين");
        text = Regex.Replace(text, "MakerSpace", "فضاء المبدعين");
        text = Regex.Replace(text, "وحدة ال Shaper", "وِحْدَةْالأشكال");
        text = Regex.Replace(text, "وحدة Shaper", "وِحْدَةْالأشكال");
        text = Regex.Replace(text, "NILBOG", "نيلبوج");
        text = Regex.Replace(text, "BLUCK", "بلوك");
        text = Regex.Replace(text, "MAURICE", "موريس");
        text = Regex.Replace(text, "PERRYWINKLE", "بيري وينْكِل");
        text = Regex.Replace(text, "Pickles", "بيكلز");
        text = Regex.Replace(text, "إذا كنت", "إذا كُنْت");
        text = Regex.Replace(text, "إنطلق!", "إِنْطَلِق!");
        text = Regex.Replace(text, "ختمك", "خِتْمَك");
        text = Regex.Replace(text, "علم الإمارات", "عَلَم الإمارات");
        text = Regex.Replace(text, "المريخ", "المَرِّيخْ");
        text = Regex.Replace(text, "تذكر", "تَذَكَّرْ");
        text = Regex.Replace(text, "ال Basic Shapes", "أشكال أساسية");
        text = Regex.Replace(text, "Flat Shape", "أشكال مسطحة");
        text = Regex.Replace(text, "Character Parts", "أجزاء شخصية");
        text = Regex.Replace(text, "محور X", "مِحوَرِكْس");
        text = Regex.Replace(text, "محور Y", "محور وَآي");
        text = Regex.Replace(text, "لا أمل منهم أبدا.سوف", "لا أَمِّلُّ منهم أبداً. سوف");

        return text;
    }

    IEnumerator _PlayOrFetchClip(string shortCode, string text)
    {
        // Checks bundled clips first, under a Resources path made of the language code followed by
        // the hash.
        var clip = Resources.Load<AudioClip>("audio/" + LanguageManager.Instance.CurrentlyLoadedCulture.languageCode + shortCode);
        if (clip != null)
        {
            // Lowers all MasterAudio output to a quarter while speech plays. The Invoke below
            // restores it after the clip's length.
            MasterAudio.MasterVolumeLevel = 0.25f;
            
            var snd = clip;
            _source.clip = snd;
            _source.Play();

            loadingSprite.gameObject.SetActive(false);

            Invoke("StopTalking", _source.clip.length);
        }
        else
        {
            // The download uses the same language-plus-hash name, with an .ogg extension, under
            // the asset base path.
            string TTSpath = MakerAssets.PATH_AUDIO + LanguageManager.Instance.CurrentlyLoadedCulture.languageCode + shortCode + ".ogg";
            Debug.Log("Playing or fetching audio from " + TTSpath);

            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(TTSpath, AudioType.OGGVORBIS))
            {
                yield return www.SendWebRequest();

                if (www.isNetworkError)
                {
                    Debug.Log(www.error);
                }
                else if (!www.isHttpError)
                {
                    MasterAudio.MasterVolumeLevel = 0.25f;
                    
                    var snd = DownloadHandlerAudioClip.GetContent(www);
                    _source.clip = snd;
                    _source.Play();

                    loadingSprite.gameObject.SetActive(false);

                    Invoke("StopTalking", _source.clip.length);
                }
            }
        }

        // This point is reached with nothing playing when neither the bundled lookup nor the
        // download produced audio.
        if (!_source.isPlaying)
        {
            // _fetchingClip keeps repeated clicks from sending another generation request while
            // one is still pending.
            if (_fetchingClip) yield break;
            SocialManager.Instance.GetTextToSpeech(ShortCode, text, LanguageManager.Instance.CurrentlyLoadedCulture.languageCode, HandleSocialEvents.Instance.gameObject);
            loadingSprite.gameObject.SetActive(true);
            _fetchingClip = true;
            HandleSocialEvents.Instance.audioReceivedEvent += AudioReceived;
        }
    }

    public void AudioReceived(string shortCode)
    {
        // Replies for other texts, or for text replaced by a later Read, are ignored and the
        // subscription is kept.
        if (shortCode == ShortCode)
        {
            _fetchingClip = false;
            HandleSocialEvents.Instance.audioReceivedEvent -= AudioReceived;
            // Read builds the same text and key again and repeats the lookup and download.
            Read();
        }
    }

    string GetShortCode(string s)
    {
        ShortCode = SocialManager.Instance.GetMd5Hash(s);
        return ShortCode;
    }

    private void StopTalking()
    {
        MasterAudio.MasterVolumeLevel = 1f;
    }

    /// <summary>
    /// Returns the reader to idle: spinner hidden, audio stopped, volume restore cancelled and the
    /// reply subscription dropped. Removing a handler that is not subscribed does nothing.
    /// </summary>
    public void Reset()
    {
        loadingSprite.gameObject.SetActive(false);
        _fetchingClip = false;

        if (_source)
        {
            _source.Stop();
        }

        CancelInvoke("StopTalking");

        HandleSocialEvents.Instance.audioReceivedEvent -= AudioReceived;
    }

    void OnEnable()
    {
        loadingSprite.gameObject.SetActive(false);
    }

    void OnDisable()
    {
        if (_textToSpeech != null) StopCoroutine(_textToSpeech);
        // MasterAudio may no longer exist when this runs, so the volume is restored only if the
        // instance is still there.
        if (MasterAudio.Instance != null) MasterAudio.MasterVolumeLevel = 1f;
        CancelInvoke("StopTalking");
        
        HandleSocialEvents.Instance.audioReceivedEvent -= AudioReceived;
        _fetchingClip = false;
    }
}
