/*
 * Runs a text-to-speech worker that loads its dictionaries and synthesiser once, then reads
 * tab-separated commands from stdin and answers each on one stdout line. A background reader
 * thread feeds lines into a queue and records DROP marks in a shared set. The main thread then
 * handles PING, FRAMES, PLAN, STRESS and SAY one at a time, in arrival order. RavenFx is a
 * self-contained 24 kHz effect chain that shifts pitch, filters, compresses and applies tremolo to
 * a sample buffer. Prof holds per-speaker tuning, Part and Beat carry planning results, and Rng is
 * a small seeded generator.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace RavenVoice
{
    // Persistent TTS worker: loads the ONNX model once, then serves
    // "SAY\t<item>\t<profile>\t<voice>\t<firstChunk>\t<wavPath>\t<text>" lines on stdin, answering
    // "OK\t<item>\t<ms>\t<secs>\t<modelMs>/<gateMs>" (audio is written to wavPath) or "ERR\t<item>\t<msg>".
    internal static class Program
    {
        /// <summary>
        /// Arguments are read as flag/value pairs, and the loop bound guarantees a value follows
        /// each flag. Unknown flags are skipped one token at a time. A non-numeric --threads leaves
        /// cores at 0 through TryParse, which Math.Max later raises to 1.
        /// </summary>
        private static int Main(string[] args)
        {
            string data = AppDomain.CurrentDomain.BaseDirectory;
            string user = null;
            int cores = 4;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--data") data = args[++i];
                else if (args[i] == "--threads") int.TryParse(args[++i], out cores);
                else if (args[i] == "--user") user = args[++i];
                else if (args[i] == "--unknown") Front.UnknownLog = args[++i];
            }
            // Both directions use UTF-8 without a byte-order mark, so Cyrillic text round-trips
            // and no BOM precedes READY. AutoFlush pushes every reply to the parent immediately.
            Console.InputEncoding = new UTF8Encoding(false);
            var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            // Lowering priority can throw where it is not permitted, and the worker carries on at
            // normal priority.
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            var sw = Stopwatch.StartNew();
            Synth s;
            // Any failure while loading or warming up is reported as ERR with item 0 and exit code
            // 1, before READY is ever sent.
            try
            {
                Front.LoadVocab(Path.Combine(data, "vocab.txt"));
                Front.LoadStress(Path.Combine(data, "stress_dict.tsv"), true);
                if (user != null) Front.LoadStress(user, true);   // user dictionary, optional
                s = new Synth(data, Math.Max(1, cores));
                s.Say("Ну що ж.", Prof.Hugin(), 0, 1);      // warm-up
            }
            catch (Exception e)
            {
                stdout.WriteLine("ERR\t0\tload: " + e.Message.Replace('\n', ' '));
                return 1;
            }
            // READY carries the load time in milliseconds, the Synth mode and the thread count,
            // e.g. "READY\t812\tlean 4t".
            stdout.WriteLine("READY\t" + sw.ElapsedMilliseconds + "\t" + (Synth.Arena ? "arena" : "lean") + " " + cores + "t");

            // Reader thread: work already handed to ONNX Runtime cannot be cancelled, but a
            // queued SAY superseded by an interrupt is dropped instead of delaying the new
            // turn. "DROP\t<item>" marks a queued SAY dead.
            var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            var queue = new BlockingCollection<string>();
            // Shared by the reader thread and the main loop, and always accessed under a lock on
            // the set itself.
            var dropped = new HashSet<string>();
            var reader = new Thread(() =>
            {
                try
                {
                    string l;
                    while ((l = stdin.ReadLine()) != null)
                    {
                        if (l.StartsWith("DROP\t"))
                        {
                            // Once more than 500 marks are pending, the set is emptied before the
                            // new mark is added, so marks for items that never arrive cannot pile
                            // up; any other pending marks are forgotten.
                            lock (dropped) { if (dropped.Count > 500) dropped.Clear(); dropped.Add(l.Substring(5)); }
                            continue;
                        }
                        queue.Add(l);
                    }
                }
                catch { }
                // Runs on end of input or on a read error, and ends the consuming loop below,
                // which leads to Dispose and exit code 0.
                queue.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            foreach (string f in queue.GetConsumingEnumerable())
            {
                if (f == "PING") { stdout.WriteLine("PONG"); continue; }
                if (f.StartsWith("FRAMES\t"))
                {
                    try
                    {
                        string[] p = f.Split('\t');       // FRAMES \t prof \t voice \t cs \t text
                        Synth.Trace = new List<string>();
                        Synth.TraceWav = p.Length > 5 ? p[5] : null;
                        // The voice index is clamped into range: with 4 voices, -3 becomes 0 and
                        // 99 becomes 3.
                        s.Say(p[4], Prof.Of(p[1]), Math.Min(s.Voices.Count - 1, Math.Max(0, int.Parse(p[2]))),
                              long.Parse(p[3]));
                        // Replies with whatever Say left in the static trace list, joined by ';'.
                        // The finally block clears both statics so later SAY commands run without
                        // tracing.
                        stdout.WriteLine("FRAMES\t" + string.Join(";", Synth.Trace));
                    }
                    catch (Exception e) { stdout.WriteLine("FRAMES\terr " + e.Message.Replace('\n', ' ')); }
                    finally { Synth.Trace = null; Synth.TraceWav = null; }
                    continue;
                }
                if (f.StartsWith("PLAN\t"))
                {
                    // Print the phoneme plan of a text without synthesising it.
                    try { stdout.WriteLine("PLAN\t" + Plan(f.Split('\t'))); }
                    catch (Exception e) { stdout.WriteLine("PLAN\terr " + e.Message.Replace('\n', ' ')); }
                    continue;
                }
                if (f.StartsWith("STRESS\t"))
                {
                    // Normalise and accent the text, echo it back.
                    stdout.WriteLine("STRESS\t" + Front.Stress(Front.Normalize(f.Substring(7))));
                    continue;
                }
                var fields = f.Split('\t');
                // Malformed or unknown lines get no reply at all. Text containing further tabs is
                // cut at the first one, because only fields[6] is spoken.
                if (fields.Length < 7 || fields[0] != "SAY") continue;
                string item = fields[1];
                // Remove both tests and consumes the mark, so one DROP cancels exactly one queued
                // SAY with that item.
                lock (dropped) { if (dropped.Remove(item)) continue; }   // superseded turn
                try
                {
                    // The reported milliseconds cover parsing, synthesis and writing the wav.
                    sw.Restart();
                    int vi = int.Parse(fields[3]);
                    long chunk = long.Parse(fields[4]);
                    float[] o = s.Say(fields[6], Prof.Of(fields[2]), Math.Min(s.Voices.Count - 1, Math.Max(0, vi)), chunk);
                    Synth.WriteWav(fields[5], o);
                    // Seconds assume 24000 samples per second, so 36000 samples give "1.50". The
                    // invariant culture keeps the decimal point a '.' on any locale.
                    stdout.WriteLine("OK\t" + item + "\t" + sw.ElapsedMilliseconds + "\t" + (o.Length / 24000.0).ToString("0.00", CultureInfo.InvariantCulture)
                        + "\t" + s.ModelMs + "/" + s.GateMs);
                }
                catch (Exception e) { stdout.WriteLine("ERR\t" + item + "\t" + e.Message.Replace('\n', ' ').Replace('\t', ' ')); }
            }
            s.Dispose();
            return 0;
        }

        /// <summary>
        /// For each beat the profile is cloned so that setting mid does not leak into later beats.
        /// Each beat is seeded with chunk + k, making plans differ per beat yet stay repeatable.
        /// Every part is printed as ids|dur|dadd|tp|speed followed by ';'.
        /// </summary>
        private static string Plan(string[] p)      // PLAN \t prof \t cs \t text
        {
            Prof prof = Prof.Of(p[1]);
            long chunk = long.Parse(p[2]);
            var b = new StringBuilder();
            var inv = CultureInfo.InvariantCulture;
            List<Beat> beats = Rhythm.Beats(p[3], prof, chunk);
            for (int k = 0; k < beats.Count; k++)
            {
                Prof bp = prof.Clone();
                bp.mid = beats[k].mid;
                foreach (Part part in Rhythm.PlanLine(beats[k].t, bp, chunk + k))
                {
                    b.Append(string.Join(",", part.ids)).Append('|');
                    b.Append(string.Join(",", Array.ConvertAll(part.dur, x => x.ToString("0.###", inv)))).Append('|');
                    b.Append(string.Join(",", Array.ConvertAll(part.dadd, x => x.ToString("0.###", inv)))).Append('|');
                    b.Append(string.Join(",", Array.ConvertAll(part.tp, x => x.ToString("0.###", inv)))).Append('|');
                    b.Append(part.speed.ToString("0.####", inv)).Append(';');
                }
            }
            return b.ToString();
        }
    }

    // One-register pass over the finished wav: pitch-preserving time stretch, high-pass,
    // a peak at 1.7 kHz, soft compression with tremolo and a final low-pass.
    internal static class RavenFx
    {
        private const int SR = 24000;
        /// <summary>
        /// Input shorter than 2400 samples (0.1 s) or with amount &lt;= 0 is returned as the same
        /// array. Stretching and then resampling by the same factor leaves the duration near the
        /// original while raising the pitch by that factor, e.g. 1.10 at amount 1.
        /// </summary>
        internal static float[] Apply(float[] x, double amount) // 0..1: 0 = untouched, 1 = showcase
        {
            if (amount <= 0 || x.Length < 2400) return x;
            double a = Math.Min(1, amount);
            double stretch = 1.0 + 0.10 * a;            // length: up to +10 %
            double crunch = 7.0 * a;                    // peak gain, dB
            double trem = 0.15 * a;                     // tremolo depth
            double breath = 0.15 * a;                   // compression drive
            double air = 220.0 * a;                     // high-pass
            // At a = 1 the cutoff is 9000 Hz; at a = 0.5 it would be 18000, so it is clamped to
            // 11900, just under the 12 kHz Nyquist limit.
            double shimTop = Math.Min(11900.0, 9000.0 / a);   // low-pass cutoff
            float[] y = Stretch(x, stretch);
            y = Resample(y, stretch);
            // The high-pass stage is skipped when a < 1/220.
            if (air > 1) Biquad(y, Coef("hp", air, 0, 0));
            Biquad(y, Coef("peak", 1700, 1.4, crunch));

            // The curve keeps |v| = 1 at 1 and lifts small samples by up to 1 + nc. At a = 1, nc =
            // 1.201 and 0.5 becomes about 0.688.
            double nc = breath * 8.0 + 0.001;
            double pwm = 70.0 / SR;
            double trimg = 0.85 / (1.0 + breath * 0.3 + crunch * 0.03);
            for (int n = 0; n < y.Length; n++)
            {
                double v = y[n];
                v = (1 + nc) * v / (1 + nc * Math.Abs(v));      // one compression pass only
                double ph = n * pwm; ph -= Math.Floor(ph);      // 70 Hz tremolo
                // A 70 Hz sawtooth scales the gain from 1 - trem up to 1, e.g. from 0.85 to 1.0 at
                // a = 1.
                v *= 1.0 - trem / 2 + (trem / 2) * (2 * ph - 1);
                y[n] = (float)v;
            }
            Biquad(y, Coef("lp", shimTop, 0, 0));
            // trimg offsets the added loudness: at a = 1 it is 0.85 / 1.255, about 0.677.
            for (int n = 0; n < y.Length; n++) y[n] = (float)(y[n] * trimg);
            return y;
        }

        /// <summary>
        /// Overlap-add stretch with 960-sample Hann frames (40 ms) and a fixed output hop of 480.
        /// The input is read with a hop of 480/f, so it is consumed more slowly and the output
        /// grows by about f. The loop stops once input runs out, leaving any uncovered tail as
        /// zeros.
        /// </summary>
        private static float[] Stretch(float[] x, double f)
        {
            int frame = (int)Math.Round(0.040 * SR), hs = frame / 2;
            int ds = (int)Math.Round(0.012 * SR);
            double step = hs / f;
            int outLen = (int)Math.Floor(x.Length * f) + frame;
            double[] ob = new double[outLen], wnd = new double[outLen];
            double[] win = new double[frame];
            for (int rr = 0; rr < frame; rr++)
                win[rr] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * rr / frame);
            int prev = 0; int s = 0; int pos = 0;
            while (pos + frame < outLen)
            {
                int anc = (int)Math.Round(s * step);
                if (anc + frame + ds >= x.Length) break;
                int best = anc;
                // After the first frame, candidates within ±288 samples (12 ms), in steps of 2,
                // are scored against the input that would naturally follow the previous frame
                // (prev + hs). The score uses every 4th sample to save work, and the best match
                // keeps waveforms aligned across the overlap.
                if (s > 0)
                {
                    double bc = -1e9;
                    int want = prev + hs;
                    for (int d = -ds; d <= ds; d += 2)
                    {
                        int cand = anc + d;
                        if (cand < 0 || cand + frame >= x.Length) continue;
                        double cc = 0;
                        for (int n = 0; n < frame; n += 4) cc += x[cand + n] * (want + n < x.Length ? x[want + n] : 0f);
                        if (cc > bc) { bc = cc; best = cand; }
                    }
                }
                for (int n = 0; n < frame; n++)
                {
                    ob[pos + n] += x[best + n] * win[n];
                    wnd[pos + n] += win[n];
                }
                prev = best; s++; pos += hs;
            }
            float[] o = new float[outLen];
            // Dividing by the summed window weights restores unity gain where frames overlap, and
            // samples with almost no weight are set to 0.
            for (int i = 0; i < outLen; i++) o[i] = (float)(wnd[i] > 1e-3 ? ob[i] / wnd[i] : 0);
            return o;
        }

        /// <summary>
        /// Linear interpolation that reads at a step of f, giving about length / f samples. The
        /// last position interpolates toward 0 past the end.
        /// </summary>
        private static float[] Resample(float[] x, double f)
        {
            int nLen = (int)(x.Length / f);
            float[] o = new float[nLen];
            for (int i = 0; i < nLen; i++)
            {
                double pos = i * f; int k = (int)pos; double fr = pos - k;
                o[i] = (float)(x[k] * (1 - fr) + (k + 1 < x.Length ? x[k + 1] : 0f) * fr);
            }
            return o;
        }

        /// <summary>
        /// Returns normalised coefficients {b0, b1, b2, a1, a2}. "peak" uses A = 10^(gain/40) and
        /// the given q. Any other type uses a fixed Q of 10^0.05 (about 1.122): "lp" gets low-pass
        /// coefficients and every other string gets high-pass ones, with q and gainDb ignored.
        /// </summary>
        private static double[] Coef(string type, double f0, double q, double gainDb)
        {
            double w = 2 * Math.PI * f0 / SR, cw = Math.Cos(w), sw = Math.Sin(w);
            double b0, b1, b2, a0, a1, a2;
            if (type == "peak")
            {
                double A = Math.Pow(10, gainDb / 40), al = sw / (2 * q);
                b0 = 1 + al * A; b1 = -2 * cw; b2 = 1 - al * A; a0 = 1 + al / A; a1 = -2 * cw; a2 = 1 - al / A;
            }
            else
            {
                double alpha = sw / (2 * Math.Pow(10, 0.05));
                if (type == "lp") { b0 = (1 - cw) / 2; b1 = 1 - cw; b2 = (1 - cw) / 2; }
                else { b0 = (1 + cw) / 2; b1 = -(1 + cw); b2 = (1 + cw) / 2; }
                a0 = 1 + alpha; a1 = -2 * cw; a2 = 1 - alpha;
            }
            return new double[] { b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0 };
        }

        private static void Biquad(float[] y, double[] c)
        {
            double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            for (int n = 0; n < y.Length; n++)
            {
                double xn = y[n];
                double yn = c[0] * xn + c[1] * x1 + c[2] * x2 - c[3] * y1 - c[4] * y2;
                x2 = x1; x1 = xn; y2 = y1; y1 = yn;
                y[n] = (float)yn;
            }
        }
    }

    /// <summary>
    /// Tuning values read by the speech front end, plus the speaker key and the mid flag that Plan
    /// sets per beat. Clone is shallow, so the string arrays are shared with the original.
    /// </summary>
    internal sealed class Prof
    {
        public double tempo = 1.0, tj = 0.02;
        public double pause = 1.25, hes = 0.10, final = 1.15;
        public double drawl = 1.9, emph = 1.22, qRise = 1.20, excl = 1.03;
        public double rroll = 1.15, creak = 0.5;
        public double into = 1.84;
        public double decl = 0.08;
        public double fill = 0.0;
        public string[] fillers;
        public int maxFill = 1;
        public double open = 0.0;
        public string[] openers;
        public double rep = 0.0;
        public double funcFast = 0.82;
        public double contentHold = 1.1;
        public double endBeat = 0.5;
        public double swear = 0.0;
        public double laugh = 0.0;
        public string[] laughTags;
        public double tic = 0.0;
        public string ticTag;
        public double cfill = 0.0;
        public string[] clauseFillers;
        public int character = -1;
        public string who = "h";          // the speaker: h/m/n
        public bool mid;
        public Prof Clone() { return (Prof)MemberwiseClone(); }
        public static Prof Of(string k)
        {
            // "m" selects Munin and "n" selects Plain; any other key, including an unknown one,
            // gets Hugin but keeps its own string in who.
            Prof p = k == "m" ? Munin() : k == "n" ? Plain() : Hugin();
            p.who = k;
            return p;
        }
        public static Prof Hugin()
        {
            return new Prof { fill = 0.10, fillers = new[] { "гм~", "м~", "е́~" },
                              open = 0.20, openers = new[] { "Гм~,", "Так,", "Що ж,", "Бач," },
                              tic = 0.10, ticTag = "§кра́." };
        }
        public static Prof Plain() { return new Prof { rroll = 1.0, creak = 0.3 }; }
        public static Prof Munin()
        {
            return new Prof { tempo = 1.10, tj = 0.03, pause = 0.80, hes = 0.08, drawl = 2.2,
                              emph = 1.27, qRise = 1.25, excl = 1.06, rroll = 1.9, creak = 0.2,
                              into = 2.08, decl = 0.10, fill = 0.08,
                              fillers = new[] { "е́~,", "бля," }, clauseFillers = new[] { "коро́че,", "бля," }, cfill = 0.05,
                              open = 0.15, openers = new[] { "Чу́єш,", "Аго́в,", "Е́~,", "Ну́~," },
                              rep = 0.10, laugh = 0.30, laughTags = new[] { "¤хе́ ¤хе́.", "¤хе́ ¤хе́ ¤хе́.", "¤ха́!" }, swear = 0.6 };
        }
    }

    internal sealed class Part
    {
        public long[] ids;
        public float[] dur, dadd, tp, gain;
        public double gap, speed;
    }

    /// <summary>
    /// Plan uses t as the text to plan and copies mid into the cloned profile.
    /// </summary>
    internal sealed class Beat
    {
        public string t;
        public double gap;
        public bool mid;
    }

    internal sealed class Rng
    {
        private long s;
        /// <summary>
        /// The low 32 bits of the seed are mixed with fixed constants and mapped into
        /// 1..2147483646, so the state is never 0, which would repeat forever. The first five
        /// outputs are discarded.
        /// </summary>
        public Rng(long seed)
        {
            uint h = unchecked((uint)seed ^ 0x9E3779B9u);
            h *= 0x85EBCA6Bu;
            s = (h % 2147483646u) + 1; for (int i = 0; i < 5; i++) Next();
        }
        /// <summary>
        /// s stays below 2^31, so s * 16807 fits in a long. The result lies in (0, 1) and never
        /// reaches 1, so Pick's index stays below a.Length; an empty array still throws.
        /// </summary>
        public double Next() { s = s * 16807 % 2147483647; return s / 2.147483647e9; }
        public double Range(double a, double b) { return a + (b - a) * Next(); }
        public T Pick<T>(T[] a) { return a[(int)Math.Floor(Next() * a.Length)]; }
    }
}
