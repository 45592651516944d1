// Stand-in of the SmartLocalization plugin's LanguageManager: the languages and their keyed texts are read from
// the game's resource files, Resources/Localization/Language.resx under the engine's resources folder (the default texts) and
// Language.<code>.resx (one per language, e.g. Language.ar-AE.resx), in the .resx XML form
// (<data name="key"><value>text</value></data>). ChangeLanguage loads another and raises OnChangeLanguage.
// When no language file holds texts (the game's text data is not there), a key stands in for its text (a
// placeholder, like blank art).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

namespace SmartLocalization
{
    public class SmartCultureInfo
    {
        public string languageCode;
        public string englishName;
        public string nativeName;
        public bool isRightToLeft;

        public SmartCultureInfo(string languageCode, string englishName, string nativeName, bool isRightToLeft)
        {
            this.languageCode = languageCode; this.englishName = englishName; this.nativeName = nativeName; this.isRightToLeft = isRightToLeft;
        }
    }

    public delegate void ChangeLanguageEventHandler(LanguageManager thisLanguageManager);

    public class LanguageManager : MonoBehaviour
    {
        public const string DefaultLanguageCode = "en-US";
        static LanguageManager instance;
        readonly Dictionary<string, string> texts = new Dictionary<string, string>();

        /// <summary>The folder of the language files.</summary>
        public static string LanguageFolder { get { return Path.Combine(Resources.ResourcesRoot, "Localization"); } }

        public static bool HasInstance { get { return instance != null; } }

        public static LanguageManager Instance
        {
            get
            {
                if (instance == null)
                {
                    var go = new GameObject("LanguageManager");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<LanguageManager>();
                    instance.LoadDefault();
                }
                return instance;
            }
        }

        public event ChangeLanguageEventHandler OnChangeLanguage;

        public SmartCultureInfo CurrentlyLoadedCulture { get; private set; }


        void Awake()
        {
            if (instance == null) { instance = this; LoadDefault(); }
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>The codes of the languages that have a file, the default one first.</summary>
        public List<string> GetSupportedLanguageCodes()
        {
            var codes = new List<string> { DefaultLanguageCode };
            if (Directory.Exists(LanguageFolder))
                foreach (var file in Directory.GetFiles(LanguageFolder, "Language.*.resx").OrderBy(f => f, StringComparer.Ordinal))
                {
                    string code = Path.GetFileNameWithoutExtension(file).Substring("Language.".Length);
                    if (!codes.Contains(code)) codes.Add(code);
                }
            return codes;
        }

        public bool IsCultureSupported(string languageCode)
        {
            return languageCode != null && GetSupportedLanguageCodes().Contains(languageCode);
        }

        public void ChangeLanguage(SmartCultureInfo cultureInfo) { ChangeLanguage(cultureInfo.languageCode); }

        public void ChangeLanguage(string languageCode)
        {
            if (!IsCultureSupported(languageCode))
            {
                Debug.LogError("LanguageManager: the language " + languageCode + " is not supported");
                return;
            }
            Load(languageCode);
            OnChangeLanguage?.Invoke(this);
        }

        public string GetTextValue(string key) { return GetTextValue(key, false); }

        /// <summary>The text of the key in the loaded language, or null. Arabic text comes shaped for display
        /// unless <paramref name="unfixed"/> asks for it as written (the caller then lays it out itself).</summary>
        public string GetTextValue(string key, bool unfixed)
        {
            string value;
            if (key == null) return null;
            if (!texts.TryGetValue(key, out value))
            {
                // With no language file at all (the game's text data is not there) the key stands in for its
                // text, as blank art stands in for missing art; with the data there, a missing key has no text.
                if (!HasLanguageData) { if (!warned) { warned = true; Debug.LogWarning("LanguageManager: no language files in " + LanguageFolder + "; texts show their keys"); } return key; }
                return null;
            }
            if (!unfixed && ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
                return ArabicSupport.ArabicFixer.Fix(value);
            return value;
        }

        public bool HasKey(string key) { return key != null && texts.ContainsKey(key); }

        static bool warned;
        /// <summary>True when the loaded language's files held at least one text.</summary>
        public bool HasLanguageData { get; private set; }

        void LoadDefault()
        {
            if (CurrentlyLoadedCulture == null) Load(DefaultLanguageCode);
        }

        void Load(string languageCode)
        {
            texts.Clear();
            HasLanguageData = false;
            Read(Path.Combine(LanguageFolder, "Language.resx"));
            if (languageCode != DefaultLanguageCode || File.Exists(Path.Combine(LanguageFolder, "Language." + languageCode + ".resx")))
                Read(Path.Combine(LanguageFolder, "Language." + languageCode + ".resx"));
            System.Globalization.CultureInfo culture = null;
            try { culture = System.Globalization.CultureInfo.GetCultureInfo(languageCode); } catch (System.Globalization.CultureNotFoundException) { }
            CurrentlyLoadedCulture = new SmartCultureInfo(languageCode,
                culture != null ? culture.EnglishName : languageCode, culture != null ? culture.NativeName : languageCode,
                culture != null ? culture.TextInfo.IsRightToLeft : languageCode.StartsWith("ar") || languageCode.StartsWith("fa"));
        }

        void Read(string path)
        {
            if (!File.Exists(path)) return;
            foreach (var data in XDocument.Load(path).Root.Elements("data"))
            {
                HasLanguageData = true;
                var name = (string)data.Attribute("name");
                var value = data.Element("value");
                if (name != null) texts[name] = value != null ? value.Value : "";
            }
        }
    }
}
