// Stand-in of the ArabicSupport plugin: ArabicFixer shapes Arabic (and Persian) letters into their joined
// presentation forms (isolated, initial, medial, final; lam-alef ligatures) and lays each line out right to left
// for a renderer that draws left to right, keeping runs of Latin letters and digits in reading order. The
// members IsCurrentLanguageArabic, HasArabicCharacters, GetCorrectMultiLineText and GetProperPivot are the
// game's additions, written from their callers.
using System;
using System.Collections.Generic;
using System.Text;

namespace ArabicSupport
{
    public static class ArabicFixer
    {
        // letter -> isolated, final, initial, medial (0: no such form; a letter with no initial form joins only to the one before it)
        static readonly Dictionary<char, char[]> forms = new Dictionary<char, char[]>();
        const char Lam = '\u0644', Tatweel = '\u0640';

        static ArabicFixer()
        {
            // U+0621..U+064A in order, with the count of forms each has in Presentation Forms-B from U+FE80
            string letters = "\u0621\u0622\u0623\u0624\u0625\u0626\u0627\u0628\u0629\u062A\u062B\u062C\u062D\u062E\u062F\u0630\u0631\u0632\u0633\u0634\u0635\u0636\u0637\u0638\u0639\u063A\u0641\u0642\u0643\u0644\u0645\u0646\u0647\u0648\u0649\u064A";
            int[] counts = { 1, 2, 2, 2, 2, 4, 2, 4, 2, 4, 4, 4, 4, 4, 2, 2, 2, 2, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 2, 2, 4 };
            int code = 0xFE80;
            for (int i = 0; i < letters.Length; i++)
            {
                var f = new char[4];
                for (int k = 0; k < counts[i]; k++) f[k] = (char)(code + k);
                code += counts[i];
                forms[letters[i]] = f;
            }
            // Persian letters, Presentation Forms-A
            Add('\u067E', 0xFB56, 4); Add('\u0686', 0xFB7A, 4); Add('\u0698', 0xFB8A, 2);
            Add('\u06A9', 0xFB8E, 4); Add('\u06AF', 0xFB92, 4); Add('\u06CC', 0xFBFC, 4);
        }

        static void Add(char letter, int first, int count)
        {
            var f = new char[4];
            for (int k = 0; k < count; k++) f[k] = (char)(first + k);
            forms[letter] = f;
        }

        /// <summary>True when the loaded language of the game is Arabic.</summary>
        public static bool IsCurrentLanguageArabic
        {
            get
            {
                return SmartLocalization.LanguageManager.HasInstance && SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture != null
                    && SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.StartsWith("ar");
            }
        }

        public static bool HasArabicCharacters(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text) if (IsArabic(c)) return true;
            return false;
        }

        static bool HasUnshapedLetters(string text)
        {
            foreach (char c in text) if (forms.ContainsKey(c)) return true;
            return false;
        }

        static bool IsArabic(char c)
        {
            return (c >= '\u0600' && c <= '\u06FF') || (c >= '\u0750' && c <= '\u077F') || (c >= '\uFB50' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF');
        }

        static bool IsTransparent(char c) { return (c >= '\u064B' && c <= '\u065F') || c == '\u0670'; }
        static bool JoinsBefore(char c) { return c == Tatweel || (forms.ContainsKey(c) && forms[c][1] != 0); }
        static bool JoinsAfter(char c) { return c == Tatweel || (forms.ContainsKey(c) && forms[c][2] != 0); }
        static char LamAlef(char alef)
        {
            switch (alef) { case '\u0622': return '\uFEF5'; case '\u0623': return '\uFEF7'; case '\u0625': return '\uFEF9'; case '\u0627': return '\uFEFB'; default: return '\0'; }
        }

        public static string Fix(string str) { return Fix(str, false, false); }
        public static string Fix(string str, bool showTashkeel) { return Fix(str, showTashkeel, false); }

        /// <summary>Shapes the text and orders each of its lines for a left-to-right renderer. Text with no
        /// Arabic letters, or whose letters are all shaped already (presentation forms), comes back as it was.</summary>
        public static string Fix(string str, bool showTashkeel, bool useHinduNumbers)
        {
            if (!HasArabicCharacters(str) || !HasUnshapedLetters(str)) return str;
            var lines = str.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++) lines[i] = Reorder(Shape(lines[i], showTashkeel, useHinduNumbers));
            return string.Join("\n", lines);
        }

