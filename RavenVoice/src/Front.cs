using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RavenVoice
{
    /// <summary>
    /// Text front end: Ukrainian text to stressed words, then to the IPA symbols and ids that the
    /// model reads.
    /// </summary>
    internal static class Front
    {
        const string Vowels = "аеєиіїоуюя";
        const string Consonants = "бвгґджзйклмнпрстфхцчшщ";

        static readonly Dictionary<string, int> Vocab = new Dictionary<string, int>();
        static readonly Dictionary<string, string> Dict = new Dictionary<string, string>();
        static readonly HashSet<string> Logged = new HashSet<string>();

        static readonly Dictionary<char, string> Sound = new Dictionary<char, string>
        {
            { 'а', "a" }, { 'е', "ɛ" }, { 'и', "ɪ" }, { 'і', "i" }, { 'о', "ɔ" }, { 'у', "u" },
            { 'б', "b" }, { 'в', "ʋ" }, { 'г', "ɦ" }, { 'ґ', "ɡ" }, { 'д', "d" }, { 'ж', "ʒ" },
            { 'з', "z" }, { 'й', "j" }, { 'к', "k" }, { 'л', "l" }, { 'м', "m" }, { 'н', "n" },
            { 'п', "p" }, { 'р', "r" }, { 'с', "s" }, { 'т', "t" }, { 'ф', "f" }, { 'х', "x" },
            { 'ц', "t͡s" }, { 'ч', "t͡ʃ" }, { 'ш', "ʃ" }, { 'щ', "ʃt͡ʃ" }
        };
        static readonly Dictionary<char, string> Iotated = new Dictionary<char, string>
        { { 'є', "ɛ" }, { 'ю', "u" }, { 'я', "a" } };

        /// <summary>Where words missing from the dictionaries are written; null writes nothing.</summary>
        internal static string UnknownLog;

        /// <summary>Lines "symbol TAB id"; a missing file throws.</summary>
        internal static void LoadVocab(string path)
        {
            Vocab.Clear();
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int tab = line.LastIndexOf('\t');
                if (tab > 0) Vocab[line.Substring(0, tab)] = int.Parse(line.Substring(tab + 1));
            }
        }

        /// <summary>Lines "word TAB stressed word"; # starts a comment line. A missing file loads
        /// nothing; replace lets an entry override one already loaded.</summary>
        internal static void LoadStress(string path, bool replace)
        {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                var f = line.Split('\t');
                if (f.Length < 2 || line.StartsWith("#")) continue;
                string key = f[0].Trim().ToLowerInvariant();
                if (replace || !Dict.ContainsKey(key)) Dict[key] = f[1].Trim().ToLowerInvariant();
            }
        }

        internal static string Normalize(string text)
        {
            text = Regex.Replace(text, "[’ʼ‘`]", "'");
            text = Regex.Replace(text, "[\"«»„“”()\\[\\]{}]", "");
            text = Regex.Replace(text, "\\.{3,}", "…");
            return Regex.Replace(text, "\\s+", " ").Trim();
        }

        /// <summary>Marks each word's stress from the dictionaries, keeping the word's own case.</summary>
        internal static string Stress(string text)
        {
            return Regex.Replace(text, "[\\p{L}'\u0301]+", m =>
            {
                string w = m.Value;
                if (w.IndexOf('\u0301') >= 0) return w;
                string key = w.ToLowerInvariant(), s;
                if (!Dict.TryGetValue(key, out s))
                {
                    if (key.Count(IsVowel) >= 2) Log(key);
                    return w;
                }
                var o = new StringBuilder();
                int i = 0;
                foreach (char c in s)
                    o.Append(c == '\u0301' || i >= w.Length ? c : w[i++]);
                return o.ToString();
            });
        }

        static void Log(string word)
        {
            if (UnknownLog == null) return;
            lock (Logged)
            {
                if (Logged.Add(word)) File.AppendAllText(UnknownLog, word + "\n", new UTF8Encoding(false));
            }
        }

        /// <summary>Lower case; hyphens become spaces; only letters, the apostrophe, the accent,
        /// spaces, ", . ! ? … :" and Rhythm's marks "~ § ¤ ¦" stay.</summary>
        internal static string Prep(string text)
        {
            text = text.ToLowerInvariant().Replace('-', ' ');
            return Regex.Replace(text, "[^\\p{L}'\u0301 ,.!?…:~§¤¦]", "");
        }

        static bool IsVowel(char c) { return Vowels.IndexOf(c) >= 0; }
        static bool IsConsonant(char c) { return Consonants.IndexOf(c) >= 0; }

        /// <summary>Letters to IPA. The accent becomes ˈ before its vowel; strip leaves out the
        /// marks "~ § ¤ ¦".</summary>
        internal static string Ipa(string text, bool strip)
        {
            var o = new StringBuilder();
            // The letter before, skipping accents; '\0' at the start.
            Func<int, char> before = k =>
            {
                while (k > 0 && text[k - 1] == '\u0301') k--;
                return k > 0 ? text[k - 1] : '\0';
            };
            Func<int, char> at = k => k < text.Length ? text[k] : '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bool stressed = at(i + 1) == '\u0301';
                if (IsVowel(c))
                {
                    string v;
                    if (c == 'ї') { o.Append('j'); v = "i"; }
                    else if (Iotated.TryGetValue(c, out v)) o.Append(IsConsonant(before(i)) ? 'ʲ' : 'j');
                    else v = Sound[c];
                    if (stressed) { o.Append('ˈ'); i++; }
                    o.Append(v);
                }
                else if (c == 'ь') o.Append('ʲ');
                else if (c == 'д' && (at(i + 1) == 'ж' || at(i + 1) == 'з'))
                    o.Append("d͡").Append(Sound[at(++i)]);
                else if (IsConsonant(c))
                {
                    string s = Sound[c];
                    char next = at(i + 1);
                    if (next == c) { o.Append(s).Append('ː'); i++; continue; }
                    // After a vowel, before a consonant or at a word end, в and й are glides.
                    if ((c == 'в' || c == 'й') && IsVowel(before(i)) && (IsConsonant(next) || !char.IsLetter(next)))
                        s = c == 'в' ? "u̯" : "i̯";
                    o.Append(s);
                }
                else if (" ,.!?…:".IndexOf(c) >= 0 || (!strip && "~§¤¦".IndexOf(c) >= 0)) o.Append(c);
            }
            return o.ToString();
        }

        internal static IEnumerable<string> CodePoints(string s)
        {
            for (int i = 0; i < s.Length; i++)
                yield return char.IsHighSurrogate(s[i]) && i + 1 < s.Length ? s.Substring(i++, 2) : s[i].ToString();
        }

        internal static int Tok(string symbol)
        {
            int id;
            return Vocab.TryGetValue(symbol, out id) ? id : -1;
        }

        /// <summary>A negative chunk gives the whole text; 0 cuts it after each sentence end.</summary>
        internal static List<string> Parts(string text, long chunk)
        {
            if (chunk < 0) return new List<string> { text };
            return Regex.Matches(text, "[^.!?…]*(?:[.!?…]+|$)").Cast<Match>()
                        .Select(m => m.Value.Trim()).Where(t => t.Length > 0).ToList();
        }
    }
}
