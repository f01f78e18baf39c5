/*
 * Drives VoicePlugin and its Engine in the test process as the mod loader and the game would, and
 * reads what they print. Host turns Console output into a queue of lines; Find takes them in order
 * and drops those before its match, so each test looks for its lines in the order they come.
 * Disposing a Host stops and clears the connected engine, because the voice API refuses a new
 * engine while one is set. The last test runs RavenWatch.exe on the built plugin folder instead.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HuginWhispers;
using RavenWatchVoice;
using Xunit;

namespace RavenVoice.Tests
{
    /// <summary>The host's side: what the mod loader and the game do, and what they print.</summary>
    sealed class Host : TextWriter, IDisposable
    {
        /// <summary>
        /// The built plugin folder, read from the test assembly's "Plugins" metadata; Single throws
        /// if that entry is missing or repeated.
        /// </summary>
        internal static readonly string Plugins = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Plugins").Value;
        /// <summary>
        /// Field initializers run before the constructor body, so this is the writer in place
        /// before SetOut.
        /// </summary>
        readonly TextWriter _was = Console.Out;
        readonly StringBuilder _line = new StringBuilder();
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        /// <summary>
        /// Made before the constructor body sets Paths; the tests call Awake only afterwards.
        /// </summary>
        internal readonly VoicePlugin Plugin = new VoicePlugin();

        internal Host(string plugins = null)
        {
            Paths.PluginPath = plugins ?? Plugins;
            Paths.ConfigPath = Voice.Temp("config");
            Console.SetOut(this);
        }

        public override Encoding Encoding { get { return Encoding.UTF8; } }
        /// <summary>
        /// TextWriter's other Write methods end up here one char at a time; '\n' closes a line and
        /// '\r' is dropped, so Windows line ends give the same lines.
        /// </summary>
        public override void Write(char c)
        {
            lock (_line)
                if (c == '\n') { _lines.Add(_line.ToString()); _line.Clear(); }
                else if (c != '\r') _line.Append(c);
        }

        /// <summary>The next printed line that starts with a prefix, or null once the time is up.</summary>
        internal string Find(string prefix, int ms = 60000, string or = null)
        {
            // There is one deadline for the whole search, and each wait gets only the time left,
            // never below 0. Lines that match neither prefix are taken and lost, and or lets a
            // second prefix, such as a warning, end the wait.
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            string l;
            while (_lines.TryTake(out l, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
                if (l.StartsWith(prefix) || (or != null && l.StartsWith(or))) return l;
            return null;
        }

        /// <summary>
        /// Only non-public instance methods are found; for a missing name, GetMethod gives null and
        /// the call throws.
        /// </summary>
        internal void Call(string name) { typeof(VoicePlugin).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null); }
        internal object Field(string name) { return typeof(VoicePlugin).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin); }
        internal static Process Proc(IRavenVoiceEngine e) { return (Process)typeof(Engine).GetField("_proc", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(e); }

        /// <summary>
        /// Stopping the engine and clearing the API's Engine lets the next test's plugin connect;
        /// the console goes back to its earlier writer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Console.SetOut(_was);
            if (RavenVoiceApi.Engine != null) RavenVoiceApi.Engine.Stop();
            RavenVoiceApi.Engine = null;
        }
    }

    public class PluginTests
    {
        const string Warn = "[Warning:RavenWatch_Voice] ";

        [Fact]
        public void AwakeConnectsTheVoiceBesideThePluginAndTellsItsVoices()
        {
            using (var h = new Host())
            {
                h.Call("Awake");
                Assert.Equal("CONNECT RavenWatch_Voice 1.3.0", h.Find("CONNECT"));
                Assert.Equal("VOICES 58", h.Find("VOICES"));
                Assert.Equal("[Info:RavenWatch_Voice] 58 voices", h.Find("[Info:RavenWatch_Voice] 58"));
                Assert.Same(h.Field("_engine"), RavenVoiceApi.Engine);
            }
        }

        [Fact]
        public void AwakeCountsEachVoicesLayout()
        {
            // Each head becomes voices.bin, and the empty head writes no file. Heads shorter than
            // four bytes expect the warning, a first int of -7 expects VOICES 7, and 12 and
            // -100012 both expect VOICES 12.
            foreach (var head in new[] { new byte[0], new byte[] { 1, 0 }, BitConverter.GetBytes(12), BitConverter.GetBytes(-7), BitConverter.GetBytes(-100012) })
            {
                string plugins = Voice.Temp("plugins"), voice = Path.Combine(plugins, "voice");
                Directory.CreateDirectory(voice);
                // An empty RavenVoice.exe gets past the check for the program, and this test never
                // calls Start.
                File.WriteAllText(Path.Combine(voice, "RavenVoice.exe"), "");
                if (head.Length > 0) File.WriteAllBytes(Path.Combine(voice, "voices.bin"), head);
                using (var h = new Host(plugins))
                {
                    h.Call("Awake");
                    string told = head.Length < 4 ? Warn + "voice/voices.bin unreadable: the ravens use only the older voices"
                                                  : BitConverter.ToInt32(head, 0) == -7 ? "VOICES 7" : "VOICES 12";
                    Assert.Equal(told, h.Find("VOICES", 1000, Warn));
                }
            }
        }

        [Fact]
        public void AwakeWithoutTheVoiceOrRefusedConnectsNothing()
        {
            using (var h = new Host(Voice.Temp("none")))
            {
                h.Call("Awake");
                Assert.NotNull(h.Find(Warn + "voice/RavenVoice.exe not found", 1000));
                Assert.Null(RavenVoiceApi.Engine);
            }
            using (var h = new Host())
            {
                // With another engine already set, Connect refuses, so the plugin keeps no engine
                // and the API keeps the other one.
                var other = new Engine(Voice.Temp("other"), null);
                RavenVoiceApi.Engine = other;
                h.Call("Awake");
                Assert.NotNull(h.Find(Warn + "RavenWatch did not take the voice", 1000));
                Assert.Null(h.Field("_engine"));
                Assert.Same(other, RavenVoiceApi.Engine);
            }
        }

        [Fact]
        public void StartReadiesTheVoiceOnceAndLosesAMissingOne()
        {
            using (var h = new Host())
            {
                h.Call("Awake");
                var e = RavenVoiceApi.Engine;
                Assert.True(e.Start(2));
                Assert.Matches("^READY \\d+ ms \\(lean 2t\\)$", h.Find("READY"));
                var p = Host.Proc(e);
                // A second Start on a running engine returns true, keeps the same process and
                // prints no new READY.
                Assert.True(e.Start(2));
                Assert.Same(p, Host.Proc(e));
                Assert.Null(h.Find("READY", 500));
            }
            using (var h = new Host())
            {
                // An engine on a folder that does not exist fails to start and tells the game it
                // is lost.
                Assert.False(new Engine(Voice.Temp("gone"), null).Start(2));
                Assert.Equal("LOST no voice/RavenVoice.exe", h.Find("LOST", 1000));
            }
        }

        [Fact]
        public void SayHandsTheWavsSoundToTheGame()
        {
            string errWav = Path.Combine(Path.GetTempPath(), "RavenWatch_voice", "line3.wav");
            using (var h = new Host())
            {
                h.Call("Awake");
                var e = RavenVoiceApi.Engine;
                e.Start(2);
                // A directory where line3.wav goes makes that write fail, giving RESULT 3 none; a
                // leftover file is deleted first, because CreateDirectory cannot replace it.
                if (File.Exists(errWav)) File.Delete(errWav);
                Directory.CreateDirectory(errWav);
                Assert.True(e.Say(1, "h", 0, 1, "Привіт, мандрівнику!"));
                Assert.True(e.Say(2, "m", 5, 2, "Ворон\tбачить тебе."));
                Assert.True(e.Say(3, "n", 1, 3, "Привіт."));
                string wav1 = Path.Combine(Path.GetTempPath(), "RavenWatch_voice", "line1.wav");
                // Results come in id order, and id 1's sample count must match the wav written for
                // it.
                Assert.Equal("RESULT 1 " + Voice.WavSamples(wav1) + " 24000", h.Find("RESULT"));
                Assert.StartsWith("RESULT 2 ", h.Find("RESULT"));
                Assert.Equal("RESULT 3 none", h.Find("RESULT"));
                Directory.Delete(errWav);
            }
        }

        [Fact]
        public void DropRemovesALineQueuedBehindAnother()
        {
            using (var h = new Host())
            {
                h.Call("Awake");
                var e = RavenVoiceApi.Engine;
                e.Start(2);
                // The long first line keeps the voice busy, so id 2 is still queued when dropped;
                // a RESULT 2 would be found here and fail.
                e.Say(1, "h", 0, 1, string.Concat(Enumerable.Repeat("Ворон бачить тебе, мандрівнику, і чекає на дорозі. ", 12)));
                e.Say(2, "h", 0, 2, "Привіт.");
                e.Drop(2);
                e.Say(3, "h", 0, 3, "Привіт.");
                Assert.StartsWith("RESULT 1 ", h.Find("RESULT"));
                Assert.StartsWith("RESULT 3 ", h.Find("RESULT"));
            }
        }

        [Fact]
        public void StoppingEndsTheVoiceQuietlyAndItsOwnEndIsLost()
        {
            using (var h = new Host())
            {
                h.Call("Awake");
                var e = RavenVoiceApi.Engine;
                // Each way of stopping must end the process before it returns and print no LOST;
                // the engine is started again for each.
                foreach (var stop in new Action[] { e.Stop, () => h.Call("OnApplicationQuit"), () => h.Call("OnDestroy") })
                {
                    e.Start(2);
                    h.Find("READY");
                    var p = Host.Proc(e);
                    stop();
                    Assert.True(p.HasExited);
                    Assert.False(e.Running);
                    Assert.Null(h.Find("LOST", 500));
                }
                e.Start(2);
                h.Find("READY");
                // Killing the process from outside, unlike stopping it, is reported as lost.
                Host.Proc(e).Kill();
                Assert.Equal("LOST the voice program stopped", h.Find("LOST"));
            }
        }

        [Fact]
        public void LanguageComesFromTheVoiceFolder()
        {
            string dir = Voice.Temp("lang");
            Directory.CreateDirectory(dir);
            // Without a language.txt the language is Ukrainian; the file's text is used without
            // its line end.
            Assert.Equal("Ukrainian", new Engine(dir, null).Language);
            File.WriteAllText(Path.Combine(dir, "language.txt"), "English\n");
            Assert.Equal("English", new Engine(dir, null).Language);
        }

        [Fact]
        public void TheGamesStandInPlaysThePluginFolder()
        {
            // The folder is quoted because it may hold spaces; End closes the input, after which
            // the program waits for its results and exits with 0.
            using (var game = new Voice("\"" + Host.Plugins + "\"", "RavenWatch.exe"))
            {
                game.Send("h\t0\tПривіт, мандрівнику!\nm\t5\tВорон бачить тебе.");
                Assert.Equal(0, game.End());
                string output = game.P.StandardOutput.ReadToEnd();
                Assert.Contains("VOICES 58\n", output);
                Assert.Contains("LANGUAGE Ukrainian\n", output);
                Assert.Matches("READY \\d+ ms \\(lean 2t\\)\n", output);
                Assert.Matches("RESULT 1 \\d+ 24000\nRESULT 2 \\d+ 24000\n", output);
            }
        }
    }
}
