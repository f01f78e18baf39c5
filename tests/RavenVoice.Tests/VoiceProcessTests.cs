/*
 * Runs RavenVoice.exe as a child process and talks to it in tab-separated lines over standard
 * input and output: a READY line at start, then PING, SAY, DROP, STRESS, PLAN and FRAMES. Voice
 * wraps the process: Send writes a line, Read waits for one reply, Ask does both, and End closes
 * the input so the program exits. WavSamples reads back the wavs the program writes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace RavenVoice.Tests
{
    /// <summary>RavenVoice.exe (or another built program) run as the plugin runs it: a process fed
    /// on its standard input.</summary>
    sealed class Voice : IDisposable
    {
        internal static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        internal readonly Process P;
        readonly StreamWriter _in;

        internal Voice(string args = "", string exe = "RavenVoice.exe")
        {
            P = Process.Start(new ProcessStartInfo(Path.Combine(Dir, exe), args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false)
            });
            // A UTF-8 writer without a byte order mark on the raw stream, so the Cyrillic text
            // arrives as UTF-8; AutoFlush sends each line at once, which Ask needs before it
            // waits.
            _in = new StreamWriter(P.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        internal void Send(string line) { _in.WriteLine(line); }
        internal string Ask(string line) { Send(line); return Read(); }

        internal string Read()
        {
            // A reply that does not come within 60 seconds fails the test instead of blocking it.
            var t = P.StandardOutput.ReadLineAsync();
            Assert.True(t.Wait(60000), "no reply");
            return t.Result;
        }

        internal int End()
        {
            // Closing the input ends the program's input, after which it must exit within 30
            // seconds.
            _in.Close();
            Assert.True(P.WaitForExit(30000));
            return P.ExitCode;
        }

        public void Dispose() { if (!P.HasExited) P.Kill(); }

        internal static string Temp(string name) { return Path.Combine(Path.GetTempPath(), "rv_" + Guid.NewGuid().ToString("N") + name); }

        /// <summary>A 24 kHz 16-bit mono wav's sample count.</summary>
        internal static int WavSamples(string path)
        {
            var b = File.ReadAllBytes(path);
            // Assumes the 44-byte PCM header layout: channels at 22, rate at 24, bits per sample
            // at 34, data size in bytes at 40. Halving the size gives 16-bit samples, so 48000
            // bytes give 24000.
            Assert.Equal(new object[] { 1, 24000, 16 }, new object[] { (int)BitConverter.ToInt16(b, 22), BitConverter.ToInt32(b, 24), (int)BitConverter.ToInt16(b, 34) });
            return BitConverter.ToInt32(b, 40) / 2;
        }
    }

    public class VoiceProcessTests
    {
        [Fact]
        public void StartsReadyAndEndsWithItsInput()
        {
            using (var v = new Voice("--threads 2"))
            {
                // The READY fields are a number of ms, then lean or arena with the thread count
                // from --threads.
                Assert.Matches("^READY\t\\d+\t(lean|arena) 2t$", v.Read());
                Assert.Equal("PONG", v.Ask("PING"));
                Assert.Equal(0, v.End());
            }
        }

        [Fact]
        public void MissingDataAnswersLoadErrorAndExitsOne()
        {
            using (var v = new Voice("--data \"" + Path.GetTempPath() + "\""))
            {
                // The temp folder holds no model data, so loading fails; the error carries id 0,
                // as no request came.
                Assert.StartsWith("ERR\t0\tload: ", v.Read());
                Assert.True(v.P.WaitForExit(30000));
                Assert.Equal(1, v.P.ExitCode);
            }
        }

        [Fact]
        public void SayWritesTheWavItReports()
        {
            using (var v = new Voice())
            {
                v.Read();
                // Voice 5 carries an effect amount in the stand-in voices.bin.
                foreach (var say in new[] { "1\th\t0", "2\tm\t5", "3\tn\t30" })
                {
                    string wav = Voice.Temp(".wav");
                    // SAY fields are id, kind, voice, seed 42, wav path and text; the reply's
                    // fourth field is the seconds to two places, so 36000 samples give 1.50.
                    var f = v.Ask("SAY\t" + say + "\t42\t" + wav + "\tПривіт, мандрівнику! Ворон бачить тебе.").Split('\t');
                    Assert.Equal(new[] { "OK", say.Split('\t')[0] }, f.Take(2));
                    Assert.Matches("^\\d+/\\d+$", f[4]);
                    int n = Voice.WavSamples(wav);
                    Assert.True(n > 24000);
                    Assert.Equal((n / 24000.0).ToString("0.00", CultureInfo.InvariantCulture), f[3]);
                    File.Delete(wav);
                }
            }
        }

        [Fact]
        public void BadFieldAnswersErrAndTheNextSayIsAnswered()
        {
            using (var v = new Voice())
            {
                v.Read();
                // A voice field of x gets ERR with id 7, and the program still answers id 8.
                Assert.StartsWith("ERR\t7\t", v.Ask("SAY\t7\th\tx\t1\t" + Voice.Temp(".wav") + "\tПривіт"));
                Assert.StartsWith("OK\t8\t", v.Ask("SAY\t8\th\t1\t1\t" + Voice.Temp(".wav") + "\tПривіт"));
            }
        }

        [Fact]
        public void DropRemovesAQueuedSay()
        {
            using (var v = new Voice())
            {
                v.Read();
                string longText = string.Concat(Enumerable.Repeat("Ворон бачить тебе, мандрівнику, і чекає на дорозі. ", 12));
                // All four lines go out before any reply is read; the long id 1 holds the worker
                // while id 2 is dropped.
                v.Send("SAY\t1\th\t0\t1\t" + Voice.Temp(".wav") + "\t" + longText);
                v.Send("SAY\t2\th\t0\t1\t" + Voice.Temp(".wav") + "\tПривіт");
                v.Send("DROP\t2");
                v.Send("SAY\t3\th\t0\t1\t" + Voice.Temp(".wav") + "\tПривіт");
                Assert.StartsWith("OK\t1\t", v.Read());
                Assert.StartsWith("OK\t3\t", v.Read());
            }
        }

        [Fact]
        public void TextCommandsUseTheUserAndUnknownFiles()
        {
            string user = Voice.Temp(".tsv"), unknown = Voice.Temp(".txt");
            // The user file's воро́н wins over the main dictionary, and only the unknown чорнокрил
            // is logged, read once the program has exited.
            File.WriteAllText(user, "ворон\tворо́н\n");
            using (var v = new Voice("--user \"" + user + "\" --unknown \"" + unknown + "\""))
            {
                v.Read();
                Assert.Equal("STRESS\tПриві́т, воро́н Чорнокрил…", v.Ask("STRESS\tПривіт, ворон Чорнокрил..."));
                Assert.Equal(0, v.End());
            }
            Assert.Equal(new[] { "чорнокрил" }, File.ReadAllLines(unknown));
        }

        [Fact]
        public void PlanGivesTheGroupsOfTheLine()
        {
            using (var v = new Voice())
            {
                v.Read();
                // Loaded here too, so Front.Tok gives the same ids as the program's vocab.txt.
                Front.LoadVocab(Path.Combine(Voice.Dir, "vocab.txt"));
                // A bad or missing chunk field is answered, and the worker goes on.
                Assert.StartsWith("PLAN\terr ", v.Ask("PLAN\tn\tx\tПриві́т."));
                Assert.StartsWith("PLAN\terr ", v.Ask("PLAN\tn"));
                // One group, whose '|' fields are the ids, three lists of 19 values (one per id:
                // the 17 IPA symbols and two 0s), and a number near 1.
                var g = v.Ask("PLAN\tn\t1\tПриві́т, во́роне.").Split('\t')[1].TrimEnd(';').Split(';');
                var f = g.Single().Split('|');
                var ids = "prɪʋˈit, ʋˈɔrɔnɛ.".Select(c => Front.Tok(c.ToString()).ToString());
                Assert.Equal("0," + string.Join(",", ids) + ",0", f[0]);
                Assert.All(f.Skip(1).Take(3), x => Assert.Equal(19, x.Split(',').Length));
                Assert.InRange(double.Parse(f[4], CultureInfo.InvariantCulture), 0.9, 1.1);
            }
        }

        [Fact]
        public void FramesGivesIdsAndFramesAndWritesEachPart()
        {
            string prefix = Voice.Temp("");
            using (var v = new Voice())
            {
                v.Read();
                // Each part's frame counts match its ids one for one, and its wav, named
                // prefix_0_k, holds 600 samples per frame, so 40 frames give 24000 samples.
                var r = v.Ask("FRAMES\tn\t3\t1\tНу, во́роне! Як спра́ви?\t" + prefix).Split('\t');
                Assert.Equal("FRAMES", r[0]);
                var parts = r[1].Split(';');
                for (int k = 0; k < parts.Length; k++)
                {
                    var ids = parts[k].Split('|')[0].Split(',');
                    var frames = parts[k].Split('|')[1].Split(',').Select(int.Parse).ToArray();
                    Assert.Equal(ids.Length, frames.Length);
                    Assert.Equal(600 * frames.Sum(), Voice.WavSamples(prefix + "_0_" + k + ".wav"));
                }
                Assert.Equal("PONG", v.Ask("PING"));
            }
        }
    }
}
