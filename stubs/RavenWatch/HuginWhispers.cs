// Stand-in for the game's voice API HuginWhispers, with only the members that the plugin calls.
// It is not the game's code: it keeps the connected engine and prints what the game is told.
using System;

namespace HuginWhispers
{
    public interface IRavenVoiceEngine
    {
        string Language { get; }
        bool Running { get; }
        bool Start(int threads);
        bool Say(int id, string kind, int voice, int seed, string text);
        void Drop(int id);
        void Stop();
    }

    public static class RavenVoiceApi
    {
        static readonly object Lock = new object();

        /// <summary>The connected engine; null when none is.</summary>
        public static IRavenVoiceEngine Engine { get; set; }

        /// <summary>Told the id of each result, for the game's loop.</summary>
        internal static event Action<int> Answered;

        public static bool Connect(IRavenVoiceEngine engine, string name)
        {
            lock (Lock)
            {
                if (Engine != null) return false;
                Engine = engine;
            }
            Console.WriteLine("CONNECT " + name);
            return true;
        }

        public static void Voices(int n) { Console.WriteLine("VOICES " + n); }
        public static void Ready(string note) { Console.WriteLine("READY " + note); }
        public static void Lost(string why) { Console.WriteLine("LOST " + why); }

        public static void Result(int id, float[] samples, int rate)
        {
            Console.WriteLine("RESULT " + id + (samples == null ? " none" : " " + samples.Length + " " + rate));
            Answered?.Invoke(id);
        }
    }
}
