/*
 * Turns text into 24 kHz mono speech by running an ONNX model over a voice's 256-float embedding
 * and the token parts that Front and Rhythm plan. Say clones and adjusts the profile from the
 * voice's delivery multipliers, then splits text into beats and each beat into parts. It runs each
 * part through Run, applies per-phoneme Gain with the frame counts Run returns, trims with Edges,
 * and joins parts with silent gaps. The joined audio then goes through the spectral Gate, the
 * optional radio effect and Level. Trace and TraceWav are static, so they are shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
namespace RavenVoice {
  internal sealed class Synth : IDisposable {
    const int SR = 24000;
    /// <summary>
    /// The memory arena is on only when GlobalMemoryStatusEx reports at least 12 GiB; if the query
    /// fails, TotalRamGb returns 0 and the arena stays off.
    /// </summary>
    internal static readonly bool Arena = TotalRamGb() >= 12;
    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx([In, Out] MemStatus m);
    /// <summary>
    /// Length must be preset to the struct size: two uints (8 bytes) plus seven ulongs (56 bytes)
    /// make 64.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] sealed class MemStatus { public uint Length = 64; public uint Load; public ulong Total, Avail, PageTotal, PageAvail, VirtTotal, VirtAvail, ExtAvail; }
    /// <summary>
    /// Any exception, such as kernel32 being unavailable, yields 0 rather than failing
    /// construction.
    /// </summary>
    static double TotalRamGb() { try { var m = new MemStatus(); return GlobalMemoryStatusEx(m) ? m.Total / 1073741824.0 : 0; } catch { return 0; } }
    readonly InferenceSession sess;
    internal readonly List<float[]> Voices = new List<float[]>();
    internal readonly List<float> Pitch = new List<float>();
    internal readonly List<float> Fx = new List<float>();
    internal readonly List<float[]> Delivery = new List<float[]>();
    /// <summary>
    /// ModelMs and GateMs hold the timings of the most recent Say call only.
    /// </summary>
    internal long ModelMs, GateMs; internal static List<string> Trace; internal static string TraceWav;
    internal Synth(string dir, int threads) {
      var opt = new SessionOptions { IntraOpNumThreads = threads, InterOpNumThreads = 1, GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL, EnableCpuMemArena = Arena, EnableMemoryPattern = false };
      sess = new InferenceSession(Path.Combine(dir, "model.onnx"), opt);
      using (var r = new BinaryReader(File.OpenRead(Path.Combine(dir, "voices.bin")))) {
        int first = r.ReadInt32();
        // The header packs both the count and the format: a positive value is a plain count, a
        // negative value adds an effect float, and -100000 or below also adds five delivery
        // floats. For example, -100003 gives 3 full records, -3 gives 3 records with effect, and 3
        // gives 3 plain records.
        bool extFx = first < 0, extDel = first <= -100000;
        int n = extDel ? -first - 100000 : Math.Abs(first);
        for (int b = 0; b < n; b++) {
          var v = new float[256];
          for (int j = 0; j < 256; j++) v[j] = r.ReadSingle();
          // Each record is read in order as 256 embedding floats, pitch, the optional effect
          // level, then the optional delivery floats.
          Voices.Add(v); Pitch.Add(r.ReadSingle()); Fx.Add(extFx ? r.ReadSingle() : 0f);
          // Defaults of 1 make Say's delivery multipliers a no-op for files without delivery data.
          var del = new float[] { 1, 1, 1, 1, 1 };
          if (extDel) for (int i = 0; i < 5; i++) del[i] = r.ReadSingle();
          Delivery.Add(del);
        }
      }
      Rhythm.LoadContours(Path.Combine(dir, "contours.tsv"));
    }
    public void Dispose() { sess.Dispose(); }
    /// <summary>
    /// Token ids, dur, dadd and tp must all have length L. The audio is cut to audio_lengths, and
    /// frames takes the duration encoder's per-token frame counts, which Gain uses to place each
    /// phoneme's weight.
    /// </summary>
    float[] Run(Part p, float[] voice, double into, float pitch, out long[] frames) {
      int L = p.ids.Length;
      var input = new List<NamedOnnxValue> {
        NamedOnnxValue.CreateFromTensor("tokens", new DenseTensor<long>(p.ids, new[] { 1, L })),
        NamedOnnxValue.CreateFromTensor("voice", new DenseTensor<float>(voice, new[] { 1, 256 })),
        NamedOnnxValue.CreateFromTensor("speed", new DenseTensor<float>(new[] { (float)p.speed }, new[] { 1 })),
        NamedOnnxValue.CreateFromTensor("intonation", new DenseTensor<float>(new[] { (float)into }, new[] { 1 })),
        NamedOnnxValue.CreateFromTensor("pitch", new DenseTensor<float>(new[] { pitch }, new[] { 1 })),
        NamedOnnxValue.CreateFromTensor("dur", new DenseTensor<float>(p.dur, new[] { 1, L })),
        NamedOnnxValue.CreateFromTensor("dadd", new DenseTensor<float>(p.dadd, new[] { 1, L })),
        NamedOnnxValue.CreateFromTensor("tpitch", new DenseTensor<float>(p.tp, new[] { 1, L }))
      };
      using (var res = sess.Run(input)) {
        var a = res.First(r => r.Name == "audio").AsTensor<float>().ToArray();
        long count = res.First(r => r.Name == "audio_lengths").AsTensor<long>().ToArray()[0];
        frames = res.First(r => r.Name == "/duration_encoder/Cast_output_0").AsTensor<long>().ToArray();
        // Min guards against a reported length longer than the returned tensor.
        var y = new float[Math.Min(count, a.Length)]; Array.Copy(a, y, y.Length); return y;
      }
    }
    const double SpeechDb = -19.0;  // Every segment is held to the same speech level
    internal float[] Say(string text, Prof baseProf, int voice, long seed) {
      var v = Voices[voice]; float pitch = Pitch[voice]; var del = Delivery[voice];
      // Cloning keeps the caller's profile unchanged.
      baseProf = baseProf.Clone();
      // Delivery order is tempo, intonation, emphasis, pause, rroll. Emphasis is scaled as a
      // deviation from 1, so emph 1.4 with del[2] 0.5 becomes 1.2.
      baseProf.tempo *= del[0]; baseProf.into *= del[1]; baseProf.emph = 1 + (baseProf.emph - 1) * del[2]; baseProf.pause *= del[3]; baseProf.rroll *= del[4];
      Rhythm.Calm(baseProf);
      // Character follows the voice.
      baseProf.character = Rhythm.CharOf(voice);
      var all = new List<float[]>(); var sw = Stopwatch.StartNew(); long m = 0;
      var beats = Rhythm.Beats(Front.Stress(Front.Normalize(text)), baseProf, seed);
      for (int bi = 0; bi < beats.Count; bi++) {
        var beat = beats[bi];
        // Each beat gets its own profile copy so its mid value does not leak into later beats.
        var lineProf = baseProf.Clone(); lineProf.mid = beat.mid;
        // Offsetting the seed by the beat index gives each beat different but repeatable planning.
        var parts = Rhythm.PlanLine(beat.t, lineProf, seed + bi);
        for (int k = 0; k < parts.Count; k++) {
          long t0 = sw.ElapsedMilliseconds;
          long[] a;
          var w = Run(parts[k], v, lineProf.into, pitch, out a);
          // Only model inference time is counted; tracing, gain and trimming are excluded.
          m += sw.ElapsedMilliseconds - t0;
          if (Trace != null) {
            Trace.Add(string.Join(",", parts[k].ids) + "|" + string.Join(",", a));
          }
          if (TraceWav != null) WriteWav(TraceWav + "_" + bi + "_" + k + ".wav", w);
          w = Gain(w, a, parts[k].gain);
          all.Add(Edges(w));
          // A gap follows every part except the last of a beat; at 24 samples per millisecond, a
          // 150 ms gap is 3600 zero samples.
          if (k < parts.Count - 1) all.Add(new float[(int)Math.Round(SR / 1000.0 * parts[k].gap)]);
        }
        if (beat.gap > 0) all.Add(new float[(int)Math.Round(SR / 1000.0 * beat.gap)]);
      }
      long t2 = sw.ElapsedMilliseconds;
      // Gating the whole concatenation lets the noise estimate draw on every segment and gap.
      var audio = Gate(Cat(all));
      GateMs = sw.ElapsedMilliseconds - t2;
      ModelMs = m;
      // The per-voice radio effect sits between synthesis and the loudness pass, so
      // leveling happens last, against the audio as it will be heard.
      if (Fx[voice] > 0f) audio = RavenFx.Apply(audio, Fx[voice]);
      Level(audio);
      return audio;
    }
    /// <summary>
    /// The signal is measured in 480-sample blocks (20 ms), and only blocks with a mean square
    /// above 1e-4 (-40 dBFS) count as speech. The gain brings their average to SpeechDb but is
    /// capped so the peak stays at 0.95. For example, a mean square of 0.001 (-30 dB) wants about
    /// 3.55x, but a peak of 0.5 caps it at 1.9x. A trailing partial block is ignored.
    /// </summary>
    static void Level(float[] y) {
      double meanSq = 0; int cnt = 0;
      for (int i = 0; i + 480 <= y.Length; i += 480) {
        double ms = 0; for (int j = i; j < i + 480; j++) ms += y[j] * y[j]; ms /= 480;
        if (ms > 1e-4) { meanSq += ms; cnt++; }
      }
      float peak = Peak(y);
      // Silence or all-quiet audio is returned unchanged.
      if (cnt == 0 || peak < 1e-9) return;
      float g = (float)Math.Min(Math.Pow(10, (SpeechDb - 10 * Math.Log10(meanSq / cnt)) / 20), 0.95 / peak);
      for (int i = 0; i < y.Length; i++) y[i] *= g;
    }
    static float Peak(float[] a) { float p = 0; foreach (var x in a) p = Math.Max(p, Math.Abs(x)); return p; }
    static float[] Cat(List<float[]> ch) {
      var o = new float[ch.Sum(c => c.Length)]; int i = 0; foreach (var c in ch) { Array.Copy(c, 0, o, i, c.Length); i += c.Length; } return o;
    }
    // Per-phoneme amplitude weight, smoothed forwards and backwards, then kept below clipping.
    static float[] Gain(float[] a, long[] frames, float[] gain) {
      // When every gain is 1, the input array itself is returned.
      bool moved = false; foreach (var x in gain) if (x != 1) { moved = true; break; }
      if (!moved) return a;
      var g = new float[a.Length]; for (int i = 0; i < g.Length; i++) g[i] = 1f;
      int pos = 0;
      for (int k = 0; k < frames.Length; k++) {
        // Each model frame covers 600 samples (25 ms). Tokens beyond the gain array get 1, and
        // samples past the last frame keep 1.
        int end = (int)Math.Min(a.Length, pos + frames[k] * 600L);
        for (int i = pos; i < end; i++) g[i] = k < gain.Length ? gain[k] : 1f;
        pos = end;
      }
      // A one-pole filter with coefficient 0.004 (about 250 samples, roughly 10 ms) runs forward
      // and then backward, so the smoothing lags in neither direction.
      for (int pass = 0; pass < 2; pass++) {
        float s = g[pass == 1 ? g.Length - 1 : 0];
        for (int i = 0; i < g.Length; i++) {
          int j = pass == 1 ? g.Length - 1 - i : i;
          s += (g[j] - s) * 0.004f;
          g[j] = s;
        }
      }
      var o = new float[a.Length]; float m = 0;
      for (int i = 0; i < a.Length; i++) { o[i] = a[i] * g[i]; m = Math.Max(m, Math.Abs(o[i])); }
      // When the weighted part peaks above 0.97, the whole part is scaled down so its peak is
      // exactly 0.97.
      if (m > 0.97f) for (int i = 0; i < o.Length; i++) o[i] *= 0.97f / m;
      return o;
    }
    /// <summary>
    /// Leading and trailing samples below 0.004 are trimmed. The result keeps 600 samples (25 ms)
    /// before the first loud sample and 1440 (60 ms) after the last, clamped to the array. An empty
    /// input gives an empty output.
    /// </summary>
    static float[] Edges(float[] a) {
      int s = 0, e = a.Length - 1;
      while (s < e && Math.Abs(a[s]) < 0.004f) s++;
      while (e > s && Math.Abs(a[e]) < 0.004f) e--;
      int s2 = Math.Max(0, s - 600), e2 = Math.Min(a.Length, e + 1440);
      var o = new float[Math.Max(0, e2 - s2)]; Array.Copy(a, s2, o, 0, o.Length);
      // The last 600 samples ramp linearly, and the final sample is multiplied by 0.
      for (int i = 0; i < 600 && i < o.Length; i++) o[o.Length - 1 - i] *= (float)i / 600;
      return o;
    }
    /// <summary>
    /// Gate is a short-time Fourier transform with a 1024-point Hann window and a 256-sample hop
    /// (75% overlap), with N zeros of padding on each side.
    /// </summary>
    static float[] Gate(float[] x, double strength = 1.6, double floor = 0.12) {
      int N = 1024, half = N / 2, H = 256;
      var win = new double[N]; for (int i = 0; i < N; i++) win[i] = .5 - .5 * Math.Cos(2 * Math.PI * i / (N - 1));
      var xp = new double[x.Length + N * 2]; for (int i = 0; i < x.Length; i++) xp[N + i] = x[i];
      int frames = (xp.Length - N) / H + 1, bins = half + 1;
      var re = new double[frames][]; var im = new double[frames][]; var mag = new double[frames][];
      var tr = new double[N]; var ti = new double[N];
      for (int f = 0; f < frames; f++) {
        for (int i = 0; i < N; i++) { tr[i] = xp[f * H + i] * win[i]; ti[i] = 0; }
        Fft(tr, ti, false);
        re[f] = new double[bins]; im[f] = new double[bins]; mag[f] = new double[bins];
        for (int k = 0; k < bins; k++) { re[f][k] = tr[k]; im[f][k] = ti[k]; mag[f][k] = Math.Sqrt(tr[k] * tr[k] + ti[k] * ti[k]); }
      }
      var noise = new double[bins];
      var col = new double[frames];
      // The noise level of each bin is the 12th percentile of its magnitudes over all frames,
      // linearly interpolated; with 101 frames, r is 12, which picks col[12].
      for (int k = 0; k < bins; k++) { for (int f = 0; f < frames; f++) col[f] = mag[f][k]; Array.Sort(col); double r = .12 * (frames - 1); int f0 = (int)Math.Floor(r), f1 = Math.Min(frames - 1, f0 + 1); noise[k] = col[f0] + (col[f1] - col[f0]) * (r - f0); }
      var suppress = new double[frames][];
      for (int f = 0; f < frames; f++) {
        suppress[f] = new double[bins];
        // If the magnitude equals the noise, s is 1.6, so 1 - 2.56 clamps to floor 0.12; if the
        // magnitude is 4x the noise, s is 0.4 and the bin keeps 0.84.
        for (int k = 0; k < bins; k++)
          { double s = strength * noise[k] / (mag[f][k] + 1e-9); suppress[f][k] = Math.Max(floor, Math.Min(1, 1 - s * s)); }
      }
      var smooth = new double[frames][];
      for (int f = 0; f < frames; f++) {
        smooth[f] = new double[bins];
        for (int k = 0; k < bins; k++) {
          double sum = 0;
          // Neighbors are clamped at the edges, so border cells are counted more than once in the
          // 3x5 average.
          for (int df = -1; df <= 1; df++) for (int dk = -2; dk <= 2; dk++)
            { int ff = Math.Min(frames - 1, Math.Max(0, f + df)), kk = Math.Min(bins - 1, Math.Max(0, k + dk)); sum += suppress[ff][kk]; }
          smooth[f][k] = sum / 15.0;
        }
      }
      var outp = new double[xp.Length]; var wsum = new double[xp.Length];
      for (int f = 0; f < frames; f++) {
        for (int k = 0; k < bins; k++) { tr[k] = re[f][k] * smooth[f][k]; ti[k] = im[f][k] * smooth[f][k]; }
        // The mirrored bins are rebuilt as conjugates so the inverse transform is real; bins 0 and
        // half are kept as they are.
        for (int k = 1; k < half; k++) { tr[N - k] = tr[k]; ti[N - k] = -ti[k]; }
        Fft(tr, ti, true);
        // The inverse FFT is unscaled, hence the division by N. The window is applied again on
        // synthesis, and wsum collects the squared window for normalization.
        for (int i = 0; i < N; i++) { outp[f * H + i] += tr[i] / N * win[i]; wsum[f * H + i] += win[i] * win[i]; }
      }
      var o = new float[x.Length];
      // Offsetting by N skips the leading padding.
      for (int i = 0; i < x.Length; i++) o[i] = (float)(outp[N + i] / Math.Max(wsum[N + i], 1e-6));
      return o;
    }
    /// <summary>
    /// Fft is an in-place radix-2 transform, so n must be a power of two; the inverse is left
    /// unscaled.
    /// </summary>
    static void Fft(double[] re, double[] im, bool inverse) {
      int n = re.Length;
      // This loop reorders the elements into bit-reversed index order before the butterflies.
      for (int i = 1, j = 0; i < n; i++) { int b = n >> 1; for (; (j & b) != 0; b >>= 1) j ^= b; j ^= b; if (i < j) { double t = re[i]; re[i] = re[j]; re[j] = t; t = im[i]; im[i] = im[j]; im[j] = t; } }
      for (int len = 2; len <= n; len <<= 1) {
        double ang = 2 * Math.PI / len * (inverse ? 1 : -1);
        double wr = Math.Cos(ang), wi = Math.Sin(ang);
        for (int i = 0; i < n; i += len) {
          double cr = 1, ci = 0;
          for (int k = 0; k < len / 2; k++) {
            int a = i + k, b = i + k + len / 2;
            double xr = re[b] * cr - im[b] * ci, xi = re[b] * ci + im[b] * cr;
            re[b] = re[a] - xr; im[b] = im[a] - xi; re[a] += xr; im[a] += xi;
            // The twiddle factor is advanced by complex rotation instead of calling cos and sin
            // for each k.
            double nc = cr * wr - ci * wi; ci = cr * wi + ci * wr; cr = nc;
          }
        }
      }
    }
    /// <summary>
    /// WriteWav writes 16-bit mono PCM at SR, with a byte rate of 48000 (24000 x 2) and a block
    /// align of 2. The RIFF size is 36 plus the data bytes.
    /// </summary>
    internal static void WriteWav(string path, float[] a) {
      using (var w = new BinaryWriter(File.Create(path))) {
        w.Write(new[] { 'R', 'I', 'F', 'F' }); w.Write(36 + a.Length * 2);
        w.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' }); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(SR); w.Write(48000); w.Write((short)2); w.Write((short)16); w.Write(new[] { 'd', 'a', 't', 'a' }); w.Write(a.Length * 2);
        // Samples beyond ±1 are clamped to the 16-bit range instead of wrapping.
        foreach (var x in a) w.Write((short)Math.Max(-32768, Math.Min(32767, Math.Round(x * 32767f))));
      }
    }
  }
}