        static string Shape(string s, bool showTashkeel, bool useHinduNumbers)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (IsTransparent(c)) { if (showTashkeel) sb.Append(c); continue; }
                if (useHinduNumbers && c >= '0' && c <= '9') { sb.Append((char)('\u0660' + (c - '0'))); continue; }
                char[] f;
                if (!forms.TryGetValue(c, out f)) { sb.Append(c); continue; }
                int p = i - 1; while (p >= 0 && IsTransparent(s[p])) p--;
                int n = i + 1; while (n < s.Length && IsTransparent(s[n])) n++;
                bool joinPrev = p >= 0 && JoinsAfter(s[p]) && JoinsBefore(c);
                if (c == Lam && n < s.Length && LamAlef(s[n]) != '\0')
                {
                    sb.Append((char)(LamAlef(s[n]) + (joinPrev ? 1 : 0)));
                    if (showTashkeel) for (int k = i + 1; k < n; k++) sb.Append(s[k]);
                    i = n;
                    continue;
                }
                bool joinNext = n < s.Length && JoinsAfter(c) && JoinsBefore(s[n]);
                char shaped = joinPrev && joinNext ? f[3] : joinPrev ? f[1] : joinNext ? f[2] : f[0];
                sb.Append(shaped != 0 ? shaped : f[0]);
            }
            return sb.ToString();
        }

        static bool IsLeftToRight(char c) { return !IsArabic(c) && char.IsLetterOrDigit(c) || (c >= '\u0660' && c <= '\u0669'); }

        // Reverses the line, then turns runs of left-to-right letters and digits (with the dots, commas and
        // colons inside them) back into reading order; brackets are mirrored.
        static string Reorder(string line)
        {
            var chars = line.ToCharArray();
            Array.Reverse(chars);
            int i = 0;
            while (i < chars.Length)
            {
                if (!IsLeftToRight(chars[i])) { chars[i] = Mirror(chars[i]); i++; continue; }
                int j = i;
                while (j + 1 < chars.Length && (IsLeftToRight(chars[j + 1]) ||
                       ((chars[j + 1] == '.' || chars[j + 1] == ',' || chars[j + 1] == ':' || chars[j + 1] == ' ' || chars[j + 1] == '-') && j + 2 < chars.Length && IsLeftToRight(chars[j + 2]) && !HasArabicBetween(chars, j + 1))))
                    j++;
                Array.Reverse(chars, i, j - i + 1);
                i = j + 1;
            }
            return new string(chars);
        }

        static bool HasArabicBetween(char[] chars, int at) { return IsArabic(chars[at]); }

        static char Mirror(char c)
        {
            switch (c) { case '(': return ')'; case ')': return '('; case '[': return ']'; case ']': return '['; case '{': return '}'; case '}': return '{'; case '<': return '>'; case '>': return '<'; default: return c; }
        }

        /// <summary>Breaks the text into lines that fit the width (at about half the font size a letter), then fixes
        /// each line, so that the lines read top to bottom.</summary>
        public static string GetCorrectMultiLineText(string text, int width, object font, int fontSize)
        {
            if (string.IsNullOrEmpty(text)) return text;
            float letter = Math.Max(1, fontSize) * 0.5f;
            int perLine = Math.Max(1, (int)(width / letter));
            var result = new List<string>();
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                var line = new StringBuilder();
                foreach (var word in paragraph.Split(' '))
                {
                    if (line.Length > 0 && line.Length + 1 + word.Length > perLine) { result.Add(line.ToString()); line.Clear(); }
                    if (line.Length > 0) line.Append(' ');
                    line.Append(word);
                }
                result.Add(line.ToString());
            }
            for (int i = 0; i < result.Count; i++) result[i] = Fix(result[i], true);
            return string.Join("\n", result);
        }

        /// <summary>The pivot mirrored for right-to-left text: a Left pivot becomes Right and the other way round.</summary>
        public static T GetProperPivot<T>(T pivot) where T : struct, Enum
        {
            string name = pivot.ToString();
            string mirrored = name.Contains("Left") ? name.Replace("Left", "Right") : name.Replace("Right", "Left");
            T result;
            return Enum.TryParse(mirrored, out result) ? result : pivot;
        }
    }
}
