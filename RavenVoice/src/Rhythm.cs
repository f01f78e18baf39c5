/*
 * Turns a line of dialogue into prosody plans: per phonetic token, a duration factor, an added
 * pause, a pitch factor and a gain, plus a gap and a speed for each part. Beats runs MarkDash,
 * rewrites dashes and may split off a trailing clause. PlanLine passes the text through Dress,
 * cuts it with Front.Parts and runs PlanPart on each piece. PlanPart converts text to IPA tokens,
 * reads the markers ~ § ¤ ¦, groups tokens into words and applies its shaping passes in a fixed
 * order, then normalises durations. Contours filled by LoadContours live in a shared static list;
 * when it is empty, the contour pass is skipped and Calm treats decl differently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;

namespace RavenVoice
{
    /// <summary>
    /// Разметка партии: длины/паузы по фонемам + голосовой профиль.
    /// Случайные джиттеры берутся из Rng(seed), так что одна реплика всегда
    /// читается одинаково.
    /// </summary>
    static class Rhythm
    {
        /// <summary>
        /// Interjections: when one has a stressed vowel, that vowel is stretched by prof.drawl with
        /// a 0.85–1.15 jitter.
        /// </summary>
        static readonly HashSet<string> Interj = new HashSet<string>(new[]
            { "ну","ей","ох","ой","ах","ага","гм","ех","еге","тю","бач","чуєш","слухай","ото" });

        /// <summary>
        /// Compared against the lowercased text word (Word.o); a match speeds the word up by
        /// prof.funcFast, and any other word gets the contentHold treatment instead.
        /// </summary>
        static readonly HashSet<string> FuncWords = new HashSet<string>(new[]
            { "і","й","в","у","на","до","з","із","зі","що","шо","а","бо","ти","я","ж","же",
              "би","б","не","та","як","по","за","від","це","вже","уже","ну","то","чи","де",
              "он","тут","там","ще","його","її","тебе","мені","тобі","мене","так","аж","хоч" });

        /// <summary>
        /// Prefix match on a lowercased word. It drives the swear pass, the noRise skip of
        /// emphasis, the exclusion from the rolled-r choice, and the filler choice in Dress.
        /// </summary>
        static readonly Regex Swear = new Regex("^(бля|сука|суки|сучк|хуй|хуя|хує|нахуй|похуй|пизд|єбан|йобан|їбан|курв|срак|сраку|гівн|лайн|сси|трясц|дебіл|мать)");
        /// <summary>
        /// IPA vowel symbols. A vowel followed by the "̯" mark is not counted as syllabic in the
        /// stress and vowel-count logic.
        /// </summary>
        const string Vow = "aɛiɪuɔɐoʊe";

        /// <summary>
        /// Only the keys are read here: through IsP, they decide which tokens count as punctuation
        /// when finding word ends and declination chunks.
        /// </summary>
        static readonly Dictionary<string, double[]> Punct = new Dictionary<string, double[]>
        { { ",", new[]{3d,8} }, { "…", new[]{10d,20} }, { ".", new[]{8d,14} },
          { "!", new[]{5d,10} }, { "?", new[]{7d,12} }, { ":", new[]{5d,9} }, { "-", new[]{4d,8} } };
        /// <summary>
        /// Pause range after a part whose last token is this mark, multiplied by prof.pause; any
        /// other ending gets a flat 250.
        /// </summary>
        static readonly Dictionary<string, double[]> Gap = new Dictionary<string, double[]>
        { { ".", new[]{300d,500} }, { "!", new[]{250d,400} }, { "?", new[]{350d,520} },
          { "…", new[]{420d,700} }, { ":", new[]{250d,380} }, { "-", new[]{200d,320} } };

        /// <summary>
        /// Multipliers for pitch (tp) and duration (dur); 1.0 means no change. Some are reused
        /// across passes, e.g. TailShort serves both as a duration factor and as an exponent that
        /// softens a factor toward 1.
        /// </summary>
        const double Onset = 1.15, Peak = 0.88, Fall = 0.38, PreTonic = 1.00,
                     PostDip = 0.80, PostShort = 0.90, EarlyLift = 1.06, TailHold = 1.25,
                     TailShort = 0.6, MarkHold = 1.30, MarkUp = 1.15, PunchUp = 1.20,
                     PunchPeak = 1.00, PunchFall = 0.40;
        const float MarkGain = 1.30f, PunchGain = 1.50f;
        /// <summary>
        /// ContourK halves contour deviations before they are read as semitones; ContourMax clamps
        /// a deviation to ±6 before that.
        /// </summary>
        const double ContourK = 0.5, ContourMax = 6;
        /// <summary>
        /// Shared by every call; replaced wholesale by LoadContours.
        /// </summary>
        static readonly List<Contour> Contours = new List<Contour>();

        /// <summary>
        /// Each entry begins a block of seven voice numbers, so voices 0–6, 23–29, 30–36 and 37–43
        /// belong here; see CharOf.
        /// </summary>
        static readonly int[] HuginStarts = { 0, 23, 30, 37 };
        static readonly int[] MuninStarts = { 7, 16, 44, 51 };

        static bool IsP(string c) { return Punct.ContainsKey(c); }

        /// <summary>Спокойные реплики — более плоская базовая интонация: сдвиг к центру диапазона,
        /// без подъёмов и с мягким подъёмом на вопросе.</summary>
        internal static void Calm(Prof p)
        {
            // Pulls into toward 1 by keeping 35% of its excess, e.g. 1.4 becomes 1.14.
            p.into = 1 + (p.into - 1) * 0.35;
            // decl is zeroed when contours are loaded and halved otherwise; qRise keeps 60% of its
            // excess, so 1.5 becomes 1.3.
            p.emph = 1; p.excl = 1; p.decl *= Contours.Count > 0 ? 0 : 0.5; p.qRise = 1 + (p.qRise - 1) * TailShort;
        }

        /// <summary>
        /// One word in the token array. Indices are 1-based slots into ids/dur/tp.
        /// </summary>
        sealed class Word
        {
            /// <summary>
            /// a..b spans the word including trailing punctuation; last is the final
            /// non-punctuation slot; sv is the stressed vowel slot, or −1 when none is found; nv
            /// counts syllabic vowels.
            /// </summary>
            public int a, b, last, sv, nv;
            /// <summary>
            /// punct is the character in slot b (empty-free only when the word ends in a mark); o
            /// is the matching word from the plain text, or "" when the counts disagree.
            /// </summary>
            public string punct, o;
            /// <summary>
            /// True when a ¦ marker fell inside a..b.
            /// </summary>
            public bool mark;
        }

        /// <summary>Какой это воронок (0–6) по номерам голосов; −1 — не воронок.</summary>
        internal static int CharOf(int voice)
        {
            // Hugin blocks are tried before Munin blocks, and the first block that contains the
            // voice wins. Example: voice 25 lies in 23–29, giving 2; voice 14 falls in no block,
            // giving −1.
            foreach (var b in HuginStarts.Concat(MuninStarts))
                if (voice >= b && voice < b + 7) return voice - b;
            return -1;
        }

        /// <summary>
        /// One loaded pitch/length shape, tagged by speaker set, character and sentence type.
        /// </summary>
        sealed class Contour
        {
            public string who;   // h | m
            public string type;  // . ! ?
            public int character;
            /// <summary>
            /// st and len are parallel: point k has pitch value st[k] and length factor len[k].
            /// </summary>
            public float[] st;
            public float[] len;
        }

        /// <summary>Берём контуры с диска. Строки «who TAB char TAB type TAB st:len;st:len…», строки с # пропускаются.
        /// Числа — в инвариантной культуре.</summary>
        internal static void LoadContours(string path)
        {
            // Cleared before the existence check, so a missing file leaves no contours. That
            // disables the contour pass in PlanPart and makes Calm zero out decl.
            Contours.Clear();
            if (!File.Exists(path)) return;
            var inv = CultureInfo.InvariantCulture;
            foreach (var line in File.ReadAllLines(path))
            {
                // Lines with fewer than four tab fields, or that begin with #, are skipped. A
                // malformed number makes int.Parse or float.Parse throw, leaving the list holding
                // only the lines read so far.
                var f = line.Split('\t');
                if (f.Length >= 4 && !line.StartsWith("#"))
                {
                    // Each ";"-separated item must contain "st:len"; an item with no colon fails
                    // at x[1].
                    string[][] p = f[3].Split(';').Select(x => x.Split(':')).ToArray();
                    Contours.Add(new Contour
                    {
                        who = f[0], character = int.Parse(f[1]), type = f[2],
                        st = p.Select(x => float.Parse(x[0], inv)).ToArray(),
                        len = p.Select(x => float.Parse(x[1], inv)).ToArray()
                    });
                }
            }
        }

        /// <summary>Наиболее близкий по длине контур из трёх случайных: свой воронок предпочтительнее.</summary>
        static Contour PickContour(Prof prof, string type, int words, Rng rc)
        {
            // Narrator profiles ("n") never use contours; every profile other than "m" draws from
            // the "h" set.
            if (prof.who == "n") return null;
            string who = prof.who == "m" ? "m" : "h";
            // With a known character, 70% of calls restrict the pool to that character's own
            // contours.
            bool own = prof.character >= 0 && rc.Next() < 0.7;
            var cand = Contours.Where(c => c.who == who && c.type == type && (!own || c.character == prof.character)).ToList();
            // Fallbacks widen the pool step by step: first any character with the same type, then
            // any "." contour for the speaker.
            if (cand.Count == 0) cand = Contours.Where(c => c.who == who && c.type == type).ToList();
            if (cand.Count == 0) cand = Contours.Where(c => c.who == who && c.type == ".").ToList();
            if (cand.Count == 0) return null;
            Contour best = null;
            // Draws three random candidates and keeps the one whose point count is nearest the
            // word count. On a tie the earlier draw stays, and repeated draws are allowed.
            for (int k = 0; k < 3; k++)
            {
                Contour c = rc.Pick(cand.ToArray());
                if (best == null || Math.Abs(c.st.Length - words) < Math.Abs(best.st.Length - words)) best = c;
            }
            return best;
        }

        /// <summary>
        /// Linear interpolation at fractional position x, clamped to the last point. Example: a =
        /// {2, 4}, x = 0.5 gives 3; x ≥ 1 gives 4.
        /// </summary>
        static double At(float[] a, double x)
        {
            int i = (int)Math.Floor(x);
            if (i >= a.Length - 1) return a[a.Length - 1];
            return a[i] + (a[i + 1] - a[i]) * (x - i);
        }

        /// <summary>
        /// Builds one Part. Slot 0 and slot n−1 are padding left at id 0, and token i of chars sits
        /// in slot i+1. The passes run in order: marker handling, word detection, function-word
        /// speed, pretonic pauses, mid-word lilt, hesitation, interjections, rolled r, contours,
        /// sentence intonation, ¦ marks, declination, § drops, swear handling, ¤ punches, pitch cap
        /// and duration normalisation. Later passes multiply onto earlier results, and some
        /// overwrite gain.
        /// </summary>
        static Part PlanPart(string text, Prof prof, Rng r, Rng rs, Rng rc)
        {
            string hv = Front.Ipa(Front.Prep(text), false);
            var chars = new List<string>();
            var addDebt = new Dictionary<int, double>();
            HashSet<int> midBeat = new HashSet<int>(), beatEnd = new HashSet<int>(), punchWords = new HashSet<int>(), creakWords = new HashSet<int>();

            foreach (string c in Front.CodePoints(hv))
            {
                // Markers are not tokens. ~ lengthens the token just added; §, ¤ and ¦ record
                // chars.Count, which is the 1-based slot of the preceding token. That is why later
                // checks look for w.a − 1, the space before a word.
                if (c == "~")
                {
                    if (chars.Count > 0)
                    {
                        int bi = chars.Count - 1;
                        double q; addDebt.TryGetValue(bi, out q);
                        // Repeated ~ on the same token compound: the first gives 1 × the factor,
                        // and a second multiplies that again.
                        addDebt[bi] = (q == 0 ? 1 : q) * r.Range(1.8, 2.6);
                        midBeat.Add(bi);
                    }
                }
                else if (c == "§") beatEnd.Add(chars.Count);
                else if (c == "¤") punchWords.Add(chars.Count);
                else if (c == "¦") creakWords.Add(chars.Count);
                else if (Front.Tok(c) >= 0) chars.Add(c);
            }
            // Two extra slots frame the tokens, so every loop over real tokens runs from 1 to n−2.
            int n = chars.Count + 2;
            var ids = new long[n];
            for (int i = 0; i < chars.Count; i++) ids[i + 1] = Front.Tok(chars[i]);
            var dur = Fill(n, 1f); var dadd = new float[n]; var tp = Fill(n, 1f);
            var gain = Fill(n, 1f);

            // Maps a slot to its token and returns "" for the padding slots or any index outside
            // them, so lookahead such as ch(i + 1) never throws.
            Func<int, string> ch = (i) => (i >= 1 && i - 1 < chars.Count) ? chars[i - 1] : "";

            foreach (var kv in addDebt.OrderBy(k => k.Key)) dur[kv.Key + 1] = (float)(dur[kv.Key + 1] * kv.Value);

            // «~»: паузы вокруг слова с протянутым звуком
            foreach (int bi in midBeat.OrderBy(x => x))
            {
                // bi is the 0-based index of the stretched token, so bi + 2 is the slot right
                // after it. When that slot is a space, it gets a 5–9 pause.
                int bp = bi + 2;
                if (ch(bp) == " ") dadd[bp] += (float)r.Range(5, 9);
                // Walks back from the slot before the stretched token to the preceding space, then
                // gives that space a shorter 3–5 pause.
                int q = bi;
                while (q > 0 && ch(q) != " ") q--;
                if (q > 0 && ch(q) == " ") dadd[q] += (float)r.Range(3, 5);
            }

            // слова
            var words = new List<int[]>();
            int st = 1;
            // Words are runs of slots between " " tokens; empty runs from doubled spaces are
            // dropped.
            for (int i = 1; i < n - 1; i++)
                if (ch(i) == " ") { if (i > st) words.Add(new[] { st, i - 1 }); st = i + 1; }
            if (st < n - 1) words.Add(new[] { st, n - 2 });

            // Plain-text words, split on whitespace and hyphens with all non-letters except
            // apostrophes removed. They are paired with phonetic words purely by position.
            var txtW = Regex.Split(text.Replace("́", "").ToLowerInvariant(), "[\\s\\-]+")
                            .Select(w => Regex.Replace(w, "[^\\p{L}']", "")).Where(w => w.Length > 0).ToList();
            var info = new List<Word>();
            for (int wi = 0; wi < words.Count; wi++)
            {
                int a = words[wi][0], b = words[wi][1];
                int sv = -1, si = -1, nv = 0, last = b;
                while (last > a && IsP(ch(last))) last--;
                for (int i = a; i <= last; i++)
                {
                    // The first syllabic vowel after a stress mark becomes sv; nv counts every
                    // syllabic vowel in a..last.
                    if (ch(i) == "ˈ") si = i;
                    if (ch(i).Length == 1 && Vow.IndexOf(ch(i)[0]) >= 0 && ch(i + 1) != "̯")
                    {
                        nv++;
                        if (si >= 0 && sv < 0) sv = i;
                    }
                }
                // With no stress mark found, the first vowel of the word is taken as stressed.
                // This fallback does not check for "̯".
                if (sv < 0)
                    for (int i = a; i <= last; i++)
                        if (ch(i).Length == 1 && Vow.IndexOf(ch(i)[0]) >= 0) { sv = i; break; }
                info.Add(new Word
                {
                    a = a, b = b, last = last, sv = sv, nv = nv,
                    punct = ch(b),
                    o = wi < txtW.Count ? txtW[wi] : "",
                    mark = creakWords.Any(x => x >= a && x <= b)
                });
            }

            // служебные слова ускоряются; у знаменательного слова тянется ударный
            if (prof.funcFast > 0)
                foreach (var w in info)
                {
                    // Words carrying a ¦ mark keep their timing here.
                    if (w.mark) continue;
                    if (FuncWords.Contains(w.o))
                    {
                        // Everything up to last is sped up, and trailing punctuation is left
                        // alone.
                        for (int i = w.a; i <= w.last; i++) dur[i] = (float)(dur[i] * prof.funcFast);
                    }
                    else if (w.nv >= 2 && w.sv > 0)
                        dur[w.sv] = (float)(dur[w.sv] * prof.contentHold);
                }

            // предударный гласный после стечения согласных или у начала слова — короткая добавка паузы
            Func<int, bool> vow = (i) => ch(i).Length == 1 && Vow.IndexOf(ch(i)[0]) >= 0 && ch(i + 1) != "̯";
            foreach (var w in info)
            {
                // Only words with a vowel before the stressed one qualify.
                if (w.nv >= 2 && w.sv > w.a)
                {
                    int prevV = -1;
                    for (int i = w.sv - 1; i >= w.a; i--) if (vow(i)) { prevV = i; break; }
                    if (prevV >= 0)
                    {
                        int lead = 0, i = prevV - 1;
                        // Counts consonants between the pretonic vowel and the vowel or word start
                        // before it, skipping stress, palatal, length and tie marks.
                        for (; i >= w.a && !vow(i); i--) if (!"ˈˌʲː̯͡".Contains(ch(i))) lead++;
                        // A 1.0 pause goes on the pretonic vowel after a cluster of two or more
                        // consonants, or when it opens the word (lead 0 and the scan ran off the
                        // start).
                        if (lead >= 2 || (lead == 0 && i < w.a)) dadd[prevV] += 1.0f;
                    }
                }
            }
            // распевность середины: долго держим ведущее ударение внутренних слов
            for (int wi = 0; wi < info.Count; wi++)
            {
                var w = info[wi];
                // Handles only unmarked words with a stressed vowel.
                if (w.mark || w.sv <= 0) continue;
                int right = 0, firstR = -1;
                for (int i = w.sv + 1; i <= w.last; i++)
                    if (vow(i)) { right++; if (firstR < 0) firstR = i; }
                // A word ends a sentence if it is the last one or its final slot is . ! ? or …; a
                // word ending in a comma does not.
                bool isEnd = wi == info.Count - 1 || ".!?…".IndexOf(w.punct.Length == 1 ? w.punct[0] : '\0') >= 0;
                if (right < 1) continue;
                // A word whose single post-tonic vowel closes a sentence is left for the sentence
                // intonation pass.
                if (right == 1 && isEnd) continue;
                // Lifts the stress by 6%, then dips every slot through the first post-tonic vowel
                // to 80% and shortens that vowel to 90%.
                tp[w.sv] = (float)(tp[w.sv] * EarlyLift);
                for (int i = w.sv + 1; i <= firstR; i++) tp[i] = (float)(tp[i] * PostDip);
                dur[firstR] = (float)(dur[firstR] * PostShort);
                // Inside a phrase, a word with two or more post-tonic vowels holds the stress
                // 1.25× and clips each later vowel to 0.6×.
                if (right >= 2 && !isEnd)
                {
                    dur[w.sv] = (float)(dur[w.sv] * TailHold);
                    for (int i = firstR + 1; i <= w.last; i++)
                        if (vow(i)) dur[i] = (float)(dur[i] * TailShort);
                }
            }

            // «э-э…»: один раз, в срединную вставку
            if (r.Next() < prof.hes)
            {
                // Candidates are the third word or later, with two or more vowels, whose previous
                // word does not end in punctuation. At most one pause is inserted per part.
                var cand = info.Select((w, k) => new { w, k }).Where(t => t.k >= 2 && t.w.nv >= 2 && !IsP(info[t.k - 1].punct)).ToList();
                if (cand.Count > 0)
                {
                    var pick = cand[(int)Math.Floor(r.Next() * cand.Count)].w;
                    // pick.a − 1 is the space before the chosen word, scaled by prof.pause.
                    dadd[pick.a - 1] += (float)(r.Range(5, 12) * prof.pause);
                }
            }

            foreach (var w in info)
                if (Interj.Contains(w.o) && w.sv > 0) dur[w.sv] = (float)(dur[w.sv] * (prof.drawl * r.Range(0.85, 1.15)));

            // раскатистое «р»: в первом подходящем слове каждой фразы тянем «р» возле ударения
            var rollW = new HashSet<Word>();
            {
                // seen resets after each sentence-final word, so each sentence rolls at most one
                // word. That word is the first non-swear word with an "r" within two slots of its
                // stress.
                bool seen = false;
                foreach (var w in info)
                {
                    if (!seen && !Swear.IsMatch(w.o) && Enumerable.Range(w.a, w.last - w.a + 1).Any(i => ch(i) == "r" && Math.Abs(i - w.sv) <= 2)) { rollW.Add(w); seen = true; }
                    if (".!?…".IndexOf(w.punct.Length == 1 ? w.punct[0] : '\0') >= 0) seen = false;
                }
                if (prof.rroll > 1)
                    foreach (var w in rollW)
                        for (int i = w.a; i <= w.last; i++)
                            if (ch(i) == "r")
                            {
                                // An r near the stress gets the full rroll; other r's in the word
                                // keep 40% of the excess, e.g. rroll 2.0 gives 1.4.
                                double f = Math.Abs(i - w.sv) <= 2 ? prof.rroll : 1 + (prof.rroll - 1) * PunchFall;
                                // Steps back over stress and palatal marks to find the consonant
                                // actually before the r.
                                int k = i - 1;
                                while (k >= w.a && "ˈʲ".Contains(ch(k)) && ch(k).Length > 0) k--;
                                if (k >= w.a && ch(k).Length == 1 && "tdkɡpb".IndexOf(ch(k)[0]) >= 0)
                                {
                                    // After a stop, the r keeps only 60% of its excess (2.0
                                    // becomes 1.6), while the stop lengthens by 1.30 minus up to
                                    // 0.35 as rroll climbs from 1.9 to 2.4. Example: rroll 2.0
                                    // gives 1.30 − 0.07 = 1.23.
                                    f = 1 + (f - 1) * TailShort;
                                    dur[k] = (float)(dur[k] * (MarkHold - 0.35 * Math.Min(1, Math.Max(0, (prof.rroll - 1.9) / 0.5))));
                                }
                                dur[i] = (float)(dur[i] * f);
                            }
            }

            // контуры фраз: высота слов и долгота ударных — по подобранному контуру
            if (Contours.Count > 0)
            {
                {
                    // q marks where the current sentence starts within info.
                    int q = 0;
                    for (int si = 0; si < info.Count; si++)
                    {
                        var wd = info[si];
                        if (".!?…".IndexOf(wd.punct.Length == 1 ? wd.punct[0] : '\0') >= 0 || si == info.Count - 1)
                        {
                            var sub = info.GetRange(q, si + 1 - q); q = si + 1;
                            // Single-word sentences get no contour.
                            if (sub.Count >= 2)
                            {
                                // Sentence type is "?" or "!" from the final mark, with "." for
                                // everything else, including … and a missing mark.
                                var con = PickContour(prof, wd.punct == "?" ? "?" : (wd.punct == "!" ? "!" : "."), sub.Count, rc);
                                if (con != null)
                                {
                                    double avg = con.st.Average();
                                    bool fall = wd.punct != "?" && wd.punct != "!";
                                    // Word wi is mapped onto contour point x =
                                    // wi/(count−1)·(points−1). Example: word 2 of 5 on a 3-point
                                    // contour gives x = 1.
                                    for (int wi = 0; wi < sub.Count; wi++)
                                    {
                                        var w = sub[wi];
                                        if (w.sv < 0) continue;
                                        // In a falling sentence the last word is left to the main
                                        // intonation, unless prof.mid is set.
                                        if (fall && wi == sub.Count - 1 && !prof.mid) continue;
                                        double x = con.st.Length == 1 ? 0 : (double)wi / (sub.Count - 1) * (con.st.Length - 1);
                                        double dev = Math.Max(-ContourMax, Math.Min(ContourMax, At(con.st, x) - avg));
                                        // The deviation from the contour mean is halved and read
                                        // as semitones. Example: dev 4 gives 2^(2/12) ≈ 1.12 on
                                        // every slot of the word.
                                        double f = Math.Pow(2, dev * ContourK / 12);
                                        for (int i = w.a; i <= w.last; i++) tp[i] = (float)(tp[i] * f);
                                        if (w.nv >= 1 && w.sv > 0)
                                            dur[w.sv] = (float)(dur[w.sv] * Math.Pow(Math.Max(PostDip, Math.Min(MarkHold, At(con.len, x))), TailShort));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // основная интонация
            int start = 0;
            bool noRise = prof.swear > 0;
            for (int si = 0; si < info.Count; si++)
            {
                var wd = info[si];
                if (".!?…".IndexOf(wd.punct.Length == 1 ? wd.punct[0] : '\0') >= 0 || si == info.Count - 1)
                {
                    var sentence = info.GetRange(start, si + 1 - start); start = si + 1;
                    // A "short" word has one vowel and spans at most two slots. When the sentence
                    // ends on one, the word before it carries the final stress.
                    Func<Word, bool> shortw = (x) => x.nv == 1 && (x.last - x.a) <= 1;
                    var target = (shortw(wd) && sentence.Count > 1) ? sentence[sentence.Count - 2] : wd;
                    // Phrases with prof.mid get no final lengthening.
                    double fin = prof.mid ? 1 : prof.final;
                    if (fin != 1 && !shortw(target) && target.sv > 0)
                        dur[target.sv] = (float)(dur[target.sv] * (fin * r.Range(PostShort, 1.1)));
                    if (!prof.mid && !shortw(target) && target.sv > 0)
                    {
                        // Stretches the last vowel after the target's stress by 1.3–1.5, giving a
                        // drawn-out ending echo.
                        int echo = -1;
                        for (int i = target.sv + 1; i <= target.last; i++)
                            if (ch(i).Length == 1 && Vow.IndexOf(ch(i)[0]) >= 0) echo = i;
                        if (echo > 0) dur[echo] = (float)(dur[echo] * r.Range(MarkHold, 1.5));
                    }

                    bool fall = wd.punct != "?" && wd.punct != "!";
                    // A … ending, or a double dot ("..") at the word's end, counts as rising, but
                    // never for the line's final word.
                    bool rising = (wd.punct == "…" || ch(wd.b - 1) == ".") && si != info.Count - 1;
                    // Falling sentence ends shape the last word. A ¦-marked word climbs 1.2 before
                    // the stress, holds 1.0 on it and falls to 0.6 at last. An unmarked word
                    // starts at 1.15, dips to 0.88 on the stress and falls a further 0.26.
                    if (!prof.mid && fall && wd.sv > 0 && wd.mark && !rising)
                    {
                        for (int i = wd.a; i <= wd.last; i++)
                            tp[i] *= (float)(i < wd.sv ? PunchUp : i == wd.sv ? PunchPeak : 1 - PunchFall * (i - wd.sv) / Math.Max(1, wd.last - wd.sv));
                        // Trailing punctuation and the following slot (clamped to n−1) are lowered
                        // to 0.62.
                        for (int i = wd.last + 1; i <= Math.Min(n - 1, wd.b + 1); i++) tp[i] = (float)(tp[i] * 0.62);
                    }
                    else if (!prof.mid && fall && wd.sv > 0 && !rising)
                    {
                        for (int i = wd.a; i <= wd.last; i++)
                            tp[i] *= (float)(i < wd.sv ? Onset : i == wd.sv ? Peak : Peak - 0.26 * (i - wd.sv) / Math.Max(1, wd.last - wd.sv));
                        for (int i = wd.last + 1; i <= Math.Min(n - 1, wd.b + 1); i++) tp[i] = (float)(tp[i] * 0.62);
                    }

                    // Rises across the target, reaching qRise at its last slot. Example: qRise 1.3
                    // over three slots gives 1.1, 1.2, 1.3.
                    if (wd.punct == "?" && !shortw(target))
                        for (int i = target.a; i <= target.last; i++)
                            tp[i] *= (float)(1 + (prof.qRise - 1) * ((double)(i - target.a + 1) / (target.last - target.a + 1)));
                    if (wd.punct == "!")
                        foreach (var w in sentence) for (int i = w.a; i <= w.last; i++) tp[i] *= (float)prof.excl;
                    // When the profile swears and the sentence contains a swear word, the emphasis
                    // peak below is skipped.
                    if (noRise && sentence.Any(x => Swear.IsMatch(x.o))) continue;

                    if (prof.emph > 1 && sentence.Count > 2)
                    {
                        // A falling sentence excludes its last word from the peak search; the
                        // first word with the most vowels wins.
                        int upTo = fall ? sentence.Count - 1 : sentence.Count;
                        Word peak = sentence[0];
                        for (int i = 1; i < upTo; i++) if (sentence[i].nv > peak.nv) peak = sentence[i];
                        if (peak.nv >= 2)
                        {
                            for (int i = peak.a; i <= peak.last; i++) tp[i] *= (float)prof.emph;
                            if (peak.sv > 0) dur[peak.sv] = (float)(dur[peak.sv] * 1.12);
                        }
                    }
                }
            }

            foreach (var wd in info)
                if (wd.mark && wd.sv > 0)
                {
                    dur[wd.sv] = (float)(dur[wd.sv] * MarkHold);
                    // The strong gain is used for the line's last word, or a word ending in . ! or
                    // ? without a double dot; … does not qualify.
                    bool finalC = (wd == info[info.Count - 1]) || (".!?".IndexOf(wd.punct.Length == 1 ? wd.punct[0] : '\0') >= 0 && ch(wd.b - 1) != ".");
                    // Math.Max keeps any larger gain already set, but the later swear and ¤ passes
                    // overwrite gain outright.
                    for (int i = wd.a; i <= wd.b; i++)
                        gain[i] = Math.Max(gain[i], finalC ? PunchGain : MarkGain);
                    if (!finalC) for (int i = wd.a; i <= wd.last; i++) tp[i] *= (float)MarkUp;
                }

            // Every chunk ending at a punctuation slot, or at the last token, tilts from 1 +
            // decl/2 down to 1 − decl/2. Example: decl 0.2 runs 1.1 → 0.9.
            if (prof.decl > 0)
            {
                int cs = 1;
                for (int i = 1; i < n - 1; i++)
                    if (IsP(ch(i)) || i == n - 2)
                    {
                        for (int j = cs; j <= i; j++)
                            tp[j] = (float)(tp[j] * (1 + prof.decl * (0.5 - (double)(j - cs) / Math.Max(1, i - cs))));
                        cs = i + 1;
                    }
            }

            // A § recorded at w.a − 1 means the marker came just before this word, so the whole
            // word drops to 0.84.
            foreach (var w in info)
                if (beatEnd.Contains(w.a - 1))
                    for (int i = w.a; i <= w.b; i++) tp[i] = (float)(tp[i] * 0.84);

            // Swear handling uses its own stream rs, so its draws do not shift the r sequence used
            // elsewhere.
            if (prof.swear > 0)
                foreach (var w in info)
                    if (Swear.IsMatch(w.o) && w.sv >= 0)
                    {
                        if (w.a > 1 && ch(w.a - 1) == " ") dadd[w.a - 1] += (float)rs.Range(0, 2);
                        // With probability prof.swear the word gets a sharp stress peak and gain
                        // 1.3 on the stressed slot. Otherwise it gets a long hold, a post-stress
                        // dip and a flat 1.2 gain.
                        if (rs.Next() < prof.swear)
                        {
                            for (int i = w.a; i <= w.last; i++)
                                tp[i] *= (float)(i < w.sv ? 1.03 : i == w.sv ? rs.Range(1.08, 1.14) : 1.02 - 0.1 * (i - w.sv) / Math.Max(1, w.last - w.sv));
                            dur[w.sv] = (float)(dur[w.sv] * 1.08);
                            for (int i = w.a; i <= w.b; i++) gain[i] = i == w.sv ? MarkGain : 1.15f;
                        }
                        else
                        {
                            dur[w.sv] = (float)(dur[w.sv] * rs.Range(MarkHold, 1.5));
                            for (int i = w.a; i <= w.last; i++)
                                tp[i] *= (float)(i < w.sv ? 1.02 : i == w.sv ? 1.08 : PostShort);
                            for (int i = w.a; i <= w.b; i++) gain[i] = 1.2f;
                        }
                    }

            // k2 counts ¤ words so far. Only the first gets a short lead-in pause, and each later
            // one is raised less: 1.28, 1.16, 1.04, and so on.
            int k2 = 0;
            foreach (var w in info)
                if (punchWords.Contains(w.a - 1))
                {
                    if (k2 == 0 && w.a > 1) dadd[w.a - 1] += (float)r.Range(2, 3);
                    for (int i = w.a; i <= w.b; i++) { tp[i] *= (float)(1.28 - 0.12 * k2); gain[i] = 1.2f; }
                    if (w.sv > 0) dur[w.sv] = (float)(dur[w.sv] * 0.75);
                    k2++;
                }

            // PunchGain doubles as the ceiling for every pitch factor.
            for (int i = 0; i < n; i++) tp[i] = Math.Min(tp[i], PunchGain);

            double tot = 0; int sylN = 0;
            // Averages over real sounds only: spaces, punctuation and stress marks are left out of
            // the total.
            for (int i = 1; i < n - 1; i++) if (ch(i) != " " && !IsP(ch(i)) && ch(i) != "ˈ") { tot += dur[i]; sylN++; }
            // Rescales so the counted slots average 1. Example: 4 slots summing 5 gives scale 0.8.
            // Stress-mark slots are scaled too but were not counted.
            double scale = sylN > 0 ? sylN / tot : 1;
            for (int i = 1; i < n - 1; i++) if (ch(i) != " " && !IsP(ch(i))) dur[i] = (float)(dur[i] * scale);

            // The gap comes from the last token; an unknown ending gives 250.
            double gap = Gap.TryGetValue(ch(n - 2), out var gg) ? r.Range(gg[0], gg[1]) * prof.pause : 250;
            return new Part { ids = ids, dur = dur, dadd = dadd, tp = tp, gain = gain, gap = gap };
        }

        static float[] Fill(int n, float v) { var a = new float[n]; for (int i = 0; i < n; i++) a[i] = v; return a; }

        internal static List<Part> PlanLine(string text, Prof prof, long seed)
        {
            // Separate streams for general jitter, swear handling and contour picks, plus a fourth
            // for Dress. The same seed therefore reproduces the same plan. The streams run on
            // across parts, so a part's draws depend on the parts before it.
            var r = new Rng(seed); var rs = new Rng(seed * 7 + 3); var rc = new Rng(seed * 11 + 5);
            text = Dress(text, prof, new Rng(seed * 3 + 1));
            // The chunk argument to Front.Parts switches on text longer than 220 characters.
            int chunk = text.Length > 220 ? 0 : -1;
            var plan = new List<Part>();
            foreach (string t in Front.Parts(text, chunk))
            {
                var part = PlanPart(t, prof, r, rs, rc);
                // Speed is tempo jittered by up to ±tj. Example: tempo 1, tj 0.1 gives 0.9–1.1.
                part.speed = prof.tempo * (1 + (r.Next() * 2 - 1) * prof.tj);
                plan.Add(part);
            }
            var last = plan.LastOrDefault();
            // Creak applies to the last part only, and never for mid phrases.
            if (last != null && r.Next() < (prof.mid ? 0 : prof.creak))
            {
                // Starts at the last real slot and steps back over ids in the listed set, then
                // lowers the last three slots it reaches to 0.86.
                int e = last.ids.Length - 2;
                while (e > 1 && new long[]{5,6,7,8,12}.Contains(last.ids[e])) e--;
                for (int i = Math.Max(1, e - 2); i <= e; i++) last.tp[i] = (float)(last.tp[i] * 0.86);
            }
            return plan;
        }

        // ---- выражение ----
        static int VowCount(string s) { return Regex.Matches(s, "[аеєиіїоуюя]", RegexOptions.IgnoreCase).Count; }
        static bool EndsP(string s) { return Regex.IsMatch(s, "[,.!?…:]$"); }

        /// <summary>
        /// Adds spoken texture to raw text before phonetic conversion. It inserts fillers, may
        /// repeat a short word, and may add an opener, laugh tag or tic. It also rewrites a laugh
        /// pattern into ¤ punch tokens. Profiles without fillers skip all of it, openers and tics
        /// included.
        /// </summary>
        internal static string Dress(string text, Prof prof, Rng r)
        {
            if (prof.fillers == null) return text;
            var w = Regex.Split(text.Trim(), "\\s+").ToList();
            bool swears = w.Any(x => Swear.IsMatch(Regex.Replace(x.ToLowerInvariant(), "[^\\p{L}]", "")));
            // Once the line already contains a swear word, a pick starting with "бля" is swapped
            // for the array's first entry.
            Func<string[], string> pf = a => { string p = r.Pick(a); return (swears && p.StartsWith("бля")) ? a[0] : p; };
            int added = 0;
            // Walks backwards so an insertion at i does not shift the earlier words still to
            // visit. A filler goes between w[i−1] and w[i], and never before the first or after
            // the last word.
            for (int i = w.Count - 2; i >= 1; i--)
            {
                if (added >= prof.maxFill) break;
                // After a comma only clause fillers are tried; when that roll fails, no ordinary
                // filler is placed there either.
                if (prof.clauseFillers != null && w[i - 1].EndsWith(","))
                {
                    if (r.Next() < prof.cfill) { w.Insert(i, pf(prof.clauseFillers)); added++; }
                }
                else if (!EndsP(w[i - 1]) && VowCount(w[i - 1]) >= 2 && VowCount(w[i]) >= 2 && !(r.Next() >= prof.fill))
                { w.Insert(i, pf(prof.fillers)); added++; }
            }
            if (prof.rep > 0 && r.Next() < prof.rep)
            {
                // The repeat candidate is a short word (at most one vowel) at line start or after
                // a punctuated word. It is duplicated in front of itself with punctuation removed
                // and "…" added.
                var cands = Enumerable.Range(0, w.Count).Where(k => (k == 0 || EndsP(w[k - 1])) && VowCount(w[k]) <= 1 && !EndsP(w[k])).ToArray();
                if (cands.Length > 0)
                {
                    int pk = r.Pick(cands);
                    w.Insert(pk, Regex.Replace(w[pk], "[!?.,…]", "") + "…");
                }
            }
            // The former first word loses its capital once an opener goes in front.
            if (prof.openers != null && r.Next() < prof.open) w[0] = r.Pick(prof.openers) + " " + char.ToLowerInvariant(w[0][0]) + w[0].Substring(1);
            // Each matching laugh word becomes two ¤-marked tokens, which PlanPart raises as punch
            // words.
            string text2 = Regex.Replace(string.Join(" ", w), "(^|\\s)[Хх]е-хе[.!]?", " ¤хе́ ¤хе́.").Trim();
            // Laughs are only appended to lines ending in "!".
            if (prof.laugh > 0 && Regex.IsMatch(text2, "!\\s*$") && r.Next() < prof.laugh) text2 = text2 + " " + r.Pick(prof.laughTags);
            // A tic goes before or after the line with equal odds.
            if (prof.tic > 0 && r.Next() < prof.tic) text2 = r.Next() < 0.5 ? prof.ticTag + " " + text2 : text2 + " " + prof.ticTag;
            return text2;
        }

        /// <summary>Тире внутри фразы: если часть до или после тире коротка, её слово получает метку ¦
        /// (до тире — последнее, после тире — последнее многосложное), а тире нормализуется.</summary>
        static readonly Regex DashPair = new Regex(@"(^|[.!?…,:]\s*)([^.!?…,:—–]*?\S)\s[—–-]\s([^.!?…,:—–]+?)(?=[.!?…]|$)");

        static int Words(string s) { return s.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length; }

        internal static string MarkDash(string t)
        {
            return DashPair.Replace(t, m => {
                string a = m.Groups[2].Value, b = m.Groups[3].Value;
                // Example: one word before the dash and two after sets both A and B, so both sides
                // get ¦. Two words before and three after sets neither, and the text is left
                // exactly as it was.
                int ar = Words(a), br = Words(b);
                // А: короткая часть перед тире; В: короткая часть после тире
                bool A = ar == 1 && br <= 4 || (ar == 2 && br == 1), B = br == 1 || (ar == 1 && br <= 3);
                if (!A && !B) return m.Value;
                if (A) a += "¦";
                if (B)
                {
                    var toks = Regex.Matches(b, "[\\p{L}'́]+").Cast<Match>().ToList();
                    // The ¦ goes after the last word with two or more vowels, or after the last
                    // word when none qualify.
                    var loud = toks.LastOrDefault(x => VowCount(x.Value) >= 2) ?? toks.LastOrDefault();
                    if (loud != null) b = b.Substring(0, loud.Index + loud.Length) + "¦" + b.Substring(loud.Index + loud.Length);
                }
                // Any dash variant with its spaces is rewritten as " — ".
                return m.Groups[1].Value + a + " — " + b;
            });
        }

        internal static List<Beat> Beats(string text, Prof prof, long seed)
        {
            var beats = new List<Beat>();
            text = MarkDash(text);
            // A dash followed by the word в/В becomes an ellipsis with у/У; every other spaced
            // dash becomes "… ".
            string t2 = Regex.Replace(text, "\\s[—–-]\\s+([Вв])(?=\\s)", m => "… " + (m.Groups[1].Value == "В" ? "У" : "у"));
            t2 = Regex.Replace(t2, "\\s[—–-]\\s", "… ");
            string core = Regex.Replace(t2, "[.!?…]+\\s*$", "");
            // cut is the last sentence break inside the line, once trailing end marks are ignored.
            int cut = Math.Max(Math.Max(core.LastIndexOf('.'), core.LastIndexOf('!')), Math.Max(core.LastIndexOf('?'), core.LastIndexOf('…')));
            int comma = t2.LastIndexOf(',');
            // Only a comma after that break starts a tail. When there is no comma, both values are
            // −1 and the tail stays empty.
            string tail = comma > cut ? t2.Substring(comma + 1).Trim() : "";
            // A tail of three or more words may become its own beat, using a dedicated seed
            // stream. The head beat keeps its comma, is marked mid and is followed by a 300 gap.
            if (prof.endBeat > 0 && Words(tail) >= 3 && new Rng(seed * 11 + 7).Next() < prof.endBeat)
            {
                beats.Add(new Beat { t = t2.Substring(0, comma + 1).Trim(), gap = 300, mid = true });
                beats.Add(new Beat { t = tail, gap = 0 });
            }
            else beats.Add(new Beat { t = t2.Trim(), gap = 0 });
            return beats;
        }
    }
}
