using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Starts the program as Unity would: lays out the scene, then runs the player loop until stdin ends
    /// or the user types /quit. Typed lines are the pilot's transmissions; lines that begin with '/'
    /// are the simulator stand-in's controls.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var lines = new ConcurrentQueue<string>();
            bool inputEnded = false;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                    lines.Enqueue(line);
                inputEnded = true;
            }) { IsBackground = true };

            // Lines typed while the scene is laid out wait in the queue for the loop.
            reader.Start();
            // --editor: the program runs as it does in the editor (Application.isEditor).
            EngineHost.IsEditor = Array.IndexOf(args, "--editor") >= 0;
            var scene = Scene.Build();
            Console.WriteLine("Ready. Type /help for the commands, /quit to end.");

            EngineHost.RunRealtime(() =>
            {
                while (lines.TryDequeue(out var line))
                {
                    if (!scene.Input.Handle(line))
                        return false;
                }
                return !(inputEnded && lines.IsEmpty);
            });
            EngineHost.Quit();
            EngineHost.Reset();
            return 0;
        }
    }
}
