// Stand-in for the game RavenWatch with its mod loader: it loads the plugins as BepInEx and Unity
// do, then plays the game's part towards the voice engine, and no more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using HuginWhispers;

namespace RavenWatch
{
    internal static class Program
    {
        // RavenWatch.exe <plugins folder>; then lines "<kind> TAB <voice> TAB <text>" or "DROP TAB <id>".
        private static int Main(string[] args)
        {
            Console.InputEncoding = new UTF8Encoding(false);
            string folder = Path.GetFullPath(args[0]);
            Paths.PluginPath = folder;
            Paths.ConfigPath = Path.Combine(Path.GetDirectoryName(folder), "config");
            // The plugins folder and the folders directly inside it, not deeper.
            var dlls = Directory.GetFiles(folder, "*.dll")
                .Concat(Directory.GetDirectories(folder).SelectMany(d => Directory.GetFiles(d, "*.dll")));
            var plugins = new List<BaseUnityPlugin>();
            // BepInEx searches the plugins folder at every depth and sorts plugins by their
            // dependencies; this stub takes them as the folders list them, with no dependency
            // order.
            foreach (var dll in dlls)
                foreach (var t in Assembly.LoadFrom(dll).GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false))
                    {
                        // In BepInEx, each plugin becomes a component on a Unity object and Unity
                        // calls its Awake; here Activator builds it and Awake is invoked at once.
                        var p = (BaseUnityPlugin)Activator.CreateInstance(t);
                        Call(p, "Awake");
                        plugins.Add(p);
                    }
            var engine = RavenVoiceApi.Engine;
            if (engine == null) { Console.WriteLine("no voice engine connected"); return 1; }
            Console.WriteLine("LANGUAGE " + engine.Language);

            var due = new HashSet<int>();
            RavenVoiceApi.Answered += id => { lock (due) { due.Remove(id); Monitor.PulseAll(due); } };
            engine.Start(2);
            int next = 0;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var f = line.Split('\t');
                if (f[0] == "DROP" && f.Length > 1)
                {
                    int id = int.Parse(f[1]);
                    lock (due) due.Remove(id);
                    engine.Drop(id);
                }
                else if (f.Length >= 3)
                {
                    int id = ++next;
                    lock (due) due.Add(id);
                    engine.Say(id, f[0], int.Parse(f[1]), id, f[2]);
                }
            }
            var until = DateTime.UtcNow.AddSeconds(60);
            lock (due)
                while (due.Count > 0 && engine.Running && DateTime.UtcNow < until) Monitor.Wait(due, 200);
            foreach (var p in plugins) { Call(p, "OnApplicationQuit"); Call(p, "OnDestroy"); }
            return 0;
        }

        static void Call(object plugin, string name)
        {
            var m = plugin.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(plugin, null);
        }
    }
}
