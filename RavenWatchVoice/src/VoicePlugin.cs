/*
 * Runs a separate voice program as a child process and plugs it into the game's voice API. Awake
 * looks for the voice folder, builds an Engine and hands it to RavenVoiceApi.Connect. Once
 * connected, the Engine starts the process on request and writes SAY and DROP lines to its input.
 * A background thread reads OK, ERR and READY lines from its output. For each OK it loads the WAV
 * file written for that line and passes the samples back through RavenVoiceApi.Result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using HuginWhispers;

namespace RavenWatchVoice
{
    /// <summary>
    /// RavenWatch_Voice. Connects an external voice program (`voice/RavenVoice.exe`)
    /// to the game through HuginWhispers' API. The voice runs in its own process:
    /// lines are sent to it on its input, and the sound it writes is read back and
    /// handed to the game.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("valsarel.ravenwatch", BepInDependency.DependencyFlags.HardDependency)]
    public class VoicePlugin : BaseUnityPlugin
    {
        public const string StoreGuid = "valsarel.ravenwatch.voice";
        public const string Guid = "valsarel.ravenwatch.voice";
        public const string Name = "RavenWatch_Voice";
        public const string Version = "1.3.0";

        /// <summary>
        /// Stays null when no voice folder is found or Connect refuses the engine, so the quit and
        /// destroy handlers then do nothing.
        /// </summary>
        private Engine _engine;

        void Awake()
        {
            var dir = Engine.FindDir(Path.GetDirectoryName(typeof(VoicePlugin).Assembly.Location));
            if (dir == null)
            {
                Logger.LogWarning("voice/RavenVoice.exe not found next to the plugin: the ravens stay silent");
                return;
            }
            _engine = new Engine(dir, Logger);
            if (!RavenVoiceApi.Connect(_engine, Name + " " + Version))
            {
                Logger.LogWarning("RavenWatch did not take the voice");
                _engine = null;
                return;
            }
            Logger.LogInfo("voice connected from " + dir);
            // A result of zero or less means voices.bin could not be read, so the voice count is
            // never reported.
            var n = Engine.VoiceCount(dir);
            if (n <= 0) { Logger.LogWarning("voice/voices.bin unreadable: the ravens use only the older voices"); return; }
            try { TellVoices(n); Logger.LogInfo(n + " voices"); }
            catch (MissingMethodException)
            {
                Logger.LogWarning("this RavenWatch is older than 2.8.0: the ravens use only the older voices");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("could not tell RavenWatch the voices (" + ex.Message + "): the ravens use only the older voices");
            }
        }

        // A separate method, so an older RavenWatch without this call fails here
        // with a MissingMethodException that Awake can catch.
        static void TellVoices(int n) { HuginWhispers.RavenVoiceApi.Voices(n); }

        /// <summary>
        /// Stop clears the process fields under the lock, so running it from both quit and destroy
        /// only shuts the process down once.
        /// </summary>
        void OnApplicationQuit() { if (_engine != null) _engine.Stop(); }
        void OnDestroy() { if (_engine != null) _engine.Stop(); }
    }

    /// <summary>
    /// Talks to one voice process at a time, over text lines on its standard input and output.
    /// </summary>
    sealed class Engine : IRavenVoiceEngine
    {
        readonly string _dir;
        readonly ManualLogSource _log;
        /// <summary>
        /// These fields are shared between the game's calls and the ReadLoop thread, so Start and
        /// Stop swap them under _lock.
        /// </summary>
        Process _proc;
        StreamWriter _in;
        string _lang;
        readonly object _lock = new object();

        internal Engine(string dir, ManualLogSource log) { _dir = dir; _log = log; }

        internal static int VoiceCount(string dir)
        {
            try
            {
                using (var r = new BinaryReader(File.OpenRead(Path.Combine(dir, "voices.bin"))))
                {
                    int head = r.ReadInt32();
                    // Traced: a header of -100012 gives 12, 7 gives 7 and -7 gives 7. A missing or
                    // short file lands in the catch and gives 0.
                    return head <= -100000 ? -head - 100000 : Math.Abs(head);
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Looks beside the plugin first, then in the plugin root, then in each direct subfolder,
        /// and returns the first folder that holds RavenVoice.exe. If the plugin paths cannot be
        /// listed, only the first candidate is checked.
        /// </summary>
        internal static string FindDir(string here)
        {
            var candidates = new List<string>();
            candidates.Add(Path.Combine(here, "voice"));
            try
            {
                candidates.Add(Path.Combine(Paths.PluginPath, "voice"));
                foreach (var d in Directory.GetDirectories(Paths.PluginPath))
                    candidates.Add(Path.Combine(d, "voice"));
            }
            catch { }
            foreach (var c in candidates)
                if (File.Exists(Path.Combine(c, "RavenVoice.exe"))) return c;
            return null;
        }

        static string ConfigDir
        {
            get { return Path.Combine(Paths.ConfigPath, "RavenWatch"); }
        }

        static string WavDir
        {
            get { return Path.Combine(Path.GetTempPath(), "RavenWatch_voice"); }
        }

        /// <summary>
        /// Lines share 16 file slots, so id 17 and id 1 both write line1.wav. Say and ReadLoop call
        /// this with the same id, so both use the same path.
        /// </summary>
        static string WavOf(int id) { return Path.Combine(WavDir, "line" + (id % 16) + ".wav"); }

        // The language the voice speaks, read once from the voice's own
        // language.txt, not guessed from the locale.
        public string Language
        {
            get
            {
                // The value is cached after the first read, and an empty or unreadable file falls
                // back to the built-in default.
                if (_lang == null)
                {
                    try
                    {
                        var p = Path.Combine(_dir, "language.txt");
                        _lang = File.Exists(p) ? File.ReadAllText(p).Trim() : "";
                    }
                    catch { _lang = ""; }
                    if (_lang.Length == 0) _lang = "Ukrainian";
                }
                return _lang;
            }
        }

        /// <summary>
        /// Copies _proc into a local first, so a Stop on another thread cannot null it between the
        /// check and HasExited.
        /// </summary>
        public bool Running { get { var p = _proc; return p != null && !p.HasExited; } }

        public bool Start(int threads)
        {
            // Calling this while the process is alive does nothing and reports success.
            if (Running) return true;
            var exe = Path.Combine(_dir, "RavenVoice.exe");
            if (!File.Exists(exe)) { RavenVoiceApi.Lost("no voice/RavenVoice.exe"); return false; }
            try
            {
                Directory.CreateDirectory(WavDir);
                Directory.CreateDirectory(ConfigDir);
                var psi = new ProcessStartInfo(exe,
                    "--data \"" + _dir + "\" --threads " + threads + " --user \"" + Path.Combine(ConfigDir, "voice_stress.txt")
                    + "\" --unknown \"" + Path.Combine(ConfigDir, "voice_unknown_words.txt") + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = true;
                // Both streams use UTF-8 without a byte order mark, so no stray bytes arrive in
                // front of the first line.
                psi.StandardOutputEncoding = new UTF8Encoding(false);
                var p = Process.Start(psi);
                var w = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false));
                // AutoFlush sends each line to the process at once, without waiting for a buffer
                // to fill.
                w.AutoFlush = true;
                lock (_lock) { _proc = p; _in = w; }
                var t = new Thread(ReadLoop);
                t.IsBackground = true;
                // Each reader thread gets its own Process, so a reader left over from an earlier
                // run can tell that it no longer owns _proc.
                t.Start(p);
                return true;
            }
            catch (Exception ex) { _log.LogWarning("cannot start the voice program: " + ex.Message); return false; }
        }

        public bool Say(int id, string kind, int voice, int seed, string text)
        {
            var w = _in;
            if (w == null || !Running) return false;
            try
            {
                // The text has its tabs and newlines turned into spaces, because a tab would split
                // it into extra fields and a newline would end the command. The lock keeps lines
                // from Say and Drop from mixing.
                lock (_lock) w.WriteLine("SAY\t" + id + "\t" + kind + "\t" + voice + "\t" + seed + "\t" + WavOf(id) + "\t" + text.Replace('\t', ' ').Replace('\n', ' '));
                return true;
            }
            catch (Exception ex) { _log.LogWarning("lost the voice program: " + ex.Message); return false; }
        }

        public void Drop(int id)
        {
            var w = _in;
            if (w == null) return;
            // A failed write is ignored, since dropping a line that is gone anyway needs no
            // report.
            try { lock (_lock) w.WriteLine("DROP\t" + id); } catch { }
        }

        public void Stop()
        {
            Process p; StreamWriter w;
            // Once the fields are cleared, Say and Drop see no writer and return early.
            lock (_lock) { p = _proc; w = _in; _proc = null; _in = null; }
            try
            {
                if (p != null && !p.HasExited)
                {
                    // Closing the input ends the process's input stream. If it still has not
                    // exited after 1500 ms, it is killed.
                    if (w != null) w.Close();
                    if (!p.WaitForExit(1500)) p.Kill();
                }
            }
            catch { }
        }

        void ReadLoop(object from)
        {
            var p = (Process)from;
            try
            {
                string l;
                while ((l = p.StandardOutput.ReadLine()) != null)
                {
                    // After Stop or a restart, _proc no longer matches, so this loop quits without
                    // reporting anything.
                    if (p != _proc) return;    // an old one, being shut down
                    var f = l.Split('\t');
                    if (f[0] == "READY")
                        RavenVoiceApi.Ready((f.Length > 1 ? f[1] + " ms" : "") + (f.Length > 2 ? " (" + f[2] + ")" : ""));
                    else if (f.Length >= 2)
                    {
                        int id;
                        // Lines whose second field is not a whole number are skipped.
                        if (!int.TryParse(f[1], out id)) continue;
                        if (f[0] == "OK")
                        {
                            int rate;
                            // If the WAV cannot be read, pcm is null and rate is 0, and these are
                            // passed on as they are.
                            var pcm = ReadWav(WavOf(id), out rate);
                            RavenVoiceApi.Result(id, pcm, rate);
                        }
                        else if (f[0] == "ERR")
                        {
                            _log.LogInfo("voice: " + l);
                            RavenVoiceApi.Result(id, null, 0);
                        }
                    }
                }
                // End of output is reported as lost only while this process is still the current
                // one.
                if (p == _proc) RavenVoiceApi.Lost("the voice program stopped");
            }
            catch { }
        }

        /// <summary>
        /// Reads the sample rate from byte 24 and walks the chunks from byte 12 until it finds
        /// "data". Each 16-bit little-endian value there becomes one float.
        /// </summary>
        static float[] ReadWav(string path, out int rate)
        {
            rate = 0;
            try
            {
                var b = File.ReadAllBytes(path);
                int pos = 12, dataAt = -1, dataLen = 0;
                rate = BitConverter.ToInt32(b, 24);
                while (pos + 8 <= b.Length)
                {
                    var tag = Encoding.ASCII.GetString(b, pos, 4);
                    int len = BitConverter.ToInt32(b, pos + 4);
                    if (tag == "data")
                    {
                        dataAt = pos + 8;
                        // Clamped so that a declared length longer than the file cannot read past
                        // its end.
                        dataLen = Math.Min(len, b.Length - dataAt);
                        break;
                    }
                    pos += 8 + len;
                }
                if (dataAt < 0 || dataLen < 2 || rate <= 0) return null;
                int n = dataLen / 2;
                var pcm = new float[n];
                // Traced: -32768 becomes -1.0 and 16384 becomes 0.5.
                for (int i = 0; i < n; i++) pcm[i] = BitConverter.ToInt16(b, dataAt + i * 2) / 32768f;
                return pcm;
            }
            catch { return null; }
        }
    }
}
