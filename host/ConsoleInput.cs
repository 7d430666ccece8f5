/*
 * Reads one console line and dispatches it. Plain text goes to the scene's transmission handler,
 * posted onto the engine loop. A line starting with '/' is split into a command and one argument
 * string, then looked up in the scene's command table.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Takes one typed line: a '/' command for the simulator stand-in, or the pilot's transmission
    /// (standing in for the speech recogniser's transcription). Returns false when the user quits.
    /// </summary>
    public class ConsoleInput
    {
        readonly Scene scene;

        public ConsoleInput(Scene scene)
        {
            this.scene = scene;
        }

        public bool Handle(string line)
        {
            // An empty line doesn't start with '/', so it too is sent as a transmission.
            line = line.Trim();
            if (!line.StartsWith("/"))
            {
                if (scene.OnTransmission == null)
                    Console.WriteLine("(no receiver for transmissions yet)");
                else
                    EngineHost.RunOnLoop(() => scene.OnTransmission(line));
                return true;
            }

            // Only the first space splits, so "/place 50.1 -1.8" gives "/place" and the argument
            // "50.1 -1.8"; the Trim drops any extra spaces before the argument.
            string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string argument = parts.Length > 1 ? parts[1].Trim() : "";
            if (parts[0] == "/quit")
                return false;
            if (parts[0] == "/help")
            {
                foreach (var command in scene.Commands.OrderBy(c => c.Key))
                    Console.WriteLine($"{command.Key,-12} {command.Value.help}");
                Console.WriteLine($"{"/quit",-12} end the program");
            }
            else if (scene.Commands.TryGetValue(parts[0], out var found))
            {
                found.run(argument);
            }
            else
            {
                Console.WriteLine($"Unknown command {parts[0]}; /help lists them.");
            }
            return true;
        }
    }
}
